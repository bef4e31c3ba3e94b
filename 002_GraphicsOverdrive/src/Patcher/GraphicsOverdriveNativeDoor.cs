using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using Mono.Cecil;

namespace GraphicsOverdrive.Patcher
{
    /// <summary>
    /// The native door: registers the Vulkan layer the native build produces.
    ///
    /// It is a BepInEx <i>patcher</i>: BepInEx loads this file before Unity and before the game
    /// decides which renderer it uses; that is the point in time the door has to catch. It checks
    /// that the native files for this platform are present and intact, decides between a full and a
    /// reduced start (ray tracing and the frame generation preload are left out after a start that
    /// never drew a frame, and the door stops in safe mode after too many of those in a row), writes
    /// the layer manifest and its config into the cache folder, and requests the layer through
    /// <b>VK_ADD_LAYER_PATH</b>, <b>VK_LOADER_LAYERS_ENABLE</b> and <b>VK_INSTANCE_LAYERS</b>.
    /// On Windows the loader check decides at the end whether the request stands.
    ///
    /// Safety rule of the door, as for every component: if anything fails here the game starts
    /// normally.
    /// </summary>
    public static class NativeDoor
    {
        internal const string LayerName = "VK_LAYER_WELDEVEX_graphics_overdrive";
        const string LibBase = "VkLayer_weldevex_graphicsoverdrive";
        const string PluginGuid = "com.weldevex.graphicsoverdrive";
        internal const string LayerDescription = "Graphics Overdrive native layer (client-side)";

        // Native starts in a row without a drawn frame before the door stops trying (safe mode).
        const int StrikeLimit = 2;

        // The strike record is reset on the first start after a layer version change (the `Strikes
        // since` marker).
        const string StrikesSince = "1.1.1";

        // Fallback stage a strike produces: the reduced start leaves ray tracing and the frame
        // generation preload out.
        const int StageFull = 0;
        const int StageReduced = 1;

        // Overridable through the [Native] DeviceExtensions/Features config keys.
        const string DefaultDeviceExtensions =
            "VK_NVX_binary_import,VK_NVX_image_view_handle,VK_KHR_push_descriptor,VK_KHR_buffer_device_address,"
            + "VK_KHR_timeline_semaphore,VK_KHR_synchronization2";
        const string DefaultFeatures = "bufferDeviceAddress,timelineSemaphore,synchronization2,storageWriteNoFormat,storageReadNoFormat";

        // The layer's hardware ray tracing set, requested only on a full start with [Native] RayTracing on.
        const string RayTracingExtensions =
            "VK_KHR_deferred_host_operations,VK_EXT_descriptor_indexing,VK_KHR_buffer_device_address,VK_KHR_shader_float_controls,"
            + "VK_KHR_spirv_1_4,VK_KHR_acceleration_structure,VK_KHR_ray_query,VK_KHR_ray_tracing_pipeline";
        const string RayTracingFeatures = "bufferDeviceAddress,accelerationStructure,rayQuery,rayTracingPipeline";

        static ManualLogSource log;
        static string workDir;

        static readonly StringBuilder pendingFile = new StringBuilder();

        [DllImport("libc", EntryPoint = "setenv")]
        static extern int c_setenv(string name, string value, int overwrite);

        /// <summary>No DLL patching; the door works before BepInEx loads any mod.</summary>
        public static IEnumerable<string> TargetDLLs => new string[0];

        /// <summary>
        /// Nothing is patched: TargetDLLs is empty, so this is never given an assembly to change.
        /// </summary>
        public static void Patch(AssemblyDefinition assembly) { }

        public static void Initialize()
        {
            // The finally block flushes the notes on every path, including an early return and a
            // caught exception.
            try { Run(); }
            catch (Exception e) { Note("Native door failed and was ignored, the game starts normally: " + e); }
            finally { FlushFile(); }
        }

        static void Run()
        {
            log = Logger.CreateLogSource("GraphicsOverdrive.Native");
            bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
            // This captures the loader state before any SetEnv call below changes the environment.
            if (windows) WindowsLoaderCheck.CaptureEnvironment(); // loader installation state, before anything is changed

            // The platform is decided before anything touches the environment: a native set that is
            // not there (any platform this package ships nothing for) must leave the game completely
            // untouched.
            bool mac = !windows && File.Exists("/System/Library/CoreServices/SystemVersion.plist");
            string platformDir = windows ? "windows-x64" : (mac ? "macos" : "linux-x64");
            string libFile = windows ? LibBase + ".dll" : LibBase + ".so";
            string patcherDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // The path is <patcher folder>/native/<platform>/<library>, the same layout
            // NativeFrameGen and NativeRoute use.
            string libSrc = Path.Combine(Path.Combine(Path.Combine(patcherDir, "native"), platformDir), libFile);
            if (!File.Exists(libSrc))
            {
                log.LogInfo("Native door not available: this package has no native files for "
                    + platformDir + " (" + libSrc + "). FSR 3 stays off; the mod works as usual.");
                return;
            }

            workDir = Path.Combine(Path.Combine(Paths.CachePath, "GraphicsOverdrive"), "vulkan");
            Directory.CreateDirectory(workDir);

            string cfgFile = Path.Combine(Paths.ConfigPath, PluginGuid + ".cfg");

            // The frame generation choice from the config. NVIDIA Smooth Motion needs no native layer,
            // so it is requested before the native checks (game process only).
            string choice = NativeFrameGen.Choice((sec, key, dflt) => ReadConfigString(cfgFile, sec, key, dflt));
            // A null process name counts as a game process.
            bool gameProcess = !(Paths.ProcessName ?? "").ToLowerInvariant().Contains("server");
            if (choice == "NvidiaSmoothMotion" && gameProcess)
                NativeFrameGen.SmoothMotion(Note, SetEnv);
            string reason;
            bool switchedOff;
            // Every stop here happens after the Smooth Motion request, so that request stays in
            // place even when the native layer is not activated.
            if (!ShouldActivate(out reason, out switchedOff)) {
                NotActive(reason, switchedOff ? "off" : "not active");
                // Switching off is a real choice (settings menu or the config): the router and the
                // Windows registry route are removed then too.
                if (switchedOff) {
                    NativeRoute.Remove(Note);
                    if (windows) WindowsLoaderCheck.RemoveRegistryRoute(Note, workDir);
                }
                return;
            }

            // Verify the native payload only when the sha256 sidecar exists. A sidecar that exists but does not match the payload is an integrity issue and must not activate native mode.
            string payloadSha = NativeFiles.ReadSha256File(libSrc + ".sha256");
            // A missing sidecar lets the payload through unchecked. The hex comparison ignores
            // case, so upper- and lowercase sidecars both match.
            if (payloadSha != null && !string.Equals(payloadSha, NativeFiles.Sha256Hex(libSrc), StringComparison.OrdinalIgnoreCase)) {
                NotActive("payload hash mismatch", "not active");
                return;
            }
            string state = Path.Combine(workDir, "state.txt");      // status the layer reports
            string strikesFile = Path.Combine(workDir, "strikes.txt");    // native starts in a row without a frame
            int stage;
            string note;
            bool firstStartOfVersion;
            if (!ChooseStage(state, strikesFile, out stage, out note, out reason, out firstStartOfVersion)) {
                // Safe mode: too many native starts in a row never reached a first frame.
                NotActive(reason, "not active");
                return;
            }
            if (stage == StageFull) {
                // GO_NATIVE_STATUS is set once here and may be overwritten by NotActive after the
                // Windows loader check.
                SetEnv("GO_NATIVE_STATUS", "active");
            } else {
                SetEnv("GO_NATIVE_STATUS", "active (reduced start: " + note + ")"); // first thing the status shows for this session
                SetEnv("GO_NATIVE_STAGE_NOTE", note);
                Note("Reduced start: " + note);
            }
            SetEnv("GO_NATIVE_STAGE", stage == StageFull ? "full" : "reduced");
            SetEnv("GO_NATIVE_DIR", workDir);                       // so the layer writes its files here too
            // The old scan is removed so that a scan file present after this start can only come
            // from this start.
            SafeDelete(Path.Combine(workDir, "hardware-scan.txt")); // native starts can write it again

            // Settings the layer reads from its config at its own startup.
            bool rayTracing = ReadConfigBool(cfgFile, "Native", "RayTracing", true);
            // On the first start of this version, a false that is already in an existing config
            // file is treated as an old default and turned back on. Without a config file, the
            // true fallback already applies.
            if (!rayTracing && firstStartOfVersion && File.Exists(cfgFile)) {
                rayTracing = true;
                SetEnv("GO_NATIVE_RT_DEFAULT", "1");
                Note("[Native] RayTracing = false in the config is the default of an earlier version: switched on (ray tracing is part of the full set now; turn it off again in the settings if you do not want it)");
            }
            bool frameGenPreload = ReadConfigBool(cfgFile, "Native", "FrameGenPreload", true);

            string manifestDst = Path.Combine(workDir, LibBase + ".json");
            string layerCfg = Path.Combine(workDir, "layer.cfg");
            File.WriteAllText(manifestDst, BuildManifest(libSrc));
            // Ray tracing goes into the layer config only on a full start, whatever the config
            // says, so a reduced start always leaves it out.
            File.WriteAllText(layerCfg, BuildLayerConfig(state, rayTracing && stage == StageFull, stage));

            // Point the loader at our layer folder and request the layer; our entry is added to
            // whatever values the game and other mods already had.
            char sep = windows ? ';' : ':';
            // The work folder goes in front, so the loader finds this manifest before any layer
            // folders that were already listed. For example, Prepend("/x", "/w", ':') gives
            // "/w:/x".
            SetEnv("VK_ADD_LAYER_PATH", Prepend(Environment.GetEnvironmentVariable("VK_ADD_LAYER_PATH"), workDir, sep));
            // VK_LOADER_LAYERS_ENABLE is always comma separated, while VK_INSTANCE_LAYERS uses the
            // platform's path separator.
            SetEnv("VK_LOADER_LAYERS_ENABLE", Append(Environment.GetEnvironmentVariable("VK_LOADER_LAYERS_ENABLE"), LayerName, ','));
            SetEnv("VK_INSTANCE_LAYERS", Append(Environment.GetEnvironmentVariable("VK_INSTANCE_LAYERS"), LayerName, sep));
            SetEnv("GO_LAYER_CONFIG", layerCfg);
            SetEnv("GO_LAYER_LIB", libSrc);                         // the layer's own route to its payload
            Note((windows
                    ? "Native Vulkan layer requested through the environment (the Windows loader check below decides): "
                    : "Native Vulkan layer activated: ")
                + LayerName + " from " + libSrc + " (manifest " + manifestDst + ")");

            // The native router, dispatching to the add-on backends.
            NativeRoute.Install(patcherDir, platformDir, workDir, Note, SetEnv);

            // Frame generation presenter: the handoff lives in NativeFrameGen.
            if (choice == "FSR3" || choice == "DLSS") {
                NativeFrameGen.ActivatePresenter(choice, patcherDir, platformDir, workDir, Note, SetEnv,
                    (a, b) => Prepend(a, b, sep), Append);
            } else if (choice == "Off" && frameGenPreload && stage == StageFull) {
                // Preloaded while frame generation is off, so it can be switched on later.
                NativeFrameGen.ActivatePresenter("Off", patcherDir, platformDir, workDir, Note, SetEnv,
                    (a, b) => Prepend(a, b, sep), Append);
            } else if (choice == "Off" && frameGenPreload) {
                Note("Frame generation presenter not preloaded: reduced start (frame generation is switched on with a restart this session)");
            }

            // On Windows the loader check decides whether the layer request stands.
            if (windows) {
                // A non-null return is the reason the request does not stand. The door variables
                // set above are then taken back out of the environment.
                string loaderNotActive = WindowsLoaderCheck.Run(workDir, libSrc, Note, SetEnv);
                if (loaderNotActive != null) {
                    NotActive(loaderNotActive, "not active");
                    WindowsLoaderCheck.UnsetDoorVariables(SetEnv);
                }
            }
        }
        static void NotActive(string reason, string kind)
        {
            Note("Native Vulkan layer not activated: " + reason);
            SetEnv("GO_NATIVE_STATUS", kind + ": " + reason);
        }

        /// <summary>
        /// The door asks for the native layer only when GO_NATIVE and the config allow it, the
        /// process is a 64-bit game client with graphics, and no other graphics API was forced on
        /// the command line; on Windows the game must be started with -force-vulkan.
        /// </summary>
        static bool ShouldActivate(out string reason, out bool switchedOff)
        {
            switchedOff = false;
            string about = Environment.GetEnvironmentVariable("GO_NATIVE");
            // GO_NATIVE=0 wins over everything. GO_NATIVE=1 only skips the config switch at the
            // Enabled check below; the other checks still apply.
            if (about == "0") { reason = "GO_NATIVE=0"; return false; }

            string[] args = Environment.GetCommandLineArgs();
            foreach (string a in args)
                if (a.ToLowerInvariant() == "-nographics") { reason = "headless process (-nographics)"; return false; }

            string process = Paths.ProcessName ?? "";
            // Any process name containing "server" counts as a server, in any letter case.
            if (process.ToLowerInvariant().Contains("server")) // dedicated server build; it has no Vulkan use
            { reason = "dedicated server process (" + process + ")"; return false; }

            if (IntPtr.Size != 8) { reason = "32-bit process"; return false; }

            // Only this refusal sets switchedOff, which is what makes Run remove the router and
            // the registry route.
            if (about != "1" && !ReadConfigBool(Path.Combine(Paths.ConfigPath, PluginGuid + ".cfg"), "Native", "Enabled", true))
            { reason = "switched off in the config ([Native] Enabled = false)"; switchedOff = true; return false; }

            // The launch itself: -force-vulkan is required on Windows; the explicit switches to
            // other graphics APIs are always respected.
            bool forced = false;
            foreach (string a in args) {
                string al = a.ToLowerInvariant();
                if (al == "-force-vulkan") forced = true;
                // One of these switches refuses activation even when -force-vulkan is also given.
                if (al == "-force-d3d11" || al == "-force-d3d12" || al == "-force-glcore"
                        || al == "-force-opengl" || al == "-force-gles" || al == "-force-metal")
                { reason = "the game was launched with " + a + " (native mode is Vulkan only)"; return false; }
            }
            // Outside Windows, activation does not need -force-vulkan.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT && !forced)
            { reason = "on Windows the game runs Direct3D 11 unless it is started with -force-vulkan: add -force-vulkan to Valheim's launch options"; return false; }

            reason = null;
            return true;
        }

        /// <summary>
        /// Decides whether this start leaves the heavier layer work out (ray tracing and the frame
        /// generation presenter preload). A start that stopped before its first frame makes the next
        /// start a reduced one; <c>StrikeLimit</c> such starts in a row put the door into safe mode
        /// (returns false). A reduced stage can stick until stage.txt is deleted or the game is
        /// started once with GO_NATIVE_RESET=1.
        /// </summary>
        static bool ChooseStage(string state, string strikesFile, out int stage, out string note, out string reason, out bool firstStartOfVersion)
        {
            reason = null; note = null; stage = StageFull;
            string stageFile = Path.Combine(Path.GetDirectoryName(strikesFile), "stage.txt");

            // GO_NATIVE_RESET=1 starts from a clean slate.
            if (Environment.GetEnvironmentVariable("GO_NATIVE_RESET") == "1") {
                // This runs before the version check, so a reset and a first start of a version
                // both leave the same empty slate.
                SafeDelete(state); SafeDelete(strikesFile); SafeDelete(stageFile);
            }

            // Version-aware initialization on layer version change: state, strikes and stage are cleared once per installed layer version, recorded in `strikes-since.txt`.
            string sinceFile = Path.Combine(Path.GetDirectoryName(strikesFile), "strikes-since.txt");
            // A missing or unreadable marker reads as null, which counts as a first start of this
            // version.
            string since = null; try { if (File.Exists(sinceFile)) since = File.ReadAllText(sinceFile).Trim(); } catch { }
            firstStartOfVersion = since != StrikesSince;
            if (firstStartOfVersion) {
                // The old count is read only for the note. The files are cleared below whether or
                // not there was old state.
                int oldStrikes = 0; try { if (File.Exists(strikesFile)) int.TryParse(File.ReadAllText(strikesFile).Trim(), out oldStrikes); } catch { }
                bool hadOldState = oldStrikes > 0 || ReadStateValue(state) == "safe_mode" || File.Exists(stageFile);
                if (hadOldState) Note("Safe-mode count from an older version cleared (" + oldStrikes + " strike(s)): version " + StrikesSince + " starts from a clean slate (it loads more by default and falls back in stages)");
                SafeDelete(state); SafeDelete(strikesFile); SafeDelete(stageFile);
                // The marker is written once per version, so this block does not rerun on later
                // starts of the same version.
                try { File.WriteAllText(sinceFile, StrikesSince + "\n"); } catch { } // no rewrite at every game start
            }

            int strikes = 0;
            try { if (File.Exists(strikesFile)) int.TryParse(File.ReadAllText(strikesFile).Trim(), out strikes); } catch { }
            int priorStage = 0; bool sticky = false;
            try {
                if (File.Exists(stageFile))
                    foreach (string ln in File.ReadAllLines(stageFile)) {
                        // Substring(6) skips "stage=" and Substring(7) skips "sticky=". A value
                        // that does not parse leaves priorStage at 0, the full stage.
                        if (ln.StartsWith("stage=")) int.TryParse(ln.Substring(6).Trim(), out priorStage);
                        else if (ln.StartsWith("sticky=")) sticky = ln.Substring(7).Trim() == "1";
                    }
            } catch { }

            string outcome = ReadStateValue(state);
            // Only these three states count as a hang before the first frame. A missing state file
            // or any other value leaves the strike count unchanged, so a start the layer never
            // reached does not add a strike.
            bool hadLoadClaim = outcome == "instance_created" || outcome == "device_created" || outcome == "swapchain_requested";
            // A drawn frame or a clean exit resets the count. The StrikeLimit therefore counts
            // consecutive failed native starts, never failures spread across sessions.
            if (outcome == "ok" || outcome == "clean_exit") strikes = 0;      // frames drawn, or the session ended cleanly under the loader
            else if (hadLoadClaim) strikes += 1;                // a start hung in the pre-drawing load
            // The count is written back before the limit check, so the next start sees it even
            // when this start goes on to safe mode.
            try { File.WriteAllText(strikesFile, strikes.ToString()); } catch { }

            // With StrikeLimit = 2, a first hang gives strikes = 1 and a reduced start. A second
            // hang in a row gives 2, and the door stops here.
            if (strikes >= StrikeLimit) {
                // Safe mode: the state file records it for the next start too.
                try { File.WriteAllText(state, "state=safe_mode\n"); } catch { }
                reason = "safe mode: " + strikes + " native starts in a row never reached a first frame. Delete "
                    + strikesFile + " or start once with GO_NATIVE_RESET=1 to try again";
                return false;
            }

            string why = outcome == "instance_created" ? "while the graphics device was being created"
                : outcome == "swapchain_requested" ? "while the game's swapchain was being created"
                : "after the graphics device was created (or it was closed while the game loaded its plugins)";
            if (hadLoadClaim) {
                stage = StageReduced;
                // A start that stopped anywhere but after device creation makes the reduced stage stick when the last start was a full one.
                bool proven = outcome != "device_created";
                // Stickiness is only set on the step down from a full start. Once set, it is
                // carried over from stage.txt until that file is deleted.
                if (priorStage == StageFull && proven) sticky = true;
                note = "the last start never reached its first frame (it stopped " + why
                    + "), so this start leaves out the ray tracing set and the frame generation preload. "
                    + (sticky ? "Delete " + stageFile + " or start once with GO_NATIVE_RESET=1 to try the full set again"
                              : "If this start runs, the next one tries the full set again");
            } else if (sticky) {
                // An earlier stop made the reduced stage stick.
                stage = StageReduced;
                note = "an earlier start stopped while the graphics device or the swapchain was being created, so ray tracing set and frame generation preload stay left out. Delete "
                    + stageFile + " or start once with GO_NATIVE_RESET=1 to try the full set again";
            }

            // The stage file is rewritten on every start, so a full start with sticky = 0 becomes
            // the priorStage that the next hang is measured against.
            try { File.WriteAllText(stageFile, "stage=" + stage + "\nsticky=" + (sticky ? "1" : "0") + "\n"); } catch { }
            // The state file is cleared so the layer writes a fresh outcome for this start.
            // Without this, an old hang state would add a strike again on the next start.
            SafeDelete(state);
            return true;
        }

        static string BuildManifest(string payload)
        {
            return ManifestJson(LayerName, payload, LayerDescription, false);
        }

        /// <summary>The Vulkan layer manifest.</summary>
        internal static string ManifestJson(string name, string libraryPath, string description, bool implicitLayer)
        {
            // Backslashes are escaped before quotes, so the backslash added in front of a quote is
            // not doubled. A Windows path like C:\a becomes C:\\a in the JSON.
            string lib = libraryPath.Replace("\\", "\\\\").Replace("\"", "\\\"");
            return "{\n"
                + "  \"file_format_version\": \"1.2.0\",\n"
                + "  \"layer\": {\n"
                + "    \"name\": \"" + name + "\",\n"
                + "    \"type\": \"GLOBAL\",\n"
                + "    \"library_path\": \"" + lib + "\",\n"
                + "    \"api_version\": \"1.3.0\",\n"
                + "    \"implementation_version\": \"1\",\n"
                + "    \"description\": \"" + description + "\",\n"
                + "    \"functions\": { \"vkNegotiateLoaderLayerInterfaceVersion\": \"vkNegotiateLoaderLayerInterfaceVersion\" }"
                + (implicitLayer
                    ? ",\n    \"disable_environment\": { \"GO_NATIVE_DOOR_OFF\": \"1\" },\n"
                      + "    \"enable_environment\": { \"GO_NATIVE_DOOR\": \"1\" }\n"
                    : "\n")
                + "  }\n"
                + "}\n";
        }

        static string BuildLayerConfig(string state, bool withRt, int stage)
        {
            // Each call rereads the config file. The overrides replace the default lists as a
            // whole rather than adding to them.
            string cfgFile = Path.Combine(Paths.ConfigPath, PluginGuid + ".cfg");
            string devExt = ReadConfigString(cfgFile, "Native", "DeviceExtensions", DefaultDeviceExtensions);
            string features = ReadConfigString(cfgFile, "Native", "Features", DefaultFeatures);
            bool injectOn = ReadConfigBool(cfgFile, "Native", "Inject", true);
            // The log level is passed on as written, with no check of its value.
            string level = ReadConfigString(cfgFile, "Native", "LayerLogLevel", "1");

            var sb = new StringBuilder();
            sb.Append("log=").Append(Path.Combine(workDir, "layer.log")).Append('\n');
            sb.Append("state_file=").Append(state).Append('\n');
            sb.Append("scan_file=").Append(Path.Combine(workDir, "hardware-scan.txt")).Append('\n');
            sb.Append("stage=").Append(stage == StageFull ? "full" : "reduced").Append('\n'); // which level this start runs
            sb.Append("inject=").Append(injectOn ? "1" : "0").Append('\n');
            sb.Append("log_level=").Append(level).Append('\n');
            sb.Append("device_extensions=").Append(devExt).Append('\n');
            sb.Append("features=").Append(features).Append('\n');
            if (withRt) {
                sb.Append("rt_device_extensions=").Append(RayTracingExtensions).Append('\n');
                sb.Append("rt_features=").Append(RayTracingFeatures).Append('\n');
                Note("Ray tracing set requested ([Native] RayTracing): the layer adds the hardware ray tracing extensions the GPU offers, and drops them again if the driver refuses the device with them");
            }
            return sb.ToString();
        }

        internal static string Prepend(string existing, string value, char sep)
        {
            // An empty or null value yields just the new entry, with no stray separator.
            return string.IsNullOrEmpty(existing) ? value : value + sep + existing;
        }

        /// <summary>
        /// The new entry is added at the end, and only when it is not already one of the listed
        /// entries. For example, Append("A,B", "B", ',') returns "A,B" unchanged, so a second run
        /// or another mod does not list the layer twice.
        /// </summary>
        internal static string Append(string existing, string value, char sep)
        {
            if (string.IsNullOrEmpty(existing)) return value;
            // Entries are compared exactly, so a case difference or surrounding spaces count as a
            // different entry.
            foreach (string p in existing.Split(sep))
                if (p == value) return existing;
            return existing + sep + value;
        }

        /// <summary>
        /// Environment variable that a game on native Vulkan will inherit: through .NET (environ)
        /// and through libc's own copy (what native children see).
        /// </summary>
        static void SetEnv(string name, string value)
        {
            // On Windows the .NET call alone changes the process environment.
            Environment.SetEnvironmentVariable(name, value);
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                // Outside Windows, native code reads libc's environment, which this call updates.
                // Overwrite = 1 replaces any existing value.
                try { c_setenv(name, value, 1); }
                catch (Exception e) { Note("setenv(" + name + ") through libc failed: " + e.Message); }
            }
        }

        /// <summary>Key = value reader for our own config file (no config API exists yet at this point).</summary>
        static string ReadConfigString(string file, string section, string key, string fallback)
        {
            try
            {
                if (!File.Exists(file)) return fallback;
                bool inSection = false;
                // The first matching key in the section wins, and later duplicates are ignored.
                // Sections are reopened by name, so a key in a repeated section header is still
                // found.
                foreach (string raw in File.ReadAllLines(file))
                {
                    string line = raw.Trim();
                    // Section and key names are compared ignoring case. A line starting with "#"
                    // is skipped.
                    if (line.StartsWith("[") && line.EndsWith("]"))
                        inSection = string.Equals(line.Substring(1, line.Length - 2), section, StringComparison.OrdinalIgnoreCase);
                    else if (inSection && !line.StartsWith("#") && line.Length > 0)
                    {
                        int eq = line.IndexOf('=');
                        if (eq >= 0 && string.Equals(line.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                            return line.Substring(eq + 1).Trim();
                    }
                }
            }
            catch { }
            return fallback; // silently fall back, the bad-config rule
        }

        static bool ReadConfigBool(string file, string section, string key, bool fallback)
        {
            string v = ReadConfigString(file, section, key, null);
            bool b;
            // Only "true" or "false" in any letter case parse. Any other text falls back to the
            // default, as does a missing key.
            return v != null && bool.TryParse(v, out b) ? b : fallback;
        }

        /// <summary>Value of the state.txt line `state=` the layer leaves behind (null when absent).</summary>
        static string ReadStateValue(string state)
        {
            try
            {
                if (!File.Exists(state)) return null;
                foreach (string line in File.ReadAllLines(state))
                    if (line.StartsWith("state=")) return line.Substring(6).Trim();
            }
            catch { }
            return null;
        }

        static void SafeDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }

        static void Note(string message)
        {
            if (log != null) log.LogInfo(message);
            // The notes are kept in memory because workDir does not exist yet for the first notes.
            // FlushFile writes them once at the end.
            pendingFile.Append(DateTime.UtcNow.ToString("HH:mm:ss.fff")).Append(' ').Append(message).Append('\n');
        }

        /// <summary>Persists the notes next to the layer log (the BepInEx log stays authoritative).</summary>
        static void FlushFile()
        {
            // No file is written when the door stops before the work folder is created. Those
            // notes stay in the BepInEx log only.
            try { if (workDir != null) File.AppendAllText(Path.Combine(workDir, "patcher.log"), pendingFile.ToString()); }
            catch { }
        }
    }

    /// <summary>SHA-256 sidecar checks for the native payloads.</summary>
    internal static class NativeFiles
    {
        internal static string ReadSha256File(string path)
        {
            // Only the first space-separated token counts. A sidecar in the form "hash  filename"
            // therefore yields just the hash. A missing or unreadable file returns null, which
            // callers treat as "no check".
            try { return File.Exists(path) ? File.ReadAllText(path).Trim().Split(new[]{' '})[0] : null; }
            catch { return null; }
        }

        internal static string Sha256Hex(string path)
        {
            // The file is hashed as a stream rather than read into memory whole.
            using (var sha = System.Security.Cryptography.SHA256.Create())
            using (var fs = File.OpenRead(path))
            {
                byte[] h = sha.ComputeHash(fs);
                var sb = new System.Text.StringBuilder();
                // "x2" gives two lowercase hex digits per byte: 64 characters for SHA-256.
                foreach (byte b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }

    /// <summary>Frame generation choices and the NVIDIA Smooth Motion variable.</summary>
    internal static class NativeFrameGen
    {
        internal const string LayerName = "VK_LAYER_WELDEVEX_frame_generation";
        const string LibBase = "VkLayer_weldevex_frame_generation";
        internal const string LayerDescription = "Graphics Overdrive frame generation presenter (client-side)";

        /// <summary>The frame generation choice from the config; anything unknown is Off.</summary>
        internal static string Choice(Func<string, string, string, string> readConfig)
        {
            // A null from the reader is treated as Off. Matching ignores case but returns the
            // canonical spelling, so callers compare with exact strings.
            string choice = (readConfig("Native", "FrameGeneration", "Off") ?? "Off").Trim();
            if (string.Equals(choice, "NvidiaSmoothMotion", StringComparison.OrdinalIgnoreCase)) return "NvidiaSmoothMotion";
            if (string.Equals(choice, "FSR3", StringComparison.OrdinalIgnoreCase)) return "FSR3";
            if (string.Equals(choice, "DLSS", StringComparison.OrdinalIgnoreCase)) return "DLSS";
            return "Off"; // Default
        }

        internal static void SmoothMotion(Action<string> note, Action<string, string> setEnv)
        {
            try {
                // On Windows it returns before the variable is set.
                if (Environment.OSVersion.Platform == PlatformID.Win32NT) {
                    note("NVIDIA Smooth Motion not requested: the environment variable is documented for the Linux driver only");
                    return; 
                }
                var args = Environment.GetCommandLineArgs();
                foreach (string a in args) {
                    string al = a.ToLowerInvariant();
                    // Only headless and OpenGL launch switches block the request here. The other
                    // API switches do not.
                    if (al == "-nographics" || al == "-force-glcore" || al == "-force-opengl" || al == "-force-gles")
                    { note("NVIDIA Smooth Motion not requested: " + a); return; }
                }
                setEnv("NVPRESENT_ENABLE_SMOOTH_MOTION", "1");
                note("NVIDIA Smooth Motion requested (NVPRESENT_ENABLE_SMOOTH_MOTION=1): the NVIDIA driver generates frames itself on RTX 40 series and newer");
            }
            catch (Exception e) { note("NVIDIA Smooth Motion switch ignored: " + e.Message); }
        }

        /// <summary>Preload the presenter layer: own layer manifest inside the layer work folder, its config, and the layer request appended to the VK_* variables.</summary>
        internal static void ActivatePresenter(string backend, string patcherDir, string platformDir, string workDir,
            Action<string> note, Action<string, string> setEnv, Func<string, string, string> prepend, Func<string, string, char, string> append)
        {
            try {
                bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
                string pfile = Path.Combine(Path.Combine(Path.Combine(patcherDir, "native"), platformDir), LibBase + (windows ? ".dll" : ".so"));
                if (!File.Exists(pfile)) { note("Frame generation not enabled: presenter payload missing (" + pfile + ")"); return; }
                string psha = NativeFiles.ReadSha256File(pfile + ".sha256");
                if (psha != null && !string.Equals(psha, NativeFiles.Sha256Hex(pfile), StringComparison.OrdinalIgnoreCase)) { note("Frame generation not enabled: presenter payload hash mismatch"); return; }
                // The presenter manifest sits in the same work folder the door put in front of
                // VK_ADD_LAYER_PATH, so no path entry of its own is needed.
                File.WriteAllText(Path.Combine(workDir, LibBase + ".json"), NativeDoor.ManifestJson(LayerName, pfile, LayerDescription, false));
                string fgCfg = Path.Combine(workDir, "fg.cfg");
                // Any backend other than DLSS or FSR3, including the "Off" preload, writes
                // backend=off.
                string fgBackend = backend == "DLSS" ? "dlssg" : (backend == "FSR3" ? "fsr3" : "off");
                File.WriteAllText(fgCfg, "log=" + Path.Combine(workDir, "fg.log") + "\nlog_level=1\nbackend=" + fgBackend + "\n");
                char sep = windows ? ';' : ':';
                // The presenter is appended after the door's layer, so both names stand in the
                // lists in that order.
                setEnv("VK_LOADER_LAYERS_ENABLE", append(Environment.GetEnvironmentVariable("VK_LOADER_LAYERS_ENABLE"), LayerName, ','));
                setEnv("VK_INSTANCE_LAYERS", append(Environment.GetEnvironmentVariable("VK_INSTANCE_LAYERS"), LayerName, sep));
                setEnv("GO_FG_CONFIG", fgCfg);
                setEnv("GO_FG_LAYER_LIB", pfile); // the presenter's own route to its payload
                string addonDirs = Environment.GetEnvironmentVariable("GO_ADDON_DIRS");
                // GO_ADDON_DIRS is only passed on when the router set it earlier in the same run.
                // This relies on NativeRoute.Install running before this method.
                if (!string.IsNullOrEmpty(addonDirs)) setEnv("GO_FG_ADDON_DIRS", addonDirs);
                note("Frame generation presenter enabled: " + LayerName + " from " + pfile
                    + (backend == "Off" ? ", preloaded (frame generation is Off: it passes the game's frames through until it is switched on)"
                       : ", initial backend " + backend));
            }
            catch (Exception e) { note("Frame generation not enabled (ignored, the game starts normally): " + e.Message); }
        }
    }

    /// <summary>
    /// Native router: one library in Unity's Plugins/x86_64 folder, dispatching to the add-on
    /// backends. It is copied unless an identical file is already there.
    /// </summary>
    internal static class NativeRoute
    {
        const string WindowsRouterFile = "go_router.dll"; // Windows file name; Linux and macOS use the .so file names.
        const string UnixRouterFile = "libgo_router.so";
        const string WindowsBackendPrefix = "go_backend_";
        const string UnixBackendPrefix = "libgo_backend_";

        static string RouterFileName => IsWindows ? WindowsRouterFile : UnixRouterFile;
        static string BackendPrefix => IsWindows ? WindowsBackendPrefix : UnixBackendPrefix;
        static string LibExtension => IsWindows ? ".dll" : ".so";
        static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

        /// <summary>Valheim's own Unity Plugins folder: steamapps/common/Valheim/valheim_Data/Plugins/x86_64.</summary>
        static string UnityPluginDir
        {
            // ManagedPath is the game's Managed folder. Its parent holds Plugins/x86_64.
            get { return Path.Combine(Path.Combine(Path.GetDirectoryName(Paths.ManagedPath), "Plugins"), "x86_64"); }
        }

        internal static void Install(string patcherDir, string platformDir, string workDir, Action<string> note, Action<string, string> setEnv)
        {
            try {
                string routerSrc = Path.Combine(Path.Combine(Path.Combine(patcherDir, "native"), platformDir), RouterFileName);
                if (!File.Exists(routerSrc)) { note("Router not installed: payload missing (" + routerSrc + ")"); return; }
                // The source hash is computed once and used both for the sidecar check and for the
                // comparison with the installed copy.
                string srcHash = NativeFiles.Sha256Hex(routerSrc);
                string sha = NativeFiles.ReadSha256File(routerSrc + ".sha256");
                if (sha != null && !string.Equals(sha, srcHash, StringComparison.OrdinalIgnoreCase)) { note("Router not installed: payload hash mismatch"); return; }

                string lib = UnityPluginDir;
                string dst = Path.Combine(lib, RouterFileName);
                // The copy is skipped when the installed file is identical byte for byte. A file
                // that differs is replaced.
                bool present = File.Exists(dst) && string.Equals(NativeFiles.Sha256Hex(dst), srcHash, StringComparison.OrdinalIgnoreCase);
                if (present) {
                    note("Router already in place: " + dst);
                } else {
                    Directory.CreateDirectory(lib);
                    // The copy goes to a temporary file first, so a failed copy leaves the
                    // existing router untouched.
                    string tmp = dst + ".go-tmp";
                    File.Copy(routerSrc, tmp, true);
                    // File.Move does not overwrite on .NET Framework, so the old file has to go
                    // first.
                    if (File.Exists(dst)) File.Delete(dst); // swap by rename
                    File.Move(tmp, dst);
                    note("Router installed: " + dst);
                }
                // The router's data folder next to the rest of the layer files.
                string routerData = Path.Combine(workDir, "router-data");
                Directory.CreateDirectory(routerData);
                setEnv("GO_ROUTER_LIB", dst);
                setEnv("GO_ROUTER_LOG", Path.Combine(workDir, "router.log"));
                setEnv("GO_ROUTER_DATA", routerData);
                // Add-on folders for this machine's platform whose payloads are intact.
                string addonDirs = FindAddonDirs(platformDir, note);
                setEnv("GO_ADDON_DIRS", addonDirs);
                note("Router add-on folders: " + (addonDirs.Length == 0 ? "none" : addonDirs));
            } catch (Exception e) { note("Router not installed (ignored, the game starts normally): " + e.Message); }
        }

        /// <summary>Remove our router from the Unity plugin folder. Found-nothing is silent.</summary>
        internal static void Remove(Action<string> note)
        {
            try {
                string dst = Path.Combine(UnityPluginDir, RouterFileName);
                // Only the router file is removed. The router-data folder and the logs in the work
                // folder stay.
                if (File.Exists(dst)) { File.Delete(dst); note("Router removed from " + dst + " (native mode is off)"); }
            } catch (Exception e) { note("Router could not be removed: " + e.Message); }
        }

        static string FindAddonDirs(string platformDir, Action<string> note)
        {
            var list = new List<string>();
            // No patcher plugin folder gives an empty list, and Install then notes "none".
            if (!Directory.Exists(Paths.PatcherPluginPath)) return "";
            foreach (var dir in Directory.GetDirectories(Paths.PatcherPluginPath)) {
                string native = Path.Combine(Path.Combine(dir, "native"), platformDir); // each add-on ships one folder per platform
                if (!Directory.Exists(native)) continue;
                bool any = false, ok = true;
                // Only files with this platform's backend prefix and extension count. Other files
                // in the folder are ignored.
                foreach (var f in Directory.GetFiles(native, BackendPrefix + "*" + LibExtension)) {
                    any = true;
                    string sha = NativeFiles.ReadSha256File(f + ".sha256");
                    if (sha != null && !string.Equals(sha, NativeFiles.Sha256Hex(f), StringComparison.OrdinalIgnoreCase))
                    { ok = false; note("Add-on skipped, hash mismatch: " + f); }
                }
                // A folder is listed only when it has at least one backend and none of them fails
                // its sidecar. One bad backend drops the whole folder.
                if (any && ok) list.Add(native);
            }
            // The folders are joined with the platform's path separator, the same one used for
            // VK_ADD_LAYER_PATH.
            return string.Join(IsWindows ? ";" : ":", list.ToArray());
        }
    }
}
