/*
 * Holds one graphics preset as public fields with default values, grouped by feature: reflections,
 * ambient occlusion, shadows and lights, level of detail, texture loading, render scale,
 * anti-aliasing, bloom, color grading, sun shafts, chromatic aberration, motion blur, effects,
 * water, terrain and fog. The Serializable attribute lets field-based serializers store and
 * restore an instance. The class has no logic of its own, so nothing here checks ranges or ties
 * fields together.
 */
using System;

namespace GraphicsOverdrive.Presets
{
    [Serializable]
    public class PresetData
    {
        /// <summary>
        /// A new instance is named "Custom" until something assigns another name.
        /// </summary>
        public string Name = "Custom";
        /// <summary>
        /// Kept as a string and empty by default; no date format is imposed here.
        /// </summary>
        public string CreatedAt = "";

        public bool EnableScreenSpaceReflections = false;

        public int SSRQuality = 2;
        public int SSRIterationCount = 256;
        public int SSRStepSize = 3;
        public float SSRMaxDistance = 100f;
        public float SSRReflectionMultiplier = 0.93f;
        public float SSRReflectionBlur = 1f;
        public bool SSRReflectBackfaces = true;

        public int AOSampleCount = 1;
        public float AOIntensity = 1f;
        public float AORadius = 3f;
        public float AOPowerExponent = 3f;
        public bool AOFullResolution = false;

        public float ShadowDistance = 150f;
        public int ShadowMapResolution = 2;
        public int ShadowCascades = 4;
        public float ShadowNearPlaneOffset = 3f;
        public int PixelLightCount = 8;
        public float PointLightDistance = 40f;
        public float PointLightShadowDistance = 20f;
        /// <summary>
        /// Starts at -1; nothing in this class gives a negative limit a meaning or clamps it.
        /// </summary>
        public int PointLightLimit = -1;
        public int PointLightShadowLimit = 3;
        public bool RealtimeReflectionProbes = true;
        /// <summary>
        /// Has no initializer, so it starts at 0 instead of an explicit default like its
        /// neighbours.
        /// </summary>
        public int ShadowProjectionMode;

        public float LodBias = 2f;
        public bool EnableLodCrossFade = true;
        public int MaximumLodLevel = 0;
        public int ParticleRaycastBudget = 4096;
        public float ClutterDistance = 45f;
        public float ClutterDensityScale = 1.5f;

        public int AnisotropicMode = 2;
        public int MaxQueuedFrames = 2;
        public int AsyncUploadBufferSizeMB = 4;
        public int AsyncUploadTimeSliceMS = 2;
        public int BackgroundLoadingPriority = 1;
        public bool ForceMaxTextureResolution = false;

        public int CustomRenderScalePercent = 100;

        public int AAMode = 2;
        /// <summary>
        /// Each Override flag in this class starts false. The settings that follow it carry values
        /// either way, and this class does not link them to the flag.
        /// </summary>
        public bool OverrideAaTuning = false;
        public bool SoftParticles = true;
        public int FxaaQuality = 4;
        public float TaaSharpen = 0.3f;
        public float TaaStationaryBlending = 0.95f;
        public float TaaMotionBlending = 0.85f;
        public float TaaJitterSpread = 1f;

        public bool OverrideBloom = false;
        public float BloomIntensity = 0.3f;
        public float BloomThreshold = 0.7f;
        public float BloomSoftKnee = 0.7f;
        public float BloomRadius = 5f;

        public bool OverrideColorGrading = false;
        public int TonemapperMode = 1;
        public float PostExposureEV = 1f;
        public float ColorContrast = 1.2f;
        public float ColorSaturation = 1f;
        public float ColorTemperature = -8f;

        public float SunShaftsIntensity = 1f;
        public float SunShaftsBlurRadius = 3f;

        public bool OverrideChromaticAberration = false;
        public float ChromaticAberrationIntensity = 0.15f;

        public bool OverrideMotionBlur = false;
        public float MotionBlurShutterAngle = 150f;
        public int MotionBlurSampleCount = 10;
        public float MotionBlurFrameBlending = 0f;

        public float SmokePuffSize = 4f;
        public float SpiritVfxIntensity = 1f;

        public float WaterTessellation = 4f;
        public float WaterRippleStrength = 1f;
        public float WaterRefractionStrength = 1f;

        public float TerrainTessellation = 4f;
        public float TerrainDisplacementScale = 1f;

        public float FogDensityScale = 1f;

        /// <summary>
        /// Empty by default and held as plain text; nothing here parses or compares it.
        /// </summary>
        public string Version = "";
    }
}
