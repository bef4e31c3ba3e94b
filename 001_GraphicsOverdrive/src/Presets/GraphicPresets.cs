/*
 * Manages graphics presets as full snapshots of the GraphicsConfig dials. CaptureCurrentSettings
 * reads every dial into a PresetData, ApplyPresetData writes one back, and JSON files in the
 * presets directory hold saved snapshots. Built-in profiles come from builders that reset to a
 * shared base and then override selected dials; ApplyPresetCore sends a name to those builders or
 * to a saved file, then refreshes the game through GraphicsController. A text map in
 * GraphicsConfig links display sizes to profile names, and CheckResolutionChange polls the window
 * size, debounces changes and switches to the linked profile. At launch the first decision can
 * wait until the window reaches the size the game saved in PlayerPrefs, with CheckResolutionChange
 * driving that wait; all state lives in static fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using GraphicsOverdrive.Tune;
using UnityEngine;
using UnityEngine.PostProcessing;

namespace GraphicsOverdrive.Presets
{
    /// <summary>
    /// Saves, loads and applies whole graphic-settings presets. It can capture all the dials to a
    /// JSON file in the presets directory or apply a built-in baseline preset. It also links a
    /// preset to a display resolution, so profiles switch automatically when the display size changes.
    /// </summary>
    public static class GraphicPresets
    {
        /// <summary>
        /// Resolved on the first call to GetPresetsDirectory and reused afterwards; null means it
        /// has not been resolved yet.
        /// </summary>
        private static string s_presetsDirectory = null;

        // Built-in RESERVED names. The built-ins shadow same-named JSON files at load time
        // (ApplyPresetCore dispatches to ApplyVanilla/etc. BEFORE the file probe), so a saved file
        // under one of these names could never be loaded and would only confuse. We refuse to save
        // under these names and tell the user to pick another.
        private static readonly string[] s_builtInPresetNames =
        {
            "vanilla", "balanced", "high", "ultra", "ssrt", "raymarched", "custom"
        };

        // Per-preset dial definitions: each built-in preset is applied in a sandbox and captured.
        // Built once (lazily) and then reused.
        private static Dictionary<string, PresetData> s_definitions;
        /// <summary>
        /// Set before the first BuildDefinitions attempt so a failed build is never retried; with
        /// s_definitions still null, DefinitionOf then returns null for every name for the rest of
        /// the session.
        /// </summary>
        private static bool s_definitionsTried;

        /// <summary>
        /// Resolves the folder once: under BepInEx's config path when that is known, otherwise
        /// under the working directory's BepInEx/config, in both cases in a
        /// GraphicsOverdrive/Presets subfolder that is created if absent.
        /// </summary>
        public static string GetPresetsDirectory()
        {
            if (s_presetsDirectory == null)
            {
                try
                {
                    string configDir = BepInEx.Paths.ConfigPath;
                    if (string.IsNullOrEmpty(configDir))
                    {
                        configDir = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
                    }
                    s_presetsDirectory = Path.Combine(configDir, "GraphicsOverdrive", "Presets");
                    if (!Directory.Exists(s_presetsDirectory))
                    {
                        Directory.CreateDirectory(s_presetsDirectory);
                    }
                }
                catch (Exception ex)
                {
                    Plugin.LogWarning("[GraphicPresets] Could not create presets directory: " + ex.Message);
                    // Fallback is a flat folder in the working directory. This CreateDirectory is
                    // outside any try, so an error here reaches the caller; every caller in this
                    // class makes the call inside its own try block and logs it.
                    s_presetsDirectory = Path.Combine(Directory.GetCurrentDirectory(), "GraphicsOverdrivePresets");
                    Directory.CreateDirectory(s_presetsDirectory);
                }
            }
            return s_presetsDirectory;
        }

        /// <summary>
        /// Matching ignores case and surrounding spaces, so ' High ' and 'HIGH' both count as
        /// built-in; 'custom' is in the list too, so the Custom label can never become a file name.
        /// </summary>
        public static bool IsBuiltInPresetName(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            string norm = name.Trim().ToLowerInvariant();
            return Array.IndexOf(s_builtInPresetNames, norm) >= 0;
        }

        /// <summary>
        /// Returns a sanitized version of <paramref name="name"/> that is safe to use as a file basename,
        /// so a name like "C:\..\foo" or ":foo" can never write outside the presets directory.
        /// </summary>
        public static string SanitizePresetName(string name)
        {
            // Each character the platform rejects in a file name becomes '_'; for example
            // 'my:preset?' gives 'my_preset_' where ':' and '?' are rejected. Null becomes an
            // empty name, and leading and trailing spaces are trimmed first.
            char[] invalid = Path.GetInvalidFileNameChars();
            string result = (name ?? "").Trim();
            foreach (char c in invalid) result = result.Replace(c, '_');
            // Path separators in the name must never escape the presets directory, even on an
            // OS where (e.g.) '\' is a valid filename char (mono / wine).
            result = result.Replace('\\', '_').Replace('/', '_');
            return result;
        }

        // Resolve a sanitized preset name to its on-disk JSON path. Used by every IO op so
        // save / load / delete stay symmetric.
        private static string PresetPath(string sanitizedName)
        {
            return Path.Combine(GetPresetsDirectory(), sanitizedName + ".json");
        }

        /// <summary>
        /// Enumerates user-saved JSON presets directly off disk, sorted case-insensitively.
        /// </summary>
        public static List<string> GetCustomPresetNames()
        {
            // On any error the list built so far, usually empty, is returned after logging, so
            // callers never see an exception from listing.
            var names = new List<string>();
            try
            {
                string dir = GetPresetsDirectory();
                if (Directory.Exists(dir))
                {
                    // Only the top level of the folder is scanned, names are file base names
                    // without '.json', and the list is not filtered against the built-in names.
                    string[] files = Directory.GetFiles(dir, "*.json");
                    foreach (string f in files)
                    {
                        names.Add(Path.GetFileNameWithoutExtension(f));
                    }
                    names.Sort(StringComparer.OrdinalIgnoreCase);
                }
            }
            catch (Exception ex)
            {
                Plugin.LogWarning("[GraphicPresets] Error listing presets: " + ex.Message);
            }
            return names;
        }

        /// <summary>
        /// Returns false for blank names, built-in names and any capture or IO error; on success
        /// the file holds the live dials and the saved name becomes the current profile.
        /// </summary>
        public static bool SaveCustomPreset(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            try
            {
                // Sanitize BEFORE writing the file, so a name with separators or invalid
                // characters can never escape the presets directory or be invisible to
                // LoadCustomPreset. The sanitized name is also the stored preset name.
                name = SanitizePresetName(name);
                // The check runs on the sanitized name, so 'High' or ' ultra ' is refused here
                // even though sanitizing alone would have accepted it as a file name.
                if (IsBuiltInPresetName(name))
                {
                    Plugin.LogWarning("[GraphicPresets] '" + name + "' is a built-in preset name and cannot be used for a saved preset.");
                    return false;
                }
                PresetData data = CaptureCurrentSettings(name);
                // Version is metadata only: SameSettings blanks it before comparing, and the
                // backward-compatibility fill in LoadCustomPreset skips it.
                data.Version = "1.2.3";
                string json = JsonUtility.ToJson(data, true);
                string path = PresetPath(name);
                // Write then rename: a mid-write kill must never leave a truncated preset.
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, json);
                // File.Move does not overwrite an existing target, so the previous file is removed
                // just before the rename; the new content is already complete in the .tmp file at
                // that point.
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                File.Move(tmp, path);
                Plugin.LogInfo("[GraphicPresets] Successfully saved preset '" + name + "' to " + path);
                // The saved name becomes the current profile and the PresetMerge base is cleared,
                // the same two steps LoadCustomPreset takes after a successful load.
                GraphicsConfig.CurrentPreset.Value = name;
                PresetMerge.ClearBase();
                return true;
            }
            catch (Exception ex)
            {
                Plugin.LogError("[GraphicPresets] Error saving preset '" + name + "': " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns false for a blank name, a missing file, JSON that parses to null, or any error;
        /// on success the dials, the current profile name and the game state are all updated.
        /// </summary>
        public static bool LoadCustomPreset(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            try
            {
                // Sanitize BEFORE resolving the on-disk path so a name with separators can never
                // load a file outside the presets directory.
                name = SanitizePresetName(name);
                string path = PresetPath(name);
                if (!File.Exists(path))
                {
                    Plugin.LogWarning("[GraphicPresets] Preset file not found: " + path);
                    return false;
                }
                string json = File.ReadAllText(path);
                // JsonUtility leaves fields absent from the text at the values a new PresetData
                // gets, which the loop below replaces with live values where the key is missing.
                PresetData data = JsonUtility.FromJson<PresetData>(json);
                if (data == null)
                {
                    Plugin.LogError("[GraphicPresets] Failed to deserialize preset JSON at " + path);
                    return false;
                }

                // Backward compatibility: if the saved JSON predates a field, fill it from current.
                PresetData current = CaptureCurrentSettings(name);
                // GetFields() with no binding flags returns the public fields of PresetData; the
                // presence test is a plain text search for the quoted field name in the raw JSON.
                foreach (var field in typeof(PresetData).GetFields())
                {
                    if (field.Name != "Name" && field.Name != "CreatedAt" && field.Name != "Version")
                    {
                        string fieldToken = "\"" + field.Name + "\"";
                        if (!json.Contains(fieldToken))
                        {
                            field.SetValue(data, field.GetValue(current));
                        }
                    }
                }

                // Dials are written first, inside ApplyPresetData's write bracket; the profile
                // name, ApplyAll and TriggerSettingsChanged follow only once the whole set is in
                // place.
                ApplyPresetData(data);

                GraphicsConfig.CurrentPreset.Value = name;
                PresetMerge.ClearBase();
                GraphicsController.ApplyAll();
                GraphicsConfig.TriggerSettingsChanged();
                Plugin.LogInfo("[GraphicPresets] Successfully loaded and applied preset '" + name + "'");
                return true;
            }
            catch (Exception ex)
            {
                Plugin.LogError("[GraphicPresets] Error loading preset '" + name + "': " + ex.Message);
                return false;
            }
        }

        // Same dial values, metadata ignored. JsonUtility renders floats the same for a capture
        // and a parse of its own output, so an honest preset copy passes.
        private static bool SameSettings(PresetData a, PresetData b)
        {
            // Both objects have their metadata blanked for the comparison and restored afterwards,
            // so the caller's objects keep their names and dates. Comparing the whole JSON text
            // covers any dial field PresetData gains without editing this method.
            string an = a.Name, ac = a.CreatedAt, av = a.Version;
            string bn = b.Name, bc = b.CreatedAt, bv = b.Version;
            a.Name = b.Name = "";
            a.CreatedAt = b.CreatedAt = "";
            a.Version = b.Version = "";
            // Compact JSON is produced on both sides, so formatting differences such as the
            // pretty-printed layout of saved files cannot cause a mismatch.
            bool same = JsonUtility.ToJson(a) == JsonUtility.ToJson(b);
            a.Name = an; a.CreatedAt = ac; a.Version = av;
            b.Name = bn; b.CreatedAt = bc; b.Version = bv;
            return same;
        }

        /// <summary>
        /// True when the preset's saved file holds exactly the current dial values, so the user
        /// knows that applying it would change nothing.
        /// </summary>
        public static bool MatchesCurrentSettings(string name)
        {
            // Any read or parse error counts as no match and is only logged.
            try
            {
                string path = PresetPath(SanitizePresetName(name));
                if (!File.Exists(path)) return false;
                PresetData saved = JsonUtility.FromJson<PresetData>(File.ReadAllText(path));
                // The capture is given an empty name because Name is blanked inside SameSettings
                // anyway.
                return saved != null && SameSettings(saved, CaptureCurrentSettings(""));
            }
            catch (Exception ex)
            {
                Plugin.LogWarning("[GraphicPresets] Could not compare preset '" + name + "' with the current dials: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns true only when a file existed and was deleted; the current profile name and any
        /// resolution links naming this preset are left as they are.
        /// </summary>
        public static bool DeleteCustomPreset(string name)
        {
            try
            {
                string path = PresetPath(SanitizePresetName(name));
                if (File.Exists(path))
                {
                    File.Delete(path);
                    Plugin.LogInfo("[GraphicPresets] Deleted preset '" + name + "'");
                    return true;
                }
            }
            catch (Exception ex)
            {
                Plugin.LogWarning("[GraphicPresets] Error deleting preset '" + name + "': " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Captures values directly from the live GraphicsConfig properties.
        /// </summary>
        public static PresetData CaptureCurrentSettings(string name)
        {
            // Enum dials are stored as their int values so PresetData holds only plain fields for
            // JsonUtility; ApplyPresetDataCore casts them back. CreatedAt uses local time and is
            // ignored by SameSettings.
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
        /// Applies values directly into GraphicsConfig live properties.
        /// </summary>
        public static void ApplyPresetData(PresetData data)
        {
            // The write bracket is closed in finally even if a dial write throws. Brackets nest in
            // practice: ResetToBase calls this from inside ApplyPreset's own bracket, and
            // LoadCustomPreset does the same when reached through ApplyPresetCore.
            GraphicsConfig.BeginPresetWrite();
            try { ApplyPresetDataCore(data); }
            finally { GraphicsConfig.EndPresetWrite(); }
        }

        /// <summary>
        /// Every field is written, so a PresetData whose fields were left at their initial values
        /// resets those dials too; CreateVanillaData relies on this for everything it does not set.
        /// </summary>
        private static void ApplyPresetDataCore(PresetData data)
        {
            GraphicsConfig.EnableScreenSpaceReflections.Value = data.EnableScreenSpaceReflections;
            // Ints are cast back to their enum types without a range check, so a number with no
            // matching member, for example from a hand-edited file, is written as an unnamed enum
            // value rather than rejected.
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

        /// <summary>Current display resolution key, e.g. "1920x1080". Falls back to the monitor's
        /// current mode while the window size is not known yet.</summary>
        public static string GetCurrentResolutionKey()
        {
            int w = Screen.width, h = Screen.height;
            if (w <= 0 || h <= 0)
            {
                w = Screen.currentResolution.width;
                h = Screen.currentResolution.height;
            }
            // Same format as ResolutionKeyOf, so keys built either way compare equal in the
            // resolution map.
            return string.Format("{0}x{1}", w, h);
        }

        /// <summary>Parses the "1920x1080:Balanced;2560x1440:High" binding map (case-insensitive keys).</summary>
        public static Dictionary<string, string> ParseResolutionMap(string raw)
        {
            // Keys compare ignoring case, so '1920X1080' finds an entry stored as '1920x1080'.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(raw)) return map;
            string[] pairs = raw.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string p in pairs)
            {
                // Example: '1920x1080:Balanced;;bad;2560x1440:' gives one entry. The empty piece
                // is dropped by Split, 'bad' has no colon, and '2560x1440:' has nothing after its
                // colon. Only the first colon splits, so a value keeps any later colons, and a
                // repeated key keeps its last value.
                int idx = p.IndexOf(':');
                if (idx > 0 && idx < p.Length - 1)
                {
                    string key = p.Substring(0, idx).Trim();
                    string val = p.Substring(idx + 1).Trim();
                    if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(val)) map[key] = val;
                }
            }
            return map;
        }

        public static string SerializeResolutionMap(Dictionary<string, string> dict)
        {
            // A null or empty map becomes an empty string, which ParseResolutionMap reads back as
            // an empty map; entries are joined in the dictionary's enumeration order.
            if (dict == null || dict.Count == 0) return "";
            var parts = new List<string>();
            foreach (var kvp in dict) parts.Add(kvp.Key + ":" + kvp.Value);
            return string.Join(";", parts);
        }

        /// <summary>
        /// Binds the current window size to presetName and also makes that name the current
        /// profile; 'Custom' and blank names are never bound. ApplyPresetCore calls this when
        /// saveResolution is true, before any dial is written.
        /// </summary>
        public static void SaveResolutionPreset(string presetName)
        {
            if (string.IsNullOrWhiteSpace(presetName) || string.Equals(presetName, "Custom", StringComparison.OrdinalIgnoreCase))
                return;

            string resKey = GetCurrentResolutionKey();
            Dictionary<string, string> map = ParseResolutionMap(GraphicsConfig.ResolutionPresetsMap.Value);
            map[resKey] = presetName;
            GraphicsConfig.ResolutionPresetsMap.Value = SerializeResolutionMap(map);
            GraphicsConfig.CurrentPreset.Value = presetName;

            Plugin.LogInfo("[GraphicPresets] Linked preset '" + presetName + "' to display resolution " + resKey);
        }

        /// <summary>
        /// Binds <paramref name="presetName"/> (built-in profile or saved custom preset) to display
        /// resolution <paramref name="resolutionKey"/> (e.g. "1920x1080").
        /// </summary>
        public static bool LinkPresetToResolution(string presetName, string resolutionKey)
        {
            // Unlike SaveResolutionPreset this binds any size given and leaves the current profile
            // alone. Example: '2560x1440' splits at index 4 into 2560 and 1440; 'x1080', '0x720'
            // and '1920by1080' are refused and return false.
            if (string.IsNullOrWhiteSpace(presetName) || string.Equals(presetName, "Custom", StringComparison.OrdinalIgnoreCase))
                return false;
            resolutionKey = (resolutionKey ?? "").Trim();
            int xi = resolutionKey.IndexOf('x');
            int w, h;
            if (xi <= 0 || !int.TryParse(resolutionKey.Substring(0, xi), out w) ||
                !int.TryParse(resolutionKey.Substring(xi + 1), out h) || w <= 0 || h <= 0)
                return false;
            Dictionary<string, string> map = ParseResolutionMap(GraphicsConfig.ResolutionPresetsMap.Value);
            map[resolutionKey] = presetName.Trim();
            GraphicsConfig.ResolutionPresetsMap.Value = SerializeResolutionMap(map);
            Plugin.LogInfo("[GraphicPresets] Linked preset '" + presetName + "' to display resolution " + resolutionKey);
            return true;
        }

        public static string ResolutionKeyOf(int width, int height)
        {
            return string.Format("{0}x{1}", width, height);
        }

        // Built-in preset name -> a copy of its dial set, built by applying the preset and reading
        // the live settings back. Cached for the rest of the session; null for non-built-in names.
        public static PresetData DefinitionOf(string name)
        {
            // Aliases collapse here: 'Raymarched' looks up the 'ssrt' entry, while 'Custom' or a
            // saved file's name returns null without building anything.
            string canonical = CanonicalBuiltIn(name);
            if (canonical == null) return null;
            // Only the first call for a built-in name may build; the tried flag stops a failed
            // build from running again and reapplying every built-in profile a second time.
            if (s_definitions == null && !s_definitionsTried) { s_definitionsTried = true; BuildDefinitions(); }
            PresetData data;
            return s_definitions != null && s_definitions.TryGetValue(canonical, out data) ? PresetMerge.CopyOf(data) : null;
        }

        // Applies each built-in preset in turn, captures its dials, then restores the dials that
        // were live before. The definitions are kept only when every preset was captured.
        private static void BuildDefinitions()
        {
            // Captured before any scope opens, so the restore in finally writes back the dials the
            // user had live.
            var definitions = new Dictionary<string, PresetData>();
            var before = CaptureCurrentSettings("before");
            // Three scopes open in this order and close in reverse in the inner finally, so they
            // stay balanced even when the restore itself throws.
            GraphicsConfig.BeginPresetWrite();
            GraphicsConfig.BeginQuietWrite();
            TuneSession.BeginTemporary();
            try
            {
                // 'raymarched' is left out because CanonicalBuiltIn maps it to 'ssrt', and
                // 'custom' has no dial set. The builders are called directly rather than through
                // ApplyPresetCore, so the current profile name, ApplyAll and the PresetMerge
                // record are untouched.
                string[] names = { "vanilla", "balanced", "high", "ultra", "ssrt" };
                foreach (var preset_name in names)
                {
                    switch (preset_name)
                    {
                        case "vanilla": ApplyVanilla(); break;
                        case "balanced": ApplyBalanced(); break;
                        case "high": ApplyHigh(); break;
                        case "ultra": ApplyUltra(); break;
                        default: ApplyCinematicSSRT(); break;
                    }
                    var data = CaptureCurrentSettings(preset_name);
                    data.CreatedAt = ""; // constant for a given build: keeps the comparison exact
                    definitions[preset_name] = data;
                }
                // Assigned only after the loop completes, so an exception partway leaves
                // s_definitions null rather than holding only some profiles.
                s_definitions = definitions;
            }
            catch (Exception ex)
            {
                Plugin.LogWarning("[GraphicPresets] Could not read the presets' values: " + ex.Message);
            }
            finally
            {
                // The restore runs whether or not the captures succeeded.
                try { ApplyPresetData(before); }
                finally { TuneSession.EndTemporary(); GraphicsConfig.EndQuietWrite(); GraphicsConfig.EndPresetWrite(); }
            }
        }

        /// <summary>
        /// Marks the live dials as the user's custom work: stops the resolution link from
        /// switching the profile on the next display change, and points any mapping for the
        /// current resolution that still named another profile at Custom.
        /// </summary>
        public static void MarkCustom()
        {
            // The name is written only when it differs, ignoring case, so repeated calls do not
            // rewrite the config entry.
            const string custom = "Custom";
            if (!string.Equals(GraphicsConfig.CurrentPreset.Value, custom, StringComparison.OrdinalIgnoreCase))
                GraphicsConfig.CurrentPreset.Value = custom;
            string resKey = GetCurrentResolutionKey();
            Dictionary<string, string> map = ParseResolutionMap(GraphicsConfig.ResolutionPresetsMap.Value);
            string bound;
            // Only an existing entry for the current size is rewritten; with no entry none is
            // added, and entries for other sizes keep their profiles. Example: '1920x1080:High' at
            // 1920x1080 becomes '1920x1080:Custom', which matches CurrentPreset, so
            // CheckResolutionChange has nothing to switch.
            if (map.TryGetValue(resKey, out bound) && !string.Equals(bound, custom, StringComparison.OrdinalIgnoreCase))
            {
                map[resKey] = custom;
                GraphicsConfig.ResolutionPresetsMap.Value = SerializeResolutionMap(map);
            }
        }

        /// <summary>Resolves the preset linked to the current display resolution, or falls back to last used.</summary>
        public static string GetPresetForCurrentResolution()
        {
            // Lookup order is the entry for the current size, then the last current profile, then
            // 'balanced'. Example: map '2560x1440:Ultra' at 1920x1080 with CurrentPreset 'High'
            // returns 'High'.
            string resKey = GetCurrentResolutionKey();
            Dictionary<string, string> map = ParseResolutionMap(GraphicsConfig.ResolutionPresetsMap.Value);
            string bound;
            if (map.TryGetValue(resKey, out bound) && !string.IsNullOrWhiteSpace(bound))
                return bound;
            if (!string.IsNullOrWhiteSpace(GraphicsConfig.CurrentPreset.Value))
                return GraphicsConfig.CurrentPreset.Value;
            return "balanced";
        }

        /// <summary>
        /// Last window size CheckResolutionChange saw; 0x0 means not seeded yet. RunStartup seeds
        /// it with the launch size.
        /// </summary>
        private static int s_lastWidth = 0;
        private static int s_lastHeight = 0;
        /// <summary>
        /// Time of the last size change not yet acted on; -1 means no switch is pending.
        /// </summary>
        private static float s_resolutionChangedAt = -1f;

        // Wait for the window the user had LAST session: fullscreen started from the saved settings
        // passes through another size before Unity builds the window, and a resolution read then
        // names a size the session never had, which would link it to a wrong profile. The game saves
        // its window size in PlayerPrefs; a value differing from the current size shows the window
        // is not settled yet.
        internal static bool StartupDecided { get; private set; }

        /// <summary>
        /// Upper bound on the wait for the saved size; once reached, TickStartup decides with
        /// whatever size the window has.
        /// </summary>
        private const float StartupWaitSeconds = 20f;
        private const float StartupSettleSeconds = 1.5f;   // the window moving then standing is a window built from its own saved size
        private const float StartupDropSeconds = 30f;      // a sweep (Test and Tune) running past Awake is the user's work, not a start-up
        /// <summary>
        /// Time the window size last changed during the start-up wait; -1 until it first changes,
        /// so a window that never moves cannot count as settled.
        /// </summary>
        private static float s_startupMovedAt = -1f;

        /// <summary>
        /// While true, CheckResolutionChange only drives TickStartup; ApplyLastPresetOnStartup sets
        /// it and TickStartup clears it.
        /// </summary>
        private static bool s_startupPending;
        private static bool s_startupFresh;
        private static float s_startupSince;
        /// <summary>
        /// Size the game saved, which the wait is for.
        /// </summary>
        private static int s_startupWantW, s_startupWantH;
        /// <summary>
        /// Last size seen during the wait, used to detect movement.
        /// </summary>
        private static int s_startupSeenW, s_startupSeenH;

        private static bool WindowSizePending(out int wantW, out int wantH)
        {
            wantW = wantH = 0;
            // A missing width or height reads 0 and a missing mode reads -1, and either one means
            // there is nothing to wait for. The wait is needed only with a positive saved size,
            // native size off, a saved mode of 0 or 3, and a window not yet at that size.
            int w = PlayerPrefs.GetInt("Screenmanager Resolution Width", 0);
            int h = PlayerPrefs.GetInt("Screenmanager Resolution Height", 0);
            int fs = PlayerPrefs.GetInt("Screenmanager Fullscreen mode", -1);
            bool native = PlayerPrefs.GetInt("Screenmanager Resolution Use Native", 0) != 0;
            // Native size is resolved by Unity after the preference keys are read; waiting on the
            // saved size would stall for the whole 20-second timeout.
            if (w <= 0 || h <= 0 || native || (fs != 0 && fs != 3) || (Screen.width == w && Screen.height == h)) return false;
            wantW = w;
            wantH = h;
            return true;
        }

        private static void TickStartup()
        {
            // Unscaled time keeps the waits running while game time is paused or slowed.
            float now = Time.unscaledTime;
            int w = Screen.width, h = Screen.height;
            // Any size change restarts the settle clock.
            if (w != s_startupSeenW || h != s_startupSeenH)
            {
                s_startupSeenW = w;
                s_startupSeenH = h;
                s_startupMovedAt = now;
            }

            // Example: saved 2560x1440, pending since t=3. If the window reaches 2560x1440 at t=5
            // the decision is made then. If it jumps to 1920x1080 at t=4 and stays, settled holds
            // from t=5.5. If it never changes, timeout decides at t=23.
            bool reached = w == s_startupWantW && h == s_startupWantH;
            bool settled = s_startupMovedAt >= 0f && now - s_startupMovedAt >= StartupSettleSeconds;
            bool timedOut = now - s_startupSince >= StartupWaitSeconds;
            if (!reached && !settled && !timedOut) return;

            s_startupPending = false;
            // Since timeout decides from 20 s, this drop only triggers when no call reached this
            // point between 20 and 30 s. The start-up apply is then skipped but StartupDecided is
            // still set, and s_lastWidth stays 0 so the next check seeds it.
            if (now - s_startupSince >= StartupDropSeconds)
            {
                StartupDecided = true;
                Plugin.LogInfo("[GraphicPresets] The start-up preset decision was held back too long (a Test and Tune session ran), so it is skipped this start.");
                return;
            }
            Plugin.LogInfo(string.Format("[GraphicPresets] The window is {0}x{1} now ({2}): start-up preset decision.",
                w, h, reached ? "the size the game saved" : settled ? string.Format("it moved and stood still, the game saved {0}x{1}", s_startupWantW, s_startupWantH) : string.Format("{0:0} s passed, the game saved {1}x{2}", StartupWaitSeconds, s_startupWantW, s_startupWantH)));
            // The install flag recorded when the wait began is passed on unchanged.
            RunStartup(s_startupFresh);
        }

        /// <summary>
        /// Decides at once, or, when WindowSizePending reports the saved size is not applied yet,
        /// records the wait state and returns; CheckResolutionChange then drives TickStartup until
        /// it calls RunStartup.
        /// </summary>
        public static void ApplyLastPresetOnStartup(bool freshInstall)
        {
            int wantW, wantH;
            if (WindowSizePending(out wantW, out wantH))
            {
                s_startupPending = true;
                s_startupFresh = freshInstall;
                s_startupSince = Time.unscaledTime;
                s_startupMovedAt = -1f;
                s_startupWantW = wantW;
                s_startupWantH = wantH;
                // Seeded with the present size so only later changes count as movement.
                s_startupSeenW = Screen.width;
                s_startupSeenH = Screen.height;
                Plugin.LogInfo(string.Format("[GraphicPresets] Startup initialization waits for the window: Screen is {0}x{1} now, the game saved {2}x{3} and Unity applies it after the plugins load.",
                    Screen.width, Screen.height, wantW, wantH));
                return;
            }
            RunStartup(freshInstall);
        }

        private static void RunStartup(bool freshInstall)
        {
            try
            {
                // Seeds the resolution watcher with the launch size so CheckResolutionChange does
                // not treat it as a change.
                s_lastWidth = Screen.width;
                s_lastHeight = Screen.height;

                string presetToApply = GetPresetForCurrentResolution();
                // Whether updated default dials are followed into the profile at launch.
                bool followDefaults = GraphicsConfig.FollowUpdatedDefaults?.Value ?? true;

                // A Custom profile keeps the user's dials as they are; only updated defaults are
                // followed when enabled.
                if (string.Equals(presetToApply, "Custom", StringComparison.OrdinalIgnoreCase))
                {
                    Plugin.LogInfo("[GraphicPresets] Startup initialization: Screen " + GetCurrentResolutionKey() + ". Keeping your custom dial values.");
                    // On a fresh install there are no earlier dials to bring forward. ApplyPreset
                    // with 'Custom' only sets the profile name and writes no dial.
                    if (!freshInstall && followDefaults) PresetMerge.FollowCustomProfile();
                    ApplyPreset(presetToApply, false);
                    return;
                }

                string presetName = GraphicsConfig.CurrentPreset.Value;
                // Captured before any apply, because the apply below overwrites the very dials
                // being compared.
                PresetData storedDials = CaptureCurrentSettings("stored");

                // Stale means the map names a different profile than the one last current.
                // Example: CurrentPreset 'High' while the map links this size to 'Ultra', so Ultra
                // is applied outright and the stored dials are not kept.
                bool firstLaunchOrStale = freshInstall || !string.Equals(presetToApply, presetName, StringComparison.OrdinalIgnoreCase);

                Plugin.LogInfo("[GraphicPresets] Startup initialization: Screen " + GetCurrentResolutionKey() + ". Auto-applying last preset '" + presetToApply + "'...");

                // A user who tuned a built-in profile keeps whatever the dials were left at when the
                // profile is current again - reapplying it must not silently wipe that work.
                string builtin = CanonicalBuiltIn(presetToApply);
                bool dialsRestorable = !firstLaunchOrStale;
                // A built-in, non-stale profile is handed to PresetMerge.ApplyAtStartup and the
                // checks below are skipped, so those checks only ever see saved files or unknown
                // names.
                if (dialsRestorable && builtin != null)
                {
                    PresetMerge.ApplyAtStartup(builtin, presetToApply, storedDials, followDefaults);
                    return;
                }

                // saveResolution is false, so launch never adds or changes a resolution link.
                ApplyPreset(presetToApply, false);

                // Dials that differ from their own preset: keep those dials and mark the profile
                // custom, so the preset is not forced over them on every start.
                if (dialsRestorable && !SameSettings(storedDials, CaptureCurrentSettings("applied")))
                {
                    // The stored dials go back through ApplyPresetData, then MarkCustom relabels
                    // the profile and this size's link, so the next start takes the Custom path
                    // instead of repeating this comparison.
                    ApplyPresetData(storedDials);
                    MarkCustom();
                    Plugin.LogInfo("[GraphicPresets] The dial values in the config differ from preset '" + presetToApply + "', so they were kept and the profile is now Custom. Pick the preset again to apply it.");
                }
            }
            catch (Exception ex)
            {
                Plugin.LogWarning("[GraphicPresets] Error applying last preset on startup: " + ex.Message);
            }
            finally
            {
                StartupDecided = true; // the resolution-change hook must not race the launch apply
            }
        }

        /// <summary>
        /// Each call either advances the start-up wait or runs one step of the debounce: record a
        /// size change, or, once the size has held for a second, switch profiles.
        /// </summary>
        public static void CheckResolutionChange()
        {
            if (s_startupPending)
            {
                TickStartup();
                return;
            }

            int w = Screen.width;
            int h = Screen.height;
            if (w <= 0 || h <= 0) return;

            // The first valid size only seeds the tracker; no switch follows from it.
            if (s_lastWidth == 0 && s_lastHeight == 0)
            {
                s_lastWidth = w;
                s_lastHeight = h;
                return;
            }

            if (w != s_lastWidth || h != s_lastHeight)
            {
                s_lastWidth = w;
                s_lastHeight = h;
                // Defer the profile switch: fullscreen toggling / alt-tab emit transient intermediate
                // sizes that must not thrash presets. The checks below settle then apply.
                s_resolutionChangedAt = Time.unscaledTime;
                return;
            }

            // Example: a change to 2560x1440 at t=10 is acted on at the first call at t>=11 with
            // the size unchanged; another change at t=10.6 restarts the wait from there.
            if (s_resolutionChangedAt < 0f || Time.unscaledTime - s_resolutionChangedAt < 1.0f) return;

            // Consume the deferred switch BEFORE anything that can throw, so a bad apply is not
            // re-attempted forever; if everything is skipped the next resolution change retries.
            s_resolutionChangedAt = -1f;

            // With auto-apply off the change is dropped rather than kept for later.
            if (!GraphicsConfig.AutoApplyResolutionPresets.Value) return;
            try
            {
                Dictionary<string, string> map = ParseResolutionMap(GraphicsConfig.ResolutionPresetsMap.Value);
                string presetName;
                if (!map.TryGetValue(GetCurrentResolutionKey(), out presetName) || string.IsNullOrWhiteSpace(presetName)) return;
                // Already the current profile, so there is nothing to apply; this also covers a
                // size bound to Custom while Custom is current.
                if (string.Equals(presetName, GraphicsConfig.CurrentPreset.Value, StringComparison.OrdinalIgnoreCase)) return;

                Plugin.LogInfo(string.Format("[GraphicPresets] Display resolution changed to {0}x{1}: switching to its linked profile '{2}'.", w, h, presetName));
                // saveResolution is false so the switch does not rewrite the map it was just read
                // from.
                ApplyPreset(presetName, false);
            }
            catch (Exception ex)
            {
                Plugin.LogWarning("[GraphicPresets] Error switching profile after a display change: " + ex.Message);
            }
        }

        /// <summary>
        /// Applies preset and links its name to current display resolution.
        /// </summary>
        public static void ApplyPreset(string presetName, bool saveResolution = true)
        {
            // saveResolution defaults to true, so a plain call also links the preset to the
            // current size and makes it current through SaveResolutionPreset before the dials are
            // written.
            GraphicsConfig.BeginPresetWrite();
            try { ApplyPresetCore(presetName, saveResolution, true); }
            finally { GraphicsConfig.EndPresetWrite(); }
        }

        /// <summary>
        /// Applies a preset WITHOUT recording it as the written built-in base.
        /// </summary>
        internal static void ApplyPresetWithoutRecord(string presetName)
        {
            // Same dispatch as ApplyPreset, but with both the resolution link and
            // PresetMerge.RecordWritten skipped.
            GraphicsConfig.BeginPresetWrite();
            try { ApplyPresetCore(presetName, false, false); }
            finally { GraphicsConfig.EndPresetWrite(); }
        }

        // Nested record holds: RecordHeld stays true while any hold is open.
        internal static int s_recordHold;
        /// <summary>
        /// Example: opening two holds makes the count 2; RecordHeld stays true until both are
        /// disposed.
        /// </summary>
        internal static bool RecordHeld { get { return s_recordHold > 0; } }
        /// <summary>
        /// Suited to a using block: the returned object releases its hold when disposed.
        /// </summary>
        public static IDisposable HoldPresetRecord() { s_recordHold++; return new RecordHold(); }
        private sealed class RecordHold : IDisposable
        {
            // Single-fire: disposing twice releases the hold only once.
            private bool m_open = true;
            public void Dispose()
            {
                if (!m_open) return;
                m_open = false;
                // The counter never goes below zero.
                if (GraphicPresets.s_recordHold > 0) GraphicPresets.s_recordHold--;
            }
        }

        private static void ApplyPresetCore(string presetName, bool saveResolution, bool record)
        {
            // Blank names fall back to 'balanced', the same default GetPresetForCurrentResolution
            // ends with.
            if (string.IsNullOrWhiteSpace(presetName))
            {
                presetName = "balanced";
            }

            // Custom changes only the label: no dials are written, nothing is linked and ApplyAll
            // is not called.
            if (string.Equals(presetName, "Custom", StringComparison.OrdinalIgnoreCase))
            {
                GraphicsConfig.CurrentPreset.Value = "Custom";
                return;
            }

            if (saveResolution)
            {
                SaveResolutionPreset(presetName);
            }

            bool applied = true;
            // Matching ignores case, and 'ssrt' and 'raymarched' share one builder.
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
                case "ssrt":
                case "raymarched":
                    ApplyCinematicSSRT();
                    break;
                default:
                    // A loaded file already sets the current preset and refreshes the settings.
                    if (LoadCustomPreset(presetName)) return;
                    // A file that cannot be loaded, for whatever reason, is handled like an
                    // unknown name.
                    applied = false;
                    break;
            }

            // An unknown name leaves the current values in place and marks them Custom.
            if (!applied)
            {
                Plugin.LogWarning("[GraphicPresets] Preset '" + presetName + "' does not exist, keeping the current values as 'Custom'.");
                GraphicsConfig.CurrentPreset.Value = "Custom";
                return;
            }

            // The name is stored as given, so 'Raymarched' stays the label while the record step
            // uses the canonical 'ssrt'.
            GraphicsConfig.CurrentPreset.Value = presetName;
            GraphicsController.ApplyAll();
            GraphicsConfig.TriggerSettingsChanged();
            // Remember the built-in base the dials were written from.
            if (record) PresetMerge.RecordWritten(CanonicalBuiltIn(presetName));
        }

        // The name a preset applies under, or null for custom/unknown names.
        internal static string CanonicalBuiltIn(string name)
        {
            // Example: ' HIGH ' gives 'high', 'Raymarched' gives 'ssrt', and 'Custom' or any saved
            // file name gives null.
            string norm = (name ?? "").Trim().ToLowerInvariant();
            if (!IsBuiltInPresetName(norm) || norm == "custom") return null;
            return norm == "raymarched" ? "ssrt" : norm;
        }

        private static PresetData CreateVanillaData()
        {
            // Only these fields are set; every other dial keeps PresetData's initial field value,
            // and ApplyPresetData writes those too, so Vanilla and the shared base reset every
            // dial the builders below leave alone.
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

        // Every built-in profile starts from THIS base, then lays its own values on top. So a dial
        // that applies to every profile is written once and is never silently left behind by one
        // preset. Only the dials a profile changes live in the ApplyXxx below.
        private static void ResetToBase()
        {
            PresetData data = CreateVanillaData();
            // This is the only difference between the base and Vanilla: every built-in profile
            // except Vanilla uses CloseFit shadow projection, while Vanilla keeps StableFit.
            data.ShadowProjectionMode = (int)ShadowProjection.CloseFit;
            ApplyPresetData(data);
        }

        // Vanilla is the game's own look: it applies only the vanilla values above.
        private static void ApplyVanilla()
        {
            // Unlike the other builders it skips ResetToBase and sets nothing on top.
            ApplyPresetData(CreateVanillaData());
        }

        private static void ApplyBalanced()
        {
            // Dials not named in a builder keep the base value; for Balanced that includes
            // SSRReflectionBlur, SSRReflectBackfaces and ParticleRaycastBudget.
            ResetToBase();
            // SSR stays off here, yet its dials are still written, so they hold these values if
            // SSR is switched on later.
            GraphicsConfig.EnableScreenSpaceReflections.Value = false;
            GraphicsConfig.SSRQuality.Value = ScreenSpaceReflectionModel.SSRResolution.Low;
            GraphicsConfig.SSRIterationCount.Value = 128;
            GraphicsConfig.SSRStepSize.Value = 3;
            GraphicsConfig.SSRMaxDistance.Value = 120f;
            GraphicsConfig.SSRReflectionMultiplier.Value = 1.0f;
            GraphicsConfig.AOSampleCount.Value = AmplifyOcclusion.SampleCountLevel.Medium;
            GraphicsConfig.AOFullResolution.Value = true;
            GraphicsConfig.AOIntensity.Value = 1.0f;
            GraphicsConfig.AORadius.Value = 2.0f;
            GraphicsConfig.AOPowerExponent.Value = 1.8f;
            GraphicsConfig.ShadowDistance.Value = 220f;
            GraphicsConfig.ShadowMapResolution.Value = ShadowResolution.High;
            GraphicsConfig.ShadowCascades.Value = 4;
            GraphicsConfig.PixelLightCount.Value = 12;
            GraphicsConfig.PointLightDistance.Value = 60f;
            GraphicsConfig.PointLightShadowDistance.Value = 35f;
            GraphicsConfig.PointLightLimit.Value = 40;
            GraphicsConfig.PointLightShadowLimit.Value = 6;
            GraphicsConfig.LodBias.Value = 2.5f;
            GraphicsConfig.MaximumLodLevel.Value = 0;
            GraphicsConfig.EnableLodCrossFade.Value = true;
            GraphicsConfig.ClutterDistance.Value = 60f;
            GraphicsConfig.ClutterDensityScale.Value = 1.5f;
            GraphicsConfig.CustomRenderScalePercent.Value = 100;
            GraphicsConfig.AAMode.Value = GraphicsConfig.AntiAliasingMode.TAA;
            GraphicsConfig.AnisotropicMode.Value = AnisotropicFiltering.ForceEnable;
            GraphicsConfig.ForceMaxTextureResolution.Value = true;
            GraphicsConfig.MaxQueuedFrames.Value = 2;
            GraphicsConfig.AsyncUploadBufferSizeMB.Value = 32;
            GraphicsConfig.AsyncUploadTimeSliceMS.Value = 4;
            GraphicsConfig.SmokePuffSize.Value = 4.0f;
            GraphicsConfig.SpiritVfxIntensity.Value = 1.1f;
            GraphicsConfig.SunShaftsIntensity.Value = 1.1f;
            GraphicsConfig.WaterTessellation.Value = 6.0f;
            GraphicsConfig.TerrainTessellation.Value = 4.0f;
        }

        private static void ApplyHigh()
        {
            // Differs from Balanced mainly by turning SSR on and raising distances, light counts
            // and upload sizes, for example shadow distance 220 to 320; ParticleRaycastBudget
            // still comes from the base.
            ResetToBase();
            GraphicsConfig.EnableScreenSpaceReflections.Value = true;
            GraphicsConfig.SSRQuality.Value = ScreenSpaceReflectionModel.SSRResolution.Low;
            GraphicsConfig.SSRIterationCount.Value = 128;
            GraphicsConfig.SSRStepSize.Value = 3;
            GraphicsConfig.SSRMaxDistance.Value = 140f;
            GraphicsConfig.SSRReflectionMultiplier.Value = 1.0f;
            GraphicsConfig.SSRReflectionBlur.Value = 1.0f;
            GraphicsConfig.SSRReflectBackfaces.Value = false;
            GraphicsConfig.AOSampleCount.Value = AmplifyOcclusion.SampleCountLevel.High;
            GraphicsConfig.AOFullResolution.Value = true;
            GraphicsConfig.AOIntensity.Value = 1.1f;
            GraphicsConfig.AORadius.Value = 2.2f;
            GraphicsConfig.AOPowerExponent.Value = 1.8f;
            GraphicsConfig.ShadowDistance.Value = 320f;
            GraphicsConfig.ShadowMapResolution.Value = ShadowResolution.VeryHigh;
            GraphicsConfig.ShadowCascades.Value = 4;
            GraphicsConfig.PixelLightCount.Value = 16;
            GraphicsConfig.PointLightDistance.Value = 80f;
            GraphicsConfig.PointLightShadowDistance.Value = 50f;
            GraphicsConfig.PointLightLimit.Value = 80;
            GraphicsConfig.PointLightShadowLimit.Value = 12;
            GraphicsConfig.LodBias.Value = 3.5f;
            GraphicsConfig.MaximumLodLevel.Value = 0;
            GraphicsConfig.EnableLodCrossFade.Value = true;
            GraphicsConfig.ClutterDistance.Value = 80f;
            GraphicsConfig.ClutterDensityScale.Value = 1.5f;
            GraphicsConfig.CustomRenderScalePercent.Value = 100;
            GraphicsConfig.AAMode.Value = GraphicsConfig.AntiAliasingMode.TAA;
            GraphicsConfig.AnisotropicMode.Value = AnisotropicFiltering.ForceEnable;
            GraphicsConfig.ForceMaxTextureResolution.Value = true;
            GraphicsConfig.MaxQueuedFrames.Value = 2;
            GraphicsConfig.AsyncUploadBufferSizeMB.Value = 64;
            GraphicsConfig.AsyncUploadTimeSliceMS.Value = 8;
            GraphicsConfig.SmokePuffSize.Value = 4.5f;
            GraphicsConfig.SpiritVfxIntensity.Value = 1.25f;
            GraphicsConfig.SunShaftsIntensity.Value = 1.25f;
            GraphicsConfig.WaterTessellation.Value = 8.0f;
            GraphicsConfig.TerrainTessellation.Value = 6.0f;
        }

        private static void ApplyUltra()
        {
            // Shadow distance climbs across the profiles, 220 in Balanced, 320 in High, 480 here
            // and 700 in SSRT; Ultra is the first builder to set ParticleRaycastBudget.
            ResetToBase();
            GraphicsConfig.EnableScreenSpaceReflections.Value = true;
            GraphicsConfig.SSRQuality.Value = ScreenSpaceReflectionModel.SSRResolution.High;
            GraphicsConfig.SSRIterationCount.Value = 256;
            GraphicsConfig.SSRStepSize.Value = 2;
            GraphicsConfig.SSRMaxDistance.Value = 200f;
            GraphicsConfig.SSRReflectionMultiplier.Value = 1.1f;
            GraphicsConfig.SSRReflectionBlur.Value = 1.0f;
            GraphicsConfig.SSRReflectBackfaces.Value = true;
            GraphicsConfig.AOSampleCount.Value = AmplifyOcclusion.SampleCountLevel.VeryHigh;
            GraphicsConfig.AOFullResolution.Value = true;
            GraphicsConfig.AOIntensity.Value = 1.2f;
            GraphicsConfig.AORadius.Value = 2.5f;
            GraphicsConfig.AOPowerExponent.Value = 1.9f;
            GraphicsConfig.ShadowDistance.Value = 480f;
            GraphicsConfig.ShadowMapResolution.Value = ShadowResolution.VeryHigh;
            GraphicsConfig.ShadowCascades.Value = 4;
            GraphicsConfig.PixelLightCount.Value = 24;
            GraphicsConfig.PointLightDistance.Value = 110f;
            GraphicsConfig.PointLightShadowDistance.Value = 70f;
            // Ultra and SSRT both set the two point-light limits to -1, where Balanced uses 40 and
            // 6 and High uses 80 and 12.
            GraphicsConfig.PointLightLimit.Value = -1;
            GraphicsConfig.PointLightShadowLimit.Value = -1;
            GraphicsConfig.LodBias.Value = 5.0f;
            GraphicsConfig.MaximumLodLevel.Value = 0;
            GraphicsConfig.EnableLodCrossFade.Value = true;
            GraphicsConfig.ClutterDistance.Value = 105f;
            GraphicsConfig.ClutterDensityScale.Value = 1.5f;
            GraphicsConfig.CustomRenderScalePercent.Value = 100;
            GraphicsConfig.AAMode.Value = GraphicsConfig.AntiAliasingMode.TAA;
            GraphicsConfig.AnisotropicMode.Value = AnisotropicFiltering.ForceEnable;
            GraphicsConfig.ForceMaxTextureResolution.Value = true;
            GraphicsConfig.MaxQueuedFrames.Value = 2;
            GraphicsConfig.AsyncUploadBufferSizeMB.Value = 128;
            GraphicsConfig.AsyncUploadTimeSliceMS.Value = 8;
            GraphicsConfig.ParticleRaycastBudget.Value = 8192;
            GraphicsConfig.SmokePuffSize.Value = 5.0f;
            GraphicsConfig.SpiritVfxIntensity.Value = 1.4f;
            GraphicsConfig.SunShaftsIntensity.Value = 1.4f;
            GraphicsConfig.WaterTessellation.Value = 12.0f;
            GraphicsConfig.TerrainTessellation.Value = 8.0f;
        }

        private static void ApplyCinematicSSRT()
        {
            // Holds the largest values of all the builders, among them 512 SSR iterations, 700
            // shadow distance, 32 pixel lights and a particle raycast budget of 16384.
            ResetToBase();
            GraphicsConfig.EnableScreenSpaceReflections.Value = true;
            GraphicsConfig.SSRQuality.Value = ScreenSpaceReflectionModel.SSRResolution.High;
            GraphicsConfig.SSRIterationCount.Value = 512;
            GraphicsConfig.SSRStepSize.Value = 2;
            GraphicsConfig.SSRMaxDistance.Value = 280f;
            GraphicsConfig.SSRReflectionMultiplier.Value = 1.25f;
            GraphicsConfig.SSRReflectionBlur.Value = 0.8f;
            GraphicsConfig.SSRReflectBackfaces.Value = true;
            GraphicsConfig.AOSampleCount.Value = AmplifyOcclusion.SampleCountLevel.VeryHigh;
            GraphicsConfig.AOFullResolution.Value = true;
            GraphicsConfig.AOIntensity.Value = 1.35f;
            GraphicsConfig.AORadius.Value = 3.0f;
            GraphicsConfig.AOPowerExponent.Value = 2.0f;
            GraphicsConfig.ShadowDistance.Value = 700f;
            GraphicsConfig.ShadowMapResolution.Value = ShadowResolution.VeryHigh;
            GraphicsConfig.ShadowCascades.Value = 4;
            GraphicsConfig.PixelLightCount.Value = 32;
            GraphicsConfig.PointLightDistance.Value = 150f;
            GraphicsConfig.PointLightShadowDistance.Value = 90f;
            GraphicsConfig.PointLightLimit.Value = -1;
            GraphicsConfig.PointLightShadowLimit.Value = -1;
            GraphicsConfig.LodBias.Value = 7.5f;
            GraphicsConfig.MaximumLodLevel.Value = 0;
            GraphicsConfig.EnableLodCrossFade.Value = true;
            GraphicsConfig.ClutterDistance.Value = 130f;
            GraphicsConfig.ClutterDensityScale.Value = 1.8f;
            GraphicsConfig.CustomRenderScalePercent.Value = 100;
            GraphicsConfig.AAMode.Value = GraphicsConfig.AntiAliasingMode.TAA;
            GraphicsConfig.AnisotropicMode.Value = AnisotropicFiltering.ForceEnable;
            GraphicsConfig.ForceMaxTextureResolution.Value = true;
            GraphicsConfig.MaxQueuedFrames.Value = 2;
            GraphicsConfig.AsyncUploadBufferSizeMB.Value = 128;
            GraphicsConfig.AsyncUploadTimeSliceMS.Value = 8;
            GraphicsConfig.ParticleRaycastBudget.Value = 16384;
            // The only builder that touches colour grading: it turns the override on and sets
            // TonemapperMode to ACES, the value the base already carries.
            GraphicsConfig.OverrideColorGrading.Value = true;
            GraphicsConfig.TonemapperMode.Value = ColorGradingModel.Tonemapper.ACES;
            GraphicsConfig.SmokePuffSize.Value = 6.0f;
            GraphicsConfig.SpiritVfxIntensity.Value = 1.6f;
            GraphicsConfig.SunShaftsIntensity.Value = 1.6f;
            GraphicsConfig.WaterTessellation.Value = 16.0f;
            GraphicsConfig.TerrainTessellation.Value = 12.0f;
        }
    }
}
