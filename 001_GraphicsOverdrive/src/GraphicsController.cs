using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.PostProcessing;

namespace GraphicsOverdrive
{
    public static class GraphicsController
    {
        // Vanilla Valheim values, used as base for distance multipliers.
        private const float VanillaLightDistance = 40f;
        private const float VanillaShadowDistance = 20f;

        /// <summary>
        /// Per-light vanilla distances, keyed weakly so destroyed lights drop out without any
        /// explicit cleanup. RestoreVanilla reads these back; a light never touched by
        /// ApplyLightLodTo has no entry and is left as it is.
        /// </summary>
        private static readonly ConditionalWeakTable<LightLod, LightBase> s_lightBase = new ConditionalWeakTable<LightLod, LightBase>();
        /// <summary>
        /// Vanilla intensity per VFX scaler. RegisterScaler and RebaseScaler remove the entry so
        /// the next ApplyVfxTo captures the scaler's current intensity as the new base.
        /// </summary>
        private static readonly ConditionalWeakTable<ParticleIntensityScaler, FloatBox> s_scalerBase = new ConditionalWeakTable<ParticleIntensityScaler, FloatBox>();
        /// <summary>
        /// Strong set of registered scalers so ApplyVFX can walk them all. Destroyed Unity objects
        /// compare equal to null and are pruned here, in ApplyVFX and on registration.
        /// </summary>
        private static readonly HashSet<ParticleIntensityScaler> s_scalers = new HashSet<ParticleIntensityScaler>();

        private sealed class LightBase
        {
            public float Light;
            public float Shadow;
        }

        private sealed class FloatBox
        {
            public float Value;
        }

        private sealed class ProfileSnapshot
        {
            public AntialiasingModel.Settings Aa;
            public BloomModel.Settings Bloom;
            public ColorGradingModel.Settings ColorGrading;
            public ChromaticAberrationModel.Settings ChromaticAberration;
            public MotionBlurModel.Settings MotionBlur;
            public bool BloomApplied;
            public bool GradingApplied;
            public bool ChromaticApplied;
            public bool MotionBlurApplied;
        }

        /// <summary>
        /// Starts 10 s in the past so the very first verbose message passes the one-second
        /// throttle.
        /// </summary>
        private static float s_lastVerboseLog = -10f;
        /// <summary>
        /// One snapshot per post-processing profile, taken the first time ApplyCameraEffects edits
        /// it. The *Applied flags record which slots currently hold mod values, so a slot is
        /// restored only once after its override is turned off.
        /// </summary>
        private static readonly ConditionalWeakTable<PostProcessingProfile, ProfileSnapshot> s_profileSnapshots =
            new ConditionalWeakTable<PostProcessingProfile, ProfileSnapshot>();
        /// <summary>
        /// Vanilla LOD fade distance per instanced grass renderer, the floor that
        /// ApplyGrassFadeDistance never goes below.
        /// </summary>
        private static readonly ConditionalWeakTable<InstanceRenderer, FloatBox> s_grassLodBase =
            new ConditionalWeakTable<InstanceRenderer, FloatBox>();

        // Cached screen height so the render scale is reapplied when it changes.
        private static int s_lastScreenHeight;

        /// <summary>Marks the whole settings set dirty. The applying itself happens in <see cref="Tick"/>.</summary>
        public static void RequestApply()
        {
            s_applyRequested = true;
        }

        private static bool s_applyRequested;
        /// <summary>
        /// Set only between the start and the finally of ApplyAll, so a throw inside a section
        /// cannot leave logging stuck in per-pass mode.
        /// </summary>
        private static bool s_inApplyAll;   // inside ApplyAll the per-pass gate replaces the once-per-second throttle.
        private static bool s_logThisPass;

        /// <summary>Called every frame: reapplies the render scale when the screen height changes, hands the graphics
        /// back when the master switch goes off, runs a requested apply and a pending grass rebuild.</summary>
        public static void Tick()
        {
            int screenHeight = Screen.height;
            // The render scale target is an absolute row count derived from Screen.height, so a
            // resolution or window change must recompute it even without a requested apply.
            if (screenHeight != s_lastScreenHeight)
            {
                s_lastScreenHeight = screenHeight;
                Section("Render scale", ApplyRenderScale);
            }

            // Switched off: hand the graphics back.
            bool masterOn = GraphicsConfig.MasterEnable.Value;
            // Edge-triggered: RestoreVanilla runs once on the on-to-off transition, not every
            // frame while off. Turning back on does not apply by itself; it waits for a
            // RequestApply.
            if (masterOn != s_masterWasOn)
            {
                s_masterWasOn = masterOn;
                if (!masterOn) RestoreVanilla();
            }

            if (s_applyRequested) ApplyAll();
            // A grass change waits out ClutterRebuildDelay: the debounced rebuild is run from here.
            if (s_clutterDirty && ClutterSystem.instance != null) ApplyClutter(ClutterSystem.instance);
        }

        /// <summary>
        /// Starts true, so a session that begins with the switch off still runs RestoreVanilla on
        /// the first Tick.
        /// </summary>
        private static bool s_masterWasOn = true;

        /// <summary>What the mod flips when it is switched off: light distances back to vanilla, no SSR,
        /// post-processing back to its snapshot, everything else to the game's own graphics settings.</summary>
        public static void RestoreVanilla()
        {
            try
            {
                foreach (LightLod light in LightLod.m_lights)
                {
                    if (light != null && s_lightBase.TryGetValue(light, out LightBase v))
                    {
                        light.m_lightDistance = v.Light;
                        light.m_shadowDistance = v.Shadow;
                    }
                }

                if (CameraEffects.instance != null)
                {
                    PostProcessingBehaviour ppb = CameraEffects.instance.GetComponent<PostProcessingBehaviour>();
                    if (ppb != null && ppb.profile != null && s_profileSnapshots.TryGetValue(ppb.profile, out ProfileSnapshot snap))
                    {
                        ppb.profile.antialiasing.settings = snap.Aa;
                        ppb.profile.bloom.settings = snap.Bloom;
                        ppb.profile.colorGrading.settings = snap.ColorGrading;
                        ppb.profile.chromaticAberration.settings = snap.ChromaticAberration;
                        ppb.profile.motionBlur.settings = snap.MotionBlur;
                        // SSR is never enabled by the game through this path, so restoring means
                        // switching it off rather than reading a snapshot.
                        ppb.profile.screenSpaceReflection.enabled = false;
                        // Cleared so a later ApplyCameraEffects with an override off does not
                        // restore the snapshot a second time on its account.
                        snap.BloomApplied = snap.GradingApplied = snap.ChromaticApplied = snap.MotionBlurApplied = false;
                    }
                }

                // Cleared before the game's settings are reapplied so a later ApplyRenderScale at
                // 100% does not hand the resolution back again.
                s_renderScaleOwned = false;
                CameraDials.Release(GameCamera.instance);

                GraphicsSettingsManager gsm = GraphicsSettingsManager.Instance;
                // The game's own settings manager reapplies its quality, shadow and resolution
                // values over what the mod wrote to QualitySettings.
                if (gsm != null) gsm.ApplyGraphicsSettingsToCurrentSession();
                Plugin.LogInfo("[GraphicsOverdrive] Master switch off: the game's own graphics values were restored where possible.");
            }
            catch (System.Exception ex)
            {
                Plugin.LogWarning("[GraphicsOverdrive] Could not fully restore the game's graphics values: " + ex.Message);
            }
        }

        private static bool OpenLogThrottle()
        {
            float now = Time.realtimeSinceStartup;
            if (now - s_lastVerboseLog < 1f) return false;
            s_lastVerboseLog = now;
            return true;
        }

        // Outside ApplyAll messages are throttled to one per real-time second; inside, the pass decides once.
        private static void VerboseLog(string message)
        {
            if (!GraphicsConfig.VerboseLogging.Value) return;
            // Inside ApplyAll every message of the pass follows the single decision made at its
            // start, so one pass logs completely or not at all instead of only its first line.
            if (s_inApplyAll ? !s_logThisPass : !OpenLogThrottle()) return;
            Plugin.LogInfo(message);
        }

        // One broken setting must not cancel all subsequent settings (e.g. RenderScale never being executed).
        // The problem is recorded exactly once per setting and the pass goes on.
        private static readonly HashSet<string> s_failedSections = new HashSet<string>();

        private static void Section(string name, System.Action apply)
        {
            try { apply(); }
            catch (System.Exception e)
            {
                // HashSet.Add returns false for a name already present, so a section that fails
                // every pass warns only once per session.
                if (s_failedSections.Add(name))
                    Plugin.LogWarning("[GraphicsOverdrive] '" + name + "' could not be applied and is skipped: " + e.Message);
            }
        }

        public static void ApplyAll()
        {
            // Cleared first, so a request made while this pass runs (or a throw) is not lost and
            // not looped on.
            s_applyRequested = false;
            // Master switched off: every setting stays at the game's own value.
            if (!GraphicsConfig.MasterEnable.Value) return;
            s_inApplyAll = true;
            // The throttle is consumed once here; evaluated per message, only the first line of
            // the pass would get through.
            s_logThisPass = GraphicsConfig.VerboseLogging.Value && OpenLogThrottle(); // One gate for the whole pass.
            try
            {
                Section("Quality settings", ApplyQualitySettings);
                Section("Textures", ApplyTextureSettings);
                Section("Light distances", ApplyLightLodGlobal);
                if (CameraEffects.instance != null) Section("Post-processing", () => ApplyCameraEffects(CameraEffects.instance));
                if (ClutterSystem.instance != null) Section("Grass", () => ApplyClutter(ClutterSystem.instance));
                if (GameCamera.instance != null) Section("Game camera", () => ApplyGameCamera(GameCamera.instance));
                Section("Water and terrain", WorldSurfaceDials.ApplyAll);
                Section("Smoke", ApplySmoke);
                Section("Spirit / item VFX", ApplyVFX);
                // Each Section catches its own exceptions, so ordering is about priority, not
                // isolation.
                Section("Render scale", ApplyRenderScale);   // Last, so a failure above does not keep it from running.
            }
            finally
            {
                s_inApplyAll = false;
            }
        }

        public static void ApplyTextureSettings()
        {
            try
            {
                // Only forced to 0 (full resolution); when the option is off the current limit is
                // left as the game set it.
                if (GraphicsConfig.ForceMaxTextureResolution.Value) QualitySettings.globalTextureMipmapLimit = 0;
                QualitySettings.anisotropicFiltering = GraphicsConfig.AnisotropicMode.Value;
                // TexturePacks reacts to the changed texture settings.
                TexturePacks.SettingsChanged();
                VerboseLog($"[Textures] GlobalMipmapLimit={QualitySettings.globalTextureMipmapLimit}, Aniso={QualitySettings.anisotropicFiltering}");
            }
            catch (System.Exception e) { Plugin.LogWarning($"[Textures] Error applying texture settings: {e.Message}"); }
        }

        public static void ApplyQualitySettings()
        {
            // Master switched off: the game's own graphics values stay untouched.
            if (!GraphicsConfig.MasterEnable.Value) return;
            try
            {
                // Shadow Mapping
                QualitySettings.shadowDistance = GraphicsConfig.ShadowDistance.Value;
                QualitySettings.shadowResolution = GraphicsConfig.ShadowMapResolution.Value;
                QualitySettings.shadowCascades = GraphicsConfig.ShadowCascades.Value;
                QualitySettings.shadowNearPlaneOffset = GraphicsConfig.ShadowNearPlaneOffset.Value;
                QualitySettings.shadowProjection = GraphicsConfig.ShadowProjectionMode.Value;

                // Rendering Pipeline
                QualitySettings.pixelLightCount = GraphicsConfig.PixelLightCount.Value;
                QualitySettings.realtimeReflectionProbes = GraphicsConfig.RealtimeReflectionProbes.Value;
                QualitySettings.lodBias = GraphicsConfig.LodBias.Value;
                QualitySettings.maximumLODLevel = GraphicsConfig.MaximumLodLevel.Value;
                QualitySettings.enableLODCrossFade = GraphicsConfig.EnableLodCrossFade.Value;

                // Mesh Skinning Quality: 4 bones per vertex.
                QualitySettings.skinWeights = SkinWeights.FourBones;

                // Async GPU Upload
                QualitySettings.maxQueuedFrames = DisplayPacing.QueuedFrames;
                QualitySettings.particleRaycastBudget = GraphicsConfig.ParticleRaycastBudget.Value;
                QualitySettings.softParticles = GraphicsConfig.SoftParticles.Value;
                QualitySettings.asyncUploadBufferSize = GraphicsConfig.AsyncUploadBufferSizeMB.Value;
                QualitySettings.asyncUploadTimeSlice = GraphicsConfig.AsyncUploadTimeSliceMS.Value;
                QualitySettings.asyncUploadPersistentBuffer = true;

                // Loading thread priority - frame time & load smoothness.
                ApplyBackgroundLoadingPriority();
                VerboseLog($"[QualitySettings] ShadowDist={QualitySettings.shadowDistance:F0}m, Cascades={QualitySettings.shadowCascades}, LODBias={QualitySettings.lodBias:F1}x, AsyncUpload={QualitySettings.asyncUploadBufferSize}MB");
            }
            catch (System.Exception ex) { Plugin.LogWarning($"[QualitySettings] Error applying settings: {ex.Message}"); }
        }

        /// <summary>Applies the background loading priority. "Default" restores the value captured before the first change.</summary>
        private static ThreadPriority s_originalPriority;
        private static bool s_priorityCaptured;

        private static void ApplyBackgroundLoadingPriority()
        {
            var target = GraphicsConfig.BackgroundLoadingPriority.Value;
            if (target == GraphicsConfig.LoadingPriority.Default)
            {
                // Restores once and clears the flag, so switching to Default later does not
                // overwrite values the game set afterwards.
                if (s_priorityCaptured)
                {
                    Application.backgroundLoadingPriority = s_originalPriority;
                    s_priorityCaptured = false;
                }
                return;
            }
            // Captured only once, so switching between Low, Normal and High keeps the true
            // original rather than the mod's previous choice.
            if (!s_priorityCaptured) 
            { 
                s_originalPriority = Application.backgroundLoadingPriority; 
                s_priorityCaptured = true; 
            }
            switch (target)
            {
                case GraphicsConfig.LoadingPriority.Low:
                    Application.backgroundLoadingPriority = ThreadPriority.Low;
                    break;
                case GraphicsConfig.LoadingPriority.BelowNormal:
                    Application.backgroundLoadingPriority = ThreadPriority.BelowNormal;
                    break;
                case GraphicsConfig.LoadingPriority.Normal:
                    Application.backgroundLoadingPriority = ThreadPriority.Normal;
                    break;
                case GraphicsConfig.LoadingPriority.High:
                    Application.backgroundLoadingPriority = ThreadPriority.High;
                    break;
            }
        }

        public static void ApplyLightLodGlobal()
        {
            // Master switched off: global light limits stay untouched.
            if (!GraphicsConfig.MasterEnable.Value) return;
            try
            {
                LightLod.m_lightLimit = GraphicsConfig.PointLightLimit.Value;
                LightLod.m_shadowLimit = GraphicsConfig.PointLightShadowLimit.Value;

                // Fix active lights immediately.
                int count = 0;
                foreach (LightLod light in LightLod.m_lights)
                {
                    ApplyLightLodTo(light);
                    count++;
                }
                VerboseLog($"[LightLod] LightDist={GraphicsConfig.PointLightDistance.Value:F0}m, ShadowDist={GraphicsConfig.PointLightShadowDistance.Value:F0}m, LightLimit={LightLod.m_lightLimit}, ShadowLimit={LightLod.m_shadowLimit}, Lights={count}");
            }
            catch (System.Exception ex) { Plugin.LogWarning($"[LightLod] Error applying point lights: {ex.Message}"); }
        }

        public static void ApplyLightLodTo(LightLod light)
        {
            // Called for lights outside ApplyAll too, so the master switch is checked here as
            // well.
            if (light == null || !GraphicsConfig.MasterEnable.Value) return;
            // Relative to memorized vanilla base: Scale relative to vanilla Mid distances (40 / 20 m)
            var vanilla = s_lightBase.GetValue(light, l => new LightBase { Light = l.m_lightDistance, Shadow = l.m_shadowDistance });
            // Example: a light that spawned with 40 m and a PointLightDistance of 80 gets 40 * (80
            // / 40) = 80 m; one that spawned with 10 m gets 20 m. Scaling is relative, so lights
            // keep their vanilla ratios to each other.
            light.m_lightDistance = vanilla.Light * (GraphicsConfig.PointLightDistance.Value / VanillaLightDistance);
            light.m_shadowDistance = vanilla.Shadow * (GraphicsConfig.PointLightShadowDistance.Value / VanillaShadowDistance);
        }

        public static void ApplyCameraEffects(CameraEffects camEffects)
        {
            if (camEffects == null || !GraphicsConfig.MasterEnable.Value) return;
            try
            {
                PostProcessingBehaviour behaviour = camEffects.GetComponent<PostProcessingBehaviour>();
                if (behaviour != null && behaviour.profile != null)
                {
                    // The guard hands back the profile to edit; its vanilla values are snapshotted once.
                    PostProcessingProfile profile = SettingsGuard.ReclaimProfile(behaviour);
                    // GetValue runs the factory only on first sight of a profile, so the snapshot
                    // holds the values before any mod edit.
                    ProfileSnapshot snap = s_profileSnapshots.GetValue(profile, p => new ProfileSnapshot
                    {
                        Aa = p.antialiasing.settings,
                        Bloom = p.bloom.settings,
                        ColorGrading = p.colorGrading.settings,
                        ChromaticAberration = p.chromaticAberration.settings,
                        MotionBlur = p.motionBlur.settings
                    });

                    // SSR - off while the native ray-traced reflections are active.
                    if (GraphicsConfig.EnableScreenSpaceReflections.Value && !Native.RtShadows.ReflectionsActive)
                    {
                        profile.screenSpaceReflection.enabled = true;
                        // The settings are structs: edits go into a copy that must be written
                        // back, or they are lost.
                        ScreenSpaceReflectionModel.Settings ssr = profile.screenSpaceReflection.settings;
                        ssr.reflection.reflectionQuality = GraphicsConfig.SSRQuality.Value;
                        ssr.reflection.iterationCount = GraphicsConfig.SSRIterationCount.Value;
                        ssr.reflection.stepSize = GraphicsConfig.SSRStepSize.Value;
                        ssr.reflection.maxDistance = GraphicsConfig.SSRMaxDistance.Value;
                        ssr.reflection.reflectionBlur = GraphicsConfig.SSRReflectionBlur.Value;
                        ssr.reflection.reflectBackfaces = GraphicsConfig.SSRReflectBackfaces.Value;
                        ssr.intensity.reflectionMultiplier = GraphicsConfig.SSRReflectionMultiplier.Value;
                        profile.screenSpaceReflection.settings = ssr;
                    }
                    else
                    {
                        profile.screenSpaceReflection.enabled = false;
                    }

                    // --- Anti-Aliasing ---
                    // The post-stack AA runs as PostStackAaWanted decides; unless the mode is off, its method
                    // follows the chosen mode. Tuning starts from the snapshot and is only overridden on request.
                    bool overrideAaTuning = GraphicsConfig.OverrideAaTuning.Value;
                    AntialiasingModel.Settings aaTemplate = profile.antialiasing.settings;
                    // Tuning is reset to the snapshot every pass, so switching OverrideAaTuning
                    // off undoes earlier overrides without a separate restore path.
                    aaTemplate.fxaaSettings = snap.Aa.fxaaSettings;
                    aaTemplate.taaSettings = snap.Aa.taaSettings;
                    profile.antialiasing.enabled = PostStackAaWanted(out AntialiasingModel.Method aaMethod);
                    // With the mode off the method is left as it was; enabled is already false
                    // from PostStackAaWanted.
                    if (GraphicsConfig.AAMode.Value != GraphicsConfig.AntiAliasingMode.Off)
                        aaTemplate.method = aaMethod;
                    if (overrideAaTuning && GraphicsConfig.AAMode.Value == GraphicsConfig.AntiAliasingMode.FXAA)
                    {
                        aaTemplate.fxaaSettings.preset = GraphicsConfig.FxaaQuality.Value;
                    }
                    else if (overrideAaTuning && GraphicsConfig.AAMode.Value == GraphicsConfig.AntiAliasingMode.TAA)
                    {
                        aaTemplate.taaSettings.jitterSpread = GraphicsConfig.TaaJitterSpread.Value;
                        aaTemplate.taaSettings.sharpen = GraphicsConfig.TaaSharpen.Value;
                        aaTemplate.taaSettings.stationaryBlending = GraphicsConfig.TaaStationaryBlending.Value;
                        aaTemplate.taaSettings.motionBlending = GraphicsConfig.TaaMotionBlending.Value;
                    }
                    profile.antialiasing.settings = aaTemplate;

                    // --- Bloom (only while the game has the slot enabled) ---
                    if (GraphicsConfig.OverrideBloom.Value && profile.bloom.enabled)
                    {
                        BloomModel.Settings bloom = profile.bloom.settings;
                        bloom.bloom.intensity = GraphicsConfig.BloomIntensity.Value;
                        bloom.bloom.threshold = GraphicsConfig.BloomThreshold.Value;
                        bloom.bloom.softKnee = GraphicsConfig.BloomSoftKnee.Value;
                        bloom.bloom.radius = GraphicsConfig.BloomRadius.Value;
                        profile.bloom.settings = bloom;
                        snap.BloomApplied = true;
                    }
                    else if (snap.BloomApplied || SettingsGuard.Active)
                    {
                        profile.bloom.settings = snap.Bloom; // restore vanilla
                        snap.BloomApplied = false;
                    }

                    // --- Color grading (tonemapper/exposure/contrast/saturation/temperature) ---
                    if (GraphicsConfig.OverrideColorGrading.Value && profile.colorGrading.enabled)
                    {
                        ColorGradingModel.Settings grading = profile.colorGrading.settings;
                        grading.tonemapping.tonemapper = GraphicsConfig.TonemapperMode.Value;
                        grading.basic.postExposure = GraphicsConfig.PostExposureEV.Value;
                        grading.basic.contrast = GraphicsConfig.ColorContrast.Value;
                        grading.basic.saturation = GraphicsConfig.ColorSaturation.Value;
                        grading.basic.temperature = GraphicsConfig.ColorTemperature.Value;
                        profile.colorGrading.settings = grading;
                        snap.GradingApplied = true;
                    }
                    else if (snap.GradingApplied || SettingsGuard.Active)
                    {
                        profile.colorGrading.settings = snap.ColorGrading;
                        snap.GradingApplied = false;
                    }

                    // --- Chromatic aberration ---
                    if (GraphicsConfig.OverrideChromaticAberration.Value)
                    {
                        ChromaticAberrationModel.Settings ca = profile.chromaticAberration.settings;
                        ca.intensity = GraphicsConfig.ChromaticAberrationIntensity.Value;
                        profile.chromaticAberration.settings = ca;
                        snap.ChromaticApplied = true;
                    }
                    else if (snap.ChromaticApplied || SettingsGuard.Active)
                    {
                        profile.chromaticAberration.settings = snap.ChromaticAberration;
                        snap.ChromaticApplied = false;
                    }

                    // --- Motion blur ---
                    if (GraphicsConfig.OverrideMotionBlur.Value)
                    {
                        MotionBlurModel.Settings mb = profile.motionBlur.settings;
                        mb.shutterAngle = GraphicsConfig.MotionBlurShutterAngle.Value;
                        mb.sampleCount = GraphicsConfig.MotionBlurSampleCount.Value;
                        mb.frameBlending = GraphicsConfig.MotionBlurFrameBlending.Value;
                        profile.motionBlur.settings = mb;
                        snap.MotionBlurApplied = true;
                    }
                    else if (snap.MotionBlurApplied || SettingsGuard.Active)
                    {
                        profile.motionBlur.settings = snap.MotionBlur;
                        snap.MotionBlurApplied = false;
                    }

                    // Let the guard remember the values just written.
                    SettingsGuard.RememberPostValues(profile);
                }

                // AO - only while the effect is enabled.
                AmplifyOcclusionEffect ao = camEffects.GetComponent<AmplifyOcclusionEffect>();
                if (ao != null && ao.enabled)
                {
                    ao.SampleCount = GraphicsConfig.AOSampleCount.Value;
                    // "Full" = full internal resolution; Downsample is the inverse flag.
                    ao.Downsample = !GraphicsConfig.AOFullResolution.Value;
                    // Intensity goes through the shared applier in GraphicsSettingsPatches.
                    Patches.GraphicsSettingsPatches.ApplyAoIntensity(ao);
                    ao.Radius = GraphicsConfig.AORadius.Value;
                    ao.PowerExponent = GraphicsConfig.AOPowerExponent.Value;
                }

                // --- Sun shafts (volumetric god rays): intensity/blur on the game's own component ---
                ApplySunShafts(camEffects);

                if (IsVerbose)
                {
                    VerboseLog($"[CameraEffects] SSR={(GraphicsConfig.EnableScreenSpaceReflections.Value ? "ON" : "OFF")} ({GraphicsConfig.SSRIterationCount.Value} steps), " +
                              $"AA={GraphicsConfig.AAMode.Value}, AOFullRes={GraphicsConfig.AOFullResolution.Value} ({GraphicsConfig.AOSampleCount.Value}), AOIntensity={GraphicsConfig.AOIntensity.Value:F2}");
                }
            }
            catch (System.Exception ex) { Plugin.LogWarning($"[CameraEffects] Error applying camera effects: {ex.Message}"); }
        }

        /// <summary>Whether the post-stack AA should run, and the method that fits the chosen mode.
        /// Off when the mode is off, the native upscaler runs, or the game's own AA setting is off.</summary>
        public static bool PostStackAaWanted(out AntialiasingModel.Method method)
        {
            // Any mode other than FXAA maps to TAA; the method is only used when the mode is not
            // Off.
            method = GraphicsConfig.AAMode.Value == GraphicsConfig.AntiAliasingMode.FXAA ? AntialiasingModel.Method.Fxaa : AntialiasingModel.Method.Taa;
            if (GraphicsConfig.AAMode.Value == GraphicsConfig.AntiAliasingMode.Off || Native.NativeUpscaler.IsActive) return false;
            GraphicsSettingsManager gsm = GraphicsSettingsManager.Instance;
            // With no settings manager yet, the game's AA switch cannot be read and the mod's
            // choice stands.
            return gsm == null || gsm.ActiveSettings.m_antiAliasing;
        }

        // The game's SunShafts type is looked up by name among the loaded assemblies, once.
        private static System.Type s_sunShaftType;
        private static FieldInfo s_sunShaftIntensityField;
        private static FieldInfo s_sunShaftRadiusField;
        private static bool s_sunShaftLookedUp;

        private static void ApplySunShafts(CameraEffects camEffects)
        {
            // Set before searching so a failed lookup is not repeated every pass; the god-ray
            // dials stay inactive for the session.
            if (!s_sunShaftLookedUp)
            {
                s_sunShaftLookedUp = true;
                foreach (var asm in System.AppDomain.CurrentDomain.GetAssemblies())
                {
                    System.Type[] types;
                    // A partly loadable assembly still yields the types it could load; missing
                    // entries come back as null and are skipped below.
                    try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException ex) { types = ex.Types; }
                    foreach (var t in types)
                        if (t != null && t.Name == "SunShafts" && typeof(UnityEngine.Component).IsAssignableFrom(t))
                        {
                            s_sunShaftType = t;
                            break;
                        }
                    // The first match by name wins.
                    if (s_sunShaftType != null) break;
                }
                if (s_sunShaftType != null)
                {
                    s_sunShaftIntensityField = s_sunShaftType.GetField("sunShaftIntensity");
                    s_sunShaftRadiusField = s_sunShaftType.GetField("sunShaftBlurRadius");
                }
                else
                {
                    Plugin.LogWarning("[CameraEffects] SunShafts component type not found; the god-ray dials are inactive.");
                }
            }
            if (s_sunShaftType == null) return;
            Component sun = camEffects.GetComponent(s_sunShaftType);
            // Only while the effect is enabled.
            if (sun is Behaviour sb && sb.enabled)
            {
                // The null-conditional keeps a missing field from stopping the other one.
                s_sunShaftIntensityField?.SetValue(sun, GraphicsConfig.SunShaftsIntensity.Value);
                s_sunShaftRadiusField?.SetValue(sun, GraphicsConfig.SunShaftsBlurRadius.Value);
            }
        }

        // Grass is rebuilt once, after changes have settled for ClutterRebuildDelay, instead of on every change.
        private const float ClutterRebuildDelay = 0.5f;
        private static bool s_clutterDirty;
        private static float s_clutterChangedAt;

        public static void ApplyClutter(ClutterSystem clutter)
        {
            if (clutter == null || !GraphicsConfig.MasterEnable.Value) return;
            try
            {
                float newDistance = GraphicsConfig.ClutterDistance.Value;
                float newScale = GraphicsConfig.ClutterDensityScale.Value;

                // Comparing with a slight difference to prevent infinite loop from minor floating point divergence.
                if (Mathf.Abs(clutter.m_distance - newDistance) > 0.5f || Mathf.Abs(clutter.m_amountScale - newScale) > 0.05f)
                {
                    clutter.m_distance = newDistance;
                    clutter.m_amountScale = newScale;
                    // Instanced grass fades by its own LOD distance: raise it along with the slider.
                    ApplyGrassFadeDistance(clutter, newDistance);
                    s_clutterDirty = true;
                    s_clutterChangedAt = Time.unscaledTime;
                }

                // Debounced rebuild: settle all changes over 0.5s with only a single ClearAll() call.
                if (s_clutterDirty && Time.unscaledTime - s_clutterChangedAt >= ClutterRebuildDelay)
                {
                    s_clutterDirty = false;
                    // Clears all patches so they are regenerated with the new distance and
                    // density.
                    clutter.ClearAll();
                    if (IsVerbose) VerboseLog($"[ClutterSystem] Rebuilt grass for distance {newDistance:F0}m, density {newScale:F2}x");
                }
            }
            catch (System.Exception ex) { Plugin.LogWarning($"[ClutterSystem] Error applying foliage: {ex.Message}"); }
        }

        // Raises each instanced clutter prefab's LOD fade distance to the grass distance minus half a patch.
        // The base is cached per prefab, so the slider can grow and shrink freely without going below vanilla.
        private static void ApplyGrassFadeDistance(ClutterSystem clutter, float grassDistance)
        {
            // Example: grass distance 80 m with a patch size of 10 m gives 75 m; a prefab whose
            // vanilla fade was 90 m keeps 90 m.
            float maxDist = grassDistance - clutter.m_grassPatchSize / 2f;
            foreach (var ci in clutter.m_clutter)
            {
                if (ci == null || !ci.m_instanced || ci.m_prefab == null) continue;
                var ir = ci.m_prefab.GetComponent<InstanceRenderer>();
                if (ir == null) continue;
                var baseBox = s_grassLodBase.GetValue(ir, r => new FloatBox { Value = r.m_lodMaxDistance });
                ir.m_lodMaxDistance = Mathf.Max(baseBox.Value, maxDist);
            }
        }

        public static void ApplyGameCamera(GameCamera cam)
        {
            if (cam == null) return;

            // CameraDials applies the camera settings; only the first failure is logged.
            try { CameraDials.Apply(cam); }
            catch (System.Exception ex) { if (!s_cameraDialsFailed) { s_cameraDialsFailed = true; Plugin.LogWarning($"[GameCamera] Error applying game camera settings (further errors are not logged): {ex.Message}"); } }
        }

        private static bool s_cameraDialsFailed;

        public static void ApplySmoke()
        {
            try
            {
                if (SmokeRenderer.Instance != null)
                {
                    SmokeRenderer.Instance.m_smokeBallSize = GraphicsConfig.SmokePuffSize.Value;
                    VerboseLog($"[Smoke] SmokeBallSize={SmokeRenderer.Instance.m_smokeBallSize:F1}m");
                }
            }
            catch (System.Exception ex) { Plugin.LogWarning($"[Smoke] Error applying smoke settings: {ex.Message}"); }
        }

        // Destroyed scalers are pruned on registration once the set passes a high-water mark.
        private static int s_scalerPruneAt = 256;

        /// <summary>Brings a newly registered VFX scaler to the current dial value, remembering its vanilla intensity.</summary>
        public static void RegisterScaler(ParticleIntensityScaler scaler)
        {
            if (scaler == null) return;
            s_scalers.Add(scaler);
            // Prunes only at the high-water mark, then doubles it from the survivors (at least
            // 256), so registration stays amortised constant time. Example: 300 live after pruning
            // puts the next prune at 600.
            if (s_scalers.Count >= s_scalerPruneAt)
            {
                s_scalers.RemoveWhere(s => s == null);
                s_scalerPruneAt = System.Math.Max(256, s_scalers.Count * 2);
            }
            // A registration treats the scaler's current intensity as its vanilla base, even if it
            // was registered before.
            s_scalerBase.Remove(scaler);
            ApplyVfxTo(scaler);
        }

        /// <summary>Drops the remembered base of a scaler and reapplies the dial on its current intensity.</summary>
        public static void RebaseScaler(ParticleIntensityScaler scaler)
        {
            if (scaler == null) return;
            s_scalerBase.Remove(scaler);
            ApplyVfxTo(scaler);
        }

        private static void ApplyVfxTo(ParticleIntensityScaler scaler)
        {
            if (scaler == null || !GraphicsConfig.MasterEnable.Value) return;
            var baseBox = s_scalerBase.GetValue(scaler, s => new FloatBox { Value = s.intensity });
            // A zero base stays zero; live ones are dialled against their own vanilla value.
            float target = baseBox.Value <= 0f ? 0f : baseBox.Value * GraphicsConfig.SpiritVfxIntensity.Value;
            // Skips the apply call when nothing would change, so repeated passes do not re-push
            // unchanged values.
            if (!Mathf.Approximately(scaler.intensity, target))
            {
                scaler.intensity = target;
                scaler.ApplyIntensity();
            }
        }

        public static void ApplyVFX()
        {
            try
            {
                int count = 0;
                System.Collections.Generic.List<ParticleIntensityScaler> dead = null;
                foreach (var scaler in s_scalers)
                {
                    // Removal is deferred to after the loop, because a HashSet cannot be modified
                    // while it is being enumerated.
                    if (scaler == null) { (dead ?? (dead = new System.Collections.Generic.List<ParticleIntensityScaler>())).Add(scaler); continue; }
                    ApplyVfxTo(scaler);
                    count++;
                }
                if (dead != null) foreach (var d in dead) s_scalers.Remove(d);
                VerboseLog($"[Item VFX] {count} glow-particle scalers at {GraphicsConfig.SpiritVfxIntensity.Value:F2}x");
            }
            catch (System.Exception ex) { Plugin.LogWarning($"[Item VFX] Error applying VFX: {ex.Message}"); }
        }

        public static void ApplyRenderScale()
        {
            // The native upscaler owns the internal scale while it runs: hands off.
            if (Native.NativeUpscaler.IsActive) return;
            // Master switched off: the game's own 3D resolution setting stays in charge.
            if (!GraphicsConfig.MasterEnable.Value) return;

            // At 100% the game's own 3D resolution setting is handed back; otherwise GameFrameBuffer
            // renders the 3D view at the chosen percentage of the screen height.
            try
            {
                int percent = GraphicsConfig.CustomRenderScalePercent.Value;
                if (percent == 100)
                {
                    // Only hands back if the mod set the scale itself; otherwise the game's value
                    // was never overridden and stays untouched.
                    if (s_renderScaleOwned)
                    {
                        s_renderScaleOwned = false;
                        GraphicsSettingsManager gsm = GraphicsSettingsManager.Instance;
                        if (gsm != null)
                        {
                            GraphicsSettingsState set = gsm.ActiveSettings;
                            GraphicsSettingsManager.ApplyTargetResolutionSetting(
                                GraphicsSettingsManager.ScaleTarget3DResolutionByCurrentRenderingArea(set.m_target3DResolutionVertical),
                                set.m_upscalingAlgorithm);
                        }
                    }
                    if (IsVerbose) VerboseLog("[RenderScale] 100%: the game's own 3D resolution setting is in charge");
                    return;
                }

                // Returns before s_renderScaleOwned is set, so a later 100% does not hand back a
                // resolution the mod never took.
                if (!GameFrameBuffer.Available) return;   // engine not installed: game's own 3D resolution setting stands in.
                GameFrameBuffer.AutoTarget = false;
                // Example: 1440 rows at 75% gives 1080 rows; at 150%, 2160 rows.
                GameFrameBuffer.TargetVertical = (uint)Mathf.RoundToInt(Screen.height * (percent / 100f));
                s_renderScaleOwned = true;
                if (IsVerbose) VerboseLog($"[RenderScale] Internal 3D scale {percent}% = {GameFrameBuffer.TargetVertical}p");
            }
            catch (System.Exception ex) { Plugin.LogWarning($"[RenderScale] Error applying RenderScale: {ex.Message}"); }
        }

        // After the native upscaler: the game's own 3D resolution value comes back,
        // unless a custom percentage is set, which is reapplied instead.
        private static bool s_renderScaleOwned;
        public static void RestoreRenderScale()
        {
            try
            {
                // A custom percentage stays in force after the upscaler stops; only at 100%, or with
                // the master switch off, is the game's own resolution put back.
                if (GraphicsConfig.MasterEnable.Value && GraphicsConfig.CustomRenderScalePercent.Value != 100)
                {
                    ApplyRenderScale();   // the custom percentage stays with the engine.
                    return;
                }
                s_renderScaleOwned = false;
                GraphicsSettingsManager gsm = GraphicsSettingsManager.Instance;
                if (gsm != null)
                {
                    GraphicsSettingsState set = gsm.ActiveSettings;
                    GraphicsSettingsManager.ApplyTargetResolutionSetting(
                        GraphicsSettingsManager.ScaleTarget3DResolutionByCurrentRenderingArea(set.m_target3DResolutionVertical),
                        set.m_upscalingAlgorithm);
                }
                else if (GameFrameBuffer.Available)
                {
                    // Used only when no settings manager exists; leaves the target to
                    // GameFrameBuffer with this maximum value.
                    GameFrameBuffer.TargetVertical = uint.MaxValue;
                }
            }
            catch (System.Exception ex) { Plugin.LogWarning($"[RenderScale] Could not hand the 3D resolution back after the upscaler: {ex.Message}"); }
        }

        private static bool IsVerbose => GraphicsConfig.VerboseLogging.Value;
    }
}
