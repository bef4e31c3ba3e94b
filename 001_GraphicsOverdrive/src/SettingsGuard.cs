/*
 * Keeps the game camera's post-processing, ambient occlusion, quality settings and camera effects
 * at set values while exclusive control is on, undoing whatever else changed them. Capture records
 * the game's behaviour, profile and the fixed models' on/off state from the first camera seen, and
 * RememberPostValues records the stock effect settings the game writes into that profile.
 * BeforeMainCameraCull then compares everything against those records every frame and writes back
 * any difference. It sweeps for foreign camera effects every 60 frames. Tick watches the on/off
 * switch and re-enables the effects the sweep disabled once control goes off. Each write-back goes
 * through Corrected, which counts it by name and logs only the first.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.PostProcessing;

namespace GraphicsOverdrive
{
    // Exclusive control. One switch that declares this mod the sole owner of the render settings:
    // a post-processing profile swapped in by another mod is put back, the stock effects and the
    // quality settings are held at their values, and a second, foreign ambient occlusion,
    // anti-aliasing or screen-space reflection effect on the game's camera is switched off.
    // Every correction is counted per setting.
    public static class SettingsGuard
    {
        // Display names for the profile's fixed models, in the order FixedModels returns them.
        private static readonly string[] s_fixedModelNames =
        {
            "Post-stack fog", "Post-stack ambient occlusion (a second AO on top of the game's)",
            "Post-stack depth of field", "Eye adaptation", "Color grading on/off", "User LUT", "Film grain",
            "Vignette", "Dithering"
        };

        // What exclusive control corrected: setting name -> how many corrections this session.
        private static readonly Dictionary<string, int> s_corrections = new Dictionary<string, int>();

        /// <summary>
        /// Foreign effects this class switched off, kept so Tick can switch them back on; a
        /// behaviour is added only once even if it is swept off again after another mod re-enables
        /// it.
        /// </summary>
        private static readonly List<Behaviour> s_disabledForeign = new List<Behaviour>();
        /// <summary>
        /// Non-duplicating foreign effects already logged, so each is reported once per captured
        /// camera; Capture clears it.
        /// </summary>
        private static readonly HashSet<Behaviour> s_reportedForeign = new HashSet<Behaviour>();
        /// <summary>
        /// Unity message names; a type declaring any of them counts as drawing on the camera in
        /// DrawsOnCamera.
        /// </summary>
        private static readonly string[] s_renderHooks =
        {
            "OnRenderImage", "OnPreRender", "OnPostRender", "OnPreCull", "OnRenderObject", "OnWillRenderObject"
        };
        /// <summary>
        /// Per-type result of DrawsOnCamera, filled on first lookup and never cleared.
        /// </summary>
        private static readonly Dictionary<Type, bool> s_drawsOnCamera = new Dictionary<Type, bool>();

        private static PostProcessingBehaviour s_behaviour;
        private static PostProcessingProfile s_gameProfile;
        /// <summary>
        /// Index i here, in s_fixedEnabled and in s_fixedModelNames refers to the same model, so
        /// the three arrays must keep the order FixedModels uses.
        /// </summary>
        private static PostProcessingModel[] s_fixedModels;
        private static bool[] s_fixedEnabled;
        /// <summary>
        /// False until RememberPostValues sees the captured profile; reset by Capture so a new
        /// camera is never judged against the previous camera's values.
        /// </summary>
        private static bool s_postValuesKnown;
        private static AntialiasingModel.Settings s_aa;
        private static ScreenSpaceReflectionModel.Settings s_ssr;
        private static BloomModel.Settings s_bloom;
        private static ColorGradingModel.Settings s_grading;
        private static ChromaticAberrationModel.Settings s_ca;
        private static MotionBlurModel.Settings s_mb;
        /// <summary>
        /// Gates the cascade-split and MSAA holds in KeepQuality; until CaptureStartupValues runs
        /// there is nothing to hold them to.
        /// </summary>
        private static bool s_startupCaptured;
        private static float s_cascade2Split;
        private static Vector3 s_cascade4Split;
        private static int s_msaa;
        /// <summary>
        /// The frame at or after which the next sweep runs; 0 makes the very next
        /// BeforeMainCameraCull sweep.
        /// </summary>
        private static int s_nextSweepFrame;
        /// <summary>
        /// Starts false, so the first Tick with control on counts as a switch-on and schedules an
        /// immediate sweep.
        /// </summary>
        private static bool s_wasActive;
        private static string s_otherGraphicsMods;
        private static bool s_otherModsLogged;

        /// <summary>
        /// The order here fixes the order of s_fixedModelNames.
        /// </summary>
        static PostProcessingModel[] FixedModels(PostProcessingProfile p)
        {
            return new PostProcessingModel[]
            {
                p.fog, p.ambientOcclusion, p.depthOfField, p.eyeAdaptation, p.colorGrading, p.userLut, p.grain,
                p.vignette, p.dithering
            };
        }

        /// <summary>
        /// Both config switches must be on; either one off turns every hold and sweep off.
        /// </summary>
        public static bool Active =>
            GraphicsConfig.MasterEnable.Value && GraphicsConfig.ExclusiveControl.Value;

        /// <summary>
        /// Exposes the live dictionary, so readers see counts as they grow.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, int>> Corrections => s_corrections;

        // The other mods that installed a Harmony patch on a game graphics type, by display name, found once.
        public static string OtherGraphicsMods => s_otherGraphicsMods ?? (s_otherGraphicsMods = FindOtherGraphicsMods());

        // The game's own cascade splits and MSAA level, held from then on.
        public static void CaptureStartupValues()
        {
            // Whatever the quality settings are at the moment of this call become the held values;
            // calling it again replaces them.
            s_cascade2Split = QualitySettings.shadowCascade2Split;
            s_cascade4Split = QualitySettings.shadowCascade4Split;
            s_msaa = QualitySettings.antiAliasing;
            s_startupCaptured = true;
        }

        // Remembers the post-processing behaviour and profile of the game's camera.
        public static void OnCameraEffectsAwake(CameraEffects effects)
        {
            // A null CameraEffects or one without a behaviour or profile leaves the captured state
            // untouched.
            PostProcessingBehaviour pp = effects != null ? effects.GetComponent<PostProcessingBehaviour>() : null;
            if (pp == null || pp.profile == null) return;
            Capture(pp, pp.profile);
        }

        // Starts over on a new camera: its profile and the fixed models' on/off state.
        static void Capture(PostProcessingBehaviour pp, PostProcessingProfile profile)
        {
            s_behaviour = pp;
            s_gameProfile = profile;
            s_fixedModels = FixedModels(profile);
            // A snapshot: from now on any change to these switches, by anyone, is reverted by
            // KeepEnabled until the next Capture.
            s_fixedEnabled = s_fixedModels.Select(m => m.enabled).ToArray();
            // The new profile's stock settings are not yet known, so drift checks wait for
            // RememberPostValues.
            s_postValuesKnown = false;
            s_disabledForeign.Clear();
            s_reportedForeign.Clear();
            s_nextSweepFrame = 0;
        }

        // With control on, a profile swapped in by another mod is put back to the game's.
        public static PostProcessingProfile ReclaimProfile(PostProcessingBehaviour pp)
        {
            // Two cases are left alone: nothing captured yet, in which case the first behaviour
            // with a profile is captured and becomes the game's, and any behaviour other than the
            // captured one.
            if (s_gameProfile == null || !ReferenceEquals(pp, s_behaviour))
            {
                if (pp.profile != null && s_gameProfile == null) Capture(pp, pp.profile);
                return pp.profile;
            }

            // With control off, a swapped profile stays on the camera; it is reclaimed the first
            // frame control is on again.
            if (Active && !ReferenceEquals(pp.profile, s_gameProfile)) ReplaceProfile(pp);
            return pp.profile;
        }

        // Records the settings the game writes into its own profile as the current ones.
        public static void RememberPostValues(PostProcessingProfile profile)
        {
            // Writes into any other profile are ignored, so only the game's profile defines the
            // values to hold.
            if (!ReferenceEquals(profile, s_gameProfile)) return;
            s_aa = profile.antialiasing.settings;
            s_ssr = profile.screenSpaceReflection.settings;
            s_bloom = profile.bloom.settings;
            s_grading = profile.colorGrading.settings;
            s_ca = profile.chromaticAberration.settings;
            s_mb = profile.motionBlur.settings;
            s_postValuesKnown = true;
        }

        // When exclusive control goes off, the effects it switched off are switched back on; when it
        // goes on, the next sweep runs right away.
        public static void Tick()
        {
            // Only an on/off transition does anything; an unchanged state returns at once.
            bool active = Active;
            if (active == s_wasActive) return;
            s_wasActive = active;
            if (!active)
            {
                // The null check skips behaviours that were destroyed since they were switched
                // off.
                foreach (Behaviour behaviour in s_disabledForeign)
                    if (behaviour != null) behaviour.enabled = true;
                s_disabledForeign.Clear();
            }
            else
            {
                // Forces a sweep on the next cull instead of waiting out the remaining frames.
                s_nextSweepFrame = 0;
            }
        }

        // Frames between two sweeps for foreign camera effects (about once a second at 60 fps).
        private const int SweepEveryFrames = 60;

        // Right before the game's camera is culled, every frame: while exclusive control is on,
        // whatever another mod (or a late game setter) changed among the settings this mod has a
        // dial for is put back.
        public static void BeforeMainCameraCull(PostProcessingBehaviour pp)
        {
            if (pp == null || !Active) return;
            // This call can also replace a swapped profile, so the profile used below is already
            // the game's one.
            PostProcessingProfile profile = ReclaimProfile(pp);
            // Only the game's camera is held; the profile of any other behaviour is left alone.
            if (!ReferenceEquals(pp, s_behaviour) || profile == null) return;

            // Each fixed model is held at its on/off state from capture time, not at a configured
            // value.
            for (int i = 0; i < s_fixedModels.Length; i++)
                KeepEnabled(s_fixedModels[i], s_fixedEnabled[i], s_fixedModelNames[i]);

            // Drift is judged only against values the game's profile was given by this mod.
            if (s_postValuesKnown && PostValuesDrifted(profile, out string what))
            {
                // All six groups are written back together, though only the first drifted group,
                // in PostValuesDrifted's check order, is named in the correction.
                profile.antialiasing.settings = s_aa;
                profile.screenSpaceReflection.settings = s_ssr;
                profile.bloom.settings = s_bloom;
                profile.colorGrading.settings = s_grading;
                profile.chromaticAberration.settings = s_ca;
                profile.motionBlur.settings = s_mb;
                Corrected(what, "was changed, GraphicsOverdrive's values are back");
            }

            // Without CameraEffects, neither the AO hold nor the foreign-effect sweep can run; the
            // quality, water and terrain holds still do.
            CameraEffects effects = pp.GetComponent<CameraEffects>();
            if (effects != null) KeepAmbientOcclusion(effects, GraphicsSettingsManager.Instance);
            KeepQuality();
            WorldSurfaceDials.KeepWater();
            WorldSurfaceDials.KeepTerrain();

            // Throttled: a sweep at frame 100 sets the next one to frame 160.
            if (effects != null && Time.frameCount >= s_nextSweepFrame)
            {
                s_nextSweepFrame = Time.frameCount + SweepEveryFrames;
                SweepForeignCameraEffects(effects);
            }
        }

        static void ReplaceProfile(PostProcessingBehaviour pp)
        {
            // The swapped-in profile's name is kept only for the log message before it is dropped
            // from the camera.
            string other = pp.profile != null ? pp.profile.name : "none";
            pp.profile = s_gameProfile;
            Corrected("Post-processing profile", $"another profile ('{other}') was put on the camera; the game's own profile is drawn again, the other one is not");
        }

        static void KeepEnabled(PostProcessingModel model, bool wanted, string name)
        {
            // An unchanged switch records no correction.
            if (model.enabled == wanted) return;
            model.enabled = wanted;
            Corrected(name, wanted ? "was switched off, switched back on" : "was switched on, switched back off");
        }

        // A mod that changes a stock effect's settings in place: the profile's values no longer equal
        // the ones the game wrote.
        static bool PostValuesDrifted(PostProcessingProfile p, out string what)
        {
            // Only the fields listed below are compared; a change elsewhere in these settings goes
            // unnoticed until some listed field also drifts, and then everything is written back.
            AntialiasingModel.Settings aa = p.antialiasing.settings;
            if (aa.fxaaSettings.preset != s_aa.fxaaSettings.preset
                || aa.taaSettings.jitterSpread != s_aa.taaSettings.jitterSpread
                || aa.taaSettings.sharpen != s_aa.taaSettings.sharpen
                || aa.taaSettings.stationaryBlending != s_aa.taaSettings.stationaryBlending
                || aa.taaSettings.motionBlending != s_aa.taaSettings.motionBlending)
            { what = "Anti-aliasing tuning"; return true; }

            // The reflection sub-settings are compared field by field, plus two fields of the
            // intensity block.
            ScreenSpaceReflectionModel.ReflectionSettings ssr = p.screenSpaceReflection.settings.reflection;
            ScreenSpaceReflectionModel.ReflectionSettings gameSsr = s_ssr.reflection;
            if (ssr.reflectionQuality != gameSsr.reflectionQuality
                || ssr.iterationCount != gameSsr.iterationCount
                || ssr.stepSize != gameSsr.stepSize
                || ssr.maxDistance != gameSsr.maxDistance
                || ssr.reflectionBlur != gameSsr.reflectionBlur
                || ssr.reflectBackfaces != gameSsr.reflectBackfaces
                || ssr.blendType != gameSsr.blendType
                || p.screenSpaceReflection.settings.intensity.reflectionMultiplier != s_ssr.intensity.reflectionMultiplier
                || p.screenSpaceReflection.settings.intensity.fadeDistance != s_ssr.intensity.fadeDistance)
            { what = "Screen-space reflection settings"; return true; }

            BloomModel.BloomSettings bloom = p.bloom.settings.bloom;
            if (bloom.intensity != s_bloom.bloom.intensity
                || bloom.threshold != s_bloom.bloom.threshold
                || bloom.softKnee != s_bloom.bloom.softKnee
                || bloom.radius != s_bloom.bloom.radius)
            { what = "Bloom settings"; return true; }

            ColorGradingModel.Settings grading = p.colorGrading.settings;
            if (grading.tonemapping.tonemapper != s_grading.tonemapping.tonemapper
                || grading.basic.postExposure != s_grading.basic.postExposure
                || grading.basic.contrast != s_grading.basic.contrast
                || grading.basic.saturation != s_grading.basic.saturation
                || grading.basic.temperature != s_grading.basic.temperature)
            { what = "Color grading settings"; return true; }

            // Checks run in a fixed order and stop at the first difference, so a profile with
            // several drifted groups reports only the earliest.
            if (p.chromaticAberration.settings.intensity != s_ca.intensity)
            { what = "Chromatic aberration strength"; return true; }

            // Motion blur is the last group; when it matches too, nothing has drifted.
            MotionBlurModel.Settings blur = p.motionBlur.settings;
            if (blur.shutterAngle != s_mb.shutterAngle
                || blur.sampleCount != s_mb.sampleCount
                || blur.frameBlending != s_mb.frameBlending)
            { what = "Motion blur settings"; return true; }

            // On no drift, what is null and the caller does not use it.
            what = null;
            return false;
        }

        // The game's own switch: off when the SSAO setting is off or when ray-traced shadows' GI is
        // active. While on, the AO settings are held at this mod's values.
        static void KeepAmbientOcclusion(CameraEffects effects, GraphicsSettingsManager manager)
        {
            // No AO component on the camera means nothing to hold.
            AmplifyOcclusionEffect ao = effects.GetComponent<AmplifyOcclusionEffect>();
            if (ao == null) return;
            // Without the settings manager the on/off switch is not enforced, but the AO settings
            // are still held while AO is on.
            if (manager != null)
            {
                // AO is wanted only when the game's SSAO setting is not Off and the GI flag
                // reports inactive; either condition alone turns it off.
                bool wanted = manager.ActiveSettings.m_ssao != SSAO.Off && !Native.RtShadows.GiActive;
                if (ao.enabled != wanted)
                {
                    ao.enabled = wanted;
                    Corrected("Ambient occlusion on/off", wanted ? "was switched off, switched back on (the game's SSAO setting)" : "was switched on, switched back off (the game's SSAO setting)");
                }
            }

            // A switched-off AO keeps whatever settings it has; the values are held only while it
            // draws.
            if (!ao.enabled) return;
            // Downsample is the inverse of the full-resolution option: full resolution on means
            // Downsample false.
            bool half = !GraphicsConfig.AOFullResolution.Value;
            if (ao.SampleCount != GraphicsConfig.AOSampleCount.Value
                || ao.Downsample != half
                || ao.Radius != GraphicsConfig.AORadius.Value
                || ao.PowerExponent != GraphicsConfig.AOPowerExponent.Value)
            {
                // All four values are written back together when any one of them differs.
                ao.SampleCount = GraphicsConfig.AOSampleCount.Value;
                ao.Downsample = half;
                ao.Radius = GraphicsConfig.AORadius.Value;
                ao.PowerExponent = GraphicsConfig.AOPowerExponent.Value;
                Corrected("Ambient occlusion settings", "were changed, GraphicsOverdrive's values are back");
            }
        }

        // Holds the quality settings at this mod's configured values, and the cascade splits and MSAA
        // at the game's startup values.
        static void KeepQuality()
        {
            // Enum settings go through the int overload as casts; float settings use the tolerant
            // overload.
            Keep("Shadow distance", QualitySettings.shadowDistance, GraphicsConfig.ShadowDistance.Value, v => QualitySettings.shadowDistance = v);
            Keep("Shadow resolution", (int)QualitySettings.shadowResolution, (int)GraphicsConfig.ShadowMapResolution.Value, v => QualitySettings.shadowResolution = (ShadowResolution)v);
            Keep("Shadow cascades", QualitySettings.shadowCascades, GraphicsConfig.ShadowCascades.Value, v => QualitySettings.shadowCascades = v);
            Keep("Shadow near plane offset", QualitySettings.shadowNearPlaneOffset, GraphicsConfig.ShadowNearPlaneOffset.Value, v => QualitySettings.shadowNearPlaneOffset = v);
            Keep("Shadow projection", (int)QualitySettings.shadowProjection, (int)GraphicsConfig.ShadowProjectionMode.Value, v => QualitySettings.shadowProjection = (ShadowProjection)v);
            Keep("Pixel light count", QualitySettings.pixelLightCount, GraphicsConfig.PixelLightCount.Value, v => QualitySettings.pixelLightCount = v);
            Keep("Realtime reflection probes", QualitySettings.realtimeReflectionProbes, GraphicsConfig.RealtimeReflectionProbes.Value, v => QualitySettings.realtimeReflectionProbes = v);
            Keep("LOD bias", QualitySettings.lodBias, GraphicsConfig.LodBias.Value, v => QualitySettings.lodBias = v);
            Keep("Maximum LOD level", QualitySettings.maximumLODLevel, GraphicsConfig.MaximumLodLevel.Value, v => QualitySettings.maximumLODLevel = v);
            Keep("LOD cross-fade", QualitySettings.enableLODCrossFade, GraphicsConfig.EnableLodCrossFade.Value, v => QualitySettings.enableLODCrossFade = v);
            Keep("Soft particles", QualitySettings.softParticles, GraphicsConfig.SoftParticles.Value, v => QualitySettings.softParticles = v);
            Keep("Particle raycast budget", QualitySettings.particleRaycastBudget, GraphicsConfig.ParticleRaycastBudget.Value, v => QualitySettings.particleRaycastBudget = v);
            // Held at the value DisplayPacing reports, not at a config entry.
            Keep("Max queued frames", QualitySettings.maxQueuedFrames, DisplayPacing.QueuedFrames, v => QualitySettings.maxQueuedFrames = v);
            Keep("Anisotropic filtering", (int)QualitySettings.anisotropicFiltering, (int)GraphicsConfig.AnisotropicMode.Value, v => QualitySettings.anisotropicFiltering = (AnisotropicFiltering)v);
            // A mipmap limit of 0 means full-resolution textures; with the option off the limit is
            // not held at all.
            if (GraphicsConfig.ForceMaxTextureResolution.Value)
                Keep("Texture resolution (mipmap limit)", QualitySettings.globalTextureMipmapLimit, 0, v => QualitySettings.globalTextureMipmapLimit = v);
            if (s_startupCaptured)
            {
                // The 2-cascade split is a float and uses the tolerant compare in Keep.
                Keep("Shadow cascade split (2 cascades)", QualitySettings.shadowCascade2Split, s_cascade2Split, v => QualitySettings.shadowCascade2Split = v);
                // There is no Vector3 overload of Keep, so the 4-cascade split is compared and
                // written back inline.
                Vector3 split = QualitySettings.shadowCascade4Split;
                if (split != s_cascade4Split)
                {
                    QualitySettings.shadowCascade4Split = s_cascade4Split;
                    Corrected("Shadow cascade split (4 cascades)", $"was {split}, set back to the game's {s_cascade4Split}");
                }

                // Held at the startup MSAA level, so another mod raising it is undone.
                Keep("MSAA (a second AA)", QualitySettings.antiAliasing, s_msaa, v => QualitySettings.antiAliasing = v);
            }
        }

        // Counted per name; the log gets only the first correction of each name.
        // Always returns true.
        public static bool Corrected(string name, string detail)
        {
            // A missing name yields count 0, which makes this the first correction and the only
            // one logged.
            s_corrections.TryGetValue(name, out int count);
            s_corrections[name] = count + 1;
            if (count == 0) Plugin.LogInfo($"[Exclusive control] {name}: {detail} (further corrections of it are counted in the F11 Engine tab, not logged).");
            return true;
        }

        static void Keep(string name, float current, float wanted, Action<float> set)
        {
            // The tolerance scales with the target: wanting 150 allows 0.015, so 150.01 is left
            // alone; wanting 0.5 allows 0.0001.
            if (Mathf.Abs(current - wanted) <= 0.0001f * Mathf.Max(1f, Mathf.Abs(wanted))) return;
            set(wanted);
            Corrected(name, $"was {current:0.###}, set back to {wanted:0.###}");
        }

        static void Keep(string name, int current, int wanted, Action<int> set)
        {
            // Ints and cast enums compare exactly.
            if (current == wanted) return;
            set(wanted);
            Corrected(name, $"was {current}, set back to {wanted}");
        }

        static void Keep(string name, bool current, bool wanted, Action<bool> set)
        {
            // A bool reports only its direction, not the values.
            if (current == wanted) return;
            set(wanted);
            Corrected(name, wanted ? "was switched off, switched back on" : "was switched on, switched back off");
        }

        // An enabled camera effect another mod put on the game's camera that duplicates a dial this mod
        // controls (ambient occlusion, anti-aliasing, screen-space reflection) is switched off; any other
        // foreign effect is logged once and left alone.
        static void SweepForeignCameraEffects(CameraEffects effects)
        {
            // The game's own AO component is skipped by reference; any other AO instance on the
            // camera is foreign.
            AmplifyOcclusionEffect ownAo = effects.GetComponent<AmplifyOcclusionEffect>();
            foreach (Behaviour behaviour in effects.GetComponents<Behaviour>())
            {
                // Disabled behaviours are skipped, so one switched off earlier is not re-counted
                // until something re-enables it.
                if (behaviour == null || !behaviour.enabled || behaviour == ownAo || !IsForeign(behaviour)) continue;
                string kind = DuplicateKind(behaviour);
                // Type and assembly name make the correction name, so each foreign type is counted
                // separately.
                string description = $"{behaviour.GetType().Name} ({behaviour.GetType().Assembly.GetName().Name})";
                if (kind != null)
                {
                    behaviour.enabled = false;
                    // Contains keeps the list free of duplicates when the same behaviour is
                    // switched off more than once.
                    if (!s_disabledForeign.Contains(behaviour)) s_disabledForeign.Add(behaviour);
                    Corrected($"Camera effect {description}", $"another mod's second {kind}, switched off while exclusive control is on");
                }
                else if (s_reportedForeign.Add(behaviour))
                {
                    // Logged once per behaviour because s_reportedForeign.Add returned true only
                    // on first sight.
                    Plugin.LogInfo($"[Exclusive control] Another mod added the camera effect {description}. GraphicsOverdrive has no dial for it and leaves it alone.");
                }
            }
        }

        static bool IsForeign(Behaviour behaviour)
        {
            Type type = behaviour.GetType();
            // Any AO component reaching here is an extra one, since the game's own was excluded by
            // the caller.
            if (type == typeof(AmplifyOcclusionEffect)) return true;
            string assemblyName = type.Assembly.GetName().Name;
            // Types from this mod's assembly, from Unity's assemblies and from the game's
            // assemblies count as native; any other assembly is foreign.
            return type.Assembly != typeof(SettingsGuard).Assembly
                && !assemblyName.StartsWith("assembly_", StringComparison.Ordinal)
                && !assemblyName.StartsWith("UnityEngine", StringComparison.Ordinal)
                && !assemblyName.StartsWith("Unity.", StringComparison.Ordinal)
                && assemblyName != "Assembly-CSharp";
        }

        // What a foreign behaviour duplicates, judged by the words of its type name, and only when its
        // type draws on the camera at all.
        static string DuplicateKind(Behaviour behaviour)
        {
            Type type = behaviour.GetType();
            string name = type.Name;
            // An extra AO component always duplicates, whatever its render hooks.
            if (behaviour is AmplifyOcclusionEffect) return "ambient occlusion";
            // A type without render hooks cannot draw a duplicate pass, so its name is not
            // checked.
            if (!DrawsOnCamera(type)) return null;
            List<string> words = Words(name);
            // Word matches a whole word from Words, ignoring case; Contains matches any substring.
            bool Word(string w) => words.Any(x => string.Equals(x, w, StringComparison.OrdinalIgnoreCase));
            // Names containing Cull or Portal are excluded, so "OcclusionCullingHelper" is not
            // taken for ambient occlusion.
            if ((Contains(name, "Occlusion") && !Contains(name, "Cull") && !Contains(name, "Portal")) || Word("SSAO") || Word("HBAO") || Word("GTAO"))
                return "ambient occlusion";
            // TAA is matched only as a whole word: "TaaPass" splits into Taa and Pass and matches,
            // while "DataView" splits into Data and View and does not.
            if (Contains(name, "Antialias") || Word("FXAA") || Word("SMAA") || Word("TAA") || Contains(name, "TemporalAA"))
                return "anti-aliasing";
            if (Contains(name, "ScreenSpaceReflection") || Word("SSR"))
                return "screen-space reflection pass";
            return null;
        }

        // True when the type, or a base class below MonoBehaviour/Behaviour, declares one of the
        // render hooks. Cached by Type so the reflection runs once per type.
        static bool DrawsOnCamera(Type type)
        {
            // A cached result, true or false, is returned without reflection.
            if (s_drawsOnCamera.TryGetValue(type, out bool known)) return known;
            bool draws = false;
            // The walk stops at MonoBehaviour or Behaviour, so Unity's own base classes are never
            // inspected; the loop also ends as soon as a hook is found.
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && !draws; t = t.BaseType)
            {
                foreach (string hook in s_renderHooks)
                {
                    // DeclaredOnly restricts each lookup to the current level, so every base class
                    // is checked by its own iteration of the loop.
                    if (t.GetMethod(hook,
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly) != null)
                    { draws = true; break; }
                }
            }
            s_drawsOnCamera[type] = draws;
            return draws;
        }

        // "HbaoEffect" -> Hbao, Effect; "SSAOPro" -> SSAO, Pro; "NVIDIA_HBAO" -> NVIDIA, HBAO; "fxaaQuality" -> fxaa, Quality.
        static List<string> Words(string name)
        {
            var words = new List<string>();
            int start = 0;
            // Running i up to name.Length lets the final pass flush the last word.
            for (int i = 1; i <= name.Length; i++)
            {
                // A split happens at an underscore or space, at an upper-case letter after a
                // lower-case letter or digit, or at the last capital of an acronym before a
                // lower-case letter: "Effect2Pass" gives Effect2 and Pass.
                if (i == name.Length || name[i] == '_' || name[i] == ' '
                    || (char.IsUpper(name[i]) && (char.IsLower(name[i - 1]) || char.IsDigit(name[i - 1])
                        || (i + 1 < name.Length && char.IsLower(name[i + 1]) && char.IsUpper(name[i - 1])))))
                {
                    // The trim removes a separator at the start of a word, such as the leading
                    // underscore of "_Blur", which is not a split point at index 0.
                    if (i > start) words.Add(name.Substring(start, i - start).Trim('_', ' '));
                    // A separator is skipped by starting after it; at a case change the capital
                    // begins the next word.
                    start = i < name.Length && (name[i] == '_' || name[i] == ' ') ? i + 1 : i;
                }
            }
            // Drops any piece that was only separators.
            words.RemoveAll(w => w.Length == 0);
            return words;
        }

        /// <summary>
        /// Case-insensitive substring test used by DuplicateKind.
        /// </summary>
        static bool Contains(string text, string part) => text.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;

        static string FindOtherGraphicsMods()
        {
            try
            {
                // A patch counts only when its method is declared directly on one of these types.
                var graphicsTypes = new HashSet<Type>
                {
                    typeof(CameraEffects), typeof(GraphicsSettingsManager), typeof(PostProcessingBehaviour),
                    typeof(AmplifyOcclusionEffect), typeof(ClutterSystem), typeof(UpscaledFrameBuffer), typeof(LightLod)
                };
                var owners = new SortedSet<string>();
                // Reads every Harmony patch in the process, so this sees mods loaded before the
                // first call only; the result is cached afterwards.
                foreach (MethodBase method in Harmony.GetAllPatchedMethods())
                {
                    if (method.DeclaringType == null || !graphicsTypes.Contains(method.DeclaringType)) continue;
                    var info = Harmony.GetPatchInfo(method);
                    if (info == null) continue;
                    foreach (string owner in info.Owners)
                        if (owner != "com.weldevex.graphicsoverdrive") owners.Add(owner);
                }

                // The sorted set orders the list by id; an id that matches a loaded plugin's GUID
                // is shown with the plugin's name, any other id as it is.
                return string.Join(", ", owners.Select(owner =>
                    Chainloader.PluginInfos.TryGetValue(owner, out var info)
                        ? $"{info.Metadata.Name} ({owner})"
                        : owner));
            }
            catch (Exception e)
            {
                // The empty string returned here is not null, so the cached property never retries
                // the search.
                Plugin.LogWarning($"[Exclusive control] Could not list the other graphics mods: {e.Message}");
                return string.Empty;
            }
        }
    }
}
