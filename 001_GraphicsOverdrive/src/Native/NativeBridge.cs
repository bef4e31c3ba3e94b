/*
 * Wraps the native go_router library through P/Invoke and keeps its parsed reports in static state
 * for the rest of the mod. Init runs once: it reads the door patcher's environment variables,
 * checks the router's ABI version and render event, then sets Loaded and pulls the first reports.
 * While Loaded is false, the status readers, TryRenderSize and TryGetVideoMemory return empty,
 * zero or false. Refresh and RefreshFrameGen fill the shared fields from newline-separated
 * key=value text that the router writes into byte buffers. TryRenderSize and TryGetVideoMemory
 * call straight into the router, the first behind a cache keyed by backend, quality and size.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

namespace GraphicsOverdrive.Native
{
    // P/Invoke bridge to the native go-router plugin. The router dispatches to
    // its loaded backends (FSR 3, DLSS) and reports their state as key=value
    // lines, which this class parses.
    public static class NativeBridge
    {
        /// <summary>
        /// Init compares this with go_router_abi_version and leaves the router unloaded on any
        /// other value, so this number must change together with the native plugin.
        /// </summary>
        public const int ExpectedAbi = 6;

        // Stable backend ids as reported by go_router_status.
        public const int BackendFsr3 = 1;
        /// <summary>
        /// These ids are matched against the &lt;id&gt; part of backend.&lt;id&gt;.* status keys,
        /// which become s_backends entries keyed by that integer.
        /// </summary>
        public const int BackendDlss = 2; // NVIDIA DLSS

        // Native event codes.
        public const int EventUpscale = 1;
        public const int EventFeedFrameGen = 4;
        /// <summary>
        /// Both flags are single bits (4 and 8), so they can be ORed into one configuration word.
        /// </summary>
        public const uint FgCfgFill = 4u;
        public const uint FgCfgHudless = 8u;
        public const int EventRtProbe = 2;
        public const int EventRtPoll = 3;
        public const int EventRtFrame = 5;

        // Frame generation slot ids.
        public const int FgFsr3 = 1;
        public const int FgDlss = 2; // NVIDIA DLSS

        // go-router, the native core. It ships in the mod's own folder, so it
        // loads by plain name.
        [DllImport("go_router", EntryPoint = "go_router_abi_version")]
        private static extern int go_router_abi_version();

        /// <summary>
        /// Init treats a zero pointer from this as a failed load; a non-zero one is kept in
        /// RenderEvent.
        /// </summary>
        [DllImport("go_router", EntryPoint = "go_router_get_render_event")]
        private static extern IntPtr go_router_get_render_event();

        /// <summary>
        /// Returns 1 when it produced a render size; TryRenderSize also requires both sizes to be
        /// positive before it accepts the answer.
        /// </summary>
        [DllImport("go_router", EntryPoint = "go_router_render_size")]
        private static extern int go_router_render_size(int id, int quality, int outW, int outH, out int renderW, out int renderH);

        /// <summary>
        /// The status exports write UTF-8 text into buf and return a length; the callers treat a
        /// length at or above cap as text that did not fit.
        /// </summary>
        [DllImport("go_router", EntryPoint = "go_router_status")]
        private static extern int go_router_status(byte[] buf, int cap);

        [DllImport("go_router", EntryPoint = "go_router_fg_available")]
        private static extern int go_router_fg_available();

        [DllImport("go_router", EntryPoint = "go_router_fg_status")]
        private static extern int go_router_fg_status(byte[] buf, int cap);

        [DllImport("go_router", EntryPoint = "go_router_rt_status")]
        private static extern int go_router_rt_status(byte[] buf, int cap);

        /// <summary>
        /// Returns 1 on success; a router without this export throws EntryPointNotFoundException,
        /// which TryGetVideoMemory catches.
        /// </summary>
        [DllImport("go_router", EntryPoint = "go_router_video_memory")]
        private static extern int go_router_video_memory(out ulong usedBytes, out ulong budgetBytes);

        // The ray-tracing status as key=value pairs; empty while the router
        // is not loaded.
        public static Dictionary<string, string> RtStatus()
        {
            var m = new Dictionary<string, string>();
            if (!Loaded) return m;
            // A length at or above capacity means the text did not fit: for example 9000 with the
            // starting 8 KiB buffer grows it to 10024 bytes and asks once more.
            int need = RtAbi.go_rt_status(s_rtBuffer, s_rtBuffer.Length);
            if (need >= s_rtBuffer.Length)
            {
                s_rtBuffer = new byte[need + 1024];
                need = RtAbi.go_rt_status(s_rtBuffer, s_rtBuffer.Length);
            }
            // The byte count is clamped to 0..Length-1, so a negative return yields an empty
            // string and an oversize one is cut instead of read past the buffer.
            foreach (string line in Encoding.UTF8.GetString(s_rtBuffer, 0, Math.Max(0, Math.Min(need, s_rtBuffer.Length - 1))).Split('\n'))
            {
                int eq = line.IndexOf('=');
                // Lines without '=' or with an empty key are skipped; only the first '=' splits,
                // so a value may hold more of them, and a repeated key keeps its last value.
                if (eq > 0) m[line.Substring(0, eq)] = line.Substring(eq + 1);
            }
            return m;
        }

        // The router's own ray-tracing status as key=value pairs; empty while
        // the router is not loaded.
        public static Dictionary<string, string> RayTracingStatus()
        {
            var m = new Dictionary<string, string>();
            if (!Loaded) return m;
            // A fresh 16 KiB buffer each call with no retry, so a longer report is cut at 16383
            // bytes.
            var buf = new byte[16 * 1024];
            int need = go_router_rt_status(buf, buf.Length);
            foreach (string line in Encoding.UTF8.GetString(buf, 0, Math.Max(0, Math.Min(need, buf.Length - 1))).Split('\n'))
            {
                int eq = line.IndexOf('=');
                if (eq > 0) m[line.Substring(0, eq)] = line.Substring(eq + 1);
            }
            return m;
        }

        /// <summary>
        /// Holds the layer.* status keys with the prefix stripped, filled by Refresh; layer.device
        /// itself goes to DeviceName instead and never lands here.
        /// </summary>
        private static readonly Dictionary<string, string> s_layer = new Dictionary<string, string>();

        public static string LayerValue(string key)
        {
            // A key the router never reported reads as an empty string, not null.
            return s_layer.TryGetValue(key, out var v) ? v : "";
        }

        /// <summary>
        /// Set once in Init from go_router_fg_available; RefreshFrameGen does nothing while it is
        /// false.
        /// </summary>
        public static bool FgPresenterLoaded { get; private set; }

        public static bool Loaded { get; private set; }
        /// <summary>
        /// Empty once the router has loaded; otherwise the user-facing reason it did not, set by
        /// Init.
        /// </summary>
        public static string Unavailable { get; private set; } = "not checked yet";

        // What the native door patcher reported for this launch; empty when
        // the door was not installed.
        public static string DoorStatus { get; private set; } = "";
        // The door's stage for this launch, with its note.
        public static string DoorStage { get; private set; } = "";
        public static string DoorStageNote { get; private set; } = "";

        /// <summary>
        /// Empty means hardware ray tracing is on the game's device; any other value is the reason
        /// it is not, worded for the user.
        /// </summary>
        public static string RtDeviceReason
        {
            get
            {
                if (!Loaded) return "needs the Native Door: " + Unavailable;
                // A non-empty HardwareScan.RtSet wins; only an empty one falls back to the layer's
                // enabled_ext list, where finding VK_KHR_ray_query counts as on and anything else
                // as unknown, which ends in the default case.
                string set = HardwareScan.RtSet;
                if (set.Length == 0)
                    set = LayerValue("enabled_ext").IndexOf("VK_KHR_ray_query", StringComparison.Ordinal) >= 0 ? "on" : "unknown";
                switch (set)
                {
                    case "on": return "";
                    case "not_requested":
                        // The same not_requested state has two causes: a door stage of reduced
                        // means this launch dropped the extensions, otherwise the setting is off.
                        return DoorStage == "reduced"
                            ? "this game start left the ray tracing extensions out: " + DoorStageNote
                            : "hardware ray tracing is switched off in the settings (\"Hardware ray tracing\", with the ray tracing settings): switch it on and restart the game once";
                    case "not_offered": return "this GPU or its driver does not offer hardware ray tracing (VK_KHR_ray_query)";
                    case "refused": return "the graphics driver refused to start with the ray tracing extensions, so the game runs without them (details: layer.log in BepInEx/cache/GraphicsOverdrive/vulkan)";
                    default: return "hardware ray tracing is not on the game's device: restart the game once";
                }
            }
        }
        // Backend status reports, parsed out of go_router_status.
        private static readonly Dictionary<int, BackendInfo> s_backends = new Dictionary<int, BackendInfo>();
        /// <summary>
        /// Maps a packed backend, quality and size key to a packed render width and height;
        /// TryRenderSize describes both layouts.
        /// </summary>
        private static readonly Dictionary<long, long> s_sizeCache = new Dictionary<long, long>();
        /// <summary>
        /// Grown by Refresh whenever a status report does not fit, and kept at that larger size
        /// afterwards.
        /// </summary>
        private static byte[] s_statusBuffer = new byte[32 * 1024];

        public static string State { get; private set; } = "";
        public static string Error { get; private set; } = "";
        public static string DeviceName { get; private set; } = "";
        public static string Vendor { get; private set; } = "";
        public static IntPtr RenderEvent { get; private set; }
        /// <summary>
        /// For example last_us=2500 gives 2.5.
        /// </summary>
        public static float LastRecordMs { get; private set; }  // last_us, converted from microseconds

        // Frame generation status, parsed from go_router_fg_status.
        public sealed class FrameGenReport
        {
            /// <summary>
            /// Counters are sums over all swapchains from the latest RefreshFrameGen; PeriodMs is
            /// not summed but is the last positive period seen.
            /// </summary>
            public long PresentsReal;
            public long PresentsGenerated;
            public float PeriodMs;
            /// <summary>
            /// Null when the last report had no inputs_flipped line; otherwise true exactly when
            /// that line read 1.
            /// </summary>
            public bool? InputsUpright;
            public long AcquireMisses;
            public long GenerationWaits;
            public float TargetFps;
            public long FillFrames;
            public long FillTicksGenerated;
            public long FillDropped;
            /// <summary>
            /// State, Why and Active are only overwritten when their key appears, so they can keep
            /// older values; Pacing and the Hudless strings are reset to empty on every refresh.
            /// </summary>
            public string State = "";
            public string Why = "";
            public string Active = "";
            public string Pacing = "";
            public string Hudless = "";
            public string HudlessWhy = "";
            public string HudlessCheck = "";
            /// <summary>
            /// Kept across refreshes and never cleared; entries start usable until the presenter
            /// reports otherwise.
            /// </summary>
            public readonly Dictionary<int, BackendInfo> Backends = new Dictionary<int, BackendInfo>();
        }

        public static readonly FrameGenReport FrameGen = new FrameGenReport();

        public sealed class BackendInfo
        {
            public int Id;
            /// <summary>
            /// Only a usable value of exactly 1 sets this; new s_backends entries start false.
            /// </summary>
            public bool Usable;
            public string Name = "";
            public string Version = "";
            public string Why = "";
        }

        public static BackendInfo GetBackend(int id)
        {
            // Null for an id the router has not reported since load.
            return s_backends.TryGetValue(id, out var b) ? b : null;
        }

        /// <summary>
        /// Set once the router turns out not to export go_router_video_memory, and never cleared.
        /// </summary>
        private static bool s_videoMemoryMissing;

        // Local graphics memory use and budget in MB. A router that does not
        // export the query is remembered, so it is not asked again this session.
        public static bool TryGetVideoMemory(out float usedMB, out float budgetMB)
        {
            usedMB = budgetMB = 0f;
            if (!Loaded || s_videoMemoryMissing) return false;
            try
            {
                // A zero budget is treated as no answer, leaving both outputs at zero.
                if (go_router_video_memory(out ulong used, out ulong budget) == 1 && budget > 0)
                {
                    // Bytes become MB by dividing by 1024*1024: 2147483648 bytes used gives 2048.
                    usedMB = used / (1024f * 1024f);
                    budgetMB = budget / (1024f * 1024f);
                    return true;
                }
                return false;
            }
            catch (EntryPointNotFoundException)
            {
                s_videoMemoryMissing = true;
                return false;
            }
        }

        public static void Init()
        {
            // The door patcher exports these before Unity starts.
            DoorStatus = Environment.GetEnvironmentVariable("GO_NATIVE_STATUS") ?? "";
            DoorStage = Environment.GetEnvironmentVariable("GO_NATIVE_STAGE") ?? "";
            DoorStageNote = Environment.GetEnvironmentVariable("GO_NATIVE_STAGE_NOTE") ?? "";
            HardwareScan.Load(Environment.GetEnvironmentVariable("GO_NATIVE_DIR"));
            // This value is only tested for being empty; the imports still load go_router by plain
            // name.
            string routerDir = Environment.GetEnvironmentVariable("GO_ROUTER_LIB");
            if (string.IsNullOrEmpty(routerDir))
            {
                Unavailable = DoorStatus.Length > 0
                    ? "native door " + DoorStatus
                    : "the native door patcher is not installed";
                Plugin.LogInfo("[Native] " + NativeOptions.UpscalerNames + " not available: " + Unavailable);
                return;
            }
            try
            {
                // The first native call: a missing library or export throws here and is caught
                // below, leaving Loaded false.
                int abi = go_router_abi_version();
                if (abi != ExpectedAbi)
                {
                    Unavailable = $"the router plugin is version {abi}, this mod needs {ExpectedAbi}: reinstall Graphics Overdrive";
                    Plugin.LogWarning("[Native] " + Unavailable);
                    return;
                }
                RenderEvent = go_router_get_render_event();
                if (RenderEvent == IntPtr.Zero)
                {
                    Unavailable = "the router plugin returned no render event";
                    return;
                }
                // Loaded must be true before Refresh and RefreshFrameGen, which return at once
                // without it, and FgPresenterLoaded must be set before RefreshFrameGen for the
                // same reason.
                Loaded = true;
                Unavailable = "";
                Refresh();
                FgPresenterLoaded = go_router_fg_available() == 1;
                RefreshFrameGen();
                var sb = new StringBuilder();
                foreach (var b in s_backends.Values)
                    sb.Append(" | ").Append(b.Name).Append(b.Usable ? ": usable" : ": not usable (" + b.Why + ")");
                Plugin.LogInfo($"[Native] Router loaded (state {State}, GPU '{DeviceName}'){sb}");
            }
            catch (Exception ex)
            {
                // Resets Loaded in case a step after it was set threw.
                Loaded = false;
                Unavailable = "the router plugin could not be loaded (" + ex.GetType().Name + ": " + ex.Message + ")";
                Plugin.LogWarning("[Native] " + Unavailable);
            }
        }

        // Pulls the router's latest status.
        public static void Refresh()
        {
            if (!Loaded) return;
            // Same grow-and-retry as RtStatus: with the 32 KiB start, a reported 40000 grows the
            // buffer to 41024 bytes.
            int need = go_router_status(s_statusBuffer, s_statusBuffer.Length);
            if (need >= s_statusBuffer.Length)
            {
                s_statusBuffer = new byte[need + 1024];
                need = go_router_status(s_statusBuffer, s_statusBuffer.Length);
            }
            string[] lines = Encoding.UTF8.GetString(s_statusBuffer, 0, Math.Max(0, Math.Min(need, s_statusBuffer.Length - 1)))
                .Split('\n');
            // Nothing is cleared first: fields, layer values and backends whose keys are absent
            // keep their earlier values.
            foreach (string line in lines)
            {
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                string key = line.Substring(0, eq), val = line.Substring(eq + 1);
                switch (key)
                {
                    case "state": State = val; break;
                    case "error": Error = val; break;
                    case "layer.device": DeviceName = val; break;
                    case "vendor": Vendor = val; break;
                    case "last_us":
                        if (long.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out long us))
                            LastRecordMs = us / 1000f;
                        break;
                    default:
                        if (key.StartsWith("backend.", StringComparison.Ordinal))
                            ParseBackendKey(key, val);
                        else if (key.StartsWith("layer.", StringComparison.Ordinal))
                            s_layer[key.Substring(6)] = val;
                        break;
                }
            }
        }

        // backend.<id>.(name|version|usable|why)
        private static void ParseBackendKey(string key, string val)
        {
            string[] p = key.Split('.');
            // Keys need exactly three dot-separated parts with an integer middle: backend.1.usable
            // gives id 1 and field usable, while backend.x.name or backend.1.a.b are ignored.
            if (p.Length != 3 || !int.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int id)) return;
            // An entry is created even for an unknown field name, so GetBackend can return one
            // with only its Id set.
            if (!s_backends.TryGetValue(id, out BackendInfo info)) { info = new BackendInfo { Id = id }; s_backends[id] = info; }
            switch (p[2])
            {
                case "name": info.Name = val; break;
                case "version": info.Version = val; break;
                // Any value other than 1 marks the backend not usable.
                case "usable": info.Usable = val == "1"; break;
                case "why": info.Why = val; break;
            }
        }

        // Pulls the frame generation presenter's status, plus what it
        // reported about each backend.
        public static void RefreshFrameGen()
        {
            if (!Loaded || !FgPresenterLoaded) return;
            var buf = new byte[16 * 1024];
            // Unlike Refresh there is no retry: a longer report is cut to 16383 bytes.
            int need = go_router_fg_status(buf, buf.Length);
            string text = Encoding.UTF8.GetString(buf, 0, Math.Max(0, Math.Min(need, buf.Length - 1)));
            // The swapchain counters are summed over every swapchain reported.
            long presentsReal = 0, presentsGenerated = 0, acquireMisses = 0, waits = 0, fillFrames = 0, fillTicks = 0, fillDropped = 0;
            float period = 0f, targetFps = 0f;
            bool? flipped = null;
            string hudless = "", hudlessWhy = "", hudlessCheck = "", pacing = "";
            foreach (string line in text.Split('\n'))
            {
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                string key = line.Substring(0, eq), val = line.Substring(eq + 1);
                switch (key)
                {
                    case "state": FrameGen.State = val; break;
                    case "why": FrameGen.Why = val; break;
                    case "active": FrameGen.Active = val; break;
                    // A value of 1 gives true, any other value false; with no such line it stays
                    // null.
                    case "inputs_flipped": flipped = val == "1"; break;
                    case "pacing": pacing = val; break;
                    // A failed parse sets targetFps to 0, the same as a missing line.
                    case "target_fps": float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out targetFps); break;
                    case "hudless": hudless = val; break;
                    case "hudless_why": hudlessWhy = val; break;
                    case "hudless_check": hudlessCheck = val; break;
                    default:
                        if (key.StartsWith("swapchain.", StringComparison.Ordinal))
                        {
                            // Counters from every swapchain.<n>.* line are added up: two
                            // swapchains with presents_real 100 and 50 give 150. Unparsable values
                            // are skipped.
                            if (key.EndsWith(".presents_real", StringComparison.Ordinal) && long.TryParse(val, out long pr)) presentsReal += pr;
                            else if (key.EndsWith(".presents_generated", StringComparison.Ordinal) && long.TryParse(val, out long pg)) presentsGenerated += pg;
                            else if (key.EndsWith(".period_ms", StringComparison.Ordinal) && float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out float p) && p > 0f) period = p;
                            else if (key.EndsWith(".acquire_misses", StringComparison.Ordinal) && long.TryParse(val, out long am)) acquireMisses += am;
                            else if (key.EndsWith(".generation_waits", StringComparison.Ordinal) && long.TryParse(val, out long gw)) waits += gw;
                            else if (key.EndsWith(".fill_frames", StringComparison.Ordinal) && long.TryParse(val, out long ff)) fillFrames += ff;
                            else if (key.EndsWith(".fill_ticks_generated", StringComparison.Ordinal) && long.TryParse(val, out long ft)) fillTicks += ft;
                            else if (key.EndsWith(".fill_dropped", StringComparison.Ordinal) && long.TryParse(val, out long fd)) fillDropped += fd;
                        }
                        else if (key.StartsWith("backend.", StringComparison.Ordinal))
                        {
                            // backend.<id>.(name|usable|why): the presenter's own judgements
                            string[] p = key.Split('.');
                            if (p.Length == 3 && int.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int id))
                            {
                                if (!FrameGen.Backends.TryGetValue(id, out BackendInfo bi))
                                    FrameGen.Backends[id] = bi = new BackendInfo { Id = id, Usable = true };
                                if (p[2] == "name") bi.Name = val;
                                else if (p[2] == "usable") bi.Usable = val == "1";
                                else if (p[2] == "why") bi.Why = val;
                            }
                        }
                        break;
                }
            }
            // Counters are assigned only here, so each refresh replaces the previous totals
            // instead of adding to them.
            FrameGen.PresentsReal = presentsReal;
            FrameGen.PresentsGenerated = presentsGenerated;
            FrameGen.PeriodMs = period;
            FrameGen.InputsUpright = flipped;
            FrameGen.AcquireMisses = acquireMisses;
            FrameGen.GenerationWaits = waits;
            FrameGen.Pacing = pacing;
            FrameGen.TargetFps = targetFps;
            FrameGen.FillFrames = fillFrames;
            FrameGen.FillTicksGenerated = fillTicks;
            FrameGen.FillDropped = fillDropped;
            FrameGen.Hudless = hudless;
            FrameGen.HudlessWhy = hudlessWhy;
            FrameGen.HudlessCheck = hudlessCheck;
        }

        // One scratch buffer, grown past the largest answer seen yet.
        private static byte[] s_rtBuffer = new byte[8 * 1024];

        // The render size for one output size at one quality, cached per
        // backend, quality and size.
        public static bool TryRenderSize(int backend, int quality, int outW, int outH, out int renderW, out int renderH)
        {
            renderW = renderH = 0;
            if (!Loaded || outW <= 0 || outH <= 0) return false;
            // The four inputs are packed by bit position: backend 1, quality 2 at 1920x1080 gives
            // (1<<56)|(2<<48)|(1920<<24)|1080.
            long key = ((long)backend << 56) | ((long)quality << 48)
                | ((long)outW << 24) | (long)outH;
            if (s_sizeCache.TryGetValue(key, out long packed))
            {
                // The cached value holds the width in the high 32 bits and the height in the low
                // 32: 1280x720 is stored as (1280<<32)|720.
                renderW = (int)(packed >> 32);
                renderH = (int)(packed & 0xFFFFFFFF);
                // A cached refusal holds zeros and returns false without asking the router again.
                return renderW > 0;
            }
            try
            {
                bool ok = go_router_render_size(backend, quality, outW, outH, out renderW, out renderH) == 1
                    && renderW > 0 && renderH > 0;
                if (!ok) renderW = renderH = 0;
                // A refusal is cached as zero: the router's answer does not
                // change for a fixed backend, GPU and size pair.
                s_sizeCache[key] = ((long)renderW << 32) | (uint)renderH;
                return ok;
            }
            catch (Exception ex)
            {
                // An exception is not cached, so the next call with the same key asks the router
                // again.
                Plugin.LogWarning("[Native] render size query failed: " + ex.Message);
                return false;
            }
        }
    }
}
