using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using GraphicsOverdrive.Benchmark;
using GraphicsOverdrive.Tune;
using Xunit;

namespace GraphicsOverdrive.Tests
{
    /// <summary>
    /// Auto-tune inside a Test and Tune session (the theater's A panel) and the session's results folder.
    /// A session is entered by a restart of the game; here the game starts on the session file that an entered
    /// session leaves while it waits for its start ("pending"), which the plug-in's boot takes up by hand, so the
    /// test process never restarts itself.
    /// The engine stand-in's frames all last 1/60 s, so no setting changes the frame time there: a run through the
    /// host ends in a proposal without a change. What Keep, Discard and Stop do with a changed setting is checked on
    /// the engine itself, on a rig whose frame time follows the settings.
    /// </summary>
    public class AutoTuneTests
    {
        private const string SessionFile = "BepInEx/config/GraphicsOverdrive/tune-session.json";
        private const string UntilFlyBy = "frames 300";

        /// <summary>The game's settings file, written by a first plain start, and the session file of a session
        /// entered with those settings and waiting for its start.</summary>
        private static void EnterSession(GameFolder game)
        {
            GameRun.Play(game, "frames 1", "quit");
            var entry = new List<string>();
            string section = null;
            foreach (string line in File.ReadAllLines(game.File(GameRun.Cfg)))
            {
                Match head = Regex.Match(line, @"^\[(.+)\]$");
                if (head.Success) { section = head.Groups[1].Value; continue; }
                Match value = Regex.Match(line, @"^([^#][^=]*?) = (.*)$");
                if (section != null && value.Success)
                    entry.Add(TuneRows.Encode(section, value.Groups[1].Value, value.Groups[2].Value));
            }
            string now = DateTime.UtcNow.ToString("o");
            game.Write(SessionFile, "{\"Version\":1,\"State\":\"pending\",\"StateBeforeRestart\":\"pending\",\"ModVersion\":\"1.2.3\","
                + "\"CreatedUtc\":\"" + now + "\",\"UpdatedUtc\":\"" + now + "\",\"Entry\":["
                + string.Join(",", entry.Select(r => JsonSerializer.Serialize(r))) + "]}");
        }

        private static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

        // ---- through the host ----

        [Fact]
        public void AutoTuneRunsThroughItsStatesToAProposalThatKeepHandsToTheSessionsSave()
        {
            using var game = new GameFolder();
            EnterSession(game);
            using var run = new GameRun.Running(game);
            run.Do(UntilFlyBy);

            string setup = run.Do("key A", "frames 1", "type 61", "click 10 min", "click Average", "frames 1", "screen");
            Assert.Contains("Label \"Auto-tune\"", setup);
            Assert.Contains("TextField \"go_tune_target\" = 61", setup);
            Assert.Contains("At most 10 min.", setup);
            Assert.Contains("Button \"Start\"\n", setup.Replace("\r", ""));

            string started = run.Do("click Start", "frames 1", "screen");
            Assert.Contains("Label \"Auto-tune is running.\"", started);
            Assert.Contains("Collecting numbers along the tour", started);
            Assert.Contains("Button \"Pause\" (disabled)", started);

            // Bounded: the run measures the settings one probe (4 laps of 4 s) each within its 10 minutes.
            var seen = new List<string>();
            string screen = "";
            for (int i = 0; i < 60 && !screen.Contains("Auto-tune found these settings."); i++)
            {
                screen = run.Do("frames 500", "screen");
                Match state = Regex.Match(screen, "Label \"Auto-tune: (Measuring|Going|Lowering|Checking|Confirming)[^\"]*\"");
                if (state.Success) seen.Add(state.Groups[1].Value);
            }
            Assert.Contains("Measuring", seen);
            Assert.Contains("Label \"Auto-tune found these settings.\"", screen);
            Assert.Contains("Label \"Target 61 fps, average, in the slowest place. Nothing is kept until you press Keep.\"", screen);
            Assert.Contains("Label \"Now → After\"", screen);
            Assert.Contains("Label \"No change was needed.\"", screen);
            Assert.Contains("Label \"Frames per second (average / 1% low), before → after\"", screen);
            Assert.Matches("Label \"▼ Meadows[^\"]*\"\n\\| Label \"60 / 60 → 60 / 60\"", screen.Replace("\r", ""));
            Assert.Contains("Button \"Keep\"", screen);
            Assert.Contains("Button \"Discard\"", screen);

            string kept = run.Do("click Keep", "frames 1", "screen");
            Assert.DoesNotContain("Auto-tune found these settings.", kept);
            Assert.Contains("Finds settings that hold your target frame rate.", kept);
            Assert.Contains("Button \"Start\"", kept);

            string saving = run.Do("click Save", "frames 1", "screen");
            Assert.Contains("Label \"Save these settings?\"", saving);
            run.Do("click Save as Custom", "click Save");
            string log = "";
            for (int i = 0; i < 40 && !log.Contains("[Tune] Test and Tune session over."); i++)
            {
                run.Do("frames 30");
                log = GameRun.Log(game);
            }
            Assert.Contains("[Tune] Save: 0 changed value(s) written to the cfg.", log);
            Assert.Contains("[Tune] Test and Tune session over.", log);
            Assert.False(File.Exists(game.File(SessionFile)));
        }

        [Fact]
        public void StartIsRefusedWithTheBlockersTextWhileTheFlyByIsPausedOrSpedUp()
        {
            using var game = new GameFolder();
            EnterSession(game);
            using var run = new GameRun.Running(game);
            run.Do(UntilFlyBy);

            string paused = run.Do("click Pause", "key A", "frames 1", "click Start", "frames 1", "screen");
            Assert.Contains("The fly-by is paused. Resume it, then start Auto-tune.", paused);
            Assert.Contains("Button \"Start\" (disabled)", paused);
            Assert.DoesNotContain("Auto-tune is running.", paused);

            string fast = run.Do("click Pause", "click 2", "frames 1", "click Start", "frames 1", "screen");
            Assert.Contains("The fly-by is not at normal speed. Set the speed to 1x, then start Auto-tune.", fast);
            Assert.DoesNotContain("The fly-by is paused.", fast);
            Assert.Contains("Button \"Start\" (disabled)", fast);
            Assert.DoesNotContain("Auto-tune is running.", fast);

            string normal = run.Do("click 1", "frames 1", "screen");
            Assert.DoesNotContain("The fly-by is not at normal speed.", normal);
            Assert.DoesNotContain("Button \"Start\" (disabled)", normal);
            string started = run.Do("click Start", "frames 1", "screen");
            Assert.Contains("Auto-tune is running.", started);
        }

        [Fact]
        public void TheResultsFolderIsWrittenAtEachCompletedLoopAndAtTheSessionsEnd()
        {
            using var game = new GameFolder();
            EnterSession(game);
            using var run = new GameRun.Running(game);
            run.Do(UntilFlyBy);
            string root = game.File("BepInEx/config/GraphicsOverdrive/Benchmarks");
            Assert.False(Directory.Exists(root));

            // Numbers count at 1x only: the first place gets some before the fly-by hurries on. A round of the tour
            // is 42 minutes at 1x; at 4x and 17 sections on (Next pressed 17 times) it comes round in about 10 000
            // frames (bounded here).
            const string Saved = "[Benchmark] Results of the tune run";
            run.Do("frames 300", "click 4");
            run.Do(Enumerable.Repeat("click Next", 17).ToArray());
            for (int i = 0; i < 30 && Count(GameRun.Log(game), Saved) == 0; i++) run.Do("frames 1000");
            Assert.Equal(1, Count(GameRun.Log(game), Saved));
            string[] folders = Directory.GetDirectories(root);
            string folder = Assert.Single(folders);
            Assert.Matches(@"^\d{8}-\d{6}-tune$", Path.GetFileName(folder));
            Assert.Contains("\"meadows-village-dusk-clear\"", File.ReadAllText(Path.Combine(folder, "results.csv")));
            string summary = File.ReadAllText(Path.Combine(folder, "summary.txt"));
            Assert.Contains("Test and Tune session", summary);
            Assert.Contains("] entry", summary);

            // More numbers at 1x, then Abort: the session's end writes them into the same folder.
            run.Do("click 1", "frames 600", "click Abort", "frames 1", "click Leave");
            string log = "";
            for (int i = 0; i < 40 && !log.Contains("[Tune] Test and Tune session over."); i++)
            {
                run.Do("frames 30");
                log = GameRun.Log(game);
            }
            Assert.Contains("[Tune] Test and Tune session over.", log);
            Assert.Equal(2, Count(log, Saved));
            Assert.Equal(folders, Directory.GetDirectories(root));
            Assert.NotEqual(summary, File.ReadAllText(Path.Combine(folder, "summary.txt")));
        }

        // ---- the engine, on a rig whose frame time follows the settings ----

        /// <summary>
        /// The game half as the engine sees it: one place after another of a measured loop, where a frame lasts
        /// 8 ms + 0.12 ms per percent of render scale (20 ms at 100 %, 17 ms at 75 %, 14 ms at 50 %); grass costs
        /// nothing. A held probe applies its first two laps and waits for <see cref="Answer"/>.
        /// </summary>
        private sealed class FrameRig : IAutoTuneRig
        {
            public ConfigEntry<float> Scale;
            public ConfigEntry<int> Grass;
            public string BlockerText;
            public bool HoldProbes;
            public int Probes;
            private Action m_held;
            private readonly Dictionary<string, float> m_fps = new Dictionary<string, float>();

            public float FrameMs => 8f + 0.12f * Scale.Value;
            public double Now { get; private set; }
            public IReadOnlyList<SegmentInfo> Segments { get; } = new[] { new SegmentInfo { Name = "meadows" }, new SegmentInfo { Name = "swamp" } };
            public float LoopSeconds { get; set; } = 120f;
            public string Fingerprint => Scale.Value.ToString("0") + "/" + Grass.Value;
            public bool HasFullLoop(string fingerprint) => true;
            public string CurrentPlace => "meadows";
            public string Blocker => BlockerText;

            private float Fps(string fingerprint)
            {
                if (fingerprint == Fingerprint) m_fps[fingerprint] = 1000f / FrameMs;
                return m_fps.TryGetValue(fingerprint, out float fps) ? fps : 0f;
            }

            public IReadOnlyList<TuneSegmentRow> Compare(string beforeFingerprint, string nowFingerprint)
            {
                float before = Fps(beforeFingerprint), now = Fps(nowFingerprint);
                return Segments.Select(s => new TuneSegmentRow
                {
                    Name = s.Name, Scene = s.Name, EntryAvgFps = before, EntryLow1Fps = before, EntryFrames = 1000,
                    NowAvgFps = now, NowLow1Fps = now, NowFrames = 1000
                }).ToList();
            }

            public void Pin(string fingerprint, bool pinned) { }
            public void GoTo(string segmentName, Action<bool> arrived) => arrived(true);
            public float TripSeconds(string segmentName) => 0f;
            public float SecondsToFullRound(string fingerprint) => 0f;
            public void FadeSwitch(Action atBlack, Action done) { atBlack(); done(); }

            public void Probe(int laps, float lapSeconds, bool fadeSwitches, Action<int> atLapStart,
                Action<int, float[]> measured, Action<bool> done)
            {
                Probes++;
                int lap = 0;
                Action fly = null;
                fly = () =>
                {
                    for (; lap < laps; lap++)
                    {
                        atLapStart(lap);
                        if (HoldProbes && lap == 1) { m_held = () => { measured(lap, Enumerable.Repeat(FrameMs, 60).ToArray()); lap++; fly(); }; return; }
                        Now += lapSeconds;
                        measured(lap, Enumerable.Repeat(FrameMs, 60).ToArray());
                    }
                    done(true);
                };
                fly();
            }

            public void Answer() { Action held = m_held; m_held = null; held(); }
        }

        /// <summary>Two settings of a config file of their own, handed to the engine through the seams the session
        /// offers; the seams' calls and every setting change are recorded in order.</summary>
        private sealed class EngineBench : IDisposable
        {
            public readonly FrameRig Rig = new FrameRig();
            public readonly List<string> Events = new List<string>();
            public readonly AutoTuneEngine Engine;
            private readonly string m_path = Path.Combine(Path.GetTempPath(), "go-autotune-" + Guid.NewGuid().ToString("N") + ".cfg");
            private readonly Func<IReadOnlyList<TuneKnob>> m_knobs = TuneSeams.Knobs;
            private readonly Action m_begin = TuneSeams.BeginTemporary, m_end = TuneSeams.EndTemporary;
            private readonly Action m_beginWrite = TuneSeams.BeginPresetWrite, m_endWrite = TuneSeams.EndPresetWrite;
            private readonly Func<IDisposable> m_hold = TuneSeams.HoldPresetRecord;
            private readonly Func<string, string> m_getStash = TuneSeams.GetStash;
            private readonly Action<string, string> m_setStash = TuneSeams.SetStash;

            private sealed class Hold : IDisposable
            {
                public Action Released;
                public void Dispose() => Released();
            }

            public EngineBench()
            {
                var cfg = new ConfigFile(m_path, false);
                Rig.Scale = cfg.Bind("5 - Test", "CustomRenderScalePercent", 100f, "render scale");
                Rig.Grass = cfg.Bind("5 - Test", "ClutterDensity", 2, "grass");
                cfg.SettingChanged += (s, e) => Events.Add(e.ChangedSetting.Definition.Key + "=" + e.ChangedSetting.GetSerializedValue());
                var knobs = new List<TuneKnob>
                {
                    new TuneKnob { Entry = Rig.Scale, Key = "CustomRenderScalePercent", Label = "3D render scale", Steps = new object[] { 50f, 75f, 100f }, VisualWeight = 3f },
                    new TuneKnob { Entry = Rig.Grass, Key = "ClutterDensity", Label = "Grass density", Steps = new object[] { 0, 1, 2 }, VisualWeight = 1.4f },
                };
                TuneSeams.Knobs = () => knobs;
                TuneSeams.BeginTemporary = () => Events.Add("temporary");
                TuneSeams.EndTemporary = () => Events.Add("temporary over");
                TuneSeams.BeginPresetWrite = () => { };
                TuneSeams.EndPresetWrite = () => { };
                TuneSeams.HoldPresetRecord = () => new Hold { Released = () => Events.Add("record hold over") };
                TuneSeams.GetStash = key => null;
                TuneSeams.SetStash = (key, value) => { };
                Engine = new AutoTuneEngine(Rig, new AutoTuneOptions(), () => 60f, () => AutoTuneHold.Low1);
            }

            public void Dispose()
            {
                TuneSeams.Knobs = m_knobs;
                TuneSeams.BeginTemporary = m_begin;
                TuneSeams.EndTemporary = m_end;
                TuneSeams.BeginPresetWrite = m_beginWrite;
                TuneSeams.EndPresetWrite = m_endWrite;
                TuneSeams.HoldPresetRecord = m_hold;
                TuneSeams.GetStash = m_getStash;
                TuneSeams.SetStash = m_setStash;
                try { File.Delete(m_path); } catch (IOException) { }
            }
        }

        [Fact]
        public void KeepMakesTheProposalTheSettingsOnceTheRunsTemporarySwitchIsOver()
        {
            using var bench = new EngineBench();
            bench.Engine.Start();

            // 20 ms at 100 %: two steps of render scale (3 ms each) reach 60 FPS; grass saves nothing.
            Assert.Equal(AutoTuneState.Proposal, bench.Engine.State);
            AutoTuneRow row = Assert.Single(bench.Engine.Proposal);
            Assert.Equal(("3D render scale", "100", "50"), (row.Label, row.Now, row.After));
            Assert.Equal(6f, row.SavedMs, 3);
            Assert.Equal("1 change proposed, the slowest place holds 71 FPS (target 60)", bench.Engine.Progress);
            TuneSegmentRow place = bench.Engine.ProposalFps[0];
            Assert.Equal((50f, 71.4f), ((float)Math.Round(place.EntryAvgFps, 1), (float)Math.Round(place.NowAvgFps, 1)));
            // The proposal is what is on screen until Keep or Discard.
            Assert.Equal(50f, bench.Rig.Scale.Value);
            Assert.Equal(2, bench.Rig.Grass.Value);

            bench.Events.Clear();
            bench.Engine.Keep();
            Assert.Equal(AutoTuneState.Idle, bench.Engine.State);
            Assert.Empty(bench.Engine.Proposal);
            Assert.Equal(50f, bench.Rig.Scale.Value);
            // The kept value is written after the temporary switch is over, so it is the session's own setting.
            Assert.Equal(new[] { "CustomRenderScalePercent=100", "temporary over", "record hold over", "CustomRenderScalePercent=50" }, bench.Events);
        }

        [Fact]
        public void DiscardAndStopPutTheStartValuesBack()
        {
            using var bench = new EngineBench();
            bench.Engine.Start();
            Assert.Equal(AutoTuneState.Proposal, bench.Engine.State);
            bench.Engine.Discard();
            Assert.Equal(AutoTuneState.Idle, bench.Engine.State);
            Assert.Empty(bench.Engine.Proposal);
            Assert.Equal(100f, bench.Rig.Scale.Value);
            Assert.Equal("temporary over", bench.Events[bench.Events.Count - 2]);

            // Stopped in the second lap of its first probe, which flies render scale one step lower.
            bench.Rig.HoldProbes = true;
            int probes = bench.Rig.Probes;
            bench.Engine.Start();
            Assert.Equal(AutoTuneState.Measuring, bench.Engine.State);
            Assert.StartsWith("Measuring 3D render scale (1 of 2)", bench.Engine.Progress);
            Assert.Equal(75f, bench.Rig.Scale.Value);
            bench.Engine.Stop();
            Assert.Equal(AutoTuneState.Idle, bench.Engine.State);
            Assert.Equal(100f, bench.Rig.Scale.Value);
            // The stopped run's probe reports late: nothing moves any more.
            bench.Rig.Answer();
            Assert.Equal(AutoTuneState.Idle, bench.Engine.State);
            Assert.Equal(100f, bench.Rig.Scale.Value);
            Assert.Equal(probes + 1, bench.Rig.Probes);
        }

        [Fact]
        public void AStartTheFlyByBlocksFailsWithItsTextBeforeTouchingAnySetting()
        {
            using var bench = new EngineBench();
            bench.Rig.BlockerText = "The fly-by is paused. Resume it, then start Auto-tune.";
            bench.Engine.Start();
            Assert.Equal(AutoTuneState.Failed, bench.Engine.State);
            Assert.Equal("The fly-by is paused. Resume it, then start Auto-tune.", bench.Engine.Progress);
            Assert.Empty(bench.Events);
            Assert.Equal(0, bench.Rig.Probes);

            bench.Rig.BlockerText = null;
            bench.Engine.Start();
            Assert.Equal(AutoTuneState.Proposal, bench.Engine.State);
        }

        [Fact]
        public void TheTimeLeftCountsAConfirmingRoundOnlyWhenItFitsAndNeverExceedsTheLimit()
        {
            using var bench = new EngineBench();
            // A round of the tour takes 42 minutes: a 10-minute limit has no room for a confirming round of it.
            bench.Rig.LoopSeconds = 42 * 60f;
            var options = new AutoTuneOptions { CapSeconds = 600f };
            var engine = new AutoTuneEngine(bench.Rig, options, () => 60f, () => AutoTuneHold.Low1);
            double startedAt = 0;
            var figures = new List<(string Progress, float Seconds, double Left)>();
            engine.Changed += () => figures.Add((engine.Progress, engine.RemainingSeconds, options.CapSeconds - (bench.Rig.Now - startedAt)));

            // 14 ms at 50 % holds 71 FPS, over the target with room to spare: grass is raised, which costs nothing,
            // and confirming the raised settings takes one lap (4 s) and no round.
            bench.Rig.Scale.Value = 50f;
            bench.Rig.Grass.Value = 0;
            startedAt = bench.Rig.Now;
            engine.Start();
            Assert.Equal(AutoTuneState.Proposal, engine.State);
            var confirming = figures.Last(f => f.Progress.StartsWith("Confirming the raised settings"));
            Assert.Equal(4f, confirming.Seconds);
            Assert.Equal("Confirming the raised settings · less than a minute left", confirming.Progress);
            engine.Discard();

            // With a limit of half a minute, two raise probes and a lap (36 s) are more than it leaves.
            options.CapSeconds = 30f;
            figures.Clear();
            startedAt = bench.Rig.Now;
            engine.Start();
            Assert.Contains(figures, f => f.Progress.StartsWith("Going to the slowest place"));
            Assert.All(figures, f => Assert.True(f.Seconds <= f.Left, f.Progress + ": " + f.Seconds + " s with " + f.Left + " s left"));
        }
    }
}
