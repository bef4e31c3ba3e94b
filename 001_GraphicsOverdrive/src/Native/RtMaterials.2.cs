/*
 * Gives each material an id naming one colour record: its tint, emission, tiling, alpha cutoff,
 * sway, and for a textured material the average of its main texture. IdOf keys records by texture,
 * texture update count and rounded parameters, so materials that agree on all of these share one
 * id. A per-material Seen record lets IdOf return at once when nothing changed, and rations
 * recaptures when something did. Records with no readable texture are submitted straight away with
 * the tint alone; the rest are queued. Tick starts at most MaxInFlight of them: each is drawn into
 * a 64x64 tile and read back asynchronously, Done tints and averages the tile, and Finish frees
 * it, so Tick must keep being called for queued records to complete.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace GraphicsOverdrive.Native
{
    /// <summary>
    /// The colour a draw's pixels carry, captured from its own material and the texture it
    /// samples as a small tile read back from the GPU, for the compute pass.
    /// <para>
    /// One id is shared by every draw showing the same texture the same way.
    /// </para>
    /// </summary>
    internal static partial class RtMaterials
    {
        /// <summary>
        /// Side of the square tile a texture is drawn into, so a full readback is 64*64*4 = 16384
        /// bytes, the least Done accepts.
        /// </summary>
        private const int Tile = 64;
        /// <summary>
        /// Tick starts no new readback while this many are still waiting for their answer.
        /// </summary>
        private const int MaxInFlight = 8;
        /// <summary>Recaptures a material may bank, refilled at one per FollowRefillSeconds.</summary>
        private const float FollowBudget = 16f;
        private const float FollowRefillSeconds = 60f;
        /// <summary>The least time between two recaptures of the same material.</summary>
        private const float FollowMinInterval = 1f;

        /// <summary>Draws recaptured since load.</summary>
        internal static int Recaptured;
        /// <summary>
        /// Zero means the terrain record is not made yet; ids start at 1, so 0 never names a
        /// record, and IdOf also returns 0 for a null material.
        /// </summary>
        private static uint s_terrainId;

        /// <summary>Colours read back, those that failed, and those still waiting.</summary>
        internal static int Ready, Failed, Waiting;
        /// <summary>
        /// Raised in Start when a readback is requested and lowered in Done when it answers.
        /// </summary>
        private static int s_inFlight;
        /// <summary>
        /// When nonzero, this is used as the sway of every newly made record in place of the
        /// material's own sway properties.
        /// </summary>
        internal static Vector3 TestSway;
        /// <summary>
        /// Makes IdOf return a material's first id without checking it for changes.
        /// </summary>
        internal static bool TestNoReread;

        /// <summary>
        /// Read at each use, so a colour space change affects only records made afterwards.
        /// </summary>
        private static bool Linear => QualitySettings.activeColorSpace == ColorSpace.Linear;

        /// <summary>
        /// Keyed by material instance id; holds what the material looked like at its last capture,
        /// with its id and recapture budget.
        /// </summary>
        private static readonly Dictionary<int, Seen> s_byMaterial = new Dictionary<int, Seen>();
        /// <summary>
        /// Key: texture id, texture update count, rounded tint, rounded emission, tiling hash,
        /// cutoff in hundredths, sway hash.
        /// </summary>
        private static readonly Dictionary<(int, uint, int, int, int, int, int), Entry> s_entries
            = new Dictionary<(int, uint, int, int, int, int, int), Entry>();
        private static readonly Queue<Entry> s_queue = new Queue<Entry>();
        private static uint s_nextId = 1;
        /// <summary>
        /// One scratch buffer reused by every Done call, holding the tile's tinted texels packed
        /// one byte per channel.
        /// </summary>
        private static readonly uint[] s_texels = new uint[Tile * Tile];
        private static readonly int s_colorId = Shader.PropertyToID("_Color");
        private static readonly int s_emissionId = Shader.PropertyToID("_EmissionColor");
        private static readonly int s_cutoffId = Shader.PropertyToID("_Cutoff");
        private static readonly int s_swaySpeedId = Shader.PropertyToID("_SwaySpeed");
        private static readonly int s_swayDistanceId = Shader.PropertyToID("_SwayDistance");
        /// <summary>Whether a shader has a main texture at all, per shader rather than asked of every material.</summary>
        private static readonly Dictionary<int, bool> s_hasMainTex = new Dictionary<int, bool>();
        private static readonly int s_heightId = Shader.PropertyToID("_Height");
        private static readonly int s_mainTexId = Shader.PropertyToID("_MainTex");

        /// <summary>The material's main texture, or null where its shader declares none.</summary>
        internal static Texture MainTexture(Material m)
        {
            if (m == null) return null;
            Shader sh = m.shader;
            if (sh == null) return null;
            // The answer is cached per shader, so the first material seen with a shader decides it
            // for every material using that shader.
            int shId = sh.GetInstanceID();
            if (!s_hasMainTex.TryGetValue(shId, out bool hasTex))
            {
                hasTex = m.HasProperty(s_mainTexId);
                // Otherwise any texture property flagged as the main texture.
                if (!hasTex)
                    for (int i = 0, n = sh.GetPropertyCount(); i < n && !hasTex; i++)
                        hasTex = sh.GetPropertyType(i) == ShaderPropertyType.Texture
                            && (sh.GetPropertyFlags(i) & ShaderPropertyFlags.MainTexture) != 0;
                s_hasMainTex[shId] = hasTex;
            }
            return hasTex ? m.mainTexture : null;
        }

        ///<summary>
        /// The id of the colour a material's draws carry, captured anew when its texture or
        /// parameters change, within the recapture budget.
        /// </summary>
        internal static uint IdOf(Material m)
        {
            if (m == null) return 0;
            int key = m.GetInstanceID();
            bool found = s_byMaterial.TryGetValue(key, out Seen seen);
            if (TestNoReread && found) return seen.id;
            Texture tex = MainTexture(m);
            int ti = tex != null ? tex.GetInstanceID() : 0;
            // The update count rises when the texture's contents are rewritten, so a rewritten
            // texture gives a new key and a new capture.
            uint tn = tex != null ? (uint)tex.updateCount : 0;
            int sig = Signature(m, tex != null);
            float now = Time.unscaledTime;
            float budget = FollowBudget;
            if (found)
            {
                // Nothing changed: the old id is returned and Seen is left as it was, keeping the
                // time of the last capture.
                if (seen.tex == ti && seen.updates == tn && seen.sig == sig) return seen.id;
                // A moved parameter gets a fresh capture, but only on the budget's terms, banked
                // between changes.
                budget = Mathf.Min(FollowBudget, seen.budget + (now - seen.time) / FollowRefillSeconds);
                // Only a change with the same texture pays from the budget; a swapped texture
                // recaptures for free. Example: budget 0.5 banked and 30 s since the last capture
                // gives 0.5 + 30/60 = 1.0, so one recapture is allowed and 0 is left.
                if (seen.tex == ti)
                {
                    // Seen is not updated here, so the change is found again on the next call and
                    // taken once budget and interval allow it.
                    if (budget < 1f || now - seen.time < FollowMinInterval) return seen.id;
                    budget -= 1f;
                }
                // Counts every recapture of a known material, including free ones for a swapped
                // texture.
                Recaptured++;
            }
            Color tint = m.HasProperty(s_colorId) ? m.GetColor(s_colorId) : Color.white;
            // Black when the emission keyword is off.
            Color emission = Color.black;
            if (m.HasProperty(s_emissionId) && m.IsKeywordEnabled("_EMISSION"))
                emission = m.GetColor(s_emissionId);
            // Without a texture tiling is ignored, so untextured records differ only in their
            // colours, cutoff and sway.
            Vector2 scale = tex != null ? m.mainTextureScale : Vector2.one;
            Vector2 offset = tex != null ? m.mainTextureOffset : Vector2.zero;
            // Cut out by keyword, queue or the vegetation shader.
            float cutoff =
                m.IsKeywordEnabled("_ALPHATEST_ON") || m.renderQueue >= (int)RenderQueue.AlphaTest
                || (m.shader != null && m.shader.name == "Custom/Vegetation")
                ? (m.HasProperty(s_cutoffId) ? m.GetFloat(s_cutoffId) : -1f) : -1f;
            // The sway values the vertex shader reads out of this draw's own material.
            Vector3 sway = TestSway;
            // The material's sway is read only when TestSway is zero and all three properties
            // exist.
            if (sway == Vector3.zero && m.HasProperty(s_swayDistanceId) && m.HasProperty(s_swaySpeedId)
                && m.HasProperty(s_heightId))
            {
                sway = new Vector3(m.GetFloat(s_swaySpeedId), m.GetFloat(s_swayDistanceId),
                    m.GetFloat(s_heightId));
                // Rejected unless distance is positive, height exceeds 0.001 and speed is finite;
                // the negated comparisons also reject NaN distance and height.
                if (!(sway.y > 0f) || !(sway.z > 0.001f) || float.IsNaN(sway.x)
                    || float.IsInfinity(sway.x)) sway = Vector3.zero;
            }
            // Cutoff is kept in hundredths, so 0.5 keys as 50 and -1 as -100.
            var entryKey = (ti, tn, Quant(tint), Quant(emission), HashSt(scale, offset),
                       Mathf.RoundToInt(cutoff * 100f), HashSt(new Vector2(sway.x, sway.y),
                           new Vector2(sway.z, 0f)));
            // A record is made only for an unseen key; tint and emission are stored linearised
            // when the project is in linear colour space.
            if (!s_entries.TryGetValue(entryKey, out Entry e))
            {
                e = new Entry
                {
                    id = s_nextId++, state = State.Queued, tex = tex,
                    tint = Linear ? tint.linear : tint,
                    emission = Linear ? new Vector3(emission.linear.r, emission.linear.g, emission.linear.b)
                                      : new Vector3(emission.r, emission.g, emission.b),
                    st = new Vector4(scale.x, scale.y, offset.x, offset.y), cutoff = cutoff,
                    sway = sway,
                };
                s_entries.Add(entryKey, e);
                // With no texture to read back, the tint alone is submitted at once.
                if (tex == null || tex.width <= 0 || tex.height <= 0 || !SystemInfo.supportsAsyncGPUReadback)
                    Submit(e, false, 0, -1f, 0, 0);
                else
                {
                    s_queue.Enqueue(e);
                    Waiting++;
                }
            }
            // Seen is overwritten with the current texture, update count and signature, carrying
            // forward the budget computed above.
            s_byMaterial[key] = new Seen { id = e.id, tex = ti, updates = tn, sig = sig, time = now,
                budget = budget };
            return e.id;
        }

        /// <summary>
        /// Change detector mixing the parameters in a fixed order with factor 31; unlike the record
        /// key it ignores the emission keyword and sway, and counts cutoff whenever the property
        /// exists.
        /// </summary>
        private static int Signature(Material m, bool hasTexture)
        {
            int sig = m.HasProperty(s_colorId) ? Quant(m.GetColor(s_colorId)) : 0;
            if (m.HasProperty(s_emissionId)) sig = sig * 31 + Quant(m.GetColor(s_emissionId));
            // Tiling and offset count only when there is a texture.
            if (hasTexture) sig = sig * 31 + HashSt(m.mainTextureScale, m.mainTextureOffset);
            if (m.HasProperty(s_cutoffId)) sig = sig * 31 + Mathf.RoundToInt(m.GetFloat(s_cutoffId) * 100f);
            return sig;
        }

        /// <summary>One flat colour for the terrain, made once.</summary>
        internal static uint TerrainId
        {
            get
            {
                if (s_terrainId != 0) return s_terrainId;
                var e = new Entry
                {
                    id = s_nextId++,
                    tint = Linear ? new Color(0.22f, 0.24f, 0.14f) : new Color(0.5f, 0.52f, 0.4f),
                    st = new Vector4(1f, 1f, 0f, 0f), cutoff = -1f,
                };
                Submit(e, false, 0, -1f, 0, 0);
                s_terrainId = e.id;
                return s_terrainId;
            }
        }

        /// <summary>Starts the queued readbacks, at most MaxInFlight at a time.</summary>
        internal static void Tick()
        {
            while (s_queue.Count > 0 && s_inFlight < MaxInFlight)
                Start(s_queue.Dequeue());
        }

        private static int Quant(Color c)
        {
            // Packs one byte per channel; colour channels are divided by 4 before clamping, so
            // values up to 4 stay distinct. Example: r = 1 gives 0.25 * 255 = 63.75, rounded to
            // 64.
            return Mathf.RoundToInt(Mathf.Clamp01(c.r / 4f) * 255f) << 24
                ^ Mathf.RoundToInt(Mathf.Clamp01(c.g / 4f) * 255f) << 16
                ^ Mathf.RoundToInt(Mathf.Clamp01(c.b / 4f) * 255f) << 8
                ^ Mathf.RoundToInt(Mathf.Clamp01(c.a) * 255f);
        }

        private static int HashSt(Vector2 s, Vector2 o)
        {
            // Values are rounded to thousandths and mixed by multiplying and XOR, so different
            // tilings can share a hash.
            return Mathf.RoundToInt(s.x * 1000f) * 73856093
                ^ Mathf.RoundToInt(s.y * 1000f) * 19349663
                ^ Mathf.RoundToInt(o.x * 1000f) * 83492791
                ^ Mathf.RoundToInt(o.y * 1000f) * 2654435;
        }

        // Draws the texture into a small tile and asks for it back.
        private static void Start(Entry e)
        {
            try
            {
                if (e.tex == null)
                {
                    Finish(e, false);
                    return;
                }
                // In linear colour space the tile is sRGB, so its bytes come back gamma-encoded
                // and Done decodes them with Decode.
                e.rt = new RenderTexture(Tile, Tile, 0, RenderTextureFormat.ARGB32,
                    Linear ? RenderTextureReadWrite.sRGB : RenderTextureReadWrite.Linear)
                {
                    name = "GO RT material tile",
                    filterMode = FilterMode.Point,
                };
                e.rt.Create();
                Graphics.Blit(e.tex, e.rt);
                e.state = State.Pending;
                s_inFlight++;
                // The callback holds the record, and Done runs when the readback answers, possibly
                // frames later.
                AsyncGPUReadback.Request(e.rt, 0, TextureFormat.RGBA32, r => Done(e, r));
            }
            catch (Exception ex)
            {
                Plugin.LogInfo("[RayTracing] colour tile of '" + (e.tex != null ? e.tex.name : "?")
                    + "' not made: " + ex.Message);
                // A failed start goes through Finish, which submits the tint alone.
                Finish(e, false);
            }
        }

        // Tints the tile's texels and averages those that are not cut out.
        private static void Done(Entry e, AsyncGPUReadbackRequest r)
        {
            s_inFlight--;
            bool ok = false;
            try
            {
                if (!r.hasError)
                {
                    NativeArray<byte> data = r.GetData<byte>(0);
                    // A short or errored readback leaves ok false, so Finish counts it as failed.
                    if (data.Length >= Tile * Tile * 4)
                    {
                        bool srgb = Linear;
                        float sumR = 0f, sumG = 0f, sumB = 0f, count = 0f;
                        // Example: cutoff 0.5 gives ceil(127.5 - 0.001) = 128, so texels with
                        // alpha 128 or more count; the clamp keeps the threshold at least 1.
                        byte alphaCut = e.cutoff >= 0f
                            ? (byte)Mathf.Clamp(Mathf.CeilToInt(e.cutoff * 255f - 0.001f), 1, 255) : (byte)0;
                        for (int i = 0; i < Tile * Tile; i++)
                        {
                            float cr = Decode(data[i * 4], srgb) * e.tint.r;
                            float cg = Decode(data[i * 4 + 1], srgb) * e.tint.g;
                            float cb = Decode(data[i * 4 + 2], srgb) * e.tint.b;
                            byte alpha = data[i * 4 + 3];
                            // The tinted texel is stored back in the tile's own encoding, with its
                            // alpha unchanged.
                            s_texels[i] = Encode(cr, srgb) | Encode(cg, srgb) << 8 | Encode(cb, srgb) << 16
                                | (uint)alpha << 24;
                            // With no cutoff every texel counts toward the average.
                            if (!(e.cutoff >= 0f) || alpha >= alphaCut)
                            {
                                sumR += cr;
                                sumG += cg;
                                sumB += cb;
                                count++;
                            }
                        }
                        // All cut out: half the tint.
                        if (count < 1f)
                        {
                            sumR = e.tint.r * 0.5f;
                            sumG = e.tint.g * 0.5f;
                            sumB = e.tint.b * 0.5f;
                            count = 1f;
                        }
                        // The flag tells Submit whether the stored texels are gamma-encoded; the
                        // average itself stays linear and unclamped.
                        ok = Submit(e, true, srgb ? 1u : 0u, sumR / count, sumG / count, sumB / count);
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.LogInfo("[RayTracing] colour tile of '" + (e.tex != null ? e.tex.name : "?")
                    + "' not made: " + ex.Message);
            }
            Finish(e, ok);
        }

        private static float Decode(byte v, bool srgb)
        {
            float c = v / 255f;
            return srgb ? Mathf.GammaToLinearSpace(c) : c;
        }

        private static uint Encode(float c, bool srgb)
        {
            // Clamping means a tint above 1 saturates in the stored texels, though not in the
            // average.
            c = Mathf.Clamp01(c);
            return (uint)Mathf.RoundToInt((srgb ? Mathf.LinearToGammaSpace(c) : c) * 255f);
        }

        // Frees the tile; a failed capture falls back to the tint alone.
        private static void Finish(Entry e, bool ok)
        {
            if (e.rt != null)
            {
                // Releasing frees the GPU memory and Destroy frees the object; the field is
                // cleared so a second Finish skips both.
                e.rt.Release();
                UnityEngine.Object.Destroy(e.rt);
                e.rt = null;
            }
            // Waiting never drops below zero.
            Waiting = Math.Max(0, Waiting - 1);
            if (ok)
            {
                Ready++;
                return;
            }
            Failed++;
            if (e.state != State.Ready) Submit(e, false, 0, -1f, 0, 0);
        }

        private sealed class Entry
        {
            public uint id;
            public State state;
            public Texture tex;
            public Color tint;
            public Vector3 emission;
            public Vector4 st;
            public float cutoff;
            public Vector3 sway;
            public RenderTexture rt;
        }

        private struct Seen
        {
            public uint id;
            public int tex;
            public uint updates;
            public int sig;
            public float time, budget;
        }

        private enum State : byte
        {
            Queued = 0,
            Pending = 1,
            Ready = 2,
            Failed = 3,
        }
    }
}
