// Stand-in for the Unity engine: Time, Screen, Application, Debug, QualitySettings, RenderSettings, SystemInfo, Resources and their enums.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class Time
    {
        internal const float FrameStep = 1f / 60f;
        internal static double s_time;
        internal static double s_unscaledTime;
        internal static double s_realtime;
        internal static float s_deltaTime;
        internal static float s_unscaledDeltaTime;
        internal static int s_frameCount;

        internal static void Reset()
        {
            s_time = 0; s_unscaledTime = 0; s_realtime = 0;
            s_deltaTime = FrameStep; s_unscaledDeltaTime = FrameStep;
            s_frameCount = 0;
            timeScale = 1f;
            fixedDeltaTime = 0.02f;
            maximumDeltaTime = 0.3333333f;
            captureFramerate = 0;
        }

        // One frame of 1/60 s.
        internal static void Advance()
        {
            // Each frame is a fixed 1/60 s step, unlike Unity, where deltaTime is the measured
            // time since the last frame. So maximumDeltaTime and captureFramerate never affect the
            // step here, and after Reset with timeScale 1, frame 60 puts time at 1.0.
            s_unscaledDeltaTime = FrameStep;
            s_deltaTime = FrameStep * timeScale;
            s_unscaledTime += FrameStep;
            s_time += s_deltaTime;
            // realtimeSinceStartup moves forward only by the fixed step per Advance call, not by
            // wall-clock time as in Unity, so it stays still between frames however long they
            // really take.
            s_realtime += FrameStep;
            s_frameCount++;
        }

        public static float time => (float)s_time;
        public static float deltaTime => s_deltaTime;
        public static float unscaledTime => (float)s_unscaledTime;
        public static float unscaledDeltaTime => s_unscaledDeltaTime;
        public static float realtimeSinceStartup => (float)s_realtime;
        public static int frameCount => s_frameCount;
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static int captureFramerate { get; set; }
    }

    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    public struct RefreshRate : IEquatable<RefreshRate>, IComparable<RefreshRate>
    {
        public uint numerator;
        public uint denominator;
        public double value => denominator == 0 ? 0.0 : (double)numerator / denominator;
        public bool Equals(RefreshRate other) => (ulong)numerator * other.denominator == (ulong)other.numerator * denominator;
        public int CompareTo(RefreshRate other) => value.CompareTo(other.value);
        public override bool Equals(object obj) => obj is RefreshRate r && Equals(r);
        public override int GetHashCode() => value.GetHashCode();
        public override string ToString() => value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public RefreshRate refreshRateRatio { get; set; }

        public override string ToString() => width + " x " + height + " @ " + refreshRateRatio + "Hz";
    }

    public static class Screen
    {
        private static int s_width = 1920;
        private static int s_height = 1080;
        private static FullScreenMode s_mode = FullScreenMode.Windowed;
        private static Resolution s_current;
        private static Resolution[] s_resolutions = Array.Empty<Resolution>();

        internal static Resolution Make(int w, int h, uint hz) =>
            new Resolution { width = w, height = h, refreshRateRatio = new RefreshRate { numerator = hz, denominator = 1 } };

        // 1920x1080 windowed at 60 Hz on a 1920x1080 display offering a few modes.
        internal static void Reset()
        {
            s_width = 1920;
            s_height = 1080;
            s_mode = FullScreenMode.Windowed;
            // The display modes are this fixed list of six, not the ones the connected monitor
            // reports as in Unity. Exclusive full screen at 1920x1080 with no preferred rate
            // therefore picks the 144 Hz entry.
            s_resolutions = new[]
            {
                Make(1280, 720, 60), Make(1366, 768, 60), Make(1600, 900, 60),
                Make(1920, 1080, 60), Make(1920, 1080, 144), Make(2560, 1440, 60)
            };
            s_current = Make(1920, 1080, 60);
            sleepTimeout = 0;
            dpi = 96f;
        }

        public static int width => s_width;
        public static int height => s_height;
        /// <summary>
        /// dpi is fixed at 96 and has no public setter, unlike Unity, which reads it from the
        /// display and may return 0 when it is unknown.
        /// </summary>
        public static float dpi { get; private set; } = 96f;
        public static int sleepTimeout { get; set; }

        // The display's mode: the window size when windowed, the chosen mode in exclusive full screen.
        public static Resolution currentResolution => s_current;

        public static Resolution[] resolutions => (Resolution[])s_resolutions.Clone();

        public static FullScreenMode fullScreenMode
        {
            get => s_mode;
            set => SetResolution(s_width, s_height, value);
        }

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode) =>
            SetResolution(width, height, fullscreenMode, new RefreshRate { numerator = 0, denominator = 1 });

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode, RefreshRate preferredRefreshRate)
        {
            if (width <= 0 || height <= 0) return;
            Apply(width, height, fullscreenMode, preferredRefreshRate);
            PlayerPrefs.SetInt(PrefWidth, width);
            PlayerPrefs.SetInt(PrefHeight, height);
            PlayerPrefs.SetInt(PrefMode, (int)fullscreenMode);
            PlayerPrefs.SetInt(PrefNative, 0);
        }

        private static void Apply(int width, int height, FullScreenMode fullscreenMode, RefreshRate preferredRefreshRate)
        {
            s_width = width;
            s_height = height;
            s_mode = fullscreenMode;
            if (fullscreenMode == FullScreenMode.ExclusiveFullScreen)
            {
                // Exclusive full screen switches the display to the mode asked for (the nearest rate it offers).
                Resolution[] same = s_resolutions.Where(r => r.width == width && r.height == height).ToArray();
                if (same.Length > 0)
                {
                    double want = preferredRefreshRate.value;
                    Resolution pick = want > 0 ? same.OrderBy(r => Math.Abs(r.refreshRateRatio.value - want)).First() : same.OrderByDescending(r => r.refreshRateRatio.value).First();
                    s_current = pick;
                }
                else
                {
                    s_current = Make(width, height, 60);
                }
            }
            else
            {
                // Windowed and borderless keep the desktop mode.
                s_current = DesktopMode();
                if (fullscreenMode != FullScreenMode.Windowed)
                {
                    s_width = width;
                    s_height = height;
                }
            }
        }

        private static Resolution DesktopMode() => Make(1920, 1080, 60);

        // The screen manager keeps the window in these preferences and starts the next run with it.
        private const string PrefWidth = "Screenmanager Resolution Width";
        private const string PrefHeight = "Screenmanager Resolution Height";
        private const string PrefMode = "Screenmanager Fullscreen mode";
        private const string PrefNative = "Screenmanager Resolution Use Native";

        internal static void ApplySavedPrefs()
        {
            int w = PlayerPrefs.GetInt(PrefWidth, 0), h = PlayerPrefs.GetInt(PrefHeight, 0);
            if (w <= 0 || h <= 0 || PlayerPrefs.GetInt(PrefNative, 0) != 0) return;
            int mode = PlayerPrefs.GetInt(PrefMode, (int)FullScreenMode.Windowed);
            Apply(w, h, Enum.IsDefined(typeof(FullScreenMode), mode) ? (FullScreenMode)mode : FullScreenMode.Windowed, default);
        }
    }

    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11,
        LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17
    }

    public enum ThreadPriority { Low = 0, BelowNormal = 1, Normal = 2, High = 4 }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event Action quitting;
        public static event Func<bool> wantsToQuit;
        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action<bool> focusChanged;

        public static string dataPath { get; internal set; } = "";
        public static string persistentDataPath { get; internal set; } = "";
        public static string productName { get; internal set; } = "";
        public static bool isBatchMode { get; internal set; }
        public static bool isFocused { get; internal set; } = true;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        public static ThreadPriority backgroundLoadingPriority { get; set; } = ThreadPriority.BelowNormal;
        /// <summary>
        /// Only the three player values are ever returned, chosen by the host OS. Unlike Unity, the
        /// editor platforms never appear, even when the code runs inside an editor process.
        /// </summary>
        public static RuntimePlatform platform =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? RuntimePlatform.WindowsPlayer
            : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? RuntimePlatform.OSXPlayer
            : RuntimePlatform.LinuxPlayer;

        internal static void Reset(string gameRoot, string processName)
        {
            quitting = null;
            wantsToQuit = null;
            logMessageReceived = null;
            logMessageReceivedThreaded = null;
            focusChanged = null;
            dataPath = Path.Combine(gameRoot, processName + "_Data");
            persistentDataPath = Path.Combine(gameRoot, "persistent");
            productName = processName;
            isBatchMode = false;
            isFocused = true;
            runInBackground = false;
            targetFrameRate = -1;
            backgroundLoadingPriority = ThreadPriority.BelowNormal;
            s_quitRaised = false;
        }

        private static bool s_quitRaised;

        public static void Quit() => Quit(0);

        public static void Quit(int exitCode)
        {
            if (wantsToQuit != null)
                foreach (Func<bool> f in wantsToQuit.GetInvocationList())
                    if (!f()) return;
            EngineLoop.QuitRequested = true;
            EngineLoop.ExitCode = exitCode;
            if (s_quitRaised) return;
            s_quitRaised = true;
            foreach (Object o in Object.Snapshot())
                if (o is MonoBehaviour mb && !mb.m_destroyed && mb.isActiveAndEnabled) Messages.Send(mb, "OnApplicationQuit");
            quitting?.Invoke();
            // The player writes its preferences on the way out.
            PlayerPrefs.Save();
        }

        // Focus lost or regained, as when the window is switched.

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            logMessageReceived?.Invoke(condition, stackTrace, type);
            logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
        }
    }

    public interface ILogger
    {
        void Log(LogType logType, object message);
        bool logEnabled { get; set; }
    }

    public static class Debug
    {
        private sealed class ConsoleLogger : ILogger
        {
            public bool logEnabled { get; set; } = true;
            public void Log(LogType logType, object message) => Write(logType, message?.ToString() ?? "Null");
        }

        public static ILogger unityLogger { get; } = new ConsoleLogger();

        private static readonly object s_lock = new object();

        internal static void Write(LogType type, string text)
        {
            if (!unityLogger.logEnabled) return;
            lock (s_lock)
            {
                TextWriter w = type == LogType.Log ? Console.Out : Console.Error;
                w.WriteLine(text);
            }
            // Callbacks always get an empty stack trace here, unlike Unity, which passes one to
            // logMessageReceived according to its stack trace logging settings.
            Application.RaiseLog(text, "", type);
        }

        public static void Log(object message) => Write(LogType.Log, message?.ToString() ?? "Null");
        public static void LogWarning(object message) => Write(LogType.Warning, message?.ToString() ?? "Null");
        public static void LogError(object message) => Write(LogType.Error, message?.ToString() ?? "Null");
        public static void LogException(Exception exception) => Write(LogType.Exception, exception.ToString());
    }

    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }
    public enum ShadowQuality { Disable, HardOnly, All }
    public enum ShadowResolution { Low, Medium, High, VeryHigh }
    public enum ShadowProjection { CloseFit, StableFit }
    public enum ShadowmaskMode { Shadowmask, DistanceShadowmask }
    public enum AnisotropicFiltering { Disable, Enable, ForceEnable }
    public enum SkinWeights { None = 0, OneBone = 1, TwoBones = 2, FourBones = 4, Unlimited = 255 }

    public static class QualitySettings
    {
        internal static void Reset()
        {
            activeColorSpace = ColorSpace.Linear;
            anisotropicFiltering = AnisotropicFiltering.Enable;
            antiAliasing = 0;
            asyncUploadBufferSize = 16;
            asyncUploadPersistentBuffer = true;
            asyncUploadTimeSlice = 2;
            enableLODCrossFade = true;
            globalTextureMipmapLimit = 0;
            lodBias = 2f;
            maxQueuedFrames = 2;
            maximumLODLevel = 0;
            particleRaycastBudget = 4096;
            pixelLightCount = 4;
            realtimeReflectionProbes = true;
            shadowCascades = 4;
            shadowDistance = 150f;
            shadowNearPlaneOffset = 3f;
            shadowProjection = ShadowProjection.StableFit;
            shadowResolution = ShadowResolution.High;
            shadows = ShadowQuality.All;
            shadowmaskMode = ShadowmaskMode.DistanceShadowmask;
            shadowCascade2Split = 1f / 3f;
            shadowCascade4Split = new Vector3(0.067f, 0.2f, 0.467f);
            skinWeights = SkinWeights.FourBones;
            softParticles = true;
            softVegetation = true;
            streamingMipmapsActive = false;
            streamingMipmapsMemoryBudget = 512f;
            vSyncCount = 1;
            billboardsFaceCameraPosition = true;
            resolutionScalingFixedDPIFactor = 1f;
            s_level = 0;
        }

        private static int s_level;

        public static ColorSpace activeColorSpace { get; internal set; } = ColorSpace.Linear;
        public static AnisotropicFiltering anisotropicFiltering { get; set; } = AnisotropicFiltering.Enable;
        public static int antiAliasing { get; set; }
        public static int asyncUploadBufferSize { get; set; } = 16;
        public static bool asyncUploadPersistentBuffer { get; set; } = true;
        public static int asyncUploadTimeSlice { get; set; } = 2;
        public static bool enableLODCrossFade { get; set; } = true;
        public static int globalTextureMipmapLimit { get; set; }
        public static float lodBias { get; set; } = 2f;
        public static int maxQueuedFrames { get; set; } = 2;
        public static int maximumLODLevel { get; set; }
        public static int particleRaycastBudget { get; set; } = 4096;
        public static int pixelLightCount { get; set; } = 4;
        public static bool realtimeReflectionProbes { get; set; } = true;
        public static int shadowCascades { get; set; } = 4;
        public static float shadowDistance { get; set; } = 150f;
        public static float shadowNearPlaneOffset { get; set; } = 3f;
        public static ShadowProjection shadowProjection { get; set; } = ShadowProjection.StableFit;
        public static ShadowResolution shadowResolution { get; set; } = ShadowResolution.High;
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static ShadowmaskMode shadowmaskMode { get; set; } = ShadowmaskMode.DistanceShadowmask;
        public static float shadowCascade2Split { get; set; } = 1f / 3f;
        public static Vector3 shadowCascade4Split { get; set; } = new Vector3(0.067f, 0.2f, 0.467f);
        public static SkinWeights skinWeights { get; set; } = SkinWeights.FourBones;
        public static bool softParticles { get; set; } = true;
        public static bool softVegetation { get; set; } = true;
        public static bool streamingMipmapsActive { get; set; }
        public static float streamingMipmapsMemoryBudget { get; set; } = 512f;
        public static int vSyncCount { get; set; } = 1;
        public static bool billboardsFaceCameraPosition { get; set; } = true;
        public static float resolutionScalingFixedDPIFactor { get; set; } = 1f;
    }

    public enum FogMode { Linear = 1, Exponential, ExponentialSquared }

    public static class RenderSettings
    {
        internal static void Reset()
        {
            ambientLight = new Color(0.2f, 0.2f, 0.2f, 1f);
            ambientSkyColor = ambientLight;
            ambientEquatorColor = ambientLight;
            ambientGroundColor = ambientLight;
            ambientIntensity = 1f;
            ambientMode = AmbientMode.Skybox;
            ambientProbe = new SphericalHarmonicsL2();
            fog = false;
            fogColor = new Color(0.5f, 0.5f, 0.5f, 1f);
            fogDensity = 0.01f;
            fogStartDistance = 0f;
            fogEndDistance = 300f;
            fogMode = FogMode.ExponentialSquared;
            skybox = null;
            sun = null;
            reflectionIntensity = 1f;
            reflectionBounces = 1;
            defaultReflectionResolution = 128;
            haloStrength = 0.5f;
            flareStrength = 1f;
            subtractiveShadowColor = new Color(0.42f, 0.478f, 0.627f, 1f);
        }

        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);
        public static Color ambientSkyColor { get; set; }
        public static Color ambientEquatorColor { get; set; }
        public static Color ambientGroundColor { get; set; }
        public static float ambientIntensity { get; set; } = 1f;
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static SphericalHarmonicsL2 ambientProbe { get; set; }
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static float fogDensity { get; set; } = 0.01f;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static Material skybox { get; set; }
        public static Light sun { get; set; }
        public static float reflectionIntensity { get; set; } = 1f;
        public static int reflectionBounces { get; set; } = 1;
        public static int defaultReflectionResolution { get; set; } = 128;
        public static float haloStrength { get; set; } = 0.5f;
        public static float flareStrength { get; set; } = 1f;
        public static Color subtractiveShadowColor { get; set; }
    }

    public static class SystemInfo
    {
        // No graphics device exists here: a stand-in device with fixed facts.
        public static string graphicsDeviceName => "Stand-in GPU";
        public static string graphicsDeviceVendor => "Stand-in";
        public static int graphicsDeviceVendorID => 0;
        public static string graphicsDeviceVersion => "Vulkan 1.3.0 [Stand-in]";
        /// <summary>
        /// The device type depends only on the host OS. Direct3D11 on Windows and Vulkan elsewhere
        /// are reported without any graphics device being created, unlike Unity, which reports the
        /// API actually in use.
        /// </summary>
        public static GraphicsDeviceType graphicsDeviceType =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? GraphicsDeviceType.Direct3D11 : GraphicsDeviceType.Vulkan;
        /// <summary>
        /// Memory size, texture limit and the feature flags below are fixed values, not queries of
        /// real hardware as in Unity.
        /// </summary>
        public static int graphicsMemorySize => 8192;
        public static bool graphicsUVStartsAtTop => true;
        public static RenderingThreadingMode renderingThreadingMode => RenderingThreadingMode.MultiThreaded;
        public static bool usesReversedZBuffer => true;
        public static int maxTextureSize => 16384;
        public static bool supportsAsyncCompute => false;
        public static bool supportsAsyncGPUReadback => true;
        public static bool supportsComputeShaders => true;
        public static bool supportsGraphicsFence => true;
        public static bool supportsInlineRayTracing => false;
        public static bool supportsMotionVectors => true;
        public static bool supportsRayTracing => false;
        public static bool supportsRayTracingShaders => false;
        /// <summary>
        /// The format argument is ignored and every format is reported as supported, unlike Unity,
        /// which returns false for formats the device cannot render to.
        /// </summary>
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => true;

        // Facts of this machine.
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.s_live.OfType<T>().ToArray();
    }

    public struct LayerMask
    {
        private int m_Mask;
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public static int NameToLayer(string layerName)
        {
            for (int i = 0; i < 32; i++) if (LayerNames.Names[i] == layerName) return i;
            return -1;
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int l = NameToLayer(n);
                if (l >= 0) mask |= 1 << l;
            }
            return mask;
        }
    }
}
