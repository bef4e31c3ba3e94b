/*
 * Declares the mod's graphics settings as BepInEx config entries and binds them in one pass, each
 * with a default, an accepted range or list, and help text. It then turns later edits into a
 * single change notification. Init binds the shared sections in a fixed order. Only when the
 * Native Door environment variable is set does it also bind the Native and Native Scaler sections,
 * plus Native Ray Tracing when NativeOptions allows it. Entries of skipped sections stay null.
 * Both paths run ConfigMigrator on the bound file and only then subscribe to SettingChanged. The
 * handler uses IsDial and two nesting counters to decide whether a change marks the active preset
 * Custom and whether OnSettingsChanged fires.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;
using GraphicsOverdrive.Config;

namespace GraphicsOverdrive
{
    /// <summary>
    /// Static holder shared by the whole process. The entries are assigned by Init and are null
    /// before it runs. The Native, Native Scaler and Native Ray Tracing entries stay null even
    /// after Init whenever their sections were skipped. Code that reads them must first check
    /// NativeDoorInstalled, NativeOptions.OfferRtShadows, or the entry itself for null.
    /// </summary>
    public static class GraphicsConfig
    {
        // ===== 0 - Master =====
        public static ConfigEntry<bool> MasterEnable;
        /// <summary>
        /// Stored as free text rather than an enum, so the name of a preset the player saved fits
        /// as well as a built-in key. The default Init writes is the lower-case key "vanilla" or
        /// "balanced".
        /// </summary>
        public static ConfigEntry<string> CurrentPreset;

        // ---- Settings per display resolution ----
        public static ConfigEntry<bool> AutoApplyResolutionPresets;
        /// <summary>
        /// Bound with an empty default. The help text's example shows the expected shape: width x
        /// height, a colon and a preset key, with pairs separated by semicolons, as in
        /// 1920x1080:ultra;2560x1440:balanced.
        /// </summary>
        public static ConfigEntry<string> ResolutionPresetsMap;

        // ---- Master modes ----
        public static ConfigEntry<bool> ExclusiveControl;
        /// <summary>
        /// Bound before ConfigMigrator.Run is called at the end of Init, so its saved value is
        /// already loaded when the migrator runs on the same file.
        /// </summary>
        public static ConfigEntry<bool> FollowUpdatedDefaults;
        /// <summary>
        /// Lives in section "0 - Master", which IsDial excludes. Switching between Basic and Expert
        /// therefore never marks the preset Custom, though it still raises OnSettingsChanged unless
        /// the write is quiet.
        /// </summary>
        public static ConfigEntry<MenuModeChoice> MenuMode;

        // ===== 1 - Performance HUD =====
        public static ConfigEntry<bool> EnableFpsHud;
        /// <summary>
        /// Everything in section "1 - Performance HUD" is excluded by IsDial. HUD keys, corners and
        /// toggles never turn the active preset into Custom.
        /// </summary>
        public static ConfigEntry<KeyCode> FpsHudToggleKey;
        public static ConfigEntry<HudCorner> FpsHudPosition;
        public static ConfigEntry<bool> FpsHudShowFrameTime;
        public static ConfigEntry<bool> FpsHudShowLows;
        public static ConfigEntry<bool> FpsHudShowMemory;
        public static ConfigEntry<bool> FpsHudShowVram;
        /// <summary>
        /// Init attaches an AcceptableValueRange of 0.7 to 2.0. BepInEx clamps a value read from
        /// the file or assigned in code into that range, so 3.0 typed into the file reads back as
        /// 2.0.
        /// </summary>
        public static ConfigEntry<float> FpsHudTextScale;
        /// <summary>
        /// Range 0 to 1 is an opacity: 0 draws no background behind the HUD text, and 1 draws it
        /// fully opaque. The default is 0.65.
        /// </summary>
        public static ConfigEntry<float> FpsHudBackgroundAlpha;

        // ===== 2 - Ray Tracing & AO =====
        public static ConfigEntry<bool> EnableScreenSpaceReflections;
        /// <summary>
        /// Typed with the Post-Processing Stack v1 SSRResolution enum itself, so the only values
        /// that can be bound are that model's own members.
        /// </summary>
        public static ConfigEntry<UnityEngine.PostProcessing.ScreenSpaceReflectionModel.SSRResolution> SSRQuality;
        /// <summary>
        /// Range 16 to 1024 raymarch steps per pixel. The default of 128 sits near the low end;
        /// raising it lengthens reflections at a GPU cost that grows with the count.
        /// </summary>
        public static ConfigEntry<int> SSRIterationCount;
        /// <summary>
        /// A log2 value. The default 3 stands for a coarse step of 2^3 = 8, and the accepted range
        /// 1 to 8 covers steps from 2 up to 256.
        /// </summary>
        public static ConfigEntry<int> SSRStepSize;
        public static ConfigEntry<float> SSRMaxDistance;
        public static ConfigEntry<float> SSRReflectionMultiplier;
        public static ConfigEntry<float> SSRReflectionBlur;
        public static ConfigEntry<bool> SSRReflectBackfaces;

        /// <summary>
        /// Typed with the Amplify Occlusion SampleCountLevel enum directly, so the saved choice is
        /// always one of that library's levels.
        /// </summary>
        public static ConfigEntry<AmplifyOcclusion.SampleCountLevel> AOSampleCount;
        public static ConfigEntry<bool> AOFullResolution;
        public static ConfigEntry<float> AOIntensity;
        /// <summary>
        /// Radius accepted from 0.2 to 8, default 2.0. Larger radii darken wider contact areas
        /// around geometry.
        /// </summary>
        public static ConfigEntry<float> AORadius;
        public static ConfigEntry<float> AOPowerExponent;

        // ===== 3 - Shadows & Lighting =====
        public static ConfigEntry<float> ShadowDistance;
        /// <summary>
        /// Unity's own ShadowResolution enum. Per the help text, High corresponds to 2048 px and
        /// VeryHigh to 4096 px shadow maps.
        /// </summary>
        public static ConfigEntry<ShadowResolution> ShadowMapResolution;
        /// <summary>
        /// Bound with an AcceptableValueList of 2 and 4 instead of a range. BepInEx replaces a
        /// value not in the list, such as 3, with the list's first entry, 2.
        /// </summary>
        public static ConfigEntry<int> ShadowCascades;
        /// <summary>
        /// Accepted from 0.1 to 10, default 3.0. The help text ties low values to shadow acne and
        /// high values to shadows detaching from their casters.
        /// </summary>
        public static ConfigEntry<float> ShadowNearPlaneOffset;
        public static ConfigEntry<ShadowProjection> ShadowProjectionMode;
        /// <summary>
        /// Range 4 to 32, default 12. Per the help text this covers forward-rendered lights only
        /// (transparents, particles, items not drawn deferred).
        /// </summary>
        public static ConfigEntry<int> PixelLightCount;
        public static ConfigEntry<float> PointLightDistance;
        public static ConfigEntry<float> PointLightShadowDistance;
        /// <summary>
        /// Range starts at -1 because -1 is the unlimited value, not a count. The default of 40 and
        /// any value from 0 up to 500 are literal caps.
        /// </summary>
        public static ConfigEntry<int> PointLightLimit;
        /// <summary>
        /// Same -1 convention as PointLightLimit, with an upper bound of 32. The default 6 allows
        /// twice the three shadowed lights the help text gives for the unmodified game.
        /// </summary>
        public static ConfigEntry<int> PointLightShadowLimit;
        public static ConfigEntry<bool> RealtimeReflectionProbes;

        // ===== 4 - LOD & Streaming =====
        public static ConfigEntry<float> LodBias;
        /// <summary>
        /// Range 0 to 3, where 0 allows full-detail meshes and each higher value restricts detail
        /// further.
        /// </summary>
        public static ConfigEntry<int> MaximumLodLevel;
        public static ConfigEntry<bool> EnableLodCrossFade;
        /// <summary>
        /// Range 1024 to 16384. The default of 4096 equals the figure the help text gives for the
        /// unmodified game.
        /// </summary>
        public static ConfigEntry<int> ParticleRaycastBudget;
        public static ConfigEntry<AnisotropicFiltering> AnisotropicMode;

        /// <summary>
        /// Range 1 to 3. According to its help text, a setting of 1 is only honoured while nothing
        /// paces frames; with a frame limit, Vsync or frame generation the mod uses 2 instead.
        /// </summary>
        public static ConfigEntry<int> MaxQueuedFrames;
        /// <summary>
        /// Measured in megabytes, range 4 to 256. The default of 32 is eight times the 4 MB the
        /// help text gives for the game.
        /// </summary>
        public static ConfigEntry<int> AsyncUploadBufferSizeMB;
        public static ConfigEntry<int> AsyncUploadTimeSliceMS;
        /// <summary>
        /// The mod's own LoadingPriority enum, whose first member Default is also the bound
        /// default. Per the help text, Default leaves the game's own setting untouched.
        /// </summary>
        public static ConfigEntry<LoadingPriority> BackgroundLoadingPriority;

        // ===== 5 - Foliage & Clutter =====
        public static ConfigEntry<float> ClutterDistance;
        /// <summary>
        /// Multiplier range 0.2 to 3.0. The default of 1.5 matches the help text's figure for the
        /// unmodified game, so only a changed value alters density.
        /// </summary>
        public static ConfigEntry<float> ClutterDensityScale;

        // ===== 6 - Resolution =====
        public static ConfigEntry<int> CustomRenderScalePercent;
        /// <summary>
        /// IsDial returns false for this entry although its section counts as a dial section.
        /// Switching between Game and FSR1 never marks the preset Custom.
        /// </summary>
        public static ConfigEntry<GameScalerFilter> UpscaleFilter;
        /// <summary>
        /// Also excluded by IsDial. Range 0 to 1, where 0 turns the sharpening pass off entirely
        /// per its help text.
        /// </summary>
        public static ConfigEntry<float> Fsr1Sharpness;

        // ===== 6 - Anti-Aliasing =====
        public static ConfigEntry<AntiAliasingMode> AAMode;
        /// <summary>
        /// Bound in section "6 - Resolution &amp; AA", so unlike the texture entries that follow,
        /// toggling it marks the active preset Custom outside a preset write.
        /// </summary>
        public static ConfigEntry<bool> SoftParticles;
        public static ConfigEntry<bool> ForceMaxTextureResolution;
        /// <summary>
        /// This entry and the three after it are the texture dials that IsDial lists by name, so
        /// none of them ever marks the preset Custom.
        /// </summary>
        public static ConfigEntry<TextureSaverChoice> TextureSaver;
        public static ConfigEntry<int> TextureSaverMinSize;
        public static ConfigEntry<TextureSaverQualityChoice> TextureSaverQuality;
        /// <summary>
        /// Its default is Max1024, not the enum's first member Off. A fresh file therefore starts
        /// with the 1024 px cap; Off has to be chosen explicitly.
        /// </summary>
        public static ConfigEntry<TexturePackFitChoice> TexturePackFit;

        /// <summary>
        /// Gate for the FXAA preset and the four TAA values below. Per its help text, with this off
        /// the game's own anti-aliasing profile values are used and these tuning entries are not.
        /// </summary>
        public static ConfigEntry<bool> OverrideAaTuning;
        public static ConfigEntry<UnityEngine.PostProcessing.AntialiasingModel.FxaaPreset> FxaaQuality;
        public static ConfigEntry<float> TaaSharpen;
        /// <summary>
        /// Blend weights are capped at 0.99 rather than 1, so some of the current frame always
        /// enters the result. The default 0.95 is the game's own value per the help text.
        /// </summary>
        public static ConfigEntry<float> TaaStationaryBlending;
        public static ConfigEntry<float> TaaMotionBlending;
        /// <summary>
        /// Jitter diameter in texels, 0.1 to 1.0. The default 1.0 is the upper bound, so this value
        /// can only be lowered from the game's figure.
        /// </summary>
        public static ConfigEntry<float> TaaJitterSpread;

        // ===== 7 - Post-FX & Camera =====
        public static ConfigEntry<bool> OverrideBloom;
        /// <summary>
        /// The four bloom values below apply only under OverrideBloom, which defaults to false, so
        /// a new install keeps the game's bloom.
        /// </summary>
        public static ConfigEntry<float> BloomIntensity;
        public static ConfigEntry<float> BloomThreshold;
        public static ConfigEntry<float> BloomSoftKnee;
        public static ConfigEntry<float> BloomRadius;

        /// <summary>
        /// Gate for the tonemapper and colour values below. It defaults to false, leaving the
        /// game's grading in place until switched on.
        /// </summary>
        public static ConfigEntry<bool> OverrideColorGrading;
        public static ConfigEntry<UnityEngine.PostProcessing.ColorGradingModel.Tonemapper> TonemapperMode;
        public static ConfigEntry<float> PostExposureEV;
        public static ConfigEntry<float> ColorContrast;
        public static ConfigEntry<float> ColorSaturation;
        /// <summary>
        /// Signed offset from -50 (cool) to +50 (warm). The default of -8 repeats the figure the
        /// help text gives for the unmodified game.
        /// </summary>
        public static ConfigEntry<float> ColorTemperature;
        public static ConfigEntry<float> SunShaftsIntensity;
        public static ConfigEntry<float> SunShaftsBlurRadius;


        /// <summary>
        /// Part of section "7 - Post-FX &amp; Camera" but named in IsDial's camera exclusion
        /// together with CameraMaxDistance, CameraShakeScale and CameraControl. None of the four
        /// marks the preset Custom.
        /// </summary>
        public static ConfigEntry<float> CameraFieldOfView;
        public static ConfigEntry<float> CameraMaxDistance;
        public static ConfigEntry<float> CameraShakeScale;
        /// <summary>
        /// Per its help text, Off keeps the camera untouched and makes presets leave the three
        /// camera dials alone. On applies them whatever other mods set, and Auto applies them but
        /// yields to values another mod has written.
        /// </summary>
        public static ConfigEntry<CameraControlMode> CameraControl;

        public static ConfigEntry<bool> OverrideChromaticAberration;
        /// <summary>
        /// Honoured only with OverrideChromaticAberration on, per its help text. Range 0 to 1,
        /// default 0.15.
        /// </summary>
        public static ConfigEntry<float> ChromaticAberrationIntensity;

        public static ConfigEntry<bool> OverrideMotionBlur;
        public static ConfigEntry<float> MotionBlurShutterAngle;
        /// <summary>
        /// Integer sample count from 4 to 32, used under OverrideMotionBlur. The default 10 trades
        /// smoothness against cost.
        /// </summary>
        public static ConfigEntry<int> MotionBlurSampleCount;
        public static ConfigEntry<float> MotionBlurFrameBlending;

        // ===== 8 - Water, Smoke & Spirits =====
        public static ConfigEntry<float> SmokePuffSize;
        /// <summary>
        /// A multiplier from 0 to 3, where 1.0 leaves the glow unchanged. Per the help text, items
        /// with no glow in the unmodified game stay unchanged at any value.
        /// </summary>
        public static ConfigEntry<float> SpiritVfxIntensity;

        // ===== 9 - Overlay =====
        public static ConfigEntry<KeyCode> LiveOverlayToggleKey;
        /// <summary>
        /// Declared in the overlay group but bound in section "0 - Master", so IsDial excludes it
        /// and switching logging never marks the preset Custom.
        /// </summary>
        public static ConfigEntry<bool> VerboseLogging;

        // ===== 8 - World rendering (water, terrain, atmosphere) =====
        public static ConfigEntry<float> WaterTessellation;
        /// <summary>
        /// Bound in section "8 - Water, Terrain &amp; Atmosphere", which differs from the "8 -
        /// Water, Smoke &amp; Spirits" string. IsDial treats both as dial sections because neither
        /// is in its exclusion list.
        /// </summary>
        public static ConfigEntry<float> WaterRippleStrength;
        public static ConfigEntry<float> WaterRefractionStrength;
        public static ConfigEntry<float> TerrainTessellation;
        /// <summary>
        /// Multiplier from 0 to 3. Zero is allowed and, per the help text, lowers fog density to
        /// nothing.
        /// </summary>
        public static ConfigEntry<float> FogDensityScale;


        // ===== Native Door =====
        public static ConfigEntry<bool> NativeEnabled;
        /// <summary>
        /// A comma-separated list of Vulkan extension names held as one string. The help text says
        /// the layer takes it up at the next game start and adds only what the GPU offers.
        /// </summary>
        public static ConfigEntry<string> NativeDeviceExtensions;
        public static ConfigEntry<string> NativeFeatures;
        public static ConfigEntry<bool> NativeInject;
        /// <summary>
        /// Kept as a string holding a level from 0 to 2, not an int, and bound without a range. A
        /// value outside that span is not clamped here.
        /// </summary>
        public static ConfigEntry<string> NativeLayerLogLevel;
        /// <summary>
        /// Null when the Native Door is not installed, like the other entries bound in the Native
        /// block. Only the Display entries around it are always bound.
        /// </summary>
        public static ConfigEntry<FrameGenChoice> NativeFrameGeneration;
        public static ConfigEntry<bool> FrameGenHudless;
        public static ConfigEntry<bool> NativeFrameGenPreload;
        public static ConfigEntry<bool> NativeRayTracing;
        /// <summary>
        /// Bound only by BindRtShadows, which runs only when NativeOptions.OfferRtShadows is true
        /// on a Native Door start. This entry and the others down to RtVegetationSway stay null
        /// otherwise.
        /// </summary>
        public static ConfigEntry<RtShadowMode> RtSunShadows;
        public static ConfigEntry<int> RtRangeMeters;
        public static ConfigEntry<bool> RtFarShadows;
        public static ConfigEntry<RtGiMode> RtGlobalIllumination;
        public static ConfigEntry<float> RtGiStrength;
        public static ConfigEntry<float> RtGiSparkleLimit;
        public static ConfigEntry<float> RtTrailClip;
        public static ConfigEntry<bool> RtReflections;
        public static ConfigEntry<bool> RtWaterReflections;
        public static ConfigEntry<bool> RtPointLights;
        public static ConfigEntry<float> RtPointLightSoftness;
        public static ConfigEntry<float> RtPointLightStrength;
        public static ConfigEntry<RtResolution> RtLightingResolution;
        public static ConfigEntry<bool> RtVegetationSway;
        /// <summary>
        /// Bound in the always-present "Display" section rather than the Native block, so it exists
        /// even without the Native Door. IsDial excludes "Display", so these four entries never
        /// mark the preset Custom.
        /// </summary>
        public static ConfigEntry<int> FrameGenLimit;
        public static ConfigEntry<FrameGenPacingMode> FrameGenPacing;
        public static ConfigEntry<bool> HalfRefreshRate;
        /// <summary>
        /// Runs only at game start, per its help text: a saved fullscreen mode the monitor lacks is
        /// replaced by the monitor's largest mode, and windowed mode is left alone.
        /// </summary>
        public static ConfigEntry<bool> FixUnsupportedResolution;
        // ===== Scaler =====
        public static ConfigEntry<ScalerChoice> Scaler;
        /// <summary>
        /// Enum order is NativeAA, Quality, Balanced, Performance, UltraPerformance, then
        /// UltraQuality last, so its integer values do not follow scale order. The help text marks
        /// UltraQuality as FSR 3 only.
        /// </summary>
        public static ConfigEntry<UpscalerQualityMode> UpscalerQuality;
        public static ConfigEntry<int> UpscalerOutputScalePercent;
        public static ConfigEntry<float> UpscalerSharpness;
        public static ConfigEntry<DlssPresetChoice> DlssPreset;
        public static ConfigEntry<MipBiasChoice> UpscalerMipBias;
        public static ConfigEntry<float> UpscalerMipBiasManual;

        /// <summary>
        /// Raised only through TriggerSettingsChanged. Handlers run synchronously on the thread
        /// that raised the SettingChanged event, and a static event keeps its subscribers for the
        /// life of the process.
        /// </summary>
        public static event Action OnSettingsChanged;

        // While > 0, dial writes come from a preset application and never
        // mark the active preset Custom.
        private static int s_presetWriteDepth = 0;
        // While > 0, SettingChanged events are only counted: they neither
        // mark Custom nor trigger a rebuild.
        private static int s_quietDepth = 0;
        // Counters of all received SettingChanged events and of those
        // ignored while quiet.
        internal static int SettingsEvents = 0;
        /// <summary>
        /// SettingsEvents counts every event the handler receives, QuietEvents only those dropped
        /// while quiet. For example, 10 received with 4 quiet means 6 reached the dial check and
        /// TriggerSettingsChanged.
        /// </summary>
        internal static int QuietEvents = 0;

        /// <summary>
        /// Short form for callers without migration data. It forwards null snapshot and ledger and
        /// treats the start as not a fresh install.
        /// </summary>
        public static void Init(ConfigFile config)
        {
            // The three extra arguments are only handed on to ConfigMigrator.Run; nothing else in
            // Init reads them.
            Init(config, null, null, false);
        }

        /// <summary>
        /// Binds the always-present sections first, then the Native sections only when
        /// NativeDoorInstalled. Each path ends with the same migrate-then-listen pair, so the
        /// migrator sees every entry bound on that path.
        /// </summary>
        public static void Init(ConfigFile config, CfgSnapshot snapshot, CfgSnapshot ledger, bool freshInstall)
        {
            // ===== 0 - Master =====
            MasterEnable = config.Bind("0 - Master",
                "MasterEnable", true,
                "Enable GraphicsOverdrive mod features and overrides.");
            // SystemInfo.graphicsMemorySize is in megabytes. A reported 0 counts as not low, so
            // 2048 gives true, while 8192 and 0 both give false.
            bool lowVramMachine = SystemInfo.graphicsMemorySize > 0 &&
                                  SystemInfo.graphicsMemorySize < 4096;
            // BepInEx uses this default only when the file has no saved value for the key. The
            // VRAM test therefore chooses the starting preset of a new file and never changes an
            // existing choice.
            CurrentPreset = config.Bind("0 - Master",
                "CurrentPreset", lowVramMachine ? "vanilla" : "balanced",
                "Active graphics preset (Vanilla, Balanced, High, Ultra, SSRT, Custom, or the name of a preset you saved). A new install starts on Balanced, or on Vanilla when the GPU reports under 4 GB of VRAM.");
            // Defaults to true, so a change of display resolution may switch presets through
            // ResolutionPresetsMap without the player opting in.
            AutoApplyResolutionPresets = config.Bind("0 - Master",
                "AutoApplyResolutionPresets", true,
                "When the display resolution changes (for example a laptop " +
                "screen and an external monitor), switch to the profile you " +
                "last chose on that resolution.");
            ResolutionPresetsMap = config.Bind("0 - Master",
                "ResolutionPresetsMap", "",
                "Saved preset per display resolution (e.g. '1920x1080:ultra;2560x1440:balanced').");
            MenuMode = config.Bind("0 - Master",
                "MenuMode",
                MenuModeChoice.Basic,
                "What the graphics settings page and the F11 window show. " +
                "Basic (default): the presets, the scaler, frame generation, " +
                "one ray tracing level and the display basics. Expert: every " +
                "dial. Switching the mode changes no graphics value.");
            // Master switch described by its help text: corrections put other mods' values back
            // right before each frame for settings that have a dial here. Settings without a dial
            // stay with those mods.
            ExclusiveControl = config.Bind("0 - Master",
                "ExclusiveControl", true,
                "Overdrive's values are the ones drawn. Right before each frame, anything another graphics mod (or a late game setter) changed among the settings Overdrive has a dial for is put back, and doubled effects are reduced to one: one ambient occlusion (the game's), one anti-aliasing (FXAA / TAA, or FSR 3 / DLSS alone), one reflection pass, the game's own post-processing profile. Each correction is logged once. Settings Overdrive has no dial for stay with the other mods. Off: whichever mod writes last wins, as without this switch.");
            // Per its help text, only settings the player never changed take new defaults, and
            // changed settings always stay. Turning it off means updates never move a value.
            FollowUpdatedDefaults = config.Bind("0 - Master",
                "FollowUpdatedDefaults", true,
                "After an update, settings you never changed take the new " +
                "version's defaults, and the dials of a built-in preset you " +
                "never changed take its retuned values. Settings you changed " +
                "always stay. Both menus then list what moved, with Undo. " +
                "Off: an update never changes a value.");

            // ===== 1 - Performance HUD =====
            EnableFpsHud = config.Bind("1 - Performance HUD",
                "EnableFpsHud", true,
                "Show on-screen FPS and performance metrics.");
            // Default F10. Section "1 - Performance HUD" is not a dial section, so rebinding the
            // key never affects the preset.
            FpsHudToggleKey = config.Bind("1 - Performance HUD",
                "FpsHudToggleKey", KeyCode.F10,
                "Keyboard hotkey to toggle the on-screen performance HUD.");
            FpsHudPosition = config.Bind("1 - Performance HUD",
                "FpsHudPosition", HudCorner.TopRight,
                "Screen corner anchor for the HUD.");
            FpsHudShowFrameTime = config.Bind("1 - Performance HUD",
                "FpsHudShowFrameTime", true,
                "Display frametime in milliseconds (e.g. 16.6ms).");
            FpsHudShowLows = config.Bind("1 - Performance HUD",
                "FpsHudShowLows", true,
                "Display 1% low and 0.1% low FPS for micro-stutter tracking.");
            FpsHudShowMemory = config.Bind("1 - Performance HUD",
                "FpsHudShowMemory", true,
                "Display the memory Unity has allocated (native and managed) and the current render scale.");
            FpsHudShowVram = config.Bind("1 - Performance HUD",
                "FpsHudShowVram", true,
                "Display an estimate of VRAM use against the GPU's memory (and the driver-reported figure when this game build exposes it).");
            // The range goes into a ConfigDescription, the form BepInEx needs to attach acceptable
            // values. Entries bound with a plain string carry no range.
            FpsHudTextScale = config.Bind("1 - Performance HUD",
                "FpsHudTextScale", 1.0f,
                new ConfigDescription("Scale of the HUD text.", new AcceptableValueRange<float>(0.7f, 2.0f)));
            FpsHudBackgroundAlpha = config.Bind("1 - Performance HUD",
                "FpsHudBackgroundAlpha", 0.65f,
                new ConfigDescription("Dark background opacity.", new AcceptableValueRange<float>(0f, 1f)));

            // ===== 2 - Ray Tracing & AO =====
            EnableScreenSpaceReflections = config.Bind("2 - Ray Tracing & AO",
                "EnableScreenSpaceReflections", false,
                "Turn on Post-Processing Stack v1 screen-space reflections (raymarched in screen space, not hardware ray tracing) for wet stone, metal and other glossy opaque surfaces. The game leaves this off. It cannot reflect anything off-screen, and it does not add reflections to the transparent water surface.");
            SSRQuality = config.Bind("2 - Ray Tracing & AO",
                "SSRQuality", UnityEngine.PostProcessing.ScreenSpaceReflectionModel.SSRResolution.High,
                "SSR reflection buffer resolution (High = Native, Low = Half).");
            // Range 16 to 1024. A file value of 2000 reads back as 1024 through BepInEx's
            // clamping.
            SSRIterationCount = config.Bind("2 - Ray Tracing & AO",
                "SSRIterationCount", 128,
                new ConfigDescription("Max raymarch steps per pixel (16 - 1024). Higher gives longer, sharper reflections at a higher GPU cost.", new AcceptableValueRange<int>(16, 1024)));
            SSRStepSize = config.Bind("2 - Ray Tracing & AO",
                "SSRStepSize", 3,
                new ConfigDescription("Log2 of raymarch coarse step size. Lower is more precise for silhouettes.", new AcceptableValueRange<int>(1, 8)));
            SSRMaxDistance = config.Bind("2 - Ray Tracing & AO",
                "SSRMaxDistance", 120.0f,
                new ConfigDescription("Max reflection tracing distance in world units.", new AcceptableValueRange<float>(10f, 300f)));
            SSRReflectionMultiplier = config.Bind("2 - Ray Tracing & AO",
                "SSRReflectionMultiplier", 1.0f,
                new ConfigDescription("Nonphysical multiplier for SSR brightness.", new AcceptableValueRange<float>(0f, 2f)));
            SSRReflectionBlur = config.Bind("2 - Ray Tracing & AO",
                "SSRReflectionBlur", 1.0f,
                new ConfigDescription("Reflection blurriness.", new AcceptableValueRange<float>(0.1f, 4f)));
            SSRReflectBackfaces = config.Bind("2 - Ray Tracing & AO",
                "SSRReflectBackfaces", true,
                "Trace rays through backfaces (slight GPU cost, better vertical reflections).");

            AOSampleCount = config.Bind("2 - Ray Tracing & AO",
                "AOSampleCount", AmplifyOcclusion.SampleCountLevel.Medium,
                "Amplify Occlusion ray sample count (Low, Medium, High, VeryHigh).");
            // Defaults to true, so a new install renders ambient occlusion at full resolution
            // where the game downsamples.
            AOFullResolution = config.Bind("2 - Ray Tracing & AO",
                "AOFullResolution", true,
                "Disable AO downsampling to render ambient occlusion at 1:1 pixel resolution (less haloing and blur, more GPU cost; the game downsamples).");
            AOIntensity = config.Bind("2 - Ray Tracing & AO",
                "AOIntensity", 1.0f,
                new ConfigDescription("Amplify Occlusion shadow darkness.", new AcceptableValueRange<float>(0f, 3f)));
            AORadius = config.Bind("2 - Ray Tracing & AO",
                "AORadius", 2.0f,
                new ConfigDescription("Ambient occlusion contact radius.", new AcceptableValueRange<float>(0.2f, 8f)));
            AOPowerExponent = config.Bind("2 - Ray Tracing & AO",
                "AOPowerExponent", 1.8f,
                new ConfigDescription("Occlusion contrast curve exponent.", new AcceptableValueRange<float>(0.5f, 4f)));

            // ===== 3 - Shadows & Lighting =====
            ShadowDistance = config.Bind("3 - Shadows & Lighting",
                "ShadowDistance", 220.0f,
                new ConfigDescription("Max shadow draw distance in meters (Vanilla High is only 150m!).", new AcceptableValueRange<float>(50.0f, 800.0f)));
            ShadowMapResolution = config.Bind("3 - Shadows & Lighting",
                "ShadowMapResolution", ShadowResolution.High,
                "Directional shadow map resolution (VeryHigh = 4096px, High = 2048px).");
            // The list holds exactly 2 and 4, the cascade counts the help text says Unity
            // supports.
            ShadowCascades = config.Bind("3 - Shadows & Lighting",
                "ShadowCascades", 4,
                new ConfigDescription("Number of directional shadow cascades (Unity only supports 2 or 4).", new AcceptableValueList<int>(2, 4)));
            ShadowNearPlaneOffset = config.Bind("3 - Shadows & Lighting",
                "ShadowNearPlaneOffset", 3.0f,
                new ConfigDescription("Shadow near plane offset (the game uses 3). Lower values can cause shadow acne, higher values detach shadows from their casters.", new AcceptableValueRange<float>(0.1f, 10f)));
            ShadowProjectionMode = config.Bind("3 - Shadows & Lighting",
                "ShadowProjectionMode", ShadowProjection.CloseFit,
                "Directional shadow projection. CloseFit gives the sharpest shadows, StableFit removes edge shimmer when the camera rotates.");

            PixelLightCount = config.Bind("3 - Shadows & Lighting",
                "PixelLightCount", 12,
                new ConfigDescription("Max forward pixel lights (Vanilla is 8). Affects transparents, particles, and un-deferred items.", new AcceptableValueRange<int>(4, 32)));
            PointLightDistance = config.Bind("3 - Shadows & Lighting",
                "PointLightDistance", 60.0f,
                new ConfigDescription("Distance at which torches, sconces, and braziers illuminate (Vanilla is 40m).", new AcceptableValueRange<float>(20.0f, 200.0f)));
            PointLightShadowDistance = config.Bind("3 - Shadows & Lighting",
                "PointLightShadowDistance", 35.0f,
                new ConfigDescription("Distance at which point lights cast real-time soft shadows (Vanilla is 20m).", new AcceptableValueRange<float>(10.0f, 150.0f)));
            // Default 40, the game's own High limit per the help text. Entering -1 removes the
            // cap.
            PointLightLimit = config.Bind("3 - Shadows & Lighting",
                "PointLightLimit", 40,
                new ConfigDescription("Maximum number of point lights switched on at once (-1 = unlimited, the game's own High limit is 40). Dense bases with hundreds of torches get expensive when unlimited.", new AcceptableValueRange<int>(-1, 500)));
            PointLightShadowLimit = config.Bind("3 - Shadows & Lighting",
                "PointLightShadowLimit", 6,
                new ConfigDescription("Simultaneous shadow-casting point lights limit (-1 = unlimited, Vanilla is 3).", new AcceptableValueRange<int>(-1, 32)));
            RealtimeReflectionProbes = config.Bind("3 - Shadows & Lighting",
                "RealtimeReflectionProbes", true,
                "Enable realtime reflection probe updates for glossy armor and wet surfaces.");

            // ===== 4 - LOD & Streaming =====
            LodBias = config.Bind("4 - LOD & Streaming",
                "LodBias", 2.5f,
                new ConfigDescription("LOD Bias multiplier (Vanilla is 2.0). Higher reduces tree/rock/structure pop-in.", new AcceptableValueRange<float>(0.5f, 10.0f)));
            // Zero is the default and the lowest value, allowing full-detail meshes. Each step up
            // restricts detail.
            MaximumLodLevel = config.Bind("4 - LOD & Streaming",
                "MaximumLodLevel", 0,
                new ConfigDescription("Max LOD level restriction (0 = always full detail meshes allowed, 1+ = restrict detail).", new AcceptableValueRange<int>(0, 3)));
            EnableLodCrossFade = config.Bind("4 - LOD & Streaming",
                "EnableLodCrossFade", true,
                "Enable smooth dither crossfading between LOD mesh tiers.");
            ParticleRaycastBudget = config.Bind("4 - LOD & Streaming",
                "ParticleRaycastBudget", 4096,
                new ConfigDescription("Raycast budget for colliding sparks and particles (Vanilla is 4096).", new AcceptableValueRange<int>(1024, 16384)));
            AnisotropicMode = config.Bind("4 - LOD & Streaming",
                "AnisotropicMode", AnisotropicFiltering.ForceEnable,
                "Texture anisotropic filtering (the game uses ForceEnable, which keeps ground and bark textures crisp at steep viewing angles).");

            // Default 2 matches the game. Because 1 is replaced by 2 whenever frames are paced, a
            // stored 1 only takes effect in unpaced play.
            MaxQueuedFrames = config.Bind("4 - LOD & Streaming",
                "MaxQueuedFrames", 2,
                new ConfigDescription("How many frames the CPU may queue ahead of the GPU (1 = lowest input latency, 3 = highest throughput; the game uses 2). 1 is only used while nothing paces the frames: with a frame limit, Vsync or frame generation the mod uses 2, because 1 makes frames uneven there (long and short ones in turn).", new AcceptableValueRange<int>(1, 3)));
            AsyncUploadBufferSizeMB = config.Bind("4 - LOD & Streaming",
                "AsyncUploadBufferSizeMB", 32,
                new ConfigDescription("Async texture/mesh upload buffer in MB (the game uses 4). A larger buffer can reduce stutter while zones stream in, at the cost of memory.", new AcceptableValueRange<int>(4, 256)));
            AsyncUploadTimeSliceMS = config.Bind("4 - LOD & Streaming",
                "AsyncUploadTimeSliceMS", 4,
                new ConfigDescription("Async upload CPU time budget per frame in milliseconds (the game uses 2).", new AcceptableValueRange<int>(1, 32)));
            // Default is the enum member that leaves the game's own priority untouched, so a new
            // install changes nothing here.
            BackgroundLoadingPriority = config.Bind("4 - LOD & Streaming",
                "BackgroundLoadingPriority", LoadingPriority.Default,
                "How much time per frame Unity spends integrating background-loaded assets (zone streaming). Default leaves the game's own setting untouched; Normal/High load faster but can cost frame time.");

            // ===== 5 - Foliage & Clutter =====
            ClutterDistance = config.Bind("5 - Foliage & Clutter",
                "ClutterDistance", 60.0f,
                new ConfigDescription("Grass and ground clutter draw distance in meters (vanilla is 45m).", new AcceptableValueRange<float>(30.0f, 160.0f)));
            ClutterDensityScale = config.Bind("5 - Foliage & Clutter",
                "ClutterDensityScale", 1.5f,
                new ConfigDescription("Grass and vegetation density multiplier (vanilla is 1.5x).", new AcceptableValueRange<float>(0.2f, 3.0f)));

            // ===== 6 - Resolution =====
            CustomRenderScalePercent = config.Bind("6 - Resolution & AA",
                "CustomRenderScalePercent", 100,
                new ConfigDescription("3D render scale in percent (20 to 200). With the game's own scaler: below 100 the 3D view is drawn smaller and stretched to the screen (faster, softer), above 100 it is drawn larger and scaled down (supersampling), 100 leaves the game's own 3D resolution setting in charge. With FSR 3: below 100 FSR 3 renders at this share of its output size in place of the size its mode gives; 100 or more = the mode decides. Not used with DLSS.", new AcceptableValueRange<int>(20, 200)));
            // Per its help text, only used below 100 percent render scale with the game's own
            // scaler. The AMD modes map to render scales of 77, 67, 59 and 50.
            UpscaleFilter = config.Bind("6 - Resolution & AA", "UpscaleFilter",
                GameScalerFilter.Game, "How the game's own scaler brings a smaller 3D view (3D render scale below 100) up to the screen. Game = the game's own stretch (soft). FSR1 = AMD FSR 1: edge-adaptive upscaling and sharpening, a much crisper picture at the same render scale, so the render scale can go lower for the same look. It is made of shaders only: it runs on every graphics card and every graphics API (Direct3D 11 included) and needs no Native Door. AMD's modes as render scale: 77 Ultra Quality, 67 Quality, 59 Balanced, 50 Performance. Not used while FSR 3 or DLSS is the scaler, or at a render scale of 100 or more.");
            // Range 0 to 1. At 0 the sharpening pass is skipped, and the default 0.9 sits just
            // below the maximum.
            Fsr1Sharpness = config.Bind("6 - Resolution & AA", "Fsr1Sharpness", 0.9f,
                new ConfigDescription("FSR 1 sharpening (RCAS): 0 = off (one pass less, the fastest), 1 = AMD's maximum; 0.9 is AMD's own default.", new AcceptableValueRange<float>(0f, 1f)));
            // Default TAA. The help text keeps the game's own Anti-aliasing checkbox as the master
            // switch above this choice.
            AAMode = config.Bind("6 - Resolution & AA",
                "AAMode", AntiAliasingMode.TAA,
                "Anti-Aliasing technique (Off, FXAA, or TAA Temporal Anti-Aliasing; the game itself uses TAA). The game's own Anti-aliasing checkbox stays the master switch.");
            SoftParticles = config.Bind("6 - Resolution & AA",
                "SoftParticles", true,
                "Enable soft particle depth fading to prevent harsh clipping against geometry.");
            ForceMaxTextureResolution = config.Bind("6 - Resolution & AA",
                "ForceMaxTextureResolution", true,
                "Pin the global texture mip limit to 0 (full resolution). The game already runs at 0, so this only guards against other mods lowering it.");
            // Default Off, the enum's first member. Auto compresses only past the thresholds its
            // help text gives: packs over a seventh of video memory, or textures over half of it.
            TextureSaver = config.Bind("6 - Resolution & AA",
                "TextureSaver", TextureSaverChoice.Off,
                "Texture packs that load PNG files (VSideLoader, CustomTextures, Seasonality's PNG folders) make uncompressed textures: 4096 x 4096 takes 85 MB each, a quarter of that compressed. The saver compresses them (DXT5, slightly lossy) in the menu and on loading screens, never while you play: Off = never (default), Auto = only when the packs take over a seventh of the video memory or textures pass half of it, Always = every time. Textures from asset bundles and packs that ship compressed textures are left alone.");
            // Smallest texture side, in pixels, that the saver compresses: range 256 to 8192,
            // default 1024. Per the help text, smaller textures save little.
            TextureSaverMinSize = config.Bind("6 - Resolution & AA",
                "TextureSaverMinSize", 1024,
                new ConfigDescription("The smallest texture the saver compresses, longer side in pixels (smaller ones save little).", new AcceptableValueRange<int>(256, 8192)));
            TextureSaverQuality = config.Bind("6 - Resolution & AA",
                "TextureSaverQuality", TextureSaverQualityChoice.High,
                "High = slower and cleaner compression (a loading screen can take a little longer), Fast = quicker, slightly blockier. Only used when the saver runs.");
            // Per its help text this value is read when the pack loads, so a change needs a game
            // restart, and without such a pack it has no effect.
            TexturePackFit = config.Bind("6 - Resolution & AA",
                "TexturePackFit", TexturePackFitChoice.Max1024,
                "Halvard's HD Valheim (its HDValheimTextures loader) puts every texture of the pack into video memory at the main menu: 26.6 GB for its HIGHER tier. On Linux and Proton a pack that does not fit stops the game at the loading screen; Windows keeps the overflow in system memory, which works but is slower. Max1024 (the default) = no texture of the pack larger than 1024 px, on every system: about 4.6 GB of video memory on Vulkan (3.3 GB of texture data), so the pack loads on an 8 GB GPU. Auto = on Linux and Proton the pack's biggest textures are loaded smaller only as far as needed to fit this GPU (8 GB: 1024 px, 16 GB: 2048 px); on Windows, and for a pack that fits, nothing changes. Max4096, Max2048, Max512 = no texture larger than that, on every system. Off = the loader is left alone. Only the size changes: the pack's own smaller versions of each texture are used, nothing is recompressed. Without such a pack this setting does nothing. Read when the pack loads: a change needs a restart of the game.");

            // Default false, so the FXAA and TAA values below stay unused until this is turned on.
            OverrideAaTuning = config.Bind("6 - Resolution & AA",
                "OverrideAaTuning", false,
                "Enable custom FXAA quality / TAA tuning. When off, the game's own anti-aliasing profile values are used.");
            // ExtremeQuality is both the default and, per the help text, the game's own preset.
            // The choice only matters with AAMode = FXAA and this tuning gate on.
            FxaaQuality = config.Bind("6 - Resolution & AA",
                "FxaaQuality", UnityEngine.PostProcessing.AntialiasingModel.FxaaPreset.ExtremeQuality,
                "FXAA quality preset (only used with AAMode = FXAA and OverrideAaTuning; the game's own profile uses ExtremeQuality).");
            TaaSharpen = config.Bind("6 - Resolution & AA",
                "TaaSharpen", 0.30f,
                new ConfigDescription("TAA sharpening amount. Raise it if TAA looks soft (the game uses 0.3).", new AcceptableValueRange<float>(0f, 3f)));
            TaaStationaryBlending = config.Bind("6 - Resolution & AA",
                "TaaStationaryBlending", 0.95f,
                new ConfigDescription("History blend for still pixels. Higher = smoother, lower = crisper (the game uses 0.95).", new AcceptableValueRange<float>(0f, 0.99f)));
            TaaMotionBlending = config.Bind("6 - Resolution & AA",
                "TaaMotionBlending", 0.85f,
                new ConfigDescription("History blend for moving pixels. Lower reduces ghosting trails (the game uses 0.85).", new AcceptableValueRange<float>(0f, 0.99f)));
            TaaJitterSpread = config.Bind("6 - Resolution & AA",
                "TaaJitterSpread", 1.0f,
                new ConfigDescription("TAA jitter diameter in texels. Smaller = crisper but more aliased (the game uses 1.0).", new AcceptableValueRange<float>(0.1f, 1.0f)));

            // ===== 7 - Post-FX & Camera =====
            OverrideBloom = config.Bind("7 - Post-FX & Camera",
                "OverrideBloom", false,
                "Enable custom Bloom tuning.");
            // Range 0 to 2, default 0.3. Applies only under OverrideBloom.
            BloomIntensity = config.Bind("7 - Post-FX & Camera",
                "BloomIntensity", 0.3f,
                new ConfigDescription("Bloom brightness intensity.", new AcceptableValueRange<float>(0f, 2f)));
            BloomThreshold = config.Bind("7 - Post-FX & Camera",
                "BloomThreshold", 0.7f,
                new ConfigDescription("Bloom luminance activation threshold.", new AcceptableValueRange<float>(0.1f, 2f)));
            BloomSoftKnee = config.Bind("7 - Post-FX & Camera",
                "BloomSoftKnee", 0.7f,
                new ConfigDescription("Bloom threshold transition softness.", new AcceptableValueRange<float>(0f, 1f)));
            BloomRadius = config.Bind("7 - Post-FX & Camera",
                "BloomRadius", 5.0f,
                new ConfigDescription("Bloom halo scatter radius.", new AcceptableValueRange<float>(1f, 7f)));

            OverrideColorGrading = config.Bind("7 - Post-FX & Camera",
                "OverrideColorGrading", false,
                "Enable custom Color Grading overrides.");
            TonemapperMode = config.Bind("7 - Post-FX & Camera",
                "TonemapperMode", UnityEngine.PostProcessing.ColorGradingModel.Tonemapper.ACES,
                "Tonemapping algorithm (the game already uses ACES).");
            // Signed exposure in EV stops from -2 to +2. The default +1.0 equals the game's own
            // value, so turning on OverrideColorGrading alone changes no exposure.
            PostExposureEV = config.Bind("7 - Post-FX & Camera",
                "PostExposureEV", 1.0f,
                new ConfigDescription("Post exposure in EV stops (the game uses +1.0).", new AcceptableValueRange<float>(-2f, 2f)));
            ColorContrast = config.Bind("7 - Post-FX & Camera",
                "ColorContrast", 1.2f,
                new ConfigDescription("Color grading contrast multiplier (the game uses 1.2).", new AcceptableValueRange<float>(0.5f, 2f)));
            ColorSaturation = config.Bind("7 - Post-FX & Camera",
                "ColorSaturation", 1.0f,
                new ConfigDescription("Color grading saturation multiplier (the game uses 1.0).", new AcceptableValueRange<float>(0f, 2f)));
            ColorTemperature = config.Bind("7 - Post-FX & Camera",
                "ColorTemperature", -8.0f,
                new ConfigDescription("White balance color temperature offset (-50 = Cool blue, +50 = Warm orange). Vanilla is -8.", new AcceptableValueRange<float>(-50f, 50f)));
            SunShaftsIntensity = config.Bind("7 - Post-FX & Camera",
                "SunShaftsIntensity", 1.1f,
                new ConfigDescription("Sun god-rays shaft intensity.", new AcceptableValueRange<float>(0f, 3f)));
            SunShaftsBlurRadius = config.Bind("7 - Post-FX & Camera",
                "SunShaftsBlurRadius", 3.0f,
                new ConfigDescription("Sun god-rays radial blur radius (the game uses 3.0).", new AcceptableValueRange<float>(0.5f, 6f)));

            // Range 40 to 110 degrees, default 65. Writes to it never mark Custom because IsDial
            // names it explicitly.
            CameraFieldOfView = config.Bind("7 - Post-FX & Camera",
                "CameraFieldOfView", 65.0f,
                new ConfigDescription("Camera Field of View in degrees (Vanilla is locked at 65°).", new AcceptableValueRange<float>(40f, 110f)));
            // Range 3 to 35 m, default 8. Per the help text the boat limit follows at twice this,
            // so 35 allows 70 m on a boat.
            CameraMaxDistance = config.Bind("7 - Post-FX & Camera",
                "CameraMaxDistance", 8.0f,
                new ConfigDescription("Max third-person camera zoom distance (vanilla is 8m; the boat limit is always twice this).", new AcceptableValueRange<float>(3f, 35f)));
            // Multiplier from 0 to 2. At 0 the help text says screen shake is disabled completely.
            CameraShakeScale = config.Bind("7 - Post-FX & Camera",
                "CameraShakeScale", 1.0f,
                new ConfigDescription("Camera screen-shake multiplier (0.0 = disable shake completely).", new AcceptableValueRange<float>(0f, 2f)));
            // Default Auto. The help text says a dial left at the game's own value is never
            // written, and moving a dial applies it once.
            CameraControl = config.Bind("7 - Post-FX & Camera",
                "CameraControl", CameraControlMode.Auto,
                "Who sets the camera's field of view, zoom limits and screen shake. Auto: the three dials above apply (and the presets' field of view and zoom), but a value that another mod has set stays that mod's, so first-person, zoom and camera-tweak mods keep working next to Graphics Overdrive; moving a dial applies it once. A dial left at the game's own value is never written at all. On: the dials always apply, whatever other mods do. Off: Graphics Overdrive never touches the camera, and presets leave these three dials alone.");

            OverrideChromaticAberration = config.Bind("7 - Post-FX & Camera",
                "OverrideChromaticAberration", false,
                "Enable custom chromatic aberration strength (the effect itself is toggled in the game's own Graphics settings).");
            ChromaticAberrationIntensity = config.Bind("7 - Post-FX & Camera",
                "ChromaticAberrationIntensity", 0.15f,
                new ConfigDescription("Chromatic aberration (color fringing) strength. Vanilla is about 0.15.", new AcceptableValueRange<float>(0f, 1f)));

            OverrideMotionBlur = config.Bind("7 - Post-FX & Camera",
                "OverrideMotionBlur", false,
                "Enable custom motion blur tuning (the effect itself is toggled in the game's own Graphics settings).");
            // Shutter angle from 0 to 360 degrees. The default 150 is the game's value, and lower
            // values give subtler blur.
            MotionBlurShutterAngle = config.Bind("7 - Post-FX & Camera",
                "MotionBlurShutterAngle", 150.0f,
                new ConfigDescription("Motion blur shutter angle in degrees. Lower = subtler blur (the game uses 150).", new AcceptableValueRange<float>(0f, 360f)));
            MotionBlurSampleCount = config.Bind("7 - Post-FX & Camera",
                "MotionBlurSampleCount", 10,
                new ConfigDescription("Motion blur sample count. Higher = smoother but slower.", new AcceptableValueRange<int>(4, 32)));
            // Range 0 to 1. The default 0 adds no multi-frame blending.
            MotionBlurFrameBlending = config.Bind("7 - Post-FX & Camera",
                "MotionBlurFrameBlending", 0.0f,
                new ConfigDescription("Multi-frame blending strength for motion blur.", new AcceptableValueRange<float>(0f, 1f)));

            // ===== 8 - Water, Smoke & Spirits =====
            SmokePuffSize = config.Bind("8 - Water, Smoke & Spirits",
                "SmokePuffSize", 4.0f,
                new ConfigDescription("Campfire and chimney smoke ball size in meters (Vanilla is 4.0m).", new AcceptableValueRange<float>(0.5f, 10.0f)));
            SpiritVfxIntensity = config.Bind("8 - Water, Smoke & Spirits",
                "SpiritVfxIntensity", 1.1f,
                new ConfigDescription(
                    "Multiplier for the glow particles on high-quality (upgraded) weapons and armor. 1.0 = vanilla. Items that have no glow in vanilla stay unchanged.",
                    new AcceptableValueRange<float>(0f, 3f)));

            // ===== 9 - Overlay =====
            LiveOverlayToggleKey = config.Bind("9 - Overlay",
                "LiveOverlayToggleKey", KeyCode.F11,
                "Keyboard hotkey to toggle the live in-game tweak window. F11 is also the game's screenshot key; the screenshot is skipped when the key opens or closes the window.");
            // Bound into "0 - Master", not "9 - Overlay", so it shares the Master section of the
            // file and IsDial's Master exclusion.
            VerboseLogging = config.Bind("0 - Master",
                "VerboseLogging", false,
                "Print detailed diagnostic logs to the BepInEx log when graphics settings are applied (rate limited).");

            // ===== 8 - World rendering =====
            WaterTessellation = config.Bind("8 - Water, Terrain & Atmosphere",
                "WaterTessellation", 6.0f,
                new ConfigDescription("Tessellation factor of the near water surface (Custom/Water _Tess, vanilla 4). Higher = smoother waves and shoreline geometry up close. Needs the game's own Tessellation setting enabled.", new AcceptableValueRange<float>(1.0f, 32.0f)));
            WaterRippleStrength = config.Bind("8 - Water, Terrain & Atmosphere",
                "WaterRippleStrength", 1.0f,
                new ConfigDescription("Multiplier for the water surface ripple / normal-map strength (vanilla 1.0).", new AcceptableValueRange<float>(0.25f, 4.0f)));
            WaterRefractionStrength = config.Bind("8 - Water, Terrain & Atmosphere",
                "WaterRefractionStrength", 1.0f,
                new ConfigDescription("Multiplier for the underwater refraction distortion (vanilla 1.0).", new AcceptableValueRange<float>(0f, 3.0f)));
            TerrainTessellation = config.Bind("8 - Water, Terrain & Atmosphere",
                "TerrainTessellation", 4.0f,
                new ConfigDescription("Tessellation factor of nearby terrain (Custom/Heightmap _Tess, vanilla 4). Needs the game's own Tessellation setting enabled.", new AcceptableValueRange<float>(1.0f, 32.0f)));
            // Multiplier 0 to 3, default 1.0. Lower values thin the fog so longer draw distances
            // become visible.
            FogDensityScale = config.Bind("8 - Water, Terrain & Atmosphere",
                "FogDensityScale", 1.0f,
                new ConfigDescription("Multiplier for the world fog density (vanilla 1.0). Lower it to see the extended draw distances more clearly.", new AcceptableValueRange<float>(0f, 3.0f)));

            // Zero stands for the display's refresh rate, not for no frames; any other value from
            // 1 to 360 is a literal cap. With Even2x, a limit of 120 means the game renders at
            // most 60.
            FrameGenLimit = config.Bind("Display",
                "FrameGenLimit", 0,
                new ConfigDescription("Frame generation limiter: the most frames per second shown while frame " +
                    "generation runs (0 = the display's refresh rate). With FrameGenPacing = Fill the game renders " +
                    "up to this many frames itself and frame generation fills the rest (e.g. 80 rendered + 40 " +
                    "generated = 120); with Even2x every rendered frame gets one generated frame, so the game " +
                    "renders at most half of this. Frame generation never " +
                    "shows more than this, so frames do not tear above the display's refresh rate; for a VRR " +
                    "display set it a few below the refresh rate. With the game's Vsync on the display's refresh " +
                    "rate is the limit. Without frame generation it does nothing (use the game's own FPS limit).",
                    new AcceptableValueRange<int>(0, 360)));
            // Default Even2x, the enum's second member, so a fresh file does not get the first
            // member Fill. DLSS Frame Generation always uses Even2x per the help text.
            FrameGenPacing = config.Bind("Display",
                "FrameGenPacing", FrameGenPacingMode.Even2x,
                "How frame generation paces its frames. Even2x (default): exactly one generated frame halfway between two rendered " +
                    "ones; the game renders at half the limit, which leaves it spare time, so its frames stay even. Fill (FSR 3): frames are shown on an " +
                    "even clock at the frame generation limit; whenever the game delivers a frame in time that real frame is shown, and " +
                    "generated frames fill the gaps (80 real + 40 generated = 120; in heavy scenes 50 + 70), up to 4 generated per real frame; " +
                    "while the game keeps up with the limit nothing is generated. Fill works best when the game's own frame rate is " +
                    "steady: when its frames vary a lot in length, an unusually long one shows as a small jump. About half a rendered " +
                    "frame more latency than Even2x. DLSS Frame Generation always uses Even2x.");
            // Default false. Per the help text it halves the game's rendered rate, while frame
            // generation can still fill up to its own limit.
            HalfRefreshRate = config.Bind("Display",
                "HalfRefreshRate", false,
                "The game renders at most half the display's refresh rate. With frame generation the screen still gets " +
                    "frames up to the frame generation limit (generated ones fill in); without it and with the game's Vsync on, every frame " +
                    "is shown for two refreshes. The game's own FPS limit and its 60 FPS menu cap still apply.");
            // Default true, so the start-time resolution check runs unless the player opts out.
            FixUnsupportedResolution = config.Bind("Display",
                "FixUnsupportedResolution", true,
                "At game start: if the fullscreen resolution the game saved " +
                    "last time is not a mode of the monitor it starts on (for " +
                    "example after moving from a laptop screen to an external " +
                    "monitor), use the monitor's largest mode instead and save " +
                    "it; Valheim checks this itself only on the Steam Deck. " +
                    "With frame generation on at game start, a saved " +
                    "fullscreen resolution of another shape than the monitor " +
                    "(16:10 on a 16:9 monitor) is replaced by the monitor's " +
                    "own resolution: it crashed the game in the graphics " +
                    "driver right after start (Linux, XWayland). Switching " +
                    "frame generation on during the game while such a " +
                    "resolution is set is refused with a note (your " +
                    "resolution is not changed). Same-shape choices are " +
                    "kept; windowed mode is never changed.");

            // The environment variable is checked once here. Without it the method binds no Native
            // section and leaves those entries null for the rest of the process.
            if (!NativeDoorInstalled)
            {
                // Runs after every entry of this path is bound, so the migrator can reach all of
                // them.
                ConfigMigrator.Run(config, snapshot, ledger, freshInstall);
                // Subscribing after migration means SettingChanged events raised during migration
                // reach no handler here. They neither mark Custom nor raise OnSettingsChanged.
                AttachListeners(config);
                // Skips the Native block entirely, including BindRtShadows. Native, Native Scaler
                // and Native Ray Tracing entries remain null.
                return;
            }

            // ===== Native Door =====
            NativeEnabled = config.Bind("Native",
                "Enabled", true,
                "Native Door for " + Native.NativeOptions.UpscalerNames +
                " upscaling, frame generation and hardware ray tracing (on by default): " +
                "a Vulkan layer that unlocks GPU features before the game " +
                "creates its graphics device (everything the mod offers is " +
                "prepared at the first start, so switching a feature on " +
                "later needs no restart), and a router plugin that runs " +
                "them inside the game's frame. FSR 3 itself stays off " +
                "until you pick it. Takes effect at the next game start. " +
                "Vulkan only: on Windows also add -force-vulkan to Valheim's " +
                "launch options (without it the door does nothing). Client " +
                "side only.");
            // A comma-separated list of Vulkan extension names. Per its help text the ray tracing
            // extensions are handled by RayTracing instead.
            NativeDeviceExtensions = config.Bind("Native",
                "DeviceExtensions",
                "VK_NVX_binary_import,VK_NVX_image_view_handle,VK_KHR_push_descriptor,VK_KHR_buffer_device_address,VK_KHR_timeline_semaphore,VK_KHR_synchronization2",
                "Advanced: Vulkan device extensions the layer adds when the GPU offers them (next game start). The ray tracing set is separate (RayTracing).");
            // Comma-separated Vulkan device feature names, read at the next game start. The help
            // text says only features the GPU offers are switched on.
            NativeFeatures = config.Bind("Native",
                "Features",
                "bufferDeviceAddress,timelineSemaphore,synchronization2,storageWriteNoFormat,storageReadNoFormat",
                "Advanced: Vulkan device features the layer switches on when the GPU offers them (next game start). The ray tracing set is separate (RayTracing).");
            // Diagnostic switch: false keeps the layer loaded but has it add nothing.
            NativeInject = config.Bind("Native",
                "Inject", true,
                "Advanced: false loads the layer but adds nothing (diagnostics, next game start).");
            NativeLayerLogLevel = config.Bind("Native",
                "LayerLogLevel", "1",
                "Advanced: layer log detail 0-2, log in BepInEx/cache/GraphicsOverdrive/vulkan (next game start).");
            // The help text is assembled at bind time. Its middle part depends on
            // NativeOptions.OfferRtShadows, so the file shows whichever variant applied when Init
            // ran.
            NativeRayTracing = config.Bind("Native",
                "RayTracing", true,
                "Advanced opt-out, takes effect at the next game start: the layer also switches on the GPU's " +
                "hardware ray tracing (Vulkan acceleration structures, ray queries) on the game's device, " +
                "and the mod runs a ray tracing probe: it checks whether Unity's own ray tracing turns on, traces " +
                "4096 test rays inside the game's frame on the GPU, and logs scene numbers once you are in a world. " +
                "On by default so that the ray-traced features can be switched on while the game runs; it costs " +
                "nothing while they are off, and a GPU without ray tracing simply does not get it. " +
                (Native.NativeOptions.OfferRtShadows
                    ? "Needed for the ray-traced shadows and lighting " +
                      "(section [Native Ray Tracing]). The probe's " +
                      "results are in BepInEx/LogOutput.log ([RayTracing] lines), the router log and the F11 Engine " +
                      "tab. "
                    : "Nothing is drawn with ray tracing: the results are in BepInEx/LogOutput.log " +
                      "([RayTracing] lines), the router log and the F11 Engine tab. ") +
                "Needs the Native Door and a GPU with hardware ray tracing.");
            // Gates the whole [Native Ray Tracing] section. With OfferRtShadows false those
            // entries are never bound and stay null even on a Native Door start.
            if (Native.NativeOptions.OfferRtShadows)
            {
                // Called between RayTracing and FrameGeneration, so within the Native path the ray
                // tracing entries are bound before the frame generation and scaler entries.
                BindRtShadows(config);
            }
            // Default Off. Like the Scaler entry, its help text switches between two variants on
            // NativeOptions.OfferNvidiaOptions.
            NativeFrameGeneration = config.Bind("Native",
                "FrameGeneration", FrameGenChoice.Off,
                "Frame generation: one generated frame between two rendered ones (smoother " +
                "motion, about half a frame of extra latency). FSR3 = AMD FSR 3 frame " +
                "generation (any GPU, needs the Native Door). " +
                (Native.NativeOptions.OfferNvidiaOptions
                    ? "DLSS = DLSS Frame Generation (RTX 40 or newer, needs the DLSS add-on); " +
                      "NvidiaSmoothMotion = the NVIDIA driver's own frame generation (Linux, " +
                      "RTX 40 or newer). FSR3, DLSS and Off switch live (FrameGenPreload keeps " +
                      "the frame generation layer loaded at every start); NvidiaSmoothMotion is a driver switch and takes " +
                      "effect at the next game start."
                    : "(The NVIDIA options are not offered in this version.) FSR3 and Off " +
                      "switch live (FrameGenPreload keeps the frame generation layer loaded at every start)."));
            // Per its help text, On keeps the layer loaded at every start so frame generation can
            // switch live. Toggling it costs a swapchain re-creation of about 50 ms.
            NativeFrameGenPreload = config.Bind("Native",
                "FrameGenPreload", true,
                "Advanced, takes effect at the next game start. On (default): the frame " +
                "generation layer is loaded at every game start, also while frame " +
                "generation is Off (it then passes the game's frames through untouched: " +
                "the swapchain stays the game's own, no thread runs, nothing is copied or " +
                "created until frame generation is switched on; switching it on or off " +
                "makes the game re-create its swapchain, a hitch of about 50 ms), so frame " +
                "generation can be switched on and off without restarting the game. Off = " +
                "the layer is loaded only when frame generation was on at game start (the " +
                "behaviour before 1.1.1), and switching frame generation on from Off needs a " +
                "restart. Not used with NvidiaSmoothMotion (the driver's own frame generation).");
            // Default true. Its help text limits the HUD-free path to FSR 3 frame generation with
            // FSR 3 as scaler at 100 percent output scale; otherwise the HUD is interpolated.
            FrameGenHudless = config.Bind("Native",
                "FrameGenHudless", true,
                "Frame generation gets the game's 3D view without the HUD: " +
                "the HUD, menus, map, chat and other 2D elements are then " +
                "taken from the real frames instead of being interpolated " +
                "with the scene (no smearing or doubled edges while " +
                "turning). Works with FSR 3 frame generation and FSR 3 as " +
                "the scaler at output scale 100%; otherwise the HUD is " +
                "interpolated as before. Off = always interpolate the HUD " +
                "(for comparison).");
            // Default Vanilla. The "Native Scaler" section is excluded by IsDial, so switching
            // scalers never marks the preset Custom.
            Scaler = config.Bind("Native Scaler",
                "Scaler", ScalerChoice.Vanilla,
                "Vanilla = the game's own scaler with the render scale slider " +
                "(below 100% renders smaller and stretches up, above 100% " +
                "renders bigger and scales down). FSR3 = AMD FSR 3 upscaling " +
                "(any GPU), needs the Native Door; the settings page only " +
                "offers what was detected on this PC. " +
                (Native.NativeOptions.OfferNvidiaOptions
                    ? "DLSS = NVIDIA DLSS (RTX GPUs), needs the Native Door and the DLSS add-on."
                    : "(DLSS is not offered in this version.)"));
            // Default Quality. The help text gives per-axis factors, so Performance at a 2560 px
            // wide output renders 1280 px wide.
            UpscalerQuality = config.Bind("Native Scaler",
                "Quality", UpscalerQualityMode.Quality,
                "FSR 3 / DLSS mode: NativeAA (DLSS: DLAA) renders at full size and only " +
                "anti-aliases; Quality 1.5x, Balanced 1.7x, Performance 2x, UltraPerformance " +
                "3x smaller per axis; UltraQuality 1.3x (FSR 3 only).");
            // Range starts at 100, so the upscaled image is never smaller than the screen. Per the
            // help text, 150 builds an image 1.5 times the screen size that is scaled down.
            UpscalerOutputScalePercent = config.Bind("Native Scaler",
                "OutputScalePercent", 100,
                new ConfigDescription("FSR 3 / DLSS: size of the upscaled image " +
                    "relative to the screen. Above 100 the upscaler builds a bigger image " +
                    "that is scaled down to the screen (supersampling, like DLDSR + DLSS).",
                    new AcceptableValueRange<int>(100, 200)));
            // Range 0 to 1, default 0.25. Per its help text only FSR 3 uses this sharpening.
            UpscalerSharpness = config.Bind("Native Scaler",
                "Sharpness", 0.25f,
                new ConfigDescription("FSR 3 sharpening (RCAS), 0 = off. DLSS has no " +
                    "sharpening of its own since NVIDIA's SDK 3.x.",
                    new AcceptableValueRange<float>(0f, 1f)));
            // The help text gets a DLSS-only prefix only when NativeOptions.OfferNvidiaOptions is
            // false. The rest of the text is the same in both cases.
            DlssPreset = config.Bind("Native Scaler",
                "DlssPreset", DlssPresetChoice.Default,
                (Native.NativeOptions.OfferNvidiaOptions
                    ? ""
                    : "DLSS only (not offered in this version). ") +
                "DLSS model: Default lets NVIDIA choose per mode; K = transformer " +
                "(best quality), J = like K with less ghosting but more flicker, " +
                "L = default of Ultra Performance, M = default of Performance.");
            // Auto follows log2(render/output) - 1. For example, rendering 1280 px wide for a 2560
            // px output gives log2(0.5) - 1 = -2.
            UpscalerMipBias = config.Bind("Native Scaler", "MipBias",
                MipBiasChoice.Auto, "Texture sharpness while FSR 3 / DLSS renders smaller " +
                    "than the screen: Auto = log2(render/output) - 1 (AMD's advice), Manual = " +
                    "the value below, Off = the game's own.");
            // Used only with MipBias = Manual. Range -3 to 1, where negative values sharpen
            // textures and add shimmer.
            UpscalerMipBiasManual = config.Bind("Native Scaler",
                "MipBiasManual", -1.0f,
                new ConfigDescription("Texture mip bias used when MipBias = Manual " +
                    "(negative = sharper textures, more shimmer).",
                    new AcceptableValueRange<float>(-3f, 1f)));

            // The same migrate-then-listen ending as the early return, here reached with the
            // Native sections bound too.
            ConfigMigrator.Run(config, snapshot, ledger, freshInstall);
            // Subscribes last, for the same reason as on the non-Native path: migration events are
            // not seen by the handler.
            AttachListeners(config);
        }

        // Binds the [Native Ray Tracing] settings.
        private static void BindRtShadows(ConfigFile config)
        {
            // Default Off. Hybrid, On and RtOnly differ in how traced and game shadows combine
            // within RangeMeters, as the help text describes.
            RtSunShadows = config.Bind("Native Ray Tracing", "SunShadows",
                RtShadowMode.Off,
                "Experimental: sun (and moon) shadows traced with the GPU's " +
                "hardware ray tracing near you, live. Hybrid = within the " +
                "range the traced shadows, and the game's own shadow only " +
                "where something that is not traced stands between a surface " +
                "and the sun: sharp shadows without doubled edges. On = " +
                "added to the game's own shadows (both show, so edges " +
                "double up). RtOnly = within the range only the traced " +
                "shadows. Traced: " +
                "terrain, buildings, rocks, trees with their leaves (cut by the leaf textures like the game's shadows, " +
                "swaying with the wind: VegetationSway), ships, carts " +
                "and other objects (meshes the game keeps on the GPU only are read back from the GPU once), and " +
                "characters and creatures " +
                "(from the game's own GPU-skinned meshes, every " +
                "frame); grass, water, effects and dropped items are " +
                "not. Needs [Native] RayTracing = true at game start " +
                "(Native Door, a GPU with hardware ray tracing). Costs " +
                "GPU time (about 0.5-1.5 ms per frame on an RTX 4070 " +
                "laptop GPU, more at a bigger render size) and some " +
                "video memory (tens of MB). If the game does not close " +
                "cleanly while it runs, it is switched off at the next start.");
            // Range 20 to 150 m, default 60. Per the help text the traced result fades over the
            // next 15 percent, so at 60 m the fade ends at 69 m.
            RtRangeMeters = config.Bind("Native Ray Tracing", "RangeMeters",
                60, new ConfigDescription(
                "Ray tracing: how far from the " +
                "camera (metres) pixels get traced shadows and lighting and objects are tracked; beyond it the game's own shadows and " +
                "lighting apply (the traced ones fade out over the " +
                "next 15% beyond it, so everything within the range " +
                "is fully traced). Bigger costs more CPU (tracking objects), memory and GPU time.",
                new AcceptableValueRange<int>(20, 150)));
            // Default true. Per its help text it fills in game shadows from casters beyond the
            // traced range, at a cost of one shadow-map copy per frame.
            RtFarShadows = config.Bind("Native Ray Tracing", "FarShadows",
                true, "Ray-traced sun shadows (Hybrid and RtOnly): where something beyond the traced range blocks the sun or the moon " +
                "(a forest across a lake, a mountain), the game's own shadow " +
                "fills in; with WaterReflections on, the sun's glare on the water is dimmed there too. " +
                "Off = only what is traced casts within the range. Costs about " +
                "0.15 ms per frame on an RTX 4070 laptop GPU " +
                "(a copy of the game's shadow map).");
            // Default Off. Both AmbientOcclusion and Full replace the screen-space occlusion while
            // on, per the help text.
            RtGlobalIllumination = config.Bind(
                "Native Ray Tracing", "GlobalIllumination",
                RtGiMode.Off,
                "Experimental: ray-traced global illumination near you, live. The game's flat ambient light is replaced by " +
                "traced light. AmbientOcclusion = only the sky light that is " +
                "blocked (under roofs, in forests, in caves, in corners): " +
                "cheaper. Full = that plus sunlight and firelight bounced off " +
                "nearby surfaces (a sunlit wall lights the ground beside it " +
                "in its own colour). Both replace the screen-space ambient " +
                "occlusion while on. Traced at the lighting resolution and " +
                "smoothed over a few frames. Needs the Native Door and a GPU " +
                "with hardware ray tracing ([Native] RayTracing, on by default).");
            // Range 0 to 2 as a blend. 0 gives the game's ambient, 1 the traced light, and 2 twice
            // the difference: with game 0.4 and traced 0.2, the result is 0.4 + 2 × (0.2 - 0.4) =
            // 0.0.
            RtGiStrength = config.Bind(
                "Native Ray Tracing", "GiStrength",
                1.0f,
                new ConfigDescription(
                "Ray-traced global illumination: 0 = the game's own " +
                "ambient, 1 = the traced light, up to 2 = twice the " +
                "difference (stronger shade and bounce).",
                new AcceptableValueRange<float>(0f, 2f)));
            // A brightness ratio from 0 to 32, where 0 turns the limit off. At the default 8, one
            // sample may be at most eight times brighter than its surroundings.
            RtGiSparkleLimit = config.Bind(
                "Native Ray Tracing", "GiSparkleLimit",
                8.0f,
                new ConfigDescription(
                "Ray-traced global illumination: one traced sample may be "
                + "at most this many times brighter than what its "
                + "surroundings show, so a single ray that catches a "
                + "flame or a bright patch does not flash as a sparkle "
                + "(most often on trees and anything that moves). Lower = "
                + "fewer sparkles, but a small glowing object lights its "
                + "surroundings less. 0 = off (as before 1.2.2).",
                new AcceptableValueRange<float>(0f, 32f)));
            // Measured in standard deviations, 0 to 8, where 0 turns clipping off. The default 2.0
            // allows history up to two deviations from the current surroundings.
            RtTrailClip = config.Bind(
                "Native Ray Tracing", "TrailClip",
                2.0f,
                new ConfigDescription(
                "Ray-traced global illumination and point lights: how "
                + "far the light and the shadows remembered from "
                + "earlier frames may differ from what the surroundings "
                + "show now, in standard deviations. Lower = "
                + "shorter trails and shadow copies behind moving "
                + "characters (most visible in dark scenes, by fires "
                + "and torches), but a little more noise. 0 = off (as "
                + "before 1.2.2).",
                new AcceptableValueRange<float>(0f, 8f)));
            // Default false. Per its help text, while on it replaces screen-space reflections, and
            // water is controlled separately by WaterReflections.
            RtReflections = config.Bind(
                "Native Ray Tracing", "Reflections", false,
                "Experimental: ray-traced reflections " +
                "on smooth and wet surfaces near you, live: they show what is off screen or hidden too, where " +
                "screen-space reflections cannot. Replaces the screen-space " +
                "reflections while on (the game's sky reflection stays where " +
                "a reflection sees only sky). The sea has its own switch " +
                "(WaterReflections). Needs the Native " +
                "Door and a GPU with hardware ray tracing " +
                "([Native] RayTracing, on by default).");
            // Default false. Per the help text the game's sky reflection remains where the water
            // reflects only sky.
            RtWaterReflections = config.Bind(
                "Native Ray Tracing", "WaterReflections",
                false,
                "Experimental: ray-traced reflections on the sea, lakes and rivers near you, live: the shore, trees, buildings, ships and mountains " +
                "mirrored on the game's own waves (the game's sky reflection stays where the water reflects only sky). " +
                "Needs the Native Door and a GPU with hardware ray tracing " +
                "([Native] RayTracing, on by default).");
            // Default false. Per its help text it handles up to 32 lights, and the game's point
            // lights and shadow maps are replaced for those lights.
            RtPointLights = config.Bind(
                "Native Ray Tracing", "PointLights",
                false,
                "Experimental: torches, fires and lamps near you lit with " +
                "ray-traced soft shadows, live: every object (and you) " +
                "casts a shadow from every one of up to 32 lights, and no " +
                "light leaks through walls. The game's own point lights " +
                "and their shadow maps are replaced for those lights while " +
                "on. Needs the Native Door and a GPU with hardware ray " +
                "tracing ([Native] RayTracing, on by default).");
            // Range 0 to 3: 0 sharp, 1 natural (the default), 3 very soft.
            RtPointLightSoftness = config.Bind(
                "Native Ray Tracing", "PointLightSoftness",
                1.0f,
                new ConfigDescription(
                    "Ray-traced point lights: how soft their shadows are (the size of each light's glowing core): 0 = sharp, 1 = natural, 3 = very soft.",
                    new AcceptableValueRange<float>(0f, 3f)));
            // Range 0 to 2, where 1 matches the game's own lights and 0.5 halves them. Their
            // bounce and reflections follow this value.
            RtPointLightStrength = config.Bind(
                "Native Ray Tracing", "PointLightStrength",
                1.0f,
                new ConfigDescription(
                    "Ray-traced point lights: their brightness against the game's own lights (1 = exactly the game's, lit with the game's own light model; 0.5 = half, 2 = twice). Their bounce and reflections follow.",
                    new AcceptableValueRange<float>(0f, 2f)));
            // Default Half of the render size; Quarter is the fastest setting. Per the help text
            // results are upscaled along edges.
            RtLightingResolution = config.Bind(
                "Native Ray Tracing", "LightingResolution",
                RtResolution.Half,
                "The resolution the ray-traced GI, reflections, point lights and water are traced at, relative to " +
                "the render size: Full = sharpest and slowest, Half = balanced, Quarter = fastest (for 4K and weaker GPUs). " +
                "The results are brought back to full size along edges.");
            // Default true, so traced shadows and light through leaves follow the swaying crowns.
            RtVegetationSway = config.Bind("Native Ray Tracing", "VegetationSway",
                true, "Ray tracing: trees and bushes lean with the wind in the traced scene the way the game bends them (its own wind formula, per tree), so the shadows and light through the leaves follow the swaying crowns.");
        }

        /// <summary>
        /// True when the Native Door's launcher started this game process
        /// (the GO_NATIVE_STATUS variable is set). Without it the Native
        /// sections are not bound.
        /// </summary>
        public static bool NativeDoorInstalled =>
            !string.IsNullOrEmpty(
                System.Environment.GetEnvironmentVariable("GO_NATIVE_STATUS"));

        /// <summary>
        /// Subscribes one handler to the file's SettingChanged event. Init calls it once at the end
        /// of whichever path it takes, after migration.
        /// </summary>
        private static void AttachListeners(ConfigFile config)
        {
            // The sender is ignored. Only the changed entry in the event arguments matters, for
            // the dial check.
            config.SettingChanged += (_, args) =>
            {
                // Counted before any filtering, so SettingsEvents includes quiet events too.
                SettingsEvents++;
                // The quiet check comes first and returns early. While any quiet write is open,
                // neither Custom marking nor notification happens, regardless of preset writes.
                if (s_quietDepth > 0)
                {
                    QuietEvents++;
                    return;
                }
                // Both conditions are needed. A preset application writing dials must not mark
                // Custom, and non-dial entries such as HUD keys never do.
                if (s_presetWriteDepth == 0 && IsDial(args.ChangedSetting))
                {
                    // Calls the preset module directly, the same target as the public MarkCustom
                    // wrapper below.
                    Presets.GraphicPresets.MarkCustom();
                }
                // Reached for every non-quiet event, dial or not and preset write or not.
                // Listeners can rebuild even during a preset application.
                TriggerSettingsChanged();
            };
        }

        // Wraps a batch of programmatic .Value writes so the events they
        // emit do not mark Custom, do not trigger a rebuild, and are
        // counted as quiet. Nest-safe.
        public static void BeginQuietWrite() { s_quietDepth++; }
        /// <summary>
        /// The counter is clamped at zero, so an extra End cannot push it negative. After Begin,
        /// Begin, End the depth is 1 and events stay quiet until a second End.
        /// </summary>
        public static void EndQuietWrite() { if (s_quietDepth > 0) s_quietDepth--; }

        // Wraps a programmatic bulk write of dial .Value properties (a
        // preset application) so the events they emit do not mark the
        // active preset Custom. Nest-safe.
        public static void BeginPresetWrite() { s_presetWriteDepth++; }
        /// <summary>
        /// Same clamping as EndQuietWrite. Each Begin needs a matching End, also when the writes
        /// between them throw; until then dial events never mark Custom.
        /// </summary>
        public static void EndPresetWrite() { if (s_presetWriteDepth > 0) s_presetWriteDepth--; }

        // Section-based identification of the dial settings, with a few
        // single entries excluded.
        internal static bool IsDial(ConfigEntryBase entry)
        {
            // Works only from the section string of the passed entry, so an entry from any section
            // bound on the same file is judged by its section.
            string section = entry.Definition.Section;
            // The camera dials never mark the preset Custom.
            if (entry == CameraControl || entry == CameraFieldOfView ||
                entry == CameraMaxDistance || entry == CameraShakeScale)
            {
                // Checked before the section test because these entries sit in a dial section and
                // would otherwise count.
                return false;
            }
            // The game scaler's filter and its sharpness never mark the
            // preset Custom.
            if (entry == UpscaleFilter || entry == Fsr1Sharpness)
            {
                // Same early exclusion for two entries of "6 - Resolution & AA".
                return false;
            }
            // The texture dials never mark the preset Custom.
            if (entry == TextureSaver || entry == TextureSaverMinSize ||
                entry == TextureSaverQuality || entry == TexturePackFit)
            {
                // Same early exclusion for the four texture entries of "6 - Resolution & AA".
                return false;
            }

            // What remains counts as a dial: the sections "2 - Ray Tracing & AO" through "8 -
            // Water, Terrain & Atmosphere", including both sections numbered 8. Every Master, HUD,
            // Overlay, Native and Display entry is excluded.
            return section != "0 - Master"
                && section != "1 - Performance HUD"
                && section != "9 - Overlay"
                && section != "Native"
                && section != "Native Scaler"
                && section != "Display"
                && section != "Native Ray Tracing";
        }

        /// <summary>
        /// Notifies every listener that a setting changed.
        /// </summary>
        public static void TriggerSettingsChanged()
        {
            // The null-conditional call makes this a no-op when nothing is subscribed. Otherwise
            // handlers run in subscription order on the calling thread.
            OnSettingsChanged?.Invoke();
        }

        /// <summary>
        /// Marks the active preset Custom.
        /// </summary>
        public static void MarkCustom()
        {
            // Public entry point for callers outside the listener. It does not check the write
            // depths, so it marks Custom even during a preset write.
            Presets.GraphicPresets.MarkCustom();
        }
        // ---- Native Door ----
        public enum FrameGenChoice { Off, NvidiaSmoothMotion, FSR3, DLSS }
        /// <summary>
        /// Fill is the first member, but the bound default is Even2x.
        /// </summary>
        public enum FrameGenPacingMode { Fill, Even2x }
        public enum ScalerChoice { Vanilla, FSR3, DLSS }
        /// <summary>
        /// Default is 0 by position, while J through M carry explicit values 10 to 13. Code casting
        /// this enum to int gets those numbers, not 1 to 4.
        /// </summary>
        public enum DlssPresetChoice { Default, J = 10, K = 11, L = 12, M = 13 }
        public enum UpscalerQualityMode { NativeAA, Quality, Balanced, Performance, UltraPerformance, UltraQuality }
        /// <summary>
        /// Off, On, Hybrid and RtOnly in that order. Hybrid sits between On and RtOnly, so the
        /// integer values do not rank the modes by how much is traced.
        /// </summary>
        public enum RtShadowMode { Off, On, Hybrid, RtOnly }
        public enum RtGiMode { Off, AmbientOcclusion, Full }
        public enum RtResolution { Full, Half, Quarter }
        public enum MipBiasChoice { Auto, Manual, Off }
        public enum HudCorner { TopRight, TopLeft, BottomRight, BottomLeft }
        public enum AntiAliasingMode { Off, FXAA, TAA }
        /// <summary>
        /// Default is an extra first member. The other four members follow in rising priority, with
        /// Low at 1 and High at 4.
        /// </summary>
        public enum LoadingPriority { Default, Low, BelowNormal, Normal, High }
        public enum CameraControlMode { Auto, On, Off }
        public enum MenuModeChoice { Basic, Expert }
        public enum GameScalerFilter { Game, FSR1 }
        public enum TextureSaverChoice { Off, Auto, Always }
        public enum TextureSaverQualityChoice { Fast, High }
        /// <summary>
        /// Off is member 0 and Max1024 member 4. The bound default is Max1024, not the first
        /// member.
        /// </summary>
        public enum TexturePackFitChoice { Off, Auto, Max4096, Max2048, Max1024, Max512 }
        /// <summary>
        /// Capitalised name of the Custom preset. CurrentPreset's built-in defaults are lower-case
        /// keys, so a text comparison between the two depends on how the stored name is spelled.
        /// </summary>
        public const string CustomPresetName = "Custom";
    }
}
