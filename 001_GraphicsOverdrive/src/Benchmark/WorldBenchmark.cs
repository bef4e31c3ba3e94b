/*
 * Holds the static state of a world benchmark or Test and Tune session, and the checks that decide
 * whether one may start. Start validates the request through CanStart, records the choices, sets
 * IsRunning and asks WorldBenchmarkRunner.Launch to create a persistent runner. That runner plans
 * the tour, measures one settings set per round through a RunRecorder, and hands its closing text
 * back through WorldBenchmark.Finished, which clears the session state. The Block*, CameraTakeover
 * and FreeCursor properties read the shared s_* fields. They only hold while s_world matches the
 * loaded world and Tick has been called within the last 60 s, so the blocks lapse on their own if
 * the heartbeat stops.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace GraphicsOverdrive.Benchmark
{
    /// <summary>
    /// Chooses which settings sets a run measures; SetCount and SetsFor map each value to its list
    /// of sets.
    /// </summary>
    public enum CompareMode
    {
        CurrentOnly,
        CurrentAndPresets,
        CurrentAndRtLevels
    }

    public static class WorldBenchmark
    {
        /// <summary>
        /// True while the last Tick is under 60000 ms old. For example, a Tick at 1000 ms and a
        /// check at 61500 ms give 60500, which is not below 60000, so the session counts as dead.
        /// </summary>
        private static bool Alive
        {
            get { return Environment.TickCount - s_lastTickMs < 60000; }
        }

        /// <summary>
        /// Creature choice of the last started run, stored by Start; the runner uses the value
        /// passed to Launch instead.
        /// </summary>
        public static bool SelectedCreatures = false;

        public static bool IncludeThunder = false;

        /// <summary>
        /// The thunder choice actually used: the game's "Reduce flashing lights" setting overrides
        /// IncludeThunder, so the result is false whenever that setting is on.
        /// </summary>
        public static bool EffectiveIncludeThunder
        {
            get { return IncludeThunder && !Settings.ReduceFlashingLights; }
        }

        public static bool IsRunning { get; private set; }

        /// <summary>
        /// All four conditions must hold. Start and BeginTuneSession set s_world to null, so a
        /// session only becomes active once s_world is set to the world that ZNet has loaded.
        /// </summary>
        public static bool ActiveSession
        {
            get { return IsRunning && s_world != null && ZNet.World == s_world && Alive; }
        }

        public static bool CameraTakeover
        {
            get { return ActiveSession && s_cameraActive; }
        }

        public static Vector3 CameraPosition
        {
            get { return s_cameraPos; }
        }

        /// <summary>
        /// Heartbeat for Alive. It must be called at least every 60 s, or every block that depends
        /// on ActiveSession turns off.
        /// </summary>
        internal static void Tick()
        {
            s_lastTickMs = Environment.TickCount;
        }

        public static bool BlockSaves
        {
            get { return ActiveSession; }
        }

        /// <summary>
        /// Unlike BlockSaves, this block is lifted while s_cacheSave is set.
        /// </summary>
        public static bool BlockWorldSave
        {
            get { return ActiveSession && !s_cacheSave; }
        }

        public static bool BlockCreatures
        {
            get { return ActiveSession && s_creaturesOff; }
        }

        public static bool InTuneSession
        {
            get { return s_tune && ActiveSession; }
        }

        /// <summary>
        /// Also true outside any session while the theater overlay blocks input.
        /// </summary>
        public static bool BlockGameInput
        {
            get { return InTuneSession || Tune.TheaterOverlay.BlocksGameInput; }
        }

        public static bool FreeCursor
        {
            get { return InTuneSession; }
        }

        /// <summary>
        /// Marks a Test and Tune session as running. It passes none of the CanStart checks and
        /// clears s_world, so no blocks apply until the world is assigned. Passing creatures as
        /// false sets s_creaturesOff.
        /// </summary>
        internal static void BeginTuneSession(bool creatures)
        {
            s_creaturesOff = !creatures;
            s_cameraActive = false;
            s_world = null;
            s_tune = true;
            StatusLine = "Starting Test and Tune";
            Tick();
            IsRunning = true;
        }

        /// <summary>
        /// Clears the same fields as Finished but leaves LastResultSummary unchanged.
        /// </summary>
        internal static void EndTuneSession()
        {
            StatusLine = "";
            s_cameraActive = false;
            s_world = null;
            s_creaturesOff = false;
            s_tune = false;
            IsRunning = false;
        }

        public static bool CanStart(out string reason)
        {
            return CanStart(SelectedCompare, out reason);
        }

        public static bool CanStart(CompareMode compare, out string reason)
        {
            // A running tune session gets its own message here, before CanStartCore would report
            // the generic "already running" reason.
            if (s_tune && IsRunning)
            {
                reason = "Test and Tune is running.";
                return false;
            }
            FejdStartup startup = FejdStartup.instance;
            // Turns the live game state into plain flags so the ordered rules in CanStartCore can
            // be checked without the game. Any of Game, ZNet or the local player existing counts
            // as being in a world.
            if (!CanStartCore(Application.isBatchMode, IsRunning, BenchmarkController.IsRunning,
                startup != null, startup != null && startup.m_startingWorld,
                Game.instance != null || ZNet.instance != null || Player.m_localPlayer != null,
                BenchmarkWorld.Conflict, out reason))
            {
                return false;
            }
            // The comparison is only checked after every other rule passes, so its reason shows
            // only when it is the sole obstacle.
            return CompareAvailable(compare, out reason);
        }

        public static bool CompareAvailable(CompareMode compare, out string reason)
        {
            reason = "";
            if (compare == CompareMode.CurrentAndRtLevels && !BasicMode.RtOffered)
            {
                reason = "Ray tracing is not offered here, so the ray tracing comparison cannot run. " +
                    "Pick another comparison.";
            }
            return reason.Length == 0;
        }

        /// <summary>
        /// The first matching rule sets the reason, so the order decides which message is shown.
        /// For example, with a world loaded and no menu showing, the "Leave your world first" text
        /// wins because inWorld is tested before menuShowing. A null or empty conflict passes.
        /// </summary>
        public static bool CanStartCore(bool headless, bool running, bool stressTestRunning,
            bool menuShowing, bool worldLoading, bool inWorld, string conflict, out string reason)
        {
            reason = "";
            if (headless)
            {
                reason = "The world benchmark needs the game client.";
            }
            else if (running)
            {
                reason = "The world benchmark is already running.";
            }
            else if (stressTestRunning)
            {
                reason = "The stress test is running. Wait for it to finish.";
            }
            else if (inWorld)
            {
                reason = "Leave your world first, then start the benchmark from the main menu.";
            }
            else if (!menuShowing)
            {
                reason = "Start the benchmark from the main menu.";
            }
            else if (worldLoading)
            {
                reason = "A world is loading right now.";
            }
            else if (!string.IsNullOrEmpty(conflict))
            {
                reason = conflict;
            }
            return reason.Length == 0;
        }

        /// <summary>
        /// Stores the selections and session flags, then launches the runner. If any CanStart rule
        /// fails, it only logs a warning and leaves the earlier state untouched.
        /// </summary>
        public static void Start(WorldRoute route, CompareMode compare, bool creatures)
        {
            string reason;
            if (!CanStart(compare, out reason))
            {
                Plugin.LogWarning("[WorldBenchmark] Not started: " + reason);
                return;
            }
            SelectedRoute = route;
            SelectedCompare = compare;
            SelectedCreatures = creatures;
            s_creaturesOff = !creatures;
            s_cameraActive = false;
            // A null s_world keeps ActiveSession false until the loaded benchmark world is
            // assigned.
            s_world = null;
            LastResultSummary = "";
            StatusLine = "Starting the world benchmark";
            Tick();
            // IsRunning is set before Launch. If Launch throws, the catch calls Finished, which
            // resets it, so a failed launch never leaves the flag stuck on.
            IsRunning = true;
            try
            {
                WorldBenchmarkRunner.Launch(route, compare, creatures);
                Plugin.LogInfo("[WorldBenchmark] Starting: " + route + " route, " +
                    CompareText(compare) + ", creatures " + (creatures ? "on" : "off") + ".");
            }
            catch (Exception ex)
            {
                Plugin.LogError("[WorldBenchmark] Could not start: " + ex);
                Finished("The world benchmark could not start (see the log).");
            }
        }

        /// <summary>
        /// Resets every session flag and stores the summary, turning null into an empty string.
        /// SelectedRoute, SelectedCompare and s_cacheSave keep their values.
        /// </summary>
        internal static void Finished(string summary)
        {
            LastResultSummary = summary ?? "";
            StatusLine = "";
            s_cameraActive = false;
            s_world = null;
            s_creaturesOff = false;
            s_tune = false;
            IsRunning = false;
        }

        public static bool BenchmarkWorldExists
        {
            get { return BenchmarkWorld.WorldExists; }
        }

        public static void DeleteBenchmarkWorld()
        {
            LastDeleteMessage = BenchmarkWorld.Delete();
            Plugin.LogInfo("[WorldBenchmark] " + LastDeleteMessage);
        }

        /// <summary>
        /// Estimate per round times set count. For example, Full with CurrentAndPresets gives 1900
        /// s times 6 sets = 11400 s for all rounds.
        /// </summary>
        public static string EstimateText(WorldRoute route, CompareMode compare)
        {
            float lap = route == WorldRoute.Quick ? QuickTourSeconds : FullTourSeconds;
            int sets = SetCount(compare);
            if (sets <= 1)
            {
                return "about " + RoutePlan.FormatDuration(lap) + " a round";
            }
            return "about " + RoutePlan.FormatDuration(lap) + " a round, one round per set (" +
                sets.ToString() + " sets: " + RoutePlan.FormatDuration(lap * sets) + " for all of them)";
        }

        /// <summary>
        /// Returns the sets to measure. An unavailable ray tracing comparison or an unknown enum
        /// value falls back to the current settings only, and note explains why; otherwise note
        /// stays empty.
        /// </summary>
        public static List<SettingsSet> SetsFor(CompareMode compare, out string note)
        {
            note = "";
            switch (compare)
            {
                case CompareMode.CurrentOnly:
                    return SettingsSequence.CurrentOnly();
                case CompareMode.CurrentAndPresets:
                    return SettingsSequence.CurrentAndBuiltInPresets();
                case CompareMode.CurrentAndRtLevels:
                    if (!CompareAvailable(compare, out note))
                    {
                        return SettingsSequence.CurrentOnly();
                    }
                    return RtLevelSets();
                default:
                    note = "The comparison \"" + compare + "\" is not available in this build, so the " +
                        "current settings are measured.";
                    return SettingsSequence.CurrentOnly();
            }
        }

        /// <summary>
        /// Snapshots every config entry in the section that holds RtSunShadows when the list is
        /// built. The "current" set restores those values, and each later set applies one ray
        /// tracing level. Every apply runs inside WritingSettings.
        /// </summary>
        internal static List<SettingsSet> RtLevelSets()
        {
            List<KeyValuePair<ConfigEntryBase, object>> kept = new List<KeyValuePair<ConfigEntryBase, object>>();
            string graphicsSection = GraphicsConfig.RtSunShadows.Definition.Section;
            foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> pair in Plugin.Instance.Config)
            {
                if (pair.Key.Section == graphicsSection)
                {
                    kept.Add(new KeyValuePair<ConfigEntryBase, object>(pair.Value, pair.Value.BoxedValue));
                }
            }
            List<SettingsSet> sets = new List<SettingsSet>();
            sets.Add(new SettingsSet("current", delegate
            {
                WritingSettings(delegate
                {
                    PutBack(kept);
                });
            }));
            foreach (BasicMode.RtLevel level in BasicMode.Levels)
            {
                // A local copy gives each delegate its own level instead of relying on how the
                // loop variable is captured.
                BasicMode.RtLevel captured = level;
                sets.Add(new SettingsSet(RtSetName(captured), delegate
                {
                    WritingSettings(delegate
                    {
                        BasicMode.ApplyRtLevel(captured);
                    });
                }));
            }
            return sets;
        }

        /// <summary>
        /// Adds the "ray tracing " prefix only when the label contains neither "RT" nor "ray",
        /// ignoring case. "High" becomes "ray tracing High", while "RT Ultra" stays as it is.
        /// </summary>
        internal static string RtSetName(BasicMode.RtLevel level)
        {
            string label = BasicMode.Label(level);
            if (label.IndexOf("RT", StringComparison.OrdinalIgnoreCase) < 0 &&
                label.IndexOf("ray", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return "ray tracing " + label;
            }
            return label;
        }

        /// <summary>
        /// Writes back only entries whose current value differs from the snapshot; object.Equals
        /// also handles null values on either side.
        /// </summary>
        private static void PutBack(List<KeyValuePair<ConfigEntryBase, object>> kept)
        {
            foreach (KeyValuePair<ConfigEntryBase, object> pair in kept)
            {
                if (!object.Equals(pair.Key.BoxedValue, pair.Value))
                {
                    pair.Key.BoxedValue = pair.Value;
                }
            }
        }

        /// <summary>
        /// Pairs BeginPresetWrite with EndPresetWrite even when write throws.
        /// </summary>
        private static void WritingSettings(Action write)
        {
            GraphicsConfig.BeginPresetWrite();
            try
            {
                write();
            }
            finally
            {
                GraphicsConfig.EndPresetWrite();
            }
        }

        /// <summary>
        /// Number of sets used for estimates. It must match what SetsFor returns: the ray tracing
        /// comparison counts 1 plus one set per level when offered, and 1 otherwise, as in the
        /// SetsFor fallback.
        /// </summary>
        public static int SetCount(CompareMode compare)
        {
            switch (compare)
            {
                case CompareMode.CurrentAndPresets:
                    return 6;
                case CompareMode.CurrentAndRtLevels:
                    return BasicMode.RtOffered ? 1 + BasicMode.Levels.Length : 1;
                default:
                    return 1;
            }
        }

        public static string CompareText(CompareMode compare)
        {
            switch (compare)
            {
                case CompareMode.CurrentOnly:
                    return "current settings";
                case CompareMode.CurrentAndPresets:
                    return "current settings and each built-in preset";
                case CompareMode.CurrentAndRtLevels:
                    return "current settings and each ray tracing level";
                default:
                    return "current settings (the comparison \"" + compare +
                        "\" is not available in this build)";
            }
        }

        /// <summary>
        /// Returns null when there is nothing wrong, including when ZNet is absent; otherwise it
        /// returns the first problem found, with a foreign world checked before server mode, an
        /// open server and connected peers.
        /// </summary>
        public static string EvaluateSession(bool znetPresent, bool isServer,
            bool openServer, int peers, bool ourWorld)
        {
            if (!znetPresent)
            {
                return null;
            }
            if (!ourWorld)
            {
                return "A different world was loaded than the benchmark world.";
            }
            if (!isServer)
            {
                return "The session is not a local single-player session.";
            }
            if (openServer)
            {
                return "The server was opened.";
            }
            if (peers > 0)
            {
                return "Another player is connected.";
            }
            return null;
        }

        public static string LastResultSummary { get; private set; } = "";
        public static string StatusLine { get; internal set; } = "";
        public static string LastDeleteMessage { get; private set; } = "";

        public static WorldRoute SelectedRoute = WorldRoute.Quick;
        public static CompareMode SelectedCompare = CompareMode.CurrentOnly;

        /// <summary>
        /// World the session is bound to; ActiveSession compares it with ZNet.World.
        /// </summary>
        internal static World s_world;
        internal static bool s_cameraActive;
        internal static Vector3 s_cameraPos;
        internal static bool s_creaturesOff;
        internal static bool s_tune;
        /// <summary>
        /// Environment.TickCount of the last Tick, read by Alive.
        /// </summary>
        internal static int s_lastTickMs;
        internal static bool s_cacheSave;

        /// <summary>
        /// Seconds per round used by EstimateText for the Quick and Full routes.
        /// </summary>
        public const float QuickTourSeconds = 1100f;
        public const float FullTourSeconds = 1900f;
    }

    /// <summary>
    /// Component that flies and measures the benchmark. The FlyRunner base drives the coroutine,
    /// and this class supplies the content, the end hooks and the closing summary.
    /// </summary>
    internal sealed class WorldBenchmarkRunner : FlyRunner
    {
        private WorldRoute m_route;
        private CompareMode m_compare;
        private bool m_creatures;
        private TourPlan m_plan;
        private List<SettingsSet> m_sets;
        private RunRecorder m_recorder;
        private RouteScript m_script;
        /// <summary>
        /// Result count at the end of the last finished round; BeforeEnd subtracts it to find the
        /// rows of an unfinished round.
        /// </summary>
        private int m_passesInFinishedRounds;
        /// <summary>
        /// Latest text returned by m_recorder.Finish; Ended passes it on as the summary.
        /// </summary>
        private string m_summary = "";

        /// <summary>
        /// Allows only one runner at a time through s_instance. The host survives scene loads
        /// through DontDestroyOnLoad, and the route and options are set before StartDriver begins
        /// the run.
        /// </summary>
        public static void Launch(WorldRoute route, CompareMode compare, bool creatures)
        {
            if (s_instance != null)
            {
                throw new InvalidOperationException("A world benchmark runner exists already.");
            }
            GameObject host = new GameObject("GraphicsOverdrive.WorldBenchmark");
            UnityEngine.Object.DontDestroyOnLoad(host);
            WorldBenchmarkRunner runner = host.AddComponent<WorldBenchmarkRunner>();
            s_instance = runner;
            runner.m_route = route;
            runner.m_compare = compare;
            runner.m_creatures = creatures;
            runner.StartDriver();
        }

        protected override string Tag { get { return "WorldBenchmark"; } }
        protected override string Title { get { return "World benchmark"; } }
        protected override string Subject { get { return "The world benchmark"; } }
        protected override bool EscapeStops { get { return true; } }
        protected override bool CreaturesOn { get { return m_creatures; } }

        protected override System.Collections.IEnumerator RunContent()
        {
            bool includeThunder = WorldBenchmark.EffectiveIncludeThunder;
            if (WorldBenchmark.IncludeThunder && !includeThunder)
            {
                Info("\"Reduce flashing lights\" is on in the game's settings: the thunder weathers " +
                    "are left out.");
            }
            // The tour is planned from the local player's ground position, or from the world
            // origin when there is no player.
            Vector3 from = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
            float planStarted = Time.realtimeSinceStartup;
            m_plan = GameRoute.PlanTour(m_route, new Vector2(from.x, from.z));
            Info("Planned the " + m_route + " tour in " + (Time.realtimeSinceStartup - planStarted).ToString("F1") + " s.");
            string note;
            m_sets = WorldBenchmark.SetsFor(m_compare, out note);
            if (note.Length > 0)
            {
                Warn(note);
            }
            // A null or empty list from SetsFor still yields one current-settings set, so the
            // script always has something to measure.
            if (m_sets == null || m_sets.Count == 0)
            {
                m_sets = SettingsSequence.CurrentOnly();
            }
            Info(m_plan.Describe());
            // With no track or no sections, m_failure is set and the coroutine ends; Finish then
            // reports the failure text.
            if (m_plan.Track == null || m_plan.Sections.Count == 0)
            {
                m_failure = "No part of the benchmark world could be used for the tour.";
                yield break;
            }
            BuildShowcase(m_plan);
            string subject = m_route + " tour, " + WorldBenchmark.CompareText(m_compare) +
                ", creatures " + (m_creatures ? "on" : "off") + ", round after round until Esc";
            m_recorder = new RunRecorder("world", subject);
            AddRunNotes();
            m_script = new RouteScript(this, m_plan, m_sets, m_recorder, includeThunder);
            // Snapshot of the settings taken just before the rounds start changing them.
            m_held = SettingsSequence.Snapshot();
            // Forwards each step of the script so the base driver runs them; RoundFinished is
            // called after each completed round.
            foreach (object step in m_script.RunRounds(RoundFinished))
            {
                yield return step;
            }
        }

        /// <summary>
        /// Round numbers are zero-based and shown plus one. Results are written after every round
        /// so a later stop keeps them. If a write fails, it only warns, and m_summary keeps the
        /// previous text.
        /// </summary>
        private void RoundFinished(int round)
        {
            m_passesInFinishedRounds = m_recorder.Results.Count;
            m_recorder.AddNote("Round " + (round + 1).ToString() + " finished: " + m_plan.Legs.Count.ToString() +
                " segments flown, " + m_recorder.Results.Count.ToString() + " rows measured so far.");
            try
            {
                m_summary = m_recorder.Finish();
            }
            catch (Exception ex)
            {
                Warn("writing the results of round " + (round + 1).ToString() + " failed: " + ex.GetType().Name +
                    ": " + ex.Message);
            }
            Info("Round " + (round + 1).ToString() + " finished; the results so far are in " + m_recorder.Folder + ".");
        }

        private void AddRunNotes()
        {
            RunRecorder notes = m_recorder;
            notes.AddNote("World: GO Benchmark (seed GOTour013), a local single-player world that is never saved; the server was not opened.");
            notes.AddNote("Tour: " + m_route + ", " + m_plan.Sections.Count.ToString() + " biome sections and the transits between them, " +
                (m_plan.Length / 1000f).ToString("F1") + " km, " + RoutePlan.FormatDuration(m_plan.TotalSeconds) + " a round at 1x; " +
                m_sets.Count.ToString() + " settings set(s), one per round; creatures " + (m_creatures ? "on" : "off") + ".");
            notes.AddNote("The camera flies one closed line from biome to biome without a cut, round after round until Esc. Each row is a stretch of it (a section of a biome, or a transit between two); only frames flown at 1x on the tour count (not while slowing for zones that were loading, or in the 1.5 s after).");
            notes.AddNote("With several sets the set changes once per round at the tour's start (A B C, then C B A) behind a short fade; the weather of the sections moves on every " +
                (m_sets.Count > 1 ? "forward and backward pass over the sets" : "round") + ", so the sets are compared on the same weather.");
            notes.AddNote(WorldBenchmark.EffectiveIncludeThunder
                ? "Thunder weathers are included."
                : (WorldBenchmark.IncludeThunder
                    ? "Thunder weathers were left out because \"Reduce flashing lights\" is on in the game's settings."
                    : "Thunder weathers (the game's lightning flashes) were left out."));
            foreach (string note in m_plan.Notes)
            {
                notes.AddNote("Tour: " + note);
            }
            // The simulation distance note is optional; any exception while reading it just leaves
            // the note out.
            try
            {
                SimulationDistance distance = ZoneSystem.instance.m_simulationDistance;
                notes.AddNote("Game simulation distance: near " + distance.NearSimulationDistance +
                    ", far " + distance.FarSimulationDistance + (distance.IsClassic ? " (classic)" : "") +
                    "; it sets how much of the world is loaded around the camera.");
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Adds closing notes and writes the results, and does nothing when no row was measured.
        /// For example, 40 rows after 2 finished rounds and 47 rows now give 7 pending rows and a
        /// note that the run stopped inside round 3.
        /// </summary>
        protected override void BeforeEnd()
        {
            if (m_recorder == null || m_recorder.Results.Count == 0)
            {
                return;
            }
            int roundsFinished = m_script != null ? m_script.RoundsFinished : 0;
            int passesTotal = m_script != null ? m_script.PassesTotal : 0;
            int pendingPasses = m_recorder.Results.Count - m_passesInFinishedRounds;
            if (m_script != null && m_script.Emergencies > 0)
            {
                m_recorder.AddNote("FAILURE: the zones ahead did not load in time " + m_script.Emergencies +
                    " time(s); the tour skipped ahead behind a fade each time (the only cuts of this run).");
            }
            if (roundsFinished == 0)
            {
                m_recorder.AddNote("No round finished: the run stopped after " + m_recorder.Results.Count +
                    " of " + passesTotal + " segments of the first round. Those rows are in results.csv.");
            }
            else if (pendingPasses > 0)
            {
                m_recorder.AddNote(roundsFinished + " round(s) finished. The run stopped inside round " +
                    (roundsFinished + 1) + ": its " + pendingPasses + " finished rows are in results.csv too.");
            }
            m_summary = m_recorder.Finish();
        }

        protected override void Ended()
        {
            string summary = m_summary ?? "";
            Plugin.LogInfo(summary.Length > 0 ? "[WorldBenchmark] " + summary : "[WorldBenchmark] No segments were measured.");
            Finish(summary);
        }

        /// <summary>
        /// Chooses the final line by priority: a failure first, then an abort, then a normal
        /// finish. An abort after 12 passes with no finished round keeps the summary and mentions
        /// those 12 passes.
        /// </summary>
        private void Finish(string summary)
        {
            int roundsFinished = m_script != null ? m_script.RoundsFinished : 0;
            int pointsMeasured = m_recorder != null ? m_recorder.Results.Count : 0;
            string line;
            if (m_failure != null)
            {
                line = (summary.Length > 0 ? summary + "\n" : "") + "The world benchmark stopped: " + m_failure;
            }
            else if (m_abort != null)
            {
                if (pointsMeasured == 0)
                {
                    line = "The world benchmark was stopped before anything was measured.";
                }
                else if (roundsFinished == 0)
                {
                    line = summary + "\nStopped early: " + m_abort + " No round finished; the " +
                        pointsMeasured + " passes measured so far were kept.";
                }
                else
                {
                    line = summary + "\nStopped early: " + m_abort + " " + roundsFinished +
                        " round(s) finished; the results so far were kept.";
                }
            }
            else
            {
                line = summary.Length > 0 ? summary : "The world benchmark finished, but nothing was measured.";
            }
            WorldBenchmark.Finished(line);
        }

        /// <summary>
        /// Used when the host is destroyed instead of ending normally; it clears the session state
        /// with a fixed message.
        /// </summary>
        protected override void EndedByDestroy()
        {
            WorldBenchmark.Finished("The world benchmark was interrupted.");
        }
    }
}
