/*
 * Keeps the game's graphics dials (BepInEx config bindings on GraphicsConfig) in named presets.
 * There are built-in tiers coded here, user presets saved as JSON files in a config folder, and a
 * map from display resolution to preset name stored as one string setting. ApplyPreset wraps each
 * switch in BeginPresetWrite/EndPresetWrite. ApplyPresetCore then either runs a tier method
 * (ResetToBase followed by direct binding writes) or falls back to LoadCustomPreset. It finishes
 * by recording CurrentPreset, calling GraphicsController.ApplyAll and raising
 * TriggerSettingsChanged. Static fields cache the preset folder and track the last screen size,
 * which ApplyLastPresetOnStartup seeds and CheckResolutionChange polls each frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using UnityEngine;
using UnityEngine.PostProcessing;

namespace GraphicsOverdrive.Presets
{
    public static class GraphicPresets
    {
        /// <summary>
        /// Cached folder path, null until the first GetPresetsDirectory call; after that it is
        /// never recomputed, whether it holds the normal path or the fallback one.
        /// </summary>
        private static string s_presetsDirectory = null;

        /// <summary>
        /// Returns the preset directory inside BepInEx/config/GraphicsOverdrive/Presets.
        /// </summary>
        public static string GetPresetsDirectory()
        {
            // Only the first call resolves and creates the folder; later calls return the cached
            // string without checking that the folder still exists.
            if (s_presetsDirectory == null)
            {
                try
                {
                    // Paths.ConfigPath is BepInEx's config folder; when it is null or empty, a
                    // BepInEx/config path under the process working directory is used instead.
                    string baseDir = Paths.ConfigPath;
                    if (string.IsNullOrEmpty(baseDir))
                    {
                        baseDir = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
                    }

                    // The field is assigned before the folder is created, so if CreateDirectory
                    // throws, the catch below replaces this value with the fallback path.
                    s_presetsDirectory = Path.Combine(baseDir, "GraphicsOverdrive", "Presets");
                    if (!Directory.Exists(s_presetsDirectory))
                    {
                        Directory.CreateDirectory(s_presetsDirectory);
                    }
                }
                catch (Exception ex)
                {
                    Plugin.LogWarning($"[GraphicPresets] Could not create presets directory: {ex.Message}");
                    // Fallback folder directly under the working directory; this CreateDirectory
                    // is not inside any try, so a failure here reaches the caller, and the public
                    // callers below catch it in their own handlers.
                    s_presetsDirectory = Path.Combine(Directory.GetCurrentDirectory(), "GraphicsOverdrivePresets");
                    Directory.CreateDirectory(s_presetsDirectory);
                }
            }
            return s_presetsDirectory;
        }

        /// <summary>
        /// Reserved names, matched after trimming and lower-casing; "custom" is included so no
        /// saved file can take the name of the Custom state.
        /// </summary>
        private static readonly string[] s_builtInPresetNames =
        {
            "vanilla",
            "balanced",
            "high",
            "ultra",
            "ssrt",
            "raymarched",
            "custom"
        };

        public static bool IsBuiltInPresetName(string name)
        {
            // Null becomes an empty string, which is not in the list; for example " Ultra " trims
            // and lowers to "ultra" and returns true.
            name = (name ?? "").Trim().ToLowerInvariant();
            return System.Array.IndexOf(s_builtInPresetNames, name) >= 0;
        }

        /// <summary>
        /// Makes the name safe to use as a file name (removes the illegal characters in all Windows file systems).
        /// </summary>
        public static string SanitizePresetName(string name)
        {
            // Every character the current platform reports as invalid in a file name becomes '_';
            // on Windows "My:Preset?" becomes "My_Preset_". A name of only spaces ends up as an
            // empty string.
            name = (name ?? "").Trim();
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }
            // The invalid-character set differs by platform, so both slash kinds are replaced
            // explicitly; the result can never hold a directory separator and always stays inside
            // the presets folder.
            return name.Replace('\\', '_').Replace('/', '_');
        }

        /// <summary>
        /// Expects a name already passed through SanitizePresetName; it returns "&lt;presets
        /// folder&gt;/&lt;name&gt;.json" and, through GetPresetsDirectory, may create the folder on
        /// first use.
        /// </summary>
        private static string PresetPath(string sanitizedName)
        {
            return Path.Combine(GetPresetsDirectory(), sanitizedName + ".json");
        }

        /// <summary>
        /// Lists every *.json file in the folder by file name without extension, including any file
        /// not written by SaveCustomPreset. Names are not filtered against the built-in list.
        /// </summary>
        public static List<string> GetCustomPresetNames()
        {
            List<string> names = new List<string>();
            try
            {
                string dir = GetPresetsDirectory();
                if (Directory.Exists(dir))
                {
                    // Temporary "<name>.json.tmp" files left by SaveCustomPreset end in ".tmp" and
                    // so do not match this pattern.
                    string[] files = Directory.GetFiles(dir, "*.json");
                    foreach (string file in files)
                    {
                        names.Add(Path.GetFileNameWithoutExtension(file));
                    }
                    // Sorting ignores case, so "alpha", "Beta" and "gamma" list in that order
                    // instead of putting upper case first.
                    names.Sort(StringComparer.OrdinalIgnoreCase);
                }
            }
            catch (Exception ex)
            {
                // Any failure is only logged; the caller gets whatever was collected, often an
                // empty list, and never an exception.
                Plugin.LogWarning($"[GraphicPresets] Error listing presets: {ex.Message}");
            }
            return names;
        }

        /// <summary>
        /// Saves the live dials as "&lt;sanitized name&gt;.json" and makes that name the active
        /// preset; returns false on a blank name, a reserved name or any I/O error.
        /// </summary>
        public static bool SaveCustomPreset(string name)
        {
            // Blank input is rejected before sanitizing, so whitespace never reaches the file
            // system.
            if (string.IsNullOrWhiteSpace(name)) return false;
            try
            {
                // Sanitizing happens before the reserved-name check, so "Ultra" is refused while
                // "ultra?" becomes "ultra_" on Windows and is accepted.
                name = SanitizePresetName(name);
                if (IsBuiltInPresetName(name))
                {
                    Plugin.LogWarning($"[GraphicPresets] '{name}' is a built-in preset name and cannot be used for a saved preset.");
                    return false;
                }

                // The snapshot carries the sanitized name and the local save time as CreatedAt,
                // along with every dial CaptureCurrentSettings reads.
                PresetData data = CaptureCurrentSettings(name);
                // The second argument asks JsonUtility for indented output, so the file stays
                // readable when edited by hand; LoadCustomPreset relies on field names appearing
                // quoted in this text.
                string json = UnityEngine.JsonUtility.ToJson(data, true);
                string target = PresetPath(name);
                // The JSON is written to a side file first and only then renamed, so the ".json"
                // name never points at half-written text. If the delete succeeds but the move
                // fails, the old file is gone and the ".tmp" file stays behind.
                string tmp = target + ".tmp";

                File.WriteAllText(tmp, json);
                // File.Move does not overwrite an existing target on this API, so the old file has
                // to be removed first.
                if (File.Exists(target)) File.Delete(target);
                File.Move(tmp, target);

                Plugin.LogInfo($"[GraphicPresets] Successfully saved preset '{name}' to {target}");
                // Only the active name changes here; the resolution map is left as it is until
                // ApplyPreset or SaveResolutionPreset runs.
                GraphicsConfig.CurrentPreset.Value = name;
                return true;
            }
            catch (Exception ex)
            {
                Plugin.LogError($"[GraphicPresets] Error saving preset '{name}': {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Reads a saved preset, fills any dials the file does not mention from the live config,
        /// and applies the result. It returns false when the file is missing, unreadable or does
        /// not deserialize.
        /// </summary>
        public static bool LoadCustomPreset(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            try
            {
                // Sanitizing again makes a raw user name and a name from GetCustomPresetNames
                // resolve to the same file.
                name = SanitizePresetName(name);
                string target = PresetPath(name);
                if (!File.Exists(target))
                {
                    Plugin.LogWarning($"[GraphicPresets] Preset file not found: {target}");
                    return false;
                }

                string json = File.ReadAllText(target);
                // JsonUtility leaves fields that are absent from the JSON at PresetData's
                // defaults, which is why the loop below patches them.
                PresetData data = UnityEngine.JsonUtility.FromJson<PresetData>(json);
                if (data == null)
                {
                    Plugin.LogError($"[GraphicPresets] Failed to deserialize preset JSON at {target}");
                    return false;
                }

                // A snapshot of the live dials is the source for any field the file does not
                // contain.
                PresetData currentSettings = CaptureCurrentSettings(name);
                // Reflection walks PresetData's public fields, so new fields are covered by this
                // fill-in without changes here.
                FieldInfo[] allFields = typeof(PresetData).GetFields();
                foreach (FieldInfo field in allFields)
                {
                    // Name and CreatedAt describe the file rather than a dial, so they are never
                    // borrowed from the live snapshot.
                    if (field.Name == "Name" || field.Name == "CreatedAt") continue;
                    // This is a plain text search for the quoted field name. If a file written
                    // before FogDensityScale existed lacks the key "FogDensityScale", the current
                    // FogDensityScale is kept instead of the type's default. The name appearing
                    // quoted anywhere in the text counts as present.
                    if (!json.Contains("\"" + field.Name + "\""))
                    {
                        field.SetValue(data, field.GetValue(currentSettings));
                    }
                }

                // When reached through ApplyPreset, this already runs inside that outer
                // BeginPresetWrite/EndPresetWrite pair. The name, ApplyAll and the change event
                // then follow here rather than in ApplyPresetCore.
                ApplyPresetData(data);
                // The recorded name is the sanitized one, which is also the file name, so a later
                // GetPresetForCurrentResolution finds the same file.
                GraphicsConfig.CurrentPreset.Value = name;
                GraphicsController.ApplyAll();
                GraphicsConfig.TriggerSettingsChanged();
                Plugin.LogInfo($"[GraphicPresets] Successfully loaded and applied preset '{name}'");
                return true;
            }
            catch (Exception ex)
            {
                Plugin.LogError($"[GraphicPresets] Error loading preset '{name}': {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// true if both presets store the same values, ignoring their name and creation date.
        /// </summary>
        private static bool SameSettings(PresetData a, PresetData b)
        {
            // The two objects are changed in place during the call and their Name and CreatedAt
            // are put back afterwards; callers still see their original values.
            string nameA = a.Name, createdA = a.CreatedAt;
            string nameB = b.Name, createdB = b.CreatedAt;
            // Blanking both identity fields makes two snapshots taken at different times with
            // different names serialize identically when their dials match.
            a.Name = b.Name = "";
            a.CreatedAt = b.CreatedAt = "";
            // The comparison is on serialized text, so every field has to match exactly; two
            // floats differing only in the last printed digit count as different settings.
            bool same = UnityEngine.JsonUtility.ToJson(a) == UnityEngine.JsonUtility.ToJson(b);
            a.Name = nameA;
            a.CreatedAt = createdA;
            b.Name = nameB;
            b.CreatedAt = createdB;
            return same;
        }

        /// <summary>
        /// Is the saved file identical to the current config dials?
        /// </summary>
        public static bool MatchesCurrentSettings(string name)
        {
            try
            {
                // The same sanitize-and-path step as saving, so the compared file is the one
                // SaveCustomPreset would write.
                string target = PresetPath(SanitizePresetName(name));
                if (!File.Exists(target)) return false;

                string json = File.ReadAllText(target);
                // Unlike LoadCustomPreset, fields missing from an older file are not filled in
                // here. They keep PresetData's defaults, so such a file matches only when the live
                // dials equal those defaults.
                PresetData saved = UnityEngine.JsonUtility.FromJson<PresetData>(json);
                if (saved == null) return false;

                // The name passed to the capture is irrelevant, because SameSettings blanks Name
                // and CreatedAt on both sides.
                return SameSettings(saved, CaptureCurrentSettings(""));
            }
            catch (Exception ex)
            {
                Plugin.LogWarning($"[GraphicPresets] Could not compare preset '{name}' with the current dials: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Returns true only when the file existed and was removed. CurrentPreset and the
        /// resolution map are not touched, so either may still name the deleted preset;
        /// ApplyPresetCore then logs a warning and switches to Custom.
        /// </summary>
        public static bool DeleteCustomPreset(string name)
        {
            try
            {
                string target = PresetPath(SanitizePresetName(name));
                // A missing file is not an error; the method simply falls through and returns
                // false.
                if (File.Exists(target))
                {
                    File.Delete(target);
                    Plugin.LogInfo($"[GraphicPresets] Deleted preset '{name}'");
                    return true;
                }
            }
            catch (Exception ex)
            {
                Plugin.LogWarning($"[GraphicPresets] Error deleting preset '{name}': {ex.Message}");
            }
            // Reached both for a missing file and after a caught exception.
            return false;
        }

        /// <summary>
        /// Builds a PresetData from the live bindings. Enum dials are stored as their int values so
        /// JsonUtility writes plain numbers. The three camera dials are read whatever CameraDials
        /// allows, because only the write side is gated.
        /// </summary>
        public static PresetData CaptureCurrentSettings(string name)
        {
            // CreatedAt is local time with a fixed format, e.g. "2000-01-01 13:05:00"; it is
            // metadata only and is ignored by SameSettings and by the fill-in loop in
            // LoadCustomPreset.
            return new PresetData
            {
                Name = name,
                CreatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),

                EnableScreenSpaceReflections = GraphicsConfig.EnableScreenSpaceReflections.Value,
                SSRQuality = (int)GraphicsConfig.SSRQuality.Value,
                SSRIterationCount = GraphicsConfig.SSRIterationCount.Value,
                SSRStepSize = GraphicsConfig.SSRStepSize.Value,
                SSRMaxDistance = GraphicsConfig.SSRMaxDistance.Value,
                SSRReflectionMultiplier = GraphicsConfig.SSRReflectionMultiplier.Value,
                SSRReflectionBlur = GraphicsConfig.SSRReflectionBlur.Value,
                SSRReflectBackfaces = GraphicsConfig.SSRReflectBackfaces.Value,

                AOSampleCount = (int)GraphicsConfig.AOSampleCount.Value,
                AOFullResolution = GraphicsConfig.AOFullResolution.Value,
                AOIntensity = GraphicsConfig.AOIntensity.Value,
                AORadius = GraphicsConfig.AORadius.Value,
                AOPowerExponent = GraphicsConfig.AOPowerExponent.Value,

                ShadowDistance = GraphicsConfig.ShadowDistance.Value,
                ShadowMapResolution = (int)GraphicsConfig.ShadowMapResolution.Value,
                ShadowCascades = GraphicsConfig.ShadowCascades.Value,
                ShadowNearPlaneOffset = GraphicsConfig.ShadowNearPlaneOffset.Value,

                PixelLightCount = GraphicsConfig.PixelLightCount.Value,
                PointLightDistance = GraphicsConfig.PointLightDistance.Value,
                PointLightShadowDistance = GraphicsConfig.PointLightShadowDistance.Value,
                PointLightLimit = GraphicsConfig.PointLightLimit.Value,
                PointLightShadowLimit = GraphicsConfig.PointLightShadowLimit.Value,

                RealtimeReflectionProbes = GraphicsConfig.RealtimeReflectionProbes.Value,

                LodBias = GraphicsConfig.LodBias.Value,
                MaximumLodLevel = GraphicsConfig.MaximumLodLevel.Value,
                EnableLodCrossFade = GraphicsConfig.EnableLodCrossFade.Value,

                ParticleRaycastBudget = GraphicsConfig.ParticleRaycastBudget.Value,

                AnisotropicMode = (int)GraphicsConfig.AnisotropicMode.Value,

                MaxQueuedFrames = GraphicsConfig.MaxQueuedFrames.Value,
                AsyncUploadBufferSizeMB = GraphicsConfig.AsyncUploadBufferSizeMB.Value,
                AsyncUploadTimeSliceMS = GraphicsConfig.AsyncUploadTimeSliceMS.Value,

                ClutterDistance = GraphicsConfig.ClutterDistance.Value,
                ClutterDensityScale = GraphicsConfig.ClutterDensityScale.Value,

                CustomRenderScalePercent = GraphicsConfig.CustomRenderScalePercent.Value,

                AAMode = (int)GraphicsConfig.AAMode.Value,
                SoftParticles = GraphicsConfig.SoftParticles.Value,

                ForceMaxTextureResolution = GraphicsConfig.ForceMaxTextureResolution.Value,

                OverrideBloom = GraphicsConfig.OverrideBloom.Value,
                BloomIntensity = GraphicsConfig.BloomIntensity.Value,
                BloomThreshold = GraphicsConfig.BloomThreshold.Value,
                BloomSoftKnee = GraphicsConfig.BloomSoftKnee.Value,
                BloomRadius = GraphicsConfig.BloomRadius.Value,

                OverrideColorGrading = GraphicsConfig.OverrideColorGrading.Value,
                TonemapperMode = (int)GraphicsConfig.TonemapperMode.Value,
                PostExposureEV = GraphicsConfig.PostExposureEV.Value,
                ColorContrast = GraphicsConfig.ColorContrast.Value,
                ColorSaturation = GraphicsConfig.ColorSaturation.Value,
                ColorTemperature = GraphicsConfig.ColorTemperature.Value,

                SunShaftsIntensity = GraphicsConfig.SunShaftsIntensity.Value,
                SunShaftsBlurRadius = GraphicsConfig.SunShaftsBlurRadius.Value,

                CameraFieldOfView = GraphicsConfig.CameraFieldOfView.Value,
                CameraMaxDistance = GraphicsConfig.CameraMaxDistance.Value,
                CameraShakeScale = GraphicsConfig.CameraShakeScale.Value,

                SmokePuffSize = GraphicsConfig.SmokePuffSize.Value,
                SpiritVfxIntensity = GraphicsConfig.SpiritVfxIntensity.Value,

                OverrideAaTuning = GraphicsConfig.OverrideAaTuning.Value,
                FxaaQuality = (int)GraphicsConfig.FxaaQuality.Value,
                TaaSharpen = GraphicsConfig.TaaSharpen.Value,
                TaaStationaryBlending = GraphicsConfig.TaaStationaryBlending.Value,
                TaaMotionBlending = GraphicsConfig.TaaMotionBlending.Value,
                TaaJitterSpread = GraphicsConfig.TaaJitterSpread.Value,

                OverrideChromaticAberration = GraphicsConfig.OverrideChromaticAberration.Value,
                ChromaticAberrationIntensity = GraphicsConfig.ChromaticAberrationIntensity.Value,

                OverrideMotionBlur = GraphicsConfig.OverrideMotionBlur.Value,
                MotionBlurShutterAngle = GraphicsConfig.MotionBlurShutterAngle.Value,
                MotionBlurSampleCount = GraphicsConfig.MotionBlurSampleCount.Value,
                MotionBlurFrameBlending = GraphicsConfig.MotionBlurFrameBlending.Value,

                WaterTessellation = GraphicsConfig.WaterTessellation.Value,
                WaterRippleStrength = GraphicsConfig.WaterRippleStrength.Value,
                WaterRefractionStrength = GraphicsConfig.WaterRefractionStrength.Value,

                TerrainTessellation = GraphicsConfig.TerrainTessellation.Value,

                FogDensityScale = GraphicsConfig.FogDensityScale.Value,

                ShadowProjectionMode = (int)GraphicsConfig.ShadowProjectionMode.Value,
                BackgroundLoadingPriority = (int)GraphicsConfig.BackgroundLoadingPriority.Value
            };
        }

        /// <summary>
        /// Applies all of the preset's values to the BepInEx config bindings.
        /// (ReflectionProbeTickInterval and FixedTimestepOverride are left untouched)
        /// </summary>
        public static void ApplyPresetData(PresetData data)
        {
            // One SettingChanged round per preset; see GraphicsConfig.BeginPresetWrite.
            GraphicsConfig.BeginPresetWrite();
            // The try/finally makes EndPresetWrite run even if a binding setter throws, so the
            // batching in GraphicsConfig never stays open.
            try
            {
                ApplyPresetDataCore(data);
            }
            finally
            {
                // Always paired with the BeginPresetWrite above; ApplyPreset keeps the same
                // pairing around a whole switch.
                GraphicsConfig.EndPresetWrite();
            }
        }

        /// <summary>
        /// Writes each PresetData field back to its binding in the same grouping
        /// CaptureCurrentSettings reads, so capture followed by apply is a round trip for every
        /// field listed in both.
        /// </summary>
        private static void ApplyPresetDataCore(PresetData data)
        {
            GraphicsConfig.EnableScreenSpaceReflections.Value = data.EnableScreenSpaceReflections;
            // The stored int is cast straight back to the enum; C# does not check the range of
            // enum casts, so an out-of-range number from a hand-edited file is stored unchanged.
            GraphicsConfig.SSRQuality.Value = (ScreenSpaceReflectionModel.SSRResolution)data.SSRQuality;
            GraphicsConfig.SSRIterationCount.Value = data.SSRIterationCount;
            GraphicsConfig.SSRStepSize.Value = data.SSRStepSize;
            GraphicsConfig.SSRMaxDistance.Value = data.SSRMaxDistance;
            GraphicsConfig.SSRReflectionMultiplier.Value = data.SSRReflectionMultiplier;
            GraphicsConfig.SSRReflectionBlur.Value = data.SSRReflectionBlur;
            GraphicsConfig.SSRReflectBackfaces.Value = data.SSRReflectBackfaces;

            GraphicsConfig.AOSampleCount.Value = (AmplifyOcclusion.SampleCountLevel)data.AOSampleCount;
            GraphicsConfig.AOFullResolution.Value = data.AOFullResolution;
            GraphicsConfig.AOIntensity.Value = data.AOIntensity;
            GraphicsConfig.AORadius.Value = data.AORadius;
            GraphicsConfig.AOPowerExponent.Value = data.AOPowerExponent;

            GraphicsConfig.ShadowDistance.Value = data.ShadowDistance;
            GraphicsConfig.ShadowMapResolution.Value = (ShadowResolution)data.ShadowMapResolution;
            GraphicsConfig.ShadowCascades.Value = data.ShadowCascades;
            GraphicsConfig.ShadowNearPlaneOffset.Value = data.ShadowNearPlaneOffset;

            GraphicsConfig.PixelLightCount.Value = data.PixelLightCount;
            GraphicsConfig.PointLightDistance.Value = data.PointLightDistance;
            GraphicsConfig.PointLightShadowDistance.Value = data.PointLightShadowDistance;
            GraphicsConfig.PointLightLimit.Value = data.PointLightLimit;
            GraphicsConfig.PointLightShadowLimit.Value = data.PointLightShadowLimit;

            GraphicsConfig.RealtimeReflectionProbes.Value = data.RealtimeReflectionProbes;

            GraphicsConfig.LodBias.Value = data.LodBias;
            GraphicsConfig.MaximumLodLevel.Value = data.MaximumLodLevel;
            GraphicsConfig.EnableLodCrossFade.Value = data.EnableLodCrossFade;

            GraphicsConfig.ParticleRaycastBudget.Value = data.ParticleRaycastBudget;

            GraphicsConfig.AnisotropicMode.Value = (AnisotropicFiltering)data.AnisotropicMode;

            GraphicsConfig.MaxQueuedFrames.Value = data.MaxQueuedFrames;
            GraphicsConfig.AsyncUploadBufferSizeMB.Value = data.AsyncUploadBufferSizeMB;
            GraphicsConfig.AsyncUploadTimeSliceMS.Value = data.AsyncUploadTimeSliceMS;

            GraphicsConfig.ClutterDistance.Value = data.ClutterDistance;
            GraphicsConfig.ClutterDensityScale.Value = data.ClutterDensityScale;

            GraphicsConfig.CustomRenderScalePercent.Value = data.CustomRenderScalePercent;

            GraphicsConfig.AAMode.Value = (GraphicsConfig.AntiAliasingMode)data.AAMode;
            GraphicsConfig.SoftParticles.Value = data.SoftParticles;

            GraphicsConfig.ForceMaxTextureResolution.Value = data.ForceMaxTextureResolution;

            GraphicsConfig.OverrideBloom.Value = data.OverrideBloom;
            GraphicsConfig.BloomIntensity.Value = data.BloomIntensity;
            GraphicsConfig.BloomThreshold.Value = data.BloomThreshold;
            GraphicsConfig.BloomSoftKnee.Value = data.BloomSoftKnee;
            GraphicsConfig.BloomRadius.Value = data.BloomRadius;

            GraphicsConfig.OverrideColorGrading.Value = data.OverrideColorGrading;
            GraphicsConfig.TonemapperMode.Value = (ColorGradingModel.Tonemapper)data.TonemapperMode;
            GraphicsConfig.PostExposureEV.Value = data.PostExposureEV;
            GraphicsConfig.ColorContrast.Value = data.ColorContrast;
            GraphicsConfig.ColorSaturation.Value = data.ColorSaturation;
            GraphicsConfig.ColorTemperature.Value = data.ColorTemperature;

            GraphicsConfig.SunShaftsIntensity.Value = data.SunShaftsIntensity;
            GraphicsConfig.SunShaftsBlurRadius.Value = data.SunShaftsBlurRadius;

            // Each camera dial is written only when CameraDials.PresetMayWrite allows that field;
            // otherwise the config keeps its current value and the preset's number is ignored.
            if (CameraDials.PresetMayWrite(CameraDials.PresetField.FieldOfView))
                GraphicsConfig.CameraFieldOfView.Value = data.CameraFieldOfView;
            if (CameraDials.PresetMayWrite(CameraDials.PresetField.Zoom))
                GraphicsConfig.CameraMaxDistance.Value = data.CameraMaxDistance;
            if (CameraDials.PresetMayWrite(CameraDials.PresetField.Shake))
                GraphicsConfig.CameraShakeScale.Value = data.CameraShakeScale;

            GraphicsConfig.SmokePuffSize.Value = data.SmokePuffSize;
            GraphicsConfig.SpiritVfxIntensity.Value = data.SpiritVfxIntensity;

            GraphicsConfig.OverrideAaTuning.Value = data.OverrideAaTuning;
            GraphicsConfig.FxaaQuality.Value = (AntialiasingModel.FxaaPreset)data.FxaaQuality;
            GraphicsConfig.TaaSharpen.Value = data.TaaSharpen;
            GraphicsConfig.TaaStationaryBlending.Value = data.TaaStationaryBlending;
            GraphicsConfig.TaaMotionBlending.Value = data.TaaMotionBlending;
            GraphicsConfig.TaaJitterSpread.Value = data.TaaJitterSpread;

            GraphicsConfig.OverrideChromaticAberration.Value = data.OverrideChromaticAberration;
            GraphicsConfig.ChromaticAberrationIntensity.Value = data.ChromaticAberrationIntensity;

            GraphicsConfig.OverrideMotionBlur.Value = data.OverrideMotionBlur;
            GraphicsConfig.MotionBlurShutterAngle.Value = data.MotionBlurShutterAngle;
            GraphicsConfig.MotionBlurSampleCount.Value = data.MotionBlurSampleCount;
            GraphicsConfig.MotionBlurFrameBlending.Value = data.MotionBlurFrameBlending;

            GraphicsConfig.WaterTessellation.Value = data.WaterTessellation;
            GraphicsConfig.WaterRippleStrength.Value = data.WaterRippleStrength;
            GraphicsConfig.WaterRefractionStrength.Value = data.WaterRefractionStrength;

            GraphicsConfig.TerrainTessellation.Value = data.TerrainTessellation;

            GraphicsConfig.FogDensityScale.Value = data.FogDensityScale;

            GraphicsConfig.ShadowProjectionMode.Value = (ShadowProjection)data.ShadowProjectionMode;
            GraphicsConfig.BackgroundLoadingPriority.Value = (GraphicsConfig.LoadingPriority)data.BackgroundLoadingPriority;
        }

        // Resolution-linked, auto-switching profiles: each display resolution remembers
        // which graphics preset was last applied at it ("3840x2160:ultra") and is switched back
        // automatically when the display resolution changes. See GraphicsConfig.ResolutionPresetsMap.

        private static int s_lastWidth = 0;
        /// <summary>
        /// Last screen size seen by CheckResolutionChange or ApplyLastPresetOnStartup; 0 by 0 means
        /// nothing has been seen yet.
        /// </summary>
        private static int s_lastHeight = 0;
        /// <summary>
        /// Time.unscaledTime of the most recent size change still waiting to settle; -1 means no
        /// change is pending.
        /// </summary>
        private static float s_resolutionChangedAt = -1f;

        /// <summary>
        /// Builds the key used in the resolution map, e.g. "2560x1440". It takes the window size
        /// from Screen.width and Screen.height, and the monitor's current mode only when those
        /// report zero or less.
        /// </summary>
        public static string GetCurrentResolutionKey()
        {
            int w = Screen.width;
            int h = Screen.height;
            if (w <= 0 || h <= 0)
            {
                w = Screen.currentResolution.width;
                h = Screen.currentResolution.height;
            }
            // The format has no spaces, so map keys typed as "2560 x 1440" would never match.
            return string.Format("{0}x{1}", w, h);
        }

        /// <summary>
        /// Parses "3840x2160:ultra;1920x1080:high" into two entries. Tokens are split on ';' with
        /// empty ones dropped, and each is cut at its first ':' so a value may itself contain
        /// colons.
        /// </summary>
        public static Dictionary<string, string> ParseResolutionMap(string raw)
        {
            // Keys compare case-insensitively, so "3840X2160" and "3840x2160" are the same entry.
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(raw)) return map;
            // A null, empty or whitespace string returns an empty map before any splitting.
            string[] tokens = raw.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string token in tokens)
            {
                int colonIdx = token.IndexOf(':');
                // Tokens with no colon, a leading colon or a trailing colon are skipped, e.g.
                // ":ultra" and "1920x1080:".
                if (colonIdx > 0 && colonIdx < token.Length - 1)
                {
                    string key = token.Substring(0, colonIdx).Trim();
                    string val = token.Substring(colonIdx + 1).Trim();
                    if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(val))
                    {
                        // Keys or values that are empty after trimming are skipped, and a repeated
                        // key overwrites the earlier one, so in "a:x;a:y" the value y wins.
                        map[key] = val;
                    }
                }
            }
            return map;
        }

        /// <summary>
        /// Inverse of ParseResolutionMap. Entries are joined as "key:value" with ';' in the
        /// dictionary's enumeration order, and nothing is escaped.
        /// </summary>
        public static string SerializeResolutionMap(Dictionary<string, string> dict)
        {
            // Null or empty maps become an empty string, which ParseResolutionMap reads back as an
            // empty map.
            if (dict == null || dict.Count == 0) return "";
            List<string> parts = new List<string>();
            foreach (KeyValuePair<string, string> pair in dict)
            {
                parts.Add(pair.Key + ":" + pair.Value);
            }
            // Nothing is escaped, so a value containing ';' would come back as separate tokens
            // when parsed.
            return string.Join(";", parts.ToArray());
        }

        /// <summary>
        /// Links the current display resolution to the preset name and makes it the active preset;
        /// blank names and "Custom" in any letter case are ignored entirely.
        /// </summary>
        public static void SaveResolutionPreset(string presetName)
        {
            // "Custom" is never written through here, so switching to Custom never replaces a
            // resolution's link; MarkCustom is the path that does that deliberately.
            if (string.IsNullOrWhiteSpace(presetName) || presetName.Equals("Custom", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            string res = GetCurrentResolutionKey();
            // Read, modify and write back the whole string; an existing link for this resolution
            // is overwritten.
            Dictionary<string, string> map = ParseResolutionMap(GraphicsConfig.ResolutionPresetsMap.Value);
            map[res] = presetName;
            GraphicsConfig.ResolutionPresetsMap.Value = SerializeResolutionMap(map);
            // Done here as well as in ApplyPresetCore, so the name is recorded even before the
            // preset's values are written.
            GraphicsConfig.CurrentPreset.Value = presetName;
            Plugin.LogInfo($"[GraphicPresets] Linked preset '{presetName}' to display resolution {res}");
        }

        /// <summary>
        /// Records that the dials no longer match a preset: the active name becomes "Custom", and
        /// so does the current resolution's link when it has one.
        /// </summary>
        public static void MarkCustom()
        {
            const string customPreset = "Custom";

            // Compared without case, so an existing "custom" is left as it is rather than
            // rewritten.
            if (!string.Equals(GraphicsConfig.CurrentPreset.Value, customPreset, StringComparison.OrdinalIgnoreCase))
            {
                GraphicsConfig.CurrentPreset.Value = customPreset;
            }

            string res = GetCurrentResolutionKey();
            Dictionary<string, string> map = ParseResolutionMap(GraphicsConfig.ResolutionPresetsMap.Value);
            // Only an existing link is replaced. A resolution with no entry gets none, so
            // CheckResolutionChange will still leave it alone.
            if (map.TryGetValue(res, out string linked) &&
                !string.Equals(linked, customPreset, StringComparison.OrdinalIgnoreCase))
            {
                map[res] = customPreset;
                GraphicsConfig.ResolutionPresetsMap.Value = SerializeResolutionMap(map);
            }
        }

        /// <summary>
        /// Picks the preset to restore: the link for the current resolution first, then the stored
        /// CurrentPreset, then "balanced". For example, map "1920x1080:high" at 1920x1080 gives
        /// "high"; at 2560x1440 with CurrentPreset "ultra" it gives "ultra".
        /// </summary>
        public static string GetPresetForCurrentResolution()
        {
            string res = GetCurrentResolutionKey();
            Dictionary<string, string> map = ParseResolutionMap(GraphicsConfig.ResolutionPresetsMap.Value);
            // A link with a blank value is treated as no link.
            if (map.TryGetValue(res, out string preset) && !string.IsNullOrWhiteSpace(preset))
            {
                return preset;
            }
            // Blank CurrentPreset falls through to the hard default below.
            if (!string.IsNullOrWhiteSpace(GraphicsConfig.CurrentPreset.Value))
            {
                return GraphicsConfig.CurrentPreset.Value;
            }
            // The same default ApplyPresetCore uses for a blank name.
            return "balanced";
        }

        /// <summary>
        /// Applies the remembered preset at startup. When the config's dials were hand-edited away
        /// from the remembered preset, they are kept and the profile is marked Custom; freshInstall
        /// skips that check.
        /// </summary>
        public static void ApplyLastPresetOnStartup(bool freshInstall)
        {
            try
            {
                // Seeding the size here means CheckResolutionChange's next call compares against
                // the startup resolution instead of treating it as a new change.
                s_lastWidth = Screen.width;
                s_lastHeight = Screen.height;

                // The resolution link wins over CurrentPreset, so starting on a different monitor
                // can select a different preset than the one last active.
                string presetToApply = GetPresetForCurrentResolution();
                // Custom means keep whatever the config holds; ApplyPreset("Custom") only sets the
                // name and writes no dials.
                if (string.Equals(presetToApply, "Custom", StringComparison.OrdinalIgnoreCase))
                {
                    Plugin.LogInfo($"[GraphicPresets] Startup initialization: Screen {GetCurrentResolutionKey()}. Keeping your custom dial values.");
                    ApplyPreset("Custom", false);
                    return;
                }

                // Both are captured before ApplyPreset overwrites the bindings, because afterwards
                // the config's own values are gone.
                string storedPreset = GraphicsConfig.CurrentPreset.Value;
                PresetData storedSettings = CaptureCurrentSettings("stored");

                Plugin.LogInfo($"[GraphicPresets] Startup initialization: Screen {GetCurrentResolutionKey()}. Auto-applying last preset '{presetToApply}'...");

                // saveResolution is false: startup follows the map and does not rewrite it.
                ApplyPreset(presetToApply, false);

                // The restore runs only when this is not a fresh install, the preset equals the
                // one stored as active, and applying it changed some dial. For example, config
                // says "ultra" but ShadowDistance was edited to 600; ApplyUltra sets 480, the
                // snapshots differ, and 600 is restored.
                if (!freshInstall
                    && string.Equals(presetToApply, storedPreset, StringComparison.OrdinalIgnoreCase)
                    && !SameSettings(storedSettings, CaptureCurrentSettings("applied")))
                {
                    // Restores every captured field; camera dials are still subject to
                    // CameraDials.PresetMayWrite inside ApplyPresetDataCore.
                    ApplyPresetData(storedSettings);
                    // ApplyPresetData does not write to the active preset, so the name has to
                    // be marked Custom explicitly for the settings page to show the right radio button.
                    MarkCustom();
                    Plugin.LogInfo($"[GraphicPresets] The dial values in the config differ from preset '{presetToApply}', so they were kept and the profile is now Custom. Pick the preset again to apply it.");
                }
            }
            catch (Exception ex)
            {
                Plugin.LogWarning($"[GraphicPresets] Error applying last preset on startup: {ex.Message}");
            }
        }

        /// <summary>
        /// Called from the frame update: when the display resolution changes (e.g. moving to a
        /// monitor with another resolution), switches to that resolution's linked profile
        /// automatically.
        /// </summary>
        public static void CheckResolutionChange()
        {
            // Meant to be called every frame. A size change has to hold for one second of unscaled
            // time before the linked profile is applied, and each change is handled at most once.
            int w = Screen.width;
            int h = Screen.height;
            // A zero or negative size is ignored entirely, without touching any state.
            if (w <= 0 || h <= 0) return;

            // The first valid size only seeds the fields, so a call before
            // ApplyLastPresetOnStartup does not count as a change.
            if (s_lastWidth == 0 && s_lastHeight == 0)
            {
                s_lastWidth = w;
                s_lastHeight = h;
                return;
            }

            // Each new size restarts the wait, so a drag through several sizes acts only on the
            // last one.
            if (w != s_lastWidth || h != s_lastHeight)
            {
                // Remember when the resolution changed and wait until it has been stable for a
                // short while before switching the profile.
                s_lastWidth = w;
                s_lastHeight = h;
                // Unscaled time keeps counting while the game's time scale is 0, so a paused game
                // still finishes the wait.
                s_resolutionChangedAt = Time.unscaledTime;
                return;
            }

            // No pending change, or less than one second since it: for a change at t=10.0, a call
            // at 10.5 returns here and the first call at 11.0 or later goes on.
            if (s_resolutionChangedAt < 0f || Time.unscaledTime - s_resolutionChangedAt < 1.0f)
            {
                return;
            }

            // The pending change is consumed here, before the setting check, so disabling
            // auto-apply still clears it and it never fires later.
            s_resolutionChangedAt = -1f;

            // With auto-apply off the new size is only tracked; no preset changes.
            if (!GraphicsConfig.AutoApplyResolutionPresets.Value)
            {
                return;
            }

            try
            {
                string res = GetCurrentResolutionKey();
                Dictionary<string, string> map = ParseResolutionMap(GraphicsConfig.ResolutionPresetsMap.Value);
                // A resolution with no link, or with a blank one, keeps the current dials.
                if (!map.TryGetValue(res, out string presetName) || string.IsNullOrWhiteSpace(presetName))
                {
                    // No profile linked to this resolution yet; keep what is applied.
                    return;
                }

                // Already active under that name (ignoring case), so nothing is reapplied and
                // hand-made changes are not overwritten.
                if (string.Equals(presetName, GraphicsConfig.CurrentPreset.Value, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                Plugin.LogInfo($"[GraphicPresets] Display resolution changed to {w}x{h}: switching to its linked profile '{presetName}'.");
                // saveResolution is false because the link being followed is already in the map.
                ApplyPreset(presetName, false);
            }
            catch (Exception ex)
            {
                Plugin.LogWarning($"[GraphicPresets] Error switching profile after a display change: {ex.Message}");
            }
        }

        /// <summary>
        /// Public entry for switching presets. By default the chosen name is also linked to the
        /// current display resolution; startup and resolution switching pass false so they do not
        /// rewrite the map.
        /// </summary>
        public static void ApplyPreset(string presetName, bool saveResolution = true)
        {
            // One SettingChanged round for the whole switch; see GraphicsConfig.BeginPresetWrite.
            GraphicsConfig.BeginPresetWrite();
            try
            {
                ApplyPresetCore(presetName, saveResolution);
            }
            finally
            {
                GraphicsConfig.EndPresetWrite();
            }
        }

        /// <summary>
        /// Resolves a preset name: blank becomes "balanced", Custom only renames, built-in names
        /// run their tier method, and anything else is looked up as a saved file.
        /// </summary>
        private static void ApplyPresetCore(string presetName, bool saveResolution)
        {
            // Same hard default as GetPresetForCurrentResolution.
            if (string.IsNullOrWhiteSpace(presetName)) presetName = "balanced";

            // No dial is written and ApplyAll and TriggerSettingsChanged are not called, so
            // whatever the config holds stays in effect.
            if (string.Equals(presetName, "Custom", StringComparison.OrdinalIgnoreCase))
            {
                GraphicsConfig.CurrentPreset.Value = "Custom";
                return;
            }

            // The link is saved before the values are applied. If the name later proves to be a
            // missing file, CurrentPreset becomes Custom while the map still holds the name tried.
            if (saveResolution)
            {
                SaveResolutionPreset(presetName);
            }

            // Built-in names match in any letter case; "ssrt" and "raymarched" run the same tier.
            switch (presetName.ToLowerInvariant())
            {
                case "vanilla":
                    ApplyVanilla();
                    break;
                case "balanced":
                    ApplyBalanced();
                    break;
                case "high":
                    ApplyHigh();
                    break;
                case "ultra":
                    ApplyUltra();
                    break;
                // Two spellings share one tier, and both are reserved in s_builtInPresetNames.
                case "ssrt":
                case "raymarched":
                    ApplyCinematicSSRT();
                    break;
                default:
                    // LoadCustomPreset sets the name and calls ApplyAll and TriggerSettingsChanged
                    // itself, so returning here avoids running them twice.
                    if (LoadCustomPreset(presetName))
                    {
                        return;
                    }
                    // An unknown name leaves the dials untouched and only marks the state as
                    // Custom.
                    Plugin.LogWarning($"[GraphicPresets] Preset '{presetName}' does not exist, keeping the current values as 'Custom'.");
                    GraphicsConfig.CurrentPreset.Value = "Custom";
                    return;
            }

            // Stores the name as passed, so "Ultra" is recorded with its capital; later
            // comparisons elsewhere ignore case.
            GraphicsConfig.CurrentPreset.Value = presetName;
            GraphicsController.ApplyAll();
            GraphicsConfig.TriggerSettingsChanged();
        }

        /// <summary>
        /// The vanilla experience.
        /// </summary>
        private static PresetData CreateVanillaData()
        {
            // Only the listed fields are set. Every other field keeps PresetData's defaults and is
            // written to the bindings as such, including the camera dials where CameraDials allows
            // it.
            return new PresetData
            {
                Name = "Vanilla",
                EnableScreenSpaceReflections = false,
                SSRQuality = (int)ScreenSpaceReflectionModel.SSRResolution.Low,
                AOSampleCount = (int)AmplifyOcclusion.SampleCountLevel.Medium,
                AOFullResolution = false,
                ShadowProjectionMode = (int)ShadowProjection.StableFit,
                AAMode = (int)GraphicsConfig.AntiAliasingMode.FXAA,
                TonemapperMode = (int)ColorGradingModel.Tonemapper.ACES,
                AnisotropicMode = (int)AnisotropicFiltering.ForceEnable,
                PointLightLimit = 40
            };
        }

        /// <summary>
        /// Sets the camera dials to the given values where presets may write them.
        /// </summary>
        private static void SetCameraDials(float fieldOfView, float zoomLimit)
        {
            // Only field of view and zoom are set here; each tier leaves shake to the value
            // ResetToBase carried over.
            if (CameraDials.PresetMayWrite(CameraDials.PresetField.FieldOfView))
            {
                GraphicsConfig.CameraFieldOfView.Value = fieldOfView;
            }
            if (CameraDials.PresetMayWrite(CameraDials.PresetField.Zoom))
            {
                GraphicsConfig.CameraMaxDistance.Value = zoomLimit;
            }
        }

        /// <summary>
        /// Reset the shared base of Balanced, High and Ultra back to vanilla before
        /// layering the tier's own values on top.
        /// </summary>
        private static void ResetToBase()
        {
            // Starts from the vanilla data so every dial a tier does not set has a known value
            // instead of a leftover from the previous preset.
            PresetData data = CreateVanillaData();
            // Differs from plain Vanilla only here and in shake: the higher tiers use CloseFit
            // where Vanilla uses StableFit.
            data.ShadowProjectionMode = (int)ShadowProjection.CloseFit;
            // Copying the live value means ApplyPresetData writes shake back unchanged, so
            // switching tiers never resets it.
            data.CameraShakeScale = GraphicsConfig.CameraShakeScale.Value;
            ApplyPresetData(data);
        }

        /// <summary>
        /// Vanilla preset!
        /// </summary>
        private static void ApplyVanilla()
        {
            // Unlike the tiers, Vanilla does not go through ResetToBase, so its CameraShakeScale
            // comes from PresetData's default.
            ApplyPresetData(CreateVanillaData());
        }

        /// <summary>
        /// Balanced preset!
        /// </summary>
        private static void ApplyBalanced()
        {
            // Reset base
            ResetToBase();

            // SSR
            GraphicsConfig.EnableScreenSpaceReflections.Value = false;

            // Screen-space reflections stay off in this tier, yet their dials are still written so
            // a manual switch-on starts from these values. Blur and backface reflections are not
            // set and keep the base values.
            GraphicsConfig.SSRQuality.Value = ScreenSpaceReflectionModel.SSRResolution.Low;
            GraphicsConfig.SSRIterationCount.Value = 128;
            GraphicsConfig.SSRStepSize.Value = 3;
            GraphicsConfig.SSRMaxDistance.Value = 120f;
            GraphicsConfig.SSRReflectionMultiplier.Value = 1f;

            // AO
            GraphicsConfig.AOSampleCount.Value = AmplifyOcclusion.SampleCountLevel.Medium;
            // These writes go straight to the bindings after ResetToBase. They are batched only by
            // the BeginPresetWrite in ApplyPreset, which is the only path that reaches this
            // private method.
            GraphicsConfig.AOFullResolution.Value = true;
            GraphicsConfig.AOIntensity.Value = 1f;
            GraphicsConfig.AORadius.Value = 2f;
            GraphicsConfig.AOPowerExponent.Value = 1.8f;

            // Shadows
            GraphicsConfig.ShadowDistance.Value = 220f;
            GraphicsConfig.ShadowMapResolution.Value = ShadowResolution.High;
            GraphicsConfig.ShadowCascades.Value = 4;

            // Lighting
            GraphicsConfig.PixelLightCount.Value = 12;
            GraphicsConfig.PointLightDistance.Value = 60f;
            GraphicsConfig.PointLightShadowDistance.Value = 35f;
            GraphicsConfig.PointLightLimit.Value = 40;
            GraphicsConfig.PointLightShadowLimit.Value = 6;

            // LOD & physics
            GraphicsConfig.LodBias.Value = 2.5f;
            GraphicsConfig.MaximumLodLevel.Value = 0;
            GraphicsConfig.EnableLodCrossFade.Value = true;

            // World
            GraphicsConfig.ClutterDistance.Value = 60f;
            GraphicsConfig.ClutterDensityScale.Value = 1.1f;

            // AA
            GraphicsConfig.CustomRenderScalePercent.Value = 100;
            GraphicsConfig.AAMode.Value = GraphicsConfig.AntiAliasingMode.TAA;

            // Textures
            GraphicsConfig.AnisotropicMode.Value = AnisotropicFiltering.ForceEnable;
            GraphicsConfig.ForceMaxTextureResolution.Value = false;

            // Async uploads
            GraphicsConfig.MaxQueuedFrames.Value = 1;
            GraphicsConfig.AsyncUploadBufferSizeMB.Value = 32;
            GraphicsConfig.AsyncUploadTimeSliceMS.Value = 4;

            // Visual effects & camera
            GraphicsConfig.SmokePuffSize.Value = 1.6f;
            GraphicsConfig.SpiritVfxIntensity.Value = 1.1f;
            SetCameraDials(70f, 8f);
            GraphicsConfig.SunShaftsIntensity.Value = 1.1f;

            // Tessellation
            GraphicsConfig.WaterTessellation.Value = 6f;
            GraphicsConfig.TerrainTessellation.Value = 4f;
        }

        /// <summary>
        /// High preset!
        /// </summary>
        private static void ApplyHigh()
        {
            // Reset base
            ResetToBase();

            // SSR
            GraphicsConfig.EnableScreenSpaceReflections.Value = true;

            // Like Balanced, apart from enabling SSR; blur and backfaces are set explicitly here,
            // and ParticleRaycastBudget is left at the base value.
            GraphicsConfig.SSRQuality.Value = ScreenSpaceReflectionModel.SSRResolution.Low;
            GraphicsConfig.SSRIterationCount.Value = 128;
            GraphicsConfig.SSRStepSize.Value = 3;
            GraphicsConfig.SSRMaxDistance.Value = 140f;
            GraphicsConfig.SSRReflectionMultiplier.Value = 1f;
            GraphicsConfig.SSRReflectionBlur.Value = 1f;
            GraphicsConfig.SSRReflectBackfaces.Value = false;

            // AO
            GraphicsConfig.AOSampleCount.Value = AmplifyOcclusion.SampleCountLevel.High;
            GraphicsConfig.AOFullResolution.Value = true;
            GraphicsConfig.AOIntensity.Value = 1.1f;
            GraphicsConfig.AORadius.Value = 2.2f;
            GraphicsConfig.AOPowerExponent.Value = 1.8f;

            // Shadows
            GraphicsConfig.ShadowDistance.Value = 320f;
            GraphicsConfig.ShadowMapResolution.Value = ShadowResolution.VeryHigh;
            GraphicsConfig.ShadowCascades.Value = 4;

            // Lighting
            GraphicsConfig.PixelLightCount.Value = 16;
            GraphicsConfig.PointLightDistance.Value = 80f;
            GraphicsConfig.PointLightShadowDistance.Value = 50f;
            GraphicsConfig.PointLightLimit.Value = 80;
            GraphicsConfig.PointLightShadowLimit.Value = 12;

            // LOD & physics
            GraphicsConfig.LodBias.Value = 3.5f;
            GraphicsConfig.MaximumLodLevel.Value = 0;
            GraphicsConfig.EnableLodCrossFade.Value = true;

            // World
            GraphicsConfig.ClutterDistance.Value = 80f;
            GraphicsConfig.ClutterDensityScale.Value = 1.25f;

            // AA
            GraphicsConfig.CustomRenderScalePercent.Value = 100;
            GraphicsConfig.AAMode.Value = GraphicsConfig.AntiAliasingMode.TAA;

            // Textures
            GraphicsConfig.AnisotropicMode.Value = AnisotropicFiltering.ForceEnable;
            GraphicsConfig.ForceMaxTextureResolution.Value = true;

            // Async uploads
            GraphicsConfig.MaxQueuedFrames.Value = 1;
            GraphicsConfig.AsyncUploadBufferSizeMB.Value = 64;
            GraphicsConfig.AsyncUploadTimeSliceMS.Value = 8;

            // Visual effects & camera
            GraphicsConfig.SmokePuffSize.Value = 1.8f;
            GraphicsConfig.SpiritVfxIntensity.Value = 1.25f;
            SetCameraDials(75f, 10f);
            GraphicsConfig.SunShaftsIntensity.Value = 1.25f;

            // Tessellation
            GraphicsConfig.WaterTessellation.Value = 8f;
            GraphicsConfig.TerrainTessellation.Value = 6f;
        }

        /// <summary>
        /// Ultra preset!
        /// </summary>
        private static void ApplyUltra()
        {
            // Reset base
            ResetToBase();

            // SSR
            GraphicsConfig.EnableScreenSpaceReflections.Value = true;

            // Ultra and the SSRT tier are the only ones that set ParticleRaycastBudget; every
            // other tier keeps the base value from ResetToBase.
            GraphicsConfig.SSRQuality.Value = ScreenSpaceReflectionModel.SSRResolution.High;
            GraphicsConfig.SSRIterationCount.Value = 256;
            GraphicsConfig.SSRStepSize.Value = 2;
            GraphicsConfig.SSRMaxDistance.Value = 200f;
            GraphicsConfig.SSRReflectionMultiplier.Value = 1.1f;
            GraphicsConfig.SSRReflectionBlur.Value = 1f;
            GraphicsConfig.SSRReflectBackfaces.Value = true;

            // AO
            GraphicsConfig.AOSampleCount.Value = AmplifyOcclusion.SampleCountLevel.VeryHigh;
            GraphicsConfig.AOFullResolution.Value = true;
            GraphicsConfig.AOIntensity.Value = 1.2f;
            GraphicsConfig.AORadius.Value = 2.5f;
            GraphicsConfig.AOPowerExponent.Value = 1.9f;

            // Shadows
            GraphicsConfig.ShadowDistance.Value = 480f;
            GraphicsConfig.ShadowMapResolution.Value = ShadowResolution.VeryHigh;
            GraphicsConfig.ShadowCascades.Value = 4;

            // Lighting
            GraphicsConfig.PixelLightCount.Value = 24;
            GraphicsConfig.PointLightDistance.Value = 110f;
            GraphicsConfig.PointLightShadowDistance.Value = 70f;
            GraphicsConfig.PointLightLimit.Value = -1;
            GraphicsConfig.PointLightShadowLimit.Value = -1;

            // LOD & physics
            GraphicsConfig.LodBias.Value = 5f;
            GraphicsConfig.MaximumLodLevel.Value = 0;
            GraphicsConfig.EnableLodCrossFade.Value = true;

            // World
            GraphicsConfig.ClutterDistance.Value = 105f;
            GraphicsConfig.ClutterDensityScale.Value = 1.5f;

            // AA
            GraphicsConfig.CustomRenderScalePercent.Value = 100;
            GraphicsConfig.AAMode.Value = GraphicsConfig.AntiAliasingMode.TAA;

            // Textures
            GraphicsConfig.AnisotropicMode.Value = AnisotropicFiltering.ForceEnable;
            GraphicsConfig.ForceMaxTextureResolution.Value = true;

            // Async uploads
            GraphicsConfig.MaxQueuedFrames.Value = 1;
            GraphicsConfig.AsyncUploadBufferSizeMB.Value = 128;
            GraphicsConfig.AsyncUploadTimeSliceMS.Value = 12;

            // Physics
            GraphicsConfig.ParticleRaycastBudget.Value = 8192;

            // Visual effects & camera
            GraphicsConfig.SmokePuffSize.Value = 2f;
            GraphicsConfig.SpiritVfxIntensity.Value = 1.4f;
            SetCameraDials(80f, 12f);
            GraphicsConfig.SunShaftsIntensity.Value = 1.4f;

            // Tessellation
            GraphicsConfig.WaterTessellation.Value = 12f;
            GraphicsConfig.TerrainTessellation.Value = 8f;
        }

        /// <summary>
        /// Cinematic SSRT (Raymarched) preset!
        /// </summary>
        private static void ApplyCinematicSSRT()
        {
            // Reset base
            ResetToBase();

            // SSR
            GraphicsConfig.EnableScreenSpaceReflections.Value = true;

            // Highest tier: the same dial groups as Ultra with larger values, plus colour grading,
            // which no other tier overrides.
            GraphicsConfig.SSRQuality.Value = ScreenSpaceReflectionModel.SSRResolution.High;
            GraphicsConfig.SSRIterationCount.Value = 512;
            GraphicsConfig.SSRStepSize.Value = 2;
            GraphicsConfig.SSRMaxDistance.Value = 280f;
            GraphicsConfig.SSRReflectionMultiplier.Value = 1.25f;
            GraphicsConfig.SSRReflectionBlur.Value = 0.8f;
            GraphicsConfig.SSRReflectBackfaces.Value = true;

            // AO
            GraphicsConfig.AOSampleCount.Value = AmplifyOcclusion.SampleCountLevel.VeryHigh;
            GraphicsConfig.AOFullResolution.Value = true;
            GraphicsConfig.AOIntensity.Value = 1.35f;
            GraphicsConfig.AORadius.Value = 3f;
            GraphicsConfig.AOPowerExponent.Value = 2f;

            // Shadows
            GraphicsConfig.ShadowDistance.Value = 700f;
            GraphicsConfig.ShadowMapResolution.Value = ShadowResolution.VeryHigh;
            GraphicsConfig.ShadowCascades.Value = 4;

            // Lighting
            GraphicsConfig.PixelLightCount.Value = 32;
            GraphicsConfig.PointLightDistance.Value = 150f;
            GraphicsConfig.PointLightShadowDistance.Value = 90f;
            GraphicsConfig.PointLightLimit.Value = -1;
            GraphicsConfig.PointLightShadowLimit.Value = -1;

            // LOD & physics
            GraphicsConfig.LodBias.Value = 7.5f;
            GraphicsConfig.MaximumLodLevel.Value = 0;
            GraphicsConfig.EnableLodCrossFade.Value = true;

            // World
            GraphicsConfig.ClutterDistance.Value = 130f;
            GraphicsConfig.ClutterDensityScale.Value = 1.8f;

            // AA
            GraphicsConfig.CustomRenderScalePercent.Value = 100;
            GraphicsConfig.AAMode.Value = GraphicsConfig.AntiAliasingMode.TAA;

            // Textures
            GraphicsConfig.AnisotropicMode.Value = AnisotropicFiltering.ForceEnable;
            GraphicsConfig.ForceMaxTextureResolution.Value = true;

            // Async uploads
            GraphicsConfig.MaxQueuedFrames.Value = 1;
            GraphicsConfig.AsyncUploadBufferSizeMB.Value = 128;
            GraphicsConfig.AsyncUploadTimeSliceMS.Value = 16;

            // Physics
            GraphicsConfig.ParticleRaycastBudget.Value = 16384;

            // Colour grading
            GraphicsConfig.OverrideColorGrading.Value = true;
            // ACES is already the base tonemapper from CreateVanillaData; this tier differs by
            // turning OverrideColorGrading on so the tonemapper takes effect.
            GraphicsConfig.TonemapperMode.Value = ColorGradingModel.Tonemapper.ACES;

            // Visual effects & camera
            GraphicsConfig.SmokePuffSize.Value = 2.4f;
            GraphicsConfig.SpiritVfxIntensity.Value = 1.6f;
            SetCameraDials(85f, 15f);
            GraphicsConfig.SunShaftsIntensity.Value = 1.6f;

            // Tessellation
            GraphicsConfig.WaterTessellation.Value = 16f;
            GraphicsConfig.TerrainTessellation.Value = 12f;
        }
    }
}
