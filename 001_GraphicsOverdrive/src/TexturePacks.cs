using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using GraphicsOverdrive.Patches;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.UI;
using static GraphicsOverdrive.GraphicsConfig;

namespace GraphicsOverdrive
{
    /// <summary>
    /// Texture packs and their cost: what is detected, what the mod loaded by itself (PNG files), what its texture arrays hold, and what
    /// of either sits in video memory as plain RGBA that could be a quarter of the size (texture saver).
    /// </summary>
    public static class TexturePacks
    {
        private const int TrackMinSize = 256;
        private const float QuietSeconds = 3f;

        private enum State : byte { Pending, Compressed, Kept, Skipped }

        private sealed class Tracked
        {
            public Texture2D tex;
            public State state;
            public bool flipped;
            public bool wantNonReadable;
            public float changedAt;
            public uint updates;
            public long bytes;
            public float nextTry;
            public int tries;
            public string why;
        }

        private static readonly Dictionary<int, Tracked> s_tracked = new Dictionary<int, Tracked>();
        private static readonly List<Tracked> s_pending = new List<Tracked>();

        private static GameObject s_updater;
        private static bool s_forceNow;

        /// <summary>Frames to wait after a slow compression.</summary>
        private static int s_pauseFrames;

        #region Texture pack fit

        /// <summary>Assemblies of the pack loaders whose textures are fitted to this GPU.</summary>
        internal static readonly HashSet<string> FitCallerAssemblies = new HashSet<string> { "HDValheimTextures" };
        internal static int TestFitCap = -1;
        internal static int TestFitOsPages = -1;
        internal static string TestFitDataDir;
        internal static long TestFitVramBytes;
        private static readonly ConditionalWeakTable<Texture2D, FitInfo> s_fit = new ConditionalWeakTable<Texture2D, FitInfo>();
        private static readonly Dictionary<Assembly, bool> s_fitCallers = new Dictionary<Assembly, bool>();

        private sealed class FitInfo
        {
            public int width;
            public int height;
            public int drop;
        }

        /// <summary>Textures that were loaded smaller than they came: bytes actually uploaded and the full size they would have had.</summary>
        public static int FitCount { get; private set; }
        public static long FitFullBytes { get; private set; }
        public static long FitLoadedBytes { get; private set; }

        /// <summary>Longest side the fitted textures were loaded at, 0 while nothing was blocked.</summary>
        public static int FitLimit => s_fitCap > 0 ? s_fitCap : 0;

        /// <summary>What the planning found out about the fit. Null until it ran.</summary>
        public static string FitNote { get; private set; }

        private static int s_fitCap = -1;

        internal static void TestFitReset()
        {
            s_fitCap = -1;
            s_fitCallers.Clear();
            FitCount = 0;
            FitFullBytes = 0;
            FitLoadedBytes = 0;
            s_fitMismatch = 0;
            s_fitLogged = 0;
            FitNote = null;
        }

        private static bool IsPow2(int v) => v > 0 && (v & (v - 1)) == 0;

        /// <summary>Bytes of one mip of a 4x4-block DXT5 texture.</summary>
        internal static long MipBytes(int w, int h) => (long)Math.Max(1, (w + 3) / 4) * Math.Max(1, (h + 3) / 4) * 16L;

        /// <summary>Bytes of a full DXT5 chain starting at w x h, down to the 1 x 1 mip.</summary>
        internal static long ChainBytes(int w, int h)
        {
            long total = 0;
            for (; ; )
            {
                total += MipBytes(w, h);
                // The last mip is 1 x 1; non-square textures keep halving the longer side while
                // the shorter one stays at 1.
                if (w <= 1 && h <= 1) return total;
                w = Math.Max(1, w >> 1);
                h = Math.Max(1, h >> 1);
            }
        }

        /// <summary>How many mips to drop so that the longest side is at most <paramref name="cap"/>, keeping the shorter side at least 4.</summary>
        internal static int FitDrop(int w, int h, int cap)
        {
            int d = 0;
            while (Math.Max(w, h) >> d > cap && Math.Min(w, h) >> (d + 1) >= 4) d++;
            return d;
        }

        /// <summary>Bytes the entries would take if every texture were capped to <paramref name="cap"/> px.</summary>
        internal static long FitTotal(List<PackEntry> entries, int cap)
        {
            long total = 0;
            foreach (PackEntry e in entries)
            {
                int d = FitDrop(e.width, e.height, cap);
                total += ChainBytes(e.width >> d, e.height >> d);
            }
            return total;
        }

        /// <summary>How many bytes of texture data the fit lets in: a quarter of the video memory, or all of it but 3.5 GB and a tenth, whichever is more.</summary>
        internal static long FitAllowedBytes(long vramBytes) => Math.Max(vramBytes / 4, vramBytes - 3584L * 1024 * 1024 - vramBytes / 10);

        /// <summary>
        /// The longest side the pack should be capped to, 0 while everything fits. The cap only goes down (power of two, never below 256):
        /// the largest one at which the pack fits its allowance.
        /// </summary>
        internal static int PlanFitCap(List<PackEntry> entries, long allowedBytes, out long fullBytes, out long fittedBytes)
        {
            fullBytes = FitTotal(entries, int.MaxValue);
            // A pack that fits at full size is left alone, and fittedBytes stays equal to
            // fullBytes.
            fittedBytes = fullBytes;
            if (fullBytes <= allowedBytes) return 0;
            int longest = 0;
            foreach (PackEntry e in entries) longest = Math.Max(longest, Math.Max(e.width, e.height));
            // Start at the largest power of two strictly below the longest side: a cap equal to it
            // would drop nothing. Example: longest 8192 gives a first cap of 4096.
            int cap = TrackMinSize;
            while (cap * 2 < longest) cap *= 2;
            // The cap halves until the pack fits; at 256 it stops and is returned even if the pack
            // still does not fit.
            while (cap > TrackMinSize)
            {
                fittedBytes = FitTotal(entries, cap);
                if (fittedBytes <= allowedBytes) return cap;
                cap >>= 1;
            }
            fittedBytes = FitTotal(entries, TrackMinSize);
            return TrackMinSize;
        }

        /// <summary>
        /// Reads the directory of a pack data file: a "BVTB" header, then for every texture its name, size and data length.
        /// Adds the power-of-two textures up to 16384 px. False if the file is missing or not in that format.
        /// </summary>
        internal static bool ReadPackDirectory(string path, List<PackEntry> into)
        {
            if (!File.Exists(path)) return false;
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 64 * 1024))
            using (var br = new BinaryReader(fs))
            {
                // Header is the four letters followed by a zero byte; anything else means the file
                // is not in this format.
                if (fs.Length < 9 || br.ReadByte() != 'B' || br.ReadByte() != 'V' || br.ReadByte() != 'T' || br.ReadByte() != 'B' || br.ReadByte() != 0) return false;
                int count = br.ReadInt32();
                // The count bound keeps a corrupt header from driving an unbounded read loop.
                if (count < 0 || count > 200000) return false;
                for (int i = 0; i < count; i++)
                {
                    int nameLen = 0;
                    while (br.ReadByte() != 0) if (++nameLen > 1024) return false;
                    var pe = new PackEntry { width = br.ReadInt32(), height = br.ReadInt32() };
                    // One byte and one 64-bit value per entry are read only to step past them; the
                    // entry keeps width, height and length.
                    br.ReadByte();
                    br.ReadInt64();
                    pe.length = br.ReadInt64();
                    // Only power-of-two entries are counted, matching FitOnCreate, which shrinks
                    // only power-of-two textures.
                    if (IsPow2(pe.width) && IsPow2(pe.height) && pe.width <= 16384 && pe.height <= 16384) into.Add(pe);
                }
            }
            return true;
        }

        internal struct PackEntry { public int width, height; public long length; }

        private static string FitDataDir => TestFitDataDir ?? Path.Combine(Paths.PluginPath, "HDValheimTexturesData");

        /// <summary>
        /// Whether the system keeps what does not fit into video memory in system memory: true on Windows, false under Wine
        /// (where ntdll exports wine_get_version).
        /// </summary>
        private static bool OsPagesVideoMemory()
        {
            if (TestFitOsPages >= 0) return TestFitOsPages == 1;
            if (Application.platform != RuntimePlatform.WindowsPlayer) return false;
            // If the export lookup throws (as on Windows, where ntdll lacks it) the system is
            // taken to page video memory.
            try { return WineVersion() == IntPtr.Zero; } catch (Exception) { return true; }
        }

        [DllImport("ntdll.dll", EntryPoint = "wine_get_version", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr WineVersion();

        private static int FitCap()
        {
            // The plan runs once: 0 is stored before planning so an exception or an early return
            // leaves the loader alone rather than planning again.
            if (s_fitCap >= 0) return s_fitCap;
            s_fitCap = 0;
            try
            {
                PlanFit();
            }
            catch (Exception e)
            {
                s_fitCap = 0;
                Plugin.LogWarning("[Textures] pack fit: could not read the pack's files (" + e.Message + "): the loader is left alone");
            }
            return s_fitCap;
        }

        private static void PlanFit()
        {
            FitNote = null;
            if (TestFitCap >= 0)
            {
                s_fitCap = TestFitCap;
                return;
            }
            // Without the pack loader installed nothing is planned and the cap stays 0.
            if (TestFitDataDir == null && !Chainloader.PluginInfos.ContainsKey("Badgers.HDValheimTextures")) return;
            var entries = new List<PackEntry>();
            string dir = FitDataDir;
            ReadPackDirectory(Path.Combine(dir, "Textures.dat"), entries);
            ReadPackDirectory(Path.Combine(dir, "OverrideTextures.dat"), entries);
            if (entries.Count == 0) return;
            // graphicsMemorySize is in MB; at least 1 MB is used so the allowance never rests on a
            // zero.
            long vramBytes = TestFitVramBytes > 0 ? TestFitVramBytes : Math.Max(SystemInfo.graphicsMemorySize, 1) * 1048576L;
            long allowedBytes = FitAllowedBytes(vramBytes);
            int planned = PlanFitCap(entries, allowedBytes, out long fullBytes, out long fittedBytes);
            // With the master switch off or the settings not bound, the fit is treated as Off.
            TexturePackFitChoice choice = (TexturePackFit == null || MasterEnable == null || !MasterEnable.Value)
                ? TexturePackFitChoice.Off : (TexturePackFitChoice)TexturePackFit.Value;
            string text = $"Willybach's pack: {entries.Count} textures, {Mb(fullBytes)} at full size, this GPU has {Mb(vramBytes)}";
            if (choice == TexturePackFitChoice.Off)
                FitNote = planned > 0 ? $"{text}: it does not fit and Texture pack fit is Off (Auto would load at most {planned} px: {Mb(fittedBytes)})" : text + ": it fits";
            else if (choice == TexturePackFitChoice.Auto && planned > 0 && OsPagesVideoMemory())
                FitNote = $"{text}: more than fits, and Windows keeps the rest in system memory (slower): Auto leaves the pack alone here. A limit of {planned} px would take {Mb(fittedBytes)}";
            else if (choice == TexturePackFitChoice.Auto)
            {
                s_fitCap = planned;
                FitNote = planned > 0 ? $"{text}: textures above {planned} px load at {planned} px ({Mb(fittedBytes)})" : text + ": it fits, nothing is changed";
            }
            else
            {
                // Any fixed choice other than 1024, 2048 or 4096 falls to 512.
                int cap = choice == TexturePackFitChoice.Max1024 ? 1024 : choice == TexturePackFitChoice.Max2048 ? 2048 : choice == TexturePackFitChoice.Max4096 ? 4096 : 512;
                long fitted = FitTotal(entries, cap);
                // A fixed cap that would shrink nothing is stored as 0, so FitOnCreate returns
                // early.
                s_fitCap = fitted < fullBytes ? cap : 0;
                FitNote = fitted < fullBytes
                    ? $"{text}: textures above {cap} px load at {cap} px ({Mb(fitted)})" + (fitted > allowedBytes ? ", which is still more than fits" : "")
                    : $"{text}: no texture is above {cap} px, nothing is changed";
            }
            Plugin.LogInfo($"[Textures] pack fit: {FitNote} ([Resolution & AA] TexturePackFit = {choice})");
        }

        /// <summary>Whether the texture is being made by one of the pack loaders (by assembly name or namespace), cached per assembly.</summary>
        private static bool FitCaller()
        {
            // Skip this method and its caller, then look at most 8 frames up for the first
            // assembly that is neither this mod nor Unity's.
            var trace = new StackTrace(2, false);
            int frames = Math.Min(trace.FrameCount, 8);
            for (int f = 0; f < frames; f++)
            {
                Type t = trace.GetFrame(f)?.GetMethod()?.DeclaringType;
                Assembly a = t != null ? t.Assembly : null;
                if (a == null || a == typeof(TexturePacks).Assembly || a == typeof(Texture2D).Assembly) continue;
                if (!s_fitCallers.TryGetValue(a, out bool fit))
                    s_fitCallers[a] = fit = FitCallerAssemblies.Contains(a.GetName().Name)
                        || (t.Namespace != null && t.Namespace.StartsWith("NS_HDValheimTextures", StringComparison.Ordinal));
                return fit;
            }
            return false;
        }

        /// <summary>
        /// The fit: a power-of-two texture above the cap is created at the size it will be uploaded at (its mip chain is trimmed to it),
        /// so a pack that does not fit is loaded smaller without re-encoding a byte of it.
        /// </summary>
        internal static void FitOnCreate(Texture2D tex, ref int width, ref int height)
        {
            // Textures at or below 256 px are never fitted, and the cap is not even planned for
            // them.
            if (ReferenceEquals(tex, null) || Math.Max(width, height) <= TrackMinSize) return;
            int cap = FitCap();
            if (cap <= 0 || Math.Max(width, height) <= cap || !IsPow2(width) || !IsPow2(height) || !FitCaller()) return;
            int drop = FitDrop(width, height, cap);
            if (drop <= 0) return;
            // Remove first: ConditionalWeakTable.Add throws when the key is already present, as
            // when a texture is recreated.
            s_fit.Remove(tex);
            s_fit.Add(tex, new FitInfo { width = width, height = height, drop = drop });
            // The caller creates the texture at the reduced size. Example: 8192 x 8192 with cap
            // 2048 drops 2 mips to 2048 x 2048.
            width >>= drop;
            height >>= drop;
        }

        /// <summary>
        /// Loads a fitted texture: only the mips below the dropped ones, into the texture <see cref="FitOnCreate"/> made smaller. Data that is not a full mip chain
        /// of the original size puts the texture back at its original size and is left to the caller. True when the data was loaded here.
        /// </summary>
        internal static unsafe bool FitOnLoadRaw(Texture2D tex, byte[] data)
        {
            if (ReferenceEquals(tex, null) || data == null || !s_fit.TryGetValue(tex, out FitInfo f)) return false;
            // The record is used once; a second load of the same texture goes the normal way.
            s_fit.Remove(tex);
            long topBytes = 0;
            int w = f.width, h = f.height;
            // topBytes sums the dropped top mips, which are skipped in the data; w and h end at
            // the size the texture was created at.
            for (int i = 0; i < f.drop; i++)
            {
                topBytes += MipBytes(w, h);
                w = Math.Max(1, w >> 1);
                h = Math.Max(1, h >> 1);
            }
            long loadedBytes = ChainBytes(w, h);
            try
            {
                // Only data that is exactly the full DXT5 chain of the original size, with the
                // texture still at the reduced size, is loaded here.
                if (data.Length == topBytes + loadedBytes && tex.width == w && tex.height == h && loadedBytes <= int.MaxValue)
                {
                    // The pointer skips past the dropped mips, so only the remaining chain is
                    // uploaded, with no copy of the array.
                    fixed (byte* p = data) tex.LoadRawTextureData((IntPtr)(p + topBytes), (int)loadedBytes);
                    FitCount++;
                    FitFullBytes += topBytes + loadedBytes;
                    FitLoadedBytes += loadedBytes;
                    s_fitChangedAt = Time.unscaledTime;
                    EnsureUpdater();
                    return true;
                }
            }
            catch (Exception e)
            {
                Plugin.LogWarning($"[Textures] pack fit: {tex.name} ({f.width} x {f.height}) could not be loaded smaller ({e.Message}): loaded at full size");
            }
            s_fitMismatch++;
            // Otherwise the texture goes back to its original size and DXT5 with mips, so the
            // caller's own load of the full data matches it.
            tex.Reinitialize(f.width, f.height, TextureFormat.DXT5, true);
            return false;
        }

        private static void FitLog(float now)
        {
            // Logs once per change in the totals, and only after 3 seconds without a new fitted
            // load, so a burst of loads gives one line.
            if (FitCount + s_fitMismatch == s_fitLogged || now - s_fitChangedAt < 3f) return;
            s_fitLogged = FitCount + s_fitMismatch;
            Plugin.LogInfo($"[Textures] pack fit: {FitCount} textures loaded at up to {s_fitCap} px: {Mb(FitLoadedBytes)} instead of {Mb(FitFullBytes)}"
                + (s_fitMismatch > 0 ? $" ({s_fitMismatch} left at full size: their data was not a full mip chain)" : ""));
        }

        #endregion

        /// <summary>Pack textures loaded: count and total size (PNG files, and RGBA data derived from them).</summary>
        public static int LoadedByModsCount { get; private set; }
        public static long LoadedByModsBytes { get; private set; }

        /// <summary>Textures compressed in this session and the video memory they released.</summary>
        public static int CompressedCount { get; private set; }
        public static long CompressedSavedBytes { get; private set; }
        public static double CompressedMilliseconds { get; private set; }

        /// <summary>Size of all Texture2DArrays the mods created (actual GPU bytes).</summary>
        public static long ArrayBytes { get; private set; }
        public static int ArrayCount { get; private set; }

        #region The loaders

        /// <summary>
        /// Whether a texture a loader makes should stay readable for the saver: never in game; with Auto only while the loaded textures
        /// or the video memory in use are large.
        /// </summary>
        internal static bool KeepReadable()
        {
            // Never while a local player exists: readable copies cost memory and compression is
            // not done in game.
            if (MasterEnable == null || !MasterEnable.Value || TextureSaver == null || Player.m_localPlayer != null || TestInGame) return false;
            TextureSaverChoice choice = TextureSaver.Value;
            if (choice != TextureSaverChoice.Auto) return choice == TextureSaverChoice.Always;
            long budget = Math.Max(VramTracker.TotalVramMB, 1) * 1048576L;
            // Auto keeps them readable once the loaded textures reach 5 % of video memory, or
            // textures plus arrays reach 30 %.
            return s_loadedNow >= budget * 0.05 || (long)Texture.currentTextureMemory + ArrayBytes >= budget * 0.3;
        }

        /// <summary>
        /// Called (main thread) for every texture a supported loader changes. Decides what happens to the texture: kept readable (a tracked PNG) or non-readable, then compressed at the first good chance.
        /// </summary>
        internal static void OnLoaded(Texture2D tex, bool flipped, bool wantNonReadable)
        {
            if (tex == null) return;
            // Every loaded texture is passed to the mip bias, tracked or not.
            GraphicsOverdrive.Native.NativeMipBias.OnTextureLoaded(tex);
            float now = Time.unscaledTime;
            int id = tex.GetInstanceID();
            if (!s_tracked.TryGetValue(id, out Tracked t))
            {
                // Textures smaller than TrackMinSize are not tracked: a flipped one is made non-readable right away.
                if (Math.Max(tex.width, tex.height) < TrackMinSize)
                {
                    // Apply with makeNoLongerReadable drops the CPU copy of the small texture.
                    if (flipped && tex.isReadable) tex.Apply(false, true);
                    return;
                }
                t = new Tracked { tex = tex };
                s_tracked.Add(id, t);
            }
            t.changedAt = now;
            t.updates = tex.updateCount;

            // The running total is corrected by the difference, so a texture loaded again is not
            // counted twice.
            long before = t.bytes;
            t.bytes = GpuBytes(tex);
            s_loadedNow += t.bytes - before;
            t.flipped = flipped;
            t.wantNonReadable = wantNonReadable;
            t.tries = 0;
            t.nextTry = 0f;
            t.why = null;
            // A texture already finished goes back into the queue; one still pending is added only
            // if it is not there yet.
            if (t.state != State.Pending)
            {
                t.state = State.Pending;
                s_pending.Add(t);
            }
            else if (!s_pending.Contains(t))
            {
                s_pending.Add(t);
            }
            EnsureUpdater();
        }

        /// <summary>True for a texture the mods loaded from files (kept readable for the compressor).</summary>
        internal static bool IsLoadedByMod(Texture t) => t != null && s_tracked.ContainsKey(t.GetInstanceID());

        /// <summary>What the texture saver ended up doing with a texture.</summary>
        internal static string StateOf(Texture t)
        {
            if (t == null || !s_tracked.TryGetValue(t.GetInstanceID(), out Tracked tr)) return "not made by a loader";
            switch (tr.state)
            {
                case State.Pending: return "waiting";
                case State.Compressed: return "compressed";
                case State.Kept: return "left alone (" + tr.why + ")";
                default: return "does not qualify (" + tr.why + ")";
            }
        }

        #endregion

        #region The mod (texture saver, status)

        internal static void SettingsChanged()
        {
            // Zero forces the next Tight call to measure again instead of returning its cached
            // answer.
            s_nextTightCheck = 0;
            Requeue();
            EnsureUpdater();
        }

        /// <summary>Puts the kept-readable textures back in the queue (the saver turned on, or the change is forced).</summary>
        private static void Requeue()
        {
            // Off still requeues when CompressNow forced it.
            if (TextureSaver == null || (TextureSaver.Value == TextureSaverChoice.Off && !s_forceNow)) return;
            foreach (Tracked t in s_tracked.Values)
                if (t.state == State.Kept && t.tex != null && t.tex.isReadable)
                {
                    t.state = State.Pending;
                    t.why = null;
                    t.tries = 0;
                    t.nextTry = 0;
                    s_pending.Add(t);
                }
        }

        /// <summary>Compresses everything waiting now, regardless of the saver setting.</summary>
        public static void CompressNow()
        {
            // The force stays on until the queue is empty, when Tick clears it.
            s_forceNow = true;
            Requeue();
            EnsureUpdater();
        }

        #endregion

        #region Measurement and the player's world

        internal static long GpuBytes(Texture2D t)
        {
            long total = 0;
            try
            {
                GraphicsFormat vf = t.graphicsFormat;
                int w = t.width, h = t.height, mips = Math.Max(1, t.mipmapCount);
                // Sum of all mips in the texture's own format; any failure leaves the sum counted
                // so far.
                for (int m = 0; m < mips; m++) total += GraphicsFormatUtility.ComputeMipmapSize(Math.Max(1, w >> m), Math.Max(1, h >> m), vf);
            }
            catch (Exception) { }
            return total;
        }

        private static long ArrayBytesOf(Texture2DArray a)
        {
            long one = 0;
            try
            {
                GraphicsFormat vf = a.graphicsFormat;
                int w = a.width, h = a.height, mips = Math.Max(1, a.mipmapCount);
                for (int m = 0; m < mips; m++) one += GraphicsFormatUtility.ComputeMipmapSize(Math.Max(1, w >> m), Math.Max(1, h >> m), vf);
                // Every slice has the same mip chain, so one slice's bytes times the depth.
                one *= a.depth;
            }
            catch (Exception) { }
            return one;
        }

        /// <summary>True for any format other than plain 8-bit RGB or RGBA (the ones the saver can compress).</summary>
        private static bool IsCompressedFormat(TextureFormat f) =>
            f != TextureFormat.RGBA32 && f != TextureFormat.ARGB32 && f != TextureFormat.BGRA32 && f != TextureFormat.RGB24;

        #endregion

        #region The loop

        private static float s_nextTightCheck;
        private static bool s_tight;

        internal static bool TestInGame;

        /// <summary>Bytes of the textures the loaders made, kept current as they load and at every recount.</summary>
        private static long s_loadedNow;

        private static void EnsureUpdater()
        {
            // Unity's overloaded bool is false once the object is destroyed, so a destroyed
            // updater is recreated.
            if (s_updater) return;
            var go = new GameObject("GraphicsOverdrive texture packs");
            // Hidden and kept across scene loads, so the loop outlives the scene that started it.
            go.hideFlags = HideFlags.HideAndDontSave;
            s_updater = go;
            UnityEngine.Object.DontDestroyOnLoad(s_updater);
            s_updater.AddComponent<Updater>();
        }

        private sealed class Updater : MonoBehaviour
        {
            private void Update()
            {
                // Errors are reported rather than thrown, so one bad frame does not stop the
                // Update loop.
                try { Tick(); }
                catch (Exception e) { PatchGuard.Report("TexturePacks.Tick", e); }
            }
        }

        private static readonly List<int> s_ids = new List<int>();
        private static float s_worldBuilt = -100f;

        /// <summary>
        /// Sorts the instance ids of the textures that materials reference into world and UI sets. UI: textures of UI, GUI, sprite, TextMeshPro and hidden shaders,
        /// of sprites and of raw images.
        /// </summary>
        private static void RebuildWorldSets(float now)
        {
            var world = new HashSet<int>();
            var ui = new HashSet<int>();
            Material[] mats = Resources.FindObjectsOfTypeAll<Material>();
            for (int i = 0; i < mats.Length; i++)
            {
                Material m = mats[i];
                if (m == null) continue;
                Shader sh = m.shader;
                string shn = sh != null ? sh.name : "";
                // These shader name prefixes mark a material as UI; its textures go to the UI set.
                bool uiMat = shn.StartsWith("UI/", StringComparison.Ordinal) || shn.StartsWith("GUI/", StringComparison.Ordinal)
                          || shn.StartsWith("Sprites/", StringComparison.Ordinal) || shn.StartsWith("TextMeshPro", StringComparison.Ordinal)
                          || shn.StartsWith("Hidden/", StringComparison.Ordinal);
                m.GetTexturePropertyNameIDs(s_ids);
                foreach (int id in s_ids)
                {
                    Texture t = m.GetTexture(id);
                    // A texture used by both a world and a UI material is in both sets, and Tick
                    // treats it as UI.
                    if (t != null) (uiMat ? ui : world).Add(t.GetInstanceID());
                }
            }
            Sprite[] sprites = Resources.FindObjectsOfTypeAll<Sprite>();
            for (int i = 0; i < sprites.Length; i++)
                if (sprites[i] != null && sprites[i].texture != null) ui.Add(sprites[i].texture.GetInstanceID());
            RawImage[] raws = Resources.FindObjectsOfTypeAll<RawImage>();
            for (int i = 0; i < raws.Length; i++)
                if (raws[i] != null && raws[i].texture != null) ui.Add(raws[i].texture.GetInstanceID());
            // New sets are built and then swapped in, so the old ones stay whole until the rebuild
            // ends.
            s_world = world;
            s_ui = ui;
            s_worldBuilt = now;
        }

        private static HashSet<int> s_world, s_ui;

        private static int s_batchCompressed, s_batchKept, s_batchSkipped;
        private static double s_batchMs;
        private static long s_batchSaved;
        private static readonly Dictionary<string, int> s_batchWhy = new Dictionary<string, int>();

        private static bool s_logged;
        private static float s_nextCountAt, s_nextArrayAt;
        private static int s_keptReadable;
        private static long s_hdDataBytes;
        private static int s_fitLogged, s_fitMismatch;
        private static float s_fitChangedAt;

        /// <summary>Why a tracked texture must not be touched (null: it can be compressed).</summary>
        private static string Reject(Tracked t, int minSize)
        {
            Texture2D tex = t.tex;
            if (tex == null) return "destroyed";
            if (!tex.isReadable) return "not readable";
            TextureFormat fmt = tex.format;
            if (IsCompressedFormat(fmt)) return "already " + fmt;
            int w = tex.width, h = tex.height;
            // Block compression works on 4x4 blocks, so both sides must be multiples of 4.
            if (((w | h) & 3) != 0) return "size not a multiple of 4";
            if (Math.Max(w, h) < minSize) return "below the minimum size";
            // More than 2:1 in either direction is treated as a strip rather than a picture.
            if (Math.Max(w, h) > 2 * Math.Min(w, h)) return "not a plain picture (a lookup strip?)";
            // Only sRGB textures are compressed; linear ones hold data that compression can spoil.
            if (!GraphicsFormatUtility.IsSRGBFormat(tex.graphicsFormat)) return "linear (a normal map or data texture)";
            if (tex.name.StartsWith("GO ", StringComparison.Ordinal)) return "this mod's own";
            return null;
        }

        /// <summary>Low VRAM: a health issue right now, mod-made textures above 15 % or textures above half of the total VRAM.</summary>
        private static bool Tight(float now)
        {
            // The check is made at most every 5 seconds; between checks the last answer is
            // returned.
            if (now < s_nextTightCheck) return s_tight;
            s_nextTightCheck = now + 5f;
            long vram = Math.Max(VramTracker.TotalVramMB, 1) * 1048576L;
            long used = (long)Texture.currentTextureMemory + ArrayBytes;
            VramTracker.VramProjection p = VramTracker.GetProjection(true);
            // Health status 2 or above counts as tight, besides the two memory shares.
            s_tight = LoadedByModsBytes >= vram * 0.15 || used >= vram * 0.5 || (int)p.HealthStatus >= 2;
            return s_tight;
        }

        /// <summary>Makes a flipped, still readable texture non-readable, so the CPU copy is dropped.</summary>
        private static void MakeNonReadable(Tracked t)
        {
            if (t.flipped && t.tex != null && t.tex.isReadable)
            {
                t.tex.Apply(false, true);
                t.bytes = GpuBytes(t.tex);
            }
            // Cleared even when nothing was done, so a texture is made non-readable at most once
            // through here.
            t.flipped = false;
        }

        private static void Tick()
        {
            float now = Time.unscaledTime;
            FitLog(now);
            if (now >= s_nextCountAt) Recount(now);
            if (!s_logged && now > 10f)
            {
                s_logged = true;
                Plugin.LogInfo("[Textures] " + StatusLine
                    + " | Unity texture memory " + Mb((long)Texture.currentTextureMemory)
                    + ", streaming mipmaps " + (QualitySettings.streamingMipmapsActive ? "on" : "off")
                    + ", saver " + (TextureSaver != null ? TextureSaver.Value.ToString() : "?"));
            }

            TextureSaverChoice choice = MasterEnable != null && MasterEnable.Value && TextureSaver != null ? TextureSaver.Value : TextureSaverChoice.Off;

            // With Auto, textures kept readable are queued again once video memory gets tight.
            if (choice == TextureSaverChoice.Auto && s_keptReadable > 0 && now >= s_nextTightCheck) if (Tight(now)) Requeue();

            // An empty queue ends a batch: the batch is logged and a forced run stops.
            if (s_pending.Count == 0)
            {
                if (s_batchCompressed + s_batchKept + s_batchSkipped > 0) LogBatch();
                s_forceNow = false;
                return;
            }

            if (choice == TextureSaverChoice.Off && !s_forceNow)
            {
                // The saver is off: the waiting textures are no longer kept readable.
                foreach (Tracked t in s_pending)
                {
                    if (t.tex != null) MakeNonReadable(t);
                    t.state = State.Kept;
                    t.why = "the saver is off";
                }
                s_pending.Clear();
                return;
            }

            // Frames paused after a slow compression are counted down before any other work.
            if (s_pauseFrames > 0) { s_pauseFrames--; return; }
            if (Player.m_localPlayer != null || TestInGame)
            {
                if (!s_forceNow) return;   // no compressing in game unless forced
            }

            bool force = s_forceNow || choice == TextureSaverChoice.Always;
            int minSize = TextureSaverMinSize != null ? TextureSaverMinSize.Value : 1024;

            for (int i = 0; i < s_pending.Count; i++)
            {
                Tracked t = s_pending[i];
                // i-- keeps the index right after Finish removes the entry, so the loop goes on
                // with the next texture.
                if (t.tex == null) { Finish(i--, t, State.Skipped, "destroyed"); continue; }
                // A texture changed again restarts its 3-second quiet wait.
                if (t.updates != t.tex.updateCount) { t.updates = t.tex.updateCount; t.changedAt = now; }
                if (now - t.changedAt < QuietSeconds || now < t.nextTry) continue;

                string why = Reject(t, minSize);
                // At most one texture is decided per frame; the rest wait for later frames.
                if (why != null) { Finish(i--, t, State.Skipped, why); return; }

                // The world and UI sets are at most 2 seconds old when a texture is judged.
                if (s_world == null || now - s_worldBuilt > 2f) RebuildWorldSets(now);
                int id = t.tex.GetInstanceID();
                if (!s_world.Contains(id) || s_ui.Contains(id))
                {
                    // A texture not yet in any material is tried again every 10 seconds, up to
                    // three times, before it is skipped.
                    if (!s_ui.Contains(id) && ++t.tries < 4) { t.nextTry = now + 10f; return; }
                    Finish(i--, t, State.Skipped, s_ui.Contains(id) ? "used by a sprite or a UI material" : "not used by a world material");
                    return;
                }
                // Without a force or Always, compression waits for tight memory; the texture stays
                // readable so Requeue can bring it back.
                if (!force && !Tight(now)) { Finish(i--, t, State.Kept, "video memory is not tight"); return; }
                CompressOne(i, t);
                return; // one texture at a time, then give the frame back
            }
        }

        private static void Finish(int index, Tracked t, State state, string why)
        {
            if (t.tex != null && state != State.Kept) MakeNonReadable(t);
            t.state = state;
            t.why = why;
            s_pending.RemoveAt(index);
            if (state == State.Skipped) s_batchSkipped++;
            else if (state == State.Kept) s_batchKept++;
            // Reasons are counted per text for the batch log.
            if (state != State.Compressed && why != null) { int n; s_batchWhy[why] = s_batchWhy.TryGetValue(why, out n) ? n + 1 : 1; }
        }

        private static void CompressOne(int index, Tracked t)
        {
            Texture2D tex = t.tex;
            long before = t.bytes;
            try
            {
                var sw = Stopwatch.StartNew();
                tex.Compress(TextureSaverQuality != null && TextureSaverQuality.Value == TextureSaverQualityChoice.High);
                sw.Stop();
                // Dropping the CPU copy follows Compress, which needs the pixels readable.
                if (t.wantNonReadable) tex.Apply(false, true); // drop the CPU copy now (the GPU keeps the texture)
                t.flipped = false;
                long after = GpuBytes(tex);
                double ms = sw.Elapsed.TotalMilliseconds;
                // A format still plain or a size not smaller means nothing was saved, so it is
                // counted as skipped.
                if (!IsCompressedFormat(tex.format) || after >= before)
                {
                    Finish(index, t, State.Skipped, "Compress had no effect");
                    return;
                }
                t.bytes = after;
                t.state = State.Compressed;
                s_pending.RemoveAt(index);
                CompressedCount++;
                CompressedSavedBytes += before - after;
                CompressedMilliseconds += ms;
                s_batchCompressed++;
                s_batchSaved += before - after;
                s_batchMs += ms;
                // A slow compression pauses the next few frames.
                s_pauseFrames = ms > 100 ? 12 : (ms > 30 ? 4 : 0);
                // Zero makes the next Tick recount the totals.
                s_nextCountAt = 0f;
            }
            catch (Exception e)
            {
                Finish(index, t, State.Skipped, "Compress threw " + e.GetType().Name);
            }
        }

        private static void LogBatch()
        {
            var why = new StringBuilder();
            foreach (KeyValuePair<string, int> kv in s_batchWhy) why.Append(why.Length > 0 ? ", " : "").Append(kv.Value).Append(' ').Append(kv.Key);
            Plugin.LogInfo($"[Textures] saver: {s_batchCompressed} textures compressed ({Mb(s_batchSaved)} saved, {s_batchMs:F0} ms on the main thread), "
                + $"{s_batchKept} left alone, {s_batchSkipped} do not qualify{(why.Length > 0 ? " (" + why + ")" : "")}; all in all {CompressedCount} compressed, {Mb(CompressedSavedBytes)} saved");
            s_batchSkipped = s_batchKept = s_batchCompressed = 0;
            s_batchMs = 0;
            s_batchSaved = 0;
            s_batchWhy.Clear();
        }

        #endregion

        #region Measurement

        private static void Recount(float now)
        {
            // The full recount runs at most every 2 seconds unless something resets the time.
            s_nextCountAt = now + 2f;
            int n = 0, kept = 0;
            long bytes = 0;
            List<int> dead = null;
            foreach (KeyValuePair<int, Tracked> kv in s_tracked)
            {
                Tracked t = kv.Value;
                if (t.tex == null)
                {
                    (dead ?? (dead = new List<int>())).Add(kv.Key);
                    continue;
                }
                n++;
                bytes += t.bytes;
                if (t.state == State.Kept && t.tex.isReadable) kept++;
            }
            s_keptReadable = kept;
            // The running total is reset to the recount, so any drift from OnLoaded corrections
            // ends here.
            s_loadedNow = bytes;
            if (dead != null) foreach (int id in dead) s_tracked.Remove(id);
            LoadedByModsCount = n;
            LoadedByModsBytes = bytes;
            RefreshArrays(now);
        }

        private static void RefreshArrays(float now)
        {
            if (now < s_nextArrayAt) return;
            s_nextArrayAt = now + 5f;
            long bytes = 0;
            int n = 0;
            Texture2DArray[] arrays = Resources.FindObjectsOfTypeAll<Texture2DArray>();
            for (int i = 0; i < arrays.Length; i++)
            {
                if (arrays[i] == null) continue;
                bytes += ArrayBytesOf(arrays[i]);
                n++;
            }
            ArrayBytes = bytes;
            ArrayCount = n;
        }

        /// <summary>Refreshes the counts: a full recount when it is due, otherwise the texture arrays at their own cadence.</summary>
        internal static void Refresh()
        {
            float now = Time.unscaledTime;
            if (now >= s_nextCountAt) Recount(now);
            else RefreshArrays(now);
        }

        #endregion

        #region Texture packs

        /// <summary>Known names for the GUIDs of the texture mods.</summary>
        private sealed class Known { public string guid, name; }

        private static readonly Known[] s_known =
        {
            new Known { guid = "Norger.Valheim.SideLoader", name = "VSideLoader" },
            new Known { guid = "cjayride.CustomTextures", name = "CustomTextures" },
            new Known { guid = "aedenthorn.CustomTextures", name = "CustomTextures" },
            new Known { guid = "RustyMods.Seasonality", name = "Seasonality" },
            new Known { guid = "shudnal.Seasons", name = "Seasons" },
            new Known { guid = "Badgers.HDValheimTextures", name = "Willybach's HD loader (HDValheimTextures)" },
            new Known { guid = "com.jekkle.valheim.carturhdblood", name = "Cartur's HD Blood" },
        };

        private static string s_detected;
        private static string[] s_detectedNames = Array.Empty<string>();
        private static float s_detectedAt = -1000f;

        /// <summary>Comma separated list of the texture packs that are installed (cheap: refreshed every 60 seconds).</summary>
        public static string Detected { get { Detect(); return s_detected; } }

        /// <summary>The installed texture packs by name.</summary>
        public static string[] DetectedNames { get { Detect(); return s_detectedNames; } }

        /// <summary>True with at least one detected texture pack (see <see cref="Detect"/>).</summary>
        public static bool AnyDetected => DetectedNames.Length > 0;

        internal static void Detect()
        {
            float now = Time.unscaledTime;
            // Detection runs at most every 60 seconds; the first call always runs.
            if (s_detected != null && now - s_detectedAt < 60f) return;
            s_detectedAt = now;
            var parts = new List<string>();
            var names = new List<string>();
            try
            {
                ScanPlugins(Chainloader.PluginInfos.Keys, id => Chainloader.PluginInfos.TryGetValue(id, out var info) ? info.Location : null, parts, names);
            }
            catch (Exception e)
            {
                Plugin.LogWarning("[Textures] Could not list the texture packs: " + e.Message);
            }
            s_detected = string.Join(", ", parts);
            s_detectedNames = names.ToArray();
        }

        /// <summary>
        /// The texture packs among the given plugins: a roster of known mods plus the HD terrain pack. Separated from <see cref="Detect"/> for testing.
        /// </summary>
        internal static void ScanPlugins(IEnumerable<string> guids, Func<string, string> locationOf, List<string> parts, List<string> names)
        {
            var have = new HashSet<string>(guids);
            foreach (Known k in s_known)
            {
                // Two GUIDs share a name; only the first installed one is listed.
                if (!have.Contains(k.guid) || names.Contains(k.name)) continue;
                names.Add(k.name);
                string dir = null;
                try
                {
                    string loc = locationOf(k.guid);
                    dir = string.IsNullOrEmpty(loc) ? null : Path.GetDirectoryName(loc);
                }
                catch (Exception) { }
                parts.Add(k.name + Describe(k.guid, dir));
            }
            string terrain = FindTerrainPack();
            if (terrain != null && !names.Contains("Badger's HD Terrain"))
            {
                names.Add("Badger's HD Terrain");
                parts.Add("Badger's HD Terrain data" + terrain);
            }
        }

        /// <summary>How much texture data a known pack carries on disk.</summary>
        private static string Describe(string guid, string dllDir)
        {
            try
            {
                if (guid == "Norger.Valheim.SideLoader" && dllDir != null)
                    return Folder(Path.Combine(dllDir, "Textures", "Load"), "PNG files");
                if ((guid == "cjayride.CustomTextures" || guid == "aedenthorn.CustomTextures") && dllDir != null)
                    return Folder(Path.Combine(dllDir, "CustomTextures"), "PNG files");
                if (guid == "RustyMods.Seasonality")
                {
                    var sb = new StringBuilder();
                    string bundles = Path.Combine(Paths.ConfigPath, "Seasonality");
                    if (Directory.Exists(bundles))
                    {
                        foreach (string b in Directory.GetFiles(bundles, "*.bundle"))
                            sb.Append(sb.Length > 0 ? ", " : "").Append("bundle ").Append(Path.GetFileNameWithoutExtension(b)).Append(' ').Append(Mb(new FileInfo(b).Length));
                    }
                    string folder = SeasonalityTextureFolder();
                    if (folder != null) sb.Append(sb.Length > 0 ? ", " : "").Append("texture folder ").Append(folder);
                    return sb.Length > 0 ? " (" + sb + ")" : "";
                }
                if (guid == "Badgers.HDValheimTextures")
                {
                    string dir = Path.Combine(Paths.PluginPath, "HDValheimTexturesData");
                    long main = FileLength(Path.Combine(dir, "Textures.dat"));
                    long over = FileLength(Path.Combine(dir, "OverrideTextures.dat"));
                    // Describe is where the size of the pack data for the status line is stored.
                    s_hdDataBytes = main + over;
                    return s_hdDataBytes > 0 ? " (texture data " + Mb(main) + " + " + Mb(over) + ")" : "";
                }
            }
            catch (Exception) { }
            return "";
        }

        private static long FileLength(string path) => File.Exists(path) ? new FileInfo(path).Length : 0;

        private static string Folder(string path, string what)
        {
            if (!Directory.Exists(path)) return "";
            int n = 0;
            long bytes = 0;
            foreach (string f in Directory.GetFiles(path, "*.png", SearchOption.AllDirectories))
            {
                n++;
                bytes += new FileInfo(f).Length;
            }
            return n > 0 ? $" ({n} {what}, {Mb(bytes)})" : "";
        }

        /// <summary>Texture Folder setting of RustyMods.Seasonality.</summary>
        private static string SeasonalityTextureFolder()
        {
            string cfg = Path.Combine(Paths.ConfigPath, "RustyMods.Seasonality.cfg");
            if (!File.Exists(cfg)) return null;
            string[] lines = File.ReadAllLines(cfg);
            foreach (string line in lines)
            {
                if (!line.StartsWith("Texture Folder", StringComparison.Ordinal)) continue;
                int eq = line.IndexOf('=');
                string v = eq >= 0 ? line.Substring(eq + 1).Trim() : null;
                int paren = v != null ? v.IndexOf(" (", StringComparison.Ordinal) : -1;
                // The value ends before its first " (", and a value starting with it is kept
                // whole.
                return paren > 0 ? v.Substring(0, paren) : v;
            }
            return null;
        }

        /// <summary>The HD terrain pack in the plugins folder: tile size (from the first tile's PNG header) and tile count. Null if there is none.</summary>
        private static string FindTerrainPack()
        {
            try
            {
                foreach (string dir in Directory.GetDirectories(Paths.PluginPath, "HDTerrainData", SearchOption.AllDirectories))
                {
                    string tile = Path.Combine(dir, "Terrain", "terraintile0.png");
                    if (!File.Exists(tile)) continue;
                    using (FileStream fs = File.OpenRead(tile))
                    {
                        var header = new byte[24];
                        if (fs.Read(header, 0, 24) != 24) continue;
                        // Big-endian width at bytes 16 to 19 of a PNG file, inside the IHDR chunk.
                        int size = header[16] << 24 | header[17] << 16 | header[18] << 8 | header[19];
                        // Half the matching files are counted as tiles.
                        int tiles = Directory.GetFiles(Path.Combine(dir, "Terrain"), "terraintile*.png").Length / 2;
                        return $" ({size} px tiles, {tiles} of them)";
                    }
                }
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>A note when a mod replaced the deferred lighting shader with one this GPU cannot run, null otherwise.</summary>
        public static string DeferredShaderNote
        {
            get
            {
                try
                {
                    Shader d = GraphicsSettings.GetCustomShader(BuiltinShaderType.DeferredShading);
                    return d != null && !d.isSupported
                        ? "the deferred lighting shader '" + d.name + "' set by a mod cannot be used by this GPU: the lit world draws magenta (VSideLoader 1.1.2's BetterLighting does this on Valheim 1.0: update it to 1.1.3)"
                        : null;
                }
                catch (Exception) { return null; }
            }
        }

        private static string s_statusLine = "";
        private static float s_statusAt = -10f;

        /// <summary>One status line about the texture packs, rebuilt at most once a second.</summary>
        public static string StatusLine
        {
            get
            {
                float now = Time.unscaledTime;
                // An empty line is always rebuilt, even within the second.
                if (now - s_statusAt < 1f && s_statusLine.Length > 0) return s_statusLine;
                s_statusAt = now;
                Refresh();
                var sb = new StringBuilder();
                if (AnyDetected) sb.Append("Texture packs: ").Append(Detected);
                else sb.Append("No texture packs detected");
                if (LoadedByModsCount > 0) sb.Append($" • {LoadedByModsCount} textures made from PNG files: {Mb(LoadedByModsBytes)}");
                if (CompressedCount > 0) sb.Append($" ({CompressedCount} compressed, {Mb(CompressedSavedBytes)} saved)");
                else if (TextureSaver != null && TextureSaver.Value == TextureSaverChoice.Off && LoadedByModsBytes >= Math.Max(VramTracker.TotalVramMB, 1) * 1048576L * 15 / 100)
                    sb.Append(" (the texture saver can compress them to a quarter)");
                if (ArrayBytes >= 1024 * 1024) sb.Append($" • {ArrayCount} texture arrays: {Mb(ArrayBytes)}");
                long budget = Math.Max(VramTracker.TotalVramMB, 1) * 1048576L;
                if (FitCount > 0) sb.Append($" • fitted to this GPU: {FitCount} textures loaded at up to {s_fitCap} px ({Mb(FitLoadedBytes)} instead of {Mb(FitFullBytes)})");
                else if (s_hdDataBytes > budget) sb.Append(" • its texture data (" + Mb(s_hdDataBytes) + ") is more than this GPU's video memory (" + Mb(budget) + ")" + (TexturePackFit != null && TexturePackFit.Value == TexturePackFitChoice.Off ? ": Texture pack fit (Auto) loads it smaller, after a restart" : ""));
                string dials = WorldSurfaceDials.DialsNote, deferred = DeferredShaderNote;
                if (dials != null) sb.Append(" • ").Append(dials);
                if (deferred != null) sb.Append(" • ").Append(deferred);
                return s_statusLine = sb.ToString();
            }
        }

        /// <summary>The status line with the video memory numbers and the saver's state.</summary>
        public static string StatusDetail
        {
            get
            {
                var sb = new StringBuilder(StatusLine);
                sb.Append("\nTextures in video memory (Unity's counter): " + Mb((long)Texture.currentTextureMemory) + ", texture arrays on top: " + Mb(ArrayBytes));
                sb.Append($"\nSaver: {(TextureSaver != null ? TextureSaver.Value.ToString() : "?")}, {s_pending.Count} waiting, {CompressedCount} compressed ({Mb(CompressedSavedBytes)} saved, {CompressedMilliseconds:F0} ms)");
                return sb.ToString();
            }
        }

        #endregion

        private static string Mb(long bytes)
        {
            // At 1 GB and above one decimal in GB, below it whole MB. Example: 1.5 GB shows as
            // "1.5 GB", 700 MB as "700 MB".
            return bytes >= 1L << 30
                ? (bytes / 1024.0 / 1024 / 1024).ToString("0.0", CultureInfo.InvariantCulture) + " GB"
                : (bytes / 1024.0 / 1024).ToString("0", CultureInfo.InvariantCulture) + " MB";
        }
    }
}
