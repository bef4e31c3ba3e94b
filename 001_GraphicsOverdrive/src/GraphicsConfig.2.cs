/*
 * Declares every setting of the graphics mod as a static BepInEx ConfigEntry, binds them all to
 * one ConfigFile in Init, and turns later edits into one notification. Init must run before any
 * entry is read: until then every field is null. The entries of the Native, Native Scaler and
 * Native Ray Tracing sections stay null for good when the Native Door environment variable is
 * empty at Init, and the ray tracing entries also stay null when NativeOptions offers no traced
 * shadows. After binding, a single SettingChanged handler on the file sorts each edit. A change to
 * a dial made outside a BeginPresetWrite/EndPresetWrite bracket marks the preset as Custom, and
 * every change, dial or not, then raises OnSettingsChanged.
 */
using System;
using UnityEngine;
using BepInEx.Configuration;
using GraphicsOverdrive.Native;
using GraphicsOverdrive.Presets;
using UnityEngine.PostProcessing;

namespace GraphicsOverdrive
{
    /// <summary>
    /// All state is static, so every caller shares the same entries, the same preset-write counter
    /// and the same OnSettingsChanged subscribers. Init should run once per ConfigFile, because
    /// each call subscribes another SettingChanged handler.
    /// </summary>
    public static class GraphicsConfig
    {
        // --- General ---
        public static ConfigEntry<bool> MasterEnable;
        /// <summary>
        /// Bound in the "0 - Master" section, which IsDial excludes, so storing a preset name here
        /// never marks the preset as Custom on its own. Its default is picked at bind time from the
        /// GPU's reported memory.
        /// </summary>
        public static ConfigEntry<string> CurrentPreset;
        /// <summary>
        /// Lives in the Master section next to ResolutionPresetsMap, so toggling it is never
        /// counted as a dial edit.
        /// </summary>
        public static ConfigEntry<bool> AutoApplyResolutionPresets;
        /// <summary>
        /// Held as one plain string, not as structured data. The bound description gives the form
        /// as resolution:preset pairs joined by ';', for example
        /// 1920x1080:ultra;2560x1440:balanced, and the default is an empty string.
        /// </summary>
        public static ConfigEntry<string> ResolutionPresetsMap;
        /// <summary>
        /// On by default. It sits in the Master section, so switching it never turns the preset
        /// into Custom.
        /// </summary>
        public static ConfigEntry<bool> ExclusiveControl;
        /// <summary>
        /// A const, so its text is compiled into every place that uses it. It matches the Custom
        /// entry that CurrentPreset's description lists.
        /// </summary>
        public const string CustomPresetName = "Custom";

        // --- Menu mode (Basic/Expert) ---
        public static ConfigEntry<MenuModeChoice> MenuMode;
        /// <summary>
        /// Basic is value 0 and is also the bound default. MenuMode is bound in the Master section,
        /// so switching between the two modes never marks the preset Custom.
        /// </summary>
        public enum MenuModeChoice { Basic, Expert }

        // --- Performance HUD ---
        public static ConfigEntry<bool> EnableFpsHud;
        /// <summary>
        /// A Unity KeyCode, stored by its enum name in the config file. It defaults to F10.
        /// </summary>
        public static ConfigEntry<KeyCode> FpsHudToggleKey;
        /// <summary>
        /// Defaults to TopRight, the first and therefore zero value of HudCorner.
        /// </summary>
        public static ConfigEntry<HudCorner> FpsHudPosition;
        /// <summary>
        /// Performance HUD entries sit in section "1 - Performance HUD", which IsDial excludes, so
        /// none of them affects the preset.
        /// </summary>
        public static ConfigEntry<bool> FpsHudShowFrameTime;
        public static ConfigEntry<bool> FpsHudShowLows;
        public static ConfigEntry<bool> FpsHudShowMemory;
        public static ConfigEntry<bool> FpsHudShowVram;
        /// <summary>
        /// Held within 0.7 to 2.0 by the AcceptableValueRange given at bind time.
        /// </summary>
        public static ConfigEntry<float> FpsHudTextScale;
        /// <summary>
        /// Held within 0 to 1 by its bound range. The default 0.65 leaves some of the scene visible
        /// behind the HUD text.
        /// </summary>
        public static ConfigEntry<float> FpsHudBackgroundAlpha;

        /// <summary>
        /// The declaration order fixes the numeric values: TopRight 0, TopLeft 1, BottomRight 2,
        /// BottomLeft 3.
        /// </summary>
        public enum HudCorner { TopRight, TopLeft, BottomRight, BottomLeft }

        // --- Screen Space Reflections ---
        public static ConfigEntry<bool> EnableScreenSpaceReflections;
        /// <summary>
        /// The type comes from the Post-Processing Stack v1 screen-space reflection model. The
        /// bound default is High, which the description equates with native resolution.
        /// </summary>
        public static ConfigEntry<ScreenSpaceReflectionModel.SSRResolution> SSRQuality;
        /// <summary>
        /// Bound with a range of 16 to 1024 steps and a default of 256.
        /// </summary>
        public static ConfigEntry<int> SSRIterationCount;
        /// <summary>
        /// Stored as a base-2 logarithm, so the default 3 stands for a coarse step of 2^3 = 8. The
        /// bound range of 1 to 8 covers steps from 2 to 256.
        /// </summary>
        public static ConfigEntry<int> SSRStepSize;
        public static ConfigEntry<float> SSRMaxDistance;
        public static ConfigEntry<float> SSRReflectionMultiplier;
        public static ConfigEntry<float> SSRReflectionBlur;
        public static ConfigEntry<bool> SSRReflectBackfaces;

        // --- Ambient Occlusion ---
        public static ConfigEntry<AmplifyOcclusion.SampleCountLevel> AOSampleCount;
        /// <summary>
        /// AO entries are bound in the same "2 - Ray Tracing &amp; AO" section as SSR, and that
        /// section counts as dials.
        /// </summary>
        public static ConfigEntry<bool> AOFullResolution;
        public static ConfigEntry<float> AOIntensity;
        public static ConfigEntry<float> AORadius;
        /// <summary>
        /// Bound with a range of 0.5 to 4 and a default of 1.8.
        /// </summary>
        public static ConfigEntry<float> AOPowerExponent;

        // --- Shadows & Lighting ---
        public static ConfigEntry<float> ShadowDistance;
        /// <summary>
        /// Unity's own ShadowResolution enum, with a bound default of VeryHigh.
        /// </summary>
        public static ConfigEntry<ShadowResolution> ShadowMapResolution;
        /// <summary>
        /// Bound with an AcceptableValueList of 2 and 4 rather than a range, so 3 is not among the
        /// accepted values.
        /// </summary>
        public static ConfigEntry<int> ShadowCascades;
        public static ConfigEntry<float> ShadowNearPlaneOffset;
        /// <summary>
        /// Unity's ShadowProjection enum, with a bound default of CloseFit.
        /// </summary>
        public static ConfigEntry<ShadowProjection> ShadowProjectionMode;
        public static ConfigEntry<int> PixelLightCount;
        public static ConfigEntry<float> PointLightDistance;
        public static ConfigEntry<float> PointLightShadowDistance;
        /// <summary>
        /// -1 is the bound default and the low end of the range, and the description gives it as
        /// "unlimited". The range reaches 500.
        /// </summary>
        public static ConfigEntry<int> PointLightLimit;
        /// <summary>
        /// Same -1 convention as PointLightLimit, but the range only reaches 32.
        /// </summary>
        public static ConfigEntry<int> PointLightShadowLimit;
        public static ConfigEntry<bool> RealtimeReflectionProbes;

        // --- LOD & Streaming ---
        public static ConfigEntry<float> LodBias;
        /// <summary>
        /// Bound with a range of 0 to 3 and a default of 0.
        /// </summary>
        public static ConfigEntry<int> MaximumLodLevel;
        public static ConfigEntry<bool> EnableLodCrossFade;
        public static ConfigEntry<int> ParticleRaycastBudget;
        /// <summary>
        /// Unity's AnisotropicFiltering enum, with a bound default of ForceEnable.
        /// </summary>
        public static ConfigEntry<AnisotropicFiltering> AnisotropicMode;

        // --- CPU frame pacing & streaming ---
        public static ConfigEntry<int> MaxQueuedFrames;
        /// <summary>
        /// Sized in megabytes and bound within 4 to 256, with a default of 64.
        /// </summary>
        public static ConfigEntry<int> AsyncUploadBufferSizeMB;
        /// <summary>
        /// Measured in milliseconds per frame and bound within 1 to 32, with a default of 8.
        /// </summary>
        public static ConfigEntry<int> AsyncUploadTimeSliceMS;
        /// <summary>
        /// Uses the mod's own LoadingPriority enum, not Unity's ThreadPriority, because it needs an
        /// extra Default choice.
        /// </summary>
        public static ConfigEntry<LoadingPriority> BackgroundLoadingPriority;

        /// <summary>
        /// Default is value 0 and is the extra choice. The four names after it match Unity's
        /// ThreadPriority names, but the integer values do not match (Low is 1 here).
        /// </summary>
        public enum LoadingPriority { Default, Low, BelowNormal, Normal, High }

        // --- Foliage & Clutter ---
        public static ConfigEntry<float> ClutterDistance;
        /// <summary>
        /// A multiplier bound within 0.2 to 3.0.
        /// </summary>
        public static ConfigEntry<float> ClutterDensityScale;

        // --- Resolution & Anti-Aliasing ---
        public static ConfigEntry<int> CustomRenderScalePercent;
        /// <summary>
        /// Defaults to Game, the zero value of GameScalerFilter.
        /// </summary>
        public static ConfigEntry<GameScalerFilter> UpscaleFilter;
        public static ConfigEntry<float> Fsr1Sharpness;
        /// <summary>
        /// Defaults to TAA, which is value 2 of AntiAliasingMode.
        /// </summary>
        public static ConfigEntry<AntiAliasingMode> AAMode;
        public static ConfigEntry<bool> SoftParticles;
        public static ConfigEntry<bool> ForceMaxTextureResolution;
        /// <summary>
        /// Excluded by name in IsDial, together with TextureSaverMinSize, TextureSaverQuality and
        /// TexturePackFit, although their section otherwise counts as dials.
        /// </summary>
        public static ConfigEntry<TextureSaverChoice> TextureSaver;
        public static ConfigEntry<int> TextureSaverMinSize;
        public static ConfigEntry<TextureSaverQualityChoice> TextureSaverQuality;
        /// <summary>
        /// The description says this value is read when the pack loads, so changing it mid-session
        /// has no effect until a restart.
        /// </summary>
        public static ConfigEntry<TexturePackFitChoice> TexturePackFit;

        /// <summary>
        /// Off 0, FXAA 1, TAA 2.
        /// </summary>
        public enum AntiAliasingMode { Off, FXAA, TAA }
        /// <summary>
        /// Game 0, FSR1 1.
        /// </summary>
        public enum GameScalerFilter { Game, FSR1 }
        // --- AA / Temporal Anti-Aliasing ---
        public static ConfigEntry<bool> OverrideAaTuning;
        /// <summary>
        /// Post-Processing Stack v1's FXAA preset enum, with a bound default of ExtremeQuality.
        /// </summary>
        public static ConfigEntry<AntialiasingModel.FxaaPreset> FxaaQuality;
        public static ConfigEntry<float> TaaSharpen;
        /// <summary>
        /// Bound within 0 to 0.99, so a full 1.0 history weight cannot be stored. TaaMotionBlending
        /// has the same limit.
        /// </summary>
        public static ConfigEntry<float> TaaStationaryBlending;
        public static ConfigEntry<float> TaaMotionBlending;
        /// <summary>
        /// Bound within 0.1 to 1 texel, with a default of 1.0.
        /// </summary>
        public static ConfigEntry<float> TaaJitterSpread;

        // --- Post Processing ---
        public static ConfigEntry<bool> OverrideBloom;
        /// <summary>
        /// The four bloom values are stored whether or not OverrideBloom is on. The switch itself
        /// is a separate entry in the same dial section.
        /// </summary>
        public static ConfigEntry<float> BloomIntensity;
        public static ConfigEntry<float> BloomThreshold;
        public static ConfigEntry<float> BloomSoftKnee;
        public static ConfigEntry<float> BloomRadius;

        /// <summary>
        /// Same pattern as OverrideBloom: a bool switch beside the values it governs, all in
        /// section "7 - Post-FX &amp; Camera".
        /// </summary>
        public static ConfigEntry<bool> OverrideColorGrading;
        /// <summary>
        /// Post-Processing Stack v1's tonemapper enum, with a bound default of ACES.
        /// </summary>
        public static ConfigEntry<ColorGradingModel.Tonemapper> TonemapperMode;
        /// <summary>
        /// Measured in EV stops and bound within -2 to +2.
        /// </summary>
        public static ConfigEntry<float> PostExposureEV;
        public static ConfigEntry<float> ColorContrast;
        public static ConfigEntry<float> ColorSaturation;

        // --- White Balance ---
        public static ConfigEntry<float> ColorTemperature;

        /// <summary>
        /// The sun shaft entries have no Override switch of their own, unlike bloom, colour
        /// grading, chromatic aberration and motion blur.
        /// </summary>
        public static ConfigEntry<float> SunShaftsIntensity;
        public static ConfigEntry<float> SunShaftsBlurRadius;

        // --- Camera ---
        public static ConfigEntry<float> CameraFieldOfView;
        /// <summary>
        /// Bound within 3 to 35 metres, with a default of 8.
        /// </summary>
        public static ConfigEntry<float> CameraMaxDistance;
        public static ConfigEntry<float> CameraShakeScale;
        /// <summary>
        /// Bound in the Post-FX &amp; Camera dial section, but IsDial names it explicitly as not a
        /// dial, so switching Auto/On/Off never marks the preset Custom.
        /// </summary>
        public static ConfigEntry<CameraControlMode> CameraControl;

        /// <summary>
        /// Auto is value 0 and is the bound default.
        /// </summary>
        public enum CameraControlMode { Auto, On, Off }

        public static ConfigEntry<bool> OverrideChromaticAberration;
        /// <summary>
        /// Bound within 0 to 1, with a default of 0.15.
        /// </summary>
        public static ConfigEntry<float> ChromaticAberrationIntensity;

        public static ConfigEntry<bool> OverrideMotionBlur;
        /// <summary>
        /// Measured in degrees and bound within 0 to 360.
        /// </summary>
        public static ConfigEntry<float> MotionBlurShutterAngle;
        /// <summary>
        /// Bound within 4 to 32 samples, with a default of 10.
        /// </summary>
        public static ConfigEntry<int> MotionBlurSampleCount;
        public static ConfigEntry<float> MotionBlurFrameBlending;

        // --- Parameter Focus: Smoke & Ghost Spirit Sizes ---
        public static ConfigEntry<float> SmokePuffSize;

        /// <summary>
        /// Bound in section "8 - Water, Smoke &amp; Spirits" with SmokePuffSize. That section
        /// string differs from the one used by the water and terrain entries, but both count as
        /// dials.
        /// </summary>
        public static ConfigEntry<float> SpiritVfxIntensity;

        // --- Live Settings Overlay ---
        public static ConfigEntry<KeyCode> LiveOverlayToggleKey;
        /// <summary>
        /// Declared with the overlay fields but bound in "0 - Master", so IsDial never treats it as
        /// a dial.
        /// </summary>
        public static ConfigEntry<bool> VerboseLogging;

        // --- Water, Terrain & Atmosphere ---
        public static ConfigEntry<float> WaterTessellation;

        /// <summary>
        /// Water and terrain multipliers default to 1, and their ranges differ entry by entry.
        /// </summary>
        public static ConfigEntry<float> WaterRippleStrength;

        public static ConfigEntry<float> WaterRefractionStrength;

        /// <summary>
        /// Bound within 1 to 32, with a default of 4.0, the same as WaterTessellation.
        /// </summary>
        public static ConfigEntry<float> TerrainTessellation;

        public static ConfigEntry<float> FogDensityScale;

        // --- Native Door (option [Native] in BepInEx.cfg) ---
        public static ConfigEntry<bool> NativeEnabled;
        /// <summary>
        /// Kept as a comma-separated string of extension names.
        /// </summary>
        public static ConfigEntry<string> NativeDeviceExtensions;
        /// <summary>
        /// Kept as a comma-separated string of feature names.
        /// </summary>
        public static ConfigEntry<string> NativeFeatures;
        public static ConfigEntry<bool> NativeInject;
        /// <summary>
        /// Held as a string ("1" by default), not as a number, so no range check applies to it.
        /// </summary>
        public static ConfigEntry<string> NativeLayerLogLevel;

        // --- Frame generation ---
        public static ConfigEntry<FrameGenChoice> NativeFrameGeneration;
        /// <summary>
        /// Every Native-section entry here is bound only when NativeDoorInstalled is true at Init,
        /// and stays null otherwise.
        /// </summary>
        public static ConfigEntry<bool> FrameGenUprightInputs;
        public static ConfigEntry<bool> FrameGenOldDepthCopy;
        public static ConfigEntry<bool> FrameGenPlayerMotionVectors;
        public static ConfigEntry<bool> FrameGenHudless;
        public static ConfigEntry<bool> NativeFrameGenPreload;
        /// <summary>
        /// Bound before the ray tracing section, and its description text depends on
        /// NativeOptions.OfferRtShadows.
        /// </summary>
        public static ConfigEntry<bool> NativeRayTracing;
        // --- Ray tracing settings ---
        public static ConfigEntry<RtShadowMode> RtSunShadows;
        /// <summary>
        /// In metres, bound within 20 to 150, with a default of 60.
        /// </summary>
        public static ConfigEntry<int> RtRangeMeters;
        public static ConfigEntry<bool> RtFarShadows;
        public static ConfigEntry<RtGiMode> RtGlobalIllumination;
        /// <summary>
        /// Bound within 0 to 2, with a default of 1.
        /// </summary>
        public static ConfigEntry<float> RtGiStrength;
        public static ConfigEntry<bool> RtReflections;
        public static ConfigEntry<bool> RtWaterReflections;
        public static ConfigEntry<bool> RtPointLights;
        public static ConfigEntry<float> RtPointLightSoftness;
        public static ConfigEntry<float> RtPointLightStrength;
        /// <summary>
        /// Defaults to Half, value 1 of RtResolution.
        /// </summary>
        public static ConfigEntry<RtResolution> RtLightingResolution;
        public static ConfigEntry<bool> RtVegetationSway;
        /// <summary>
        /// Off 0, On 1, Hybrid 2, RtOnly 3. SunShadows defaults to Off.
        /// </summary>
        public enum RtShadowMode { Off, On, Hybrid, RtOnly }
        /// <summary>
        /// Off 0, AmbientOcclusion 1, Full 2.
        /// </summary>
        public enum RtGiMode { Off, AmbientOcclusion, Full }
        /// <summary>
        /// Full 0, Half 1, Quarter 2.
        /// </summary>
        public enum RtResolution { Full, Half, Quarter }

        // --- Display ---
        public static ConfigEntry<int> FrameGenLimit;
        /// <summary>
        /// Defaults to Even2x, value 1 of FrameGenPacingMode.
        /// </summary>
        public static ConfigEntry<FrameGenPacingMode> FrameGenPacing;
        public static ConfigEntry<bool> HalfRefreshRate;
        /// <summary>
        /// On by default, in the Display section, which IsDial excludes.
        /// </summary>
        public static ConfigEntry<bool> FixUnsupportedResolution;

        // --- Native Upscaler ([Native Scaler]) ---
        public static ConfigEntry<ScalerChoice> Scaler;
        /// <summary>
        /// Native Scaler entries are bound only inside the Native Door branch of Init.
        /// </summary>
        public static ConfigEntry<UpscalerQualityMode> UpscalerQuality;
        /// <summary>
        /// Bound within 100 to 200, so an output smaller than the screen cannot be stored.
        /// </summary>
        public static ConfigEntry<int> UpscalerOutputScalePercent;
        public static ConfigEntry<float> UpscalerSharpness;
        public static ConfigEntry<DlssPresetChoice> DlssPreset;
        public static ConfigEntry<MipBiasChoice> UpscalerMipBias;
        /// <summary>
        /// Bound within -3 to 1, with a default of -1.
        /// </summary>
        public static ConfigEntry<float> UpscalerMipBiasManual;
        public static ConfigEntry<bool> UpscalerFlipMotionX;
        public static ConfigEntry<bool> UpscalerFlipMotionY;
        /// <summary>
        /// Vanilla 0, FSR3 1, DLSS 2. Vanilla is the bound default.
        /// </summary>
        public enum ScalerChoice { Vanilla, FSR3, DLSS }
        /// <summary>
        /// Off 0, NvidiaSmoothMotion 1, FSR3 2, DLSS 3. The enum keeps all four values even when
        /// the bound description leaves the NVIDIA options out, so a saved value parses the same
        /// either way.
        /// </summary>
        public enum FrameGenChoice { Off, NvidiaSmoothMotion, FSR3, DLSS }
        /// <summary>
        /// Fill 0, Even2x 1.
        /// </summary>
        public enum FrameGenPacingMode { Fill, Even2x }
        /// <summary>
        /// UltraQuality is declared last, so its integer value is 5. The declaration order
        /// therefore is not the size order given in the Quality description, where 1.3x lies
        /// between NativeAA and Quality's 1.5x.
        /// </summary>
        public enum UpscalerQualityMode { NativeAA, Quality, Balanced, Performance, UltraPerformance, UltraQuality }
        /// <summary>
        /// Default is 0 and the letters have fixed values 10 to 13, so casting to int gives those
        /// numbers whatever order they are declared in.
        /// </summary>
        public enum DlssPresetChoice { Default, J = 10, K = 11, L = 12, M = 13 }
        /// <summary>
        /// Auto 0, Manual 1, Off 2. Only Manual makes MipBiasManual count, per its description.
        /// </summary>
        public enum MipBiasChoice { Auto, Manual, Off }

        // --- Texture packs ---
        public enum TextureSaverChoice { Off, Auto, Always }
        /// <summary>
        /// Fast 0, High 1. High is the bound default.
        /// </summary>
        public enum TextureSaverQualityChoice { Fast, High }
        /// <summary>
        /// Off 0, Auto 1, then Max4096 to Max512 as 2 to 5. Auto is the bound default.
        /// </summary>
        public enum TexturePackFitChoice { Off, Auto, Max4096, Max2048, Max1024, Max512 }

        /// <summary>
        /// Counts open preset-write brackets. The dial check only fires while it is zero, so nested
        /// brackets work: after Begin, Begin, End it is 1, and dial changes are still not marked
        /// Custom.
        /// </summary>
        static int s_presetWriteDepth;

        /// <summary>
        /// Raised synchronously from TriggerSettingsChanged, on the thread that changed the
        /// setting, and with no argument, so subscribers must read the entries themselves.
        /// </summary>
        public static event Action OnSettingsChanged;

        /// <summary>
        /// Binds every entry in the order written, then attaches the change listener last. Binding
        /// therefore causes no Custom marking and no OnSettingsChanged, and neither does the one
        /// value this method sets itself.
        /// </summary>
        public static void Init(ConfigFile config)
        {
            // Bind reads the value already saved under this section and key, or uses the default
            // given here when the key is absent. Every bind below works the same way, so the
            // defaults only reach files that lack the key.
            MasterEnable = config.Bind("0 - Master", "MasterEnable", true,
                "Enable GraphicsOverdrive mod features and overrides.");

            // Fresh installs start on Vanilla when the GPU reports under 4 GB of VRAM.
            string defaultPreset = SystemInfo.graphicsMemorySize > 0 && SystemInfo.graphicsMemorySize < 4096
                ? "vanilla" : "balanced";
            // graphicsMemorySize is in megabytes. 3072 picks "vanilla", 8192 picks "balanced", and
            // a reported 0 also picks "balanced" because the > 0 test fails. This only changes the
            // default; a CurrentPreset already saved in the file is kept.
            CurrentPreset = config.Bind("0 - Master", "CurrentPreset", defaultPreset,
                "Active graphics preset (Vanilla, Balanced, High, Ultra, SSRT, Custom, or the name of a preset you saved). " +
                "A new install starts on Balanced, or on Vanilla when the GPU reports under 4 GB of VRAM.");
            AutoApplyResolutionPresets = config.Bind("0 - Master", "AutoApplyResolutionPresets", true,
                "When the display resolution changes (for example a laptop screen and an external monitor), " +
                "switch to the profile you last chose on that resolution.");
            // Its default is an empty string; the saved pairs come from code outside this class.
            ResolutionPresetsMap = config.Bind("0 - Master", "ResolutionPresetsMap", "",
                "Saved preset per display resolution (e.g. '1920x1080:ultra;2560x1440:balanced').");
            // Bound in the Master section, whose entries are all excluded from the dial check.
            MenuMode = config.Bind("0 - Master", "MenuMode", MenuModeChoice.Basic,
                "What the graphics settings page and the F11 window show. Basic (default): the presets, the scaler, " +
                "frame generation, one ray tracing level and the display basics. Expert: every dial. " +
                "Switching the mode changes no graphics value.");
            // The description promises a per-frame correction; this entry only stores the switch,
            // and the correcting code reads it.
            ExclusiveControl = config.Bind("0 - Master", "ExclusiveControl", true,
                "Overdrive's values are the ones drawn. Right before each frame, anything another graphics mod " +
                "(or a late game setter) changed among the settings Overdrive has a dial for is put back, and " +
                "doubled effects are reduced to one: one ambient occlusion (the game's), one anti-aliasing " +
                "(FXAA / TAA, or FSR 3 / DLSS alone), one reflection pass, the game's own post-processing " +
                "profile. Each correction is logged once. Settings Overdrive has no dial for stay with the " +
                "other mods. Off: whichever mod writes last wins, as without this switch.");

            // --- Performance HUD ---
            EnableFpsHud = config.Bind("1 - Performance HUD", "EnableFpsHud", true,
                "Show on-screen FPS and performance metrics.");
            // All Performance HUD binds use section "1 - Performance HUD", which IsDial excludes,
            // so HUD edits never touch the preset.
            FpsHudToggleKey = config.Bind("1 - Performance HUD", "FpsHudToggleKey", KeyCode.F10,
                "Keyboard hotkey to toggle the on-screen performance HUD.");
            FpsHudPosition = config.Bind("1 - Performance HUD", "FpsHudPosition", HudCorner.TopRight,
                "Screen corner anchor for the HUD.");
            FpsHudShowFrameTime = config.Bind("1 - Performance HUD", "FpsHudShowFrameTime", true,
                "Display frametime in milliseconds (e.g. 16.6ms).");
            FpsHudShowLows = config.Bind("1 - Performance HUD", "FpsHudShowLows", true,
                "Display 1% low and 0.1% low FPS for micro-stutter tracking.");
            FpsHudShowMemory = config.Bind("1 - Performance HUD", "FpsHudShowMemory", true,
                "Display the memory Unity has allocated (native and managed) and the current render scale.");
            FpsHudShowVram = config.Bind("1 - Performance HUD", "FpsHudShowVram", true,
                "Display an estimate of VRAM use against the GPU's memory (and the driver-reported figure " +
                "when this game build exposes it).");
            // The range object makes BepInEx hold stored values within 0.7 to 2.0; every
            // ConfigDescription with an AcceptableValueRange below does the same for its own
            // limits.
            FpsHudTextScale = config.Bind("1 - Performance HUD", "FpsHudTextScale", 1.0f,
                new ConfigDescription("Scale of the HUD text.", new AcceptableValueRange<float>(0.7f, 2.0f)));
            FpsHudBackgroundAlpha = config.Bind("1 - Performance HUD", "FpsHudBackgroundAlpha", 0.65f,
                new ConfigDescription("Dark background opacity.", new AcceptableValueRange<float>(0f, 1f)));

            // --- Screen Space Reflections & Ambient Occlusion ---
            EnableScreenSpaceReflections = config.Bind("2 - Ray Tracing & AO", "EnableScreenSpaceReflections", true,
                "Turn on Post-Processing Stack v1 screen-space reflections (raymarched in screen space, not " +
                "hardware ray tracing) for wet stone, metal and other glossy opaque surfaces. The game leaves " +
                "this off. It cannot reflect anything off-screen, and it does not add reflections to the " +
                "transparent water surface.");
            // The section is named "2 - Ray Tracing & AO" but holds the screen-space reflection
            // and AO dials. It is not one of the sections IsDial excludes, so edits here mark the
            // preset Custom.
            SSRQuality = config.Bind("2 - Ray Tracing & AO", "SSRQuality", ScreenSpaceReflectionModel.SSRResolution.High,
                "SSR reflection buffer resolution (High = Native, Low = Half).");
            SSRIterationCount = config.Bind("2 - Ray Tracing & AO", "SSRIterationCount", 256,
                new ConfigDescription("Max raymarch steps per pixel (16 - 1024). Higher gives longer, sharper " +
                    "reflections at a higher GPU cost.", new AcceptableValueRange<int>(16, 1024)));
            // A value of 3 means a coarse step of 8. Raising it to 4 doubles the step to 16.
            SSRStepSize = config.Bind("2 - Ray Tracing & AO", "SSRStepSize", 3,
                new ConfigDescription("Log2 of raymarch coarse step size. Lower is more precise for " +
                    "silhouettes.", new AcceptableValueRange<int>(1, 8)));
            SSRMaxDistance = config.Bind("2 - Ray Tracing & AO", "SSRMaxDistance", 150f,
                new ConfigDescription("Max reflection tracing distance in world units.", new AcceptableValueRange<float>(10f, 300f)));
            SSRReflectionMultiplier = config.Bind("2 - Ray Tracing & AO", "SSRReflectionMultiplier", 1f,
                new ConfigDescription("Nonphysical multiplier for SSR brightness.", new AcceptableValueRange<float>(0f, 2f)));
            SSRReflectionBlur = config.Bind("2 - Ray Tracing & AO", "SSRReflectionBlur", 1f,
                new ConfigDescription("Reflection blurriness.", new AcceptableValueRange<float>(0.1f, 4f)));
            SSRReflectBackfaces = config.Bind("2 - Ray Tracing & AO", "SSRReflectBackfaces", false,
                "Trace rays through backfaces (slight GPU cost, better vertical reflections).");
            // Uses AmplifyOcclusion's own SampleCountLevel enum, defaulting to High.
            AOSampleCount = config.Bind("2 - Ray Tracing & AO", "AOSampleCount", AmplifyOcclusion.SampleCountLevel.High,
                "Amplify Occlusion ray sample count (Low, Medium, High, VeryHigh).");
            AOFullResolution = config.Bind("2 - Ray Tracing & AO", "AOFullResolution", true,
                "Disable AO downsampling to render ambient occlusion at 1:1 pixel resolution (less haloing and " +
                "blur, more GPU cost; the game downsamples).");
            AOIntensity = config.Bind("2 - Ray Tracing & AO", "AOIntensity", 1f,
                new ConfigDescription("Amplify Occlusion shadow darkness.", new AcceptableValueRange<float>(0f, 3f)));
            AORadius = config.Bind("2 - Ray Tracing & AO", "AORadius", 2f,
                new ConfigDescription("Ambient occlusion contact radius.", new AcceptableValueRange<float>(0.2f, 8f)));
            AOPowerExponent = config.Bind("2 - Ray Tracing & AO", "AOPowerExponent", 1.8f,
                new ConfigDescription("Occlusion contrast curve exponent.", new AcceptableValueRange<float>(0.5f, 4f)));

            // --- Shadows & Lighting ---
            ShadowDistance = config.Bind("3 - Shadows & Lighting", "ShadowDistance", 300f,
                new ConfigDescription("Max shadow draw distance in meters (Vanilla High is only 150m!).",
                    new AcceptableValueRange<float>(50f, 800f)));
            // Unity's ShadowResolution enum, defaulting to VeryHigh.
            ShadowMapResolution = config.Bind("3 - Shadows & Lighting", "ShadowMapResolution", ShadowResolution.VeryHigh,
                "Directional shadow map resolution (VeryHigh = 4096px, High = 2048px).");
            // AcceptableValueList admits only the listed values 2 and 4, unlike the ranges used
            // elsewhere.
            ShadowCascades = config.Bind("3 - Shadows & Lighting", "ShadowCascades", 4,
                new ConfigDescription("Number of directional shadow cascades (Unity only supports 2 or 4).",
                    new AcceptableValueList<int>(2, 4)));
            ShadowNearPlaneOffset = config.Bind("3 - Shadows & Lighting", "ShadowNearPlaneOffset", 2f,
                new ConfigDescription("Shadow near plane offset (the game uses 3). Lower values can cause shadow " +
                    "acne, higher values detach shadows from their casters.", new AcceptableValueRange<float>(0.1f, 10f)));
            ShadowProjectionMode = config.Bind("3 - Shadows & Lighting", "ShadowProjectionMode", ShadowProjection.CloseFit,
                "Directional shadow projection. CloseFit gives the sharpest shadows, StableFit removes edge " +
                "shimmer when the camera rotates.");
            // Bound within 4 to 32, with a default of 16.
            PixelLightCount = config.Bind("3 - Shadows & Lighting", "PixelLightCount", 16,
                new ConfigDescription("Max forward pixel lights (Vanilla is 8). Affects transparents, particles, " +
                    "and un-deferred items.", new AcceptableValueRange<int>(4, 32)));
            PointLightDistance = config.Bind("3 - Shadows & Lighting", "PointLightDistance", 80f,
                new ConfigDescription("Distance at which torches, sconces, and braziers illuminate (Vanilla is 40m).",
                    new AcceptableValueRange<float>(20f, 200f)));
            PointLightShadowDistance = config.Bind("3 - Shadows & Lighting", "PointLightShadowDistance", 50f,
                new ConfigDescription("Distance at which point lights cast real-time soft shadows (Vanilla is 20m).",
                    new AcceptableValueRange<float>(10f, 150f)));
            // The range starts at -1, so the "unlimited" marker is a legal stored value. 0 is also
            // accepted by the range.
            PointLightLimit = config.Bind("3 - Shadows & Lighting", "PointLightLimit", -1,
                new ConfigDescription("Maximum number of point lights switched on at once (-1 = unlimited, the game's own High limit " +
                    "is 40). Dense bases with hundreds of torches get expensive when unlimited.",
                    new AcceptableValueRange<int>(-1, 500)));
            // The same -1 marker as PointLightLimit, with a narrower upper bound of 32.
            PointLightShadowLimit = config.Bind("3 - Shadows & Lighting", "PointLightShadowLimit", -1,
                new ConfigDescription("Simultaneous shadow-casting point lights limit (-1 = unlimited, Vanilla is 3).",
                    new AcceptableValueRange<int>(-1, 32)));
            RealtimeReflectionProbes = config.Bind("3 - Shadows & Lighting", "RealtimeReflectionProbes", true,
                "Enable realtime reflection probe updates for glossy armor and wet surfaces.");

            // --- LOD & Streaming ---
            LodBias = config.Bind("4 - LOD & Streaming", "LodBias", 3.0f,
                new ConfigDescription("LOD Bias multiplier (Vanilla is 2.0). Higher reduces tree/rock/structure " +
                    "pop-in.", new AcceptableValueRange<float>(0.5f, 10f)));
            // Bound within 0 to 3, with 0 as the default.
            MaximumLodLevel = config.Bind("4 - LOD & Streaming", "MaximumLodLevel", 0,
                new ConfigDescription("Max LOD level restriction (0 = always full detail meshes allowed, 1+ = " +
                    "restrict detail).", new AcceptableValueRange<int>(0, 3)));
            EnableLodCrossFade = config.Bind("4 - LOD & Streaming", "EnableLodCrossFade", true,
                "Enable smooth dither crossfading between LOD mesh tiers.");
            // Bound within 1024 to 16384, with a default of 8192.
            ParticleRaycastBudget = config.Bind("4 - LOD & Streaming", "ParticleRaycastBudget", 8192,
                new ConfigDescription("Raycast budget for colliding sparks and particles (Vanilla is 4096).",
                    new AcceptableValueRange<int>(1024, 16384)));
            AnisotropicMode = config.Bind("4 - LOD & Streaming", "AnisotropicMode", AnisotropicFiltering.ForceEnable,
                "Texture anisotropic filtering (the game uses ForceEnable, which keeps ground and bark " +
                "textures crisp at steep viewing angles).");

            // --- CPU frame pacing & streaming ---
            MaxQueuedFrames = config.Bind("4 - LOD & Streaming", "MaxQueuedFrames", 1,
                new ConfigDescription("How many frames the CPU may queue ahead of the GPU (1 = lowest input " +
                    "latency, 3 = highest throughput; the game uses 2).", new AcceptableValueRange<int>(1, 3)));
            // Bound within 4 to 256 MB, with a default of 64.
            AsyncUploadBufferSizeMB = config.Bind("4 - LOD & Streaming", "AsyncUploadBufferSizeMB", 64,
                new ConfigDescription("Async texture/mesh upload buffer in MB (the game uses 4). A larger buffer " +
                    "can reduce stutter while zones stream in, at the cost of memory.", new AcceptableValueRange<int>(4, 256)));
            AsyncUploadTimeSliceMS = config.Bind("4 - LOD & Streaming", "AsyncUploadTimeSliceMS", 8,
                new ConfigDescription("Async upload CPU time budget per frame in milliseconds (the game uses 2).",
                    new AcceptableValueRange<int>(1, 32)));
            // Defaults to LoadingPriority.Default, the value the description reserves for leaving
            // the game's own setting alone.
            BackgroundLoadingPriority = config.Bind("4 - LOD & Streaming", "BackgroundLoadingPriority", LoadingPriority.Default,
                "How much time per frame Unity spends integrating background-loaded assets (zone streaming). " +
                "Default leaves the game's own setting untouched; Normal/High load faster but can cost frame " +
                "time.");

            // --- Foliage & Clutter Density ---
            ClutterDistance = config.Bind("5 - Foliage & Clutter", "ClutterDistance", 80.0f,
                new ConfigDescription("Grass and ground clutter draw distance in meters (vanilla is 45m).",
                    new AcceptableValueRange<float>(30f, 160f)));
            // Bound within 0.2 to 3.0, with a default of 1.25.
            ClutterDensityScale = config.Bind("5 - Foliage & Clutter", "ClutterDensityScale", 1.25f,
                new ConfigDescription("Grass and vegetation density multiplier (vanilla is 1.5x).",
                    new AcceptableValueRange<float>(0.2f, 3.0f)));

            // --- Resolution & AA ---
            CustomRenderScalePercent = config.Bind("6 - Resolution & AA", "CustomRenderScalePercent", 100,
                new ConfigDescription("3D render scale in percent (20 to 200). With the game's own scaler: below 100 the 3D view is drawn smaller " +
                    "and stretched to the screen (faster, softer), above 100 it is drawn larger and scaled down " +
                    "(supersampling), 100 leaves the game's own 3D resolution setting in charge. With " +
                    "FSR 3: below 100 FSR 3 renders at this share of its output size in place of the size its mode gives; 100 or more = the mode " +
                    "decides. Not used with DLSS.", new AcceptableValueRange<int>(20, 200)));
            // The description ties this filter to render scales below 100 and to the game's own
            // scaler; the entry only stores the choice.
            UpscaleFilter = config.Bind("6 - Resolution & AA", "UpscaleFilter", GameScalerFilter.Game,
                "How the game's own scaler brings a smaller 3D view (3D render scale below 100) up to the screen. " +
                "Game = the game's own stretch (soft). FSR1 = AMD FSR 1: edge-adaptive upscaling and sharpening, a much " +
                "crisper picture at the same render scale, so the render scale can go lower for the same look. It is " +
                "made of shaders only: it runs on every graphics card and every graphics API (Direct3D 11 included) " +
                "and needs no Native Door. AMD's modes as render scale: 77 Ultra Quality, 67 Quality, 59 Balanced, " +
                "50 Performance. Not used while FSR 3 or DLSS is the scaler, or at a render scale of 100 or more.");
            // Bound within 0 to 1, with a default of 0.9.
            Fsr1Sharpness = config.Bind("6 - Resolution & AA", "Fsr1Sharpness", 0.9f,
                new ConfigDescription("FSR 1 sharpening (RCAS): 0 = off (one pass less, the fastest), 1 = AMD's maximum; 0.9 is AMD's own default.",
                    new AcceptableValueRange<float>(0f, 1f)));
            // Defaults to TAA.
            AAMode = config.Bind("6 - Resolution & AA", "AAMode", AntiAliasingMode.TAA,
                "Anti-Aliasing technique (Off, FXAA, or TAA Temporal Anti-Aliasing; the game itself uses TAA). " +
                "The game's own Anti-aliasing checkbox stays the master switch.");
            SoftParticles = config.Bind("6 - Resolution & AA", "SoftParticles", true,
                "Enable soft particle depth fading to prevent harsh clipping against geometry.");
            // On by default, in the Resolution & AA dial section.
            ForceMaxTextureResolution = config.Bind("6 - Resolution & AA", "ForceMaxTextureResolution", true,
                "Pin the global texture mip limit to 0 (full resolution). The game already runs at 0, so this only " +
                "guards against other mods lowering it.");
            // Although bound in the "6 - Resolution & AA" dial section, this and the next three
            // texture entries are excluded by reference in IsDial.
            TextureSaver = config.Bind("6 - Resolution & AA", "TextureSaver", TextureSaverChoice.Off,
                "Texture packs that load PNG files (VSideLoader, CustomTextures, Seasonality's PNG folders) make " +
                "uncompressed textures: 4096 x 4096 takes 85 MB each, a quarter of that compressed. The saver " +
                "compresses them (DXT5, slightly lossy) in the menu and on loading screens, never while you play: " +
                "Off = never (default), Auto = only when the packs take over a seventh of the video memory or " +
                "textures pass half of it, Always = every time. Textures from asset bundles and packs that ship " +
                "compressed textures are left alone.");
            // Measured as the longer side in pixels, bound within 256 to 8192, with a default of
            // 1024.
            TextureSaverMinSize = config.Bind("6 - Resolution & AA", "TextureSaverMinSize", 1024,
                new ConfigDescription("The smallest texture the saver compresses, longer side in pixels (smaller ones save little).",
                    new AcceptableValueRange<int>(256, 8192)));
            TextureSaverQuality = config.Bind("6 - Resolution & AA", "TextureSaverQuality", TextureSaverQualityChoice.High,
                "High = slower and cleaner compression (a loading screen can take a little longer), Fast = quicker, " +
                "slightly blockier. Only used when the saver runs.");
            // Defaults to Auto. The description says the value is read when the pack loads.
            TexturePackFit = config.Bind("6 - Resolution & AA", "TexturePackFit", TexturePackFitChoice.Auto,
                "Fjordmaker's HD Valheim (its HDValheimTextures loader) puts every texture of the pack into video " +
                "memory at the main menu: 26.6 GB for its HIGHER tier. On Linux and Proton a pack that does not fit " +
                "stops the game at the loading screen; Windows keeps the overflow in system memory, which works but " +
                "is slower. Auto = on Linux and Proton the pack's biggest textures are loaded smaller, only as far " +
                "as needed to fit this GPU (8 GB: at most 1024 px, 3.3 GB); on Windows, and for a pack that fits, " +
                "nothing changes. Max4096 .. Max512 = no texture larger than that, on every system. Off = the " +
                "loader is left alone. Only the size changes: the pack's own smaller versions of each texture are " +
                "used, nothing is recompressed. Read when the pack loads: a change needs a restart of the game.");

            // --- AA / Temporal Anti-Aliasing ---
            // Override toggle: leave false to inherit the game's built-in AA profile unchanged.
            OverrideAaTuning = config.Bind("6 - Resolution & AA", "OverrideAaTuning", false,
                "Enable custom FXAA quality / TAA tuning. When off, the game's own anti-aliasing profile " +
                "values are used.");
            // FxaaQuality and the four TAA entries are stored even while OverrideAaTuning is
            // false; the description states when they apply.
            FxaaQuality = config.Bind("6 - Resolution & AA", "FxaaQuality", AntialiasingModel.FxaaPreset.ExtremeQuality,
                "FXAA quality preset (only used with AAMode = FXAA and OverrideAaTuning; the game's own " +
                "profile uses ExtremeQuality).");
            TaaSharpen = config.Bind("6 - Resolution & AA", "TaaSharpen", 0.3f,
                new ConfigDescription("TAA sharpening amount. Raise it if TAA looks soft (the game uses 0.3).",
                    new AcceptableValueRange<float>(0f, 3f)));
            // Capped at 0.99, like TaaMotionBlending.
            TaaStationaryBlending = config.Bind("6 - Resolution & AA", "TaaStationaryBlending", 0.95f,
                new ConfigDescription("History blend for still pixels. Higher = smoother, lower = crisper " +
                    "(the game uses 0.95).", new AcceptableValueRange<float>(0f, 0.99f)));
            TaaMotionBlending = config.Bind("6 - Resolution & AA", "TaaMotionBlending", 0.85f,
                new ConfigDescription("History blend for moving pixels. Lower reduces ghosting trails (the game " +
                    "uses 0.85).", new AcceptableValueRange<float>(0f, 0.99f)));
            // Bound within 0.1 to 1 texel.
            TaaJitterSpread = config.Bind("6 - Resolution & AA", "TaaJitterSpread", 1.0f,
                new ConfigDescription("TAA jitter diameter in texels. Smaller = crisper but more aliased (the game uses 1.0).",
                    new AcceptableValueRange<float>(0.1f, 1f)));

            // --- Bloom ---
            OverrideBloom = config.Bind("7 - Post-FX & Camera", "OverrideBloom", false, "Enable custom Bloom tuning.");
            // The four bloom values sit in section "7 - Post-FX & Camera", so editing any of them
            // outside a preset write marks the preset Custom.
            BloomIntensity = config.Bind("7 - Post-FX & Camera", "BloomIntensity", 0.3f,
                new ConfigDescription("Bloom brightness intensity.", new AcceptableValueRange<float>(0f, 2f)));
            BloomThreshold = config.Bind("7 - Post-FX & Camera", "BloomThreshold", 0.7f,
                new ConfigDescription("Bloom luminance activation threshold.", new AcceptableValueRange<float>(0.1f, 2f)));
            BloomSoftKnee = config.Bind("7 - Post-FX & Camera", "BloomSoftKnee", 0.7f,
                new ConfigDescription("Bloom threshold transition softness.", new AcceptableValueRange<float>(0f, 1f)));
            BloomRadius = config.Bind("7 - Post-FX & Camera", "BloomRadius", 5.0f,
                new ConfigDescription("Bloom halo scatter radius.", new AcceptableValueRange<float>(1f, 7f)));

            // --- Color Grading ---
            OverrideColorGrading = config.Bind("7 - Post-FX & Camera", "OverrideColorGrading", false,
                "Enable custom Color Grading overrides.");
            // Defaults to ACES.
            TonemapperMode = config.Bind("7 - Post-FX & Camera", "TonemapperMode", ColorGradingModel.Tonemapper.ACES,
                "Tonemapping algorithm (the game already uses ACES).");
            // Bound within -2 to +2 EV, with a default of +1.
            PostExposureEV = config.Bind("7 - Post-FX & Camera", "PostExposureEV", 1f,
                new ConfigDescription("Post exposure in EV stops (the game uses +1.0).", new AcceptableValueRange<float>(-2f, 2f)));
            ColorContrast = config.Bind("7 - Post-FX & Camera", "ColorContrast", 1.2f,
                new ConfigDescription("Color grading contrast multiplier (the game uses 1.2).", new AcceptableValueRange<float>(0.5f, 2f)));
            ColorSaturation = config.Bind("7 - Post-FX & Camera", "ColorSaturation", 1f,
                new ConfigDescription("Color grading saturation multiplier (the game uses 1.0).", new AcceptableValueRange<float>(0f, 2f)));
            // Bound within -50 to +50, with a default of -8.
            ColorTemperature = config.Bind("7 - Post-FX & Camera", "ColorTemperature", -8f,
                new ConfigDescription("White balance color temperature offset (-50 = Cool blue, +50 = Warm orange). Vanilla is -8.",
                    new AcceptableValueRange<float>(-50f, 50f)));
            // Sun shaft entries are plain dials with no separate override switch.
            SunShaftsIntensity = config.Bind("7 - Post-FX & Camera", "SunShaftsIntensity", 1f,
                new ConfigDescription("Sun god-rays shaft intensity.", new AcceptableValueRange<float>(0f, 3f)));
            SunShaftsBlurRadius = config.Bind("7 - Post-FX & Camera", "SunShaftsBlurRadius", 3f,
                new ConfigDescription("Sun god-rays radial blur radius (the game uses 3.0).", new AcceptableValueRange<float>(0.5f, 6f)));

            // --- Camera ---
            CameraFieldOfView = config.Bind("7 - Post-FX & Camera", "CameraFieldOfView", 65f,
                new ConfigDescription("Camera Field of View in degrees (Vanilla is locked at 65°).",
                    new AcceptableValueRange<float>(40f, 110f)));
            // Bound within 3 to 35 metres, with a default of 8.
            CameraMaxDistance = config.Bind("7 - Post-FX & Camera", "CameraMaxDistance", 8f,
                new ConfigDescription("Max third-person camera zoom distance (vanilla is 8m; the boat limit is always twice this).", new AcceptableValueRange<float>(3f, 35f)));
            CameraShakeScale = config.Bind("7 - Post-FX & Camera", "CameraShakeScale", 1.0f,
                new ConfigDescription("Camera screen-shake multiplier (0.0 = disable shake completely).", new AcceptableValueRange<float>(0f, 2f)));
            // The only entry in this dial section that IsDial rejects by reference, so changing
            // who controls the camera leaves the preset as it is.
            CameraControl = config.Bind("7 - Post-FX & Camera", "CameraControl", CameraControlMode.Auto,
                "Who sets the camera's field of view, zoom limits and screen shake. Auto: the three dials above apply " +
                "(and the presets' field of view and zoom), but a value that another mod has set stays that mod's, so " +
                "first-person, zoom and camera-tweak mods keep working next to Graphics Overdrive; moving a dial applies " +
                "it once. A dial left at the game's own value is never written at all. On: the dials always apply, whatever " +
                "other mods do. Off: Graphics Overdrive never touches the camera, and presets leave these three dials alone.");

            // --- Chromatic Aberration ---
            OverrideChromaticAberration = config.Bind("7 - Post-FX & Camera", "OverrideChromaticAberration", false,
                "Enable custom chromatic aberration strength (the effect itself is toggled in the game's own " +
                "Graphics settings).");
            // Bound within 0 to 1, with a default of 0.15.
            ChromaticAberrationIntensity = config.Bind("7 - Post-FX & Camera", "ChromaticAberrationIntensity", 0.15f,
                new ConfigDescription("Chromatic aberration (color fringing) strength. Vanilla is about 0.15.",
                    new AcceptableValueRange<float>(0f, 1f)));

            // --- Motion Blur ---
            OverrideMotionBlur = config.Bind("7 - Post-FX & Camera", "OverrideMotionBlur", false,
                "Enable custom motion blur tuning (the effect itself is toggled in the game's own Graphics " +
                "settings).");
            // Bound within 0 to 360 degrees, with a default of 150.
            MotionBlurShutterAngle = config.Bind("7 - Post-FX & Camera", "MotionBlurShutterAngle", 150f,
                new ConfigDescription("Motion blur shutter angle in degrees. Lower = subtler blur (the game " +
                    "uses 150).", new AcceptableValueRange<float>(0f, 360f)));
            MotionBlurSampleCount = config.Bind("7 - Post-FX & Camera", "MotionBlurSampleCount", 10,
                new ConfigDescription("Motion blur sample count. Higher = smoother but slower.",
                    new AcceptableValueRange<int>(4, 32)));
            // Bound within 0 to 1, with a default of 0.
            MotionBlurFrameBlending = config.Bind("7 - Post-FX & Camera", "MotionBlurFrameBlending", 0f,
                new ConfigDescription("Multi-frame blending strength for motion blur.",
                    new AcceptableValueRange<float>(0f, 1f)));

            // --- Smoke & Ghost Spirits VFX Parameters ---
            SmokePuffSize = config.Bind("8 - Water, Smoke & Spirits", "SmokePuffSize", 4.0f,
                new ConfigDescription("Campfire and chimney smoke ball size in meters (Vanilla is 4.0m).",
                    new AcceptableValueRange<float>(0.5f, 10f)));

            // Bound within 0 to 3, with a default of 1.
            SpiritVfxIntensity = config.Bind("8 - Water, Smoke & Spirits", "SpiritVfxIntensity", 1f,
                new ConfigDescription("Multiplier for the glow particles on high-quality (upgraded) weapons and " +
                    "armor. 1.0 = vanilla. Items that have no glow in vanilla stay unchanged.",
                    new AcceptableValueRange<float>(0f, 3f)));

            // --- Overlay ---
            LiveOverlayToggleKey = config.Bind("9 - Overlay", "LiveOverlayToggleKey", KeyCode.F11,
                "Keyboard hotkey to toggle the live in-game tweak window. F11 is also the game's screenshot " +
                "key; the screenshot is skipped when the key opens or closes the window.");
            // Bound here in "0 - Master", away from its declaration, so IsDial's Master-section
            // rule keeps it out of the dial set.
            VerboseLogging = config.Bind("0 - Master", "VerboseLogging", false,
                "Print detailed diagnostic logs to the BepInEx log when graphics settings are applied (rate limited).");

            // The Water, Terrain & Atmosphere section is not excluded by IsDial, so these five
            // entries are dials.
            WaterTessellation = config.Bind("8 - Water, Terrain & Atmosphere", "WaterTessellation", 4.0f,
                new ConfigDescription("Tessellation factor of the near water surface (Custom/Water _Tess, vanilla " +
                    "4). Higher = smoother waves and shoreline geometry up close. Needs the game's own " +
                    "Tessellation setting enabled.", new AcceptableValueRange<float>(1f, 32f)));
            WaterRippleStrength = config.Bind("8 - Water, Terrain & Atmosphere", "WaterRippleStrength", 1f,
                new ConfigDescription("Multiplier for the water surface ripple / normal-map strength (vanilla 1.0).",
                    new AcceptableValueRange<float>(0.25f, 4f)));
            // Bound within 0 to 3, with a default of 1.
            WaterRefractionStrength = config.Bind("8 - Water, Terrain & Atmosphere", "WaterRefractionStrength", 1f,
                new ConfigDescription("Multiplier for the underwater refraction distortion (vanilla 1.0).",
                    new AcceptableValueRange<float>(0f, 3f)));
            TerrainTessellation = config.Bind("8 - Water, Terrain & Atmosphere", "TerrainTessellation", 4.0f,
                new ConfigDescription("Tessellation factor of nearby terrain (Custom/Heightmap _Tess, vanilla 4). " +
                    "Needs the game's own Tessellation setting enabled.", new AcceptableValueRange<float>(1f, 32f)));
            // Bound within 0 to 3, with a default of 1.
            FogDensityScale = config.Bind("8 - Water, Terrain & Atmosphere", "FogDensityScale", 1f,
                new ConfigDescription("Multiplier for the world fog density (vanilla 1.0). Lower it to see " +
                    "the extended draw distances more clearly.", new AcceptableValueRange<float>(0f, 3f)));

            // --- Display ---
            FrameGenLimit = config.Bind("Display", "FrameGenLimit", 0,
                new ConfigDescription("Frame generation limiter: the most frames per second shown while frame generation runs " +
                    "(0 = the display's refresh rate). With FrameGenPacing = Fill the game renders up to this many frames itself " +
                    "and frame generation fills the rest (e.g. 80 rendered + 40 generated = 120); with Even2x every rendered " +
                    "frame gets one generated frame, so the game renders at most half of this. Frame generation never shows " +
                    "more than this, so frames do not tear above the display's refresh rate; for a VRR display set it a few " +
                    "below the refresh rate. With the game's Vsync on the display's refresh rate is the limit. Without frame " +
                    "generation it does nothing (use the game's own FPS limit).", new AcceptableValueRange<int>(0, 360)));
            // Defaults to Even2x. The Display section is excluded by IsDial.
            FrameGenPacing = config.Bind("Display", "FrameGenPacing", FrameGenPacingMode.Even2x,
                "How frame generation paces its frames. Even2x (default): exactly one generated frame halfway between two " +
                "rendered ones; the game renders at half the limit, which leaves it spare time, so its frames stay even. " +
                "Fill (FSR 3): frames are shown on an even clock at the frame generation limit; whenever the game delivers " +
                "a frame in time that real frame is shown, and generated frames fill the gaps (80 real + 40 generated = 120; " +
                "in heavy scenes 50 + 70), up to 4 generated per real frame; while the game keeps up with the limit nothing " +
                "is generated. Fill works best when the game's own frame rate is steady: when its frames vary a lot in " +
                "length, an unusually long one shows as a small jump. About half a rendered frame more latency than Even2x. " +
                "DLSS Frame Generation always uses Even2x.");
            // Off by default, in the Display section.
            HalfRefreshRate = config.Bind("Display", "HalfRefreshRate", false,
                "The game renders at most half the display's refresh rate. With frame generation the screen still gets " +
                "frames up to the frame generation limit (generated ones fill in); without it and with the game's Vsync " +
                "on, every frame is shown for two refreshes. The game's own FPS limit and its 60 FPS menu cap still apply.");
            // On by default. The description says it acts at game start; this entry only stores
            // the switch.
            FixUnsupportedResolution = config.Bind("Display", "FixUnsupportedResolution", true,
                "At game start: if the fullscreen resolution the game saved last time is not a mode of the monitor it " +
                "starts on (for example after moving from a laptop screen to an external monitor), use the monitor's " +
                "largest mode instead and save it; Valheim checks this itself only on the Steam Deck. With frame " +
                "generation on at game start, a saved fullscreen resolution of another shape than the monitor (16:10 on " +
                "a 16:9 monitor) is replaced by the monitor's own resolution: it crashed the game in the graphics driver " +
                "right after start (Linux, XWayland). Switching frame generation on during the game while such a " +
                "resolution is set is refused with a note (your resolution is not changed). Same-shape choices are kept; " +
                "windowed mode is never changed.");

            // --- Native Door (option [Native] in BepInEx.cfg) ---
            if (NativeDoorInstalled)
            {
                // Everything from here to the end of the block is bound only when
                // NativeDoorInstalled is true. Otherwise these fields and the ray tracing fields
                // stay null, so readers must check for null before using them.
                NativeEnabled = config.Bind("Native", "Enabled", true,
                    "Native Door for " + NativeOptions.UpscalerNames + " upscaling, frame generation and hardware ray tracing " +
                    "(on by default): a Vulkan layer that unlocks GPU features before the game creates its graphics " +
                    "device (everything the mod offers is prepared at the first start, so switching a feature on later " +
                    "needs no restart), and a router plugin that runs them inside the game's frame. FSR 3 itself stays " +
                    "off until you pick it. Takes effect at the next game start. Vulkan only: on Windows also add " +
                    "-force-vulkan to Valheim's launch options (without it the door does nothing). Client side only.");
                // The default is a comma-separated list of Vulkan extension names, kept as one
                // string.
                NativeDeviceExtensions = config.Bind("Native", "DeviceExtensions",
                    "VK_NVX_binary_import,VK_NVX_image_view_handle,VK_KHR_push_descriptor,VK_KHR_buffer_device_address,VK_KHR_timeline_semaphore,VK_KHR_synchronization2",
                    "Advanced: Vulkan device extensions the layer adds when the GPU offers them (next game start). " +
                    "The ray tracing set is separate (RayTracing).");
                // The default is a comma-separated list of Vulkan feature names, kept as one
                // string.
                NativeFeatures = config.Bind("Native", "Features",
                    "bufferDeviceAddress,timelineSemaphore,synchronization2,storageWriteNoFormat,storageReadNoFormat",
                    "Advanced: Vulkan device features the layer switches on when the GPU offers them (next game start). " +
                    "The ray tracing set is separate (RayTracing).");
                NativeInject = config.Bind("Native", "Inject", true,
                    "Advanced: false loads the layer but adds nothing (diagnostics, next game start).");
                // Kept as the string "1"; the description gives 0 to 2 as its levels.
                NativeLayerLogLevel = config.Bind("Native", "LayerLogLevel", "1",
                    "Advanced: layer log detail 0-2, log in BepInEx/cache/GraphicsOverdrive/vulkan (next game start).");
                // The description text is built at bind time from NativeOptions.OfferRtShadows, so
                // the stored text depends on the build that wrote the file.
                NativeRayTracing = config.Bind("Native", "RayTracing", true,
                    "Advanced opt-out, takes effect at the next game start: the layer also switches on the GPU's " +
                    "hardware ray tracing (Vulkan acceleration structures, ray queries) on the game's device, and the " +
                    "mod runs a ray tracing probe: it checks whether Unity's own ray tracing turns on, traces 4096 test " +
                    "rays inside the game's frame on the GPU, and logs scene numbers once you are in a world. On by " +
                    "default so that the ray-traced features can be switched on while the game runs; it costs nothing " +
                    "while they are off, and a GPU without ray tracing simply does not get it. " +
                    (NativeOptions.OfferRtShadows ? "Needed for the ray-traced shadows and lighting (section [Native Ray Tracing]). " +
                    "The probe's results are in BepInEx/LogOutput.log ([RayTracing] lines), the router log and the F11 Engine tab." :
                    "Nothing is drawn with ray tracing: the results are in BepInEx/LogOutput.log ([RayTracing] lines), " +
                    "the router log and the F11 Engine tab.") +
                    " Needs the Native Door and a GPU with hardware ray tracing.");
                // Runs only when the environment variable is exactly "1" and the stored value is
                // false. For example a saved false with the variable set becomes true, while an
                // unset variable or a saved true changes nothing.
                if (Environment.GetEnvironmentVariable("GO_NATIVE_RT_DEFAULT") == "1" && !NativeRayTracing.Value)
                {
                    // Written through Value before AttachListeners runs, so this change does not
                    // mark the preset Custom or raise OnSettingsChanged.
                    NativeRayTracing.Value = true;
                    Plugin.LogInfo("[Native] Ray tracing (RayTracing = false) was the default of an earlier version: " +
                        "switched on, it is part of the full Native Door set now. Turn it off in the settings to opt out.");
                }
                // The ray tracing section is bound only when NativeOptions offers traced shadows.
                // Otherwise all Rt* fields stay null even with the door installed.
                if (NativeOptions.OfferRtShadows)
                {
                    BindRtShadows(config);
                }
                // The description text is built from NativeOptions.OfferNvidiaOptions. Either text
                // goes with the same four-value enum, so a stored DLSS or NvidiaSmoothMotion still
                // parses.
                NativeFrameGeneration = config.Bind("Native", "FrameGeneration", FrameGenChoice.Off,
                    "Frame generation: one generated frame between two rendered ones (smoother motion, about half a " +
                    "frame of extra latency). FSR3 = AMD FSR 3 frame generation (any GPU, needs the Native Door). " +
                    (NativeOptions.OfferNvidiaOptions ?
                    "DLSS = DLSS Frame Generation (RTX 40 or newer, needs the DLSS add-on); NvidiaSmoothMotion = the NVIDIA driver's own frame generation (Linux, RTX 40 or newer). " +
                    "FSR3, DLSS and Off switch live (FrameGenPreload keeps the frame generation layer loaded at every start); NvidiaSmoothMotion is a driver switch and takes effect at the next game start." :
                    "(The NVIDIA options are not offered in this version.) FSR3 and Off switch live (FrameGenPreload keeps the frame generation layer loaded at every start)."));
                // On by default. The description states this takes effect only at the next game
                // start.
                NativeFrameGenPreload = config.Bind("Native", "FrameGenPreload", true,
                    "Advanced, takes effect at the next game start. On (default): the frame generation layer is loaded at " +
                    "every game start, also while frame generation is Off (it then passes the game's frames through " +
                    "untouched: the swapchain stays the game's own, no thread runs, nothing is copied or created until " +
                    "frame generation is switched on; switching it on or off makes the game re-create its swapchain, a " +
                    "hitch of about 50 ms), so frame generation can be switched on and off without restarting the game. " +
                    "Off = the layer is loaded only when frame generation was on at game start (the behaviour before " +
                    "1.1.1), and switching frame generation on from Off needs a restart. Not used with " +
                    "NvidiaSmoothMotion (the driver's own frame generation).");
                // On by default. The description limits the HUD-free input to FSR 3 frame
                // generation with FSR 3 scaling at 100% output.
                FrameGenHudless = config.Bind("Native", "FrameGenHudless", true,
                    "Frame generation gets the game's 3D view without the HUD: the HUD, menus, map, chat and other " +
                    "2D elements are then taken from the real frames instead of being interpolated with the scene " +
                    "(no smearing or doubled edges while turning). Works with FSR 3 frame generation and FSR 3 as the scaler at output scale 100%; otherwise the HUD is " +
                    "interpolated as before. Off = always interpolate the HUD (for comparison).");
                // On by default and described as diagnostics only.
                FrameGenUprightInputs = config.Bind("Native", "FrameGenUprightInputs", true,
                    "Diagnostics only, leave on: frame generation gets the game's depth and motion vectors turned the right way up " +
                    "(Unity keeps them upside down on Vulkan, the screen image is not). Off hands them over as they are, " +
                    "which makes moving things ghost in the generated frames; it exists only to compare the two live.");
                // Off by default and described as diagnostics only.
                FrameGenOldDepthCopy = config.Bind("Native", "FrameGenOldDepthCopy", false,
                    "Diagnostics only, leave off: hands frame generation and the upscaler the depth copy of version 1.0.0 " +
                    "instead of the camera's depth buffer. With the game's deferred rendering that copy is a picture of " +
                    "the scene, not depth, which made frame generation ghost around your character; it exists only to " +
                    "compare the two live (the depth check in the status line then says NOT DEPTH).");
                // Off by default and described as taking effect live.
                FrameGenPlayerMotionVectors = config.Bind("Native", "FrameGenPlayerMotionVectors", false,
                    "Diagnostics, live: makes every renderer on your own character (body, armour, cape, backpack, weapons) " +
                    "write its own motion vectors (per-object motion, skinned motion vectors). If the ghost around your " +
                    "character disappears with it, some of them did not. With VerboseLogging each renderer's own setting " +
                    "is logged when your equipment changes.");
                // The description's DLSS part is added only when NativeOptions.OfferNvidiaOptions
                // is true. The enum still has DLSS either way.
                Scaler = config.Bind("Native Scaler", "Scaler", ScalerChoice.Vanilla,
                    "Vanilla = the game's own scaler with the render scale slider (below 100% renders smaller and stretches up, above 100% renders bigger and scales down). " +
                    "FSR3 = AMD FSR 3 upscaling (any GPU), needs the Native Door; the settings page only offers what was detected on this PC. " +
                    (NativeOptions.OfferNvidiaOptions ? "DLSS = NVIDIA DLSS (RTX GPUs), needs the Native Door and the DLSS add-on." : "(DLSS is not offered in this version.)"));
                // Defaults to Quality. The description gives the per-axis factors: Quality 1.5x,
                // Balanced 1.7x, Performance 2x, UltraPerformance 3x, UltraQuality 1.3x.
                UpscalerQuality = config.Bind("Native Scaler", "Quality", UpscalerQualityMode.Quality,
                    "FSR 3 / DLSS mode: NativeAA (DLSS: DLAA) renders at full size and only anti-aliases; Quality 1.5x, Balanced 1.7x, " +
                    "Performance 2x, UltraPerformance 3x smaller per axis; UltraQuality 1.3x (FSR 3 only).");
                // Bound within 100 to 200 percent, with a default of 100.
                UpscalerOutputScalePercent = config.Bind("Native Scaler", "OutputScalePercent", 100,
                    new ConfigDescription("FSR 3 / DLSS: size of the upscaled image relative to the screen. Above 100 the upscaler builds a bigger image " +
                        "that is scaled down to the screen (supersampling, like DLDSR + DLSS).", new AcceptableValueRange<int>(100, 200)));
                // Bound within 0 to 1, with a default of 0.25.
                UpscalerSharpness = config.Bind("Native Scaler", "Sharpness", 0.25f,
                    new ConfigDescription("FSR 3 sharpening (RCAS), 0 = off. DLSS has no sharpening of its own since NVIDIA's SDK 3.x.",
                        new AcceptableValueRange<float>(0f, 1f)));
                // The description gains a "DLSS only (not offered in this version)" prefix when
                // NativeOptions.OfferNvidiaOptions is false.
                DlssPreset = config.Bind("Native Scaler", "DlssPreset", DlssPresetChoice.Default,
                    (NativeOptions.OfferNvidiaOptions ? "" : "DLSS only (not offered in this version). ") +
                    "DLSS model: Default lets NVIDIA choose per mode; K = transformer (best quality), J = like K with less " +
                    "ghosting but more flicker, L = default of Ultra Performance, M = default of Performance.");
                // Defaults to Auto. The description gives Auto as log2(render/output) - 1, so a
                // render at half the output per axis would get log2(0.5) - 1 = -2.
                UpscalerMipBias = config.Bind("Native Scaler", "MipBias", MipBiasChoice.Auto,
                    "Texture sharpness while FSR 3 / DLSS renders smaller than the screen: Auto = log2(render/output) - 1 (AMD's advice), " +
                    "Manual = the value below, Off = the game's own.");
                // Bound within -3 to 1, with a default of -1.
                UpscalerMipBiasManual = config.Bind("Native Scaler", "MipBiasManual", -1f,
                    new ConfigDescription("Texture mip bias used when MipBias = Manual (negative = sharper textures, more shimmer).",
                        new AcceptableValueRange<float>(-3f, 1f)));
                // Both flip switches are off by default and are described as diagnostics only.
                UpscalerFlipMotionX = config.Bind("Native Scaler", "DiagnosticFlipMotionX", false,
                    "Diagnostics only: flips the horizontal motion vectors handed to FSR 3 / DLSS. Leave off unless moving the camera smears the picture.");
                UpscalerFlipMotionY = config.Bind("Native Scaler", "DiagnosticFlipMotionY", false,
                    "Diagnostics only: flips the vertical motion vectors handed to FSR 3 / DLSS. Leave off unless moving the camera smears the picture.");
            }

            // Attached after every bind and after the ray tracing override, so nothing Init does
            // reaches the handler.
            AttachListeners(config);
        }

        /// <summary>
        /// Called only from Init, and only when the Native Door is installed and
        /// NativeOptions.OfferRtShadows is true. All its entries go in section "Native Ray
        /// Tracing", which IsDial excludes.
        /// </summary>
        static void BindRtShadows(ConfigFile config)
        {
            // Defaults to Off, so traced sun shadows start disabled even when the section is
            // bound.
            RtSunShadows = config.Bind("Native Ray Tracing", "SunShadows", RtShadowMode.Off,
                "Experimental: sun (and moon) shadows traced with the GPU's hardware ray tracing near you, live. " +
                "Hybrid = within the range the traced shadows, and the game's own shadow only where something that is not traced stands between a surface and the sun: " +
                "sharp shadows without doubled edges. On = added to the game's own shadows (both show, so edges double up). " +
                "RtOnly = within the range only the traced shadows. Traced: terrain, buildings, rocks, " +
                "trees with their leaves (cut by the leaf textures like the game's shadows, swaying with the wind: VegetationSway), ships, carts and other objects (meshes the game keeps on the GPU only are read back from the GPU once), and " +
                "characters and creatures (from the game's own GPU-skinned meshes, every frame); grass, water, effects " +
                "and dropped items are not. Needs [Native] RayTracing = true at game start (Native Door, a GPU with hardware ray tracing). " +
                "Costs GPU time (about 0.5-1.5 ms per frame on an RTX 4070 laptop GPU, more at a bigger render size) and some video memory (tens of MB). " +
                "If the game does not close cleanly while it runs, it is switched off at the next start.");
            // Bound within 20 to 150 metres, with a default of 60.
            RtRangeMeters = config.Bind("Native Ray Tracing", "RangeMeters", 60,
                new ConfigDescription("Ray tracing: how far from the camera (metres) pixels get traced shadows and lighting and objects are tracked; beyond it the game's own shadows " +
                    "and lighting apply (the traced ones fade out over the last 15%). Bigger costs more CPU (tracking objects), memory and GPU time.",
                    new AcceptableValueRange<int>(20, 150)));
            // On by default. The description limits it to the Hybrid and RtOnly shadow modes.
            RtFarShadows = config.Bind("Native Ray Tracing", "FarShadows", true,
                "Ray-traced sun shadows (Hybrid and RtOnly): where something beyond the traced range blocks the sun or the moon (a forest across a lake, a mountain), " +
                "the game's own shadow fills in; with WaterReflections on, the sun's glare on the water is dimmed there too. " +
                "Off = only what is traced casts within the range. Costs about 0.15 ms per frame on an RTX 4070 laptop GPU (a copy of the game's shadow map).");
            // Defaults to Off.
            RtGlobalIllumination = config.Bind("Native Ray Tracing", "GlobalIllumination", RtGiMode.Off,
                "Experimental: ray-traced global illumination near you, live. The game's flat ambient light is replaced by traced light. " +
                "AmbientOcclusion = only the sky light that is blocked (under roofs, in forests, in caves, in corners): cheaper. " +
                "Full = that plus sunlight and firelight bounced off nearby surfaces (a sunlit wall lights the ground beside it in its own colour). " +
                "Both replace the screen-space ambient occlusion while on. Traced at the lighting resolution and smoothed over a few frames. " +
                "Needs the Native Door and a GPU with hardware ray tracing ([Native] RayTracing, on by default).");
            // Bound within 0 to 2. The description maps 0 to the game's own ambient, 1 to the
            // traced light and 2 to twice the difference.
            RtGiStrength = config.Bind("Native Ray Tracing", "GiStrength", 1f,
                new ConfigDescription("Ray-traced global illumination: 0 = the game's own ambient, 1 = the traced light, up to 2 = twice the difference (stronger shade and bounce).",
                    new AcceptableValueRange<float>(0f, 2f)));
            // Off by default, like WaterReflections and PointLights.
            RtReflections = config.Bind("Native Ray Tracing", "Reflections", false,
                "Experimental: ray-traced reflections on smooth and wet surfaces near you, live: they show what is off screen or hidden too, where screen-space reflections cannot. " +
                "Replaces the screen-space reflections while on (the game's sky reflection stays where a reflection sees only sky). The sea has its own switch (WaterReflections). " +
                "Needs the Native Door and a GPU with hardware ray tracing ([Native] RayTracing, on by default).");
            RtWaterReflections = config.Bind("Native Ray Tracing", "WaterReflections", false,
                "Experimental: ray-traced reflections on the sea, lakes and rivers near you, live: the shore, trees, buildings, ships and mountains " +
                "mirrored on the game's own waves (the game's sky reflection stays where the water reflects only sky). " +
                "Needs the Native Door and a GPU with hardware ray tracing ([Native] RayTracing, on by default).");
            RtPointLights = config.Bind("Native Ray Tracing", "PointLights", false,
                "Experimental: torches, fires and lamps near you lit with ray-traced soft shadows, live: every object (and you) casts a shadow from every one of up to 32 lights, and no light leaks through walls. " +
                "The game's own point lights and their shadow maps are replaced for those lights while on. " +
                "Needs the Native Door and a GPU with hardware ray tracing ([Native] RayTracing, on by default).");
            // Bound within 0 to 3, with a default of 1.
            RtPointLightSoftness = config.Bind("Native Ray Tracing", "PointLightSoftness", 1f,
                new ConfigDescription("Ray-traced point lights: how soft their shadows are (the size of each light's glowing core): " +
                    "0 = sharp, 1 = natural, 3 = very soft.", new AcceptableValueRange<float>(0f, 3f)));
            // Bound within 0 to 2, with a default of 1.
            RtPointLightStrength = config.Bind("Native Ray Tracing", "PointLightStrength", 1f,
                new ConfigDescription("Ray-traced point lights: their brightness against the game's own lights (1 = exactly the game's, lit with the game's own light model; 0.5 = half, 2 = twice). Their bounce and reflections follow.",
                    new AcceptableValueRange<float>(0f, 2f)));
            // Defaults to Half.
            RtLightingResolution = config.Bind("Native Ray Tracing", "LightingResolution", RtResolution.Half,
                "The resolution the ray-traced GI, reflections, point lights and water are traced at, relative to the render size: " +
                "Full = sharpest and slowest, Half = balanced, Quarter = fastest (for 4K and weaker GPUs). " +
                "The results are brought back to full size along edges.");
            // On by default.
            RtVegetationSway = config.Bind("Native Ray Tracing", "VegetationSway", true,
                "Ray tracing: trees and bushes lean with the wind in the traced scene the way the game bends them " +
                "(its own wind formula, per tree), so the shadows and light through the leaves follow the swaying crowns.");
        }

        /// <summary>
        /// Reads the environment variable on every access, and any non-empty value counts as
        /// installed. Init uses it once to decide whether the Native entries get bound at all.
        /// </summary>
        public static bool NativeDoorInstalled => !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("GO_NATIVE_STATUS"));

        /// <summary>
        /// Subscribes one handler to the file-wide SettingChanged event, which BepInEx raises for a
        /// change to any entry of this ConfigFile, including entries other code binds to the same
        /// file.
        /// </summary>
        static void AttachListeners(ConfigFile config)
        {
            config.SettingChanged += (sender, args) =>
            {
                // The counter is checked first, so while a preset write is open no entry is ever
                // tested as a dial, whatever its section.
                if (s_presetWriteDepth == 0 && IsDial(args.ChangedSetting))
                {
                    // Runs before the event below, so OnSettingsChanged subscribers already see
                    // the preset marked Custom.
                    GraphicPresets.MarkCustom();
                }
                // Raised for every change, including those inside a preset write and non-dial
                // entries such as the HUD or overlay keys. A preset that changes twenty entries
                // raises it twenty times.
                TriggerSettingsChanged();
            };
        }
        /// <summary>
        /// Opens a bracket; each call must be paired with EndPresetWrite, or every later dial edit
        /// will go unmarked.
        /// </summary>
        public static void BeginPresetWrite() => s_presetWriteDepth++;
        /// <summary>
        /// Closes one bracket opened by BeginPresetWrite.
        /// </summary>
        public static void EndPresetWrite()
        {
            // Clamped at zero, so an unmatched End leaves the counter at 0 instead of making it
            // negative. Without the clamp, one stray End would need an extra Begin before dial
            // edits counted again.
            if (s_presetWriteDepth > 0) s_presetWriteDepth--;
        }

        /// Which config entries count as a dial: changing one outside a preset write marks the preset as Custom.
        static bool IsDial(ConfigEntryBase entry)
        {
            // Read before the reference checks, although those checks do not use it.
            string section = entry.Definition.Section;
            // The casts to object force a plain reference comparison between the changed entry and
            // the field.
            if ((object)entry == (object)CameraControl) return false;
            // These four entries sit in the dial section "6 - Resolution & AA", so they must be
            // excluded by reference; the section test below would accept them.
            if ((object)entry == (object)TextureSaver || (object)entry == (object)TextureSaverMinSize
                || (object)entry == (object)TextureSaverQuality || (object)entry == (object)TexturePackFit) return false;
            // Anything outside the listed sections counts as a dial. For example ShadowDistance
            // ("3 - Shadows & Lighting") returns true, while FpsHudTextScale ("1 - Performance
            // HUD") and CurrentPreset ("0 - Master") return false.
            return section != "0 - Master"
                && section != "1 - Performance HUD"
                && section != "9 - Overlay"
                && section != "Native"
                && section != "Native Scaler"
                && section != "Display"
                && section != "Native Ray Tracing";
        }
        /// <summary>
        /// Public so that code that changes values without a config event can still notify
        /// subscribers.
        /// </summary>
        public static void TriggerSettingsChanged()
        {
            // The null-conditional call makes this a no-op when nobody has subscribed.
            OnSettingsChanged?.Invoke();
        }

        /// <summary>
        /// Forwards to GraphicPresets.MarkCustom, the same call the change handler makes for a dial
        /// edit, with no counter check.
        /// </summary>
        public static void MarkCustom()
        {
            GraphicPresets.MarkCustom();
        }
    }
}
