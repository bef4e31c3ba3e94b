// Stand-in for the game's world runtime: the session (ZNet) with its clock and world saves, the world generator (heights and biomes from a formula), the zone system that loads terrain, water, trees, locations and spawners around the reference point, the prefab registry and the creature spawners.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Holds the session, world generator, zone loader, prefab registry and creature spawners that the
/// game's code runs against. ZNet.Awake builds the WorldGenerator from the chosen world and reads
/// the saved clock. ZoneSystem.Start then takes the saved locations through ZNet, or places them
/// from the seed. Each ZoneSystem.Update loads up to two missing zones nearest the reference point
/// and drops zones beyond the active area plus one, returning early until ZNet and a WorldGenerator
/// exist. Zones take their heights from WorldGenerator and their creatures from ZNetScene's
/// prefabs. Unlike the game, nothing goes over the network: ZNetView is an empty marker and opening
/// a server only sets a flag.
/// </summary>
public enum OnlineBackendType
{
    None,
    Steamworks
}

/// <summary>The platform's server browser; there is none in this build.</summary>
public class ZSteamMatchmaking
{
    public static ZSteamMatchmaking instance;

    public bool m_listing;

    public void StopServerListing()
    {
        // This only clears the flag, while the game's matchmaking also withdraws the server from
        // the platform's listing.
        m_listing = false;
    }
}

public class ZNetPeer
{
    public string m_playerName = "";
}

/// <summary>The game session: server flags, the network clock, the reference point the world streams around, world saves.</summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static OnlineBackendType m_onlineBackend = OnlineBackendType.Steamworks;

    private static World s_world;
    private static bool s_isServer = true;
    private static bool s_openServer;
    private static bool s_publicServer;
    private static string s_serverName = "";
    private static string s_serverPassword = "";
    private static string s_serverHost = "";
    private static int s_serverHostPort;

    public static World World => s_world;

    private World m_world;
    private Vector3 m_referencePosition;
    private double m_netTime = 1620.0;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private bool m_serverOpened;

    public static void SetServer(bool server, bool openServer, bool publicServer, string serverName, string password, World world)
    {
        s_isServer = server;
        s_openServer = openServer;
        s_publicServer = publicServer;
        s_serverName = serverName ?? "";
        s_serverPassword = password ?? "";
        s_world = world;
    }

    /// <summary>Forgets the host a client would join.</summary>
    public static void ResetServerHost()
    {
        s_serverHost = "";
        s_serverHostPort = 0;
    }

    public static bool IsOpenServer() => s_openServer;

    private void Awake()
    {
        instance = this;
        m_world = s_world;
        if (m_world != null)
        {
            WorldGenerator.Initialize(m_world);
            LoadWorldDB();
        }
        if (s_isServer && s_openServer) OpenServer();
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(instance, this))
        {
            instance = null;
            WorldGenerator.Deinitialize();
        }
    }

    /// <summary>Starts listening for other players.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenServer()
    {
        // No connection is opened here, unlike the game's OpenServer; only a flag is set, and no
        // code shown here ever adds a peer to the list that GetPeers returns.
        m_serverOpened = true;
    }

    private void Update()
    {
        m_netTime += Time.deltaTime;
    }

    public bool IsServer() => s_isServer;

    public List<ZNetPeer> GetPeers() => m_peers;

    public World GetWorld() => m_world;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetReferencePosition(Vector3 pos)
    {
        m_referencePosition = pos;
    }

    public Vector3 GetReferencePosition() => m_referencePosition;

    public double GetTimeSeconds() => m_netTime;

    public double GetWrappedDayTimeSeconds()
    {
        long dayLength = EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1200L;
        return m_netTime % dayLength;
    }

    /// <summary>Saves the world (and, as the host, the local character).</summary>
    public void Save(bool sync, bool saveOtherPlayerProfiles = false, bool waitForNextFrame = false)
    {
        // Only the world is written here, and saveOtherPlayerProfiles and waitForNextFrame are
        // ignored, while the game's Save also stores player profiles.
        SaveWorld(sync);
    }

    /// <summary>Writes the world's database (clock and placed locations) and its metadata.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveWorld(bool sync)
    {
        if (m_world == null) return;
        // The database written here is text lines holding the clock and each generated location,
        // not the game's binary store of every networked object.
        var lines = new List<string> { "netTime=" + m_netTime.ToString("R", CultureInfo.InvariantCulture) };
        ZoneSystem zones = ZoneSystem.instance;
        if (zones != null && zones.LocationsGenerated)
        {
            foreach (ZoneSystem.LocationInstance location in zones.m_locationInstances.Values)
            {
                lines.Add(string.Format(CultureInfo.InvariantCulture, "location={0};{1};{2};{3}",
                    location.m_location.m_prefabName, location.m_position.x, location.m_position.y, location.m_position.z));
            }
        }
        Directory.CreateDirectory(Path.GetDirectoryName(m_world.DbPath));
        File.WriteAllLines(m_world.DbPath, lines);
        m_world.m_needsDB = true;
        m_world.SaveWorldFWLData(DateTime.Now);
        SaveSystem.InvalidateCache(SaveDataType.World);
    }

    private void LoadWorldDB()
    {
        if (!m_world.m_needsDB || !File.Exists(m_world.DbPath)) return;
        foreach (string line in File.ReadAllLines(m_world.DbPath))
        {
            if (line.StartsWith("netTime=", StringComparison.Ordinal))
                m_netTime = double.Parse(line.Substring(8), CultureInfo.InvariantCulture);
        }
    }

    /// <summary>The locations saved in the world's database, if it has any.</summary>
    internal List<(string prefab, Vector3 position)> SavedLocations()
    {
        var list = new List<(string, Vector3)>();
        if (m_world == null || !m_world.m_needsDB || !File.Exists(m_world.DbPath)) return list;
        foreach (string line in File.ReadAllLines(m_world.DbPath))
        {
            if (!line.StartsWith("location=", StringComparison.Ordinal)) continue;
            string[] parts = line.Substring(9).Split(';');
            list.Add((parts[0], new Vector3(
                float.Parse(parts[1], CultureInfo.InvariantCulture),
                float.Parse(parts[2], CultureInfo.InvariantCulture),
                float.Parse(parts[3], CultureInfo.InvariantCulture))));
        }
        return list;
    }

    internal static void ResetStatics()
    {
        s_world = null;
        s_isServer = true;
        s_openServer = false;
        s_publicServer = false;
        s_serverName = "";
        s_serverPassword = "";
        ResetServerHost();
        m_onlineBackend = OnlineBackendType.Steamworks;
    }
}

/// <summary>The world's shape from its seed: ground height, biome and forest density at any point.</summary>
public class WorldGenerator
{
    public static WorldGenerator instance;

    public const float WorldRadius = 10000f;
    public const float WaterLevel = 30f;
    private const float CellSize = 1600f;
    private const int Cells = 14;

    private readonly World m_world;
    private readonly float m_offset0;
    private readonly float m_offset1;
    private readonly float m_offset2;
    private readonly Heightmap.Biome[] m_cells;

    private WorldGenerator(World world)
    {
        m_world = world;
        var random = new System.Random(world.m_seed);
        m_offset0 = (float)random.NextDouble() * 1000f;
        m_offset1 = (float)random.NextDouble() * 1000f;
        m_offset2 = (float)random.NextDouble() * 1000f;
        m_cells = AltBiomeWorldData.Get(world.m_name, () => BuildCells(world.m_seed));
    }

    public static void Initialize(World world)
    {
        instance = new WorldGenerator(world);
    }

    public static void Deinitialize()
    {
        instance = null;
    }

    /// <summary>Biomes by ring: the middle is meadows, further out the harder lands.</summary>
    private static Heightmap.Biome[] BuildCells(int seed)
    {
        var random = new System.Random(seed ^ 0x5bd1e995);
        var cells = new Heightmap.Biome[Cells * Cells];
        Heightmap.Biome[] inner = { Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.BlackForest };
        Heightmap.Biome[] middle = { Heightmap.Biome.Mountain, Heightmap.Biome.Plains, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp };
        Heightmap.Biome[] outer = { Heightmap.Biome.Mistlands, Heightmap.Biome.Plains, Heightmap.Biome.Mountain, Heightmap.Biome.Mistlands };
        for (int z = 0; z < Cells; z++)
        {
            for (int x = 0; x < Cells; x++)
            {
                float cx = (x + 0.5f) * CellSize - Cells * CellSize * 0.5f;
                float cz = (z + 0.5f) * CellSize - Cells * CellSize * 0.5f;
                float r = Mathf.Sqrt(cx * cx + cz * cz);
                Heightmap.Biome[] ring = r < 3000f ? inner : r < 6500f ? middle : outer;
                cells[z * Cells + x] = ring[random.Next(ring.Length)];
            }
        }
        return cells;
    }

    private Heightmap.Biome CellBiome(float wx, float wz)
    {
        int x = Mathf.Clamp(Mathf.FloorToInt((wx + Cells * CellSize * 0.5f) / CellSize), 0, Cells - 1);
        int z = Mathf.Clamp(Mathf.FloorToInt((wz + Cells * CellSize * 0.5f) / CellSize), 0, Cells - 1);
        return m_cells[z * Cells + x];
    }

    private float BaseHeight(float wx, float wz)
    {
        // Height here is a sum of seed-shifted sines rather than the game's noise terrain. With n
        // between -1.75 and 1.75, h runs from about 2.5 to 65.5 before the start bump and the edge
        // slope are applied.
        float n = Mathf.Sin(wx * 0.0021f + m_offset0) * Mathf.Cos(wz * 0.0017f + m_offset1)
                + 0.5f * Mathf.Sin((wx - wz) * 0.0043f + m_offset2)
                + 0.25f * Mathf.Sin(wx * 0.011f + m_offset1) * Mathf.Sin(wz * 0.013f + m_offset0);
        float r = Mathf.Sqrt(wx * wx + wz * wz);
        float h = 34f + 18f * n;
        // The start lies on dry land; past the world's edge the ground falls into the sea.
        h += Mathf.Max(0f, 1f - r / 1200f) * 14f;
        if (r > WorldRadius + 200f) h -= (r - WorldRadius - 200f) * 0.2f;
        return h;
    }

    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        float r = Mathf.Sqrt(wx * wx + wy * wy);
        if (r > WorldRadius + 200f) return Heightmap.Biome.Ocean;
        if (r > WorldRadius - 800f) return wy >= 0f ? Heightmap.Biome.DeepNorth : Heightmap.Biome.AshLands;
        Heightmap.Biome cell = r < 700f ? Heightmap.Biome.Meadows : CellBiome(wx, wy);
        // Low ground is sea, unless the land rises there as a mountain.
        float threshold = WaterLevel - 2f + oceanLevel * 50f;
        if (cell != Heightmap.Biome.Mountain && BaseHeight(wx, wy) < threshold) return Heightmap.Biome.Ocean;
        if (waterAlwaysOcean && GetHeight(wx, wy) < WaterLevel) return Heightmap.Biome.Ocean;
        return cell;
    }

    public float GetHeight(float wx, float wy)
    {
        float h = BaseHeight(wx, wy);
        float r = Mathf.Sqrt(wx * wx + wy * wy);
        if (r >= 700f && r <= WorldRadius - 800f)
        {
            Heightmap.Biome cell = CellBiome(wx, wy);
            if (cell == Heightmap.Biome.Mountain)
            {
                // A peak in the middle of the cell.
                float cx = (Mathf.Floor(wx / CellSize) + 0.5f) * CellSize;
                float cz = (Mathf.Floor(wy / CellSize) + 0.5f) * CellSize;
                float d = Mathf.Clamp01(Mathf.Sqrt((wx - cx) * (wx - cx) + (wy - cz) * (wy - cz)) / (CellSize * 0.5f));
                h = Mathf.Max(h, WaterLevel + 4f) + 110f * (1f - d) * (1f - d);
            }
            else if (cell == Heightmap.Biome.Swamp && h > WaterLevel - 2f)
            {
                h = WaterLevel + (h - WaterLevel) * 0.15f;
            }
        }
        return h;
    }

    public static float GetForestFactor(Vector3 pos)
    {
        return 1f + 0.6f * Mathf.Sin(pos.x * 0.01f) * Mathf.Cos(pos.z * 0.013f) + 0.2f * Mathf.Sin((pos.x + pos.z) * 0.05f);
    }

    public World World => m_world;
}

/// <summary>A prefab that is loaded when asked for and released again.</summary>
public class SoftReference<T> where T : UnityEngine.Object
{
    private readonly Func<T> m_loader;
    private T m_asset;
    private int m_loads;

    public SoftReference(Func<T> loader)
    {
        m_loader = loader;
    }

    public bool IsValid => m_loader != null;
    public bool IsLoaded => m_asset != null;
    public T Asset => m_asset;

    public void Load()
    {
        if (m_asset == null) m_asset = m_loader();
        m_loads++;
    }

    public void Release()
    {
        if (m_loads > 0) m_loads--;
        if (m_loads == 0 && m_asset != null)
        {
            UnityEngine.Object.DestroyImmediate(m_asset);
            m_asset = null;
        }
    }
}

/// <summary>How far around the camera the game keeps the world simulated.</summary>
public struct SimulationDistance
{
    public int NearSimulationDistance { get; }
    public int FarSimulationDistance { get; }
    public bool IsClassic { get; }

    public SimulationDistance(int near, int far, bool classic)
    {
        NearSimulationDistance = near;
        FarSimulationDistance = far;
        IsClassic = classic;
    }
}

/// <summary>Loads the world in square zones around the reference point: terrain, water, locations, rocks and spawners.</summary>
public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    public class ZoneLocation
    {
        public bool m_enable = true;
        public string m_name = "";
        public string m_prefabName = "";
        public SoftReference<GameObject> m_prefab;
        public Heightmap.Biome m_biome;
        public int m_quantity = 1;
        public float m_exteriorRadius = 20f;
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    public float m_waterLevel = WorldGenerator.WaterLevel;
    public float m_zoneSize = 64f;
    public int m_activeArea = 2;
    public int m_activeDistantArea = 4;
    public SimulationDistance m_simulationDistance;
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public Dictionary<Vector2i, LocationInstance> m_locationInstances = new Dictionary<Vector2i, LocationInstance>();

    private readonly Dictionary<Vector2i, GameObject> m_zones = new Dictionary<Vector2i, GameObject>();
    private GameObject m_prefabHolder;
    private Mesh m_trunkMesh, m_leafCardMesh;
    private Material m_barkMaterial, m_leafMaterial;
    private const int ZonesPerFrame = 2;

    public bool LocationsGenerated { get; private set; }

    private void Awake()
    {
        instance = this;
        m_simulationDistance = new SimulationDistance(m_activeArea, m_activeDistantArea, true);
        m_prefabHolder = new GameObject("LocationPrefabs");
        m_prefabHolder.transform.SetParent(transform, false);
        m_prefabHolder.SetActive(false);
        m_locations.Add(Location("StartTemple", "StartTemple", Heightmap.Biome.Meadows, 1, 16f, torches: 4, fires: 1, interior: 0));
        m_locations.Add(Location("Village", "WoodVillage1", Heightmap.Biome.Meadows, 8, 35f, torches: 4, fires: 2, interior: 0));
        m_locations.Add(Location("Ruin", "StoneTowerRuins", Heightmap.Biome.BlackForest, 10, 18f, torches: 1, fires: 1, interior: 0));
        m_locations.Add(Location("Crypt", "Crypt2", Heightmap.Biome.Swamp, 8, 14f, torches: 1, fires: 1, interior: 3));
        m_locations.Add(Location("Camp", "GoblinCamp", Heightmap.Biome.Plains, 8, 30f, torches: 3, fires: 2, interior: 0));
        m_locations.Add(Location("Tower", "MountainTower", Heightmap.Biome.Mountain, 6, 12f, torches: 2, fires: 0, interior: 0));
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(instance, this)) instance = null;
    }

    private ZoneLocation Location(string name, string prefabName, Heightmap.Biome biome, int quantity, float radius, int torches, int fires, int interior)
    {
        var location = new ZoneLocation { m_name = name, m_prefabName = prefabName, m_biome = biome, m_quantity = quantity, m_exteriorRadius = radius };
        location.m_prefab = new SoftReference<GameObject>(() => BuildLocationPrefab(prefabName, radius, torches, fires, interior));
        return location;
    }

    /// <summary>A location's prefab: torches round it, fireplaces, and lights inside its interior.</summary>
    private GameObject BuildLocationPrefab(string prefabName, float radius, int torches, int fires, int interior)
    {
        var root = new GameObject(prefabName);
        root.transform.SetParent(m_prefabHolder.transform, false);
        root.AddComponent<ZNetView>();
        for (int i = 0; i < torches; i++)
        {
            float a = i * Mathf.PI * 2f / Math.Max(1, torches);
            GameObject torch = ZNetScene.MakeTorch("torch" + i, root.transform, new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius * 0.5f);
            torch.AddComponent<LightLod>();
        }
        for (int i = 0; i < fires; i++)
        {
            GameObject fire = ZNetScene.MakeFireplace("fire" + i, root.transform, new Vector3(i * 4f - 2f, 0f, 0f), 3.5f, false);
            fire.transform.Find("_enabled").gameObject.AddComponent<LightLod>();
            var glow = new GameObject("glow");
            glow.transform.SetParent(fire.transform, false);
            glow.AddComponent<ParticleSystem>();
            glow.AddComponent<ParticleIntensityScaler>();
        }
        if (interior > 0)
        {
            var inside = new GameObject("Interior");
            inside.transform.SetParent(root.transform, false);
            inside.transform.localPosition = new Vector3(0f, -40f, 0f);
            for (int i = 0; i < interior; i++) ZNetScene.MakeTorch("interior_torch" + i, inside.transform, new Vector3(i * 3f, 0f, 0f));
        }
        return root;
    }

    private void Start()
    {
        GenerateLocations();
    }

    /// <summary>Places the locations of the world: read from its database when saved, else worked out from the seed.</summary>
    private void GenerateLocations()
    {
        m_locationInstances.Clear();
        List<(string prefab, Vector3 position)> saved = ZNet.instance != null ? ZNet.instance.SavedLocations() : new List<(string, Vector3)>();
        if (saved.Count > 0)
        {
            foreach ((string prefab, Vector3 position) in saved)
            {
                ZoneLocation location = m_locations.Find(l => l.m_prefabName == prefab);
                if (location != null) Register(location, position);
            }
            LocationsGenerated = true;
            return;
        }
        WorldGenerator generator = WorldGenerator.instance;
        if (generator == null) return;
        var random = new System.Random(generator.World.m_seed);
        foreach (ZoneLocation location in m_locations)
        {
            if (!location.m_enable) continue;
            if (location.m_name == "StartTemple")
            {
                Register(location, new Vector3(0f, generator.GetHeight(0f, 0f), 0f));
                continue;
            }
            int placed = 0;
            for (int attempt = 0; attempt < 4000 && placed < location.m_quantity; attempt++)
            {
                float a = (float)(random.NextDouble() * Math.PI * 2.0);
                float r = (float)Math.Sqrt(random.NextDouble()) * (WorldGenerator.WorldRadius - 900f);
                float x = Mathf.Cos(a) * r;
                float z = Mathf.Sin(a) * r;
                if (generator.GetBiome(x, z) != location.m_biome) continue;
                float y = generator.GetHeight(x, z);
                if (y < m_waterLevel + 1f) continue;
                Vector2i zone = GetZone(new Vector3(x, 0f, z));
                if (m_locationInstances.ContainsKey(zone)) continue;
                Register(location, new Vector3(x, y, z));
                placed++;
            }
        }
        LocationsGenerated = true;
    }

    private void Register(ZoneLocation location, Vector3 position)
    {
        m_locationInstances[GetZone(position)] = new LocationInstance { m_location = location, m_position = position };
    }

    public static Vector2i GetZone(Vector3 point)
    {
        const float size = 64f;
        return new Vector2i(Mathf.FloorToInt((point.x + size * 0.5f) / size), Mathf.FloorToInt((point.z + size * 0.5f) / size));
    }

    public Vector3 GetZonePos(Vector2i zone) => new Vector3(zone.x * m_zoneSize, 0f, zone.y * m_zoneSize);

    public bool IsZoneLoaded(Vector3 point) => IsZoneLoaded(GetZone(point));

    public bool IsZoneLoaded(Vector2i zone) => m_zones.TryGetValue(zone, out GameObject root) && root != null;

    /// <summary>Every zone of the active area round the reference point is loaded.</summary>
    public bool IsActiveAreaLoaded()
    {
        if (ZNet.instance == null) return false;
        Vector2i center = GetZone(ZNet.instance.GetReferencePosition());
        for (int z = -m_activeArea; z <= m_activeArea; z++)
            for (int x = -m_activeArea; x <= m_activeArea; x++)
                if (!IsZoneLoaded(new Vector2i(center.x + x, center.y + z))) return false;
        return true;
    }

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = 0f;
        // This reads the height formula for any loaded zone instead of casting a ray onto the
        // terrain as the game does, so objects and edited ground never change the answer.
        if (!IsZoneLoaded(p) || WorldGenerator.instance == null) return false;
        height = WorldGenerator.instance.GetHeight(p.x, p.z);
        return true;
    }

    public float GetGroundHeight(Vector3 p) => WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p.x, p.z) : 0f;

    private void Update()
    {
        // The terrain chunks run from the game's own loop.
        foreach (IMonoUpdater updater in Heightmap.Instances.ToArray()) updater.CustomUpdate(Time.deltaTime, Time.time);
        if (ZNet.instance == null || WorldGenerator.instance == null) return;
        Vector2i center = GetZone(ZNet.instance.GetReferencePosition());
        int keep = m_activeArea + 1;
        var gone = new List<Vector2i>();
        foreach (KeyValuePair<Vector2i, GameObject> zone in m_zones)
        {
            if (zone.Value == null || Math.Abs(zone.Key.x - center.x) > keep || Math.Abs(zone.Key.y - center.y) > keep) gone.Add(zone.Key);
        }
        foreach (Vector2i id in gone)
        {
            if (m_zones[id] != null) Destroy(m_zones[id]);
            m_zones.Remove(id);
        }
        // The nearest missing zones first, a few a frame.
        int made = 0;
        for (int ring = 0; ring <= m_activeArea && made < ZonesPerFrame; ring++)
        {
            for (int z = -ring; z <= ring && made < ZonesPerFrame; z++)
            {
                for (int x = -ring; x <= ring && made < ZonesPerFrame; x++)
                {
                    if (Math.Max(Math.Abs(x), Math.Abs(z)) != ring) continue;
                    var id = new Vector2i(center.x + x, center.y + z);
                    if (m_zones.ContainsKey(id)) continue;
                    m_zones[id] = SpawnZone(id);
                    made++;
                }
            }
        }
    }

    private GameObject SpawnZone(Vector2i id)
    {
        WorldGenerator generator = WorldGenerator.instance;
        Vector3 center = GetZonePos(id);
        var root = new GameObject("Zone " + id.x + "," + id.y);
        root.transform.position = center;

        var terrain = new GameObject("Terrain");
        terrain.transform.SetParent(root.transform, false);
        terrain.AddComponent<Heightmap>();

        int seed = unchecked(id.x * 92821 ^ id.y * 68917 ^ generator.World.m_seed);
        var random = new System.Random(seed);
        float lowest = float.MaxValue;
        for (int i = 0; i < 9; i++)
        {
            float h = generator.GetHeight(center.x + (i % 3 - 1) * m_zoneSize * 0.5f, center.z + (i / 3 - 1) * m_zoneSize * 0.5f);
            lowest = Mathf.Min(lowest, h);
        }
        if (lowest < m_waterLevel)
        {
            var water = new GameObject("WaterVolume");
            water.transform.SetParent(root.transform, false);
            water.transform.position = new Vector3(center.x, m_waterLevel, center.z);
            var surface = new GameObject("WaterSurface");
            surface.transform.SetParent(water.transform, false);
            surface.AddComponent<MeshFilter>();
            surface.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Custom/Water")) { name = "Water" };
            water.AddComponent<WaterVolume>();
        }

        if (m_locationInstances.TryGetValue(id, out LocationInstance location) && location.m_location.m_prefab.IsValid)
        {
            location.m_location.m_prefab.Load();
            GameObject placed = Instantiate(location.m_location.m_prefab.Asset, location.m_position, Quaternion.identity);
            placed.name = location.m_location.m_prefabName;
            placed.transform.SetParent(root.transform, true);
            location.m_placed = true;
            m_locationInstances[id] = location;
        }

        Vector3 spot = center + new Vector3((float)random.NextDouble() * 40f - 20f, 0f, (float)random.NextDouble() * 40f - 20f);
        spot.y = generator.GetHeight(spot.x, spot.z);
        bool land = spot.y > m_waterLevel + 0.5f;
        if (land && random.NextDouble() < 0.35)
        {
            var rock = new GameObject("rock4_copper");
            rock.transform.SetParent(root.transform, false);
            rock.transform.position = spot;
            rock.AddComponent<ZNetView>();
            rock.AddComponent<MineRock5>();
            rock.AddComponent<BoxCollider>();
        }
        if (land && random.NextDouble() < 0.15)
        {
            var spawner = new GameObject("Spawner_Greyling");
            spawner.transform.SetParent(root.transform, false);
            spawner.transform.position = spot + new Vector3(6f, 0f, 6f);
            spawner.AddComponent<CreatureSpawner>();
        }
        if (land && random.NextDouble() < 0.1)
        {
            var nest = new GameObject("Spawner_GreydwarfNest");
            nest.transform.SetParent(root.transform, false);
            nest.transform.position = spot + new Vector3(-6f, 0f, -6f);
            nest.AddComponent<ZNetView>();
            nest.AddComponent<SpawnArea>();
        }
        if (land)
        {
            Vector3 treeSpot = spot + new Vector3(-8f, 0f, 8f);
            treeSpot.y = generator.GetHeight(treeSpot.x, treeSpot.z);
            MakeTree(root.transform, treeSpot);
        }
        return root;
    }

    /// <summary>A beech: a bark trunk and two crossed leaf cards whose texture's alpha cuts the leaves out (the
    /// vegetation shader with its cutoff, drawn from both sides), on one collider; every tree shares its meshes and
    /// materials.</summary>
    private void MakeTree(Transform parent, Vector3 position)
    {
        if (m_trunkMesh == null) MakeTreeAssets();
        var tree = new GameObject("Beech1");
        tree.transform.SetParent(parent, false);
        tree.transform.position = position;
        tree.AddComponent<ZNetView>();
        var collider = tree.AddComponent<BoxCollider>();
        collider.center = new Vector3(0f, 3f, 0f);
        collider.size = new Vector3(0.6f, 6f, 0.6f);
        var trunk = new GameObject("trunk");
        trunk.transform.SetParent(tree.transform, false);
        trunk.AddComponent<MeshFilter>().sharedMesh = m_trunkMesh;
        trunk.AddComponent<MeshRenderer>().sharedMaterial = m_barkMaterial;
        var leaves = new GameObject("leaves");
        leaves.transform.SetParent(tree.transform, false);
        leaves.AddComponent<MeshFilter>().sharedMesh = m_leafCardMesh;
        leaves.AddComponent<MeshRenderer>().sharedMaterial = m_leafMaterial;
    }

    private void MakeTreeAssets()
    {
        m_barkMaterial = new Material(Shader.Find("Custom/Vegetation")) { name = "beech_bark" };
        m_barkMaterial.SetFloat("_Cull", 2f);
        m_barkMaterial.SetTexture("_MainTex", GameStandIn.MipmappedTexture("beech_bark_d", new Color32(95, 75, 55, 255), new Color32(70, 55, 40, 255)));
        var trunkMesh = new Mesh { name = "beech_trunk" };
        var trunkVertices = new Vector3[8];
        var trunkUvs = new Vector2[8];
        for (int i = 0; i < 8; i++)
        {
            trunkVertices[i] = new Vector3((i & 1) == 0 ? -0.3f : 0.3f, (i & 2) == 0 ? 0f : 4f, (i & 4) == 0 ? -0.3f : 0.3f);
            trunkUvs[i] = new Vector2(i & 1, (i >> 1) & 1);
        }
        trunkMesh.vertices = trunkVertices;
        trunkMesh.uv = trunkUvs;
        trunkMesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
        trunkMesh.RecalculateNormals();
        trunkMesh.RecalculateBounds();
        m_trunkMesh = trunkMesh;

        // Round leaf clusters on a clear background: the alpha is opaque inside each circle.
        var leafTexture = new Texture2D(16, 16, TextureFormat.RGBA32, false) { name = "beech_leaf_d" };
        var pixels = new Color32[16 * 16];
        for (int y = 0; y < 16; y++)
        {
            for (int x = 0; x < 16; x++)
            {
                float dx = x % 8 - 3.5f, dy = y % 8 - 3.5f;
                pixels[y * 16 + x] = new Color32(60, 110, 40, (byte)(dx * dx + dy * dy < 9f ? 255 : 0));
            }
        }
        leafTexture.SetPixels32(pixels);
        leafTexture.Apply();
        m_leafMaterial = new Material(Shader.Find("Custom/Vegetation")) { name = "beech_leaf" };
        m_leafMaterial.SetFloat("_Cull", 0f);
        m_leafMaterial.SetFloat("_Cutoff", 0.5f);
        m_leafMaterial.SetTexture("_MainTex", leafTexture);
        var cardMesh = new Mesh { name = "beech_leaves" };
        cardMesh.vertices = new[]
        {
            new Vector3(-2f, 3f, 0f), new Vector3(2f, 3f, 0f), new Vector3(-2f, 7f, 0f), new Vector3(2f, 7f, 0f),
            new Vector3(0f, 3f, -2f), new Vector3(0f, 3f, 2f), new Vector3(0f, 7f, -2f), new Vector3(0f, 7f, 2f)
        };
        cardMesh.uv = new[]
        {
            new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f),
            new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f)
        };
        cardMesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 6, 5, 5, 6, 7 };
        cardMesh.RecalculateNormals();
        cardMesh.RecalculateBounds();
        m_leafCardMesh = cardMesh;
    }

    /// <summary>Where a new character appears: the start location.</summary>
    public Vector3 GetSpawnPoint()
    {
        foreach (LocationInstance location in m_locationInstances.Values)
        {
            if (location.m_location.m_name == "StartTemple") return location.m_position + Vector3.up;
        }
        float y = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(0f, 0f) : m_waterLevel;
        return new Vector3(0f, y + 1f, 0f);
    }
}

/// <summary>The game's prefabs by name.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<string, GameObject> m_namedPrefabs = new Dictionary<string, GameObject>();
    private GameObject m_holder;

    private void Awake()
    {
        instance = this;
        m_holder = new GameObject("Prefabs");
        m_holder.transform.SetParent(transform, false);
        m_holder.SetActive(false);
        Register(MakeFireplace("bonfire", m_holder.transform, Vector3.zero, 5f, false));
        Register(MakeFireplace("fire_pit", m_holder.transform, Vector3.zero, 3f, false));
        GameObject groundTorch = MakeFireplace("piece_groundtorch", m_holder.transform, Vector3.zero, 1f, false);
        groundTorch.GetComponent<Fireplace>().m_startFuel = 2f;
        Register(groundTorch);
        Register(MakeFireplace("piece_brazierfloor01", m_holder.transform, Vector3.zero, 2f, true));
        var greyling = new GameObject("Greyling");
        greyling.transform.SetParent(m_holder.transform, false);
        greyling.AddComponent<ZNetView>();
        greyling.AddComponent<Character>();
        greyling.AddComponent<BoxCollider>();
        Register(greyling);
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(instance, this)) instance = null;
    }

    private void Register(GameObject prefab)
    {
        m_prefabs.Add(prefab);
        m_namedPrefabs[prefab.name] = prefab;
    }

    public GameObject GetPrefab(string name)
    {
        return m_namedPrefabs.TryGetValue(name, out GameObject prefab) ? prefab : null;
    }

    /// <summary>The objects of the zone at that point have been created.</summary>
    public bool IsAreaReady(Vector3 point)
    {
        // This is true as soon as the zone's root object exists, whereas the game's check waits
        // for the area's networked objects to be created.
        return ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(point);
    }

    /// <summary>A burning torch: a flickering point light.</summary>
    internal static GameObject MakeTorch(string name, Transform parent, Vector3 localPosition)
    {
        var torch = new GameObject(name);
        torch.transform.SetParent(parent, false);
        torch.transform.localPosition = localPosition + Vector3.up * 1.5f;
        Light light = torch.AddComponent<Light>();
        light.type = LightType.Point;
        light.range = 10f;
        light.intensity = 1.2f;
        light.color = new Color(1f, 0.6f, 0.3f, 1f);
        light.shadows = LightShadows.Soft;
        torch.AddComponent<LightFlicker>();
        return torch;
    }

    /// <summary>A fireplace with its fire object: light, flames and (for the big ones) a second, high-quality fire.</summary>
    internal static GameObject MakeFireplace(string name, Transform parent, Vector3 localPosition, float size, bool infinite)
    {
        var fireplace = new GameObject(name);
        fireplace.transform.SetParent(parent, false);
        fireplace.transform.localPosition = localPosition;
        fireplace.AddComponent<ZNetView>();
        var enabled = new GameObject("_enabled");
        enabled.transform.SetParent(fireplace.transform, false);
        enabled.transform.localPosition = Vector3.up * 0.5f;
        Light light = enabled.AddComponent<Light>();
        light.type = LightType.Point;
        light.range = 6f * size;
        light.intensity = 1.5f;
        light.color = new Color(1f, 0.55f, 0.25f, 1f);
        light.shadows = LightShadows.Soft;
        enabled.AddComponent<LightFlicker>();
        enabled.AddComponent<ParticleSystem>();
        if (size >= 3f)
        {
            var high = new GameObject("_enabled_high");
            high.transform.SetParent(fireplace.transform, false);
            high.AddComponent<ParticleSystem>();
        }
        Fireplace fire = fireplace.AddComponent<Fireplace>();
        fire.m_startFuel = 3f;
        fire.m_infiniteFuel = infinite;
        fire.m_enabledObject = enabled;
        Transform highObject = fireplace.transform.Find("_enabled_high");
        fire.m_enabledObjectHigh = highObject != null ? highObject.gameObject : null;
        return fireplace;
    }

    internal GameObject Spawn(string prefabName, Vector3 position, Transform parent)
    {
        GameObject prefab = GetPrefab(prefabName);
        if (prefab == null) return null;
        GameObject go = Instantiate(prefab, position, Quaternion.identity);
        go.name = prefab.name;
        if (parent != null) go.transform.SetParent(parent, true);
        return go;
    }
}

/// <summary>Marks an object that is saved with the world and shared over the network.</summary>
public class ZNetView : MonoBehaviour
{
}

/// <summary>Spawns roaming creatures around the player now and then.</summary>
public class SpawnSystem : MonoBehaviour
{
    public class SpawnData
    {
        public string m_prefabName = "Greyling";
        public int m_maxSpawned = 3;
        public float m_spawnInterval = 8f;
        public float m_spawnDistance = 30f;
    }

    public List<SpawnData> m_spawners = new List<SpawnData> { new SpawnData() };
    public readonly List<GameObject> m_spawned = new List<GameObject>();
    private float m_timer;

    private void Update()
    {
        m_spawned.RemoveAll(g => g == null);
        Player player = Player.m_localPlayer;
        if (player == null || ZNetScene.instance == null) return;
        m_timer += Time.deltaTime;
        foreach (SpawnData critter in m_spawners)
        {
            if (m_timer < critter.m_spawnInterval || m_spawned.Count >= critter.m_maxSpawned) continue;
            m_timer = 0f;
            Vector3 point = player.transform.position + new Vector3(critter.m_spawnDistance, 0f, 0f);
            if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGroundHeight(point, out float y)) continue;
            point.y = y;
            Spawn(critter, point, false);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner)
    {
        GameObject creature = ZNetScene.instance != null ? ZNetScene.instance.Spawn(critter.m_prefabName, spawnPoint, null) : null;
        if (creature != null) m_spawned.Add(creature);
    }
}

/// <summary>Keeps one creature alive at its spot, making a new one when the last is gone.</summary>
public class CreatureSpawner : MonoBehaviour
{
    public string m_creaturePrefab = "Greyling";
    public float m_respawnTimeMinuts = 0.1f;
    private ZNetView m_spawned;
    private float m_timer;

    private void Update()
    {
        if (m_spawned != null) return;
        m_timer += Time.deltaTime;
        if (m_timer < m_respawnTimeMinuts * 60f) return;
        m_timer = 0f;
        m_spawned = Spawn();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ZNetView Spawn()
    {
        GameObject creature = ZNetScene.instance != null ? ZNetScene.instance.Spawn(m_creaturePrefab, transform.position, transform.parent) : null;
        return creature != null ? creature.GetComponent<ZNetView>() : null;
    }
}

/// <summary>A nest that sends out creatures while the player is near and there are few about.</summary>
public class SpawnArea : MonoBehaviour
{
    public string m_prefabName = "Greyling";
    public float m_spawnIntervalSec = 6f;
    public int m_maxNear = 2;
    public float m_triggerDistance = 60f;
    private readonly List<GameObject> m_near = new List<GameObject>();
    private float m_timer;

    private void Update()
    {
        m_near.RemoveAll(g => g == null);
        Player player = Player.m_localPlayer;
        if (player == null || Vector3.Distance(player.transform.position, transform.position) > m_triggerDistance) return;
        m_timer += Time.deltaTime;
        if (m_timer < m_spawnIntervalSec || m_near.Count >= m_maxNear) return;
        m_timer = 0f;
        SpawnOne();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SpawnOne()
    {
        if (ZNetScene.instance == null) return false;
        GameObject creature = ZNetScene.instance.Spawn(m_prefabName, transform.position + new Vector3(2f, 0f, 2f), transform.parent);
        if (creature == null) return false;
        m_near.Add(creature);
        return true;
    }
}
