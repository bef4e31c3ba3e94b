/*
 * Tests the menu scene stress test and the world benchmark by scripting a game session with
 * GameRun and reading back what it leaves: screen text, the menu camera's position, the config's
 * values through CfgValue, and the results.csv and summary.txt in each run's folder under
 * Benchmarks. A full world round is too long to fly here, so the order in which the rounds take
 * the settings sets is checked by calling WorldBenchmark and RouteScript directly. Several tests
 * rely on state from earlier steps in the same session: a captured camera position, or a run
 * folder that must not exist after an abort.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using GameHost;
using GraphicsOverdrive.Benchmark;
using UnityEngine;
using Xunit;

namespace GraphicsOverdrive.Tests
{
    /// <summary>
    /// The menu scene stress test and the world benchmark, each through the example's host.
    /// </summary>
    public class BenchmarkTests
    {
        /// <summary>
        /// Command prefix that opens the overlay, goes to the Expert page's Engine tab and lets one
        /// frame draw it, so a following screen shows the tab.
        /// </summary>
        private static readonly string[] OpenEngineTab = { "key F11", "click Expert", "click Engine", "frames 1" };

        /// <summary>
        /// Multiline makes ^ and $ match at each line, so the first line of the form key = value
        /// gives the value; the key is escaped so its characters match literally. $ does not match
        /// before \r, so on CRLF files the capture keeps a trailing \r, which Trim removes. An
        /// absent key gives null.
        /// </summary>
        private static string CfgValue(GameFolder game, string key)
        {
            Match m = Regex.Match(game.Read(GameRun.Cfg), "^" + Regex.Escape(key) + " = (.*)$", RegexOptions.Multiline);
            return m.Success ? m.Groups[1].Value.Trim() : null;
        }

        /// <summary>
        /// Run folders end in -menu or -world; the root only exists after a run has written one, so
        /// an empty array lets Assert.Empty hold before any run.
        /// </summary>
        private static string[] RunFolders(GameFolder game, string kind)
        {
            string root = game.File("BepInEx/config/GraphicsOverdrive/Benchmarks");
            return Directory.Exists(root) ? Directory.GetDirectories(root, "*-" + kind) : Array.Empty<string>();
        }

        /// <summary>
        /// Position of the main menu camera, the one the stress test flies.
        /// </summary>
        private static Vector3 MenuCamera() => FejdStartup.instance.m_mainCamera.transform.position;

        /// <summary>
        /// Paths of the world and character files the world benchmark creates under its own name.
        /// </summary>
        private static string WorldFile(GameFolder game) => game.File("persistent/worlds_local/GO Benchmark.fwl");
        private static string CharacterFile(GameFolder game) => game.File("persistent/characters_local/go benchmark.fch");

        // ---- the menu scene stress test ----

        [Fact]
        public void StressTestConfirmsFliesTheMenuMarkersAndWritesItsScorecardAndResults()
        {
            using var game = new GameFolder();
            using var run = new GameRun.Running(game);
            run.Do("frames 3");

            // The question states the timing: 1.5 s + 6 × 3.5 s = 22.5 s, rounded to about 23.
            string confirm = run.Do(OpenEngineTab.Concat(new[] { "click Run the menu scene stress test", "screen" }).ToArray());
            Assert.Contains("MENU SCENE GRAPHICS STRESS TEST", confirm);
            Assert.Contains("(6 legs of 3.5 s after a 1.5 s settle, about 23 s in total)", confirm);
            Assert.DoesNotContain("Window \"", confirm); // the overlay closed for the tour

            // 150 frames cover the 1.5 s settle and part of the first leg.
            string flying = run.Do("click START STRESS TEST", "frames 150", "screen");
            Assert.Contains("Leg 1/6: Main -> Start game", flying);
            // Past the settle the camera is on its way from the Main marker to the Start game marker.
            Vector3 onLeg = MenuCamera();
            // The upper bounds stop short of -0.01 and -8.01, so the camera has left one marker
            // and not reached the other; the main menu is hidden during the tour.
            Assert.InRange(onLeg.x, -6f, -0.01f);
            Assert.InRange(onLeg.z, -12f, -8.01f);
            Assert.False(FejdStartup.instance.m_mainMenu.activeSelf);

            // 1300 more frames, 1450 in all, run past the end of the tour; each of the six legs
            // reports 210 frames, 3.5 s at 60 frames a second, and the main menu shows again.
            string card = run.Do("frames 1300", "screen");
            Assert.Contains("MENU SCENE STRESS TEST SCORECARD", card);
            Assert.Contains("Score: 9000 pts", card);
            Assert.Contains("Intro -> Main", card);
            Assert.Equal(6, Regex.Matches(card, "Label \"210f\"").Count);
            Assert.True(FejdStartup.instance.m_mainMenu.activeSelf);

            // Exactly one menu run folder exists; results.csv has a header and one row per leg, 7
            // rows, each with 24 fields when split on commas, starting with the first leg and
            // ending with the leg from Intro back to Main.
            string folder = Assert.Single(RunFolders(game, "menu"));
            string[] rows = File.ReadAllLines(Path.Combine(folder, "results.csv"));
            Assert.Equal(7, rows.Length);
            Assert.All(rows, row => Assert.Equal(24, row.Split(',').Length));
            Assert.StartsWith("\"Main -> Start game\",", rows[1]);
            Assert.StartsWith("\"Intro -> Main\",", rows[6]);
            Assert.Contains("Score: 9000 pts", File.ReadAllText(Path.Combine(folder, "summary.txt")));

            // The Engine tab then lists the last run and where it was saved.
            string tab = run.Do(new[] { "key Escape" }.Concat(OpenEngineTab).Concat(new[] { "screen" }).ToArray());
            Assert.Contains("Label \"Last stress test\"", tab);
            Assert.Contains("Saved in " + folder, tab);
        }

        [Fact]
        public void StressTestEscClosesTheQuestionAndAbortsTheTourDiscardingItsResultsAndPuttingTheSettingsBack()
        {
            using var game = new GameFolder();
            using var run = new GameRun.Running(game);
            run.Do("frames 3");

            // Esc on the question closes it and starts nothing.
            string asked = run.Do(OpenEngineTab.Concat(new[] { "click Run the menu scene stress test", "key Escape", "frames 2", "screen" }).ToArray());
            Assert.DoesNotContain("START STRESS TEST", asked);
            Assert.DoesNotContain("Settings captured", GameRun.Log(game));

            // A setting changed during the tour (the HUD switched off with F10) is put back by the abort.
            run.Do(OpenEngineTab.Concat(new[] { "click Run the menu scene stress test" }).ToArray());
            Vector3 before = MenuCamera();
            // 200 frames put the tour well into its legs; F10 switches the HUD off, and the config
            // file holds EnableFpsHud = false at once.
            run.Do("click START STRESS TEST", "frames 200", "key F10", "frames 1");
            Assert.Equal("false", CfgValue(game, "EnableFpsHud"));
            // The camera comes back from the tour to where it was when the run took it (one menu frame after
            // this capture).
            Assert.True(Vector3.Distance(before, MenuCamera()) > 20f);
            // Esc now aborts the tour: the camera, more than 20 m away a moment ago, must be back
            // within 2 m of where it started.
            run.Do("key Escape");
            Assert.True(Vector3.Distance(before, MenuCamera()) < 2f);
            string aborted = run.Do("frames 2", "screen");
            Assert.Contains("Stress test aborted, nothing was recorded.", aborted);
            Assert.DoesNotContain("SCORECARD", aborted);
            // The FPS label on screen shows the HUD is back on, matching the config value; the log
            // counts one changed setting put back.
            Assert.Contains("Label \"60 FPS  (16.7 ms)\"", aborted);
            Assert.Equal("true", CfgValue(game, "EnableFpsHud"));
            Assert.Contains("Settings put back as they were (1 of ", GameRun.Log(game));
            // An aborted tour writes no run folder.
            Assert.Empty(RunFolders(game, "menu"));
            Assert.True(FejdStartup.instance.m_mainMenu.activeSelf);
        }

        [Fact]
        public void BenchmarksAreRefusedInAWorldAndTheWorldBenchmarkWhileTheStressTestRuns()
        {
            using (var game = new GameFolder())
            {
                // In a loaded world both benchmarks are refused: the stress test button is
                // disabled with its reason, and the world benchmark has no start button at all.
                string screen = GameRun.Play(game, new[] { "frames 3", "play", "frames 10" }.Concat(OpenEngineTab).Concat(new[] { "screen", "quit" }).ToArray());
                Assert.Contains("Button \"Run the menu scene stress test\" (disabled)", screen);
                Assert.Contains("Available from the main menu: leave your world first.", screen);
                Assert.Contains("World benchmark: start it from the main menu (leave your world first).", screen);
                Assert.DoesNotContain("Start the world benchmark", screen);
            }

            using (var game = new GameFolder())
            {
                // The Engine tab is opened again during the tour; the world benchmark's button is
                // disabled there, and clicking it logs no start.
                string screen = GameRun.Play(game, new[] { "frames 3" }.Concat(OpenEngineTab).Concat(new[] {
                    "click Run the menu scene stress test", "click START STRESS TEST", "frames 10" }).Concat(OpenEngineTab).Concat(new[] {
                    "screen", "click Start the world benchmark", "frames 3", "quit" }).ToArray());
                Assert.Contains("Button \"Start the world benchmark\" (disabled)", screen);
                Assert.Contains("The stress test is running. Wait for it to finish.", screen);
                Assert.DoesNotContain("[WorldBenchmark] Starting", GameRun.Log(game));
            }
        }

        [Fact]
        public void AskingForTheStressTestWhileItRunsIsRefused()
        {
            using var game = new GameFolder();
            using var run = new GameRun.Running(game);
            run.Do("frames 3");
            // 150 frames put the tour into its first leg before the overlay is opened again.
            run.Do(OpenEngineTab.Concat(new[] { "click Run the menu scene stress test", "click START STRESS TEST", "frames 150" }).ToArray());
            // The overlay reopened during the tour: its button does nothing, so no question waits for the run's end.
            string flying = run.Do(OpenEngineTab.Concat(new[] { "click Run the menu scene stress test", "frames 1", "screen" }).ToArray());
            Assert.Contains("Leg 1/6: Main -> Start game", flying);
            string card = run.Do("frames 1300", "screen");
            Assert.Contains("MENU SCENE STRESS TEST SCORECARD", card);
            // Only the scorecard shows at the end: the click made during the tour left no question
            // waiting behind it.
            Assert.DoesNotContain("MENU SCENE GRAPHICS STRESS TEST", card);
            Assert.DoesNotContain("START STRESS TEST", card);
        }

        [Fact]
        public void ARayTracingSettingChangedDuringARunGivesTheSegmentsAfterItAFingerprintOfTheirOwn()
        {
            // Every run records the fingerprint that tells a world benchmark's settings sets apart (a round of those
            // takes minutes here). It is watched on the stress test: after the first leg, ray tracing goes to Low
            // (traced sun shadows) from the overlay, and the legs after it were measured with other settings.
            using var game = new GameFolder();
            using var run = new GameRun.Running(game);
            run.Do("frames 3");
            string low = run.Do(OpenEngineTab.Concat(new[] { "click Run the menu scene stress test", "click START STRESS TEST", "frames 400",
                "key F11", "click Basic", "frames 1", "click Low", "frames 1", "screen" }).ToArray());
            Assert.Contains("Label \"Low: sun shadows.\"", low);
            // F11 closes the overlay, and 1300 frames let the tour finish and write its summary.
            run.Do("key F11", "frames 1300");
            string summary = File.ReadAllText(Path.Combine(Assert.Single(RunFolders(game, "menu")), "summary.txt"));
            // Two 8-digit hex fingerprints in the summary: one for the legs before the change, one
            // for the legs after.
            Assert.Matches(@"Dials: fingerprints [0-9A-F]{8}, [0-9A-F]{8} \(the settings changed while this set was measured\)", summary);
        }

        // ---- the world benchmark ----

        [Fact]
        public void WorldBenchmarkFliesTheTourAndEscLogsOutPuttingMenuAndSettingsBackWithTheSummaryShown()
        {
            using var game = new GameFolder();
            using var run = new GameRun.Running(game);
            run.Do("frames 3");
            // The profile in use before the run, which the logout must restore.
            string profileBefore = Game.m_profileFilename;

            // Choosing the compare mode shows the Quick tour on and 6 settings sets: the current
            // one plus five built-in presets.
            string tab = run.Do(OpenEngineTab.Concat(new[] { "click Current + every built-in preset", "frames 1", "screen" }).ToArray());
            Assert.Contains("Toggle \"Quick\" = True", tab);
            Assert.Contains("6 sets:", tab);

            // The world and the character are made, the character is taken into the world and the camera flies.
            string flying = run.Do("click Start the world benchmark", "frames 600", "screen");
            Assert.True(File.Exists(WorldFile(game)));
            Assert.True(File.Exists(CharacterFile(game)));
            Assert.NotNull(Player.m_localPlayer);
            Assert.Null(FejdStartup.instance);
            Assert.Contains("Round 1, segment 1 of 12. Esc stops it.", flying);
            Assert.DoesNotContain("Window \"", flying);
            string log = GameRun.Log(game);
            Assert.Contains("Quick tour: 6 sections", log);

            // The first segment is measured with the first set; a setting changed meanwhile is put back at the end.
            run.Do("frames 6200", "key F10", "frames 1");
            Assert.Contains("round 1: meadows-village-dusk-clear [current]", GameRun.Log(game));
            Assert.Equal("false", CfgValue(game, "EnableFpsHud"));

            // Esc stops the run and logs out; after 150 frames the game is back in the main menu
            // with no world or player, the profile file restored and the HUD setting put back.
            run.Do("key Escape", "frames 150");
            Assert.NotNull(FejdStartup.instance);
            Assert.Null(Game.instance);
            Assert.Null(Player.m_localPlayer);
            Assert.Equal(profileBefore, Game.m_profileFilename);
            Assert.Equal("true", CfgValue(game, "EnableFpsHud"));
            log = GameRun.Log(game);
            Assert.Contains("Logging out of the benchmark world.", log);
            // The run saves nothing of the character: no logout point was written.
            Assert.DoesNotContain("logout.", File.ReadAllText(CharacterFile(game)));

            string folder = Assert.Single(RunFolders(game, "world"));
            // Only the first segment finished: a header and one row of 24 fields naming the
            // segment, its biome and the set it used.
            string[] rows = File.ReadAllLines(Path.Combine(folder, "results.csv"));
            Assert.Equal(2, rows.Length);
            Assert.All(rows, row => Assert.Equal(24, row.Split(',').Length));
            Assert.StartsWith("\"meadows-village-dusk-clear\",\"Meadows\",", rows[1]);
            Assert.Contains(",\"current\",", rows[1]);
            string text = File.ReadAllText(Path.Combine(folder, "summary.txt"));
            Assert.Contains("6 settings set(s), one per round", text);
            Assert.Contains("No round finished: the run stopped after 1 of 12 segments", text);

            // The Engine tab now summarises the stopped run, and the start button is enabled
            // again.
            string summary = run.Do(OpenEngineTab.Concat(new[] { "screen" }).ToArray());
            Assert.Contains("Label \"Last world benchmark\"", summary);
            Assert.Contains("Stopped early: Stopped with Esc. No round finished; the 1 passes measured so far were kept.", summary);
            Assert.Contains("Button \"Start the world benchmark\"", summary);
            Assert.DoesNotContain("Button \"Start the world benchmark\" (disabled)", summary);
        }

        [Fact]
        public void WorldBenchmarkRoundsTakeTheSetsForthAndBackOneEach()
        {
            // A round of the Quick tour is 19 minutes of flight (about 70 000 frames here), too long for a test run;
            // the order the rounds take the sets in is checked on the code that picks it.
            string note;
            string[] names = WorldBenchmark.SetsFor(CompareMode.CurrentAndPresets, out note).Select(s => s.Name).ToArray();
            Assert.Equal("", note);
            Assert.Equal(new[] { "current", "vanilla", "balanced", "high", "ultra", "ssrt" }, names);
            Assert.Equal(names.Length, WorldBenchmark.SetCount(CompareMode.CurrentAndPresets));
            // Rounds go forth through the sets and back again, each end taken twice in a row: with
            // 6 sets, rounds 0 to 5 give indexes 0 to 5, rounds 6 to 11 give 5 to 0, and round 12
            // starts over at 0.
            string order = string.Join(" ", Enumerable.Range(0, 14).Select(r => names[RouteScript.SetIndexForRound(r, names.Length)]));
            Assert.Equal("current vanilla balanced high ultra ssrt ssrt ultra high balanced vanilla current current vanilla", order);
            // The weather changes once per full forth-and-back: rounds 0 and 11 share weather
            // round 0, and round 12, the first after 2 × 6 rounds, gets 1.
            Assert.Equal(new[] { 0, 0, 1 }, new[] { 0, 11, 12 }.Select(r => RouteScript.WeatherRoundFor(r, names.Length)).ToArray());
            // With a single set, every round uses index 0.
            Assert.Equal(0, RouteScript.SetIndexForRound(5, 1));
            Assert.Equal(new[] { "current" }, WorldBenchmark.SetsFor(CompareMode.CurrentOnly, out note).Select(s => s.Name).ToArray());
        }

        [Fact]
        public void DeleteRemovesTheBenchmarkWorldAndCharacterAfterItsQuestion()
        {
            using var game = new GameFolder();
            using var run = new GameRun.Running(game);
            // A short start (30 frames, then Esc and 150 frames back in the menu) leaves the world
            // and character files behind to delete.
            run.Do(new[] { "frames 3" }.Concat(OpenEngineTab).Concat(new[] { "click Start the world benchmark", "frames 30", "key Escape", "frames 150" }).ToArray());
            Assert.True(File.Exists(WorldFile(game)));
            Assert.True(File.Exists(CharacterFile(game)));

            // Delete asks first; Cancel leaves the files in place.
            string asked = run.Do(OpenEngineTab.Concat(new[] { "click Delete benchmark world", "screen" }).ToArray());
            Assert.Contains("Delete the benchmark world and its character?", asked);
            run.Do("click Cancel");
            Assert.True(File.Exists(WorldFile(game)));

            // The overlay is still open, so Delete benchmark world can be clicked without
            // reopening it; after Delete both files are gone and the button disappears.
            string after = run.Do("click Delete benchmark world", "click Delete", "frames 1", "screen");
            Assert.False(File.Exists(WorldFile(game)));
            Assert.False(File.Exists(CharacterFile(game)));
            Assert.DoesNotContain("Delete benchmark world", after);
            Assert.Contains("The benchmark world and its character were deleted.", GameRun.Log(game));
        }

        [Fact]
        public void StartIsRefusedWhileAWorldOrCharacterOfTheBenchmarkNameIsNotOurs()
        {
            // A world of the player's own under the benchmark's name: Start is refused with the reason, Delete leaves it.
            using (var game = new GameFolder())
            {
                // The file carries the benchmark world's name but a seed name of its own, so it is
                // not taken for the benchmark's world.
                game.Write("persistent/worlds_local/GO Benchmark.fwl", "version=35\nname=GO Benchmark\nseedName=MyOwnSeed\n");
                string screen = GameRun.Play(game, new[] { "frames 3" }.Concat(OpenEngineTab).Concat(new[] { "screen",
                    "click Start the world benchmark", "frames 3", "click Delete benchmark world", "click Delete", "frames 1", "quit" }).ToArray());
                Assert.Contains("Button \"Start the world benchmark\" (disabled)", screen);
                Assert.Contains("A world called \"GO Benchmark\" already exists and it is not the benchmark world. Rename or delete it first.", screen);
                string log = GameRun.Log(game);
                Assert.DoesNotContain("[WorldBenchmark] Starting", log);
                Assert.Contains("is not the benchmark world, so it was left alone.", log);
                // Delete leaves that world in place, and since Start was refused, no benchmark
                // character was created.
                Assert.True(File.Exists(WorldFile(game)));
                Assert.False(File.Exists(CharacterFile(game)));
            }

            // A character under the benchmark character's file name that is someone else's.
            using (var game = new GameFolder())
            {
                game.Write("persistent/characters_local/go benchmark.fch", "name=Erik\nfirstSpawn=0\n");
                string screen = GameRun.Play(game, new[] { "frames 3" }.Concat(OpenEngineTab).Concat(new[] { "screen", "quit" }).ToArray());
                // Start is already disabled, with its reason, before any click.
                Assert.Contains("Button \"Start the world benchmark\" (disabled)", screen);
                Assert.Contains("A character called \"GO Benchmark\" exists in a place or form the benchmark cannot use. Rename or delete it first.", screen);
            }
        }
    }
}
