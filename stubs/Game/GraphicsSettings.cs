// Stand-in for the game's graphics settings: the settings manager with its presets, the present manager (frame limit, vsync), the 3D-resolution frame buffer and its scaler image, the Settings window and the platform prefs.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public enum SSAO
{
    Off,
    On
}

public enum UpscalingAlgorithm
{
    Point,
    Linear,
    Bicubic
}

public enum GraphicsPresetType
{
    Low,
    Medium,
    High,
    VeryHigh
}

[Serializable]
public struct PresentSettingsState
{
    /// <summary>Frames per second; above 360 means unlimited.</summary>
    public int m_fpsLimit;
    public bool m_vsync;
}

[Serializable]
public struct GraphicsSettingsState
{
    public PresentSettingsState m_presentSettings;
    public int m_shadowQuality;
    public float m_lodBias;
    public int m_pointLights;
    public int m_pointLightShadows;
    public int m_vegetationQuality;
    public int m_particleQuality;
    public bool m_antiAliasing;
    public SSAO m_ssao;
    public bool m_bloom;
    public bool m_motionBlur;
    public bool m_chromaticAberration;
    public bool m_tesselation;
    public uint m_target3DResolutionVertical;
    public UpscalingAlgorithm m_upscalingAlgorithm;
}

public class GraphicsSettingsPreset
{
    public int m_id;
    public GraphicsPresetType m_type;
    public GraphicsSettingsState m_settings;
}

public class GraphicsModeConfiguration
{
    public readonly List<GraphicsSettingsPreset> m_presets = new List<GraphicsSettingsPreset>();
    public GraphicsSettingsPreset DefaultPreset;
    public bool HasCustomPreset;

    public GraphicsSettingsPreset GetPresetByID(int id)
    {
        foreach (GraphicsSettingsPreset preset in m_presets)
        {
            if (preset.m_id == id) return preset;
        }
        return null;
    }

    public GraphicsSettingsPreset GetPresetByType(GraphicsPresetType type)
    {
        foreach (GraphicsSettingsPreset preset in m_presets)
        {
            if (preset.m_type == type) return preset;
        }
        return null;
    }
}

/// <summary>The game's frame pacing: the frame limit it hands the engine each frame, and vsync.</summary>
public class PresentManager
{
    private bool m_setVSyncEnabled;
    private int m_fpsLimit = -1;

    public int FpsLimit => m_fpsLimit;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetVSyncEnabled(bool value)
    {
        m_setVSyncEnabled = value;
        QualitySettings.vSyncCount = value ? 1 : 0;
    }

    /// <summary>The player's limit from the settings; above 360 means none.</summary>
    public void SetFpsLimit(int limit)
    {
        m_fpsLimit = limit > 360 || limit <= 0 ? -1 : limit;
    }

    /// <summary>The limit for this frame: the player's limit, the menu's own cap, and a low cap while the
    /// window is in the background with "reduce background usage" on. -1 is none.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetLimitedFrameRate(int targetFrameRate)
    {
        int limit = targetFrameRate <= 0 ? -1 : targetFrameRate;
        if (FejdStartup.instance != null && Player.m_localPlayer == null)
        {
            limit = limit < 0 ? MenuFrameRate : Math.Min(limit, MenuFrameRate);
        }
        if (Settings.ReduceBackgroundUsage && !Application.isFocused)
        {
            limit = limit < 0 ? BackgroundFrameRate : Math.Min(limit, BackgroundFrameRate);
        }
        return limit;
    }

    public const int MenuFrameRate = 60;
    public const int BackgroundFrameRate = 30;

    /// <summary>Called by the settings manager every frame.</summary>
    public void Update()
    {
        Application.targetFrameRate = GetLimitedFrameRate(m_fpsLimit);
    }
}

/// <summary>The game's graphics settings: presets, the player's saved values, and applying them to the session.</summary>
public class GraphicsSettingsManager : MonoBehaviour
{
    private static GraphicsSettingsManager s_instance;
    public static GraphicsSettingsManager Instance => s_instance;

    private PresentManager m_presentManager = new PresentManager();
    private readonly GraphicsModeConfiguration m_configuration = new GraphicsModeConfiguration();
    private GraphicsSettingsState m_playerSettings;
    private GraphicsSettingsState m_activeSettings;
    private int m_currentPresetID;

    private const string PrefPrefix = "GraphicsSettings.";

    public GraphicsSettingsState ActiveSettings => m_activeSettings;
    public GraphicsSettingsState CurrentPlayerSettingsRaw => m_playerSettings;
    public int CurrentPresetID => m_currentPresetID;
    public PresentManager PresentManager => m_presentManager;

    public static bool CanChangePresentSettings()
    {
        // The desktop players let the game set its window, resolution and vsync.
        RuntimePlatform platform = Application.platform;
        return platform == RuntimePlatform.WindowsPlayer || platform == RuntimePlatform.LinuxPlayer
            || platform == RuntimePlatform.OSXPlayer;
    }

    private void Awake()
    {
        s_instance = this;
        DontDestroyOnLoad(gameObject);
        BuildPresets();
        LoadPlayerSettings();
        ApplyGraphicsSettingsToCurrentSession();
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(s_instance, this)) s_instance = null;
    }

    private void Update()
    {
        m_presentManager.Update();
    }

    private void BuildPresets()
    {
        m_configuration.m_presets.Clear();
        m_configuration.m_presets.Add(Preset(0, GraphicsPresetType.Low, 0, 1f, 2, 0, 0, 0, false, SSAO.Off, false, false));
        m_configuration.m_presets.Add(Preset(1, GraphicsPresetType.Medium, 1, 1.5f, 4, 1, 1, 1, true, SSAO.On, true, false));
        m_configuration.m_presets.Add(Preset(2, GraphicsPresetType.High, 2, 2f, 6, 2, 2, 2, true, SSAO.On, true, true));
        m_configuration.m_presets.Add(Preset(3, GraphicsPresetType.VeryHigh, 3, 2f, 8, 3, 3, 2, true, SSAO.On, true, true));
        m_configuration.DefaultPreset = m_configuration.GetPresetByType(GraphicsPresetType.High);
    }

    private static GraphicsSettingsPreset Preset(int id, GraphicsPresetType type, int shadows, float lodBias, int lights,
        int lightShadows, int vegetation, int particles, bool aa, SSAO ssao, bool bloom, bool tessellation)
    {
        return new GraphicsSettingsPreset
        {
            m_id = id,
            m_type = type,
            m_settings = new GraphicsSettingsState
            {
                m_presentSettings = new PresentSettingsState { m_fpsLimit = 361, m_vsync = true },
                m_shadowQuality = shadows,
                m_lodBias = lodBias,
                m_pointLights = lights,
                m_pointLightShadows = lightShadows,
                m_vegetationQuality = vegetation,
                m_particleQuality = particles,
                m_antiAliasing = aa,
                m_ssao = ssao,
                m_bloom = bloom,
                m_motionBlur = false,
                m_chromaticAberration = false,
                m_tesselation = tessellation,
                m_target3DResolutionVertical = uint.MaxValue,
                m_upscalingAlgorithm = UpscalingAlgorithm.Linear
            }
        };
    }

    public GraphicsModeConfiguration GetCurrentGraphicsModeConfiguration(bool forceDefault)
    {
        return m_configuration;
    }

    /// <summary>The player's settings with the quality values of the current preset over them (a custom set stays as saved).</summary>
    public GraphicsSettingsState GetCurrentSettingsWithCurrentPresetApplied(bool includeResolution, bool forceDefault)
    {
        GraphicsSettingsState state = m_playerSettings;
        GraphicsSettingsPreset preset = m_configuration.GetPresetByID(m_currentPresetID);
        if (preset != null)
        {
            GraphicsSettingsState quality = preset.m_settings;
            quality.m_presentSettings = state.m_presentSettings;
            quality.m_target3DResolutionVertical = state.m_target3DResolutionVertical;
            quality.m_upscalingAlgorithm = state.m_upscalingAlgorithm;
            state = quality;
        }
        return state;
    }

    public void SaveAndApplyGraphicsSettingsWithPreset(ref GraphicsSettingsState state, GraphicsPresetType preset)
    {
        GraphicsSettingsPreset owner = m_configuration.GetPresetByType(preset) ?? m_configuration.DefaultPreset;
        m_currentPresetID = owner.m_id;
        m_playerSettings = state;
        SavePlayerSettings();
        ApplyGraphicsSettingsToCurrentSession();
    }

    public void SaveAndApplyGraphicsSettingsCustom(ref GraphicsSettingsState state)
    {
        m_currentPresetID = -1;
        m_configuration.HasCustomPreset = true;
        m_playerSettings = state;
        SavePlayerSettings();
        ApplyGraphicsSettingsToCurrentSession();
    }

    /// <summary>Puts the active settings into the engine and onto the game's objects of this session.</summary>
    public void ApplyGraphicsSettingsToCurrentSession()
    {
        GraphicsSettingsState s = GetCurrentSettingsWithCurrentPresetApplied(true, false);
        m_activeSettings = s;

        int q = Mathf.Clamp(s.m_shadowQuality, 0, 3);
        QualitySettings.shadowDistance = new[] { 40f, 80f, 120f, 150f }[q];
        QualitySettings.shadowResolution = (ShadowResolution)q;
        QualitySettings.shadowCascades = q == 0 ? 2 : 4;
        QualitySettings.lodBias = s.m_lodBias;
        QualitySettings.antiAliasing = 0;
        QualitySettings.softParticles = s.m_particleQuality > 0;

        LightLod.m_lightLimit = s.m_pointLights;
        LightLod.m_shadowLimit = s.m_pointLightShadows;

        m_presentManager.SetVSyncEnabled(s.m_presentSettings.m_vsync);
        m_presentManager.SetFpsLimit(s.m_presentSettings.m_fpsLimit);

        if (CameraEffects.instance != null) CameraEffects.instance.ApplySettings();
        if (ClutterSystem.instance != null) ClutterSystem.instance.ApplySettings(s.m_vegetationQuality);
        ParticleIntensityScaler.SetQualityOnAll(s.m_particleQuality);

        ApplyTargetResolutionSetting(ScaleTarget3DResolutionByCurrentRenderingArea(s.m_target3DResolutionVertical), s.m_upscalingAlgorithm);
    }

    /// <summary>The saved 3D resolution target for the current window: a target at or above the window height renders natively.</summary>
    public static uint ScaleTarget3DResolutionByCurrentRenderingArea(uint target)
    {
        if (target == 0 || target == uint.MaxValue) return uint.MaxValue;
        return target >= (uint)Screen.height ? uint.MaxValue : target;
    }

    /// <summary>Hands the 3D resolution target and the upscaling filter to every frame buffer.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ApplyTargetResolutionSetting(uint verticalResolution, UpscalingAlgorithm algorithm)
    {
        UpscaledFrameBuffer.SetTarget(verticalResolution, algorithm);
    }

    private void LoadPlayerSettings()
    {
        m_currentPresetID = PlatformPrefs.GetInt(PrefPrefix + "Preset", m_configuration.DefaultPreset.m_id);
        m_configuration.HasCustomPreset = PlatformPrefs.GetInt(PrefPrefix + "HasCustom", 0) == 1;
        GraphicsSettingsState d = (m_configuration.GetPresetByID(m_currentPresetID) ?? m_configuration.DefaultPreset).m_settings;
        m_playerSettings = new GraphicsSettingsState
        {
            m_presentSettings = new PresentSettingsState
            {
                m_fpsLimit = PlatformPrefs.GetInt(PrefPrefix + "FpsLimit", d.m_presentSettings.m_fpsLimit),
                m_vsync = PlatformPrefs.GetInt(PrefPrefix + "VSync", d.m_presentSettings.m_vsync ? 1 : 0) == 1
            },
            m_shadowQuality = PlatformPrefs.GetInt(PrefPrefix + "ShadowQuality", d.m_shadowQuality),
            m_lodBias = PlatformPrefs.GetFloat(PrefPrefix + "LodBias", d.m_lodBias),
            m_pointLights = PlatformPrefs.GetInt(PrefPrefix + "PointLights", d.m_pointLights),
            m_pointLightShadows = PlatformPrefs.GetInt(PrefPrefix + "PointLightShadows", d.m_pointLightShadows),
            m_vegetationQuality = PlatformPrefs.GetInt(PrefPrefix + "Vegetation", d.m_vegetationQuality),
            m_particleQuality = PlatformPrefs.GetInt(PrefPrefix + "Particles", d.m_particleQuality),
            m_antiAliasing = PlatformPrefs.GetInt(PrefPrefix + "AntiAliasing", d.m_antiAliasing ? 1 : 0) == 1,
            m_ssao = (SSAO)PlatformPrefs.GetInt(PrefPrefix + "SSAO", (int)d.m_ssao),
            m_bloom = PlatformPrefs.GetInt(PrefPrefix + "Bloom", d.m_bloom ? 1 : 0) == 1,
            m_motionBlur = PlatformPrefs.GetInt(PrefPrefix + "MotionBlur", d.m_motionBlur ? 1 : 0) == 1,
            m_chromaticAberration = PlatformPrefs.GetInt(PrefPrefix + "ChromaticAberration", d.m_chromaticAberration ? 1 : 0) == 1,
            m_tesselation = PlatformPrefs.GetInt(PrefPrefix + "Tessellation", d.m_tesselation ? 1 : 0) == 1,
            m_target3DResolutionVertical = (uint)PlatformPrefs.GetInt(PrefPrefix + "Target3DResolution", -1),
            m_upscalingAlgorithm = (UpscalingAlgorithm)PlatformPrefs.GetInt(PrefPrefix + "UpscalingAlgorithm", (int)d.m_upscalingAlgorithm)
        };
    }

    private void SavePlayerSettings()
    {
        GraphicsSettingsState s = m_playerSettings;
        PlatformPrefs.SetInt(PrefPrefix + "Preset", m_currentPresetID);
        PlatformPrefs.SetInt(PrefPrefix + "HasCustom", m_configuration.HasCustomPreset ? 1 : 0);
        PlatformPrefs.SetInt(PrefPrefix + "FpsLimit", s.m_presentSettings.m_fpsLimit);
        PlatformPrefs.SetInt(PrefPrefix + "VSync", s.m_presentSettings.m_vsync ? 1 : 0);
        PlatformPrefs.SetInt(PrefPrefix + "ShadowQuality", s.m_shadowQuality);
        PlatformPrefs.SetFloat(PrefPrefix + "LodBias", s.m_lodBias);
        PlatformPrefs.SetInt(PrefPrefix + "PointLights", s.m_pointLights);
        PlatformPrefs.SetInt(PrefPrefix + "PointLightShadows", s.m_pointLightShadows);
        PlatformPrefs.SetInt(PrefPrefix + "Vegetation", s.m_vegetationQuality);
        PlatformPrefs.SetInt(PrefPrefix + "Particles", s.m_particleQuality);
        PlatformPrefs.SetInt(PrefPrefix + "AntiAliasing", s.m_antiAliasing ? 1 : 0);
        PlatformPrefs.SetInt(PrefPrefix + "SSAO", (int)s.m_ssao);
        PlatformPrefs.SetInt(PrefPrefix + "Bloom", s.m_bloom ? 1 : 0);
        PlatformPrefs.SetInt(PrefPrefix + "MotionBlur", s.m_motionBlur ? 1 : 0);
        PlatformPrefs.SetInt(PrefPrefix + "ChromaticAberration", s.m_chromaticAberration ? 1 : 0);
        PlatformPrefs.SetInt(PrefPrefix + "Tessellation", s.m_tesselation ? 1 : 0);
        PlatformPrefs.SetInt(PrefPrefix + "Target3DResolution", (int)s.m_target3DResolutionVertical);
        PlatformPrefs.SetInt(PrefPrefix + "UpscalingAlgorithm", (int)s.m_upscalingAlgorithm);
        PlatformPrefs.Save();
    }
}

/// <summary>Renders the 3D view of its camera at the target height into a texture the scaler images show,
/// or straight to the screen when nothing needs scaling.</summary>
public class UpscaledFrameBuffer : MonoBehaviour
{
    private static uint m_targetResolutionVertical = uint.MaxValue;
    private static bool m_autoTargetResolution = true;
    private static UpscalingAlgorithm m_upscalingAlgorithm = UpscalingAlgorithm.Linear;
    private static readonly List<UpscaledFrameBuffer> s_buffers = new List<UpscaledFrameBuffer>();

    private Camera m_camera;
    private RenderTexture m_renderTexture;
    private List<FrameBufferScaler> m_subscribers = new List<FrameBufferScaler>();
    private bool m_isUsingScaledRendering;
    private GameObject m_clearCamera;

    internal static void SetTarget(uint vertical, UpscalingAlgorithm algorithm)
    {
        m_targetResolutionVertical = vertical;
        m_upscalingAlgorithm = algorithm;
        m_autoTargetResolution = vertical == uint.MaxValue;
        foreach (UpscaledFrameBuffer buffer in s_buffers.ToArray())
        {
            if (buffer != null) buffer.UpdateCameraTarget();
        }
    }

    internal static void ResetStatics()
    {
        m_targetResolutionVertical = uint.MaxValue;
        m_autoTargetResolution = true;
        m_upscalingAlgorithm = UpscalingAlgorithm.Linear;
        s_buffers.Clear();
    }

    private void Awake()
    {
        m_camera = GetComponent<Camera>();
        s_buffers.Add(this);
    }

    private void OnDestroy()
    {
        s_buffers.Remove(this);
        ReleaseTextureIfExists();
        DestroyClearCameraIfExists();
    }

    public void Subscribe(FrameBufferScaler scaler)
    {
        if (!m_subscribers.Contains(scaler)) m_subscribers.Add(scaler);
        UpdateCameraTarget();
        if (m_renderTexture != null) scaler.OnBufferCreated(this, m_renderTexture);
    }

    public void Unsubscribe(FrameBufferScaler scaler)
    {
        m_subscribers.Remove(scaler);
    }

    private void LateUpdate()
    {
        UpdateCameraTarget();
    }

    /// <summary>Renders scaled while a scaler shows the buffer and the target is below the screen height.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCameraTarget()
    {
        if (m_camera == null) m_camera = GetComponent<Camera>();
        bool scaled = m_subscribers.Count > 0 && m_targetResolutionVertical != uint.MaxValue
            && m_targetResolutionVertical < (uint)Screen.height;
        if (scaled)
        {
            if (!m_isUsingScaledRendering) CreateClearCamera();
            ReassignTextureIfNeeded();
        }
        else if (m_isUsingScaledRendering)
        {
            ReleaseTextureIfExists();
            DestroyClearCameraIfExists();
        }
        m_isUsingScaledRendering = scaled;
    }

    private void CreateClearCamera()
    {
        if (m_clearCamera != null) return;
        m_clearCamera = new GameObject("FrameBufferClearCamera");
        m_clearCamera.transform.SetParent(transform, false);
        Camera clear = m_clearCamera.AddComponent<Camera>();
        clear.depth = -100f;
        clear.cullingMask = 0;
        clear.clearFlags = CameraClearFlags.SolidColor;
        clear.backgroundColor = Color.black;
    }

    private void DestroyClearCameraIfExists()
    {
        if (m_clearCamera == null) return;
        Destroy(m_clearCamera);
        m_clearCamera = null;
    }

    private void ReassignTextureIfNeeded()
    {
        int height = m_targetResolutionVertical == uint.MaxValue
            ? Screen.height
            : (int)Math.Min(m_targetResolutionVertical, 16384u);
        height = Math.Max(1, height);
        int width = Math.Max(1, Mathf.RoundToInt(height * (Screen.width / (float)Math.Max(1, Screen.height))));
        if (m_renderTexture != null && m_renderTexture.width == width && m_renderTexture.height == height) return;

        ReleaseTextureIfExists();
        m_renderTexture = new RenderTexture(width, height, 24);
        m_renderTexture.name = "UpscaledFrameBuffer";
        m_renderTexture.filterMode = m_upscalingAlgorithm == UpscalingAlgorithm.Point ? FilterMode.Point : FilterMode.Bilinear;
        m_renderTexture.Create();
        if (m_camera != null) m_camera.targetTexture = m_renderTexture;
        foreach (FrameBufferScaler scaler in m_subscribers.ToArray())
        {
            if (scaler != null) scaler.OnBufferCreated(this, m_renderTexture);
        }
    }

    private void ReleaseTextureIfExists()
    {
        if (m_renderTexture == null) return;
        if (m_camera != null && m_camera.targetTexture == m_renderTexture) m_camera.targetTexture = null;
        foreach (FrameBufferScaler scaler in m_subscribers)
        {
            if (scaler != null) scaler.OnBufferReleased(m_renderTexture);
        }
        m_renderTexture.Release();
        Destroy(m_renderTexture);
        m_renderTexture = null;
    }
}

/// <summary>The UI image that shows a frame buffer's texture on the screen.</summary>
public class FrameBufferScaler : MonoBehaviour
{
    private RawImage m_rawImage;
    private UpscaledFrameBuffer m_buffer;

    private void Awake()
    {
        m_rawImage = GetComponent<RawImage>();
        if (m_rawImage == null) m_rawImage = gameObject.AddComponent<RawImage>();
        m_rawImage.enabled = false;
    }

    private void OnEnable()
    {
        if (m_buffer == null) m_buffer = FindAnyObjectByType<UpscaledFrameBuffer>();
        if (m_buffer != null) m_buffer.Subscribe(this);
    }

    private void OnDisable()
    {
        if (m_buffer != null) m_buffer.Unsubscribe(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnBufferCreated(UpscaledFrameBuffer buffer, RenderTexture texture)
    {
        m_rawImage.texture = texture;
        m_rawImage.enabled = texture != null;
    }

    internal void OnBufferReleased(RenderTexture texture)
    {
        if (m_rawImage != null && ReferenceEquals(m_rawImage.texture, texture))
        {
            m_rawImage.texture = null;
            m_rawImage.enabled = false;
        }
    }
}

/// <summary>The game's settings window; it exists only while it is open.</summary>
public class Settings : MonoBehaviour
{
    public static Settings instance;

    /// <summary>Tabs still saving after OK; the window closes when none is left.</summary>
    public int m_tabsToSave;
    private bool m_navigationBlocked;
    private const int Tabs = 3;

    public static bool ReduceFlashingLights
    {
        get { return PlatformPrefs.GetInt("ReduceFlashingLights", 0) == 1; }
        set { PlatformPrefs.SetInt("ReduceFlashingLights", value ? 1 : 0); }
    }

    public static bool ReduceBackgroundUsage
    {
        get { return PlatformPrefs.GetInt("ReduceBackgroundUsage", 0) == 1; }
        set { PlatformPrefs.SetInt("ReduceBackgroundUsage", value ? 1 : 0); }
    }

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(instance, this)) instance = null;
    }

    public void BlockNavigation(bool block)
    {
        m_navigationBlocked = block;
    }

    /// <summary>Saves every tab, one a frame, then closes the window.</summary>
    public void OnOk()
    {
        if (m_tabsToSave > 0) return;
        m_tabsToSave = Tabs;
    }

    public void OnBack()
    {
        if (m_tabsToSave == 0) Destroy(gameObject);
    }

    private void Update()
    {
        if (m_tabsToSave <= 0)
        {
            if (!m_navigationBlocked && Input.GetKeyDown(KeyCode.Escape)) OnBack();
            return;
        }
        m_tabsToSave--;
        if (m_tabsToSave == 0)
        {
            PlatformPrefs.Save();
            if (GraphicsSettingsManager.Instance != null) GraphicsSettingsManager.Instance.ApplyGraphicsSettingsToCurrentSession();
            Destroy(gameObject);
        }
    }
}

/// <summary>The game's preferences, kept in the engine's player prefs.</summary>
public static class PlatformPrefs
{
    public static bool HasKey(string key) => PlayerPrefs.HasKey(key);
    public static string GetString(string key, string defaultValue = "") => PlayerPrefs.GetString(key, defaultValue);
    public static int GetInt(string key, int defaultValue = 0) => PlayerPrefs.GetInt(key, defaultValue);
    public static float GetFloat(string key, float defaultValue = 0f) => PlayerPrefs.GetFloat(key, defaultValue);
    public static void SetString(string key, string value) => PlayerPrefs.SetString(key, value);
    public static void SetInt(string key, int value) => PlayerPrefs.SetInt(key, value);
    public static void SetFloat(string key, float value) => PlayerPrefs.SetFloat(key, value);
    public static void DeleteKey(string key) => PlayerPrefs.DeleteKey(key);
    public static void Save() => PlayerPrefs.Save();
}
