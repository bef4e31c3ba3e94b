using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace GraphicsOverdrive.Tests
{
    /// <summary>
    /// Test and Tune: entering (the game restarts itself), the theater overlay, hold B, restart to apply,
    /// Save and Abort, the end of a session whose process died, and the refusal while a benchmark runs.
    /// A restart starts the same command line again, so the tests that restart run the example as a child
    /// process and follow its output; the others run in this process through the host.
    /// </summary>
    public class TuneSessionTests
    {
        private const string SessionFile = "BepInEx/config/GraphicsOverdrive/tune-session.json";

        // About 200 frames: the menu settles for 3 s before the session switches the display and flies.
        private const string UntilFlyBy = "frames 300";

        private static string CfgValue(GameFolder game, string key)
        {
            Match m = Regex.Match(game.Read(GameRun.Cfg), "^" + Regex.Escape(key) + " = (.*)$", RegexOptions.Multiline);
            return m.Success ? m.Groups[1].Value.Trim() : null;
        }

        private static string Row(string section, string key, string value) => "\"" + section + "\\t" + key + "\\t" + value + "\"";

        /// <summary>A session file as the code writes one, with the given state, owner, extra fields and rows.</summary>
        private static void WriteSession(GameFolder game, string state, int ownerPid, string fields, string[] entry, string[] changed)
        {
            game.Write(SessionFile, "{\"Version\":1,\"State\":\"" + state + "\",\"OwnerPid\":" + ownerPid
                + ",\"OwnerExe\":\"" + Environment.ProcessPath + "\"" + (fields.Length > 0 ? "," + fields : "")
                + ",\"Entry\":[" + string.Join(",", entry) + "],\"Changed\":[" + string.Join(",", changed) + "]}");
        }

        /// <summary>The screens printed by one output, in order. The FPS HUD draws last, so its VRAM line ends each screen.</summary>
        private static List<string> Screens(string output)
        {
            var screens = new List<string>();
            var current = new List<string>();
            foreach (string raw in output.Split('\n'))
            {
                string line = raw.TrimEnd('\r');
                if (!line.StartsWith("| ")) continue;
                current.Add(line);
                if (line.StartsWith("| Label \"VRAM: ") || line.StartsWith("| Label \"VRAM est.: "))
                {
                    screens.Add(string.Join("\n", current));
                    current.Clear();
                }
            }
            return screens;
        }

        private static int DeadPid()
        {
            using var gone = Process.Start(new ProcessStartInfo("sh", "-c true") { UseShellExecute = false });
            gone.WaitForExit();
            return gone.Id;
        }

        // ---- the game as a child process (it restarts itself) ----

        private static string Dotnet()
        {
            string self = Environment.ProcessPath;
            if (self != null && Path.GetFileNameWithoutExtension(self) == "dotnet") return self;
            return Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet";
        }

        /// <summary>The pids of the live processes whose command line names the game folder.</summary>
        private static List<int> GameProcesses(GameFolder game)
        {
            var pids = new List<int>();
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                if (!int.TryParse(Path.GetFileName(dir), out int pid)) continue;
                try
                {
                    if (File.ReadAllText(Path.Combine(dir, "cmdline")).Contains(game.Root)) pids.Add(pid);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            return pids;
        }

        /// <summary>Kills every process still running the game on this folder, and waits until they are gone.</summary>
        private static List<int> EndGameProcesses(GameFolder game)
        {
            List<int> left = GameProcesses(game);
            foreach (int pid in left)
            {
                try { using var p = Process.GetProcessById(pid); p.Kill(); }
                catch (ArgumentException) { }
                catch (InvalidOperationException) { }
            }
            for (int i = 0; i < 100 && GameProcesses(game).Count > 0; i++) Thread.Sleep(50);
            return left;
        }

        /// <summary>
        /// Starts the example on the folder with the script and waits, at most the limit, until it and every
        /// game it restarted have ended (they share its output). Returns what they printed; no game outlives it.
        /// </summary>
        private static string PlayRestarting(GameFolder game, string[] script, TimeSpan limit, out int firstPid)
        {
            string scriptPath = game.Root + ".script.txt";
            File.WriteAllLines(scriptPath, script);
            var start = new ProcessStartInfo(Dotnet())
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "example.dll"));
            start.ArgumentList.Add(game.Root);
            start.ArgumentList.Add(scriptPath);
            // A game started here begins from a plain environment, not the one an earlier game in this process left.
            foreach (string name in start.Environment.Keys.ToList())
                if (name.StartsWith("GO_") || name.StartsWith("VK_")) start.Environment.Remove(name);
            try
            {
                using Process first = Process.Start(start);
                firstPid = first.Id;
                Task<string> output = first.StandardOutput.ReadToEndAsync();
                Task<string> errors = first.StandardError.ReadToEndAsync();
                bool ended = Task.WaitAll(new Task[] { output, errors }, limit);
                List<int> left = EndGameProcesses(game);
                Assert.True(ended && left.Count == 0, "the games did not end in time: " + string.Join(", ", left));
                first.WaitForExit();
                Assert.Equal(0, first.ExitCode);
                Assert.Equal("", errors.Result);
                return output.Result;
            }
            finally
            {
                EndGameProcesses(game);
                File.Delete(scriptPath);
            }
        }

        // ---- enter, the theater, hold B, restart to apply ----

        [Fact]
        public void EnterRestartsIntoTheSessionAndARestartToApplyComesBackIntoIt()
        {
            using var game = new GameFolder();
            // Every game runs this script from the top: the first enters, the second changes a value that
            // needs a restart and restarts, the third (with nothing left to restart) saves.
            string output = PlayRestarting(game, new[]
            {
                "frames 3", "key F11", "click Test and Tune", "frames 1", "screen", "click Restart into Test and Tune", "key F11",
                UntilFlyBy, "screen",
                "key Tab", "click Expert", "click Shadows", "click 2 cascades", "frames 20", "screen",
                "hold B", "frames 40", "screen", "release B", "frames 40", "screen",
                "click Scaling", "click 2048", "frames 2", "screen",
                "key Tab", "key L", "frames 20", "screen", "key L",
                "click Restart to apply", "frames 2",
                "click Save", "frames 1", "click Save", "frames 200", "quit",
            }, TimeSpan.FromMinutes(4), out int firstPid);

            string[] games = output.Split("GraphicsOverdrive 1.2.3 loading");
            Assert.Equal(4, games.Length);
            // The first game asks, then quits; each later one, under another pid, started once the one before had exited.
            Assert.Contains("restarts into Test and Tune at 1920 x 1080, 60 Hz: an endless fly-by of the benchmark world", Screens(games[1])[0]);
            Assert.DoesNotContain("session started", games[1]);
            MatchCollection waits = Regex.Matches(output, @"Test and Tune restart: the old game process \((\d+)\) (exited|is already gone)");
            Assert.Equal(2, waits.Count);
            Assert.Equal(firstPid.ToString(), waits[0].Groups[1].Value);
            Assert.NotEqual(waits[0].Groups[1].Value, waits[1].Groups[1].Value);
            Assert.Contains("[Tune] Test and Tune session started (by its restart)", games[2]);
            Assert.Contains("[Tune] Test and Tune session started (by its restart)", games[3]);

            // At the menu the display goes borderless, then the fly-by starts and the strip shows FPS against the target.
            string second = games[2];
            int borderless = second.IndexOf("[Tune] Display mode 1920 x 1080, 60 Hz (borderless fullscreen) requested for the session.");
            Assert.True(borderless > 0);
            Assert.True(borderless < second.IndexOf("[TuneLoop] Started the session in \"GO Benchmark\""));
            Assert.Contains("[Tune] The fly-by runs.", second);
            // (Each later game's first screen is the settings window it opened at the start, in the session.)
            List<string> screens = Screens(second);
            Assert.Equal(7, screens.Count);
            Assert.DoesNotContain("Test and Tune", screens[0]);
            Assert.Contains("| Label \"60\"\n| Label \"FPS\"", screens[1]);
            Assert.Contains("| Label \"60 fps\"", screens[1]);
            Assert.Contains("| Label \"1920 x 1080, 60 Hz\"", screens[1]);
            Assert.Contains("| Label \"Tab settings · A Auto-tune · hold B: before · L loop · H hide · Esc\"", screens[1]);
            // Tab: the drawer; B: the values the session was entered with; letting go: the session's own.
            Assert.Contains("| Label \"Tab closes\"", screens[2]);
            Assert.Contains("| Toggle \"2 cascades\" = True", screens[2]);
            Assert.Contains("| Label \"The settings you entered with\"", screens[3]);
            Assert.Contains("| Toggle \"4 cascades\" = True", screens[3]);
            Assert.DoesNotContain("The settings you entered with", screens[4]);
            Assert.Contains("| Toggle \"2 cascades\" = True", screens[4]);
            // A value that needs a restart offers one; L shows the loop table.
            Assert.Contains("| Toggle \"2048\" = True", screens[5]);
            Assert.Contains("| Button \"Restart to apply (1)\"", screens[5]);
            Assert.Contains("| Label \"The loop\"\n| Label \"L closes\"", screens[6]);

            // After the restart the changed values are there again, the restart is no longer due, and B still
            // shows the values the session was entered with.
            List<string> third = Screens(games[3]);
            Assert.Equal(7, third.Count);
            Assert.Contains("| Toggle \"2 cascades\" = True", third[2]);
            Assert.Contains("| Toggle \"4 cascades\" = True", third[3]);
            Assert.Contains("| Toggle \"2048\" = True", third[5]);
            Assert.DoesNotContain("Restart to apply", third[5]);

            // Save (as Custom) ends the session: the cfg holds the session's values, the session file is gone.
            Assert.Matches(@"\[Tune\] Save: \d+ changed value\(s\) written to the cfg\.", games[3]);
            Assert.Contains("[Tune] Test and Tune session over.", games[3]);
            Assert.Equal("Max2048", CfgValue(game, "TexturePackFit"));
            Assert.Equal("2", CfgValue(game, "ShadowCascades"));
            Assert.Equal("Custom", CfgValue(game, "CurrentPreset"));
            Assert.False(File.Exists(game.File(SessionFile)));
        }

        // ---- Save and Abort (a session started by hand: its file was left for this start) ----

        /// <summary>A game folder with its settings written, and a session waiting to start that changes the shadow
        /// distance; returns the cfg as it was before the session.</summary>
        private static string PendingSession(GameFolder game)
        {
            GameRun.Play(game, "frames 1");
            Assert.Equal("220", CfgValue(game, "ShadowDistance"));
            Assert.Equal("4", CfgValue(game, "ShadowCascades"));
            WriteSession(game, "pending", 0, "",
                new[] { Row("3 - Shadows & Lighting", "ShadowDistance", "220"), Row("3 - Shadows & Lighting", "ShadowCascades", "4") },
                new[] { Row("3 - Shadows & Lighting", "ShadowDistance", "150") });
            return game.Read(GameRun.Cfg);
        }

        [Fact]
        public void SaveAsANewPresetWritesTheCfgOnlyThenAndEndsTheSession()
        {
            using var game = new GameFolder();
            string before = PendingSession(game);
            using var run = new GameRun.Running(game);
            string strip = run.Do(UntilFlyBy, "key Tab", "click Expert", "click Shadows", "frames 20", "screen");
            Assert.Contains("[Tune] Test and Tune session started (by hand): 1 session value(s) applied in memory", GameRun.Log(game));
            Assert.Contains("| HorizontalSlider = 150", strip);
            // The session's value and the click on Expert live in memory only: the cfg is as it was.
            Assert.Contains("[Tune] A write of the cfg was turned away: nothing reaches it until Save.", GameRun.Log(game));
            Assert.Equal(before, game.Read(GameRun.Cfg));

            // Under the before view Save waits; a built-in name is refused.
            string waiting = run.Do("key Tab", "hold B", "frames 40", "click Save", "frames 1", "click Save", "frames 1", "screen");
            Assert.Contains("| Label \"Save these settings?\"", waiting);
            Assert.Contains("Waiting for the before view to end…", waiting);
            Assert.DoesNotContain("[Tune] Save:", GameRun.Log(game));
            string named = run.Do("release B", "frames 40", "click Save as a new preset", "type SSRT", "frames 1", "screen");
            Assert.Contains("That name belongs to a built-in preset. Pick another.", named);
            Assert.DoesNotContain("Waiting for", named);
            Assert.Equal(before, game.Read(GameRun.Cfg));

            run.Do("type Tuned", "frames 1", "click Save", "frames 200");
            string log = GameRun.Log(game);
            Assert.Contains("[Tune] Save: 1 changed value(s) written to the cfg, preset 'Tuned'.", log);
            Assert.Contains("[Tune] Test and Tune session over.", log);
            Assert.Equal("150", CfgValue(game, "ShadowDistance"));
            Assert.Equal("Tuned", CfgValue(game, "CurrentPreset"));
            Assert.Equal("Expert", CfgValue(game, "MenuMode"));
            Assert.True(File.Exists(game.File("BepInEx/config/GraphicsOverdrive/Presets/Tuned.json")));
            Assert.False(File.Exists(game.File(SessionFile)));
        }

        [Fact]
        public void AbortPutsTheEntryValuesBackDeletesTheSessionFileAndTheTheaterHeldTheGameInput()
        {
            using var game = new GameFolder();
            string before = PendingSession(game);
            using var run = new GameRun.Running(game);
            // While the theater is up its keys are its own: Tab opens the drawer, not the inventory; F5 no console.
            string drawer = run.Do(UntilFlyBy, "key Tab", "key F5", "click Expert", "click Shadows", "click 2 cascades", "frames 20", "screen");
            Assert.Contains("| Label \"Tab closes\"", drawer);
            Assert.False(InventoryGui.IsVisible());
            Assert.False(global::Console.IsVisible());
            Assert.Contains("| Toggle \"2 cascades\" = True", drawer);

            string ask = run.Do("key Tab", "click Abort", "frames 1", "screen");
            Assert.Contains("| Label \"Throw away 2 changes?\"", ask);
            Assert.Contains("| Button \"Throw away 2 changes\"", ask);
            run.Do("click Throw away", "frames 200");
            string log = GameRun.Log(game);
            Assert.Contains("[Tune] 2 value(s) put back to what they were at entry.", log);
            Assert.Contains("[Tune] Test and Tune session over.", log);
            Assert.False(File.Exists(game.File(SessionFile)));
            // Nothing of the session ever reached the cfg.
            Assert.Equal(before, game.Read(GameRun.Cfg));
            string shadows = run.Do("key F11", "click Shadows", "frames 1", "screen");
            Assert.Contains("| HorizontalSlider = 220", shadows);
            Assert.Contains("| Toggle \"4 cascades\" = True", shadows);

            // With the theater gone the game has its keys back.
            run.Do("key F11", "play", "frames 5", "key Tab", "frames 1");
            Assert.True(InventoryGui.IsVisible());
        }

        [Fact]
        public void AbortLeavesAtOnceWhenTheRestartValueWasNeverApplied()
        {
            // The session started by hand, so this process runs with the value the abort puts back: no restart is due.
            using var game = new GameFolder();
            GameRun.Play(game, "frames 1");
            WriteSession(game, "pending", 0, "",
                new[] { Row("6 - Resolution & AA", "TexturePackFit", "Max1024") }, new[] { Row("6 - Resolution & AA", "TexturePackFit", "Max2048") });
            using var run = new GameRun.Running(game);
            string ask = run.Do(UntilFlyBy, "click Abort", "frames 1", "screen");
            Assert.Contains("| Label \"TexturePackFit: Max2048 → Max1024  (restart)\"", ask);
            string leaving = run.Do("click Throw away", "frames 1", "screen", "frames 200", "screen");
            Assert.Contains("[Tune] Test and Tune session over.", GameRun.Log(game));
            Assert.Contains("| Label \"Putting everything back and going to the main menu…\"", leaving);
            Assert.DoesNotContain("Aborted. Everything is back.", leaving);
            Assert.DoesNotContain("Restart now", leaving);
        }

        [Fact]
        public void AbortAfterARestartToApplyShowsTheValueThatNeedsARestartAsDoesTheSettingsWindow()
        {
            using var game = new GameFolder();
            // The first game enters; the second changes the texture pack fit and restarts to apply it; the third, which
            // runs with it, aborts, which puts the value of the entry back: it comes back only with a restart.
            string output = PlayRestarting(game, new[]
            {
                "frames 3", "key F11", "click Test and Tune", "frames 1", "click Restart into Test and Tune", "key F11",
                UntilFlyBy, "key Tab", "click Expert", "click Scaling", "click 2048", "frames 2", "key Tab",
                "click Restart to apply", "frames 2",
                "click Abort", "frames 1", "click Throw away", "frames 200", "screen",
                "key F11", "frames 1", "screen", "click Later", "frames 1", "screen", "quit",
            }, TimeSpan.FromMinutes(4), out _);

            string[] games = output.Split("GraphicsOverdrive 1.2.3 loading");
            Assert.Equal(4, games.Length);
            Assert.Contains("[Tune] Test and Tune session started (by its restart): 2 session value(s) applied", games[3]);
            Assert.Contains("[Tune] Test and Tune session over.", games[3]);
            List<string> screens = Screens(games[3]);
            Assert.Equal(3, screens.Count);
            Assert.Contains("| Label \"Aborted. Everything is back.\"\n| Label \"1 value that needs a restart goes back at the next start:\"\n"
                + "| Label \"TexturePackFit: Max2048 → Max1024\"\n| Button \"Restart now\"\n| Button \"Later\"", screens[0]);
            Assert.Contains("| Label \"1 changed value takes effect after a restart:\"\n| Label \"TexturePackFit: Max2048 → Max1024\"\n"
                + "| Button \"Restart now\"", screens[1]);
            Assert.DoesNotContain("Aborted. Everything is back.", screens[2]);
            Assert.Contains("| Label \"TexturePackFit: Max2048 → Max1024\"", screens[2]);
            Assert.Equal("Max1024", CfgValue(game, "TexturePackFit"));
        }

        // ---- a session whose process died ----

        [Fact]
        public void ASessionWhoseOwnerDiedIsEndedAtTheNextStartWithItsNotice()
        {
            using (var game = new GameFolder())
            {
                GameRun.Play(game, "frames 1");
                WriteSession(game, "running", DeadPid(),
                    "\"HasEntryDisplay\":true,\"EntryWidth\":1600,\"EntryHeight\":900,\"EntryRefreshNum\":60,\"EntryRefreshDen\":1,\"EntryMode\":3",
                    new[] { Row("3 - Shadows & Lighting", "ShadowDistance", "220") }, new[] { Row("3 - Shadows & Lighting", "ShadowDistance", "150") });
                using var run = new GameRun.Running(game);
                string menu = run.Do("frames 200", "key F11", "frames 1", "screen");
                string log = GameRun.Log(game);
                Assert.Matches(@"\[Tune\] Session file: state running -> EndCrashed \(the process that ran the session \(\d+\) is gone without Save or Abort\)\.", log);
                Assert.Contains("[Tune] Display mode put back: 1600 x 900 Windowed.", log);
                Assert.Contains("| Label \"Test and Tune ended without Save: your settings are as before the session.\"\n| Button \"OK\"", menu);
                Assert.Contains("| Button \"Test and Tune\"", menu);
                // The cfg was never written by the session, so nothing is taken back.
                Assert.Equal("220", CfgValue(game, "ShadowDistance"));
                // The ended record keeps the notice until it is seen.
                string record = game.Read(SessionFile);
                Assert.Contains("\"State\": \"ended\"", record);
                Assert.Contains("ended without Save", record);
                string ok = run.Do("click OK", "frames 1", "screen");
                Assert.DoesNotContain("ended without Save", ok);
                Assert.False(File.Exists(game.File(SessionFile)));
            }

            using (var game = new GameFolder())
            {
                // A restart whose new game never took the session over ends the same way; a pending session older
                // than 30 minutes is dropped without a word.
                GameRun.Play(game, "frames 1");
                WriteSession(game, "restarting", DeadPid(), "\"Token\":\"0123456789abcdef0123456789abcdef\"", new string[0], new string[0]);
                string menu = GameRun.Play(game, "frames 2", "key F11", "frames 1", "screen");
                Assert.Contains("state restarting -> EndCrashed (the restarted process never took the session over", GameRun.Log(game));
                Assert.Contains("Test and Tune ended without Save", menu);

                WriteSession(game, "pending", 0, "\"UpdatedUtc\":\"" + DateTime.UtcNow.AddMinutes(-31).ToString("o") + "\"", new string[0], new string[0]);
                menu = GameRun.Play(game, "frames 2", "key F11", "frames 1", "screen");
                Assert.Contains("state pending -> EndStale (pending for more than 30 minutes)", GameRun.Log(game));
                Assert.DoesNotContain("ended without Save", menu);
                Assert.False(File.Exists(game.File(SessionFile)));
            }
        }

        // ---- the refusal ----

        [Fact]
        public void EnterIsRefusedWithItsReasonWhileTheStressTestRuns()
        {
            using var game = new GameFolder();
            string screen = GameRun.Play(game, "frames 3", "key F11", "click Expert", "click Engine", "frames 1",
                "click Run the menu scene stress test", "click START STRESS TEST", "frames 10",
                "key F11", "click Expert", "click Engine", "frames 1", "click Test and Tune", "frames 1", "screen", "quit");
            Assert.Contains("| Button \"Test and Tune\" (disabled)\n| Label \"The graphics stress test is running: stop it first (Esc).\"", screen);
            Assert.DoesNotContain("Restart into Test and Tune", screen);
            Assert.False(File.Exists(game.File(SessionFile)));
        }
    }
}
