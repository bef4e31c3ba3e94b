/*
 * Holds one named preset as plain public fields, each starting at the value a new preset begins
 * with. The Serializable attribute lets the whole object be saved and loaded as one unit. Nothing
 * here checks, clamps or links values; any limits are applied by whatever reads them.
 */
namespace GraphicsOverdrive.Presets
{
    using System;

    /// <summary>
    /// A saved GraphicsOverdrive configuration under a name: one field per
    /// setting, with the defaults a new preset starts from.
    /// </summary>
    [Serializable]
    public class PresetData
    {
        // Identity
        public string Name = "Custom";
        public string CreatedAt = "";

        // Ambient occlusion and screen-space reflections
        public bool EnableScreenSpaceReflections = false;
        /// <summary>
        /// With reflections off, the VRAM projection adds no reflection buffer. Turned on, it adds
        /// 24 bytes per rendered pixel, or a quarter of that when the quality is below High.
        /// </summary>
        public int SSRQuality = 2;
        public int SSRIterationCount = 256;
        public int SSRStepSize = 3;
        public float SSRMaxDistance = 100f;
        public float SSRReflectionMultiplier = 0.93f;
        public float SSRReflectionBlur = 1f;
        public bool SSRReflectBackfaces = true;
        /// <summary>
        /// Off, the VRAM projection counts 3 bytes per rendered pixel for occlusion buffers; on, it
        /// counts 12. At 1920x1080 that is about 5.9 MB against 23.7 MB.
        /// </summary>
        public bool AOFullResolution = false;
        public int AOSampleCount = 1;
        public float AOIntensity = 1f;
        public float AORadius = 3f;
        public float AOPowerExponent = 3f;

        // Shadows and lights
        public float ShadowDistance = 150f;
        public int ShadowMapResolution = 2;
        public int ShadowCascades = 4;
        public float ShadowNearPlaneOffset = 3f;
        public int PixelLightCount = 8;
        public float PointLightDistance = 40f;
        public float PointLightShadowDistance = 20f;
        public int PointLightLimit = -1;
        /// <summary>
        /// The VRAM projection prices each point-light shadow at 6.5 MB, so 3 lights give 19.5 MB.
        /// A negative limit is counted there as 16.
        /// </summary>
        public int PointLightShadowLimit = 3;
        public bool RealtimeReflectionProbes = true;

        // Level of detail and streaming
        public float LodBias = 2f;
        public bool EnableLodCrossFade = true;
        public int ParticleRaycastBudget = 4096;
        public int AnisotropicMode = 2;
        public bool ForceMaxTextureResolution = false;
        public int MaximumLodLevel = 0;
        public int BackgroundLoadingPriority = 0;
        public int MaxQueuedFrames = 2;
        public int AsyncUploadBufferSizeMB = 4;
        public int AsyncUploadTimeSliceMS = 2;
        /// <summary>
        /// 45 and 1.5 are the values the VRAM projection falls back to and divides by, so these
        /// defaults give exactly 45 MB of clutter mesh there. Doubling the distance gives 90 MB,
        /// and the result is clamped to 25-400 MB.
        /// </summary>
        public float ClutterDistance = 45f;
        public float ClutterDensityScale = 1.5f;

        // Renderer and anti-aliasing
        public int CustomRenderScalePercent = 100;
        public int AAMode = 2;
        public bool OverrideAaTuning = false;
        public bool SoftParticles = true;
        public int FxaaQuality = 4;
        public float TaaSharpen = 0.3f;
        public float TaaStationaryBlending = 0.95f;
        public float TaaMotionBlending = 0.85f;
        public float TaaJitterSpread = 1f;

        // Post-processing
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
        /// <summary>
        /// Any intensity above zero makes the VRAM projection add a fixed 16 MB.
        /// </summary>
        public float SunShaftsIntensity = 1f;
        public float SunShaftsBlurRadius = 3f;
        public float CameraFieldOfView = 65f;
        public float CameraMaxDistance = 8f;
        public float CameraShakeScale = 1f;
        public bool OverrideChromaticAberration = false;
        public float ChromaticAberrationIntensity = 0.15f;
        public bool OverrideMotionBlur = false;
        public float MotionBlurShutterAngle = 150f;
        public int MotionBlurSampleCount = 10;
        public float MotionBlurFrameBlending = 0f;

        // World surfaces
        public float WaterTessellation = 4f;
        public float WaterRippleStrength = 1f;
        public float WaterRefractionStrength = 1f;
        public float TerrainTessellation = 4f;
        public int ShadowProjectionMode = 0;
        public float TerrainDisplacementScale = 1f;
        public float FogDensityScale = 1f;

        // Atmosphere particles
        public float SmokePuffSize = 4f;
        public float SpiritVfxIntensity = 1f;
    }
}
