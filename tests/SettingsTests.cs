/*
 * Checks the settings file across starts: the first write, the ledger of shipped defaults,
 * migration of an older file with its backup, the update notice with Undo and OK, presets,
 * display-linked presets and exclusive control. Most tests seed the cfg, run one or more whole
 * GameRun.Play sessions on the same folder, and then read the cfg, the ledger, update-state.json,
 * the backup files and the log. Later sessions see what earlier ones wrote, so a test's steps
 * depend on their order. Screen dumps holding several screens are split on "| Window" so each
 * screen can be checked on its own.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace GraphicsOverdrive.Tests
{
    /// <summary>The settings file, its migration on update, the update notice, presets and exclusive control.</summary>
    public class SettingsTests
    {
        /// <summary>
        /// The ledger of defaults this build shipped; migration compares the cfg against it to tell
        /// untouched dials from changed ones.
        /// </summary>
        private const string Ledger = "BepInEx/config/GraphicsOverdrive/shipped-defaults.cfg";
        /// <summary>
        /// Holds the last version run and whether the update notice was answered.
        /// </summary>
        private const string State = "BepInEx/config/GraphicsOverdrive/update-state.json";
        private const string Folder = "BepInEx/config/GraphicsOverdrive";

        // A short settings file from 1.1.4: a removed setting, a removed test switch, and one dial still at
        // the default 1.1.4 shipped (TexturePackFit was Auto until 1.1.4, Max1024 since 1.2.0).
        private const string OldCfg =
            "## Settings file was created by plugin GraphicsOverdrive v1.1.4\n" +
            "## Plugin GUID: com.weldevex.graphicsoverdrive\n\n" +
            "[0 - Master]\n\n# Setting type: Boolean\n# Default value: true\nMasterEnable = true\n\n" +
            "[6 - Resolution & AA]\n\n# Setting type: TexturePackFitChoice\n# Default value: Auto\nTexturePackFit = Auto\n\n" +
            "[8 - Water, Terrain & Atmosphere]\n\n# Setting type: Single\n# Default value: 1\nTerrainDisplacementScale = 1.4\n\n" +
            "[Native]\n\n# Setting type: Boolean\n# Default value: false\nFrameGenUprightInputs = true\n";

        /// <summary>
        /// Same lookup as in the overlay tests: the first "key = value" line wins, and null means
        /// the key is absent.
        /// </summary>
        private static string Value(string cfg, string key)
        {
            Match m = Regex.Match(cfg, "^" + Regex.Escape(key) + " = (.*)$", RegexOptions.Multiline);
            return m.Success ? m.Groups[1].Value.Trim() : null;
        }

        /// <summary>
        /// Lists section headers (kept in brackets) and key names in file order; duplicate key
        /// names across sections are kept, so counts can be compared.
        /// </summary>
        private static string[] Keys(string cfg) =>
            Regex.Matches(cfg, @"^\[(.+)\]$|^(\w+) = ", RegexOptions.Multiline)
                .Select(m => m.Groups[1].Success ? "[" + m.Groups[1].Value + "]" : m.Groups[2].Value).ToArray();

        /// <summary>
        /// Only names starting with the plug-in's GUID count, so other .cfg files in the folder are
        /// ignored; the names are returned sorted.
        /// </summary>
        private static string[] Backups(GameFolder game) =>
            Directory.GetFiles(game.File(Folder), "com.weldevex.graphicsoverdrive.*.cfg").Select(Path.GetFileName).OrderBy(n => n).ToArray();

        private static GameFolder OldGame()
        {
            // The caller disposes the folder it gets back.
            var game = new GameFolder();
            game.Write(GameRun.Cfg, OldCfg);
            return game;
        }

        [Fact]
        public void FirstStartWritesTheCfgAndTheShippedDefaultsLedger()
        {
            using var game = new GameFolder();
            // A full session: two frames to start, F11, one frame, a screen, then quit so the
            // files are written.
            string screen = GameRun.Play(game, "frames 2", "key F11", "frames 1", "screen", "quit");
            string cfg = game.Read(GameRun.Cfg);
            string ledger = game.Read(Ledger);
            // The plug-in started as the chainloader starts it: its file, its patches and its overlay.
            Assert.StartsWith("## Settings file was created by plugin GraphicsOverdrive v1.2.3", cfg);
            // Sections from several parts of the plug-in are all present in the one file.
            foreach (string section in new[] { "[0 - Master]", "[1 - Performance HUD]", "[Display]", "[Native]", "[Native Ray Tracing]" })
                Assert.Contains(section, cfg);
            Assert.Contains("Harmony patches applied", GameRun.Log(game));
            Assert.Contains("GRAPHICS OVERDRIVE", screen);
            Assert.StartsWith("## Settings file was created by plugin GraphicsOverdrive v1.2.3", ledger);
            // The ledger holds every section and key the file holds, with this build's defaults.
            string[] cfgKeys = Keys(cfg);
            // Guards against a near-empty file, in which the comparison below would prove little.
            Assert.True(cfgKeys.Length > 100);
            // Ordinal sorting compares the two key lists as multisets, independent of order and
            // culture.
            Assert.Equal(cfgKeys.OrderBy(k => k, StringComparer.Ordinal), Keys(ledger).OrderBy(k => k, StringComparer.Ordinal));
            // The ledger records this build's default Max1024, not a value from an earlier
            // version.
            Assert.Equal("Max1024", Value(ledger, "TexturePackFit"));
            Assert.Contains("\"Version\": \"1.2.3\"", game.Read(State));
            // A fresh install has nothing to back up and nothing to report.
            Assert.Empty(Backups(game));
            Assert.DoesNotContain("[Update]", GameRun.Log(game));
        }

        [Fact]
        public void OlderFileIsBackedUpMigratedAndUndoPutsTheBackupBack()
        {
            using var game = OldGame();
            string screen = GameRun.Play(game, "frames 3", "key F11", "frames 1", "screen", "click Undo", "frames 1", "screen", "quit");
            string log = GameRun.Log(game);
            // Exactly one backup was taken for the migration.
            string backup = Assert.Single(Backups(game));
            // The name is GUID.version-8 digits-6 digits.cfg, and the version is the old file's
            // 1.1.4.
            Assert.Matches(@"^com\.weldevex\.graphicsoverdrive\.1\.1\.4-\d{8}-\d{6}\.cfg$", backup);
            // The backup is the old file exactly as it was, byte for byte.
            Assert.Equal(OldCfg, game.Read(Folder + "/" + backup));
            Assert.Contains("[Update] The settings file was backed up to BepInEx/config/GraphicsOverdrive/" + backup, log);
            Assert.Contains("[Update] Removed the unused setting [8 - Water, Terrain & Atmosphere] TerrainDisplacementScale (it was removed in 1.1.1).", log);
            Assert.Contains("[Update] Removed the unused setting [Native] FrameGenUprightInputs (the test switch was removed in 1.2.0).", log);
            Assert.Contains("[Update] [6 - Resolution & AA] TexturePackFit = Auto was the default; it is Max1024 now (default changed in 1.2.0).", log);

            // Each screen dump holds one overlay window, so the dump of two screens splits into
            // two passes.
            string[] passes = screen.Split("| Window", StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(2, passes.Length);
            Assert.Contains("Updated to 1.2.3:", passes[0]);
            Assert.Contains("TexturePackFit: Auto → Max1024 (default changed in 1.2.0)", passes[0]);
            Assert.Contains("Button \"Undo\"", passes[0]);
            Assert.Contains("Button \"OK\"", passes[0]);
            // Undo: the file is the backup again (the dropped keys and the old default back), the notice is gone.
            Assert.DoesNotContain("Updated to 1.2.3:", passes[1]);
            Assert.Contains("[Update] Undo: the settings file was put back from " + backup + ".", log);
            string cfg = game.Read(GameRun.Cfg);
            // Undo restored both the old default value and a dropped key from the backup.
            Assert.Equal("Auto", Value(cfg, "TexturePackFit"));
            Assert.Equal("1.4", Value(cfg, "TerrainDisplacementScale"));
            // Undo also counts as an answer, so the notice will not come back.
            Assert.Contains("\"NoticeDismissed\": true", game.Read(State));
        }

        [Fact]
        public void OkKeepsTheMigrationAndTheNextStartNeitherMigratesNorShowsTheNotice()
        {
            using var game = OldGame();
            // OK answers the notice; the screen after it no longer shows it.
            string first = GameRun.Play(game, "frames 3", "key F11", "frames 1", "click OK", "frames 1", "screen", "quit");
            Assert.DoesNotContain("Updated to 1.2.3:", first);
            string cfg = game.Read(GameRun.Cfg);
            // The file is rewritten with this version's header, so the next start treats it as
            // current.
            Assert.StartsWith("## Settings file was created by plugin GraphicsOverdrive v1.2.3", cfg);
            Assert.Equal("Max1024", Value(cfg, "TexturePackFit"));
            Assert.Null(Value(cfg, "TerrainDisplacementScale"));
            Assert.Null(Value(cfg, "FrameGenUprightInputs"));
            // The ledger forgets the dropped keys.
            Assert.Null(Value(game.Read(Ledger), "TerrainDisplacementScale"));
            Assert.Contains("\"NoticeDismissed\": true", game.Read(State));

            // Second session on the same folder: no migration, no notice, and no new backup.
            string again = GameRun.Play(game, "frames 3", "key F11", "frames 1", "screen", "quit");
            Assert.Contains("GRAPHICS OVERDRIVE", again);
            Assert.DoesNotContain("Updated to 1.2.3:", again);
            Assert.Single(Backups(game));
            Assert.Equal("Max1024", Value(game.Read(GameRun.Cfg), "TexturePackFit"));
        }

        [Fact]
        public void UndoWithoutTheBackupPutsEachListedOldValueBack()
        {
            using var game = OldGame();
            // First session: migrate and quit without answering the notice.
            GameRun.Play(game, "frames 2", "quit");
            Assert.Equal("Max1024", Value(game.Read(GameRun.Cfg), "TexturePackFit"));
            // With the backup gone, Undo can only use the old values listed in the notice.
            File.Delete(game.File(Folder + "/" + Assert.Single(Backups(game))));

            string screen = GameRun.Play(game, "frames 2", "key F11", "frames 1", "click Undo", "frames 1", "screen", "quit");
            Assert.DoesNotContain("Updated to 1.2.3:", screen);
            // Two values come back: TexturePackFit and BackgroundLoadingPriority, the latter not
            // present in the old file.
            Assert.Contains("[Update] Undo: 2 setting(s) put back to their old values.", GameRun.Log(game));
            string cfg = game.Read(GameRun.Cfg);
            Assert.Equal("Auto", Value(cfg, "TexturePackFit"));
            Assert.Equal("Default", Value(cfg, "BackgroundLoadingPriority"));
            // The dropped keys stay dropped: only the listed values come back.
            Assert.Null(Value(cfg, "TerrainDisplacementScale"));
        }

        [Fact]
        public void UnansweredNoticeStaysAcrossStartsAndAChangedValueIsKept()
        {
            using var game = new GameFolder();
            // The player set TexturePackFit away from the old default: the update keeps it.
            game.Write(GameRun.Cfg, OldCfg.Replace("TexturePackFit = Auto", "TexturePackFit = Max2048"));
            GameRun.Play(game, "frames 2", "quit");
            Assert.Equal("Max2048", Value(game.Read(GameRun.Cfg), "TexturePackFit"));
            // No line about TexturePackFit is logged at all.
            Assert.DoesNotContain("] TexturePackFit = ", GameRun.Log(game));
            Assert.Single(Backups(game));

            // Not answered: the notice (here from the preset merge) is still there on the next start, with no new backup.
            string again = GameRun.Play(game, "frames 2", "key F11", "frames 1", "screen", "quit");
            // The notice still shows on the second start, though without a TexturePackFit change.
            Assert.Contains("Updated to 1.2.3:", again);
            Assert.DoesNotContain("TexturePackFit:", again);
            Assert.Single(Backups(game));
        }

        [Fact]
        public void FollowUpdatedDefaultsOffHoldsTheOldDefaultBack()
        {
            using var game = new GameFolder();
            // Inserts the switch into the Master section of the old file.
            game.Write(GameRun.Cfg, OldCfg.Replace("MasterEnable = true", "MasterEnable = true\nFollowUpdatedDefaults = false"));
            string screen = GameRun.Play(game, "frames 2", "key F11", "frames 1", "screen", "quit");
            string log = GameRun.Log(game);
            Assert.Contains("[Update] [6 - Resolution & AA] TexturePackFit = Auto was the default and the default is Max1024 now: kept because [0 - Master] FollowUpdatedDefaults = false.", log);
            // The cfg keeps Auto, and the log names the switch that held it back.
            Assert.Equal("Auto", Value(game.Read(GameRun.Cfg), "TexturePackFit"));
            // The ledger keeps the old default, so turning following on later still finds the dial untouched.
            Assert.Equal("Auto", Value(game.Read(Ledger), "TexturePackFit"));
            // No notice shows for the held-back change.
            Assert.DoesNotContain("Updated to 1.2.3:", screen);
            // The removed keys still go.
            Assert.Contains("Removed the unused setting [8 - Water, Terrain & Atmosphere] TerrainDisplacementScale", log);
        }

        [Fact]
        public void NewerFileIsNotMigrated()
        {
            using var game = new GameFolder();
            // Only the header's version changes; the content is the same old file.
            game.Write(GameRun.Cfg, OldCfg.Replace("v1.1.4", "v9.0.0"));
            GameRun.Play(game, "frames 2", "quit");
            string log = GameRun.Log(game);
            Assert.Contains("[Update] The settings were written by version 9.0.0, newer than this one (1.2.3): nothing is migrated.", log);
            Assert.DoesNotContain("Removed the unused setting", log);
            string cfg = game.Read(GameRun.Cfg);
            // Removed keys and old defaults both stay when the file is newer than the plug-in.
            Assert.Equal("1.4", Value(cfg, "TerrainDisplacementScale"));
            Assert.Equal("Auto", Value(cfg, "TexturePackFit"));
            // Any backup taken this start carries the file's version in its name.
            Assert.StartsWith("com.weldevex.graphicsoverdrive.9.0.0-", Assert.Single(Backups(game)));
        }

        [Fact]
        public void OnlyTheNewestFiveBackupsAreKept()
        {
            using var game = OldGame();
            // Six older backups, 1.0.1 to 1.0.6, are seeded before the start.
            for (int i = 1; i <= 6; i++)
            {
                string name = Folder + "/com.weldevex.graphicsoverdrive.1.0." + i + "-20200101-00000" + i + ".cfg";
                game.Write(name, "old " + i);
                // Ascending write times make 1.0.1 the oldest and 1.0.6 the newest.
                File.SetLastWriteTimeUtc(game.File(name), new DateTime(2020, 1, i, 0, 0, 0, DateTimeKind.Utc));
            }
            // A file that does not match the backup pattern, which the pruning must leave alone.
            game.Write(Folder + "/notes.cfg", "mine");
            GameRun.Play(game, "frames 2", "quit");
            string[] kept = Backups(game);
            // Six seeded plus the new 1.1.4 backup make seven; the two oldest are deleted to leave
            // five.
            Assert.Equal(5, kept.Length);
            Assert.Contains(kept, n => n.StartsWith("com.weldevex.graphicsoverdrive.1.1.4-"));
            Assert.DoesNotContain("com.weldevex.graphicsoverdrive.1.0.1-20200101-000001.cfg", kept);
            Assert.DoesNotContain("com.weldevex.graphicsoverdrive.1.0.2-20200101-000002.cfg", kept);
            // The unrelated file survives the pruning.
            Assert.True(File.Exists(game.File(Folder + "/notes.cfg")));
        }

        [Fact]
        public void OverlayPresetsBuiltInCustomSaveLoadDeleteAndRefusals()
        {
            using var game = new GameFolder();
            // Seven "screen" steps: Ultra, then Custom, Balanced, mine loaded, the High refusal,
            // the refusals after the blank name, and after the delete.
            string screen = GameRun.Play(game, "frames 3", "key F11", "frames 1", "click Expert", "click Overdrive Ultra", "frames 1", "screen",
                // A dial moved by hand: the preset is Custom.
                "click SSR & AO", "click Enable Screen Space Reflections", "click Presets", "frames 1", "screen",
                "type mine", "click Save Preset", "frames 1",
                "click Balanced Fidelity", "frames 1", "screen",
                "click 📁 mine", "frames 1", "screen",
                // Built-in names and blank names are refused.
                "type High", "click Save Preset", "frames 1", "screen",
                "type custom", "click Save Preset", "frames 1",
                "type ", "click Save Preset", "frames 1", "screen",
                "type spare", "click Save Preset", "frames 1",
                "click ✕", "frames 1", "screen", "quit");
            // Each screen holds one window, so the seven screens split into seven passes.
            string[] passes = screen.Split("| Window", StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(7, passes.Length);
            Assert.Contains("Active Profile: ultra ", passes[0]);
            // Applying a preset also links it to the current 1920x1080 display.
            Assert.Contains("Linked per display: 1920x1080 → ultra", passes[0]);
            // Toggling SSR by hand turned the profile into Custom, and the display link follows.
            Assert.Contains("Active Profile: Custom ", passes[1]);
            Assert.Contains("Linked per display: 1920x1080 → Custom", passes[1]);
            Assert.Contains("Active Profile: balanced ", passes[2]);
            // The saved preset appears as a folder-icon button.
            Assert.Contains("Button \"📁 mine\"", passes[2]);
            Assert.Contains("Active Profile: mine ", passes[3]);
            Assert.Contains("Loaded preset 'mine'.", passes[3]);
            // The refused save leaves the active profile as mine.
            Assert.Contains("Could not save 'High' (built-in name", passes[4]);
            Assert.Contains("Active Profile: mine ", passes[4]);
            // A blank name saves nothing: the last message stays.
            Assert.Contains("Could not save 'custom' (built-in name", passes[5]);
            // Deleting clears mine's button from the list.
            Assert.Contains("Deleted preset 'mine'.", passes[6]);
            Assert.DoesNotContain("📁 mine", passes[6]);

            string log = GameRun.Log(game);
            // The refusal is also logged, with the rejected name.
            Assert.Contains("[GraphicPresets] 'High' is a built-in preset name and cannot be used for a saved preset.", log);
            string presets = game.File(Folder + "/Presets");
            // Only spare remains on disk: mine was deleted and the refused names wrote no file.
            Assert.Equal(new[] { "spare.json" }, Directory.GetFiles(presets).Select(Path.GetFileName).ToArray());
            // 'spare' was saved after loading 'mine' over Balanced: it holds mine's values (Ultra's shadows, SSR off).
            string spare = File.ReadAllText(Path.Combine(presets, "spare.json"));
            // 480 is Ultra's shadow distance, carried over through mine.
            Assert.Matches("\"ShadowDistance\": ?480", spare);
            Assert.Matches("\"EnableScreenSpaceReflections\": ?false", spare);
            Assert.Matches("\"Version\": ?\"1.2.3\"", spare);
            string cfg = game.Read(GameRun.Cfg);
            // Saving spare also made it the current preset.
            Assert.Equal("spare", Value(cfg, "CurrentPreset"));
            Assert.Equal("480", Value(cfg, "ShadowDistance"));
        }

        [Fact]
        public void ASavedPresetLoadedFromTheOverlayIsTheOneAppliedAtTheNextStart()
        {
            using var game = new GameFolder();
            // Ultra, with shadows typed to 275, is saved as "Night Run"; Balanced is applied, and
            // then the saved preset is loaded again.
            GameRun.Play(game, "frames 3", "key F11", "frames 1", "click Expert", "click Overdrive Ultra", "click Shadows", "type 275",
                "click Presets", "type Night Run", "click Save Preset", "click Balanced Fidelity", "frames 1", "click 📁 Night Run", "frames 1", "quit");
            // Loading the saved preset links it to the current display in the map.
            Assert.Equal("1920x1080:Night Run", Value(game.Read(GameRun.Cfg), "ResolutionPresetsMap"));
            // A second start applies the linked preset at start-up.
            GameRun.Play(game, "frames 5", "quit");
            Assert.Contains("Auto-applying last preset 'Night Run'...", GameRun.Log(game));
            string cfg = game.Read(GameRun.Cfg);
            Assert.Equal("Night Run", Value(cfg, "CurrentPreset"));
            // The typed 275 comes back with the preset.
            Assert.Equal("275", Value(cfg, "ShadowDistance"));
        }

        [Fact]
        public void BuiltInPresetFromTheBasicPageWritesItsValues()
        {
            using var game = new GameFolder();
            // High is picked on the Basic page, the page F11 opens on a fresh folder.
            string screen = GameRun.Play(game, "frames 3", "key F11", "frames 1", "click High", "frames 1", "screen", "quit");
            Assert.Contains("320m shadows", screen);
            string cfg = game.Read(GameRun.Cfg);
            Assert.Equal("high", Value(cfg, "CurrentPreset"));
            Assert.Equal("320", Value(cfg, "ShadowDistance"));
            // Picking from the Basic page also links the preset to the current display.
            Assert.Equal("1920x1080:high", Value(cfg, "ResolutionPresetsMap"));
        }

        [Fact]
        public void ResolutionChangeSwitchesToTheLinkedPresetOnceItHolds()
        {
            using var game = new GameFolder();
            // A minimal cfg: vanilla is current, and 1280x720 is linked to ultra.
            game.Write(GameRun.Cfg, "[0 - Master]\nCurrentPreset = vanilla\nResolutionPresetsMap = 1280x720:ultra\n");
            string screen = GameRun.Play(game, "frames 3", "key F11", "frames 1",
                "click 1280x720", "click Apply", "frames 2", "click Keep", "frames 20", "screen", "frames 45", "screen", "quit");
            string[] passes = screen.Split("| Window", StringSplitOptions.RemoveEmptyEntries);
            // At 20 frames the new size shows but the ultra shadows do not yet.
            Assert.Contains("Now: 1280 x 720", passes[0]);
            Assert.DoesNotContain("480m shadows", passes[0]);
            // After 65 frames the linked preset has been applied.
            Assert.Contains("480m shadows", passes[1]);
            Assert.Contains("[GraphicPresets] Display resolution changed to 1280x720: switching to its linked profile 'ultra'.", GameRun.Log(game));
            string cfg = game.Read(GameRun.Cfg);
            Assert.Equal("ultra", Value(cfg, "CurrentPreset"));
            Assert.Equal("480", Value(cfg, "ShadowDistance"));
            // The switch follows the map and does not write it.
            Assert.Equal("1280x720:ultra", Value(cfg, "ResolutionPresetsMap"));
        }

        [Fact]
        public void StartupTakesThePresetLinkedToTheCurrentResolution()
        {
            using var game = new GameFolder();
            // The map links 1920x1080 to high, which overrides the saved CurrentPreset of
            // balanced.
            game.Write(GameRun.Cfg, "[0 - Master]\nCurrentPreset = balanced\nResolutionPresetsMap = 1920x1080:high;1280x720:ultra\n");
            GameRun.Play(game, "frames 2", "quit");
            // The start-up line names the screen size and the linked preset it applies.
            Assert.Contains("[GraphicPresets] Startup initialization: Screen 1920x1080. Auto-applying last preset 'high'...", GameRun.Log(game));
            string cfg = game.Read(GameRun.Cfg);
            Assert.Equal("high", Value(cfg, "CurrentPreset"));
            // 320 is high's shadow distance, as on the Basic page.
            Assert.Equal("320", Value(cfg, "ShadowDistance"));
        }

        [Fact]
        public void ResolutionChangeLeavesThePresetWhenAutomaticSwitchingIsOff()
        {
            using var game = new GameFolder();
            // Same map as the switching test, but with automatic switching turned off.
            game.Write(GameRun.Cfg, "[0 - Master]\nAutoApplyResolutionPresets = false\nResolutionPresetsMap = 1280x720:ultra\n");
            GameRun.Play(game, "frames 3", "key F11", "frames 1", "click 1280x720", "click Apply", "frames 2", "click Keep", "frames 80", "quit");
            Assert.DoesNotContain("switching to its linked profile", GameRun.Log(game));
            // After 80 frames the linked preset has still not been applied.
            Assert.NotEqual("ultra", Value(game.Read(GameRun.Cfg), "CurrentPreset"));
        }

        [Fact]
        public void ExclusiveControlPutsBackAQualityValueAnotherModChanged()
        {
            using var game = new GameFolder();
            using var run = new GameRun.Running(game);
            // Let the plug-in start and apply its values before the outside writes.
            run.Do("frames 3");
            // Another mod writes its own shadow distance and LOD bias.
            UnityEngine.QualitySettings.shadowDistance = 120f;
            UnityEngine.QualitySettings.lodBias = 2f;
            // The Engine page lists each put-back value with a count of how often it happened.
            string screen = run.Do("key F11", "frames 1", "click Expert", "click Engine", "frames 1", "screen");
            string log = GameRun.Log(game);
            // Both writes are set back to the profile's values: 220 and 2.5.
            Assert.Contains("[Exclusive control] Shadow distance: was 120, set back to 220", log);
            Assert.Contains("[Exclusive control] LOD bias: was 2, set back to 2.5", log);
            Assert.Contains("Put back: Shadow distance (1x)", screen);
            Assert.Contains("Put back: LOD bias (1x)", screen);
        }

        [Fact]
        public void WithoutExclusiveControlAnotherModsQualityValueStays()
        {
            using var game = new GameFolder();
            // Only ExclusiveControl is set; everything else takes its default.
            game.Write(GameRun.Cfg, "[0 - Master]\nExclusiveControl = false\n");
            using var run = new GameRun.Running(game);
            run.Do("frames 3");
            UnityEngine.QualitySettings.shadowDistance = 120f;
            // Five frames give the plug-in the chance to act, and it does not.
            run.Do("frames 5");
            Assert.DoesNotContain("[Exclusive control]", GameRun.Log(game));
            // The outside value 120 is still in effect.
            Assert.Equal(120f, UnityEngine.QualitySettings.shadowDistance);
        }
    }
}
