/*
 * Decides during the preloader step whether a native Vulkan layer shipped beside this assembly is
 * switched on for the coming start. It does this only by writing manifest and config files into a
 * cache folder and by setting environment variables that the Vulkan loader and the layer read.
 * Initialize first waits for the process that a restart replaces, then Run checks platform,
 * settings, payload hash and the strike history kept in the state, strikes and stage files before
 * it writes anything. SetEnv records each variable's first prior value in shared static state, and
 * Note buffers messages that FlushFile appends to patcher.log at the end. NativeFiles checks
 * payload hashes, and NativeFrameGen adds a second presenter layer and the guard for the driver
 * frame generation switch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using GraphicsOverdrive.Tune;
using Mono.Cecil;

namespace GraphicsOverdrive.Patcher
{
    /// <summary>
    /// The native door (client side): it activates the native Vulkan layer
    /// shipped for the platform next to the patcher DLL, through environment
    /// variables set in-process.  On every start it chooses one of two layer
    /// configurations:
    ///   - full set: the configured device extensions and features, plus the
    ///     hardware ray tracing additions when [Native] RayTracing asks for them,
    ///   - reduced set: no ray tracing additions and no frame generation
    ///     preload, after an earlier start stopped during the Vulkan setup.
    /// Each start that stops during the setup counts as a strike; after two
    /// strikes in a row the native layer stays away (safe mode).  Native
    /// failures never stop the game: on any failure the door only notes the
    /// reason and the game starts normally.
    /// </summary>
    public static class NativeDoor
    {
        /// <summary>
        /// The name written into the manifest and appended to both layer enable variables; the
        /// presenter layer's name can follow it in the same lists.
        /// </summary>
        internal const string LayerName = "VK_LAYER_WELDEVEX_graphics_overdrive";
        /// <summary>
        /// File name without extension; Run adds .dll on Windows and .so on every other platform,
        /// macOS included.
        /// </summary>
        private const string LibBase = "VkLayer_weldevex_graphicsoverdrive";
        public const string PluginGuid = "com.weldevex.graphicsoverdrive";
        /// <summary>
        /// Two early-ending starts in a row stop activation: strike 1 still gives a reduced start,
        /// strike 2 enters safe mode.
        /// </summary>
        private const int StrikeLimit = 2;
        /// <summary>
        /// Compared with strikes-since.txt; any other content, or no file at all, marks the first
        /// start under this marker and clears the strike history once.
        /// </summary>
        private const string StrikesSince = "1.1.1";
        /// <summary>
        /// Written as numbers into stage.txt (stage=0 or stage=1) and parsed back by ChooseStage.
        /// </summary>
        private const int StageFull = 0;
        private const int StageReduced = 1;
        internal const string LayerDescription = "Graphics Overdrive native layer (client-side)";

        // Hardware ray tracing additions, requested from the layer only on a full start with [Native] RayTracing on.
        private const string RayTracingExtensions =
            "VK_KHR_deferred_host_operations,VK_EXT_descriptor_indexing,VK_KHR_buffer_device_address,"
            + "VK_KHR_shader_float_controls,VK_KHR_spirv_1_4,"
            + "VK_KHR_acceleration_structure,VK_KHR_ray_query,VK_KHR_ray_tracing_pipeline";
        private const string RayTracingFeatures =
            "bufferDeviceAddress,accelerationStructure,rayQuery,rayTracingPipeline";

        /// <summary>
        /// Collects every note made during Initialize; it is written only by FlushFile, so notes
        /// made before workDir is known still reach patcher.log once workDir is set.
        /// </summary>
        private static readonly StringBuilder pendingFile = new StringBuilder();

        // C setenv with overwrite: through libc, so the native layer's getenv sees the value as well.
        [DllImport("libc", EntryPoint = "setenv")]
        private static extern int c_setenv(string name, string value, int overwrite);
        /// <summary>
        /// Created lazily by WaitForRestartingProcess or Run; until then Note only buffers.
        /// </summary>
        private static ManualLogSource log;
        /// <summary>
        /// Cache folder for manifests, configs, state and logs; while it is null, neither
        /// patcher.log nor original-env.txt is written.
        /// </summary>
        private static string workDir;
        /// <summary>
        /// Loaded in Run before ShouldActivate reads the Enabled switch, then reused by
        /// BuildLayerConfig.
        /// </summary>
        private static NativeSettings settings;

        // The pre-door values of every variable SetEnv replaced.
        private static readonly List<KeyValuePair<string, string>> originalEnv
            = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// An empty target list gives Patch no assembly to change, so all the work happens in
        /// Initialize.
        /// </summary>
        public static IEnumerable<string> TargetDLLs => new string[0];
        public static void Patch(AssemblyDefinition assembly) { }

        /// <summary>
        /// The wait comes first, so a restart that times out quits before any layer file or
        /// variable is touched.
        /// </summary>
        public static void Initialize()
        {
            try
            {
                if (!WaitForRestartingProcess())
                {
                    // Timeout: this process quits now silently instead of
                    // running beside the old game.
                    FlushFile();
                    // The notes were flushed just before this call because the process ends inside
                    // it.
                    QuitQuietly();
                    return;
                }
                Run();
            }
            catch (Exception e)
            {
                // Catches failures from file writes, settings loading or hash reading; variables
                // set before the failure stay set.
                Note("Native door failed and was ignored, the game starts normally: " + e);
            }
            finally
            {
                // Runs on success and on failure alike, so the recorded original values and the
                // notes are written whatever point Run reached.
                WriteOriginalEnv();
                FlushFile();
            }
        }

        // The pre-door environment, recorded for Test and Tune, written only
        // when a variable other than the status was replaced.
        private static void WriteOriginalEnv()
        {
            try
            {
                if (workDir == null) return;
                bool any = false;
                foreach (KeyValuePair<string, string> kv in originalEnv)
                {
                    // A start whose only replaced variable was the status, for example a plain
                    // NotActive, writes no original-env file.
                    if (kv.Key == "GO_NATIVE_STATUS") continue;
                    any = true;
                    break;
                }
                if (!any) return;
                // The record is keyed to this process's pid; a write failure is swallowed.
                File.WriteAllText(Path.Combine(workDir, "original-env.txt"),
                    TuneProtocol.BuildOriginalEnv(TuneProcess.OwnPid, originalEnv));
            }
            catch (Exception) { }
        }

        // Test and Tune restarts wait for the game process they replace, named
        // in GO_TUNE_WAIT_PID; two game clients must not run beside each other.
        // Returns false only on the timeout - this process must then end
        // without running; everything else starts the game.
        private static bool WaitForRestartingProcess()
        {
            string raw = Environment.GetEnvironmentVariable("GO_TUNE_WAIT_PID");
            // Without GO_TUNE_WAIT_PID this is an ordinary start and nothing waits.
            if (string.IsNullOrEmpty(raw)) return true;
            // The log source and the work folder are prepared here as well because this runs
            // before Run; the path is the one Run builds.
            if (log == null) log = Logger.CreateLogSource("GraphicsOverdrive.Native");
            if (workDir == null)
            {
                workDir = Path.Combine(Path.Combine(Paths.CachePath,
                    "GraphicsOverdrive"), "vulkan");
                Directory.CreateDirectory(workDir);
            }
            int pid;
            // An unparsable, non-positive or own pid starts at once; for example '123abc', '0' or
            // this process's own id.
            if (!int.TryParse(raw.Trim(), out pid) || pid <= 0
                || pid == TuneProcess.OwnPid)
            {
                Note("Test and Tune restart: GO_TUNE_WAIT_PID='" + raw + "' is not another process, nothing to wait for");
                return true;
            }
            // The handed-over executable path; empty means this process's own.
            string statePath = Environment.GetEnvironmentVariable("GO_TUNE_WAIT_EXE");
            if (string.IsNullOrEmpty(statePath)) statePath = TuneProcess.OwnExe();
            // Waiting limit in seconds: GO_TUNE_WAIT_MAX=30 gives 30, while '0', '-5', 'abc' or
            // unset keep 60.
            int gentleMax = 60;
            int gentleRaw;
            if (int.TryParse(Environment.GetEnvironmentVariable("GO_TUNE_WAIT_MAX"), out gentleRaw) && gentleRaw > 0)
                gentleMax = gentleRaw;
            // Each progress message TuneProcess reports becomes a prefixed note through the
            // delegate.
            TuneWaitResult result = TuneProcess.WaitForExit(
                pid, statePath,
                TimeSpan.FromSeconds(gentleMax),
                TimeSpan.FromMilliseconds(100),
                delegate (string message) { Note("Test and Tune restart: " + message); });
            // The three named outcomes start the game; every other outcome reaches default and
            // ends the process.
            switch (result.Outcome)
            {
                case TuneWaitOutcome.AlreadyGone:
                    Note("Test and Tune restart: the old game process (" + pid
                        + ") is already gone, starting at once");
                    return true;
                case TuneWaitOutcome.Gone:
                    Note("Test and Tune restart: the old game process (" + pid
                        + ") exited after " + result.Seconds.ToString("0.0")
                        + " s, starting now");
                    return true;
                case TuneWaitOutcome.AnotherProgram:
                    Note("Test and Tune restart: process " + pid
                        + " is another program than the game (" + result.Detail
                        + "): not waited on, starting now");
                    return true;
                default:
                    Note("Test and Tune restart: the old game process (" + pid
                        + ") was still running after " + gentleMax + " s. "
                        + "This start does not run beside it: it quits now. "
                        + "Start Valheim again once the old one is closed; "
                        + "Test and Tune starts by itself.");
                    try
                    {
                        // The timeout marker for Test and Tune's report.
                        string marker = Path.Combine(Paths.ConfigPath,
                            "GraphicsOverdrive/tune-wait-timeout.txt".Replace('/',
                            Path.DirectorySeparatorChar));
                        Directory.CreateDirectory(Path.GetDirectoryName(marker));
                        // The marker carries GO_TUNE_TOKEN, the waited pid and the limit; a
                        // failure to write it is only noted, and the method still returns false.
                        File.WriteAllText(marker, TuneProtocol.BuildTimeoutMarker(
                            Environment.GetEnvironmentVariable("GO_TUNE_TOKEN"),
                            pid, gentleMax));
                    }
                    catch (Exception e)
                    {
                        Note("Test and Tune restart: could not write the timeout marker: " + e.Message);
                    }
                    return false;
            }
        }

        // Silent end of this process, used on the timeout wait above.
        private static void QuitQuietly()
        {
            // Exit code 0; if Exit throws, Initialize simply returns without running the door.
            try { Environment.Exit(0); } catch (Exception) { }
        }

        private static void Run()
        {
            if (log == null) log = Logger.CreateLogSource("GraphicsOverdrive.Native");
            // Any platform other than Win32NT is treated as Unix-like, which also selects ':'
            // separators and the libc mirroring in SetEnv.
            bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
            // The Windows loader check records the environment before the
            // door adds anything to it.
            if (windows) WindowsLoaderCheck.CaptureEnvironment();
            // macOS is recognised by its system version file.
            bool macOs = !windows
                && File.Exists("/System/Library/CoreServices/SystemVersion.plist");
            // Example: on Linux the payload is
            // native/linux-x64/VkLayer_weldevex_graphicsoverdrive.so beside the patcher DLL; macOS
            // uses the macos folder with the same .so extension.
            string platformDir = windows ? "windows-x64"
                : (macOs ? "macos" : "linux-x64");
            string libExt = windows ? ".dll" : ".so";
            string libName = LibBase + libExt;
            string patcherDir = Path.GetDirectoryName(
                Assembly.GetExecutingAssembly().Location);
            string lib = Path.Combine(Path.Combine(Path.Combine(
                patcherDir, "native"), platformDir), libName);
            // A missing payload is logged straight to the BepInEx log, not through Note, and no
            // variable is set.
            if (!File.Exists(lib))
            {
                log.LogInfo("Native door not available: this package has no native files for " + platformDir + " (" + lib + "). FSR 3 stays off; the mod works as usual.");
                return;
            }
            workDir = Path.Combine(Path.Combine(Paths.CachePath,
                "GraphicsOverdrive"), "vulkan");
            Directory.CreateDirectory(workDir);
            // Settings are read from the main config, the shipped defaults and a tune override
            // together with the tune token; NativeSettings decides how these combine.
            settings = NativeSettings.Load(
                Path.Combine(Paths.ConfigPath, "com.weldevex.graphicsoverdrive.cfg"),
                Path.Combine(Paths.ConfigPath, "GraphicsOverdrive/shipped-defaults.cfg"
                    .Replace('/', Path.DirectorySeparatorChar)), Note,
                Path.Combine(Paths.ConfigPath, "GraphicsOverdrive/tune-native.cfg"
                    .Replace('/', Path.DirectorySeparatorChar)),
                Environment.GetEnvironmentVariable("GO_TUNE_TOKEN"));
            // Normalised, so the comparisons below can use exact strings.
            string frameGeneration = NativeFrameGen.Choice(
                settings.Text(NativeSettings.FrameGeneration));
            // True when the lowercased process name does not contain 'server'; both guard branches
            // below run only then.
            bool isServer = !(Paths.ProcessName ?? "").ToLowerInvariant().Contains("server");
            string guardFile = Path.Combine(Paths.ConfigPath,
                NativeFrameGen.GuardFile.Replace('/', Path.DirectorySeparatorChar));
            // The guard is handled before ShouldActivate, so it applies even when the layer itself
            // stays off; any other choice deletes a leftover guard file.
            if (frameGeneration == "NvidiaSmoothMotion" && isServer)
                NativeFrameGen.SmoothMotion(guardFile, windows,
                    Environment.GetCommandLineArgs(), Note, SetEnv);
            else if (isServer)
                NativeFrameGen.ClearGuard(guardFile);
            string reason;
            bool switchedOff;
            // Only a refusal caused by the config switch also removes installed routes; refusals
            // such as GO_NATIVE=0 or a headless start leave the routes in place.
            if (!ShouldActivate(out reason, out switchedOff))
            {
                NotActive(reason, switchedOff ? "off" : "not active");
                if (switchedOff)
                {
                    // Switched off in the config: the routes an earlier start
                    // installed are removed as well.
                    NativeRoute.Remove(Note);
                    if (windows) WindowsLoaderCheck.RemoveRegistryRoute(Note, workDir);
                }
                return;
            }
            // The payload's hash sits beside it in a .sha256 file.
            string expectedHash = NativeFiles.ReadSha256File(lib + ".sha256");
            // Without a hash file the check is skipped; with one, a mismatch in any letter case
            // stops the door before the stage files are touched.
            if (expectedHash != null)
            {
                string actualHash = NativeFiles.Sha256Hex(lib);
                if (!string.Equals(expectedHash, actualHash,
                        StringComparison.OrdinalIgnoreCase))
                {
                    NotActive("payload hash mismatch", "not active");
                    return;
                }
            }
            string state = Path.Combine(workDir, "state.txt");
            string strikesFile = Path.Combine(workDir, "strikes.txt");
            int stage;
            string stageNote;
            string safeReason;
            bool firstStartOfVersion;
            // ChooseStage rewrites strikes.txt and stage.txt and deletes state.txt, so it must run
            // once per start and only after every earlier refusal check.
            if (!ChooseStage(state, strikesFile, out stage, out stageNote, out safeReason,
                out firstStartOfVersion))
            {
                NotActive(safeReason, "not active");
                return;
            }
            if (stage == StageFull)
                SetEnv("GO_NATIVE_STATUS", "active");
            else
            {
                SetEnv("GO_NATIVE_STATUS", "active (reduced start: " + stageNote + ")");
                SetEnv("GO_NATIVE_STAGE_NOTE", stageNote);
                Note("Reduced start: " + stageNote);
            }
            SetEnv("GO_NATIVE_STAGE", stage == StageFull ? "full" : "reduced");
            SetEnv("GO_NATIVE_DIR", workDir);
            // Deleted before the layer starts, so a scan file present after this start was written
            // during this start.
            SafeDelete(Path.Combine(workDir, "hardware-scan.txt"));
            // Both settings are read on every start, but ray tracing only takes effect on a full
            // start and the preload only on a full start with frame generation Off.
            bool withRt = settings.Bool(NativeSettings.RayTracing);
            bool preload = settings.Bool(NativeSettings.FrameGenPreload);
            string manifestPath = Path.Combine(workDir,
                "VkLayer_weldevex_graphicsoverdrive.json");
            string layerConfigPath = Path.Combine(workDir, "layer.cfg");
            // The manifest names the full library path.
            File.WriteAllText(manifestPath, BuildManifest(lib));
            // The configuration behind this start, rewritten on every start;
            // the ray tracing additions only go with a full start.
            File.WriteAllText(layerConfigPath, BuildLayerConfig(state, stage == StageFull && withRt, stage));
            // Path lists use ';' on Windows and ':' elsewhere; the loader enable list below is
            // always comma-separated.
            char sep = windows ? ';' : ':';
            // Prepended, so the folder holding this start's manifest comes first in the loader's
            // extra search path.
            SetEnv("VK_ADD_LAYER_PATH", Prepend(
                Environment.GetEnvironmentVariable("VK_ADD_LAYER_PATH"), workDir, sep));
            // Append leaves the list unchanged when the name is already present; for example, an
            // inherited list that already names this layer stays as it is.
            SetEnv("VK_LOADER_LAYERS_ENABLE", Append(
                Environment.GetEnvironmentVariable("VK_LOADER_LAYERS_ENABLE"),
                LayerName, ','));
            SetEnv("VK_INSTANCE_LAYERS", Append(
                Environment.GetEnvironmentVariable("VK_INSTANCE_LAYERS"), LayerName, sep));
            SetEnv("GO_LAYER_CONFIG", layerConfigPath);
            SetEnv("GO_LAYER_LIB", lib);
            Note((windows ? "Native Vulkan layer requested through the environment (the Windows loader check below decides): " : "Native Vulkan layer activated: ")
                + "VK_LAYER_WELDEVEX_graphics_overdrive from " + lib
                + " (manifest " + manifestPath + ")");
            // Route installation receives SetEnv, so every variable it changes is recorded in
            // originalEnv too.
            NativeRoute.Install(patcherDir, platformDir, workDir, Note, SetEnv);
            // The presenter is preloaded with frame generation Off only on a full start.
            if (frameGeneration == "FSR3" || frameGeneration == "DLSS")
                NativeFrameGen.ActivatePresenter(frameGeneration, patcherDir, platformDir, workDir,
                    Note, SetEnv, (v, add) => Prepend(v, add, sep),
                    (v, add, s) => Append(v, add, s));
            else if (frameGeneration == "Off" && preload && stage == StageFull)
                NativeFrameGen.ActivatePresenter("Off", patcherDir, platformDir, workDir,
                    Note, SetEnv, (v, add) => Prepend(v, add, sep),
                    (v, add, s) => Append(v, add, s));
            else if (frameGeneration == "Off" && preload)
                Note("Frame generation presenter not preloaded: reduced start (frame generation is switched on with a restart this session)");
            if (windows)
            {
                // Last: the Windows loader check decides whether the layer
                // can be loaded; if not, the door variables are unset again.
                string loaderProblem = WindowsLoaderCheck.Run(workDir, lib,
                    Note, SetEnv);
                // On a reported problem the status is overwritten with that reason and the door
                // variables are removed again; the files written above remain in workDir.
                if (loaderProblem != null)
                {
                    NotActive(loaderProblem, "not active");
                    WindowsLoaderCheck.UnsetDoorVariables(SetEnv);
                }
            }
        }

        // Notes the reason and publishes it in GO_NATIVE_STATUS.
        private static void NotActive(string reason, string kind)
        {
            // kind is 'off' or 'not active'; for example the status becomes 'not active: payload
            // hash mismatch'.
            Note("Native Vulkan layer not activated: " + reason);
            SetEnv("GO_NATIVE_STATUS", kind + ": " + reason);
        }

        // Returns false with the reason and whether the config switch caused it.
        private static bool ShouldActivate(out string reason, out bool switchedOff)
        {
            switchedOff = false;
            // GO_NATIVE=0 refuses before any other check; GO_NATIVE=1 below only bypasses the
            // config switch and none of the other checks.
            string mode = Environment.GetEnvironmentVariable("GO_NATIVE");
            if (mode == "0")
            {
                reason = "GO_NATIVE=0";
                return false;
            }
            string[] argv = Environment.GetCommandLineArgs();
            foreach (string arg in argv)
            {
                // An exact match that ignores case; an argument such as '-nographics=1' does not
                // count.
                if (arg.ToLowerInvariant() == "-nographics")
                {
                    reason = "headless process (-nographics)";
                    return false;
                }
            }
            string process = Paths.ProcessName ?? "";
            // The same name test as Run's client flag, so a process whose name contains 'server'
            // never gets the layer.
            if (process.ToLowerInvariant().Contains("server"))
            {
                reason = "dedicated server process (" + process + ")";
                return false;
            }
            // Only 64-bit processes, with a pointer size of 8, continue.
            if (IntPtr.Size != 8)
            {
                reason = "32-bit process";
                return false;
            }
            // Any GO_NATIVE value other than '1', including unset, leaves the decision to [Native]
            // Enabled.
            if (mode != "1")
            {
                if (!settings.Bool(NativeSettings.Enabled))
                {
                    reason = "switched off in the config ([Native] Enabled = false)";
                    switchedOff = true;
                    return false;
                }
            }
            bool explicitVulkan = false;
            // One pass both records -force-vulkan and stops at the first other graphics API flag,
            // so '-force-vulkan -force-d3d11' is still refused.
            foreach (string arg in argv)
            {
                string lower = arg.ToLowerInvariant();
                if (lower == "-force-vulkan") explicitVulkan = true;
                if (lower == "-force-d3d11" || lower == "-force-d3d12"
                        || lower == "-force-glcore" || lower == "-force-opengl"
                        || lower == "-force-gles" || lower == "-force-metal")
                {
                    reason = "the game was launched with " + arg
                        + " (native mode is Vulkan only)";
                    return false;
                }
            }
            // On Windows the game runs Direct3D 11 unless started with -force-vulkan.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT && !explicitVulkan)
            {
                reason = "on Windows the game runs Direct3D 11 unless it is started "
                    + "with -force-vulkan: add -force-vulkan to Valheim's launch options";
                return false;
            }
            reason = null;
            return true;
        }

        // Returns false with the reason when too many starts in a row stopped
        // during the Vulkan setup (safe mode).  On the first start of this
        // version, strikes, stage and state from before it are cleared once.
        private static bool ChooseStage(string state, string strikesFile,
            out int stage, out string note, out string reason, out bool firstStartOfVersion)
        {
            reason = null;
            note = null;
            stage = StageFull;
            string stageFile = Path.Combine(Path.GetDirectoryName(strikesFile), "stage.txt");
            // GO_NATIVE_RESET=1 deletes state, strikes and stage before they are read, so this
            // start is counted as a fresh full start.
            if (Environment.GetEnvironmentVariable("GO_NATIVE_RESET") == "1")
            {
                SafeDelete(state);
                SafeDelete(strikesFile);
                SafeDelete(stageFile);
            }
            string sinceFile = Path.Combine(Path.GetDirectoryName(strikesFile),
                "strikes-since.txt");
            string since = null;
            try
            {
                if (File.Exists(sinceFile)) since = File.ReadAllText(sinceFile).Trim();
            }
            catch { }
            // A missing or unreadable marker also counts as a first start.
            firstStartOfVersion = since != StrikesSince;
            if (firstStartOfVersion)
            {
                // Strikes without the marker come from an older version.
                int oldStrikes = 0;
                try
                {
                    if (File.Exists(strikesFile))
                        int.TryParse(File.ReadAllText(strikesFile).Trim(), out oldStrikes);
                }
                catch { }
                // The note appears only when there was something to clear; the three files are
                // deleted either way.
                if (oldStrikes > 0 || ReadStateValue(state) == "safe_mode"
                    || File.Exists(stageFile))
                    Note("Safe-mode count from an older version cleared (" + oldStrikes
                        + " strike(s)): version 1.1.1 starts from a clean slate (it loads more by default and falls back in stages)");
                SafeDelete(state);
                SafeDelete(strikesFile);
                SafeDelete(stageFile);
                try { File.WriteAllText(sinceFile, StrikesSince + "\n"); }
                catch { }
            }
            // Unparsable content counts as 0 strikes.
            int strikes = 0;
            try
            {
                if (File.Exists(strikesFile)) int.TryParse(File.ReadAllText(strikesFile).Trim(), out strikes);
            }
            catch { }
            // A missing or unreadable stage.txt gives a full stage that is not sticky.
            int prevStage = StageFull;
            bool sticky = false;
            try
            {
                if (File.Exists(stageFile))
                    foreach (string line in File.ReadAllLines(stageFile))
                    {
                        if (line.StartsWith("stage=")) int.TryParse(line.Substring(6).Trim(), out prevStage);
                        else if (line.StartsWith("sticky=")) sticky = line.Substring(7).Trim() == "1";
                    }
            }
            catch { }
            // The state path goes to the layer as state_file in layer.cfg, and this method deletes
            // the file at the end of every start it lets through, so a value read here belongs to
            // the previous start.
            string finalState = ReadStateValue(state);
            // instance_created, device_created and swapchain_requested: the
            // previous start stopped while the game was still inside its
            // Vulkan setup.
            bool earlyEnd = finalState == "instance_created" || finalState == "device_created"
                || finalState == "swapchain_requested";
            // A start that reached "ok" or "clean_exit" counts as a clean
            // native start and clears the strikes.
            if (finalState == "ok" || finalState == "clean_exit") strikes = 0;
            else if (earlyEnd) strikes++;
            // Any other state, including none or safe_mode, keeps the count. Example:
            // instance_created on two starts in a row gives 1 and then 2 strikes.
            try { File.WriteAllText(strikesFile, strikes.ToString()); }
            catch { }
            // Safe mode writes state=safe_mode and returns before state.txt is deleted, so each
            // later start reads safe_mode, keeps the strikes at 2 and stays in safe mode until a
            // reset.
            if (strikes >= StrikeLimit)
            {
                try { File.WriteAllText(state, "state=safe_mode\n"); }
                catch { }
                reason = "safe mode: " + strikes + " native starts in a row never reached a first frame."
                    + " Delete " + strikesFile + " or start once with GO_NATIVE_RESET=1 to try again";
                return false;
            }
            // Used only in the note; device_created falls through to the last text.
            string stopWhen = finalState == "instance_created"
                ? "while the graphics device was being created"
                : (finalState == "swapchain_requested"
                    ? "while the game's swapchain was being created"
                    : "after the graphics device was created (or it was closed while the game loaded its plugins)");
            // Reduced set after a start that stopped during the setup; it stays
            // (sticky) when a full start stopped before its device was created
            // or while its swapchain was being created.
            if (earlyEnd)
            {
                stage = StageReduced;
                // True for instance_created and swapchain_requested; a device_created stop gives a
                // reduced start that is sticky only if it already was.
                bool instanceStop = finalState != "device_created";
                // Sticky is set only when the stopped start was a full one. Example: a full start
                // ending at device_created gives strike 1 and a reduced start that is not sticky;
                // if that start reaches ok, the strikes drop to 0 and the next start is full
                // again.
                if (prevStage == StageFull && instanceStop)
                    sticky = true;
                note = "the last start never reached its first frame (it stopped " + stopWhen + "),"
                    + " so this start leaves out the ray tracing set"
                    + " and the frame generation preload. "
                    + (sticky
                        ? "Delete " + stageFile + " or start once with GO_NATIVE_RESET=1 to try the full set again"
                        : "If this start runs, the next one tries the full set again");
            }
            else if (sticky)
            {
                stage = StageReduced;
                note = "an earlier start stopped while the graphics device or the swapchain was being created,"
                    + " so ray tracing set and frame generation preload stay left out."
                    + " Delete " + stageFile + " or start once with GO_NATIVE_RESET=1 to try the full set again";
            }
            // Stage and sticky are stored even for a full start, so 'stage=0 sticky=0' overwrites
            // an older record.
            try { File.WriteAllText(stageFile, "stage=" + stage + "\nsticky=" + (sticky ? "1" : "0") + "\n"); }
            catch { }
            // Cleared so the next start reads only what this start's layer writes; a start where
            // nothing is written counts as neither clean nor early and keeps the strikes.
            SafeDelete(state);
            return true;
        }

        private static string BuildManifest(string payload)
        {
            // Registered as an explicit layer without environment gates; only the variables Run
            // sets enable it.
            return ManifestJson(LayerName, payload, LayerDescription, false);
        }

        // The layer manifest text; an implicit layer also gets its environment gates.
        internal static string ManifestJson(string name, string libraryPath,
            string description, bool implicitLayer)
        {
            // Backslashes and quotes escaped for JSON.
            string one = libraryPath.Replace("\\", "\\\\").Replace("\"", "\\\"");
            // Example: the path C:\Game\lib.dll becomes C:\\Game\\lib.dll inside the JSON string.
            // The only function named is the loader's interface negotiation entry point.
            return "{\n"
                + "  \"file_format_version\": \"1.2.0\",\n"
                + "  \"layer\": {\n"
                + "    \"name\": \"" + name + "\",\n"
                + "    \"type\": \"GLOBAL\",\n"
                + "    \"library_path\": \"" + one + "\",\n"
                + "    \"api_version\": \"1.3.0\",\n"
                + "    \"implementation_version\": \"1\",\n"
                + "    \"description\": \"" + description + "\",\n"
                + "    \"functions\": { \"vkNegotiateLoaderLayerInterfaceVersion\": "
                    + "\"vkNegotiateLoaderLayerInterfaceVersion\" }"
                + (implicitLayer ? ",\n"
                    + "    \"disable_environment\": { \"GO_NATIVE_DOOR_OFF\": \"1\" },\n"
                    + "    \"enable_environment\": { \"GO_NATIVE_DOOR\": \"1\" }\n"
                    : "\n")
                + "  }\n"
                + "}\n";
        }

        // The layer configuration of this start: files, stage, the [Native]
        // extension and feature lists and, when asked, the hardware ray
        // tracing additions.
        private static string BuildLayerConfig(string state, bool withRt, int stage)
        {
            // Both lists are copied from the settings text as they stand; the ray tracing lists go
            // into separate keys.
            string extensions = settings.Text(NativeSettings.DeviceExtensions);
            string features = settings.Text(NativeSettings.Features);
            bool inject = settings.Bool(NativeSettings.Inject);
            string logLevel = settings.Text(NativeSettings.LayerLogLevel);
            StringBuilder config = new StringBuilder();
            // Every path written here lies under workDir, where Run also created the state file.
            config.Append("log=").Append(Path.Combine(workDir, "layer.log")).Append('\n');
            config.Append("state_file=").Append(state).Append('\n');
            config.Append("scan_file=").Append(Path.Combine(workDir,
                "hardware-scan.txt")).Append('\n');
            config.Append("stage=").Append(stage == StageFull ? "full" : "reduced").Append('\n');
            config.Append("inject=").Append(inject ? "1" : "0").Append('\n');
            config.Append("log_level=").Append(logLevel).Append('\n');
            config.Append("device_extensions=").Append(extensions).Append('\n');
            config.Append("features=").Append(features).Append('\n');
            // withRt is already false on a reduced start, so the ray tracing keys and this note
            // appear only on a full start with the setting on.
            if (withRt)
            {
                config.Append("rt_device_extensions=")
                    .Append(RayTracingExtensions).Append('\n');
                config.Append("rt_features=")
                    .Append(RayTracingFeatures).Append('\n');
                Note("Ray tracing set requested ([Native] RayTracing): the layer"
                    + " adds the hardware ray tracing extensions the GPU offers,"
                    + " and drops them again if the driver refuses the device with them");
            }
            return config.ToString();
        }

        internal static string Prepend(string existing, string value, char sep)
        {
            // Example: existing 'A;B' with value 'W' and ';' gives 'W;A;B'; null or empty gives
            // 'W'. There is no duplicate check here.
            if (!string.IsNullOrEmpty(existing)) return value + sep + existing;
            return value;
        }

        internal static string Append(string existing, string value, char sep)
        {
            if (string.IsNullOrEmpty(existing)) return value;
            // Entries must match exactly, including case: 'A,B' with 'B' returns 'A,B' unchanged,
            // and with 'C' returns 'A,B,C'.
            foreach (string entry in existing.Split(sep))
                if (entry == value) return existing;
            return existing + sep + value;
        }

        // Sets a variable and keeps its pre-door value the first time.
        private static void SetEnv(string name, string value)
        {
            // Only the first call for a name records, so the stored value is the one from before
            // the door even after several writes, and it is null when the variable was unset.
            bool saved = false;
            foreach (KeyValuePair<string, string> kv in originalEnv)
                if (kv.Key == name) { saved = true; break; }
            if (!saved)
                originalEnv.Add(new KeyValuePair<string, string>(
                    name, Environment.GetEnvironmentVariable(name)));
            Environment.SetEnvironmentVariable(name, value);
            // Off Windows the value is mirrored through libc setenv as well,
            // so native getenv in the layer reads it too.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                // A failure to reach libc is only noted; the managed value is already set.
                try { c_setenv(name, value, 1); }
                catch (Exception e) { Note("setenv(" + name + ") through libc failed: " + e.Message); }
            }
        }

        /// <summary>
        /// Returns the first state= value, or null when the file is missing or unreadable or has no
        /// such line.
        /// </summary>
        private static string ReadStateValue(string state)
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

        /// <summary>
        /// Missing files and deletion failures are both ignored.
        /// </summary>
        private static void SafeDelete(string path)
        {
            try
            {
                if (File.Exists(path)) File.Delete(path);
            }
            catch { }
        }

        /// <summary>
        /// Goes to the BepInEx log at once when a log source exists, and is always added to the
        /// buffer with the UTC time of day.
        /// </summary>
        private static void Note(string message)
        {
            if (log != null) log.LogInfo(message);
            pendingFile.Append(DateTime.UtcNow.ToString("HH:mm:ss.fff"))
                       .Append(' ').Append(message).Append('\n');
        }

        /// <summary>
        /// Appends, so patcher.log keeps the notes of earlier starts.
        /// </summary>
        private static void FlushFile()
        {
            try
            {
                if (workDir != null)
                    File.AppendAllText(Path.Combine(workDir, "patcher.log"), pendingFile.ToString());
            }
            catch { }
        }
    }

    /// <summary>
    /// SHA-256 of the payload, against the hash file beside it.
    /// </summary>
    internal static class NativeFiles
    {
        // The recorded hash of the payload, null when there is none (the start proceeds unverified).
        internal static string ReadSha256File(string path)
        {
            try
            {
                // Keeps the first space-separated token, so a line of the form 'hash  file' yields
                // only the hash; any read failure returns null and the check is skipped.
                return File.Exists(path) ? File.ReadAllText(path).Trim().Split(' ')[0] : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns lowercase hex; a missing or locked file throws to the caller, where Initialize
        /// or ActivatePresenter catches it.
        /// </summary>
        internal static string Sha256Hex(string path)
        {
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
            using (FileStream fs = File.OpenRead(path))
            {
                byte[] hash = sha.ComputeHash(fs);
                StringBuilder sb = new StringBuilder();
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }

    /// <summary>
    /// The frame generation presenter as a second Vulkan layer with its own
    /// manifest and configuration, and the NVIDIA Smooth Motion switch.
    /// </summary>
    internal static class NativeFrameGen
    {
        /// <summary>
        /// Enabled through the same loader variables as the main layer and appended after it.
        /// </summary>
        internal const string LayerName = "VK_LAYER_WELDEVEX_frame_generation";
        private const string LibBase = "VkLayer_weldevex_frame_generation";
        internal const string LayerDescription = "Graphics Overdrive frame generation presenter (client-side)";
        // The NVIDIA Smooth Motion guard in the config folder ("pending" after a start with it, "held" while it is left off).
        internal const string GuardFile = "GraphicsOverdrive/smooth-motion.txt";

        // "NvidiaSmoothMotion", "FSR3", "DLSS" or "Off": stored forms of the [Native] Frame Generation setting.
        internal static string Choice(string value)
        {
            // Null counts as Off; matching ignores case and surrounding spaces, and an unknown
            // value such as 'abc' becomes Off.
            string v = (value ?? "Off").Trim();
            if (string.Equals(v, "NvidiaSmoothMotion", StringComparison.OrdinalIgnoreCase))
                return "NvidiaSmoothMotion";
            if (string.Equals(v, "FSR3", StringComparison.OrdinalIgnoreCase)) return "FSR3";
            if (string.Equals(v, "DLSS", StringComparison.OrdinalIgnoreCase)) return "DLSS";
            return "Off";
        }
        /// <summary>
        /// Returns an empty string when the file, the line or the read is missing, which
        /// SmoothMotion treats as no guard.
        /// </summary>
        internal static string ReadGuard(string path)
        {
            try
            {
                if (File.Exists(path))
                    foreach (string line in File.ReadAllLines(path))
                        if (line.StartsWith("state=", StringComparison.Ordinal))
                            return line.Substring(6).Trim();
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Write failures are ignored, so a guard that cannot be written leaves the next start
        /// unguarded.
        /// </summary>
        internal static void WriteGuard(string path, string state)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, "state=" + state + "\ntime=" + DateTime.UtcNow.ToString("o") + "\n");
            }
            catch { }
        }

        internal static void ClearGuard(string path)
        {
            try
            {
                if (File.Exists(path)) File.Delete(path);
            }
            catch { }
        }

        // NVIDIA Smooth Motion (Linux only): requested through its environment
        // variable, and left off after a start with it stopped before the main menu.
        internal static bool SmoothMotion(string guardPath, bool windows, string[] commandLine,
            Action<string> note, Action<string, string> setEnv)
        {
            try
            {
                // These refusals write no guard and set no variable.
                if (windows)
                {
                    note("NVIDIA Smooth Motion not requested: the environment variable is documented for the Linux driver only");
                    return false;
                }
                foreach (string arg in commandLine)
                {
                    string lower = arg.ToLowerInvariant();
                    if (lower == "-nographics" || lower == "-force-glcore" || lower == "-force-opengl" || lower == "-force-gles")
                    {
                        note("NVIDIA Smooth Motion not requested: " + arg);
                        return false;
                    }
                }
                // With no guard, pending is written and the driver variable is set. On the next
                // start pending becomes held with GO_NATIVE_SM_HELD=crashed, and held stays held
                // with GO_NATIVE_SM_HELD=held. Within these methods, only Run's ClearGuard call,
                // made when another choice is set, removes the guard.
                string guard = ReadGuard(guardPath);
                if (guard == "pending" || guard == "held")
                {
                    WriteGuard(guardPath, "held");
                    setEnv("GO_NATIVE_SM_HELD", guard == "pending" ? "crashed" : "held");
                    note(guard == "pending"
                        ? "NVIDIA Smooth Motion left off this start: the last start with it stopped before the main menu (Smooth Motion can crash the game at start). Both menus can try it again at the next start or turn it off."
                        : "NVIDIA Smooth Motion still left off: an earlier start with it stopped before the main menu. Both menus can try it again at the next start or turn it off.");
                    return false;
                }
                // The guard is written before the variable, so a start that dies after the request
                // has already left pending behind.
                WriteGuard(guardPath, "pending");
                setEnv("NVPRESENT_ENABLE_SMOOTH_MOTION", "1");
                note("NVIDIA Smooth Motion requested (NVPRESENT_ENABLE_SMOOTH_MOTION=1): "
                    + "the NVIDIA driver generates frames itself on RTX 40 series and newer");
                return true;
            }
            catch (Exception e)
            {
                note("NVIDIA Smooth Motion switch ignored: " + e.Message);
                return false;
            }
        }

        // Writes the presenter's manifest and configuration (backend dlssg, fsr3 or off) and enables its layer.
        internal static void ActivatePresenter(string backend, string patcherDir,
            string platformDir, string workDir, Action<string> note,
            Action<string, string> setEnv, Func<string, string, string> prepend,
            Func<string, string, char, string> append)
        {
            try
            {
                bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
                string lib = Path.Combine(Path.Combine(Path.Combine(
                    patcherDir, "native"), platformDir), LibBase
                    + (windows ? ".dll" : ".so"));
                // A missing or mismatching presenter is only noted; the main layer that Run set up
                // stays requested.
                if (!File.Exists(lib))
                {
                    note("Frame generation not enabled: presenter payload missing ("
                        + lib + ")");
                    return;
                }
                string hashFile = lib + ".sha256";
                string recorded = NativeFiles.ReadSha256File(hashFile);
                if (recorded != null && !string.Equals(recorded,
                        NativeFiles.Sha256Hex(lib), StringComparison.OrdinalIgnoreCase))
                {
                    note("Frame generation not enabled: presenter payload hash mismatch");
                    return;
                }
                // The manifest goes into workDir, which Run has already prepended to
                // VK_ADD_LAYER_PATH, so no search path is added here.
                string manifestPath = Path.Combine(workDir,
                    "VkLayer_weldevex_frame_generation.json");
                File.WriteAllText(manifestPath, NativeDoor.ManifestJson(
                    LayerName, lib, LayerDescription, false));
                char sep = windows ? ';' : ':';
                string cfgPath = Path.Combine(workDir, "fg.cfg");
                // Any backend other than the two named ones writes backend=off, the passthrough
                // preload.
                File.WriteAllText(cfgPath, "log=" + Path.Combine(workDir, "fg.log") + "\n"
                    + "log_level=1\n"
                    + "backend=" + (backend == "DLSS" ? "dlssg"
                        : (backend == "FSR3" ? "fsr3" : "off")) + "\n");
                // The loader enable list takes the comma, while the instance list takes the
                // platform separator; Append keeps either list unchanged when the name is already
                // there.
                setEnv("VK_LOADER_LAYERS_ENABLE", append(
                    Environment.GetEnvironmentVariable("VK_LOADER_LAYERS_ENABLE"),
                    LayerName, ','));
                setEnv("VK_INSTANCE_LAYERS", append(
                    Environment.GetEnvironmentVariable("VK_INSTANCE_LAYERS"),
                    LayerName, sep));
                setEnv("GO_FG_CONFIG", cfgPath);
                setEnv("GO_FG_LAYER_LIB", lib);
                // Addon folders are handed over to the presenter when set.
                string addonDirs = Environment.GetEnvironmentVariable("GO_ADDON_DIRS");
                // An empty or unset GO_ADDON_DIRS sets nothing.
                if (!string.IsNullOrEmpty(addonDirs))
                    setEnv("GO_FG_ADDON_DIRS", addonDirs);
                note("Frame generation presenter enabled: " + LayerName + " from " + lib
                    + (backend == "Off"
                        ? ", preloaded (frame generation is Off: it passes the game's frames through until it is switched on)"
                        : ", initial backend " + backend));
            }
            catch (Exception e)
            {
                // An exception stops only the presenter set-up; variables set before it remain,
                // and Run continues with the Windows loader check.
                note("Frame generation not enabled (ignored, the game starts normally): " + e.Message);
            }
        }
    }
}
