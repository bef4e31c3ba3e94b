// Stand-in for the game's saves: worlds (.fwl metadata and .db data) and characters (.fch) under the game's persistent data folder, with the save listing, its cache and deletion.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

public static class FileHelpers
{
    public enum FileSource
    {
        Auto,
        Local,
        Legacy,
        Cloud
    }

    /// <summary>This build keeps its saves on the local disk only.</summary>
    public static bool CloudStorageSupported => false;

    public static bool LocalStorageSupportedAndAllowed => true;

    /// <summary>Reads a save file as key=value lines.</summary>
    internal static Dictionary<string, string> ReadKeyValues(string path)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string line in File.ReadAllLines(path))
        {
            int eq = line.IndexOf('=');
            if (eq <= 0) continue;
            values[line.Substring(0, eq)] = line.Substring(eq + 1);
        }
        return values;
    }

    internal static void WriteKeyValues(string path, IEnumerable<KeyValuePair<string, string>> values)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        string temp = path + ".new";
        File.WriteAllLines(temp, values.Select(v => v.Key + "=" + v.Value));
        if (File.Exists(path)) File.Delete(path);
        File.Move(temp, path);
    }

    /// <summary>A hash that is the same in every run (the seed of a world comes from its seed name).</summary>
    internal static int StableHash(string text)
    {
        unchecked
        {
            int hash = 23;
            foreach (char c in text ?? "") hash = hash * 31 + c;
            return hash;
        }
    }
}

public enum SaveDataType
{
    World,
    Character
}

/// <summary>One save on disk: its main file and the files that belong with it.</summary>
public class SaveFile
{
    public FileHelpers.FileSource m_source = FileHelpers.FileSource.Local;
    public string PathPrimary;
    public readonly List<string> PathsAssociated = new List<string>();

    public IEnumerable<string> AllPaths
    {
        get
        {
            yield return PathPrimary;
            foreach (string path in PathsAssociated) yield return path;
        }
    }
}

/// <summary>A save with its automatic backups.</summary>
public class SaveWithBackups
{
    public string m_name;
    public SaveDataType m_type;
    public SaveFile PrimaryFile;
    public readonly List<SaveFile> BackupFiles = new List<SaveFile>();

    public IEnumerable<SaveFile> AllFiles
    {
        get
        {
            if (PrimaryFile != null) yield return PrimaryFile;
            foreach (SaveFile backup in BackupFiles) yield return backup;
        }
    }

    public bool IsDeleted => PrimaryFile == null || !File.Exists(PrimaryFile.PathPrimary);
}

public static class SaveSystem
{
    public const string WorldMetaExtension = ".fwl";
    public const string WorldDbExtension = ".db";
    public const string CharacterExtension = ".fch";
    private const string BackupMark = "_backup";

    private static readonly Dictionary<SaveDataType, List<SaveWithBackups>> s_cache = new Dictionary<SaveDataType, List<SaveWithBackups>>();
    private static List<World> s_worldList;
    private static int s_saveNumber;

    public static string GetWorldsSaveRootPath(FileHelpers.FileSource source)
    {
        return Path.Combine(Application.persistentDataPath, source == FileHelpers.FileSource.Legacy ? "worlds" : "worlds_local");
    }

    public static string GetCharacterFolderPath(FileHelpers.FileSource source)
    {
        return Path.Combine(Application.persistentDataPath, source == FileHelpers.FileSource.Legacy ? "characters" : "characters_local");
    }

    /// <summary>The number the next written save carries.</summary>
    public static void SetSaveNumber(int number)
    {
        s_saveNumber = number;
    }

    internal static int NextSaveNumber()
    {
        return s_saveNumber++;
    }

    public static void InvalidateCache(SaveDataType type)
    {
        s_cache.Remove(type);
        if (type == SaveDataType.World) s_worldList = null;
    }

    public static void InvalidateCache()
    {
        s_cache.Clear();
        s_worldList = null;
    }

    /// <summary>Forgets the listed worlds; with reload they are read again at once.</summary>
    public static void ClearWorldListCache(bool reload)
    {
        s_worldList = null;
        if (reload) GetWorldList();
    }

    public static List<World> GetWorldList()
    {
        if (s_worldList != null) return s_worldList;
        s_worldList = new List<World>();
        foreach (SaveWithBackups save in GetSavesByType(SaveDataType.World))
        {
            if (save.IsDeleted) continue;
            World world = World.LoadWorld(save);
            if (world != null) s_worldList.Add(world);
        }
        return s_worldList;
    }

    public static List<SaveWithBackups> GetSavesByType(SaveDataType type)
    {
        if (s_cache.TryGetValue(type, out List<SaveWithBackups> cached)) return cached;
        var saves = new Dictionary<string, SaveWithBackups>(StringComparer.OrdinalIgnoreCase);
        string root = type == SaveDataType.World
            ? GetWorldsSaveRootPath(FileHelpers.FileSource.Local)
            : GetCharacterFolderPath(FileHelpers.FileSource.Local);
        string extension = type == SaveDataType.World ? WorldMetaExtension : CharacterExtension;
        if (Directory.Exists(root))
        {
            foreach (string path in Directory.GetFiles(root, "*" + extension).OrderBy(p => p, StringComparer.Ordinal))
            {
                string stem = Path.GetFileNameWithoutExtension(path);
                int mark = stem.IndexOf(BackupMark, StringComparison.Ordinal);
                string name = mark >= 0 ? stem.Substring(0, mark) : stem;
                if (!saves.TryGetValue(name, out SaveWithBackups save))
                {
                    save = new SaveWithBackups { m_name = name, m_type = type };
                    saves.Add(name, save);
                }
                var file = new SaveFile { PathPrimary = path, m_source = FileHelpers.FileSource.Local };
                if (type == SaveDataType.World)
                {
                    string db = Path.ChangeExtension(path, WorldDbExtension);
                    if (File.Exists(db)) file.PathsAssociated.Add(db);
                }
                if (mark >= 0) save.BackupFiles.Add(file);
                else save.PrimaryFile = file;
            }
        }
        List<SaveWithBackups> list = saves.Values.Where(s => s.PrimaryFile != null).ToList();
        s_cache[type] = list;
        return list;
    }

    public static bool TryGetSaveByName(string name, SaveDataType type, out SaveWithBackups save)
    {
        save = GetSavesByType(type).FirstOrDefault(s => string.Equals(s.m_name, name, StringComparison.OrdinalIgnoreCase));
        return save != null;
    }

    /// <summary>Deletes every file of the save file; false when one of them stays.</summary>
    public static bool Delete(SaveFile file)
    {
        bool all = true;
        foreach (string path in file.AllPaths.ToList())
        {
            try
            {
                if (File.Exists(path)) File.Delete(path);
            }
            catch (Exception)
            {
                all = false;
            }
        }
        InvalidateCache();
        return all;
    }

    internal static void ResetStatics()
    {
        s_cache.Clear();
        s_worldList = null;
        s_saveNumber = 0;
    }
}

/// <summary>Per-world biome data the world generator keeps while a world is in use.</summary>
public static class AltBiomeWorldData
{
    private static readonly Dictionary<string, Heightmap.Biome[]> s_cache = new Dictionary<string, Heightmap.Biome[]>(StringComparer.Ordinal);

    internal static Heightmap.Biome[] Get(string worldName, Func<Heightmap.Biome[]> build)
    {
        string key = worldName ?? "";
        if (!s_cache.TryGetValue(key, out Heightmap.Biome[] cells))
        {
            cells = build();
            s_cache[key] = cells;
        }
        return cells;
    }

    public static void RemoveCache(string worldName)
    {
        s_cache.Remove(worldName ?? "");
    }

    internal static void ResetStatics()
    {
        s_cache.Clear();
    }
}

public class World
{
    public enum SaveDataError
    {
        None,
        BadVersion,
        LoadError,
        Corrupt,
        MissingDB = 5
    }

    public const int WorldVersion = 35;

    public string m_name = "";
    public string m_seedName = "";
    public int m_seed;
    public long m_uid;
    public int m_worldVersion = WorldVersion;
    public bool m_needsDB;
    public FileHelpers.FileSource m_fileSource = FileHelpers.FileSource.Local;
    public SaveDataError m_dataError = SaveDataError.None;
    public string m_fileName = "";
    public DateTime m_savedAt;

    public World()
    {
    }

    public World(string name, string seed)
    {
        m_name = name;
        m_fileName = name;
        m_seedName = seed;
        m_seed = FileHelpers.StableHash(seed);
        m_uid = ((long)FileHelpers.StableHash(name) << 32) ^ (uint)DateTime.UtcNow.Ticks;
    }

    public string MetaPath => Path.Combine(SaveSystem.GetWorldsSaveRootPath(m_fileSource), m_fileName + SaveSystem.WorldMetaExtension);
    public string DbPath => Path.Combine(SaveSystem.GetWorldsSaveRootPath(m_fileSource), m_fileName + SaveSystem.WorldDbExtension);

    /// <summary>Writes the world's metadata file.</summary>
    public bool SaveWorldFWLData(DateTime now)
    {
        m_savedAt = now;
        // Writes the metadata as plain key=value text lines in this stub, while the game writes
        // its .fwl files as a binary package, so the two formats cannot be read in place of each
        // other.
        FileHelpers.WriteKeyValues(MetaPath, new[]
        {
            new KeyValuePair<string, string>("version", m_worldVersion.ToString(CultureInfo.InvariantCulture)),
            new KeyValuePair<string, string>("name", m_name),
            new KeyValuePair<string, string>("seedName", m_seedName),
            new KeyValuePair<string, string>("seed", m_seed.ToString(CultureInfo.InvariantCulture)),
            new KeyValuePair<string, string>("uid", m_uid.ToString(CultureInfo.InvariantCulture)),
            new KeyValuePair<string, string>("needsDB", m_needsDB ? "1" : "0"),
            new KeyValuePair<string, string>("saveNumber", SaveSystem.NextSaveNumber().ToString(CultureInfo.InvariantCulture)),
            new KeyValuePair<string, string>("saved", now.ToString("o", CultureInfo.InvariantCulture))
        });
        return true;
    }

    /// <summary>Reads a world's metadata; a file that cannot be read gives a world with its error set.</summary>
    public static World LoadWorld(SaveWithBackups save)
    {
        if (save == null || save.PrimaryFile == null) return null;
        var world = new World
        {
            m_fileName = Path.GetFileNameWithoutExtension(save.PrimaryFile.PathPrimary),
            m_name = save.m_name,
            m_fileSource = save.PrimaryFile.m_source
        };
        try
        {
            Dictionary<string, string> values = FileHelpers.ReadKeyValues(save.PrimaryFile.PathPrimary);
            if (!values.TryGetValue("version", out string version) || !values.TryGetValue("seedName", out string seedName))
            {
                world.m_dataError = SaveDataError.Corrupt;
                return world;
            }
            world.m_worldVersion = int.Parse(version, CultureInfo.InvariantCulture);
            if (world.m_worldVersion > WorldVersion)
            {
                world.m_dataError = SaveDataError.BadVersion;
                return world;
            }
            world.m_name = values.TryGetValue("name", out string name) ? name : save.m_name;
            world.m_seedName = seedName;
            world.m_seed = values.TryGetValue("seed", out string seed) ? int.Parse(seed, CultureInfo.InvariantCulture) : FileHelpers.StableHash(seedName);
            world.m_uid = values.TryGetValue("uid", out string uid) ? long.Parse(uid, CultureInfo.InvariantCulture) : 0L;
            world.m_needsDB = values.TryGetValue("needsDB", out string needsDB) && needsDB == "1";
            if (world.m_needsDB && !File.Exists(world.DbPath)) world.m_dataError = SaveDataError.MissingDB;
        }
        catch (Exception)
        {
            world.m_dataError = SaveDataError.LoadError;
        }
        return world;
    }

    /// <summary>The world of that name, made and saved when it does not exist yet.</summary>
    public static World GetCreateWorld(string name, FileHelpers.FileSource source)
    {
        if (SaveSystem.TryGetSaveByName(name, SaveDataType.World, out SaveWithBackups save) && !save.IsDeleted)
        {
            World existing = LoadWorld(save);
            if (existing != null && existing.m_dataError == SaveDataError.None) return existing;
        }
        var world = new World(name, name + "Seed") { m_fileSource = source };
        world.SaveWorldFWLData(DateTime.Now);
        SaveSystem.InvalidateCache(SaveDataType.World);
        return world;
    }
}

public class PlayerProfile
{
    public string m_filename = "";
    public FileHelpers.FileSource m_fileSource = FileHelpers.FileSource.Local;
    public bool m_firstSpawn = true;
    private string m_playerName = "";
    private long m_playerID;
    private readonly Dictionary<long, Vector3> m_logoutPoints = new Dictionary<long, Vector3>();

    public PlayerProfile(string filename = null, FileHelpers.FileSource fileSource = FileHelpers.FileSource.Auto)
    {
        m_filename = filename ?? "";
        m_fileSource = fileSource == FileHelpers.FileSource.Auto ? FileHelpers.FileSource.Local : fileSource;
        m_playerID = FileHelpers.StableHash(m_filename);
    }

    public string FilePath => Path.Combine(SaveSystem.GetCharacterFolderPath(m_fileSource), m_filename + SaveSystem.CharacterExtension);

    public string GetName() => m_playerName;

    public void SetName(string name)
    {
        m_playerName = name ?? "";
    }

    public static bool HaveProfile(string name)
    {
        return SaveSystem.TryGetSaveByName(name, SaveDataType.Character, out SaveWithBackups save) && !save.IsDeleted;
    }

    public bool Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return false;
            Dictionary<string, string> values = FileHelpers.ReadKeyValues(FilePath);
            if (!values.TryGetValue("name", out string name)) return false;
            m_playerName = name;
            m_firstSpawn = values.TryGetValue("firstSpawn", out string first) && first == "1";
            m_logoutPoints.Clear();
            foreach (KeyValuePair<string, string> pair in values)
            {
                if (!pair.Key.StartsWith("logout.", StringComparison.Ordinal)) continue;
                long world = long.Parse(pair.Key.Substring(7), CultureInfo.InvariantCulture);
                string[] xyz = pair.Value.Split(',');
                m_logoutPoints[world] = new Vector3(
                    float.Parse(xyz[0], CultureInfo.InvariantCulture),
                    float.Parse(xyz[1], CultureInfo.InvariantCulture),
                    float.Parse(xyz[2], CultureInfo.InvariantCulture));
            }
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public bool Save()
    {
        var values = new List<KeyValuePair<string, string>>
        {
            new KeyValuePair<string, string>("name", m_playerName),
            new KeyValuePair<string, string>("firstSpawn", m_firstSpawn ? "1" : "0"),
            new KeyValuePair<string, string>("saveNumber", SaveSystem.NextSaveNumber().ToString(CultureInfo.InvariantCulture))
        };
        foreach (KeyValuePair<long, Vector3> point in m_logoutPoints)
        {
            values.Add(new KeyValuePair<string, string>("logout." + point.Key.ToString(CultureInfo.InvariantCulture),
                string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", point.Value.x, point.Value.y, point.Value.z)));
        }
        // The character is written as plain key=value text in this stub, while the game stores its
        // .fch profiles as binary package data.
        FileHelpers.WriteKeyValues(FilePath, values);
        SaveSystem.InvalidateCache(SaveDataType.Character);
        return true;
    }

    public void SetLogoutPoint(long worldUid, Vector3 point)
    {
        m_logoutPoints[worldUid] = point;
    }

    public bool TryGetLogoutPoint(long worldUid, out Vector3 point)
    {
        return m_logoutPoints.TryGetValue(worldUid, out point);
    }
}
