/*
 * Turns Unity materials into numbered descriptors for the native ray tracing router. IdOf builds a
 * key from a material's main texture, update count, quantised colours, tiling, cutoff and sway,
 * and all materials with an equal key share one Entry and id. An entry with nothing to read back
 * is submitted at once with its flat tint; otherwise it is queued, and Tick starts up to
 * MaxInFlight GPU readbacks. Each readback blits a texture into a 64x64 tile: the emission map is
 * read first and averaged into the emission colour, then the colour tile is tinted, averaged and
 * submitted with its texels. Finish frees the tile and falls back to the flat tint on failure.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace GraphicsOverdrive.Native;

internal static partial class RtMaterials
{
    /// <summary>
    /// Edge of every readback tile, so each read is 4096 RGBA32 texels, or 16384 bytes.
    /// </summary>
    private const int Tile = 64;
    /// <summary>
    /// Tick starts queued entries only while s_inFlight is below this.
    /// </summary>
    private const int MaxInFlight = 8;
    /// <summary>
    /// Follow budget: at most 16 re-reads can be stored, refilling one per FollowRefillSeconds. For
    /// example, a budget of 0 last seen 30 s ago has only 0.5, so no re-read happens.
    /// </summary>
    private const float FollowBudget = 16f;
    private const float FollowRefillSeconds = 60f;
    private const float FollowMinInterval = 1f;

    /// <summary>
    /// Last Seen snapshot per material instance id, which lets IdOf return early for unchanged
    /// materials.
    /// </summary>
    private static readonly Dictionary<int, Seen> s_byMaterial = new();
    /// <summary>
    /// Materials whose key fields are all equal share one Entry and therefore one id.
    /// </summary>
    private static readonly Dictionary<(int tex, uint updates, int c, int em, int st, int at, int sw), Entry> s_entries = new();
    private static readonly Queue<Entry> s_queue = new();
    /// <summary>
    /// Ids start at 1 because 0 is returned for a null material and also marks the terrain id as
    /// unset.
    /// </summary>
    private static uint s_nextId = 1;
    private static uint s_terrainId;
    /// <summary>
    /// Incremented when a readback is requested and decremented first thing in each completion
    /// callback.
    /// </summary>
    private static int s_inFlight;

    /// <summary>
    /// Scratch tile that Done fills and Submit passes by pointer, so only one tile lives in it at a
    /// time.
    /// </summary>
    private static readonly uint[] s_texels = new uint[Tile * Tile];
    private static readonly int s_colorId = Shader.PropertyToID("_Color");
    private static readonly int s_emissionId = Shader.PropertyToID("_EmissionColor");
    private static readonly int s_cutoffId = Shader.PropertyToID("_Cutoff");
    private static readonly int s_swaySpeedId = Shader.PropertyToID("_SwaySpeed");
    private static readonly int s_swayDistanceId = Shader.PropertyToID("_SwayDistance");
    private static readonly int s_heightId = Shader.PropertyToID("_Height");
    private static readonly int s_emissiveColorId = Shader.PropertyToID("_EmissiveColor");
    private static readonly int s_emissionMapId = Shader.PropertyToID("_EmissionMap");
    private static readonly int s_emissiveTexId = Shader.PropertyToID("_EmissiveTex");
    /// <summary>
    /// Cached per shader instance id.
    /// </summary>
    private static readonly Dictionary<int, bool> s_declaresEmission = new();

    private static readonly int s_mainTexId = Shader.PropertyToID("_MainTex");
    private static readonly Dictionary<int, bool> s_hasMainTex = new();

    /// <summary>
    /// In linear space, tints and emission are converted to linear and tiles are written and read
    /// as sRGB bytes.
    /// </summary>
    private static bool Linear => QualitySettings.activeColorSpace == ColorSpace.Linear;

    // The shader compiles an _EMISSION branch out unless the keyword is enabled, so on many surfaces
    // _EmissionColor is merely a leftover value. Shaders without the keyword
    // in their space honour _EmissionColor directly.
    internal static bool DeclaresEmissionKeyword(Material m)
    {
        var shader = m != null ? m.shader : null;
        if (shader == null)
        {
            return false;
        }

        // The result is cached per shader, so each shader's keyword space is scanned only once.
        int id = shader.GetInstanceID();
        if (!s_declaresEmission.TryGetValue(id, out bool declares))
        {
            declares = false;
            // Any exception while reading the keyword space leaves false, and that false is cached
            // too.
            try
            {
                foreach (string name in shader.keywordSpace.keywordNames)
                {
                    if (name == "_EMISSION")
                    {
                        declares = true;
                        break;
                    }
                }
            }
            catch (Exception)
            {
            }

            s_declaresEmission[id] = declares;
        }

        return declares;
    }

    internal static bool ReadEmission(Material m, out Color color, out Texture map)
    {
        color = Color.black;
        map = null;
        if (m == null)
        {
            return false;
        }

        // Prefers _EmissionColor over _EmissiveColor; int.MinValue marks that neither exists.
        int colorId = m.HasProperty(s_emissionId) ? s_emissionId :
            m.HasProperty(s_emissiveColorId) ? s_emissiveColorId : int.MinValue;
        if (colorId == int.MinValue)
        {
            return false;
        }

        // Emission is dropped only when the shader declares the keyword and it is off.
        // TestIgnoreEmissionKeyword skips this check.
        if (!TestIgnoreEmissionKeyword && DeclaresEmissionKeyword(m) && !m.IsKeywordEnabled("_EMISSION"))
        {
            return false;
        }

        color = m.GetColor(colorId);
        // Written as negations so NaN counts as not positive; a colour that is black or NaN in
        // every channel yields false.
        if (!(color.r > 0f) && !(color.g > 0f) && !(color.b > 0f))
        {
            return false;
        }

        // The map may be null while the result is true, in which case the colour alone is used.
        map = m.HasProperty(s_emissionMapId) ? m.GetTexture(s_emissionMapId) :
            (m.HasProperty(s_emissiveTexId) ? m.GetTexture(s_emissiveTexId) : null);
        return true;
    }

    // A material's own main texture, when its shader has one.
    internal static Texture MainTexture(Material m)
    {
        if (m == null)
        {
            return null;
        }

        var shader = m.shader;
        if (shader == null)
        {
            return null;
        }

        int id = shader.GetInstanceID();
        if (!s_hasMainTex.TryGetValue(id, out bool has))
        {
            // A shader qualifies if the material has _MainTex or any texture property flagged
            // MainTexture; the loop stops at the first match.
            has = m.HasProperty(s_mainTexId);
            for (int pi = 0, pc = shader.GetPropertyCount(); pi < pc && !has; pi++)
            {
                has = shader.GetPropertyType(pi) == ShaderPropertyType.Texture &&
                      (shader.GetPropertyFlags(pi) & ShaderPropertyFlags.MainTexture) != 0;
            }

            s_hasMainTex[id] = has;
        }

        return has ? m.mainTexture : null;
    }

    // Re-read a known material when its texture or values change, at most every FollowMinInterval
    // while the same texture keeps updating.
    internal static uint IdOf(Material m)
    {
        if (m == null)
        {
            return 0;
        }

        int instance = m.GetInstanceID();
        bool seen = s_byMaterial.TryGetValue(instance, out Seen entry);
        // While TestNoReread is set, a known material keeps its id with no checks at all.
        if (TestNoReread && seen)
        {
            return entry.id;
        }

        var tex = MainTexture(m);
        int texInstance = tex != null ? tex.GetInstanceID() : 0;
        // updateCount changes when the texture's contents are rewritten. The same instance, count
        // and signature therefore means nothing needs reading.
        uint updates = tex != null ? (uint)tex.updateCount : 0;
        int signature = Signature(m, tex != null);
        // Unscaled time, so a paused timescale does not stop the budget from refilling.
        float now = Time.unscaledTime;
        float budget = FollowBudget;

        if (seen)
        {
            if (entry.tex == texInstance && entry.updates == updates && entry.sig == signature)
            {
                return entry.id;
            }

            // A texture that keeps updating would add a queue entry per update, so re-reads of the
            // same texture are rate limited.
            budget = Mathf.Min(FollowBudget, entry.budget + (now - entry.time) / FollowRefillSeconds);
            // A different texture instance is re-read without spending budget and without the
            // interval check.
            if (entry.tex == texInstance)
            {
                if (budget < 1f || now - entry.time < FollowMinInterval)
                {
                    return entry.id;
                }

                budget -= 1f;
            }
            // Counts re-reads that got past the gate, whether or not they create a new entry.
            Recaptured++;
        }

        // White is the default tint when there is no _Color.
        var color = m.HasProperty(s_colorId) ? m.GetColor(s_colorId) : Color.white;
        Color emissionColor = Color.black;
        Texture emissionMap = null;
        if (ReadEmission(m, out var emColor, out var emMap))
        {
            emissionColor = emColor;
            emissionMap = emMap;
        }

        // Without a texture, tiling is fixed so unused scale and offset values cannot split the
        // key.
        var scale = tex != null ? m.mainTextureScale : Vector2.one;
        var offset = tex != null ? m.mainTextureOffset : Vector2.zero;
        // Cutoff is only used by alpha tested materials. Where the keyword is absent the shader ignores it
        var cutout = (m.IsKeywordEnabled("_ALPHATEST_ON") || m.renderQueue >= 2450 ||
            (m.shader != null && m.shader.name == "Custom/Vegetation")) && m.HasProperty(s_cutoffId) ? m.GetFloat(s_cutoffId) : -1f;
        // A nonzero TestSway overrides the material's own sway values.
        var sway = TestSway;
        if (sway == Vector3.zero && m.HasProperty(s_swayDistanceId) && m.HasProperty(s_swaySpeedId) && m.HasProperty(s_heightId))
        {
            sway = new Vector3(m.GetFloat(s_swaySpeedId), m.GetFloat(s_swayDistanceId), m.GetFloat(s_heightId));
            // Sway is kept only when distance is above 0, height above 0.001 and speed is finite.
            // NaN distance or height fails the comparisons, so sway is zeroed.
            if (!(sway.y > 0f) || !(sway.z > 0.001f) || float.IsNaN(sway.x) || float.IsInfinity(sway.x))
            {
                sway = Vector3.zero;
            }
        }

        // Emission folds in the map's instance id, and a cutoff of -1 becomes -100. Two materials
        // with equal values land on the same entry.
        var key = (texInstance, updates,
            Quant(color), Quant(emissionColor) * 31 + (emissionMap != null ? emissionMap.GetInstanceID() : 0),
            HashSt(scale, offset), Mathf.RoundToInt(cutout * 100f), HashSt(new Vector2(sway.x, sway.y), new Vector2(sway.z, 0f)));
        if (!s_entries.TryGetValue(key, out var e))
        {
            e = new Entry { id = s_nextId++, state = State.Queued, tex = tex, tint = Linear ? color.linear : color,
                emission = Linear ? new Vector3(emissionColor.linear.r, emissionColor.linear.g, emissionColor.linear.b) : new Vector3(emissionColor.r, emissionColor.g, emissionColor.b),
                emTex = emissionMap,
                st = new Vector4(scale.x, scale.y, offset.x, offset.y), cutoff = cutout, sway = sway };
            s_entries.Add(key, e);
            // Without async readback support nothing can be read, so the entry falls back to a
            // flat submit.
            bool wantColour = tex != null && tex.width > 0 && tex.height > 0 && SystemInfo.supportsAsyncGPUReadback;
            bool wantEmission = emissionMap != null && emissionMap.width > 0 && emissionMap.height > 0 && SystemInfo.supportsAsyncGPUReadback;
            // Clearing emTex makes Start skip the emission pass.
            if (!wantEmission)
            {
                e.emTex = null;
            }
            if (!wantColour && !wantEmission)
            {
                // Submitted with the tint alone; Waiting is not counted for it and it never enters
                // the queue.
                Submit(e, false, 0, -1f, 0f, 0f);
            }
            else
            {
                // Waiting is decremented again in Finish.
                s_queue.Enqueue(e);
                Waiting++;
            }
        }

        // Refreshed on every path that reaches here, including a key hit on an existing entry, so
        // the spent budget and the time are stored.
        s_byMaterial[instance] = new Seen { id = e.id, tex = texInstance, updates = updates, sig = signature,
            time = now, budget = budget };
        return e.id;
    }

    /// <summary>
    /// A fingerprint compared by IdOf to spot value changes before building the full key. Unlike
    /// the key, it reads _Cutoff whatever the alpha test state is, and it leaves out sway.
    /// </summary>
    private static int Signature(Material m, bool hasTexture)
    {
        int s = m.HasProperty(s_colorId) ? Quant(m.GetColor(s_colorId)) : 0;
        s = s * 31 + (ReadEmission(m, out var em, out var emMap) ? Quant(em) * 17 + (emMap != null ? emMap.GetInstanceID() : 0) : 0);
        if (hasTexture)
        {
            s = s * 31 + HashSt(m.mainTextureScale, m.mainTextureOffset);
        }
        if (m.HasProperty(s_cutoffId))
        {
            s = s * 31 + Mathf.RoundToInt(m.GetFloat(s_cutoffId) * 100f);
        }
        return s;
    }

    // A flat ground tint, submitted once.
    internal static uint TerrainId
    {
        get
        {
            // Built on the first read and returned from then on.
            if (s_terrainId != 0)
            {
                return s_terrainId;
            }
            // The id comes from the shared counter. Submit's result is not checked, so the id is
            // cached even if the router rejects it.
            var e = new Entry { id = s_nextId++, tint = Linear ? new Color(0.22f, 0.24f, 0.14f) : new Color(0.5f, 0.52f, 0.4f),
                st = new Vector4(1f, 1f, 0f, 0f), cutoff = -1f };
            Submit(e, false, 0, -1f, 0f, 0f);
            s_terrainId = e.id;
            return s_terrainId;
        }
    }

    internal static int Ready;
    internal static int Failed;
    internal static int Waiting;
    internal static int Recaptured;
    internal static Vector3 TestSway;
    internal static bool TestIgnoreEmissionKeyword;

    // While set, a material that was seen once keeps its id and is not re-read.
    internal static bool TestNoReread;

    /// <summary>
    /// Entries leave the queue only here. Start can complete an entry synchronously without taking
    /// a slot, so the loop keeps going until a slot limit or an empty queue stops it.
    /// </summary>
    internal static void Tick()
    {
        while (s_queue.Count > 0 && s_inFlight < MaxInFlight)
        {
            Start(s_queue.Dequeue());
        }
    }

    /// <summary>
    /// Each RGB channel is divided by 4 and clamped, so values up to 4 fit 0..255; alpha is not
    /// divided. For example, r = 1 gives 0.25 * 255 = 63.75, which rounds to 64 in the top byte.
    /// </summary>
    private static int Quant(Color c)
    {
        return Mathf.RoundToInt(Mathf.Clamp01(c.r / 4f) * 255f) << 24 ^
               Mathf.RoundToInt(Mathf.Clamp01(c.g / 4f) * 255f) << 16 ^
               Mathf.RoundToInt(Mathf.Clamp01(c.b / 4f) * 255f) << 8 ^
               Mathf.RoundToInt(Mathf.Clamp01(c.a) * 255f);
    }

    /// <summary>
    /// Scale and offset are rounded to thousandths, multiplied by large constants and XORed. Values
    /// closer than about 0.0005 hash the same.
    /// </summary>
    private static int HashSt(Vector2 s, Vector2 o)
    {
        return Mathf.RoundToInt(s.x * 1000f) * 73856093 ^ Mathf.RoundToInt(s.y * 1000f) * 19349663 ^
               Mathf.RoundToInt(o.x * 1000f) * 83492791 ^ Mathf.RoundToInt(o.y * 1000f) * 2654435;
    }

    private static void Start(Entry e)
    {
        try
        {
            // The emission pass runs first; its completion reaches EndEmission, which sets emDone
            // and calls Start again for the colour pass.
            if (e.emTex != null && !e.emDone)
            {
                StartEmission(e);
                return;
            }

            // With no usable texture, the flat tint is submitted and the entry counts as Ready.
            if (e.tex == null || e.tex.width <= 0 || e.tex.height <= 0)
            {
                Submit(e, false, 0, -1f, 0f, 0f);
                Finish(e, true);
                return;
            }

            // An sRGB target in linear space stores gamma-encoded bytes, which Decode turns back
            // to linear. In gamma space the bytes are raw.
            e.rt = new RenderTexture(Tile, Tile, 0, RenderTextureFormat.ARGB32,
                Linear ? RenderTextureReadWrite.sRGB : RenderTextureReadWrite.Linear)
            { name = "GO RT material tile", filterMode = FilterMode.Point };
            e.rt.Create();
            // The whole texture is scaled down to 64x64 with point filtering.
            Graphics.Blit(e.tex, e.rt);
            e.state = State.Pending;
            s_inFlight++;
            // Done runs later and balances s_inFlight.
            AsyncGPUReadback.Request(e.rt, 0, TextureFormat.RGBA32, r => Done(e, r));
        }
        catch (Exception ex)
        {
            Plugin.LogInfo($"[RayTracing] colour tile of '{(e.tex != null ? e.tex.name : "?")}' not made: {ex.Message}");
            Finish(e, false);
        }
    }

    // The emission map goes through a tile and is averaged the same way the colour is.
    private static void StartEmission(Entry e)
    {
        try
        {
            // Same tile setup as the colour pass, using its own render texture.
            e.emRt = new RenderTexture(Tile, Tile, 0, RenderTextureFormat.ARGB32,
                Linear ? RenderTextureReadWrite.sRGB : RenderTextureReadWrite.Linear)
            { name = "GO RT emission tile", filterMode = FilterMode.Point };
            e.emRt.Create();
            Graphics.Blit(e.emTex, e.emRt);
            e.state = State.Pending;
            s_inFlight++;
            AsyncGPUReadback.Request(e.emRt, 0, TextureFormat.RGBA32, r => DoneEmission(e, r));
        }
        catch (Exception ex)
        {
            Plugin.LogInfo($"[RayTracing] emission tile of '{(e.emTex != null ? e.emTex.name : "?")}' not made: {ex.Message}");
            // A failure here still leads on to the colour pass.
            EndEmission(e);
        }
    }

    private static void DoneEmission(Entry e, AsyncGPUReadbackRequest r)
    {
        // Freed before anything else so the slot is returned even when the read fails.
        s_inFlight--;
        try
        {
            if (!r.hasError)
            {
                NativeArray<byte> bytes = r.GetData<byte>();
                if (bytes.Length >= Tile * Tile * 4)
                {
                    bool srgb = Linear;
                    float sr = 0f, sg = 0f, sb = 0f;
                    int texels = Tile * Tile;
                    for (int i = 0; i < texels; i++)
                    {
                        sr += Decode(bytes[i * 4], srgb);
                        sg += Decode(bytes[i * 4 + 1], srgb);
                        sb += Decode(bytes[i * 4 + 2], srgb);
                    }
                    float inv = 1f / texels;
                    // The per-channel mean of the decoded map multiplies the emission colour, and
                    // alpha is ignored. A failed or short read leaves the emission unscaled.
                    e.emission = new Vector3(e.emission.x * sr * inv, e.emission.y * sg * inv, e.emission.z * sb * inv);
                }
            }
        }
        catch (Exception ex)
        {
            Plugin.LogInfo($"[RayTracing] emission tile of '{(e.emTex != null ? e.emTex.name : "?")}' not read: {ex.Message}");
        }
        // Always continues into the colour pass.
        EndEmission(e);
    }

    private static void EndEmission(Entry e)
    {
        if (e.emRt != null)
        {
            e.emRt.Release();
            UnityEngine.Object.Destroy(e.emRt);
            e.emRt = null;
        }
        e.emDone = true;
        // Starts the colour pass directly rather than putting the entry back on the queue.
        Start(e);
    }

    private static void Done(Entry e, AsyncGPUReadbackRequest r)
    {
        s_inFlight--;
        bool ok = false;
        try
        {
            if (!r.hasError)
            {
                NativeArray<byte> bytes = r.GetData<byte>();
                if (bytes.Length >= Tile * Tile * 4)
                {
                    bool srgb = Linear;
                    float sr = 0f, sg = 0f, sb = 0f;
                    float sw = 0f;
                    int texels = Tile * Tile;
                    // Texels whose alpha fails the material cutoff are coverage, not paint
                    byte threshold = e.cutoff >= 0
                        ? (byte)Mathf.Clamp(Mathf.CeilToInt(e.cutoff * 255f - 0.001f), 1, 255)
                        : (byte)0;
                    for (int i = 0; i < texels; i++)
                    {
                        // Texels are decoded and tinted; the stored tile has the tint baked in,
                        // while alpha passes through unchanged.
                        float r8 = Decode(bytes[i * 4], srgb) * e.tint.r;
                        float g8 = Decode(bytes[i * 4 + 1], srgb) * e.tint.g;
                        float b8 = Decode(bytes[i * 4 + 2], srgb) * e.tint.b;
                        byte a = bytes[i * 4 + 3];
                        // Packed with R in the low byte and A in the high byte.
                        s_texels[i] = Encode(r8, srgb) | Encode(g8, srgb) << 8 | Encode(b8, srgb) << 16 | ((uint)a << 24);
                        // When the material is not alpha tested, every texel counts toward the
                        // average.
                        if (!(e.cutoff >= 0) || a >= threshold)
                        {
                            sr += r8;
                            sg += g8;
                            sb += b8;
                            sw += 1f;
                        }
                    }
                    // The average then becomes half the tint.
                    if (sw < 1f)
                    {
                        // Nothing survives the cutoff, the tint alone stands in
                        sr = e.tint.r * texels * 0.5f;
                        sg = e.tint.g * texels * 0.5f;
                        sb = e.tint.b * texels * 0.5f;
                        sw = texels;
                    }
                    // Flag 1 marks the texels as sRGB. The average is in decoded units, and ok is
                    // false if the router rejects the descriptor.
                    ok = Submit(e, true, srgb ? 1u : 0, sr / sw, sg / sw, sb / sw);
                }
            }
        }
        catch (Exception ex)
        {
            Plugin.LogInfo($"[RayTracing] colour tile of '{(e.tex != null ? e.tex.name : "?")}' not made: {ex.Message}");
        }

        Finish(e, ok);
    }

    private static float Decode(byte v, bool srgb)
    {
        // Decode and Encode are inverses for in-range values.
        float c = v / 255f;
        return srgb ? Mathf.GammaToLinearSpace(c) : c;
    }

    private static uint Encode(float c, bool srgb)
    {
        // Encode clamps, so tinted values above 1 saturate at 255.
        c = Mathf.Clamp01(c);
        return (uint)Mathf.RoundToInt((srgb ? Mathf.LinearToGammaSpace(c) : c) * 255f);
    }

    private static void Finish(Entry e, bool ok)
    {
        if (e.rt != null)
        {
            e.rt.Release();
            UnityEngine.Object.Destroy(e.rt);
            e.rt = null;
        }
        // Floored at zero so the counter never goes negative.
        Waiting = Math.Max(0, Waiting - 1);
        if (ok)
        {
            Ready++;
        }
        else
        {
            Failed++;
            // An entry that is already ready keeps what it had
            if (e.state != State.Ready)
            {
                // Otherwise the flat tint is submitted so the id still resolves to something.
                Submit(e, false, 0, -1f, 0f, 0f);
            }
        }
    }

    // Hands one material to the router: the tinted tile when one was read (flags say whether its
    // texels are sRGB), otherwise only the flat colour. A negative r means the tint alone.
    private static unsafe bool Submit(Entry e, bool tile, uint flags, float r, float g, float b)
    {
        // A width and height of 0 tell the router that no tile is attached.
        var desc = new RtAbi.RtMaterialDesc
        {
            id = e.id,
            width = tile ? (uint)Tile : 0u,
            height = tile ? (uint)Tile : 0u,
            flags = flags,
        };
        // A negative r selects the tint for all three channels.
        desc.albedo[0] = r < 0f ? e.tint.r : r;
        desc.albedo[1] = r < 0f ? e.tint.g : g;
        desc.albedo[2] = r < 0f ? e.tint.b : b;
        desc.emission[0] = e.emission.x;
        desc.emission[1] = e.emission.y;
        desc.emission[2] = e.emission.z;
        desc.st[0] = e.st.x;
        desc.st[1] = e.st.y;
        desc.st[2] = e.st.z;
        desc.st[3] = e.st.w;
        desc.sway[0] = e.sway.x;
        desc.sway[1] = e.sway.y;
        desc.sway[2] = e.sway.z;
        bool ok;
        // The pointer to s_texels is pinned only for the duration of this block.
        fixed (uint* texels = s_texels)
        {
            desc.texels = tile ? texels : null;
            ok = RtAbi.go_rt_submit_material(&desc) == 1;
        }
        // A submitted tile marks the entry ready, so a later failed re-read keeps it.
        if (ok && tile)
        {
            e.state = State.Ready;
        }
        return ok;
    }

    /// <summary>
    /// One per distinct key, shared by every material that maps to it. Its render textures are held
    /// only while a readback is pending.
    /// </summary>
    private sealed class Entry
    {
        public uint id;
        public State state;
        public Texture tex;          // main texture
        public Color tint;           // _Color, applied to the texels after decoding
        public Vector3 emission;     // emission colour, scaled by the averaged emission map
        public Texture emTex;        // emission map, read through a tile and averaged the same way
        public RenderTexture emRt;
        /// <summary>
        /// Set once the emission pass ends, whether it succeeded or not.
        /// </summary>
        public bool emDone;
        public Vector4 st;           // _MainTex_ST: tiling, offset
        public float cutoff;         // _Cutoff, -1 when the material is not alpha tested
        public Vector3 sway;         // _SwaySpeed, _SwayDistance, _Height
        public RenderTexture rt;
    }

    /// <summary>
    /// An entry moves from Queued to Pending when a readback starts, and to Ready when Submit
    /// accepts a tile.
    /// </summary>
    private enum State : byte
    {
        Queued,
        Pending,
        Ready,
        Failed,
    }

    /// <summary>
    /// Snapshot IdOf uses to decide whether to re-read a material; budget holds the remaining
    /// follow tokens.
    /// </summary>
    private struct Seen
    {
        public uint id;
        public int tex;
        public uint updates;
        public int sig;
        public float time;
        public float budget;
    }
}
