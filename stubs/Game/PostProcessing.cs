// Stand-in for the post-processing stack that ships inside the game: the behaviour on the main camera, its profile and the effect models with their settings.
using System;

namespace UnityEngine.PostProcessing
{
    [Serializable]
    public abstract class PostProcessingModel
    {
        private bool m_Enabled;

        public bool enabled
        {
            get { return m_Enabled; }
            set
            {
                m_Enabled = value;
                if (value) OnValidate();
            }
        }

        public abstract void Reset();

        public virtual void OnValidate() { }
    }

    /// <summary>
    /// Unlike the post-processing stack's profile, this one has no debugViews model; the other
    /// effect models are the same set.
    /// </summary>
    public class PostProcessingProfile : ScriptableObject
    {
        public FogModel fog = new FogModel();
        public AntialiasingModel antialiasing = new AntialiasingModel();
        public AmbientOcclusionModel ambientOcclusion = new AmbientOcclusionModel();
        public ScreenSpaceReflectionModel screenSpaceReflection = new ScreenSpaceReflectionModel();
        public DepthOfFieldModel depthOfField = new DepthOfFieldModel();
        public MotionBlurModel motionBlur = new MotionBlurModel();
        public EyeAdaptationModel eyeAdaptation = new EyeAdaptationModel();
        public BloomModel bloom = new BloomModel();
        public ColorGradingModel colorGrading = new ColorGradingModel();
        public UserLutModel userLut = new UserLutModel();
        public ChromaticAberrationModel chromaticAberration = new ChromaticAberrationModel();
        public GrainModel grain = new GrainModel();
        public VignetteModel vignette = new VignetteModel();
        public DitheringModel dithering = new DitheringModel();
    }

    /// <summary>
    /// Unlike the stack's behaviour, this one draws nothing: it has no OnRenderImage and builds no
    /// command buffers. It only records which effects would run and sets the camera's depth texture
    /// flags.
    /// </summary>
    public class PostProcessingBehaviour : MonoBehaviour
    {
        public PostProcessingProfile profile;

        private Camera m_Camera;
        private PostProcessingProfile m_PreviousProfile;

        /// <summary>The effects that ran in the last frame, by name (what the stack drew).</summary>
        public readonly System.Collections.Generic.List<string> activeEffects = new System.Collections.Generic.List<string>();

        private void OnEnable()
        {
            m_Camera = GetComponent<Camera>();
        }

        // Runs as the camera culls: picks up the profile and decides which effects draw this frame.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnPreCull()
        {
            if (m_Camera == null) m_Camera = GetComponent<Camera>();
            activeEffects.Clear();
            if (profile == null || m_Camera == null) return;
            if (!ReferenceEquals(profile, m_PreviousProfile)) m_PreviousProfile = profile;

            DepthTextureMode mode = DepthTextureMode.None;
            // Here an effect is listed whenever its model is enabled. The stack also checks the
            // render path, platform support and the effect's own settings (fog and screen-space
            // reflections need the G-buffer), and this stub makes none of those checks.
            if (profile.ambientOcclusion.enabled) { activeEffects.Add("ambientOcclusion"); mode |= DepthTextureMode.Depth; }
            if (profile.screenSpaceReflection.enabled) { activeEffects.Add("screenSpaceReflection"); mode |= DepthTextureMode.Depth; }
            // Choosing TAA here sets the depth and motion-vector flags but applies no projection
            // jitter, which the stack does during pre-cull.
            if (profile.antialiasing.enabled)
            {
                activeEffects.Add(profile.antialiasing.settings.method == AntialiasingModel.Method.Taa ? "taa" : "fxaa");
                if (profile.antialiasing.settings.method == AntialiasingModel.Method.Taa) mode |= DepthTextureMode.Depth | DepthTextureMode.MotionVectors;
            }
            if (profile.motionBlur.enabled) { activeEffects.Add("motionBlur"); mode |= DepthTextureMode.Depth | DepthTextureMode.MotionVectors; }
            if (profile.depthOfField.enabled) { activeEffects.Add("depthOfField"); mode |= DepthTextureMode.Depth; }
            if (profile.fog.enabled) { activeEffects.Add("fog"); mode |= DepthTextureMode.Depth; }
            if (profile.eyeAdaptation.enabled) activeEffects.Add("eyeAdaptation");
            if (profile.bloom.enabled) activeEffects.Add("bloom");
            if (profile.colorGrading.enabled) activeEffects.Add("colorGrading");
            if (profile.userLut.enabled) activeEffects.Add("userLut");
            if (profile.chromaticAberration.enabled) activeEffects.Add("chromaticAberration");
            if (profile.grain.enabled) activeEffects.Add("grain");
            if (profile.vignette.enabled) activeEffects.Add("vignette");
            if (profile.dithering.enabled) activeEffects.Add("dithering");
            // Flags are only OR-ed in here, so a depth or motion-vector flag stays on after its
            // effect is turned off. The stack instead assigns the camera the flags of the active
            // effects each frame.
            m_Camera.depthTextureMode |= mode;
        }
    }

    [Serializable]
    public class AntialiasingModel : PostProcessingModel
    {
        public enum Method { Fxaa, Taa }

        public enum FxaaPreset { ExtremePerformance, Performance, Default, Quality, ExtremeQuality }

        [Serializable]
        public struct FxaaSettings
        {
            public FxaaPreset preset;
        }

        [Serializable]
        public struct TaaSettings
        {
            public float jitterSpread;
            public float sharpen;
            public float stationaryBlending;
            public float motionBlending;
        }

        [Serializable]
        public struct Settings
        {
            public Method method;
            public FxaaSettings fxaaSettings;
            public TaaSettings taaSettings;

            public static Settings defaultSettings => new Settings
            {
                method = Method.Fxaa,
                fxaaSettings = new FxaaSettings { preset = FxaaPreset.Default },
                taaSettings = new TaaSettings { jitterSpread = 0.75f, sharpen = 0.3f, stationaryBlending = 0.95f, motionBlending = 0.85f }
            };
        }

        private Settings m_Settings = Settings.defaultSettings;
        public Settings settings { get { return m_Settings; } set { m_Settings = value; } }
        public override void Reset() { m_Settings = Settings.defaultSettings; }
    }

    [Serializable]
    public class AmbientOcclusionModel : PostProcessingModel
    {
        /// <summary>
        /// Only Medium is defined here; the stack's enum also has Lowest, Low and High.
        /// </summary>
        public enum SampleCount { Medium = 10 }

        [Serializable]
        public struct Settings
        {
            public float intensity;
            public float radius;
            public SampleCount sampleCount;
            public bool downsampling;

            public static Settings defaultSettings => new Settings { intensity = 1f, radius = 0.3f, sampleCount = SampleCount.Medium, downsampling = true };
        }

        private Settings m_Settings = Settings.defaultSettings;
        public Settings settings { get { return m_Settings; } set { m_Settings = value; } }
        public override void Reset() { m_Settings = Settings.defaultSettings; }
    }

    [Serializable]
    public class ScreenSpaceReflectionModel : PostProcessingModel
    {
        public enum SSRResolution { High = 0, Low = 2 }

        /// <summary>
        /// Only PhysicallyBased is defined here; the stack's enum also has Additive.
        /// </summary>
        public enum SSRReflectionBlendType { PhysicallyBased }

        [Serializable]
        public struct IntensitySettings
        {
            public float reflectionMultiplier;
            public float fadeDistance;
            public float fresnelFade;
            public float fresnelFadePower;
        }

        [Serializable]
        public struct ReflectionSettings
        {
            public SSRReflectionBlendType blendType;
            public SSRResolution reflectionQuality;
            public float maxDistance;
            public int iterationCount;
            public int stepSize;
            public float widthModifier;
            public float reflectionBlur;
            public bool reflectBackfaces;
        }

        [Serializable]
        public struct ScreenEdgeMask
        {
            public float intensity;
        }

        [Serializable]
        public struct Settings
        {
            public ReflectionSettings reflection;
            public IntensitySettings intensity;
            public ScreenEdgeMask screenEdgeMask;

            public static Settings defaultSettings => new Settings
            {
                reflection = new ReflectionSettings
                {
                    blendType = SSRReflectionBlendType.PhysicallyBased,
                    reflectionQuality = SSRResolution.Low,
                    maxDistance = 100f,
                    iterationCount = 256,
                    stepSize = 3,
                    widthModifier = 0.5f,
                    reflectionBlur = 1f,
                    reflectBackfaces = false
                },
                intensity = new IntensitySettings { reflectionMultiplier = 1f, fadeDistance = 100f, fresnelFade = 1f, fresnelFadePower = 1f },
                screenEdgeMask = new ScreenEdgeMask { intensity = 0.03f }
            };
        }

        private Settings m_Settings = Settings.defaultSettings;
        public Settings settings { get { return m_Settings; } set { m_Settings = value; } }
        public override void Reset() { m_Settings = Settings.defaultSettings; }
    }

    /// <summary>
    /// These settings lack the stack's useCameraFov and kernelSize fields.
    /// </summary>
    [Serializable]
    public class DepthOfFieldModel : PostProcessingModel
    {
        [Serializable]
        public struct Settings
        {
            public float focusDistance;
            public float aperture;
            public float focalLength;

            public static Settings defaultSettings => new Settings { focusDistance = 10f, aperture = 5.6f, focalLength = 50f };
        }

        private Settings m_Settings = Settings.defaultSettings;
        public Settings settings { get { return m_Settings; } set { m_Settings = value; } }
        public override void Reset() { m_Settings = Settings.defaultSettings; }
    }

    [Serializable]
    public class MotionBlurModel : PostProcessingModel
    {
        [Serializable]
        public struct Settings
        {
            public float shutterAngle;
            public int sampleCount;
            public float frameBlending;

            public static Settings defaultSettings => new Settings { shutterAngle = 270f, sampleCount = 10, frameBlending = 0f };
        }

        private Settings m_Settings = Settings.defaultSettings;
        public Settings settings { get { return m_Settings; } set { m_Settings = value; } }
        public override void Reset() { m_Settings = Settings.defaultSettings; }
    }

    [Serializable]
    public class EyeAdaptationModel : PostProcessingModel
    {
        /// <summary>
        /// Only the four histogram and luminance fields are kept here. The stack's settings also
        /// have the key value, the adaptation type and the adaptation speeds.
        /// </summary>
        [Serializable]
        public struct Settings
        {
            public float lowPercent;
            public float highPercent;
            public float minLuminance;
            public float maxLuminance;

            public static Settings defaultSettings => new Settings { lowPercent = 45f, highPercent = 95f, minLuminance = -5f, maxLuminance = 1f };
        }

        private Settings m_Settings = Settings.defaultSettings;
        public Settings settings { get { return m_Settings; } set { m_Settings = value; } }
        public override void Reset() { m_Settings = Settings.defaultSettings; }
    }

    [Serializable]
    public class BloomModel : PostProcessingModel
    {
        [Serializable]
        public struct BloomSettings
        {
            public float intensity;
            public float threshold;
            public float softKnee;
            public float radius;
            public bool antiFlicker;
        }

        [Serializable]
        public struct LensDirtSettings
        {
            public Texture texture;
            public float intensity;
        }

        [Serializable]
        public struct Settings
        {
            public BloomSettings bloom;
            public LensDirtSettings lensDirt;

            public static Settings defaultSettings => new Settings
            {
                bloom = new BloomSettings { intensity = 0.5f, threshold = 1.1f, softKnee = 0.5f, radius = 4f, antiFlicker = false },
                lensDirt = new LensDirtSettings { texture = null, intensity = 3f }
            };
        }

        private Settings m_Settings = Settings.defaultSettings;
        public Settings settings { get { return m_Settings; } set { m_Settings = value; } }
        public override void Reset() { m_Settings = Settings.defaultSettings; }
    }

    /// <summary>
    /// Only tonemapping and basic settings are modelled here. The stack's model also has channel
    /// mixer, color wheel and curve settings, and marks itself dirty when its settings change; this
    /// stub's setter only stores the value.
    /// </summary>
    [Serializable]
    public class ColorGradingModel : PostProcessingModel
    {
        public enum Tonemapper { None, ACES, Neutral }

        [Serializable]
        public struct TonemappingSettings
        {
            public Tonemapper tonemapper;
            public float neutralBlackIn;
            public float neutralWhiteIn;
        }

        [Serializable]
        public struct BasicSettings
        {
            public float postExposure;
            public float temperature;
            public float tint;
            public float hueShift;
            public float saturation;
            public float contrast;
        }

        [Serializable]
        public struct Settings
        {
            public TonemappingSettings tonemapping;
            public BasicSettings basic;

            public static Settings defaultSettings => new Settings
            {
                tonemapping = new TonemappingSettings { tonemapper = Tonemapper.ACES, neutralBlackIn = 0.02f, neutralWhiteIn = 10f },
                basic = new BasicSettings { postExposure = 0f, temperature = 0f, tint = 0f, hueShift = 0f, saturation = 1f, contrast = 1f }
            };
        }

        private Settings m_Settings = Settings.defaultSettings;
        public Settings settings { get { return m_Settings; } set { m_Settings = value; } }
        public override void Reset() { m_Settings = Settings.defaultSettings; }
    }

    [Serializable]
    public class UserLutModel : PostProcessingModel
    {
        [Serializable]
        public struct Settings
        {
            public Texture2D lut;
            public float contribution;

            public static Settings defaultSettings => new Settings { lut = null, contribution = 1f };
        }

        private Settings m_Settings = Settings.defaultSettings;
        public Settings settings { get { return m_Settings; } set { m_Settings = value; } }
        public override void Reset() { m_Settings = Settings.defaultSettings; }
    }

    [Serializable]
    public class ChromaticAberrationModel : PostProcessingModel
    {
        [Serializable]
        public struct Settings
        {
            public Texture2D spectralTexture;
            public float intensity;

            public static Settings defaultSettings => new Settings { spectralTexture = null, intensity = 0.1f };
        }

        private Settings m_Settings = Settings.defaultSettings;
        public Settings settings { get { return m_Settings; } set { m_Settings = value; } }
        public override void Reset() { m_Settings = Settings.defaultSettings; }
    }

    [Serializable]
    public class GrainModel : PostProcessingModel
    {
        [Serializable]
        public struct Settings
        {
            public bool colored;
            public float intensity;
            public float size;
            public float luminanceContribution;

            public static Settings defaultSettings => new Settings { colored = true, intensity = 0.5f, size = 1f, luminanceContribution = 0.8f };
        }

        private Settings m_Settings = Settings.defaultSettings;
        public Settings settings { get { return m_Settings; } set { m_Settings = value; } }
        public override void Reset() { m_Settings = Settings.defaultSettings; }
    }

    /// <summary>
    /// These settings lack the stack's mode, mask, opacity and rounded fields, so only the classic
    /// vignette can be described.
    /// </summary>
    [Serializable]
    public class VignetteModel : PostProcessingModel
    {
        [Serializable]
        public struct Settings
        {
            public Color color;
            public Vector2 center;
            public float intensity;
            public float smoothness;
            public float roundness;

            public static Settings defaultSettings => new Settings { color = new Color(0f, 0f, 0f, 1f), center = new Vector2(0.5f, 0.5f), intensity = 0.45f, smoothness = 0.2f, roundness = 1f };
        }

        private Settings m_Settings = Settings.defaultSettings;
        public Settings settings { get { return m_Settings; } set { m_Settings = value; } }
        public override void Reset() { m_Settings = Settings.defaultSettings; }
    }

    [Serializable]
    public class FogModel : PostProcessingModel
    {
        [Serializable]
        public struct Settings
        {
            public bool excludeSkybox;

            public static Settings defaultSettings => new Settings { excludeSkybox = true };
        }

        private Settings m_Settings = Settings.defaultSettings;
        public Settings settings { get { return m_Settings; } set { m_Settings = value; } }
        public override void Reset() { m_Settings = Settings.defaultSettings; }
    }

    [Serializable]
    public class DitheringModel : PostProcessingModel
    {
        [Serializable]
        public struct Settings
        {
            public static Settings defaultSettings => new Settings();
        }

        private Settings m_Settings = Settings.defaultSettings;
        public Settings settings { get { return m_Settings; } set { m_Settings = value; } }
        public override void Reset() { m_Settings = Settings.defaultSettings; }
    }
}
