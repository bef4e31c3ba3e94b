/*
 * Collects frame times from a fly-by tour and files them by route segment and by set of settings,
 * so the settings at entry can be compared with the settings now. Frame is the only feed. It
 * advances a session clock, fills a rolling window and a graph ring, times segment visits, drives
 * the hold-key switch and the tuner, then adds the frame to the current settings' column once the
 * settings have settled. Each column is named by a fingerprint hashed from every non-ignored
 * config entry; config events only mark that fingerprint dirty, and it is recomputed lazily. All
 * state is static and shared. A session begins on first use and ends when the tour session goes
 * inactive, and the numbers are kept for a restart in a stash and written to CSV after each loop.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;
using GraphicsOverdrive.Benchmark;

namespace GraphicsOverdrive.Tune
{
    public static class TuneStats
    {
        public const float WindowSeconds = 5f;
        public const int GraphFrames = 512;
        private const int WindowCapacity = 16384;
        /// <summary>
        /// A cell needs at least this many frames before HasNumbers counts its segment as measured.
        /// </summary>
        private const int MinCellFrames = 10;
        /// <summary>
        /// SpellOut names at most this many differing settings in a column label and sums up the
        /// rest as "+N more".
        /// </summary>
        private const int MaxLabelKeys = 12;
        /// <summary>
        /// Seconds of counted frames between two samples of the VRAM, ray tracing and frame
        /// generation figures in AddToTable.
        /// </summary>
        private const float FigureInterval = 0.25f;
        private const string StashKey = "stats";

        /// <summary>
        /// Seconds after a fingerprint change during which Frame keeps frames out of the table, so
        /// frames right after a change do not land in the new column.
        /// </summary>
        internal static float ChangeSettleSeconds = 0.25f;
        internal static float WindowRefreshSeconds = 0.1f;
        internal static float TableRefreshSeconds = 0.2f;
        /// <summary>
        /// Minimum session-clock gap between two hold switches. The longer one below applies when a
        /// brightness-changing knob was switched.
        /// </summary>
        internal static float HoldIntervalSeconds = 0.5f;
        internal static float HoldIntervalBrightnessSeconds = 1f;
        /// <summary>
        /// Seconds per segment that LoopSeconds assumes when there is neither a planned nor a
        /// measured round.
        /// </summary>
        internal const float SecondsPerSegmentGuess = 12f;
        /// <summary>
        /// Seconds that SecondsToFullRound charges for the segment being flown, which is already
        /// under way.
        /// </summary>
        internal const float CurrentSegmentFillSeconds = 2f;

        private static readonly RollingWindow s_window =
            new RollingWindow(WindowSeconds, WindowCapacity);

        /// <summary>
        /// Last GraphFrames frame times in milliseconds, since Frame stores dt * 1000.
        /// </summary>
        private static readonly FloatRing s_ring = new FloatRing(GraphFrames);
        /// <summary>
        /// Shared scratch buffer lent to every TuneCell.Refresh call in this class.
        /// </summary>
        private static readonly float[] s_scratch = new float[2048];
        private static readonly TuneTableCore s_core = new TuneTableCore();
        /// <summary>
        /// Saved milliseconds per setting, keyed like IdOf as section and key joined by a newline.
        /// Filled by RecordCost and by the stash.
        /// </summary>
        private static readonly Dictionary<string, float> s_costs =
            new Dictionary<string, float>(StringComparer.Ordinal);

        /// <summary>
        /// Session clock in seconds, summed only from accepted frame deltas. Throttles, visits and
        /// loop timing all read this clock, not wall time.
        /// </summary>
        private static double s_clock;
        private static bool s_begun;
        private static bool s_sessionWasActive;
        private static bool s_windowDirty = true;
        /// <summary>
        /// Starting at -1e9 lets the first RefreshWindow call pass its throttle. The same start
        /// value is used for s_tableAt and s_nextSwitchAt.
        /// </summary>
        private static double s_windowAt = -1e9;
        private static bool s_stashDirty;
        private static float s_target;
        private static float s_fps;
        private static float s_frameMs;
        private static float s_low1;
        private static float s_low01;
        private static ConfigFile s_config;

        private struct FpEntry
        {
            public ConfigEntryBase Entry;
            public string Section;
            public string Key;
            public string Id;
            public TuneEntryKind Kind;
        }

        /// <summary>
        /// s_entries, s_effective and s_entryValues are parallel arrays sorted by Id. Index i
        /// refers to the same setting in each, and Hash and SpellOut rely on that.
        /// </summary>
        private static FpEntry[] s_entries = new FpEntry[0];
        /// <summary>
        /// Config count at the last BuildEntries, or -1 without a config. A different count makes
        /// RecomputeFingerprint and SwitchToEntry rebuild the entries.
        /// </summary>
        private static int s_entriesFor = -1;
        /// <summary>
        /// Value each entry is counted under: the live value, except that a restart-only setting
        /// keeps the value carried over from the previous build.
        /// </summary>
        private static string[] s_effective = new string[0];
        private static string[] s_entryValues = new string[0];
        private static bool s_fpDirty = true;
        private static string s_nowFp = "";
        private static string s_entryFp = "";
        /// <summary>
        /// Seconds since the fingerprint last changed. 1e6 stands for long settled, so frames count
        /// at once.
        /// </summary>
        private static float s_sinceChange = 1e6f;
        /// <summary>
        /// Cached column of s_nowFp; it is dropped whenever the fingerprint or the entries change.
        /// </summary>
        private static TuneColumn s_nowColumn;

        private static readonly List<TuneSegmentRow> s_rows = new List<TuneSegmentRow>();
        /// <summary>
        /// Rows are kept per segment index and reused, so the list behind Table holds the same row
        /// objects from one refresh to the next.
        /// </summary>
        private static readonly Dictionary<int, TuneSegmentRow> s_rowBySegment =
            new Dictionary<int, TuneSegmentRow>();
        private static readonly List<int> s_order = new List<int>();
        private static string[] s_routeNames = new string[0];
        /// <summary>
        /// Segment count of the core at the last BuildOrder; a different count forces the order to
        /// be rebuilt.
        /// </summary>
        private static int s_orderSegments = -1;
        private static bool s_tableDirty = true;
        private static double s_tableAt = -1e9;
        /// <summary>
        /// Last segment object seen by AddToTable and its index, so a run of frames in one segment
        /// skips the name lookup.
        /// </summary>
        private static SegmentInfo s_lastSegment;
        private static int s_lastSegmentIndex = -1;

        private static float s_figureClock;
        private static long s_counted;
        private static bool s_keyHeld;
        private static bool s_showing;
        private static bool s_appliedBrightness;
        private static double s_nextSwitchAt = -1e9;
        /// <summary>
        /// Each entry switched by the hold, with its boxed value from before the switch; SwitchBack
        /// puts these values back.
        /// </summary>
        private static readonly List<KeyValuePair<ConfigEntryBase, object>> s_applied =
            new List<KeyValuePair<ConfigEntryBase, object>>();

        /// <summary>
        /// Accepted round length in seconds, or zero before one is measured. s_loopOutliers counts
        /// rejected off rounds in a row, and s_lastLoopAt is the clock at the last completed loop,
        /// -1 before the first.
        /// </summary>
        private static float s_loopSeconds;
        private static int s_loopOutliers;
        private static double s_lastLoopAt = -1;

        /// <summary>
        /// Seconds spent in each segment, set by EndVisit when a visit steps on to the next route
        /// segment.
        /// </summary>
        private static readonly Dictionary<string, float> s_segSeconds =
            new Dictionary<string, float>(StringComparer.Ordinal);
        /// <summary>
        /// Name, start clock and counted seconds of the segment visit in progress; the name is null
        /// before the first visit.
        /// </summary>
        private static string s_visitName;
        private static double s_visitStart;
        private static double s_visitCounted;

        /// <summary>
        /// Folder returned by TuneCsv and restored from the stash, so later writes reuse it.
        /// </summary>
        private static string s_folder = "";

        // Feed

        public static void Frame(float unscaledDeltaTime, SegmentInfo segment, bool counts)
        {
            float dt = unscaledDeltaTime;
            // Rejects zero, negative, NaN and infinite deltas; the negated comparison is also true
            // for NaN. Such a frame adds nothing, not even clock time.
            if (!(dt > 0f) || float.IsInfinity(dt))
            {
                return;
            }

            // The first accepted frame starts the session, so hooks, entries and the fingerprint
            // exist before the steps below read them.
            if (!s_begun)
            {
                BeginSession();
            }

            // The clock advances before TrackVisit, which subtracts dt to get the start of this
            // frame.
            s_clock += dt;
            s_window.Add(dt);
            s_windowDirty = true;
            s_ring.Add(dt * 1000f);
            TrackVisit(segment, dt, counts);

            // The hold always runs before the observation below: this frame belongs to what the key display
            // shows, not to the settings.
            PumpHold();

            // The tuner writes settings, so it runs after the hold and before the observation: a frame belongs
            // to the numbers of the settings it ran under.
            AutoTune.Tick(dt);

            // Config events only raise the flag. The hash is taken here, after the hold and the
            // tuner may have written settings during this frame.
            if (s_fpDirty)
            {
                RecomputeFingerprint();
            }

            // RecomputeFingerprint zeroes this on a change, so the frame that sees the change
            // already counts toward the settle time.
            s_sinceChange += dt;

            // Frames off the route, in uncounted stretches, or within ChangeSettleSeconds of a
            // change still feed the window, the graph and the visit timing above, but not the
            // table.
            if (!counts || segment == null || s_sinceChange < ChangeSettleSeconds)
            {
                return;
            }

            AddToTable(dt, segment);
        }

        /// <summary>
        /// Each read may recompute the windowed figures. Between refreshes the four properties
        /// return one cached snapshot.
        /// </summary>
        public static float Fps { get { RefreshWindow(); return s_fps; } }
        public static float FrameMs { get { RefreshWindow(); return s_frameMs; } }
        public static float Low1Fps { get { RefreshWindow(); return s_low1; } }
        public static float Low01Fps { get { RefreshWindow(); return s_low01; } }
        public static long CountedFrames { get { return s_counted; } }

        public static int CopyFrameTimes(float[] into)
        {
            return s_ring.CopyOldestFirst(into);
        }

        /// <summary>
        /// An explicit target above zero wins. Otherwise the display rate is used if it reads 20 Hz
        /// or more: a 144 Hz display gives 144, while a failing or sub-20 reading gives 60. Setting
        /// zero or less returns to this fallback.
        /// </summary>
        public static float TargetFps
        {
            get
            {
                if (s_target > 0f)
                {
                    return s_target;
                }

                int hz;
                try { hz = TuneSeams.DisplayHz(); }
                catch (Exception) { hz = 0; }
                return hz >= 20 ? hz : 60f;
            }
            set { s_target = value; }
        }

        public static IReadOnlyList<TuneSegmentRow> Table
        {
            get
            {
                // The fingerprint is recomputed only once a session has begun, so reading the
                // table never starts one. Rows rebuild only after new data or a change, and at
                // most every TableRefreshSeconds of session clock.
                if (s_fpDirty && s_begun) RecomputeFingerprint();
                if (s_tableDirty && s_clock - s_tableAt >= TableRefreshSeconds) RefreshTable();
                return s_rows;
            }
        }

        /// <summary>
        /// Null when the entry is null or no cost has been recorded or restored for it.
        /// </summary>
        public static float? CostMs(ConfigEntryBase entry)
        {
            float ms;
            return entry != null && s_costs.TryGetValue(IdOf(entry), out ms) ? (float?)ms : null;
        }

        /// <summary>
        /// Records the key state and tries to switch at once. PumpHold in Frame retries each frame,
        /// so a switch blocked by the interval happens later.
        /// </summary>
        public static void HoldBefore(bool held)
        {
            s_keyHeld = held;
            PumpHold();
        }

        public static bool ShowingBefore { get { return s_showing; } }

        public static double Clock { get { return s_clock; } }

        public static string Fingerprint
        {
            get
            {
                // Begins the session if needed, so the hash covers the hooked config and its
                // entries.
                EnsureBegun();
                if (s_fpDirty) RecomputeFingerprint();
                return s_nowFp;
            }
        }

        /// <summary>
        /// Hash of the entry values fixed by BuildEntries. Values carry over by Id, so it changes
        /// only when a rebuild adds or drops entries.
        /// </summary>
        public static string EntryFingerprint { get { EnsureBegun(); return s_entryFp; } }

        /// <summary>How long one round of the tour takes: read from the plan, measured from one loop to the
        /// next, or guessed from the number of segments, and two minutes without a route.</summary>
        public static float LoopSeconds
        {
            get
            {
                // Example: with no plan and no measured loop, a route of 10 segments gives 120 s,
                // and no route also gives 120 s.
                float planned = PlanRoundSeconds();
                if (planned > 1f) return planned;
                if (s_loopSeconds > 1f) return s_loopSeconds;

                int segments = RouteCount();
                return segments > 0 ? segments * SecondsPerSegmentGuess : 120f;
            }
        }

        private static float PlanRoundSeconds()
        {
            // A failing plan lookup counts as zero, which LoopSeconds treats as no plan because it
            // needs more than 1 s.
            try { return TuneSeams.RoundSeconds(); }
            catch (Exception) { return 0f; }
        }

        public static string ResultsFolder { get { return s_folder; } }

        public static bool HasFullLoop(string fingerprint)
        {
            // True only for a non-empty route where the fingerprint's column has at least
            // MinCellFrames frames in every route segment. An unknown fingerprint or no route
            // gives false.
            IReadOnlyList<SegmentInfo> route = Route();
            if (route == null || route.Count == 0) return false;

            TuneColumn column = s_core.Find(fingerprint);
            if (column == null) return false;

            foreach (SegmentInfo info in route)
            {
                if (!HasNumbers(column, info.Name)) return false;
            }
            return true;
        }

        private static bool HasNumbers(TuneColumn column, string segmentName)
        {
            if (column == null) return false;
            TuneCell cell = column.Cell(s_core.SegmentIndexOf(segmentName), false);
            if (cell == null || !cell.HasData) return false;
            // The cell is refreshed with the shared scratch buffer before its frame count is
            // compared.
            cell.Refresh(s_scratch);
            return cell.Frames >= MinCellFrames;
        }

        public static int SegmentsWithNumbers(string fingerprint, out int total)
        {
            IReadOnlyList<SegmentInfo> route = Route();
            // total is the route length, zero without a route. A missing column makes each
            // HasNumbers false, so the result is 0 of total.
            total = route == null ? 0 : route.Count;
            if (total == 0) return 0;

            TuneColumn column = s_core.Find(fingerprint);
            int have = 0;
            foreach (SegmentInfo info in route)
            {
                if (HasNumbers(column, info.Name)) have++;
            }
            return have;
        }

        /// <summary>Seconds of fly-by the row still needs for complete numbers, counting the segment in
        /// progress for what is left of it: zero once HasFullLoop says so. Segments not yet timed share what
        /// is left of the round.</summary>
        public static float SecondsToFullRound(string fingerprint)
        {
            IReadOnlyList<SegmentInfo> route = Route();
            if (route == null || route.Count == 0) return 0f;

            TuneColumn column = s_core.Find(fingerprint);

            // Holds the length of a whole round, from LoopSeconds, not a per-segment figure.
            float perSegment = LoopSeconds;
            float known = 0f;
            int unknown = 0;

            foreach (SegmentInfo info in route)
            {
                float seconds = SegmentSeconds(info.Name);
                if (seconds > 0f) known += seconds;
                else unknown += 1;
            }

            // Untimed segments share what the timed ones leave of the round, with at least 5 s
            // each. Round 120 s, timed 20 + 30 s, three untimed: max(70, 15) / 3 ≈ 23.3 s each.
            // With a 30 s round instead: max(-20, 15) / 3 = 5 s each.
            float guess = unknown > 0
                ? Math.Max(perSegment - known, unknown * 5f) / unknown
                : 0f;

            float missing = 0f;
            foreach (SegmentInfo info in route)
            {
                if (HasNumbers(column, info.Name)) continue;

                // The segment being flown is charged only CurrentSegmentFillSeconds, since the
                // fly-by is already in it.
                if (string.Equals(info.Name, s_visitName, StringComparison.Ordinal))
                {
                    missing += CurrentSegmentFillSeconds;
                }
                else
                {
                    float seconds = SegmentSeconds(info.Name);
                    missing += seconds > 0f ? seconds : guess;
                }
            }

            return missing;
        }

        /// <summary>What the fly-by spends in a segment, or zero while it has not been timed this session. A
        /// segment is timed when the fly-by leaves it for the next segment of the route.</summary>
        public static float SegmentSeconds(string segmentName)
        {
            float seconds;
            return segmentName != null && s_segSeconds.TryGetValue(segmentName, out seconds) ? seconds : 0f;
        }

        /// <summary>
        /// Visits are tracked by name. A new name ends the previous visit at the start of this
        /// frame and opens a new one there. counts only feeds the counted seconds, so uncounted
        /// frames still lengthen the visit.
        /// </summary>
        private static void TrackVisit(SegmentInfo segment, float dt, bool counts)
        {
            if (segment == null)
            {
                return; // a break or a level load: neither ends nor runs the current visit
            }

            if (!string.Equals(segment.Name, s_visitName, StringComparison.Ordinal))
            {
                if (s_visitName != null)
                {
                    // s_clock - dt is the start of this frame, which already belongs to the new
                    // segment.
                    EndVisit(segment.Name, s_clock - dt);
                }

                s_visitName = segment.Name;
                s_visitStart = s_clock - dt;
                s_visitCounted = 0d;
            }

            if (counts)
            {
                s_visitCounted += dt;
            }
        }

        private static void EndVisit(string nextName, double at)
        {
            double seconds = at - s_visitStart;

            // A visit that is too short, or one with too many uncounted seconds, says nothing about the segment.
            if (seconds < 5.0 || s_visitCounted < seconds - 6.0) return;

            // Only a step to the next segment of the route times the one left.
            IReadOnlyList<SegmentInfo> route = Route();
            if (route == null || route.Count < 2) return;

            int from = -1, to = -1;
            for (int i = 0; i < route.Count; i++)
            {
                if (string.Equals(route[i].Name, s_visitName, StringComparison.Ordinal)) from = i;
                if (string.Equals(route[i].Name, nextName, StringComparison.Ordinal)) to = i;
            }

            // The modulo lets the last segment be timed when the tour wraps to the first. A jump,
            // a step back or an unknown name leaves any earlier time in place. A name listed twice
            // in the route uses its last position.
            if (from >= 0 && to == (from + 1) % route.Count)
            {
                s_segSeconds[s_visitName] = (float)seconds;
            }
        }

        /// <summary>The rows of a comparison of two settings sets, before and now, in route order: one row per
        /// segment for both, whether or not a set has numbers there.</summary>
        public static IReadOnlyList<TuneSegmentRow> Compare(string beforeFingerprint, string afterFingerprint)
        {
            // Builds fresh rows instead of reusing the cached Table rows. The before set fills the
            // Entry fields and the after set the Now fields, which MarkSlowest reads. An unknown
            // fingerprint leaves its side of each row at zero.
            List<TuneSegmentRow> rows = new List<TuneSegmentRow>();
            // BuildOrder registers every route segment in the core, so each one gets a row even
            // before any frame was seen there.
            BuildOrder();

            TuneColumn before = s_core.Find(beforeFingerprint);
            TuneColumn after = s_core.Find(afterFingerprint);

            foreach (int segmentIndex in s_order)
            {
                TuneSegmentRow row = new TuneSegmentRow();
                FillIdentity(row, segmentIndex);
                FillRow(row, before == null ? null : before.Cell(segmentIndex, false),
                    after == null ? null : after.Cell(segmentIndex, false));
                rows.Add(row);
            }

            MarkSlowest(rows);
            return rows;
        }

        public static void Pin(string fingerprint, bool pinned)
        {
            s_core.Pin(fingerprint, pinned);
        }

        // Classification

        /// <summary>How the comparison and the tool treat a setting.</summary>
        public static TuneEntryKind KindOf(string section, string key)
        {
            // Checked first: a setting that only takes effect on the next start is restart-only here too.
            if (TuneFlow.NeedsRestart(section, key, "a", "b", true))
            {
                return TuneEntryKind.RestartOnly;
            }

            // The performance HUD and overlay sections, and the listed master keys, stay out of
            // the fingerprint and are never switched by the hold. Any section or key not listed is
            // live.
            switch (section)
            {
                case "1 - Performance HUD":
                case "9 - Overlay":
                    return TuneEntryKind.Ignored;

                case "0 - Master":
                    if (key == "CurrentPreset" || key == "ResolutionPresetsMap"
                        || key == "AutoApplyResolutionPresets" || key == "MenuMode"
                        || key == "FollowUpdatedDefaults" || key == "VerboseLogging")
                    {
                        return TuneEntryKind.Ignored;
                    }
                    return TuneEntryKind.Live;

                case "6 - Resolution & AA":
                    // A live change reworks every texture, a long hitch that would fake the worst frames of
                    // every segment.
                    if (key == "TextureSaver" || key == "TextureSaverMinSize"
                        || key == "TextureSaverQuality")
                    {
                        return TuneEntryKind.RestartOnly;
                    }
                    return TuneEntryKind.Live;

                default:
                    return TuneEntryKind.Live;
            }
        }

        // Session

        public static void BeginSession()
        {
            if (s_begun) return;
            s_begun = true;
            // Remembers whether the tour session was active, so OnSessionChanged can tell an end
            // from a start.
            s_sessionWasActive = SessionActive();

            AutoTuneLocks.Reset();

            // Hook comes first because it fetches the config that BuildEntries reads; without a
            // config the fingerprint covers no entries.
            Hook();
            BuildEntries();
            // Loaded after BuildEntries, since it pins the column whose fingerprint matches the
            // entry fingerprint set there.
            LoadStash();
            RecomputeFingerprint();
            // RecomputeFingerprint just zeroed the settle timer when the hash moved off the empty
            // start value, so it is reset here and the first frames count at once.
            s_sinceChange = 1e6f;

            try { TuneCsv.Begin("Test and Tune session", s_folder); }
            catch (Exception ex) { Plugin.LogWarning("[Tune] The results file could not be prepared: " + ex.Message); }
        }

        public static void EndSession()
        {
            if (!s_begun) return;
            // Switched settings are put back before the last write and before unhooking. Unlike
            // Reset, this keeps the collected numbers in memory.
            ReleaseHold();

            try { WriteCsv(); }
            catch (Exception ex) { Plugin.LogWarning("[Tune] The last results could not be written: " + ex.Message); }

            Unhook();
            s_begun = false;
        }

        public static void Reset()
        {
            // Drops everything the session gathered, including the results state in TuneCsv. The
            // stash kept for restarts is not written here.
            ReleaseHold();
            Unhook();
            s_begun = false;

            s_core.Clear();
            s_costs.Clear();
            s_rows.Clear();
            s_rowBySegment.Clear();
            s_order.Clear();
            s_routeNames = new string[0];
            s_orderSegments = -1;

            s_window.Clear();
            s_ring.Clear();
            s_clock = 0d;
            s_fpDirty = s_tableDirty = s_windowDirty = true;
            s_windowAt = s_tableAt = -1e9;
            s_nowFp = s_entryFp = "";
            s_nowColumn = null;
            s_sinceChange = 1e6f;
            s_lastSegment = null;
            s_lastSegmentIndex = -1;
            s_entriesFor = -1;
            s_entries = new FpEntry[0];
            s_effective = new string[0];
            s_entryValues = new string[0];
            s_appliedBrightness = s_showing = s_keyHeld = false;
            s_nextSwitchAt = -1e9;
            s_applied.Clear();

            s_lastLoopAt = -1;
            s_loopSeconds = 0f;
            s_loopOutliers = 0;
            s_segSeconds.Clear();
            s_visitName = null;
            s_visitStart = s_visitCounted = 0d;
            s_folder = "";
            s_figureClock = 0f;
            s_counted = 0;
            s_target = 0f;
            s_stashDirty = false;

            TuneCsv.Reset();
        }

        // Windowed figures

        private static void RefreshWindow()
        {
            // Recomputes only when frames were added since the last refresh, and at most every
            // WindowRefreshSeconds of session clock.
            if (!s_windowDirty || s_clock - s_windowAt < WindowRefreshSeconds) return;

            s_windowDirty = false;
            s_windowAt = s_clock;
            s_window.Stats(out s_fps, out s_frameMs, out s_low1, out s_low01);
        }

        private static void EnsureBegun()
        {
            if (!s_begun) BeginSession();
        }

        private static bool SessionActive()
        {
            try { return TuneSession.IsActive; }
            catch (Exception) { return false; }
        }

        private static string IdOf(ConfigEntryBase entry)
        {
            // Same id format as FpEntry.Id and the cost keys, so ids from either source match.
            return entry.Definition.Section + "\n" + entry.Definition.Key;
        }

        // Hooks and entries

        private static void Hook()
        {
            // A failing config lookup leaves s_config null. The session and loop events are hooked
            // either way.
            s_config = null;
            try { s_config = TuneSeams.Config(); }
            catch (Exception) { s_config = null; }

            if (s_config != null)
            {
                s_config.SettingChanged += OnSettingChanged;
                s_config.ConfigReloaded += OnConfigReloaded;
            }

            TuneSession.Changed += OnSessionChanged;
            TuneLoop.LoopCompleted += OnLoopCompleted;
        }

        private static void Unhook()
        {
            // Must mirror Hook: the static events would otherwise keep calling into a session that
            // has ended.
            if (s_config != null)
            {
                s_config.SettingChanged -= OnSettingChanged;
                s_config.ConfigReloaded -= OnConfigReloaded;
                s_config = null;
            }

            TuneSession.Changed -= OnSessionChanged;
            TuneLoop.LoopCompleted -= OnLoopCompleted;
        }

        private static void OnSettingChanged(object sender, SettingChangedEventArgs e)
        {
            // Only marks the fingerprint; the hash is taken later in Frame or in a getter.
            s_fpDirty = true;
        }

        private static void OnConfigReloaded(object sender, EventArgs e)
        {
            s_fpDirty = true;
        }

        private static void OnSessionChanged()
        {
            bool active = SessionActive();

            // Going from active to inactive ends the session. While active, unsaved numbers go to
            // the stash on each session change.
            if (s_sessionWasActive && !active)
            {
                EndSession();
            }
            else if (active && s_stashDirty)
            {
                try { SaveStash(); }
                catch (Exception ex) { Plugin.LogWarning("[Tune] The numbers could not be kept for a restart: " + ex.Message); }
            }

            s_sessionWasActive = active;
        }

        private static void BuildEntries()
        {
            // Without a config, both hashes are taken over zero entries, and -1 matches no real
            // count, so a later config forces a rebuild.
            if (s_config == null)
            {
                s_entries = new FpEntry[0];
                s_effective = new string[0];
                s_entryValues = new string[0];
                s_entriesFor = -1;
                s_entryFp = Hash(new string[0]);
                return;
            }

            List<FpEntry> list = new List<FpEntry>(s_config.Count);
            foreach (ConfigDefinition def in s_config.Keys)
            {
                TuneEntryKind kind = KindOf(def.Section, def.Key);
                if (kind == TuneEntryKind.Ignored) continue;

                list.Add(new FpEntry
                {
                    Entry = s_config[def],
                    Section = def.Section,
                    Key = def.Key,
                    Id = def.Section + "\n" + def.Key,
                    Kind = kind,
                });
            }

            // Sorting by Id makes the hash independent of the order in which the config lists its
            // keys.
            list.Sort((a, b) => string.CompareOrdinal(a.Id, b.Id));

            Dictionary<string, string> oldEffective = new Dictionary<string, string>(StringComparer.Ordinal);
            Dictionary<string, string> oldEntry = new Dictionary<string, string>(StringComparer.Ordinal);
            // Values from the previous build are carried over by Id, so a rebuild after the config
            // gains entries keeps the entry values and restart-only values already in use.
            for (int i = 0; i < s_entries.Length; i++)
            {
                oldEffective[s_entries[i].Id] = s_effective[i];
                oldEntry[s_entries[i].Id] = s_entryValues[i];
            }

            string[] effective = new string[list.Count];
            string[] entry = new string[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                string live = SerializedOf(list[i].Entry);
                string restarted;

                // The entry value of a restart-only setting is its last applied value, not whatever the file
                // now holds, or the differing row would vanish before the restart it announces.
                effective[i] = list[i].Kind == TuneEntryKind.RestartOnly && oldEffective.TryGetValue(list[i].Id, out restarted)
                    ? restarted
                    : live;

                string lastEntry;
                // A setting new to this build takes its entry value from TuneSeams. When none is
                // known or the lookup throws, it takes its effective value.
                if (!oldEntry.TryGetValue(list[i].Id, out lastEntry))
                {
                    try { lastEntry = TuneSeams.EntryValue(list[i].Section, list[i].Key); }
                    catch (Exception) { lastEntry = null; }
                }
                entry[i] = lastEntry ?? effective[i];
            }

            // s_entries must be replaced before Hash, which reads its ids from s_entries and its
            // values from the array passed in; the lengths have to agree.
            s_entries = list.ToArray();
            s_effective = effective;
            s_entryValues = entry;
            s_entriesFor = s_config.Count;
            s_entryFp = Hash(entry);
            s_nowColumn = null;
            s_tableDirty = true;
        }

        private static string SerializedOf(ConfigEntryBase entry)
        {
            // A null or throwing value counts as the empty string, so every entry still hashes.
            try { return entry.GetSerializedValue() ?? ""; }
            catch (Exception) { return ""; }
        }

        private static string[] CurrentValues()
        {
            string[] values = new string[s_entries.Length];
            for (int i = 0; i < values.Length; i++)
            {
                // Restart-only settings give their kept effective value, so editing them changes
                // no column until the entries are rebuilt. Live settings are read from the config
                // each time.
                values[i] = s_entries[i].Kind == TuneEntryKind.RestartOnly ? s_effective[i] : SerializedOf(s_entries[i].Entry);
            }
            return values;
        }

        /// <summary>
        /// Folds each id and value, character by character, into a 64-bit xor-multiply hash. A
        /// separator follows each id and each value, so moving characters between them changes the
        /// result. values needs at least s_entries.Length items; the result is 16 uppercase hex
        /// digits.
        /// </summary>
        private static string Hash(string[] values)
        {
            unchecked
            {
                ulong hash = 0xcbf29ce484222325;
                for (int i = 0; i < s_entries.Length; i++)
                {
                    string id = s_entries[i].Id;
                    for (int n = 0; n < id.Length; n++) { hash ^= id[n]; hash *= 0x100000001b3; }
                    hash ^= 0x3d; hash *= 0x100000001b3;

                    string value = values[i];
                    for (int n = 0; n < value.Length; n++) { hash ^= value[n]; hash *= 0x100000001b3; }
                    hash ^= 0x3b; hash *= 0x100000001b3;
                }

                return hash.ToString("X16", CultureInfo.InvariantCulture);
            }
        }

        private static void RecomputeFingerprint()
        {
            // The flag is cleared first, and entries are rebuilt when the config count changed.
            s_fpDirty = false;

            if (s_config != null && s_config.Count != s_entriesFor) BuildEntries();

            string fp = Hash(CurrentValues());
            // An unchanged hash leaves the settle timer and the table alone, so a setting changed
            // and changed back between two frames costs nothing.
            if (fp == s_nowFp) return;

            s_nowFp = fp;
            s_sinceChange = 0f;
            s_nowColumn = null;
            s_tableDirty = true;
        }

        private static TuneColumn NowColumn()
        {
            // The cached column is reused while its fingerprint still matches s_nowFp.
            if (s_nowColumn != null && s_nowColumn.Fingerprint == s_nowFp) return s_nowColumn;

            bool isEntry = s_nowFp == s_entryFp;
            // The entry settings get the label "entry" and stay pinned. Any other set is labelled
            // with its differences from entry.
            TuneColumn column = s_core.Column(s_nowFp, isEntry ? "entry" : SpellOut(CurrentValues()));
            if (isEntry) column.Pinned = true;

            s_nowColumn = column;
            return column;
        }

        /// <summary>
        /// Lists each differing setting as "Key = value", in Id order, joined by "; ". Example: 14
        /// differences show the first 12, followed by "; +2 more". No differences give an empty
        /// label.
        /// </summary>
        private static string SpellOut(string[] values)
        {
            StringBuilder sb = new StringBuilder();
            int shown = 0, hidden = 0;

            // Bounded by all three lengths, so a short values array never reads past its end.
            for (int i = 0; i < s_entries.Length && i < values.Length && i < s_entryValues.Length; i++)
            {
                if (values[i] == s_entryValues[i]) continue;

                if (shown >= MaxLabelKeys) { hidden++; continue; }

                if (shown++ > 0) sb.Append("; ");

                sb.Append(s_entries[i].Key).Append(" = ").Append(values[i]);
                if (s_entries[i].Kind == TuneEntryKind.RestartOnly) sb.Append(" (after a restart)");
            }

            if (hidden > 0) sb.Append("; +").Append(hidden.ToString(CultureInfo.InvariantCulture)).Append(" more");

            return sb.ToString();
        }

        // Observation

        private static void AddToTable(float dt, SegmentInfo segment)
        {
            int segmentIndex;
            // Matching by reference skips the name lookup for a run of frames on the same segment
            // object.
            if (ReferenceEquals(segment, s_lastSegment))
            {
                segmentIndex = s_lastSegmentIndex;
            }
            else
            {
                segmentIndex = s_core.SegmentIndex(segment.Name, segment);
                s_lastSegment = segment;
                s_lastSegmentIndex = segmentIndex;
            }

            // The cell is created on first use, and the frame goes to the column of the current
            // fingerprint.
            TuneCell cell = NowColumn().Cell(segmentIndex, true);
            cell.Add(dt);
            s_counted++;

            s_figureClock += dt;
            // Figures are sampled on counted time only: at 60 FPS, about every 15 frames.
            if (s_figureClock >= FigureInterval)
            {
                s_figureClock = 0f;
                SampleFigures(cell);
            }

            s_tableDirty = true;
            s_stashDirty = true;
        }

        /// <summary>
        /// VRAM keeps the peak used value and the latest budget. Ray tracing and frame generation
        /// are summed with a count, so ResultOf can average them. Any exception is swallowed, so a
        /// failing probe never stops frame counting.
        /// </summary>
        private static void SampleFigures(TuneCell cell)
        {
            try
            {
                float used, budget;
                if (LiveFigures.Vram(out used, out budget))
                {
                    cell.Figures.HasVram = true;
                    if (used > cell.Figures.VramUsedMB) cell.Figures.VramUsedMB = used;
                    cell.Figures.VramBudgetMB = budget;
                }

                float rt;
                if (LiveFigures.Rt(out rt))
                {
                    cell.Figures.RtSum += rt;
                    cell.Figures.RtCount++;
                }

                float real, generated;
                if (LiveFigures.FrameGen(out real, out generated))
                {
                    cell.Figures.FgRealSum += real;
                    cell.Figures.FgGeneratedSum += generated;
                    cell.Figures.FgCount++;
                }
            }
            catch (Exception) { }
        }

        // The table

        private static IReadOnlyList<SegmentInfo> Route()
        {
            // A failing route lookup counts as no route, which callers treat like an empty one.
            try { return TuneSeams.Segments(); }
            catch (Exception) { return null; }
        }

        private static int RouteCount()
        {
            IReadOnlyList<SegmentInfo> route = Route();
            return route == null ? 0 : route.Count;
        }

        /// <summary>
        /// Compares names in order with those saved by the last BuildOrder. A null or empty route
        /// matches only an empty saved list.
        /// </summary>
        private static bool SameRoute(IReadOnlyList<SegmentInfo> route)
        {
            int count = route == null ? 0 : route.Count;
            if (s_routeNames.Length != count) return false;

            for (int i = 0; i < count; i++)
            {
                if (!string.Equals(s_routeNames[i], route[i].Name, StringComparison.Ordinal)) return false;
            }
            return true;
        }

        /// <summary>
        /// Route segments come first, in route order, then every other known segment by index.
        /// Example: with segments 0 to 4 and a route naming 3 then 1, the order is 3, 1, 0, 2, 4.
        /// </summary>
        private static void BuildOrder()
        {
            IReadOnlyList<SegmentInfo> route = Route();
            int count = route == null ? 0 : route.Count;
            bool same = SameRoute(route);

            if (!same)
            {
                // Registers each segment of a changed route, so all of them have an index before
                // the order is built.
                for (int i = 0; i < count; i++) s_core.SegmentIndex(route[i].Name, route[i]);
            }

            // An unchanged route with no new segments keeps the order; otherwise it is rebuilt
            // along with the saved names.
            if (same && s_orderSegments == s_core.Segments.Count) return;

            s_order.Clear();
            HashSet<int> placed = new HashSet<int>();

            for (int i = 0; i < count; i++)
            {
                int index = s_core.SegmentIndexOf(route[i].Name);
                if (index >= 0 && placed.Add(index)) s_order.Add(index);
            }
            for (int i = 0; i < s_core.Segments.Count; i++)
            {
                if (placed.Add(i)) s_order.Add(i);
            }

            s_orderSegments = s_core.Segments.Count;

            s_routeNames = new string[count];
            for (int i = 0; i < count; i++) s_routeNames[i] = route[i].Name;
        }

        private static void RefreshTable()
        {
            s_tableDirty = false;
            s_tableAt = s_clock;

            BuildOrder();

            s_rows.Clear();
            for (int i = 0; i < s_order.Count; i++)
            {
                TuneSegmentRow row;
                // Reusing the row per segment index keeps row objects stable for callers holding
                // the Table list.
                if (!s_rowBySegment.TryGetValue(s_order[i], out row))
                {
                    row = new TuneSegmentRow();
                    FillIdentity(row, s_order[i]);
                    s_rowBySegment[s_order[i]] = row;
                }
                s_rows.Add(row);
            }

            // The left side of each row is the entry column and the right side the current one. A
            // column not yet created leaves its side at zero.
            TuneColumn entry = s_core.Find(s_entryFp);
            TuneColumn now = s_core.Find(s_nowFp);

            for (int i = 0; i < s_order.Count; i++)
            {
                FillRow(s_rows[i],
                    entry == null ? null : entry.Cell(s_order[i], false),
                    now == null ? null : now.Cell(s_order[i], false));
            }

            MarkSlowest(s_rows);
        }

        private static void FillIdentity(TuneSegmentRow row, int segmentIndex)
        {
            SegmentInfo info = s_core.Segments[segmentIndex];
            row.Name = info.Name;
            row.Scene = SceneOf(info);
        }

        private static string SceneOf(SegmentInfo i)
        {
            List<string> parts = new List<string>(4);
            if (!string.IsNullOrEmpty(i.Biome)) parts.Add(i.Biome);
            if (!string.IsNullOrEmpty(i.Weather)) parts.Add(i.Weather);
            if (!string.IsNullOrEmpty(i.TimeOfDay)) parts.Add(i.TimeOfDay);
            // Example: biome "Forest" and height "low-air" give "Forest · low air". With no parts
            // set, the segment name is used.
            if (!string.IsNullOrEmpty(i.Height)) parts.Add(i.Height.Replace('-', ' '));
            return parts.Count > 0 ? string.Join(" · ", parts.ToArray()) : i.Name;
        }

        private static void FillRow(TuneSegmentRow row, TuneCell entry, TuneCell now)
        {
            // Both cells refresh before being read. A cell without data fills zeros, and Slowest
            // is cleared so MarkSlowest can set it again.
            if (entry != null) entry.Refresh(s_scratch);
            if (now != null) now.Refresh(s_scratch);

            bool hasEntry = entry != null && entry.HasData;
            bool hasNow = now != null && now.HasData;

            row.EntryFrames = hasEntry ? entry.Frames : 0;
            row.EntryAvgFps = hasEntry ? entry.AvgFps : 0f;
            row.EntryLow1Fps = hasEntry ? entry.Low1Fps : 0f;

            row.NowFrames = hasNow ? now.Frames : 0;
            row.NowAvgFps = hasNow ? now.AvgFps : 0f;
            row.NowLow1Fps = hasNow ? now.Low1Fps : 0f;
            row.Slowest = false;
        }

        /// <summary>
        /// Marks the row with the lowest positive current 1% low. Rows with no current numbers are
        /// skipped, a tie keeps the first row, and with no current numbers nothing is marked.
        /// </summary>
        private static void MarkSlowest(IList<TuneSegmentRow> rows)
        {
            TuneSegmentRow worst = null;
            for (int i = 0; i < rows.Count; i++)
            {
                TuneSegmentRow row = rows[i];
                if (row.NowLow1Fps <= 0f) continue;
                if (worst == null || row.NowLow1Fps < worst.NowLow1Fps) worst = row;
            }
            if (worst != null) worst.Slowest = true;
        }

        // The hold

        private static void PumpHold()
        {
            // No switch while the tuner runs: it holds the settings itself.
            bool wanted = s_keyHeld && !AutoTune.IsRunning;
            if (wanted == s_showing || s_clock < s_nextSwitchAt) return;

            if (wanted) SwitchToEntry(); else SwitchBack();
        }

        /// <summary>
        /// Writes only live settings whose entry value differs from the current one, saving each
        /// previous boxed value. A write that throws is logged and not saved, so SwitchBack leaves
        /// that setting alone. The finally block closes the preset write even on failure.
        /// BeginTemporary here is paired with EndTemporary in SwitchBack.
        /// </summary>
        private static void SwitchToEntry()
        {
            EnsureBegun();
            // Rebuilds the entries when the config count changed, so the entry list is current
            // before values are written.
            if (s_config != null && s_config.Count != s_entriesFor) BuildEntries();

            TuneSeams.BeginTemporary();

            s_applied.Clear();
            TuneSeams.BeginPresetWrite();
            try
            {
                for (int i = 0; i < s_entries.Length; i++)
                {
                    if (s_entries[i].Kind != TuneEntryKind.Live) continue; // only live settings can be shown

                    string wanted;
                    try { wanted = TuneSeams.EntryValue(s_entries[i].Section, s_entries[i].Key); }
                    catch (Exception) { wanted = null; }

                    if (wanted == null || wanted == SerializedOf(s_entries[i].Entry)) continue;

                    object before = s_entries[i].Entry.BoxedValue;
                    try
                    {
                        s_entries[i].Entry.SetSerializedValue(wanted);
                        s_applied.Add(new KeyValuePair<ConfigEntryBase, object>(s_entries[i].Entry, before));
                    }
                    catch (Exception ex)
                    {
                        Plugin.LogWarning("[Tune] Could not show the entry value of " + s_entries[i].Key + ": " + ex.Message);
                    }
                }
            }
            finally
            {
                TuneSeams.EndPresetWrite();
            }

            s_appliedBrightness = AnyBrightness(s_applied);
            s_showing = true;
            // Marks the fingerprint dirty, so the next Frame rehashes the values now shown and
            // restarts the settle time if the hash moved.
            s_fpDirty = true;
            s_nextSwitchAt = s_clock + (s_appliedBrightness ? HoldIntervalBrightnessSeconds : HoldIntervalSeconds);
        }

        private static void SwitchBack()
        {
            TuneSeams.BeginPresetWrite();
            try
            {
                foreach (KeyValuePair<ConfigEntryBase, object> a in s_applied)
                {
                    // Values go back in the order they were switched. A value that cannot be
                    // restored is logged, and the rest still go back.
                    try { a.Key.BoxedValue = a.Value; }
                    catch (Exception ex)
                    {
                        Plugin.LogWarning("[Tune] Could not put back " + a.Key.Definition.Key + ": " + ex.Message);
                    }
                }
            }
            finally
            {
                TuneSeams.EndPresetWrite();
            }

            s_applied.Clear();
            TuneSeams.EndTemporary();

            s_showing = false;
            s_fpDirty = true;
            // s_appliedBrightness is read for this delay before it is cleared below, so switching
            // back after a brightness change also waits the longer interval.
            s_nextSwitchAt = s_clock + (s_appliedBrightness ? HoldIntervalBrightnessSeconds : HoldIntervalSeconds);
            s_appliedBrightness = false;
        }

        internal static void ReleaseHold()
        {
            s_keyHeld = false;
            // Releases the key and, when the entry values are showing, puts the saved values back
            // at once, with no interval check.
            if (s_showing) SwitchBack();
        }

        /// <summary>
        /// Matches the switched entries by reference against knobs flagged as changing brightness.
        /// No switches, a failing lookup or no knobs all give false, which means the shorter
        /// interval.
        /// </summary>
        private static bool AnyBrightness(List<KeyValuePair<ConfigEntryBase, object>> applied)
        {
            if (applied.Count == 0) return false;

            IReadOnlyList<TuneKnob> knobs;
            try { knobs = TuneSeams.Knobs(); }
            catch (Exception) { return false; }
            if (knobs == null) return false;

            foreach (TuneKnob knob in knobs)
            {
                if (knob == null || !knob.ChangesBrightness || knob.Entry == null) continue;
                foreach (KeyValuePair<ConfigEntryBase, object> a in applied)
                {
                    if (ReferenceEquals(a.Key, knob.Entry)) return true;
                }
            }
            return false;
        }

        internal static void RecordCost(ConfigEntryBase entry, float savedMs)
        {
            if (entry == null) return;
            // The last value recorded for a setting wins, and the stash is marked for saving.
            s_costs[IdOf(entry)] = savedMs;
            s_stashDirty = true;
        }

        // Results

        private static void OnLoopCompleted()
        {
            // Example: with 100 s accepted, a 160 s round is taken (within 50 to 200 s) and resets
            // the outlier count. A 250 s round is rejected, and after three rejected rounds in a
            // row the fourth off round is taken. Rounds of 1 s or less are ignored.
            if (s_lastLoopAt >= 0d)
            {
                float seconds = (float)(s_clock - s_lastLoopAt);
                if (seconds > 1f)
                {
                    // A round far off the last one is taken only after three such rounds.
                    if (s_loopSeconds <= 1f
                        || (seconds >= s_loopSeconds * 0.5f && seconds <= s_loopSeconds * 2f)
                        || s_loopOutliers >= 3)
                    {
                        s_loopSeconds = seconds;
                        s_loopOutliers = 0;
                    }
                    else
                    {
                        s_loopOutliers++;
                    }
                }
            }
            s_lastLoopAt = s_clock;

            try { WriteCsv(); }
            catch (Exception ex) { Plugin.LogWarning("[Tune] The results of the loop could not be written: " + ex.Message); }

            try { SaveStash(); }
            catch (Exception ex) { Plugin.LogWarning("[Tune] The numbers of the loop could not be kept for a restart: " + ex.Message); }
        }

        /// <summary>
        /// Public and may throw; callers inside this class catch its exceptions. The dirty flag is
        /// cleared only after the stash was set.
        /// </summary>
        public static void SaveStash()
        {
            EnsureBegun();
            TuneSeams.SetStash(StashKey, TuneStash.Encode(BuildStash()));
            s_stashDirty = false;
        }

        private static void LoadStash()
        {
            string encoded = null;
            try { encoded = TuneSeams.GetStash(StashKey); }
            catch (Exception) { encoded = null; }

            StashData data = TuneStash.Decode(encoded);
            // Nothing stored, or nothing Decode can read, leaves the session empty.
            if (data == null) return;

            // Segments are registered before any cell, so every stored segment has a core index.
            foreach (SegmentInfo info in data.Segments)
            {
                s_core.SegmentIndex(info.Name, info);
            }

            List<TuneColumn> restored = new List<TuneColumn>();
            foreach (StashColumn sc in data.Columns)
            {
                TuneColumn column = new TuneColumn();
                column.Fingerprint = sc.Fingerprint;
                column.Label = sc.Label;

                foreach (StashCell cell in sc.Cells)
                {
                    // A stored cell's index points into the stash's own segment list, and it is
                    // remapped through the name to the core index.
                    SegmentInfo info = data.Segments[cell.Segment];
                    int segmentIndex = s_core.SegmentIndex(info.Name, info);

                    SegmentResult result = new SegmentResult();
                    result.Info = info;
                    result.Frames = cell.Frames;
                    result.AvgMs = cell.AvgMs;
                    result.MedianMs = cell.MedianMs;
                    result.P95Ms = cell.P95Ms;
                    result.P99Ms = cell.P99Ms;
                    result.MaxMs = cell.MaxMs;
                    result.AvgFps = cell.AvgFps;
                    result.Low1Fps = cell.Low1Fps;
                    result.Low01Fps = cell.Low01Fps;
                    result.Hitches = cell.Hitches;
                    result.VramUsedGB = cell.VramUsedGB;
                    result.VramBudgetGB = cell.VramBudgetGB;
                    result.RtGpuMs = cell.RtGpuMs;
                    result.FgRealFps = cell.FgRealFps;
                    result.FgGeneratedFps = cell.FgGeneratedFps;

                    // Restored cells are frozen with their stored results, since their raw frame
                    // times are not kept in the stash.
                    column.Cell(segmentIndex, true).Freeze(result);
                }
                restored.Add(column);
            }
            s_core.Restore(restored);

            foreach (KeyValuePair<string, float> p in data.Costs)
            {
                s_costs[p.Key] = p.Value;
            }

            // A target set before loading wins over the stored one.
            if (data.Target > 0f && s_target <= 0f) s_target = data.Target;
            if (!string.IsNullOrEmpty(data.Folder)) s_folder = data.Folder;

            TuneColumn frozen = s_core.Find(s_entryFp);
            if (frozen != null) frozen.Pinned = true; // the entry column stays pinned

            s_tableDirty = true;
        }

        private static StashData BuildStash()
        {
            StashData data = new StashData();
            data.Target = s_target;
            data.EntryFingerprint = s_entryFp;
            data.Folder = s_folder;

            // data.Segments lists the core segments in index order, so the index i stored with
            // each cell points to the right segment when LoadStash reads it back.
            foreach (SegmentInfo info in s_core.Segments)
            {
                data.Segments.Add(info);
            }

            foreach (KeyValuePair<string, float> p in s_costs)
            {
                data.Costs[p.Key] = p.Value;
            }

            foreach (TuneColumn column in MergedColumns())
            {
                StashColumn sc = new StashColumn();
                sc.Fingerprint = column.Fingerprint;
                sc.Label = column.Label;

                for (int i = 0; i < column.Cells.Count; i++)
                {
                    TuneCell cell = column.Cells[i];
                    if (cell == null || !cell.HasData) continue;

                    SegmentResult r = ResultOf(cell, i);
                    sc.Cells.Add(new StashCell
                    {
                        Segment = i,
                        Frames = r.Frames,
                        AvgMs = r.AvgMs,
                        MedianMs = r.MedianMs,
                        P95Ms = r.P95Ms,
                        P99Ms = r.P99Ms,
                        MaxMs = r.MaxMs,
                        AvgFps = r.AvgFps,
                        Low1Fps = r.Low1Fps,
                        Low01Fps = r.Low01Fps,
                        Hitches = r.Hitches,
                        VramUsedGB = r.VramUsedGB,
                        VramBudgetGB = r.VramBudgetGB,
                        RtGpuMs = r.RtGpuMs,
                        FgRealFps = r.FgRealFps,
                        FgGeneratedFps = r.FgGeneratedFps,
                    });
                }

                // Columns without any cell that has data are left out of the stash.
                if (sc.Cells.Count > 0) data.Columns.Add(sc);
            }

            return data;
        }

        private static List<TuneColumn> MergedColumns()
        {
            // The core may hold several columns with the same fingerprint. They are merged in
            // AllColumns order: a later cell with data replaces an earlier one for the same
            // segment, and a later non-empty label replaces the label.
            Dictionary<string, TuneColumn> merged = new Dictionary<string, TuneColumn>(StringComparer.Ordinal);
            List<TuneColumn> order = new List<TuneColumn>();

            foreach (TuneColumn column in s_core.AllColumns())
            {
                TuneColumn dest;
                if (!merged.TryGetValue(column.Fingerprint, out dest))
                {
                    dest = new TuneColumn();
                    dest.Fingerprint = column.Fingerprint;
                    merged[column.Fingerprint] = dest;
                    order.Add(dest);
                }
                if (column.Label.Length > 0) dest.Label = column.Label;

                for (int i = 0; i < column.Cells.Count; i++)
                {
                    TuneCell cell = column.Cells[i];
                    if (cell == null || !cell.HasData) continue;

                    dest.Cell(i, false);
                    dest.Cells[i] = cell;
                }
            }

            return order;
        }

        private static SegmentResult ResultOf(TuneCell cell, int segmentIndex)
        {
            // A cached result is reused until the cell marks it dirty. Otherwise it is computed
            // from the cell's frames and its figures.
            if (!cell.ResultDirty && cell.Result != null) return cell.Result;

            SegmentInfo info = s_core.Segments[segmentIndex];
            FrameStats s = FrameStats.Compute(cell.CopyFrames());

            SegmentResult r = new SegmentResult();
            r.Info = info;
            r.Frames = s.Frames;
            r.AvgMs = (float)s.AvgMs;
            r.MedianMs = (float)s.MedianMs;
            r.P95Ms = (float)s.P95Ms;
            r.P99Ms = (float)s.P99Ms;
            r.MaxMs = (float)s.MaxMs;
            r.AvgFps = (float)s.AvgFps;
            r.Low1Fps = (float)s.Low1Fps;
            r.Low01Fps = (float)s.Low01Fps;
            r.Hitches = s.Hitches;

            CellFigures f = cell.Figures;
            // Megabytes become gigabytes by dividing by 1024: 6144 MB gives 6 GB.
            r.VramUsedGB = f.HasVram ? f.VramUsedMB / 1024f : 0f;
            r.VramBudgetGB = f.HasVram ? f.VramBudgetMB / 1024f : 0f;
            r.RtGpuMs = f.RtCount > 0 ? (float)(f.RtSum / f.RtCount) : 0f;
            r.FgRealFps = f.FgCount > 0 ? (float)(f.FgRealSum / f.FgCount) : 0f;
            r.FgGeneratedFps = f.FgCount > 0 ? (float)(f.FgGeneratedSum / f.FgCount) : 0f;

            cell.Result = r;
            cell.ResultDirty = false;
            return r;
        }

        internal static List<TuneCsvRow> BuildCsvRows()
        {
            EnsureBegun();

            List<TuneCsvRow> rows = new List<TuneCsvRow>();

            List<TuneColumn> ordered = new List<TuneColumn>();
            foreach (TuneColumn column in MergedColumns())
            {
                // The entry column goes first, whatever its place in the merge order.
                if (column.Fingerprint == s_entryFp) ordered.Insert(0, column); else ordered.Add(column);
            }

            foreach (TuneColumn column in ordered)
            {
                string label = column.Fingerprint == s_entryFp
                    ? "entry"
                    : (column.Label.Length > 0 ? column.Label : "settings changed");

                // Labels are prefixed with the first 8 characters of the fingerprint, or all of it
                // when shorter, so sets with equal labels stay apart in the file.
                string fp = column.Fingerprint.Length >= 8 ? column.Fingerprint.Substring(0, 8) : column.Fingerprint;
                label = "[" + fp + "] " + label;

                for (int i = 0; i < column.Cells.Count; i++)
                {
                    TuneCell cell = column.Cells[i];
                    if (cell == null || !cell.HasData) continue;

                    SegmentResult r = ResultOf(cell, i);
                    SegmentInfo src = s_core.Segments[i];

                    // A copy of the segment info carries the label, so the core's shared segment
                    // keeps its own SettingsSet.
                    SegmentInfo tagged = new SegmentInfo();
                    tagged.Name = src.Name;
                    tagged.Biome = src.Biome;
                    tagged.Weather = src.Weather;
                    tagged.TimeOfDay = src.TimeOfDay;
                    tagged.Height = src.Height;
                    tagged.SettingsSet = label;
                    tagged.Position = src.Position;

                    rows.Add(new TuneCsvRow
                    {
                        Info = tagged,
                        Fingerprint = column.Fingerprint,
                        Result = r,
                        FramesSeconds = cell.CopyFrames(),
                    });
                }
            }

            return rows;
        }

        internal static int LiveColumns { get { return s_core.Live.Count; } }
        internal static int ArchivedColumns { get { return s_core.Archive.Count; } }
        internal static bool Begun { get { return s_begun; } }
        internal static int SwitchedEntries { get { return s_applied.Count; } }
        internal static int EntryCount { get { return s_entries.Length; } }

        public static void WriteCsv()
        {
            EnsureBegun();

            List<TuneCsvRow> rows = BuildCsvRows();
            // With no rows, no file is written and the folder stays as it was.
            if (rows.Count == 0) return;

            List<string> comments = new List<string>();
            comments.Add("Test and Tune session: the numbers are the frame times of the fly-by, per segment and per set of settings.");
            comments.Add("Target: " + TargetFps.ToString("0.#", CultureInfo.InvariantCulture) + " FPS. The settings column spells out what differs from the settings at entry.");

            // The folder returned by the write is kept and stashed, so later writes in this
            // session and after a restart reuse it.
            s_folder = TuneCsv.Write(rows, "Test and Tune session", s_folder, comments);
        }
    }
}
