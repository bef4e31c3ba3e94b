// Stand-in for the game's world objects: terrain chunks, water, point lights with their distance LOD and flicker, mineable rocks, smoke, glow particles, grass, fireplaces and thunder.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Objects the game updates from its own loop rather than through Update.</summary>
public interface IMonoUpdater
{
    void CustomUpdate(float deltaTime, float time);
}

public struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public bool Equals(Vector2i other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2i other && Equals(other);
    public override int GetHashCode() => unchecked(x * 73856093 ^ y * 19349663);
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}

/// <summary>A square of terrain: heights from the world generator, its render mesh and its own material instance.</summary>
public class Heightmap : MonoBehaviour, IMonoUpdater
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512
    }

    public static List<IMonoUpdater> Instances { get; } = new List<IMonoUpdater>();

    /// <summary>The shared terrain material the chunks copy.</summary>
    private static Material s_sharedMaterial;

    public int m_width = 8;
    public float m_scale = 8f;
    public bool m_isDistantLod;
    public Material m_material;
    public Material m_materialInstance;

    private float[] m_heights;
    private Mesh m_renderMesh;
    private float m_tessellationSeen = -1f;

    public bool IsDistantLod => m_isDistantLod;

    internal static Material SharedMaterial
    {
        get
        {
            if (s_sharedMaterial == null)
            {
                s_sharedMaterial = new Material(Shader.Find("Custom/Heightmap")) { name = "Terrain" };
                s_sharedMaterial.SetFloat("_Tess", 4f);
            }
            return s_sharedMaterial;
        }
    }

    private void Awake()
    {
        Instances.Add(this);
        if (GetComponent<MeshFilter>() == null) gameObject.AddComponent<MeshFilter>();
        if (GetComponent<MeshRenderer>() == null) gameObject.AddComponent<MeshRenderer>();
        Initialize();
    }

    private void Start()
    {
        Regenerate();
    }

    private void OnDestroy()
    {
        Instances.Remove(this);
        if (m_materialInstance != null) Destroy(m_materialInstance);
        if (m_renderMesh != null) Destroy(m_renderMesh);
    }

    /// <summary>Gives the chunk its own copy of the terrain material.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Initialize()
    {
        if (m_material == null) m_material = SharedMaterial;
        m_materialInstance = new Material(m_material) { name = m_material.name + " (Instance)" };
        m_materialInstance.SetFloat("_Tess", m_material.HasProperty("_Tess") ? m_material.GetFloat("_Tess") : 4f);
        if (m_isDistantLod) m_materialInstance.SetFloat("_IsLod", 1f);
        GetComponent<MeshRenderer>().sharedMaterial = m_materialInstance;
    }

    /// <summary>Reads the heights of the square from the world generator and rebuilds the mesh.</summary>
    public void Regenerate()
    {
        int n = m_width + 1;
        m_heights = new float[n * n];
        Vector3 origin = transform.position;
        float half = m_width * m_scale * 0.5f;
        WorldGenerator generator = WorldGenerator.instance;
        for (int z = 0; z < n; z++)
        {
            for (int x = 0; x < n; x++)
            {
                float wx = origin.x - half + x * m_scale;
                float wz = origin.z - half + z * m_scale;
                m_heights[z * n + x] = generator != null ? generator.GetHeight(wx, wz) : 0f;
            }
        }
        RebuildRenderMesh();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RebuildRenderMesh()
    {
        int n = m_width + 1;
        float half = m_width * m_scale * 0.5f;
        var vertices = new Vector3[n * n];
        var triangles = new int[m_width * m_width * 6];
        float baseY = transform.position.y;
        for (int z = 0; z < n; z++)
        {
            for (int x = 0; x < n; x++)
            {
                vertices[z * n + x] = new Vector3(-half + x * m_scale, m_heights[z * n + x] - baseY, -half + z * m_scale);
            }
        }
        int t = 0;
        for (int z = 0; z < m_width; z++)
        {
            for (int x = 0; x < m_width; x++)
            {
                int i = z * n + x;
                triangles[t++] = i;
                triangles[t++] = i + n;
                triangles[t++] = i + 1;
                triangles[t++] = i + 1;
                triangles[t++] = i + n;
                triangles[t++] = i + n + 1;
            }
        }
        if (m_renderMesh == null) m_renderMesh = new Mesh { name = "Terrain " + name };
        m_renderMesh.Clear();
        m_renderMesh.vertices = vertices;
        m_renderMesh.triangles = triangles;
        m_renderMesh.RecalculateNormals();
        m_renderMesh.RecalculateBounds();
        GetComponent<MeshFilter>().sharedMesh = m_renderMesh;
    }

    /// <summary>The height at a world point inside the square.</summary>
    public float GetHeight(float wx, float wz)
    {
        WorldGenerator generator = WorldGenerator.instance;
        return generator != null ? generator.GetHeight(wx, wz) : 0f;
    }

    /// <summary>The game's terrain loop: the chunk follows the tessellation the game's settings allow.</summary>
    public void CustomUpdate(float deltaTime, float time)
    {
        GraphicsSettingsManager manager = GraphicsSettingsManager.Instance;
        if (manager == null || m_materialInstance == null) return;
        float tessellation = manager.ActiveSettings.m_tesselation ? 1f : 0f;
        if (tessellation == m_tessellationSeen) return;
        m_tessellationSeen = tessellation;
        if (tessellation > 0f) m_materialInstance.EnableKeyword("TESSELATION_ON");
        else m_materialInstance.DisableKeyword("TESSELATION_ON");
    }

    internal static void ResetStatics()
    {
        Instances.Clear();
        s_sharedMaterial = null;
    }
}

/// <summary>A body of water: its surface renderer and the water material set up on it.</summary>
public class WaterVolume : MonoBehaviour
{
    public static List<WaterVolume> Instances { get; } = new List<WaterVolume>();

    private static float s_waterTime;

    public MeshRenderer m_waterSurface;

    private void Awake()
    {
        Instances.Add(this);
        if (m_waterSurface == null) m_waterSurface = GetComponentInChildren<MeshRenderer>();
        SetupMaterial();
    }

    private void OnDestroy()
    {
        Instances.Remove(this);
    }

    /// <summary>Gives the surface its own water material with the game's wave values.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupMaterial()
    {
        if (m_waterSurface == null) return;
        Material material = m_waterSurface.material;
        if (material == null) return;
        material.SetFloat("_Tess", 5f);
        material.SetFloat("_NormalScale", 0.8f);
        material.SetFloat("_RefractionScale", 0.1f);
        material.SetFloat("_WaterLevel", ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f);
    }

    private void Update()
    {
        // One clock for all water: the first volume advances it each frame.
        if (Instances.Count == 0 || !ReferenceEquals(Instances[0], this)) return;
        s_waterTime = ZNet.instance != null ? (float)ZNet.instance.GetWrappedDayTimeSeconds() : s_waterTime + Time.deltaTime;
        Shader.SetGlobalFloat("_WaterTime", s_waterTime);
    }

    internal static void ResetStatics()
    {
        Instances.Clear();
        s_waterTime = 0f;
    }
}

/// <summary>A point light that is switched off beyond its distance, loses its shadows beyond its shadow distance,
/// and counts against the game's limits of lit and shadowed lights (nearest first).</summary>
public class LightLod : MonoBehaviour
{
    public static List<LightLod> m_lights = new List<LightLod>();
    public static int m_lightLimit = -1;
    public static int m_shadowLimit = -1;
    private static int s_rankedFrame = -1;

    public bool m_lightLod = true;
    public float m_lightDistance = 40f;
    public bool m_shadowLod = true;
    public float m_shadowDistance = 20f;

    private Light m_light;
    private LightShadows m_baseShadows;
    private float m_distance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_light = GetComponent<Light>();
        if (m_light != null) m_baseShadows = m_light.shadows;
        m_lights.Add(this);
    }

    private void OnDestroy()
    {
        m_lights.Remove(this);
    }

    private void LateUpdate()
    {
        if (s_rankedFrame == Time.frameCount) return;
        s_rankedFrame = Time.frameCount;
        UpdateLights();
    }

    /// <summary>Ranks every light by its distance to the camera and switches each on or off by the distances and limits.</summary>
    private static void UpdateLights()
    {
        Camera camera = Utils.GetMainCamera();
        if (camera == null) return;
        Vector3 eye = camera.transform.position;
        m_lights.RemoveAll(l => l == null);
        foreach (LightLod lod in m_lights) lod.m_distance = Vector3.Distance(eye, lod.transform.position);
        var ranked = new List<LightLod>(m_lights);
        ranked.Sort((a, b) => a.m_distance.CompareTo(b.m_distance));
        int lit = 0;
        int shadowed = 0;
        foreach (LightLod lod in ranked)
        {
            if (lod.m_light == null) continue;
            bool inRange = !lod.m_lightLod || lod.m_distance <= lod.m_lightDistance;
            bool on = inRange && (m_lightLimit < 0 || lit < m_lightLimit);
            lod.m_light.enabled = on;
            if (!on) continue;
            lit++;
            bool shadowInRange = !lod.m_shadowLod || lod.m_distance <= lod.m_shadowDistance;
            bool shadows = lod.m_baseShadows != LightShadows.None && shadowInRange && (m_shadowLimit < 0 || shadowed < m_shadowLimit);
            lod.m_light.shadows = shadows ? lod.m_baseShadows : LightShadows.None;
            if (shadows) shadowed++;
        }
    }

    internal static void ResetStatics()
    {
        m_lights.Clear();
        m_lightLimit = -1;
        m_shadowLimit = -1;
        s_rankedFrame = -1;
    }
}

/// <summary>A flame's light: its intensity and position wander around the values it started with.</summary>
public class LightFlicker : MonoBehaviour
{
    public float m_flickerIntensity = 0.1f;
    public float m_flickerSpeed = 10f;
    public float m_movement = 0.1f;
    public float m_multiplier = 1f;
    public Vector3 m_basePosition;
    public float m_baseIntensity = 1f;

    private Light m_light;
    private float m_offset;

    private void Awake()
    {
        m_light = GetComponent<Light>();
        m_basePosition = transform.localPosition;
        if (m_light != null) m_baseIntensity = m_light.intensity;
        m_offset = (GetInstanceID() & 1023) * 0.37f;
    }

    private void Update()
    {
        if (m_light == null) return;
        float t = Time.time * m_flickerSpeed + m_offset;
        float wave = Mathf.Sin(t) * 0.6f + Mathf.Sin(t * 2.3f) * 0.4f;
        m_light.intensity = m_baseIntensity * m_multiplier * (1f + wave * m_flickerIntensity);
        transform.localPosition = m_basePosition + new Vector3(Mathf.Sin(t * 0.7f), Mathf.Sin(t * 1.1f), Mathf.Cos(t * 0.9f)) * m_movement;
    }
}

/// <summary>A rock made of parts; its mesh is built from its parts.</summary>
public class MineRock5 : MonoBehaviour
{
    public int m_parts = 5;
    public float m_partSize = 1.5f;

    private readonly List<Vector3> m_remaining = new List<Vector3>();
    private Mesh m_mesh;

    private void Awake()
    {
        if (GetComponent<MeshFilter>() == null) gameObject.AddComponent<MeshFilter>();
        if (GetComponent<MeshRenderer>() == null) gameObject.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Rock" };
        for (int i = 0; i < m_parts; i++)
        {
            float angle = i * Mathf.PI * 2f / m_parts;
            m_remaining.Add(new Vector3(Mathf.Cos(angle), i % 2, Mathf.Sin(angle)) * m_partSize);
        }
    }

    private void Start()
    {
        UpdateMesh();
    }

    private void OnDestroy()
    {
        if (m_mesh != null) Destroy(m_mesh);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMesh()
    {
        var vertices = new List<Vector3>();
        var triangles = new List<int>();
        float s = m_partSize * 0.5f;
        foreach (Vector3 c in m_remaining)
        {
            int b = vertices.Count;
            for (int i = 0; i < 8; i++)
                vertices.Add(c + new Vector3((i & 1) == 0 ? -s : s, (i & 2) == 0 ? -s : s, (i & 4) == 0 ? -s : s));
            int[] faces = { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            foreach (int f in faces) triangles.Add(b + f);
        }
        if (m_mesh == null) m_mesh = new Mesh { name = "MineRock5 " + name };
        m_mesh.Clear();
        m_mesh.vertices = vertices.ToArray();
        m_mesh.triangles = triangles.ToArray();
        m_mesh.RecalculateNormals();
        m_mesh.RecalculateBounds();
        GetComponent<MeshFilter>().sharedMesh = m_mesh;
    }
}

/// <summary>Draws the smoke puffs of every chimney and fire; one per world.</summary>
public class SmokeRenderer : MonoBehaviour
{
    public static SmokeRenderer Instance;

    public float m_smokeBallSize = 3f;
    public float m_riseSpeed = 1.5f;
    public float m_lifetime = 8f;

    private readonly List<Puff> m_puffs = new List<Puff>();

    private sealed class Puff
    {
        public Transform Transform;
        public Vector3 Origin;
        public float Age;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(Instance, this)) Instance = null;
    }

    /// <summary>A fire adds a puff at its chimney.</summary>
    public void AddPuff(Vector3 origin)
    {
        var go = new GameObject("SmokePuff");
        go.transform.SetParent(transform, false);
        go.transform.position = origin;
        m_puffs.Add(new Puff { Transform = go.transform, Origin = origin, Age = 0f });
    }

    private void LateUpdate()
    {
        float dt = Time.deltaTime;
        for (int i = m_puffs.Count - 1; i >= 0; i--)
        {
            Puff puff = m_puffs[i];
            puff.Age += dt;
            if (puff.Transform == null || puff.Age > m_lifetime)
            {
                if (puff.Transform != null) Destroy(puff.Transform.gameObject);
                m_puffs.RemoveAt(i);
                continue;
            }
            puff.Transform.position = puff.Origin + Vector3.up * (puff.Age * m_riseSpeed);
            puff.Transform.localScale = Vector3.one * (m_smokeBallSize * (0.5f + puff.Age / m_lifetime));
        }
    }
}

/// <summary>Glow particles whose strength follows the game's particle quality.</summary>
public class ParticleIntensityScaler : MonoBehaviour
{
    private static readonly List<ParticleIntensityScaler> s_instances = new List<ParticleIntensityScaler>();
    private static readonly float[] s_qualityFactor = { 0.5f, 0.75f, 1f, 1f };

    public float m_baseIntensity = 1f;
    public float intensity = 1f;
    public int lastItemDropLevel = -1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnEnable()
    {
        s_instances.Add(this);
        // An enabled scaler starts from the intensity of the current particle quality.
        GraphicsSettingsManager manager = GraphicsSettingsManager.Instance;
        lastItemDropLevel = manager != null ? manager.ActiveSettings.m_particleQuality : 2;
        intensity = m_baseIntensity * s_qualityFactor[Mathf.Clamp(lastItemDropLevel, 0, s_qualityFactor.Length - 1)];
        ApplyIntensity();
    }

    private void OnDisable()
    {
        s_instances.Remove(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetQuality(int quality)
    {
        if (quality == lastItemDropLevel) return;
        lastItemDropLevel = quality;
        intensity = m_baseIntensity * s_qualityFactor[Mathf.Clamp(quality, 0, s_qualityFactor.Length - 1)];
        ApplyIntensity();
    }

    /// <summary>Puts the intensity on the particles' materials.</summary>
    public void ApplyIntensity()
    {
        foreach (Renderer renderer in GetComponentsInChildren<Renderer>())
        {
            if (renderer != null && renderer.sharedMaterial != null) renderer.material.SetFloat("_Intensity", intensity);
        }
    }

    internal static void SetQualityOnAll(int quality)
    {
        foreach (ParticleIntensityScaler scaler in s_instances.ToArray())
        {
            if (scaler != null) scaler.SetQuality(quality);
        }
    }

    internal static void ResetStatics()
    {
        s_instances.Clear();
    }
}

/// <summary>Draws instanced grass and fades it out at its LOD distance.</summary>
public class InstanceRenderer : MonoBehaviour
{
    public float m_lodMaxDistance = 35f;
    public int m_instanceCount = 16;
    public bool m_visible;

    private void LateUpdate()
    {
        Camera camera = Utils.GetMainCamera();
        m_visible = camera != null && Vector3.Distance(camera.transform.position, transform.position) <= m_lodMaxDistance;
    }
}

/// <summary>The grass around the camera, placed in square patches out to its distance.</summary>
public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;

    [Serializable]
    public class Clutter
    {
        public string m_name = "";
        public bool m_enabled = true;
        public bool m_instanced = true;
        public GameObject m_prefab;
        public int m_amount = 16;
    }

    public List<Clutter> m_clutter = new List<Clutter>();
    public float m_grassPatchSize = 10f;
    public float m_distance = 40f;
    public float m_amountScale = 1f;

    private readonly Dictionary<Vector2i, GameObject> m_patches = new Dictionary<Vector2i, GameObject>();
    private GameObject m_prefabHolder;
    private const int MaxPatchesPerFrame = 8;

    private void Awake()
    {
        instance = this;
        m_prefabHolder = new GameObject("ClutterPrefabs");
        m_prefabHolder.transform.SetParent(transform, false);
        m_prefabHolder.SetActive(false);
        var grass = new GameObject("grass");
        grass.transform.SetParent(m_prefabHolder.transform, false);
        grass.AddComponent<InstanceRenderer>();
        m_clutter.Add(new Clutter { m_name = "grass", m_prefab = grass, m_instanced = true, m_amount = 16 });
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(instance, this)) instance = null;
    }

    /// <summary>The game's vegetation setting: distance and density, with the patches placed again.</summary>
    public void ApplySettings(int vegetationQuality)
    {
        int q = Mathf.Clamp(vegetationQuality, 0, 3);
        m_distance = new[] { 40f, 60f, 80f, 100f }[q];
        m_amountScale = new[] { 0.5f, 1f, 1.5f, 2f }[q];
        ClearAll();
    }

    public void ClearAll()
    {
        foreach (GameObject patch in m_patches.Values)
        {
            if (patch != null) Destroy(patch);
        }
        m_patches.Clear();
    }

    private void Update()
    {
        Camera camera = Utils.GetMainCamera();
        if (camera == null || WorldGenerator.instance == null) return;
        Vector3 eye = camera.transform.position;
        int reach = Mathf.CeilToInt(m_distance / m_grassPatchSize);
        var center = new Vector2i(Mathf.RoundToInt(eye.x / m_grassPatchSize), Mathf.RoundToInt(eye.z / m_grassPatchSize));

        var gone = new List<Vector2i>();
        foreach (KeyValuePair<Vector2i, GameObject> patch in m_patches)
        {
            if (Mathf.Abs(patch.Key.x - center.x) > reach || Mathf.Abs(patch.Key.y - center.y) > reach) gone.Add(patch.Key);
        }
        foreach (Vector2i id in gone)
        {
            if (m_patches[id] != null) Destroy(m_patches[id]);
            m_patches.Remove(id);
        }

        int made = 0;
        for (int z = -reach; z <= reach && made < MaxPatchesPerFrame; z++)
        {
            for (int x = -reach; x <= reach && made < MaxPatchesPerFrame; x++)
            {
                var id = new Vector2i(center.x + x, center.y + z);
                if (m_patches.ContainsKey(id)) continue;
                Vector3 pos = new Vector3(id.x * m_grassPatchSize, 0f, id.y * m_grassPatchSize);
                if (Vector3.Distance(new Vector3(eye.x, 0f, eye.z), pos) > m_distance) continue;
                m_patches[id] = MakePatch(id, pos);
                made++;
            }
        }
    }

    private GameObject MakePatch(Vector2i id, Vector3 pos)
    {
        var patch = new GameObject("clutter " + id);
        patch.transform.SetParent(transform, false);
        pos.y = WorldGenerator.instance.GetHeight(pos.x, pos.z);
        patch.transform.position = pos;
        bool land = WorldGenerator.instance.GetBiome(pos.x, pos.z) != Heightmap.Biome.Ocean;
        foreach (Clutter clutter in m_clutter)
        {
            if (!clutter.m_enabled || clutter.m_prefab == null || !land) continue;
            GameObject grass = Instantiate(clutter.m_prefab, patch.transform);
            grass.transform.localPosition = Vector3.zero;
            InstanceRenderer renderer = grass.GetComponent<InstanceRenderer>();
            if (renderer != null) renderer.m_instanceCount = Mathf.RoundToInt(clutter.m_amount * m_amountScale);
        }
        return patch;
    }
}

/// <summary>A fireplace: it burns while it has fuel and shows its fire objects then.</summary>
public class Fireplace : MonoBehaviour
{
    public float m_startFuel = 3f;
    public float m_secPerFuel = 3000f;
    public bool m_infiniteFuel;
    public GameObject m_enabledObject;
    public GameObject m_enabledObjectHigh;
    public float m_fuel;
    public float m_smokeInterval = 1.5f;

    private float m_smokeTimer;

    private void Awake()
    {
        // The fire objects are this fireplace's own children.
        Transform enabled = transform.Find("_enabled");
        if (enabled != null) m_enabledObject = enabled.gameObject;
        Transform high = transform.Find("_enabled_high");
        if (high != null) m_enabledObjectHigh = high.gameObject;
        m_fuel = m_startFuel;
    }

    public bool IsBurning() => m_infiniteFuel || m_fuel > 0f;

    private void Update()
    {
        if (!m_infiniteFuel && m_fuel > 0f) m_fuel = Mathf.Max(0f, m_fuel - Time.deltaTime / m_secPerFuel);
        bool burning = IsBurning();
        if (m_enabledObject != null && m_enabledObject.activeSelf != burning) m_enabledObject.SetActive(burning);
        if (m_enabledObjectHigh != null && m_enabledObjectHigh.activeSelf != burning) m_enabledObjectHigh.SetActive(burning);
        if (!burning || SmokeRenderer.Instance == null) return;
        m_smokeTimer += Time.deltaTime;
        if (m_smokeTimer >= m_smokeInterval)
        {
            m_smokeTimer = 0f;
            SmokeRenderer.Instance.AddPuff(transform.position + Vector3.up * 2f);
        }
    }
}

/// <summary>Lightning of a thunder weather: a flash of its light now and then (none with reduced flashing lights).</summary>
public class Thunder : MonoBehaviour
{
    public float m_flashInterval = 6f;
    public float m_flashIntensity = 4f;
    public float m_flashDuration = 0.2f;

    private Light m_light;
    private float m_timer;
    private float m_flashLeft;

    private void Awake()
    {
        m_light = GetComponent<Light>();
        if (m_light == null)
        {
            m_light = gameObject.AddComponent<Light>();
            m_light.type = LightType.Directional;
            m_light.intensity = 0f;
        }
    }

    public int Flashes { get; private set; }

    private void Update()
    {
        if (m_flashLeft > 0f)
        {
            m_flashLeft -= Time.deltaTime;
            if (m_flashLeft <= 0f) m_light.intensity = 0f;
            return;
        }
        m_timer += Time.deltaTime;
        if (m_timer < m_flashInterval) return;
        m_timer = 0f;
        if (Settings.ReduceFlashingLights) return;
        m_light.intensity = m_flashIntensity;
        m_flashLeft = m_flashDuration;
        Flashes++;
    }
}

/// <summary>Anything that lives and moves in the world.</summary>
public class Character : MonoBehaviour
{
    protected bool m_teleporting;

    public virtual bool IsTeleporting() => m_teleporting;
}

/// <summary>The body a creature leaves when it dies; it lies for a while, then goes.</summary>
public class Ragdoll : MonoBehaviour
{
    public float m_ttl = 8f;

    private void Update()
    {
        m_ttl -= Time.deltaTime;
        if (m_ttl <= 0f) Destroy(gameObject);
    }
}
