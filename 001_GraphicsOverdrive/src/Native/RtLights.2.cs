using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace GraphicsOverdrive.Native
{
    /// <summary>
    /// The point and spot lights the path tracer is to light with this frame, ranked by what
    /// they could put into the view and kept in the slot they had, so a light entering or
    /// leaving does not repack the whole list.
    /// <para>
    /// The lights taken are switched off in the game while the tracer stands in for them, and
    /// switched back on at the next frame's start.
    /// </para>
    /// </summary>
    internal static class RtLights
    {
        private const float ScanSeconds = 0.5f;
        private const float ModelSeconds = 2f;
        private const int NoSlot = -1;
        /// <summary>Where each slot's light glows from.</summary>
        internal static readonly Vector3[] Position = new Vector3[32];
        /// <summary>The light's shadow near plane, clamped to 0.1 .. 1.</summary>
        internal static readonly float[] NearPlane = new float[32];
        /// <summary>How far they reach.</summary>
        internal static readonly float[] Range = new float[32];
        /// <summary>The size of the light's source, from its range.</summary>
        internal static readonly float[] Radius = new float[32];
        /// <summary>A spot is a cone, the outer angle's cosine.</summary>
        internal static readonly float[] CosOuter = new float[32];
        /// <summary>Fades the light out towards the cone's edge.</summary>
        internal static readonly float[] CosInner = new float[32];
        /// <summary>The linear colour including the intensity, so scaling it fades the whole light.</summary>
        internal static readonly Color[] Colour = new Color[32];
        /// <summary>Which way a spot points.</summary>
        internal static readonly Vector3[] Direction = new Vector3[32];
        /// <summary>Spot or point.</summary>
        internal static readonly bool[] Spot = new bool[32];
        ///<summary>
        /// What the shader is told per slot.
        /// <para>
        /// flags = bit 0 set where the slot's light is new this frame, bits 8 .. 15 the shift
        /// from how far the light moved since last frame.
        /// </para>
        /// </summary>
        internal static readonly uint[] Flags = new uint[32];
        internal static readonly Vector4[] ShaderPos = new Vector4[32];
        internal static readonly Vector4[] ShaderColor = new Vector4[32];
        internal static readonly Vector4[] ShaderDir = new Vector4[32];
        internal static readonly Vector4[] ShaderExtra = new Vector4[32];
        private static readonly List<Candidate> s_candidates = new List<Candidate>();
        private static readonly Candidate[] s_taken = new Candidate[32];
        private static readonly int[] s_takenSlot = new int[32];
        private static readonly float[] s_score = new float[32];
        // The light each slot held last frame.
        private static readonly Light[] s_slot = new Light[32];
        // kept and placed are per frame.
        private static readonly bool[] s_slotKept = new bool[32];
        private static readonly bool[] s_slotNew = new bool[32];
        // Each slot's light's position last frame, for spotting one still moving.
        private static readonly Vector3[] s_lastRest = new Vector3[32];
        // What was switched off, restored at the next frame's start.
        private static readonly Light[] s_off = new Light[32];
        private static int s_offCount;
        private static float s_nextScan;
        private static float s_nextModelCheck;
        private static bool s_modelLogged;
        private struct Candidate
        {
            public Light light;
            public LightFlicker flicker;
        }

        internal static int Count { get; private set; }

        internal static int Taken { get; private set; }

        /// <summary>Re-reads the scene's point lights and settles which enter this frame.</summary>
        internal static void BeforeRender(Vector3 camera, float range, bool takeOver)
        {
            // Lights switched off last frame go back on before anything else, so a frame that does
            // not take over, or takes fewer lights, leaves none of the game's lights dark.
            Restore();
            Count = 0;
            Taken = 0;

            float now = Time.unscaledTime;
            if (now >= s_nextModelCheck) CheckLightModel(now);

            if (!takeOver)
            {
                // With the tracer not standing in, every slot is forgotten, and the lights taken
                // when it resumes all count as new.
                Array.Clear(s_slot, 0, s_slot.Length);
                return;
            }
            // The layers the world's own geometry is drawn on; a light must reach all of them.
            if (s_worldMask == -2)
                s_worldMask = LayerMask.GetMask("Default", "static_solid", "Default_small",
                    "piece", "piece_nonsolid", "terrain", "vehicle", "character", "character_net",
                    "character_noenv", "character_ghost", "item");
            if (now >= s_nextScan)
            {
                // The scene is searched for lights at most twice a second; in between, the cached
                // candidates are reused and ones destroyed since show up as null and are skipped.
                s_nextScan = now + 0.5f;
                // Each light's flicker component is found once with the light rather than every frame.
                s_candidates.Clear();
                foreach (Light l in UnityEngine.Object.FindObjectsByType<Light>(
                    FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                {
                    if (l != null && (l.type == LightType.Point || l.type == LightType.Spot))
                        s_candidates.Add(new Candidate { light = l, flicker = l.GetComponent<LightFlicker>() });
                }
            }

            // The lights, ranked by what they could put into this view.
            int n = 0;
            foreach (Candidate c in s_candidates)
            {
                Light l = c.light;
                if (l == null || !l.isActiveAndEnabled || l.intensity <= 0f || l.range <= 0.05f) continue;
                // A light whose culling mask leaves out any world layer would light the scene
                // differently from the tracer, so only lights reaching every one of those layers
                // are taken.
                if ((l.cullingMask & s_worldMask) != s_worldMask) continue;
                // Baked into the light map, already in the scene's own lighting.
                if (IsBaked(l)) continue;
                float gap = Vector3.Distance(camera, l.transform.position);
                // A light is kept while any part of its sphere reaches within range of the camera:
                // 30 m away with range 10 passes a view range of 25.
                if (gap - l.range > range) continue;
                Color lc = l.color * l.intensity;
                // The score is peak channel times range squared over distance squared, with
                // distance floored at 1 m so lights at the camera do not score without bound: peak
                // 2, range 10, distance 5 gives 8.
                float score = Mathf.Max(lc.r, Mathf.Max(lc.g, lc.b)) * l.range * l.range
                    / Mathf.Max(gap * gap, 1f);
                if (score <= 0f) continue;
                int k;
                if (n < 32) k = n;
                else
                {
                    // Once 32 are held, a newcomer must beat the weakest; it then overwrites slot
                    // 31 and is shifted up into place.
                    if (score <= s_score[31]) continue;
                    k = 31;
                }
                // Insertion keeps s_score descending; equal scores keep their arrival order
                // because the shift stops on a tie.
                while (k > 0 && s_score[k - 1] < score)
                {
                    s_score[k] = s_score[k - 1];
                    s_taken[k] = s_taken[k - 1];
                    k--;
                }
                s_score[k] = score;
                s_taken[k] = c;
                // n only grows to 32, so s_taken[0 .. n) always holds the best lights seen so far.
                if (n < 32) n++;
            }

            AssignSlots(n);

            bool linear = QualitySettings.activeColorSpace == ColorSpace.Linear;
            float strength = GraphicsConfig.RtPointLightStrength != null
                ? Mathf.Clamp(GraphicsConfig.RtPointLightStrength.Value, 0f, 2f) : 1f;
            float softness = GraphicsConfig.RtPointLightSoftness != null
                ? Mathf.Clamp(GraphicsConfig.RtPointLightSoftness.Value, 0f, 3f) : 1f;
            int placed = 0;
            for (int i = 0; i < 32; i++)
            {
                // Every slot is reset first, so a slot not filled this frame reaches the shader
                // with zero colour and a far position rather than last frame's light.
                Range[i] = 0f;
                Colour[i] = Color.black;
                Flags[i] = 0;
                // w holds 1 / range squared for a filled slot; the near-zero reciprocal of 1e30
                // marks an empty one.
                ShaderPos[i] = new Vector4(0f, 0f, 0f, 1e30f);
                ShaderColor[i] = Vector4.zero;
            }
            for (int i = 0; i < n; i++)
            {
                Light l = s_taken[i].light;
                LightFlicker f = s_taken[i].flicker;
                int slot = s_takenSlot[i];
                // The shader colour uses the light's own intensity, while Colour below uses the
                // flicker's base intensity.
                Color at = LinearColour(l, l.intensity, linear) * strength;
                // Where the light is, and where it glows from - the flicker component moves
                // the glow aside of its base position and scales its intensity.
                Vector3 place = l.transform.position, glow = place;
                float intensity = l.intensity;
                if (f != null && f.enabled)
                {
                    Transform parent = l.transform.parent;
                    // The flicker's base position is local to the light's parent, or taken as a
                    // world position when the light has none.
                    glow = parent != null ? parent.TransformPoint(f.m_basePosition) : f.m_basePosition;
                    intensity = f.m_baseIntensity * f.m_multiplier;
                }
                Position[slot] = glow;
                Range[slot] = l.range;
                Colour[slot] = LinearColour(l, intensity, linear) * strength;
                // The source radius is 0.8 % of range kept to 0.03 .. 0.12: range 10 gives 0.08,
                // range 2 gives 0.03.
                Radius[slot] = Mathf.Clamp(l.range * 0.008f, 0.03f, 0.12f);
                NearPlane[slot] = Mathf.Clamp(l.shadowNearPlane, 0.1f, 1f);
                Spot[slot] = l.type == LightType.Spot;
                Direction[slot] = l.transform.forward;
                float cone = Mathf.Clamp(l.spotAngle, 1f, 179f) * 0.5f * Mathf.Deg2Rad;
                // Point lights get cosines below -1, so every direction passes the cone test.
                CosOuter[slot] = Spot[slot] ? Mathf.Cos(cone) : -2f;
                // The inner cone is 80 % of the outer half angle, the band between them fading the
                // light out.
                CosInner[slot] = Spot[slot] ? Mathf.Cos(cone * 0.8f) : -1f;
                // A light still moving gets a shift, from its size against how far it moved.
                uint shift = 0;
                if (!s_slotNew[slot])
                {
                    float moved = Vector3.Distance(glow, s_lastRest[slot]);
                    if (moved > 0.001f)
                    {
                        // The shift is twice the softened radius over the distance moved: radius
                        // 0.08, softness 1, moved 0.04 gives 4; a small move gives a large shift,
                        // held to 2 .. 15 below.
                        int px = Mathf.RoundToInt(2f * Mathf.Max(Radius[slot] * softness, 0.03f) / moved);
                        // Clamped to 2 .. 15.
                        shift = (uint)Mathf.Clamp(px, 2, 15);
                    }
                }
                // Stored every frame, so the movement measured next frame is from this frame's
                // position only.
                s_lastRest[slot] = glow;
                Flags[slot] = (s_slotNew[slot] ? 1u : 0u) | (shift << 8);
                ShaderPos[slot] = new Vector4(place.x, place.y, place.z, 1f / (l.range * l.range));
                ShaderColor[slot] = new Vector4(at.r, at.g, at.b, Spot[slot] ? 1f : 0f);
                ShaderDir[slot] = new Vector4(Direction[slot].x, Direction[slot].y, Direction[slot].z,
                    CosOuter[slot]);
                ShaderExtra[slot] = new Vector4(CosInner[slot], 0f, 0f, 0f);
                // Count covers up to the highest slot filled, which can exceed the number taken
                // when slots in between are empty.
                placed = Mathf.Max(placed, slot + 1);
                // The game's own light is switched off while the tracer stands in for it.
                if (l.enabled)
                {
                    l.enabled = false;
                    s_off[s_offCount++] = l;
                }
            }
            // Count bounds the slots the shader loops over; Taken is the number of lights actually
            // placed.
            Count = placed;
            Taken = n;
        }

        /// <summary>
        /// Gives each lit light the slot it had, so a light entering or leaving doesn't
        /// repack the whole list.
        /// <para>
        /// A light with no slot now is given the first slot held by nothing this frame.
        /// </para>
        /// </summary>
        private static void AssignSlots(int n)
        {
            for (int s = 0; s < 32; s++)
            {
                s_slotKept[s] = false;
                s_slotNew[s] = false;
            }
            // -1 marks a taken light that has no slot yet.
            for (int i = 0; i < n; i++) s_takenSlot[i] = -1;
            for (int i = 0; i < n; i++)
            {
                for (int s = 0; s < 32; s++)
                {
                    // A light keeps the first slot it held last frame; s_slotKept stops two taken
                    // entries from claiming the same slot.
                    if (s_slotKept[s] || !ReferenceEquals(s_slot[s], s_taken[i].light)) continue;
                    s_takenSlot[i] = s;
                    s_slotKept[s] = true;
                    break;
                }
            }
            // Last frame's slots held by a light not taken this frame are freed for the new ones.
            for (int s = 0; s < 32; s++)
            {
                // This must come before the placing loop below, which looks for slots holding
                // null.
                if (!s_slotKept[s]) s_slot[s] = null;
            }
            for (int i = 0; i < n; i++)
            {
                if (s_takenSlot[i] != -1) continue;
                for (int s = 0; s < 32; s++)
                {
                    // With at most 32 taken lights and 32 slots, a free slot is always found here.
                    if (s_slot[s] != null) continue;
                    s_slot[s] = s_taken[i].light;
                    s_slotNew[s] = true;
                    s_takenSlot[i] = s;
                    break;
                }
            }
        }

        /// <summary>A point light's colour times intensity in the working space, carrying a colour temperature the way the renderer's own light loop does.</summary>
        private static Color LinearColour(Light l, float intensity, bool linear)
        {
            Color c = linear
                ? (GraphicsSettings.lightsUseLinearIntensity ? l.color.linear * intensity
                    : (l.color * intensity).linear)
                : l.color * intensity;
            if (l.useColorTemperature && GraphicsSettings.lightsUseColorTemperature)
                c *= Mathf.CorrelatedColorTemperatureToRGB(l.colorTemperature);
            return c;
        }

        /// <summary>Fully baked into the light map.</summary>
        private static bool IsBaked(Light l)
        {
            LightBakingOutput b = l.bakingOutput;
            // Mixed lights still count, since only fully baked ones are already in the lightmaps.
            return b.isBaked && b.lightmapBakeType == LightmapBakeType.Baked;
        }

        /// <summary>
        /// Which model the scene's own lights are lit with: 1 where the game's toon shader is
        /// set as the custom deferred shader, 0 for Unity's standard deferred shading.
        /// </summary>
        internal static float LightModel { get; private set; } = 1f;
        internal const string ToonShaderName = "ToonDeferredShading2017";
        // Read every two seconds, logged whenever the resolved model changes.
        private static void CheckLightModel(float now)
        {
            s_nextModelCheck = now + 2f;
            Shader deferred = GraphicsSettings.GetShaderMode(BuiltinShaderType.DeferredShading)
                                == BuiltinShaderMode.UseCustom
                ? GraphicsSettings.GetCustomShader(BuiltinShaderType.DeferredShading) : null;
            float model = deferred != null && deferred.name == ToonShaderName ? 1f : 0f;
            // The first check always logs, even when the model matches the default of 1.
            if (model != LightModel || !s_modelLogged)
                Plugin.LogInfo("[RayTracing] point lights lit with " + (model > 0.5f
                    ? "the game's own light model (" + ToonShaderName + ")"
                    : "Unity's standard light model (deferred shader: " + (deferred != null
                    ? deferred.name : "Unity's built-in") + ")"));
            s_modelLogged = true;
            LightModel = model;
        }

        // Switches the lights taken last frame back on for the game.
        internal static void Restore()
        {
            for (int i = 0; i < s_offCount; i++)
            {
                try
                {
                    // A light destroyed since it was switched off is skipped, and an exception
                    // from one light does not stop the rest from being switched back on.
                    if (s_off[i] != null) s_off[i].enabled = true;
                }
                catch (Exception) { }
                s_off[i] = null;
            }
            s_offCount = 0;
            // Restore ends any suspension, so an unmatched Suspend cannot carry into the next
            // frame.
            s_suspendDepth = 0;
        }

        // The lights switched back on across a block of the game's own rendering, and off
        // again after; only the outermost call of a nested pair does anything.
        private static int s_suspendDepth;
        private static int s_worldMask = -2;
        internal static void Suspend()
        {
            // Only the outermost Suspend switches lights on; nested calls just count depth.
            if (s_offCount == 0 || s_suspendDepth++ > 0) return;
            for (int i = 0; i < s_offCount; i++)
                if (s_off[i] != null) s_off[i].enabled = true;
        }

        internal static void Resume()
        {
            // Resume does nothing when not suspended, and only the last matching call switches the
            // lights off again.
            if (s_suspendDepth == 0 || --s_suspendDepth > 0) return;
            for (int i = 0; i < s_offCount; i++)
                if (s_off[i] != null) s_off[i].enabled = false;
        }
    }
}
