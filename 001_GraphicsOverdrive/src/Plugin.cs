/*
 * Starts the plug-in in a fixed order: it reads the settings file and the defaults ledger before
 * anything is bound, binds the settings, applies the Harmony patches and the frame-buffer hooks,
 * initialises the native and guard parts, and applies the last preset. It then adds the overlay,
 * HUD and benchmark components. Update ticks each part once per frame, and OnDestroy shuts the
 * upscalers, ray-traced shadows and settings sequences down.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using GraphicsOverdrive.Benchmark;
using GraphicsOverdrive.Config;
using GraphicsOverdrive.Native;
using GraphicsOverdrive.Patcher;
using GraphicsOverdrive.Presets;
using GraphicsOverdrive.Tune;
using HarmonyLib;

namespace GraphicsOverdrive
{
    /// <summary>
    /// The plug-in's start: binds the settings, patches the game, adds the overlay, the HUD and the
    /// benchmark controller, and drives the per-frame work of every part.
    /// </summary>
    [BepInPlugin(NativeDoor.PluginGuid, PluginInfo.PLUGIN_NAME, PluginInfo.PLUGIN_VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        public static Plugin Instance { get; private set; }

        private Harmony harmony;

        /// <summary>
        /// Each helper does nothing while Instance is null, which is the case until Awake sets it.
        /// </summary>
        public static void LogInfo(string message) => Instance?.Logger.LogInfo(message);
        public static void LogWarning(string message) => Instance?.Logger.LogWarning(message);
        public static void LogError(string message) => Instance?.Logger.LogError(message);

        private void Awake()
        {
            Instance = this;
            Logger.LogInfo(PluginInfo.PLUGIN_NAME + " " + PluginInfo.PLUGIN_VERSION + " loading");

            // The .cfg as it was before this version bound anything, and the ledger of the defaults
            // earlier versions shipped; the migration compares the two.
            CfgSnapshot snapshot = CfgSnapshot.Load(Config.ConfigFilePath);
            CfgSnapshot ledger = CfgSnapshot.Load(Path.Combine(Paths.ConfigPath,
                DefaultHistory.ShippedDefaultsFile.Replace('/', Path.DirectorySeparatorChar)));
            // An empty snapshot counts as a fresh install. The flag goes both to the settings init
            // and to the startup preset.
            bool freshInstall = snapshot.IsEmpty;
            GraphicsConfig.Init(Config, snapshot, ledger, freshInstall);

            harmony = new Harmony(NativeDoor.PluginGuid);
            harmony.PatchAll();
            // The frame-buffer hooks go through the same Harmony instance after the attribute
            // patches, so the count logged next is taken once both are in place.
            GameFrameBuffer.ApplyHooks(harmony);
            Logger.LogInfo("Harmony patches applied: " + harmony.GetPatchedMethods().Count());

            NativeBridge.Init();
            SmoothMotionGuard.Init();
            DisplayResolutionGuard.OnLoad();
            SettingsGuard.CaptureStartupValues();
            GraphicPresets.ApplyLastPresetOnStartup(freshInstall);

            // Every later settings change queues an apply. The direct call after the subscription
            // applies the values bound at startup.
            GraphicsConfig.OnSettingsChanged += GraphicsController.RequestApply;
            GraphicsController.RequestApply();

            gameObject.AddComponent<LiveTweakOverlay>();
            gameObject.AddComponent<FpsCounterHUD>();
            gameObject.AddComponent<BenchmarkController>();

            // Boots the tune session only after the components above have been added.
            TuneSession.Boot();
            Logger.LogInfo(PluginInfo.PLUGIN_NAME + " " + PluginInfo.PLUGIN_VERSION + " loaded");
        }

        /// <summary>
        /// Runs every part's per-frame work in this fixed order, once per frame of the plug-in's
        /// own object.
        /// </summary>
        private void Update()
        {
            GraphicsController.Tick();
            Fsr1Scaler.Tick();
            DisplayResolutionGuard.Tick();
            SettingsGuard.Tick();
            GraphicPresets.CheckResolutionChange();
            NativeUpscaler.Tick();
            RayTracingProbe.Tick();
            FrameCapture.Tick();
            SmoothMotionGuard.Tick();
            RtShadows.Tick();
        }

        /// <summary>
        /// When the plug-in object is destroyed, the parts that have a shutdown step are shut down
        /// and every settings sequence is released.
        /// </summary>
        private void OnDestroy()
        {
            NativeUpscaler.Shutdown();
            Fsr1Scaler.Shutdown();
            RtShadows.Shutdown();
            SettingsSequence.ReleaseAll();
        }
    }
}
