// Stand-in for the game's environment manager: day time, the sun, fog and the weathers each biome chooses from.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public class EnvSetup
{
    public string m_name = "";
    public bool m_default;
    public bool m_isWet;
    public bool m_isFreezing;
    public bool m_alwaysDark;
    public float m_rainCloudAlpha;
    public float m_fogDensityNight = 0.01f;
    public float m_fogDensityMorning = 0.006f;
    public float m_fogDensityDay = 0.002f;
    public float m_fogDensityEvening = 0.006f;
    public Color m_fogColorDay = new Color(0.75f, 0.8f, 0.9f, 1f);
    public Color m_fogColorNight = new Color(0.05f, 0.06f, 0.1f, 1f);
    public Color m_ambColorDay = new Color(0.45f, 0.45f, 0.5f, 1f);
    public Color m_ambColorNight = new Color(0.1f, 0.1f, 0.15f, 1f);
    public float m_lightIntensityDay = 1.2f;
    public float m_lightIntensityNight = 0.1f;
    public float m_sunAngle = 60f;
    public GameObject[] m_psystems = new GameObject[0];
    public GameObject m_envObject;
}

[Serializable]
public class EnvEntry
{
    public string m_environment = "";
    public EnvSetup m_env;
    public float m_weight = 1f;
    public bool m_ashlandsOverride;
    public bool m_deepnorthOverride;
}

[Serializable]
public class BiomeEnvSetup
{
    public string m_name = "";
    public Heightmap.Biome m_biome;
    public List<EnvEntry> m_environments = new List<EnvEntry>();
}

/// <summary>Runs the day and the weather: each frame it sets the sun, the ambient light and the fog for the current environment.</summary>
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public Light m_dirLight;
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public List<BiomeEnvSetup> m_biomes = new List<BiomeEnvSetup>();
    public long m_dayLengthSec = 1200;
    public float m_transitionDuration = 2f;
    public long m_environmentDuration = 666;
    public string m_debugEnv = "";
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;

    private EnvSetup m_currentEnv;
    private EnvSetup m_prevEnv;
    private float m_transitionTimer;
    private string m_forceEnv = "";
    private bool m_instantSwitch;
    private float m_dayFraction;
    private GameObject m_weatherRoot;

    public float DayFraction => m_dayFraction;

    private void Awake()
    {
        instance = this;
        m_weatherRoot = new GameObject("Weather");
        m_weatherRoot.transform.SetParent(transform, false);
        if (m_dirLight == null)
        {
            var sun = new GameObject("Sun");
            sun.transform.SetParent(transform, false);
            m_dirLight = sun.AddComponent<Light>();
            m_dirLight.type = LightType.Directional;
            m_dirLight.shadows = LightShadows.Soft;
        }
        BuildEnvironments();
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(instance, this)) instance = null;
    }

    private EnvSetup Env(string name, bool wet, float cloud, float fogDay, float fogNight, bool dark = false, float sunAngle = 60f, bool thunder = false)
    {
        var env = new EnvSetup
        {
            m_name = name,
            m_isWet = wet,
            m_rainCloudAlpha = cloud,
            m_fogDensityDay = fogDay,
            m_fogDensityMorning = (fogDay + fogNight) * 0.5f,
            m_fogDensityEvening = (fogDay + fogNight) * 0.5f,
            m_fogDensityNight = fogNight,
            m_alwaysDark = dark,
            m_sunAngle = sunAngle
        };
        var visuals = new List<GameObject>();
        if (wet)
        {
            var rain = new GameObject(name + " rain");
            rain.transform.SetParent(m_weatherRoot.transform, false);
            rain.AddComponent<ParticleSystem>();
            rain.SetActive(false);
            visuals.Add(rain);
        }
        if (thunder)
        {
            var storm = new GameObject(name + " thunder");
            storm.transform.SetParent(m_weatherRoot.transform, false);
            storm.AddComponent<Thunder>();
            storm.SetActive(false);
            visuals.Add(storm);
        }
        env.m_psystems = visuals.ToArray();
        m_environments.Add(env);
        return env;
    }

    /// <summary>
    /// This stub clears both lists and builds a fixed set of environments and biome weights in
    /// code. In the game these lists are set up on the component and are not rebuilt in Awake.
    /// </summary>
    private void BuildEnvironments()
    {
        m_environments.Clear();
        m_biomes.Clear();
        EnvSetup clear = Env("Clear", false, 0f, 0.0015f, 0.01f);
        clear.m_default = true;
        EnvSetup twilight = Env("Twilight_Clear", false, 0f, 0.003f, 0.01f, sunAngle: 20f);
        EnvSetup misty = Env("Misty", false, 0.2f, 0.02f, 0.03f);
        EnvSetup rain = Env("Rain", true, 0.6f, 0.008f, 0.015f);
        EnvSetup thunder = Env("ThunderStorm", true, 0.9f, 0.01f, 0.02f, thunder: true);
        EnvSetup forest = Env("DeepForest Mist", false, 0.3f, 0.015f, 0.025f);
        EnvSetup swampRain = Env("SwampRain", true, 0.8f, 0.025f, 0.035f);
        EnvSetup snow = Env("Snow", false, 0.4f, 0.01f, 0.02f);
        EnvSetup snowStorm = Env("SnowStorm", false, 0.8f, 0.04f, 0.05f);
        snowStorm.m_isFreezing = snow.m_isFreezing = true;
        EnvSetup heath = Env("Heath clear", false, 0f, 0.002f, 0.01f);
        EnvSetup mist = Env("Mistlands_clear", false, 0.1f, 0.03f, 0.04f);
        EnvSetup ash = Env("Ashlands_ashrain", false, 0.5f, 0.02f, 0.03f, dark: true);

        Biome(Heightmap.Biome.Meadows, (clear, 5f), (misty, 1f), (rain, 1f), (thunder, 0.5f));
        Biome(Heightmap.Biome.BlackForest, (forest, 3f), (rain, 1f), (clear, 1f));
        Biome(Heightmap.Biome.Swamp, (swampRain, 3f), (misty, 1f));
        Biome(Heightmap.Biome.Mountain, (snow, 2f), (snowStorm, 1f), (clear, 1f));
        Biome(Heightmap.Biome.Plains, (heath, 3f), (thunder, 1f));
        Biome(Heightmap.Biome.Ocean, (clear, 2f), (rain, 1f), (thunder, 1f));
        Biome(Heightmap.Biome.Mistlands, (mist, 2f), (rain, 1f));
        Biome(Heightmap.Biome.AshLands, (ash, 2f));
        Biome(Heightmap.Biome.DeepNorth, (snow, 2f), (twilight, 1f));
    }

    private void Biome(Heightmap.Biome biome, params (EnvSetup env, float weight)[] entries)
    {
        var setup = new BiomeEnvSetup { m_name = biome.ToString(), m_biome = biome };
        foreach ((EnvSetup env, float weight) in entries)
            setup.m_environments.Add(new EnvEntry { m_environment = env.m_name, m_env = env, m_weight = weight });
        m_biomes.Add(setup);
    }

    public EnvSetup GetEnv(string name)
    {
        foreach (EnvSetup env in m_environments)
        {
            if (env.m_name == name) return env;
        }
        return null;
    }

    public EnvSetup GetDefaultEnv()
    {
        foreach (EnvSetup env in m_environments)
        {
            if (env.m_default) return env;
        }
        return m_environments.Count > 0 ? m_environments[0] : null;
    }

    public EnvSetup GetCurrentEnvironment() => m_currentEnv;

    public void SetForceEnvironment(string env)
    {
        m_forceEnv = env ?? "";
    }

    /// <summary>The next change of environment is put in at once instead of blended.</summary>
    public void ForceInstantEnvironmentSwitch()
    {
        m_instantSwitch = true;
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        m_dayFraction = m_debugTimeOfDay ? Mathf.Repeat(m_debugTime, 1f) : DayFractionNow();

        EnvSetup wanted = !string.IsNullOrEmpty(m_debugEnv) ? GetEnv(m_debugEnv)
            : !string.IsNullOrEmpty(m_forceEnv) ? GetEnv(m_forceEnv)
            : ScheduledEnvironment();
        if (wanted == null) wanted = GetDefaultEnv();
        if (wanted != m_currentEnv)
        {
            m_prevEnv = m_instantSwitch || m_currentEnv == null ? wanted : m_currentEnv;
            m_currentEnv = wanted;
            m_transitionTimer = 0f;
            m_instantSwitch = false;
            ShowVisuals(wanted);
        }
        m_transitionTimer += dt;
        float blend = m_transitionDuration <= 0f ? 1f : Mathf.Clamp01(m_transitionTimer / m_transitionDuration);
        SetEnv(m_currentEnv, m_prevEnv, blend, m_dayFraction);
    }

    private float DayFractionNow()
    {
        double seconds = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
        return (float)(seconds % m_dayLengthSec / m_dayLengthSec);
    }

    /// <summary>The weather the biome under the camera has scheduled for this period (weighted, the same for everyone).</summary>
    private EnvSetup ScheduledEnvironment()
    {
        Camera camera = Utils.GetMainCamera();
        if (camera == null || WorldGenerator.instance == null) return GetDefaultEnv();
        Vector3 p = camera.transform.position;
        Heightmap.Biome biome = WorldGenerator.instance.GetBiome(p.x, p.z);
        BiomeEnvSetup setup = m_biomes.Find(b => (b.m_biome & biome) == biome);
        if (setup == null || setup.m_environments.Count == 0) return GetDefaultEnv();
        double seconds = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;
        long period = (long)(seconds / m_environmentDuration);
        float total = 0f;
        foreach (EnvEntry entry in setup.m_environments) total += entry.m_weight;
        // The weather for a period comes from a fixed multiplicative hash of the period number.
        // The game instead seeds UnityEngine.Random with the period and draws a weighted pick, so
        // the same period can give other weather here than in the game.
        float pick = (float)(((period * 2654435761L) & 0xFFFF) / 65536.0) * total;
        foreach (EnvEntry entry in setup.m_environments)
        {
            pick -= entry.m_weight;
            if (pick <= 0f) return entry.m_env ?? GetEnv(entry.m_environment);
        }
        return setup.m_environments[setup.m_environments.Count - 1].m_env;
    }

    private void ShowVisuals(EnvSetup env)
    {
        foreach (EnvSetup e in m_environments)
        {
            foreach (GameObject visual in e.m_psystems)
            {
                if (visual != null) visual.SetActive(e == env);
            }
        }
    }

    /// <summary>Puts the environment into the scene: sun, ambient light, fog density and colour, the wet look.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetEnv(EnvSetup env, EnvSetup from, float blend, float dayFraction)
    {
        // Only fog density and the _Wet global blend from the previous environment. Fog colour,
        // ambient light and the sun switch to the new one at once, and cloud alpha, freezing and
        // the env object are never applied. The game interpolates the whole environment over the
        // transition.
        if (env == null) return;
        if (from == null) from = env;
        // 0 at midnight, 1 at noon.
        float day = env.m_alwaysDark ? 0f : Mathf.Clamp01(Mathf.Sin((dayFraction - 0.25f) * Mathf.PI * 2f) * 0.5f + 0.5f);
        bool morning = dayFraction < 0.5f;
        float fogTo = Mathf.Lerp(env.m_fogDensityNight, env.m_fogDensityDay, day);
        float fogFrom = Mathf.Lerp(from.m_fogDensityNight, from.m_fogDensityDay, day);
        float twilight = 1f - Mathf.Abs(day - 0.5f) * 2f;
        fogTo = Mathf.Lerp(fogTo, morning ? env.m_fogDensityMorning : env.m_fogDensityEvening, twilight * 0.5f);
        RenderSettings.fog = true;
        RenderSettings.fogDensity = Mathf.Lerp(fogFrom, fogTo, blend);
        RenderSettings.fogColor = Color.Lerp(env.m_fogColorNight, env.m_fogColorDay, day);
        RenderSettings.ambientLight = Color.Lerp(env.m_ambColorNight, env.m_ambColorDay, day);
        if (m_dirLight != null)
        {
            m_dirLight.intensity = Mathf.Lerp(env.m_lightIntensityNight, env.m_lightIntensityDay, day);
            m_dirLight.transform.rotation = Quaternion.Euler(Mathf.Max(5f, env.m_sunAngle * day), dayFraction * 360f, 0f);
        }
        Shader.SetGlobalFloat("_Wet", Mathf.Lerp(from.m_isWet ? 1f : 0f, env.m_isWet ? 1f : 0f, blend));
    }
}
