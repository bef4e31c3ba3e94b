/*
 * Creates, checks and removes a dedicated local benchmark world and throwaway character, and moves
 * from the main menu into a session on that world. The property getters run Probe, which caches
 * for two seconds whether the world and character exist and whether either clashes with a save of
 * the same name. TryPrepare must succeed before BeginSession has a world to start: it reuses or
 * replaces the world, writes whatever is missing, and resets the probe. Save files are written
 * inside Mounted, and Delete removes only files whose paths belong to the benchmark names.
 * CaptureMenuState and RestoreMenuState bracket a run.
 */
using System;
using System.Reflection;

namespace GraphicsOverdrive.Benchmark
{
    public static class BenchmarkWorld
    {
        /// <summary>
        /// WorldName and Seed together identify the benchmark world; a local world with this name
        /// whose seed is neither Seed nor in OldSeeds is reported as a conflict.
        /// </summary>
        public const string WorldName = "GO Benchmark";
        public const string Seed = "GOTour013";
        public const string CharacterName = "GO Benchmark";
        /// <summary>
        /// CharacterFile is the profile file name used for lookups, saves and deletion, while
        /// CharacterName is the in-game name that IsOurProfile checks.
        /// </summary>
        public const string CharacterFile = "go benchmark";

        // Seeds of benchmark worlds made by earlier builds. Such a world is
        // replaced by the current one. Append new seeds, never edit these.
        internal static string[] OldSeeds = { "GOBench12" };

        /// <summary>
        /// Results of the last Probe, cleared at the start of each refresh.
        /// </summary>
        private static bool s_worldExists;
        private static bool s_characterExists;
        /// <summary>
        /// Realtime seconds of the last probe; -100 makes the first getter read probe at once,
        /// since any current time minus -100 is at least 100.
        /// </summary>
        private static float s_probeAt = -100f;
        /// <summary>
        /// Empty means no conflict; otherwise it holds the message from LoadExistingWorld or
        /// CharacterIsOurs.
        /// </summary>
        private static string s_conflict = "";

        /// <summary>
        /// Each getter refreshes through Probe, so reading all three within two seconds does the
        /// disk work only once.
        /// </summary>
        public static bool WorldExists { get { Probe(); return s_worldExists; } }
        public static bool CharacterExists { get { Probe(); return s_characterExists; } }
        public static string Conflict { get { Probe(); return s_conflict; } }

        /// <summary>
        /// Makes the next getter read probe again; TryPrepare and Delete call it after changing the
        /// saves.
        /// </summary>
        public static void ForgetProbe()
        {
            s_probeAt = -100f;
        }

        private static void Probe()
        {
            float now = UnityEngine.Time.realtimeSinceStartup;
            // Returns cached values while the last probe is under two seconds old. Example: probed
            // at 10.0, a read at 11.5 is cached and a read at 12.0 probes again. The now >=
            // s_probeAt test makes a time earlier than the stored one probe anew.
            if (now - s_probeAt < 2f && now >= s_probeAt)
            {
                return;
            }

            s_probeAt = now;
            // Cleared before any work, so an exception below leaves the cache saying nothing was
            // found and no conflict, for two seconds.
            s_worldExists = false;
            s_characterExists = false;
            s_conflict = "";
            try
            {
                // ingame is true only when neither Game.instance nor ZNet.instance exists; the
                // deeper load checks below run only then.
                bool ingame = Game.instance == null && ZNet.instance == null;

                if (SaveSystem.TryGetSaveByName(WorldName, SaveDataType.World, out SaveWithBackups save)
                    && !save.IsDeleted)
                {
                    s_worldExists = true;
                    if (ingame)
                    {
                        // With replaceOld false, a local old-seed world is returned untouched, so
                        // probing never deletes files.
                        LoadExistingWorld(out string why, replaceOld: false);
                        if (why.Length > 0)
                        {
                            s_conflict = why;
                        }
                    }
                }

                if (PlayerProfile.HaveProfile(CharacterFile))
                {
                    s_characterExists = true;
                    // A world conflict takes precedence; the character is loaded and checked only
                    // when no message is set yet.
                    if (ingame && s_conflict.Length == 0 && !CharacterIsOurs(out string why) )
                    {
                        s_conflict = why;
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, so reading a property never throws.
                Plugin.LogWarning("[WorldBenchmark] Could not look for the benchmark world: " + e.Message);
            }
        }

        // ---- Storage helpers ----------------------------------------------
        // Where cloud storage is supported, the work runs while it is mounted
        // and it is unmounted straight after.

        private static T Mounted<T>(Func<T> work)
        {
            // Runs work and returns its value. When cloud storage is supported, FileHelpers.Mount
            // is found by reflection and called with the ReadWrite member of its first parameter's
            // enum type; a false result throws before work runs.
            bool mounted = false;
            if (FileHelpers.CloudStorageSupported)
            {
                MethodInfo mount = typeof(FileHelpers).GetMethod("Mount", BindingFlags.Public | BindingFlags.Static);
                object fileSource = Enum.Parse(mount.GetParameters()[0].ParameterType, "ReadWrite");
                mounted = (bool)mount.Invoke(null, new object[] { fileSource });
                if (!mounted)
                {
                    throw new InvalidOperationException("Failed to mount!");
                }
            }

            try
            {
                return work();
            }
            finally
            {
                // Runs even when work throws, but only after a successful mount; Unmount gets the
                // declared default value of its first parameter.
                if (mounted)
                {
                    MethodInfo unmount = typeof(FileHelpers).GetMethod("Unmount", BindingFlags.Public | BindingFlags.Static);
                    ParameterInfo p = unmount.GetParameters()[0];
                    unmount.Invoke(null, new object[] { Enum.ToObject(p.ParameterType, p.DefaultValue) });
                }
            }
        }

        /// <summary>
        /// True only for a profile named CharacterName whose source is local; a same-named cloud
        /// profile does not count.
        /// </summary>
        public static bool IsOurProfile(PlayerProfile profile)
        {
            return profile != null
                && profile.GetName() == CharacterName
                && profile.m_fileSource == FileHelpers.FileSource.Local;
        }

        /// <summary>
        /// Matches name and the current Seed, so a world with a seed from OldSeeds fails this test.
        /// </summary>
        public static bool IsOurWorld(World world)
        {
            return world != null
                && world.m_name == WorldName
                && world.m_seedName == Seed;
        }

        /// <summary>
        /// Returns true with world set, or false with a message for the user and world null. Order:
        /// local saves must be allowed, the probe is reset, an old-seed world is replaced, the
        /// character is vetted, then a missing world and a missing character are made.
        /// </summary>
        public static bool TryPrepare(out World world, out string error)
        {
            world = null;
            error = "";
            try
            {
                if (!FileHelpers.LocalStorageSupportedAndAllowed)
                {
                    error = "This system does not allow local saves, so the benchmark world cannot be made.";
                    return false;
                }
                ForgetProbe();

                // With replaceOld true, a local old-seed world is deleted and null comes back with
                // an empty error, which falls through to making a new world; null with a message
                // means damage or a foreign world and stops here.
                World existing = LoadExistingWorld(out error, replaceOld: true);
                if (existing == null && error.Length > 0)
                {
                    return false;
                }

                bool characterExists = PlayerProfile.HaveProfile(CharacterFile);
                // A character that fails to load or is not ours stops preparation before any file
                // is written.
                if (characterExists && !CharacterIsOurs(out error))
                {
                    return false;
                }

                if (existing == null)
                {
                    // A world without a database.
                    Mounted(delegate
                    {
                        World w = new World(WorldName, Seed);
                        w.m_fileSource = FileHelpers.FileSource.Local;
                        // With m_needsDB false, only the world's FWL metadata is saved here and no
                        // database file is written.
                        w.m_needsDB = false;

                        // Drops cached data kept under this world name so nothing from an earlier
                        // world of the same name is reused.
                        AltBiomeWorldData.RemoveCache(WorldName);

                        // The save number is set to 0 before the metadata is written with the
                        // current time.
                        SaveSystem.SetSaveNumber(0);
                        w.SaveWorldFWLData(DateTime.Now);
                        // The world save list is invalidated so the following LoadExistingWorld
                        // finds the new file.
                        SaveSystem.InvalidateCache(SaveDataType.World);
                        return true;
                    });

                    // Read back with replaceOld false; a null world with an empty error means the
                    // save was not found, which gets its own message below.
                    existing = LoadExistingWorld(out error);
                    if (existing == null)
                    {
                        if (error.Length == 0)
                        {
                            error = "The benchmark world was made but could not be read back.";
                        }
                        return false;
                    }
                    Plugin.LogInfo("[WorldBenchmark] Made the benchmark world \"" + WorldName + "\" with seed \"" + Seed + "\" (local save, it stays small: the run never saves it).");
                }

                world = existing;

                // A character is made only when none existed; on failure world is reset so a false
                // result never comes with a world.
                if (!characterExists && !CreateCharacter(out error))
                {
                    world = null;
                    return false;
                }

                // Reset again so the getters reflect the world and character just written.
                ForgetProbe();
                return true;
            }
            catch (Exception e)
            {
                // Any exception becomes a false result with a generic message; the full exception
                // goes to the log.
                Plugin.LogError("[WorldBenchmark] Preparing the benchmark world failed: " + e);
                world = null;
                error = "The benchmark world could not be prepared (see the log).";
                return false;
            }
        }

        /// <summary>
        /// Returns the usable benchmark world, or null. Null with an empty error: no save, or an
        /// old-seed world removed because replaceOld was true. Null with a message: damaged data,
        /// or a same-named world that is not local or has another seed.
        /// </summary>
        private static World LoadExistingWorld(out string error, bool replaceOld = false)
        {
            error = "";
            if (!SaveSystem.TryGetSaveByName(WorldName, SaveDataType.World, out SaveWithBackups save)
                || save.IsDeleted)
            {
                return null;
            }

            World world = World.LoadWorld(save);
            if (world == null || world.m_dataError != World.SaveDataError.None)
            {
                error = "The benchmark world is damaged. Use Delete benchmark world, then start again.";
                return null;
            }

            // Tested before the seed check below, so a local old-seed world is not reported as
            // foreign.
            if (world.m_fileSource == FileHelpers.FileSource.Local
                && Array.IndexOf(OldSeeds, world.m_seedName) >= 0)
            {
                if (!replaceOld)
                {
                    // Probe's path: the old world is returned as it stands, so it shows as
                    // existing without a conflict.
                    return world;
                }

                // Made by an earlier build: it is removed so the caller makes
                // the current one.
                int removed = 0;
                int kept = 0;
                // Only local files under the worlds root named for WorldName are removed; the
                // counts are used just for the log line.
                DeleteFiles(save, SaveSystem.GetWorldsSaveRootPath(FileHelpers.FileSource.Local),
                    WorldName, ref removed, ref kept);
                AltBiomeWorldData.RemoveCache(WorldName);
                SaveSystem.InvalidateCache(SaveDataType.World);
                // Both world caches are cleared so later lookups by name no longer see the removed
                // world.
                SaveSystem.ClearWorldListCache(false);
                Plugin.LogInfo("[WorldBenchmark] The benchmark world of an earlier build (seed \"" + world.m_seedName
                    + "\") was replaced by the current one (" + removed + " file(s) removed, "
                    + kept + " kept).");
                return null;
            }

            if (world.m_fileSource != FileHelpers.FileSource.Local
                || !string.Equals(world.m_seedName, Seed, StringComparison.Ordinal))
            {
                error = "A world called \"" + WorldName + "\" already exists and it is not the benchmark world. Rename or delete it first.";
                return null;
            }
            return world;
        }

        private static bool CharacterIsOurs(out string error)
        {
            error = "";
            // The profile is read from local storage under a mount; true only if it loads and
            // IsOurProfile accepts it.
            PlayerProfile probe = new PlayerProfile(CharacterFile, FileHelpers.FileSource.Local);
            bool loaded = Mounted(delegate { return probe.Load(); });
            if (loaded && IsOurProfile(probe))
            {
                return true;
            }

            error = "A character called \"" + CharacterName + "\" exists in a place or form the benchmark cannot use. Rename or delete it first.";
            return false;
        }

        // -------------------------------------------------------------------
        // The throwaway character, saved with first spawn off.
        // -------------------------------------------------------------------
        private static bool CreateCharacter(out string error)
        {
            error = "";
            // The delegate always returns true; success is judged afterwards by HaveProfile
            // instead.
            Mounted(delegate
            {
                PlayerProfile profile = new PlayerProfile(CharacterFile, FileHelpers.FileSource.Local);
                profile.SetName(CharacterName);
                profile.m_firstSpawn = false;
                profile.Save();
                // Invalidated so later character lookups see the new file.
                SaveSystem.InvalidateCache(SaveDataType.Character);
                return true;
            });

            if (!PlayerProfile.HaveProfile(CharacterFile))
            {
                error = "The benchmark character could not be saved.";
                return false;
            }
            Plugin.LogInfo("[WorldBenchmark] Made the throwaway character \"" + CharacterName + "\" (local save).");
            return true;
        }

        /// <summary>
        /// Returns a message for the user in every case and never throws. It refuses while the
        /// benchmark runs or while a game or network instance exists.
        /// </summary>
        public static string Delete()
        {
            try
            {
                if (WorldBenchmark.IsRunning)
                {
                    return "The world benchmark is running.";
                }
                if (Game.instance != null || ZNet.instance != null)
                {
                    return "Leave your world first, then delete it from the main menu.";
                }

                int removedFiles = 0;
                int keptFiles = 0;
                string worldsRoot = SaveSystem.GetWorldsSaveRootPath(FileHelpers.FileSource.Local);
                string charactersRoot = SaveSystem.GetCharacterFolderPath(FileHelpers.FileSource.Local);

                if (SaveSystem.TryGetSaveByName(WorldName, SaveDataType.World, out SaveWithBackups save)
                    && !save.IsDeleted)
                {
                    // Never take a world that somebody else made under the same
                    // name.
                    World world = World.LoadWorld(save);
                    // A world that fails to load or reports a data error passes this check and is
                    // deleted; only a readable world with another seed is left.
                    if (world != null && world.m_dataError == World.SaveDataError.None
                        && !string.Equals(world.m_seedName, Seed, StringComparison.Ordinal))
                    {
                        return "The world called \"" + WorldName + "\" is not the benchmark world, so it was left alone.";
                    }

                    DeleteFiles(save, worldsRoot, WorldName, ref removedFiles, ref keptFiles);
                    AltBiomeWorldData.RemoveCache(WorldName);
                }

                // The character is looked up through the save list by its file name, separately
                // from the world.
                if (SaveSystem.TryGetSaveByName(CharacterFile, SaveDataType.Character, out SaveWithBackups characterSave)
                    && !characterSave.IsDeleted)
                {
                    PlayerProfile probe = new PlayerProfile(CharacterFile, FileHelpers.FileSource.Local);
                    // Only a character that loads and is not ours stops this step; the world may
                    // already be gone by then, which is why there are two messages.
                    if (Mounted(delegate { return probe.Load(); }) && !IsOurProfile(probe))
                    {
                        return removedFiles > 0
                            ? "The benchmark world was deleted. A character called \"" + CharacterName + "\" is not the benchmark character, so it was left alone."
                            : "The character called \"" + CharacterName + "\" is not the benchmark character, so it was left alone.";
                    }
                    DeleteFiles(characterSave, charactersRoot, CharacterFile, ref removedFiles, ref keptFiles);
                }

                // Caches are cleared and the probe reset so menus and getters stop showing the
                // removed saves.
                SaveSystem.InvalidateCache(SaveDataType.World);
                SaveSystem.InvalidateCache(SaveDataType.Character);
                SaveSystem.ClearWorldListCache(false);
                ForgetProbe();

                // keptFiles counts groups that were not owned or that SaveSystem.Delete did not
                // remove.
                if (keptFiles > 0)
                {
                    return "Deleted " + removedFiles + " file group(s); " + keptFiles + " could not be deleted.";
                }
                return removedFiles > 0 ? "The benchmark world and its character were deleted." : "There was no benchmark world to delete.";
            }
            catch (Exception e)
            {
                Plugin.LogError("[WorldBenchmark] Deleting the benchmark world failed: " + e);
                return "The benchmark world could not be deleted (see the log).";
            }
        }

        // Deletes every local file of the save whose paths all belong to the
        // name under root; anything else is counted as kept.
        private static void DeleteFiles(SaveWithBackups save, string root, string name, ref int removed, ref int kept)
        {
            foreach (SaveFile file in save.AllFiles)
            {
                // A group is owned only if it is local and every one of its paths passes OwnsPath;
                // one outside path keeps the whole group.
                bool owned = file.m_source == FileHelpers.FileSource.Local;
                foreach (string path in file.AllPaths)
                {
                    owned &= OwnsPath(path, root, name);
                }
                if (!owned)
                {
                    kept++;
                    continue;
                }
                // A group counts as removed only when SaveSystem.Delete reports success.
                if (SaveSystem.Delete(file))
                {
                    removed++;
                }
                else
                {
                    kept++;
                }
            }
        }

        /// <summary>
        /// True when path lies under root inside an entry named for name; null or empty input gives
        /// false.
        /// </summary>
        public static bool OwnsPath(string path, string root, string name)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(root))
            {
                return false;
            }
            string full = System.IO.Path.GetFullPath(path);
            // Both paths are made absolute and trailing slashes are trimmed before one separator
            // is added, so a root given with or without a trailing slash matches alike.
            string rootFull = System.IO.Path.GetFullPath(root).TrimEnd('/', '\\');
            string prefix = rootFull + System.IO.Path.DirectorySeparatorChar;
            if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Only the first segment after root is judged, ignoring case. Example with name GO
            // Benchmark: child "GO Benchmark.fwl" passes the "name." test, "GO
            // Benchmark_backup1.fwl" passes the "_backup" test, and "GO Benchmark2.db" fails.
            string rest = full.Substring(prefix.Length);
            int end = rest.IndexOfAny(new[] { '/', '\\' });
            string child = end < 0 ? rest : rest.Substring(0, end);
            return child.Equals(name, StringComparison.OrdinalIgnoreCase)
                || child.StartsWith(name + ".", StringComparison.OrdinalIgnoreCase)
                || child.StartsWith(name + "_backup", StringComparison.OrdinalIgnoreCase);
        }

        // -------------------------------------------------------------------
        // Taking the benchmark character over and coming back: the game's
        // active profile and the "profile", "world" and "crossplay" keys are
        // captured before the run and given back afterwards.
        // -------------------------------------------------------------------
        public sealed class MenuState
        {
            public string GameProfile;              // Game.m_profileFilename
            public FileHelpers.FileSource GameSource; // Game.m_profileFileSource
            /// <summary>
            /// Each Had flag records whether the key existed, so restoring can delete a key that
            /// was absent instead of writing a default.
            /// </summary>
            public bool HadProfileKey;
            public string ProfileKey = "";
            public bool HadWorldKey;
            public string WorldKey = "";
            public bool HadCrossplayKey;
            /// <summary>
            /// Read with default 1 when the key is absent, so it matters only when HadCrossplayKey
            /// is true.
            /// </summary>
            public int CrossplayKey;
        }

        /// <summary>
        /// Should run before BeginSession, which replaces the game's active profile.
        /// </summary>
        public static MenuState CaptureMenuState()
        {
            return new MenuState
            {
                GameProfile = Game.m_profileFilename,
                GameSource = Game.m_profileFileSource,
                HadProfileKey = PlatformPrefs.HasKey("profile"),
                ProfileKey = PlatformPrefs.GetString("profile", ""),
                HadWorldKey = PlatformPrefs.HasKey("world"),
                WorldKey = PlatformPrefs.GetString("world", ""),
                HadCrossplayKey = PlatformPrefs.HasKey("crossplay"),
                CrossplayKey = PlatformPrefs.GetInt("crossplay", 1),
            };
        }

        /// <summary>
        /// Returns false for a null state; otherwise true when any preference key was written or
        /// deleted. The game profile is always set back and is not counted as a change.
        /// </summary>
        public static bool RestoreMenuState(MenuState state)
        {
            if (state == null)
            {
                return false;
            }
            bool changed = false;

            Game.SetProfile(state.GameProfile, state.GameSource);

            changed |= RestoreString("profile", state.HadProfileKey, state.ProfileKey);
            changed |= RestoreString("world", state.HadWorldKey, state.WorldKey);

            // Crossplay must come back the way this machine had it, including
            // the case where the key is ABSENT.
            bool haveCrossplay = PlatformPrefs.HasKey("crossplay");
            // Acts when presence or value differs. Example: the key was absent before but is now
            // 0, so it is deleted and changed becomes true.
            if (haveCrossplay != state.HadCrossplayKey
                || (haveCrossplay && PlatformPrefs.GetInt("crossplay", 1) != state.CrossplayKey))
            {
                if (state.HadCrossplayKey)
                {
                    PlatformPrefs.SetInt("crossplay", state.CrossplayKey);
                }
                else
                {
                    PlatformPrefs.DeleteKey("crossplay");
                }
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Leaves the key alone and returns false when its presence and value already match;
        /// otherwise writes the captured value, or deletes the key if it was absent, and returns
        /// true.
        /// </summary>
        private static bool RestoreString(string key, bool had, string value)
        {
            bool has = PlatformPrefs.HasKey(key);
            if (has == had && (!has || PlatformPrefs.GetString(key, "") == value))
            {
                return false;
            }
            if (had)
            {
                PlatformPrefs.SetString(key, value);
            }
            else
            {
                PlatformPrefs.DeleteKey(key);
            }
            return true;
        }

        // Starts the benchmark world from the main menu as an unlisted local
        // server with the benchmark character.
        public static void BeginSession(World world)
        {
            // Throws before changing any state if the main menu is gone.
            FejdStartup menu = FejdStartup.instance;
            if (menu == null)
            {
                throw new InvalidOperationException("The main menu is not showing.");
            }

            // The benchmark character becomes the active profile, replacing the player's own until
            // RestoreMenuState.
            Game.SetProfile(CharacterFile, FileHelpers.FileSource.Local);
            Game.m_serverOptionsSummary = "";

            // The online backend is fixed to Steamworks for this session.
            ZNet.m_onlineBackend = OnlineBackendType.Steamworks;

            if (ZSteamMatchmaking.instance != null)
            {
                // Any current server listing is stopped before the new server is set up.
                ZSteamMatchmaking.instance.StopServerListing();
            }

            menu.m_startingWorld = true;

            // The prepared world object is passed along with its name.
            ZNet.SetServer(true, false, false, world.m_name, "", world);
            ZNet.ResetServerHost();

            // The scene change comes last, after the start flag and server state are set.
            menu.TransitionToMainScene();
        }
    }
}
