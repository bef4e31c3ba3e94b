using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace GraphicsOverdrive.Native
{
    /// <summary>The point and spot lights around the camera.</summary>
    ///
    /// <remarks>
    /// The lit ones are found every half second, and each frame the 32
    /// strongest by brightness over squared distance are taken. A slot keeps
    /// its light for as long as the light stays among them. In TakeOver mode
    /// the taken lights are switched off until Restore().
    /// </remarks>
    internal static class RtLights
    {
        private static readonly List<Candidate> s_candidates = new List<Candidate>();

        /// The 32 kept this frame, strongest first.
        private static readonly Candidate[] s_taken = new Candidate[32];
        private static readonly int[] s_takenSlot = new int[32];
        private static readonly float[] s_score = new float[32];

        /// What each slot holds for as long as it keeps the light.
        private static readonly Light[] s_slot = new Light[32];
        private static readonly bool[] s_slotKept = new bool[32];
        private static readonly bool[] s_slotNew = new bool[32];

        /// Where each slot's light was anchored last frame.
        private static readonly Vector3[] s_lastRest = new Vector3[32];

        private const float ScanSeconds = 0.5f;
        private const float ModelSeconds = 2f;
        private const int NoSlot = -1;

        internal static int Count { get; private set; }

        internal static int Taken { get; private set; }

        internal static int Listed { get; private set; }

        internal static readonly Vector3[] Position = new Vector3[32];
        internal static readonly float[] NearPlane = new float[32];
        internal static readonly float[] Range = new float[32];
        internal static readonly float[] Radius = new float[32];
        internal static readonly float[] CosOuter = new float[32];
        internal static readonly float[] CosInner = new float[32];
        internal static readonly Color[] Colour = new Color[32];
        internal static readonly Vector3[] Direction = new Vector3[32];
        internal static readonly bool[] Spot = new bool[32];
        internal static readonly uint[] Flags = new uint[32];

        internal static readonly Vector4[] ShaderPos = new Vector4[32];
        internal static readonly Vector4[] ShaderColor = new Vector4[32];
        internal static readonly Vector4[] ShaderDir = new Vector4[32];
        internal static readonly Vector4[] ShaderExtra = new Vector4[32];

        /// 1 when the deferred shading shader is the game's own
        /// ToonDeferredShading2017, 0 for any other.
        internal static float LightModel { get; private set; } = 1f;

        private static int s_worldMask = -2;

        private static int s_offCount;
        private static readonly Light[] s_off = new Light[32];

        private static float s_nextScan;
        private static float s_nextModelCheck;

        private static int s_suspendDepth;

        /// The game's own render-mode shader, ToonDeferredShading2017.
        internal const string ToonShaderName = "ToonDeferredShading2017";

        private static bool s_modelLogged;

        /// <summary>Where the lights stand this frame, and whether any are off.</summary>
        internal static void BeforeRender(Vector3 camera, float range, Mode mode)
        {
            // Lights switched off last frame must be back on before the checks below, or
            // isActiveAndEnabled would drop every light taken over and they would never be picked
            // again. This also resets the Suspend depth.
            Restore();
            Count = 0;
            Taken = 0;
            Listed = 0;

            bool take = mode == Mode.TakeOver;

            float now = Time.unscaledTime;
            if (now >= s_nextModelCheck) CheckLightModel(now);

            if (mode == Mode.Off)
            {
                // Forgetting the slots means every light is flagged new when tracing starts again.
                Array.Clear(s_slot, 0, s_slot.Length);
                return;
            }

            // Computed once. -2 marks it as not yet computed.
            if (s_worldMask == -2) s_worldMask = LayerMask.GetMask(new string[]
            {
                "Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain",
                "vehicle", "character", "character_net", "character_noenv", "character_ghost", "item"
            });

            if (now >= s_nextScan)
            {
                s_nextScan = now + ScanSeconds;
                s_candidates.Clear();
                Light[] all = UnityEngine.Object.FindObjectsByType<Light>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
                for (int i = 0; i < all.Length; i++)
                {
                    Light l = all[i];
                    if (l == null) continue;
                    if (l.type != LightType.Point && l.type != LightType.Spot) continue;
                    // The flicker is looked up once per scan and reused each frame until the next
                    // scan. Lights destroyed between scans are caught by the null check below.
                    s_candidates.Add(new Candidate { light = l, flicker = l.GetComponent<LightFlicker>() });
                }
            }

            int taken = 0;
            for (int j = 0; j < s_candidates.Count; j++)
            {
                Candidate c = s_candidates[j];
                Light l = c.light;
                if (l == null || !l.isActiveAndEnabled || l.intensity <= 0f || l.range <= 0.05f) continue;
                // Every world layer must be in the light's culling mask.
                if ((l.cullingMask & s_worldMask) != s_worldMask) continue;
                // Fully baked lights are left to the lightmaps.
                if (IsBaked(l)) continue;

                float d = Vector3.Distance(camera, l.transform.position);
                // Skipped only when even its nearest reach, distance minus range, is beyond range.
                if (d - l.range > range) continue;

                // Brightness over the squared distance.
                Color ch = l.color * l.intensity;
                // Takes the brightest channel times range squared, over distance squared, with the
                // distance floored at 1 m. Colour (1, 0.5, 0) at intensity 2 and range 10, seen
                // from 5 m, scores 2 * 100 / 25 = 8. Under 1 m it stays at 200.
                float score = Mathf.Max(ch.r, Mathf.Max(ch.g, ch.b)) * l.range * l.range / Mathf.Max(d * d, 1f);
                if (score <= 0f) continue;

                // Kept when the buffer still has a slot for it, or it outranks
                // one of the kept: kept sorted, strongest first.
                int k = taken < 32 ? taken : NoSlot;
                if (k == NoSlot)
                {
                    // When all 32 are kept, a light must beat the weakest to get in. It then
                    // replaces index 31 and moves up. A tie with the weakest is dropped.
                    if (score <= s_score[31]) continue;
                    k = 31;
                }
                // The strict < keeps earlier candidates ahead of later ones with an equal score.
                while (k > 0 && s_score[k - 1] < score)
                {
                    s_score[k] = s_score[k - 1];
                    s_taken[k] = s_taken[k - 1];
                    k--;
                }
                s_score[k] = score;
                s_taken[k] = c;
                if (taken < 32) taken++;
            }

            // A light keeps its slot from the last frame; new ones take free slots.
            AssignSlots(taken);

            bool linear = QualitySettings.activeColorSpace == ColorSpace.Linear;
            // Range [0,2], default 1.
            float brightness = GraphicsConfig.RtPointLightStrength != null
                ? Mathf.Clamp(GraphicsConfig.RtPointLightStrength.Value, 0f, 2f) : 1f;
            float softness = GraphicsConfig.RtPointLightSoftness != null
                ? Mathf.Clamp(GraphicsConfig.RtPointLightSoftness.Value, 0f, 3f) : 1f;
            int highest = 0;

            for (int i = 0; i < 32; i++)
            {
                Range[i] = 0f;
                Colour[i] = Color.black;
                Flags[i] = 0;
                // An empty slot has black colour and a w of 1e30, where a taken light stores 1 /
                // range squared, as if its range were about 1e-15.
                ShaderPos[i] = new Vector4(0f, 0f, 0f, 1e30f);
                ShaderColor[i] = Vector4.zero;
            }

            // A flickering light is traced from its flicker's base position
            // and intensity, so the flicker does not move the traced light.
            for (int i = 0; i < taken; i++)
            {
                Light l = s_taken[i].light;
                LightFlicker flicker = s_taken[i].flicker;
                int slot = s_takenSlot[i];

                Color colour = LinearColour(l, l.intensity, linear) * brightness;
                Vector3 position = l.transform.position;
                Vector3 anchor = position;
                float intensity = l.intensity;
                if (flicker != null && flicker.enabled)
                {
                    Transform parent = l.transform.parent;
                    // m_basePosition is read in the parent's local space, or as a world point when
                    // there is no parent.
                    anchor = parent != null ? parent.TransformPoint(flicker.m_basePosition) : flicker.m_basePosition;
                    intensity = flicker.m_baseIntensity * flicker.m_multiplier;
                }

                Position[slot] = anchor;
                Range[slot] = l.range;
                Colour[slot] = LinearColour(l, intensity, linear) * brightness;

                // Range 10 gives 0.08. Range 2 is raised to 0.03, and range 20 is capped at 0.12.
                Radius[slot] = Mathf.Clamp(l.range * 0.008f, 0.03f, 0.12f);
                NearPlane[slot] = Mathf.Clamp(l.shadowNearPlane, 0.1f, 1f);

                Spot[slot] = l.type == LightType.Spot;
                Direction[slot] = l.transform.forward;
                float half = Mathf.Clamp(l.spotAngle, 1f, 179f) * 0.5f * Mathf.Deg2Rad;
                // A point light gets cone values that no direction falls outside.
                CosOuter[slot] = Spot[slot] ? Mathf.Cos(half) : -2f;
                CosInner[slot] = Spot[slot] ? Mathf.Cos(half * 0.8f) : -1f;

                // An anchor that moved since last frame sets a count from how far
                // it moved against the light's softness radius.
                uint invalidate = 0;
                // A new slot's last anchor belongs to whichever light held the slot before, so no
                // shift is measured and the count stays 0.
                if (!s_slotNew[slot])
                {
                    float shift = Vector3.Distance(anchor, s_lastRest[slot]);
                    if (shift > 1e-3f)
                        invalidate = (uint)Mathf.Clamp(
                            Mathf.RoundToInt(2f * Mathf.Max(Radius[slot] * softness, 0.03f) / shift), 2, 15);
                }
                s_lastRest[slot] = anchor;

                // Bit 0 marks a slot newly given to this light, and bits 8 to 11 hold the count.
                Flags[slot] = (s_slotNew[slot] ? 1u : 0u) | (invalidate << 8);

                // The shader data gets the light's live position and colour. Position and Colour
                // get the flicker's base values.
                ShaderPos[slot] = new Vector4(position.x, position.y, position.z, 1f / (l.range * l.range));
                ShaderColor[slot] = new Vector4(colour.r, colour.g, colour.b, Spot[slot] ? 1f : 0f);
                ShaderDir[slot] = new Vector4(Direction[slot].x, Direction[slot].y, Direction[slot].z, CosOuter[slot]);
                ShaderExtra[slot] = new Vector4(CosInner[slot], 0f, 0f, 0f);

                // Count is one past the highest slot used. Slots below it can be empty.
                highest = Mathf.Max(highest, slot + 1);

                // In TakeOver mode the traced light is switched off for Unity's
                // own lighting until Restore().
                if (take && l.enabled)
                {
                    l.enabled = false;
                    s_off[s_offCount++] = l;
                }
            }

            Count = highest;
            Taken = take ? taken : 0;
            Listed = taken;
        }

        private static void AssignSlots(int n)
        {
            for (int i = 0; i < 32; i++) s_slotKept[i] = false;
            for (int i = 0; i < 32; i++)
            {
                s_slotNew[i] = false;
            }

            for (int i = 0; i < n; i++)
            {
                s_takenSlot[i] = NoSlot;
                for (int slot = 0; slot < 32; slot++)
                {
                    // Slots kept from last frame go first. The kept check stops two entries for
                    // one light from sharing a slot.
                    if (s_slotKept[slot] || !ReferenceEquals(s_slot[slot], s_taken[i].light)) continue;
                    s_takenSlot[i] = slot;
                    s_slotKept[slot] = true;
                    break;
                }
            }
            for (int slot = 0; slot < 32; slot++)
            {
                // Slots whose light fell out of the 32 are freed before new lights are placed. A
                // light that comes back later gets a new slot, flagged as new.
                if (!s_slotKept[slot]) s_slot[slot] = null;
            }
            // There are never more lights without a slot than free slots: 32 minus the kept count
            // is at least n minus the kept count. So every taken light ends with a slot.
            for (int i = 0; i < n; i++)
            {
                if (s_takenSlot[i] != NoSlot) continue;
                for (int slot = 0; slot < 32; slot++)
                {
                    if (s_slot[slot] != null) continue;
                    s_slot[slot] = s_taken[i].light;
                    s_slotNew[slot] = true;
                    s_takenSlot[i] = slot;
                    break;
                }
            }
        }

        /// <summary>
        /// A light's colour times the given intensity in the active colour
        /// space, with its colour temperature where Unity uses it.
        /// </summary>
        private static Color LinearColour(Light l, float intensity, bool linear)
        {
            Color c;
            if (!linear)
            {
                c = l.color * intensity;
            }
            else if (GraphicsSettings.lightsUseLinearIntensity)
            {
                c = l.color.linear * intensity;
            }
            else
            {
                // Without linear intensity, the intensity is converted to linear together with the
                // colour.
                c = (l.color * intensity).linear;
            }

            if (l.useColorTemperature && GraphicsSettings.lightsUseColorTemperature)
                c *= Mathf.CorrelatedColorTemperatureToRGB(l.colorTemperature);

            return c;
        }

        private static bool IsBaked(Light l)
        {
            LightBakingOutput baking = l.bakingOutput;
            // Mixed and realtime lights are still traced.
            return baking.isBaked && baking.lightmapBakeType == LightmapBakeType.Baked;
        }

        private static void CheckLightModel(float now)
        {
            s_nextModelCheck = now + ModelSeconds;
            Shader buffers = GraphicsSettings.GetShaderMode(BuiltinShaderType.DeferredShading) == BuiltinShaderMode.UseCustom
                ? GraphicsSettings.GetCustomShader(BuiltinShaderType.DeferredShading) : null;
            // 1 only when a custom deferred shader is set and its name matches exactly.
            float uniform = (buffers != null && buffers.name == ToonShaderName) ? 1f : 0f;

            // Logs on the first check and after that only when the model changes.
            if (uniform != LightModel || !s_modelLogged)
            {
                Plugin.LogInfo("[RayTracing] point lights lit with " + (uniform > 0.5f
                    ? "the game's own light model (" + ToonShaderName + ")"
                    : "Unity's standard light model (deferred shader: "
                        + (buffers != null ? buffers.name : "Unity's built-in") + ")"));
            }
            s_modelLogged = true;
            LightModel = uniform;
        }

        /// <summary>Puts the lights switched off last frame back.</summary>
        internal static void Restore()
        {
            for (int i = 0; i < s_offCount; i++)
            {
                // One failing light does not stop the rest from being put back.
                try
                {
                    if (s_off[i] != null) s_off[i].enabled = true;
                }
                catch (Exception) { }
                s_off[i] = null;
            }
            s_offCount = 0;
            // A Suspend left without its Resume does not carry into the next frame.
            s_suspendDepth = 0;
        }

        /// <summary>
        /// Switches the lights taken over back on while a nested render runs.
        /// Nests: only the outermost call switches them on, and only the
        /// matching Resume() switches them off again.
        /// </summary>
        internal static void Suspend()
        {
            // With nothing off, the depth is not counted, and the matching Resume returns at depth
            // 0.
            if (s_offCount == 0 || s_suspendDepth++ > 0) return;
            for (int i = 0; i < s_offCount; i++)
            {
                if (s_off[i] != null) s_off[i].enabled = true;
            }
        }

        /// <summary>Takes them off again once that nested render is done.</summary>
        internal static void Resume()
        {
            // The lights are switched off again only when the depth returns to 0.
            if (s_suspendDepth == 0 || --s_suspendDepth > 0) return;
            for (int i = 0; i < s_offCount; i++)
            {
                if (s_off[i] != null) s_off[i].enabled = false;
            }
        }

        private struct Candidate
        {
            public Light light;
            public LightFlicker flicker;
        }

        internal enum Mode { Off, ListOnly, TakeOver }
    }
}
