using System;
using System.Collections.Generic;
using GraphicsOverdrive.Benchmark;

namespace GraphicsOverdrive.Tune
{
    /// <summary>
    /// Start, stop, the panel's live controls and the cross-restart resume. Everything
    /// here is callable from the panel and from tests without a running game.
    /// </summary>
    public static class TuneLoop
    {
        /// <summary>
        /// One controls object for the process's lifetime, so panel settings survive stop and
        /// start. Only TestReset resets them.
        /// </summary>
        static readonly TuneControls s_controls = new TuneControls();
        /// <summary>Asks whether the game session the fly-by belongs to is still active;
        /// the runner aborts once it answers false.</summary>
        public static Func<bool> SessionActive = () => TuneSession.IsActive;

        static TuneScript s_script;
        static TuneLoopRunner s_runner;
        static bool s_running;
        static Action<string> s_failed;
        static Action s_segmentChanged;
        static Action s_loopCompleted;
        /// <summary>Callers still waiting on the current stop. Answered once, either at
        /// once when nothing runs or from RunnerEnded.</summary>
        static readonly List<Action> s_stopWaiters = new List<Action>();

        /// <summary>Tests and the plugin may replace both stash doors.</summary>
        public static Action<string, string> StashWriter;
        public static Func<string, string> StashReader;

        public static TuneControls Controls { get { return s_controls; } }
        public static bool IsRunning { get { return s_running; } }

        /// <summary>A runner exists but the script has not started its first leg yet.</summary>
        public static bool Loading
        {
            get { return s_runner != null && !s_running; }
        }
        /// <summary>The benchmark's status line while <see cref="Loading"/>; empty
        /// otherwise.</summary>
        public static string LoadingText
        {
            get { return Loading ? WorldBenchmark.StatusLine : ""; }
        }

        /// <summary>Begin (or resume) the seamless loop. Checks every precondition and
        /// reports failures through the callback.</summary>
        public static void Start(Action<string> failed)
        {
            try
            {
                // A runner still loading also counts as running.
                if (s_runner != null || s_running) { Fail(failed, "The Test and Tune fly-by is running already."); return; }
                string readyProblem;
                if (!WorldBenchmark.CanStart(CompareMode.CurrentOnly, out readyProblem))
                { Fail(failed, readyProblem); return; }
                // Resume is applied to the controls before BeginTuneSession reads Creatures, so a
                // resumed creatures setting takes effect for the session.
                TuneState resume = LoadResume();
                s_failed = failed;
                WorldBenchmark.BeginTuneSession(s_controls.Creatures);
                TuneLoopRunner.Launch(resume);
            }
            catch (Exception e)
            {
                Plugin.LogWarning("[TuneLoop] Start failed: " + e);
                // Undoes the session and the statics on any throw, so that a later Start begins
                // from idle.
                WorldBenchmark.EndTuneSession();
                Forget();
                Fail(failed, "The Test and Tune fly-by could not start (" + e.Message + ").");
            }
        }

        /// <summary>Decodes the runner's stash if there is one and applies it to the
        /// controls. Returns null when there is none or it cannot be decoded.</summary>
        static TuneState LoadResume()
        {
            string encoded = ReadStash();
            TuneState state;
            // A stash that fails to decode is treated as absent, and the fly-by starts fresh.
            if (encoded != null && TuneState.TryDecode(encoded, out state))
            {
                state.ApplyTo(s_controls);
                Plugin.LogInfo(string.Format("[TuneLoop] Resuming at '{0}' (round {1}).",
                    state.Segment, state.Round + 1));
                return state;
            }
            return null;
        }

        /// <summary>Stop at once. The done-callback runs when the runner has ended, or
        /// straight away when nothing runs.</summary>
        public static void Stop(Action done)
        {
            try
            {
                // Queued before the check, so both branches answer it.
                if (done != null) s_stopWaiters.Add(done);
                if (s_runner == null)
                {
                    RunStopWaiters();
                    return;
                }
                // Null while the runner is still loading. Cancelling first stops the script even
                // before the runner's abort is handled.
                s_script?.Cancel();
                s_runner.RequestStop("Stopped.");
            }
            catch (Exception e)
            {
                Plugin.LogWarning("[TuneLoop] Stop failed: " + e);
                // Waiters are still answered when stopping throws, so no caller is left waiting.
                RunStopWaiters();
            }
        }

        static void Fail(Action<string> failed, string reason)
        {
            // A blank reason becomes the generic message. A throwing callback is logged, never
            // passed on.
            try { if (failed != null) failed(string.IsNullOrWhiteSpace(reason) ? "The Test and Tune fly-by could not start." : reason); }
            catch (Exception e)
            {
                Plugin.LogWarning("[TuneLoop] The start's failure callback threw: " + e.Message);
            }
        }

        // ------------------------------------------------ the runner's entry points

        internal static void RunnerAttached(TuneLoopRunner runner)
        {
            s_runner = runner;
        }

        internal static void Attach(TuneScript script)
        {
            s_script = script;
            // Assigned, not added: the stash has exactly one writer. Every state change rewrites
            // it, which is what a restart resumes from.
            script.StateChanged = WriteStash;
            // The static handler is read at raise time, so panel listeners added after Attach are
            // still called.
            script.SegmentChanged += () => Raise(s_segmentChanged);
            script.LoopCompleted += () => Raise(s_loopCompleted);
        }

        /// <summary>The script is about to walk its first leg.</summary>
        internal static void MarkRunning()
        {
            if (s_running) return;
            s_running = true;
            Plugin.LogInfo("[TuneLoop] The fly-by runs.");
        }

        /// <summary>The runner gave up before the script (planning or world build failed).</summary>
        internal static void ReportFailure(string reason)
        {
            // Cleared before the call, so a start's failure callback runs at most once.
            var call = s_failed;
            s_failed = null;
            Fail(call, reason);
        }

        internal static void RunnerEnded(bool askedToStop, bool wasRunning, string problem)
        {
            // Statics are cleared and the session is ended before the waiters run, so a waiter
            // that calls Start finds an idle loop.
            s_script?.Cancel();
            Forget();
            WorldBenchmark.EndTuneSession();
            RunStopWaiters();
            // A fly-by that died on its own ends the session as well.
            if (!askedToStop && wasRunning)
            {
                try
                {
                    // A session that has already ended is left alone.
                    if (SessionActive != null && SessionActive())
                    {
                        Plugin.LogWarning("[TuneLoop] The fly-by stopped by itself (" + (problem ?? "no reason given")
                            + "): the session is aborted.");
                        TuneSession.Abort();
                    }
                }
                catch (Exception e)
                {
                    Plugin.LogWarning("[TuneLoop] Ending the session after the fly-by died failed: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Stop waiters, listeners, controls and stash doors survive this.
        /// </summary>
        static void Forget()
        {
            s_script = null;
            s_runner = null;
            s_running = false;
            s_failed = null;
        }

        /// <summary>Answer the registered stop callbacks exactly once and clear the list.
        /// The list is snapshotted and cleared before the first one runs, so a callback
        /// that re-enters Stop starts from an empty list.</summary>
        static void RunStopWaiters()
        {
            if (s_stopWaiters.Count == 0) return;
            Action[] waiters = s_stopWaiters.ToArray();
            s_stopWaiters.Clear();
            foreach (Action w in waiters)
            {
                try { w(); }
                catch (Exception e) { Plugin.LogWarning("[TuneLoop] A stop callback threw: " + e.Message); }
            }
        }

        static string ReadStash()
        {
            // Both doors use the key "loop". The replaceable reader wins over the session stash.
            try { return StashReader != null ? StashReader("loop") : TuneSession.GetStash("loop"); }
            catch (Exception e)
            {
                Plugin.LogWarning("[TuneLoop] Reading the stash failed: " + e.Message);
                return null;
            }
        }

        static void WriteStash(string state)
        {
            // A failed write is only logged. The fly-by goes on, and a restart resumes from the
            // last write that succeeded.
            try { if (StashWriter != null) StashWriter("loop", state); else TuneSession.SetStash("loop", state); }
            catch (Exception e)
            {
                Plugin.LogWarning("[TuneLoop] Writing the stash failed: " + e.Message);
            }
        }

        static void Raise(Action a)
        {
            if (a == null) return;
            // Each listener is called on its own, so one that throws does not silence the rest.
            foreach (Action single in a.GetInvocationList())
            {
                try { single(); }
                catch (Exception e) { Plugin.LogWarning("[TuneLoop] A listener threw: " + e.Message); }
            }
        }

        // ------------------------------------------------------ the controls

        /// <summary>Applies a settings change behind the fly-by's fade when it runs;
        /// otherwise applies it at once. Both callbacks always run.</summary>
        public static void FadeSwitch(Action atBlack, Action done)
        {
            // While a fly-by exists, the script takes over both callbacks and their timing.
            if (s_script != null)
            {
                s_script.FadeSwitch(atBlack, done);
                return;
            }
            // A throwing switch is logged, and done still runs.
            try { if (atBlack != null) atBlack(); }
            catch (Exception e)
            {
                Plugin.LogWarning("[TuneLoop] The settings switch failed: " + e.GetType().Name + ": " + e.Message);
            }
            try { if (done != null) done(); }
            catch (Exception e)
            {
                Plugin.LogWarning("[TuneLoop] The callback after the settings switch failed: " + e.GetType().Name + ": " + e.Message);
            }
        }

        public static float RoundSeconds { get { return s_script == null ? 0f : s_script.RoundSeconds; } }

        public static void CancelGoTo()
        {
            s_script?.CancelGoTo();
        }

        /// <summary>-1 when no fly-by runs.</summary>
        public static float SegmentSeconds(string segmentName)
        {
            return s_script == null ? -1f : s_script.SegmentSeconds(segmentName);
        }

        /// <summary>-1 when no fly-by runs.</summary>
        public static float TripSeconds(string segmentName)
        {
            return s_script == null ? -1f : s_script.TripSeconds(segmentName);
        }

        public static bool Paused
        {
            get { return s_controls.Paused; }
            set { s_controls.Paused = value; }
        }

        public static bool StayHere
        {
            get { return s_controls.StayHere; }
            set { s_controls.StayHere = value; }
        }

        public static float Speed
        {
            get { return s_controls.Speed; }
            set { s_controls.Speed = value; }
        }

        public static bool Creatures
        {
            get { return s_controls.Creatures; }
            set { s_controls.Creatures = value; }
        }

        public static bool Thunder
        {
            get { return s_controls.Thunder; }
            set { s_controls.Thunder = value; }
        }

        public static void Next()
        {
            // Ignored while no fly-by runs.
            if (s_script != null) s_controls.PressNext();
        }

        public static string Biome
        {
            get { return s_controls.Biome; }
            set { s_controls.Biome = value; }
        }

        public static string Weather
        {
            get { return s_controls.Weather; }
            set { s_controls.Weather = value; }
        }

        public static string TimeOfDay
        {
            get { return s_controls.TimeOfDay; }
            set { s_controls.TimeOfDay = value; }
        }

        public static string Height
        {
            get { return s_controls.Height; }
            set { s_controls.Height = value; }
        }

        public static IReadOnlyList<string> Biomes
        {
            // A new empty list on each call while idle.
            get { return s_script == null ? new List<string>() : s_script.Biomes(); }
        }

        public static IReadOnlyList<string> WeathersOf(string biome)
        {
            return biome == null || s_script == null ? new List<string>() : s_script.WeathersOf(biome);
        }

        public static string SceneLabel => s_script == null ? "" : s_script.SceneLabel;

        public static string BiomeLabel(string biome) { return TuneRoute.BiomeLabel(biome); }
        public static string WeatherLabel(string envName, string biome = null)
        {
            return TuneRoute.WeatherLabel(envName, biome);
        }

        /// <summary>The leg the fly-by is travelling now.</summary>
        public static SegmentInfo CurrentSegment { get { return s_script == null ? null : s_script.CurrentSegment; } }
        public static event Action SegmentChanged
        {
            add { s_segmentChanged += value; }
            remove { s_segmentChanged -= value; }
        }

        /// <summary>The world's legs in travel order.</summary>
        public static IReadOnlyList<SegmentInfo> Segments
        {
            get { return s_script == null ? new List<SegmentInfo>() : s_script.SegmentInfos(); }
        }

        /// <summary>Jump to a leg. <paramref name="arrived"/> is answered false at once
        /// when no fly-by runs.</summary>
        public static void GoTo(string segmentName, Action<bool> arrived)
        {
            if (s_script == null) { SafeAnswer(arrived, false); return; }
            s_script.GoTo(segmentName, arrived);
        }

        /// <summary>Fires when a pass around the whole route completes.</summary>
        public static event Action LoopCompleted
        {
            add { s_loopCompleted += value; }
            remove { s_loopCompleted -= value; }
        }

        /// <summary>The round the fly-by is on; 0 when none runs.</summary>
        public static int Round { get { return s_script == null ? 0 : s_script.Round; } }

        /// <summary>Measures frame times lap by lap along the fly-by.
        /// <paramref name="done"/> is answered false at once when no fly-by runs.</summary>
        public static void Probe(int laps, float lapSeconds, bool fadeSwitches,
            Action<int> atLapStart, Action<int, float[]> measured, Action<bool> done)
        {
            if (s_script == null) { SafeAnswer(done, false); return; }
            s_script.Probe(laps, lapSeconds, fadeSwitches, atLapStart, measured, done);
        }

        static void SafeAnswer(Action<bool> a, bool value)
        {
            try { if (a != null) a(value); }
            catch (Exception e) { Plugin.LogWarning("[TuneLoop] A callback threw: " + e.Message); }
        }

        /// <summary>Stub entry for the tests.</summary>
        public static void TestAttach(TuneScript script)
        {
            Attach(script);
            MarkRunning();
        }

        /// <summary>
        /// Unlike Start, these skip the precondition checks and the cleanup on a throw.
        /// </summary>
        public static TuneState TestLoadResume() { return LoadResume(); }
        public static void TestLaunch(Action<string> failed)
        {
            s_failed = failed;
            WorldBenchmark.BeginTuneSession(s_controls.Creatures);
            TuneLoopRunner.Launch(LoadResume());
        }

        /// <summary>Back to a pristine idle state, for tests that share this one class.</summary>
        public static void TestReset()
        {
            s_script?.Cancel();
            Forget();
            s_stopWaiters.Clear();
            s_controls.Reset();
            s_segmentChanged = null;
            s_loopCompleted = null;
            StashWriter = null;
            StashReader = null;
            // Restores the default session check that a test may have replaced.
            SessionActive = () => TuneSession.IsActive;
            Tour = "Full";
        }

        /// <summary>Which tour a start runs: "Full" or "Quick".</summary>
        public static string Tour { get; set; } = "Full";
    }
}
