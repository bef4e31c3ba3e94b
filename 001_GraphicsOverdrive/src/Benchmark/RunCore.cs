/*
 * Turns a run's frame times into averages, percentiles, lows and a hitch count, formats durations,
 * and drives a benchmark run round by round over a planned tour. RouteScript builds the route and
 * tour director, applies the first settings set and waits for the area to load. Then, each frame,
 * it steps the director and samples only the frames the director counts. A recorder segment is
 * open per tour segment: a segment change closes it and opens the next, while stalls and set
 * switches abandon it. At the end of each round it rebuilds the route's weather, reports the round
 * and switches sets behind a fade when the next set differs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GraphicsOverdrive.Benchmark
{
    // ------------------------------------------------------------------ frame statistics

    /// <summary>
    /// Aggregates a run's frame times into averages and lows. Averages use the total
    /// (not the mean of per-frame fps), and lows are taken at the worst ~1% / ~0.1% of frames.
    /// </summary>
    public sealed class FrameStats
    {
        public int Frames;
        /// <summary>
        /// A negative delta is dropped as well, since only deltas above zero are kept.
        /// </summary>
        public int Dropped;            // zero/NaN/inf deltas ignored
        public double TotalSeconds;
        /// <summary>
        /// These are all in milliseconds, scaled from seconds at the end of Compute.
        /// </summary>
        public double AvgMs, MedianMs, P95Ms, P99Ms, MinMs, MaxMs, StdDevMs;
        public double AvgFps;          // frames / total seconds
        public double Low1Fps;         // fps of the worst 1% of frames
        public double Low01Fps;        // fps of the worst 0.1% of frames
        public int Hitches;            // frames beyond 2x the median

        public static FrameStats Compute(IList<float> frameSeconds)
        {
            var stats = new FrameStats();
            // A null list gives all zeros.
            if (frameSeconds == null) return stats;

            int n = frameSeconds.Count;
            // Despite its name, the array holds seconds until the results are scaled; the kept
            // values are packed at the front.
            double[] ms = new double[n];
            int kept = 0;
            for (int i = 0; i < n; i++)
            {
                float d = frameSeconds[i];
                if (d > 0f && !float.IsInfinity(d)) ms[kept++] = d;
                else stats.Dropped++;
            }
            // When every delta was dropped, only Dropped is set.
            if (kept == 0) return stats;

            Array.Sort(ms, 0, kept);

            double total = 0;
            for (int i = 0; i < kept; i++) total += ms[i];
            double avg = total / kept;

            // A population variance: it is divided by kept, not by kept - 1.
            double var = 0;
            for (int i = 0; i < kept; i++) { double diff = ms[i] - avg; var += diff * diff; }

            // Example: sorted values a, b, c, d give (b + c) / 2; with five values, the third.
            double median = kept % 2 == 1
                ? ms[kept / 2]
                : (ms[kept / 2 - 1] + ms[kept / 2]) / 2.0;

            stats.Frames       = kept;
            stats.TotalSeconds = total;
            stats.AvgMs        = avg * 1000.0;
            // Frames 10 ms and 30 ms give 2 / 0.04 = 50 fps, whereas averaging per-frame fps would
            // give about 66.7.
            stats.AvgFps       = kept / total;
            stats.MedianMs     = median * 1000.0;
            stats.P95Ms        = ms[NearestRankIndex(kept, 95)] * 1000.0;
            stats.P99Ms        = ms[NearestRankIndex(kept, 99)] * 1000.0;
            stats.MinMs        = ms[0] * 1000.0;
            stats.MaxMs        = ms[kept - 1] * 1000.0;
            stats.StdDevMs     = Math.Sqrt(var / kept) * 1000.0;
            // The fps of one frame: for 1000 frames, index 990 is the shortest of the worst ten.
            // With 50 frames, it is the single worst frame.
            stats.Low1Fps      = 1.0 / ms[LowIndex(kept, 0.99f)];
            stats.Low01Fps     = 1.0 / ms[LowIndex(kept, 0.999f)];

            double hitchLimit = 2.0 * median;
            // Counts down from the longest frame and stops at the first one within twice the
            // median; because the array is sorted, this counts exactly the frames above the limit.
            for (int i = kept - 1; i >= 0 && ms[i] > hitchLimit; i--) stats.Hitches++;

            return stats;
        }

        /// <summary>Nearest-rank index of the `percent` percentile among n sorted values.</summary>
        public static int NearestRankIndex(int n, int percent)
        {
            if (n <= 0) return 0;
            // Computes ceil(percent * n / 100) - 1 in long arithmetic, then clamps it: n = 10 and
            // 95 give index 9, while n = 200 and 99 give index 197.
            return (int)Math.Min(Math.Max(((long)percent * n + 99L) / 100L - 1L, 0L), n - 1L);
        }

        /// <summary>Index at `fraction` of n sorted frame times (0.99 = where the worst 1% begins).</summary>
        public static int LowIndex(int n, float fraction)
        {
            if (n <= 0) return 0;
            // Example: n = 1000 and 0.99 give index 990; n = 1 gives index 0.
            return Math.Min(Math.Max((int)Math.Floor(n * fraction), 0), n - 1);
        }
    }

    // ------------------------------------------------------------------ the run

    /// <summary>Small helpers for the route run.</summary>
    public static class RoutePlan
    {
        /// <summary>
        /// Under 90 s the result is shown in seconds, under 90 minutes in rounded minutes (100 s
        /// shows as "2 minutes"), and otherwise in hours with one decimal (5400 s shows as "1.5
        /// hours").
        /// </summary>
        public static string FormatDuration(float seconds)
        {
            if (seconds < 90f) return string.Format("{0:F0} seconds", seconds);
            if (seconds < 90f * 60f)
                return string.Format("{0:F0} minutes", Mathf.Round(seconds / 60f));
            return string.Format("{0:F1} hours", seconds / 3600f);
        }
    }

    /// <summary>
    /// A run driven by the tour director: one round per loop over the route, with
    /// the settings set switching on the round boundary. The segment names are
    /// unchanged between rounds, so rounds can be compared segment by segment.
    /// </summary>
    public sealed class RouteScript : FlyScript
    {
        public const float SetFadeOutSeconds = 0.5f;
        /// <summary>
        /// Also the first round's wait when there is more than one set.
        /// </summary>
        public const float SetSettleSeconds  = 3f;
        /// <summary>
        /// A segment with less sampled time is abandoned rather than written.
        /// </summary>
        public const float MinCountedSeconds = 1f;

        private readonly TourPlan m_plan;
        private readonly IList<SettingsSet> m_sets;
        private readonly RunRecorder m_recorder;
        private readonly bool m_thunderAllowed;

        private Tune.TuneRoute m_route;
        private Tune.TuneControls m_controls;
        private Tune.TourDirector m_dir;
        private bool m_ignoreBlockers;
        private bool m_recording;
        private int m_roundRows;
        private float m_roundStartedAt;
        /// <summary>
        /// While true, segment changes do not reopen recording; SwitchSet does that itself when it
        /// is done.
        /// </summary>
        private bool m_switching;
        private int m_recordedSegment = -1;   // the segment the recorder is open on
        private string m_currentSet = "";

        public RouteScript(IRunHost host, TourPlan plan, IList<SettingsSet> sets,
                           RunRecorder recorder, bool thunderAllowed = false) : base(host)
        {
            m_plan = plan;
            m_sets = sets;
            m_recorder = recorder;
            m_thunderAllowed = thunderAllowed;
            // One pass per planned leg, which makes one round.
            PassesTotal = plan.Legs.Count;
        }

        public int PassesDone { get; private set; }   // recorded segments, all rounds
        public int PassesTotal { get; private set; }  // segments in one round
        public int SegmentsDone { get; private set; } // segments done in the current round
        public int Round { get; private set; }
        public int RoundsFinished { get; private set; }
        public int Emergencies { get; private set; }

        public Tune.TourDirector Director => m_dir;
        public Tune.TuneRoute Route => m_route;

        /// <summary>
        /// Which settings set a round uses: the sets in order, then in reverse order.
        /// </summary>
        public static int SetIndexForRound(int round, int sets)
        {
            // For 3 sets, rounds 0 to 5 use sets 0, 1, 2, 2, 1, 0, then the pattern repeats. The
            // double modulo keeps negative rounds in range, so round -1 gives set 0.
            if (sets <= 1) return 0;
            int p = ((round % (2 * sets)) + 2 * sets) % (2 * sets);
            return p < sets ? p : 2 * sets - 1 - p;
        }

        /// <summary>
        /// Which weather schedule a round runs: it steps on once per full pass
        /// through the sets forth and back, so every set sees the same weather.
        /// </summary>
        public static int WeatherRoundFor(int round, int sets)
        {
            // For 3 sets the period is 6: rounds 0 to 5 share weather 0 and rounds 6 to 11 share
            // weather 1. With one set, every round steps on; a negative round gives 0.
            int period = sets <= 1 ? 1 : 2 * sets;
            return Math.Max(0, round) / period;
        }

        private string Blocker()
        {
            // Once blockers are ignored, the host is not asked again for the rest of this run.
            return m_ignoreBlockers ? null : m_host.Interference();
        }

        protected override string Footer()
        {
            string stop = "Esc stops it.";
            string where = m_dir != null && m_dir.Segment != null ? m_dir.Segment.Label + ". " : "";
            // The segment number is shown one-based and never above PassesTotal.
            return string.Format("{0}Round {1}, segment {2} of {3}. {4}",
                where, Round + 1, Math.Min(PassesTotal, (m_dir != null ? m_dir.SegmentIndex : 0) + 1),
                PassesTotal, stop);
        }

        public IEnumerable RunRounds(Action<int> roundFinished)
        {
            m_controls = new Tune.TuneControls();
            // Thunder is allowed only when the caller allows it and the host is not reducing
            // flashing lights.
            m_route = new Tune.TuneRoute(m_plan, WeatherRoundFor(0, m_sets.Count),
                m_thunderAllowed && !m_host.ReduceFlashingLights);
            m_dir = new Tune.TourDirector(m_host, m_route, m_controls);
            Round = 0;
            m_roundStartedAt = m_host.Now;

            // With no sets, nothing is applied and segments are tagged with an empty set name.
            var first = m_sets.Count > 0 ? m_sets[SetIndexForRound(0, m_sets.Count)] : null;
            m_currentSet = first != null ? first.Name : "";
            ApplySet(first);

            m_dir.Begin(0f, 0);
            // A negative segment index falls back to the first segment's label.
            m_host.Status(m_route.All[m_dir.SegmentIndex >= 0 ? m_dir.SegmentIndex : 0].Label, Footer());
            foreach (var _ in Wait(m_sets.Count > 1 ? SetSettleSeconds : SettingsSettleSeconds)) yield return _;
            foreach (var _ in WaitAreaReady(m_dir.Position, 40f)) yield return _;
            if (Stopping) yield break;

            bool roundDone = false;
            // The handlers are attached after Begin, and the first segment's recording is opened
            // explicitly just below.
            m_dir.SegmentChanged += OnSegmentChanged;
            // The flag is only read in the loop body, so the round's end is handled on the frame
            // that follows the director's step.
            m_dir.LoopCompleted += () => roundDone = true;

            BeginRecording();

            m_host.FadeTo(0f, 0.5f);
            float blockedAt = -1f;
            while (!Stopping)
            {
                string blocker = Blocker();
                if (blocker != null)
                {
                    // blockedAt marks when the current unbroken block began; the give-up time runs
                    // from there.
                    if (blockedAt < 0f) blockedAt = m_host.Now;
                    if (m_host.Now - blockedAt > BlockerGiveUpSeconds)
                    {
                        m_host.Warn(string.Format(
                            "\"{0}\" for {1:F0} s: the game seems to report a window that is not there; going on without that check.",
                            blocker, BlockerGiveUpSeconds));
                        m_ignoreBlockers = true;
                    }
                    // While blocked, the director is held but still stepped, and the status line
                    // shows the blocker instead of the segment.
                    m_dir.Hold = true;
                    m_host.Status(blocker, "Esc stops it.");
                }
                else
                {
                    blockedAt = -1f;
                    m_dir.Hold = false;
                }

                // Stepping first means any segment change or loop end raised by this step is seen
                // on this same frame.
                m_dir.Step(m_host.DeltaTime);
                // Only frames the director counts are sampled.
                if (m_recording && m_dir.Counting) m_recorder.Frame(m_host.DeltaTime);

                if (blocker == null) m_host.Status(m_dir.Segment != null ? m_dir.Segment.Label : "", Footer());

                // Order matters: the recording is closed before the callback reads the round, and
                // the round counter advances before the weather and the set are chosen for the
                // next round.
                if (roundDone)
                {
                    roundDone = false;
                    EndRecording();
                    RoundsFinished = Round + 1;
                    m_host.Log(string.Format("Round {0} of the tour is done: {1} row(s) in {2}.",
                        Round + 1, m_roundRows, RoutePlan.FormatDuration(m_host.Now - m_roundStartedAt)));
                    // The callback gets the zero-based round; its failure is only warned about, so
                    // the run continues.
                    try { roundFinished?.Invoke(Round); }
                    catch (Exception ex)
                    {
                        m_host.Warn(string.Format("Writing the results of round {0} failed: {1}: {2}",
                            Round + 1, ex.GetType().Name, ex.Message));
                    }

                    Round++;
                    m_roundStartedAt = m_host.Now;
                    m_roundRows = 0;
                    SegmentsDone = 0;
                    m_route.Rebuild(WeatherRoundFor(Round, m_sets.Count),
                        m_thunderAllowed && !m_host.ReduceFlashingLights);

                    int wanted = SetIndexForRound(Round, m_sets.Count);
                    // Switches only when the set name differs: with 2 sets, rounds 1 and 2 both
                    // use set 1, so no fade happens between them.
                    if (m_sets.Count > 1 && m_sets[wanted].Name != m_currentSet)
                    {
                        foreach (var _ in SwitchSet(m_sets[wanted])) yield return _;
                        if (Stopping) break;
                    }
                    else BeginRecording();
                }

                // A stall discards the open segment, skips ahead behind a fade, then records
                // whatever segment the director is on afterwards.
                if (m_dir.Stalled)
                {
                    EndRecording(abandon: true);
                    foreach (var _ in EmergencyCut(m_dir)) yield return _;
                    if (Stopping) break;
                    BeginRecording();
                }

                yield return null;
            }
        }

        /// <summary>
        /// Counts each emergency cut, including ones that a stop ends early.
        /// </summary>
        protected override void OnEmergency() { Emergencies++; }

        // ---------- recording ----------

        private void OnSegmentChanged()
        {
            // During a switch, SwitchSet reopens recording itself once the new set has settled.
            if (m_switching) return;
            EndRecording();
            BeginRecording();
        }

        private void BeginRecording()
        {
            // With no current segment, nothing opens and sampling stays off.
            if (m_dir == null || m_dir.Segment == null) return;
            var seg = m_dir.Segment;
            // The segment's plain description, tagged with the current settings set.
            var p = seg.Plain;
            var info = new SegmentInfo
            {
                Name = p.Name, Biome = p.Biome, Weather = p.Weather,
                TimeOfDay = p.TimeOfDay, Height = p.Height,
                SettingsSet = m_currentSet, Position = p.Position
            };
            m_recorder.BeginSegment(info, 0f);
            m_recording = true;
            m_recordedSegment = seg.Index;
        }

        private void EndRecording(bool abandon = false)
        {
            if (!m_recording) return;
            m_recording = false;

            // Abandoned segments advance no counters, so PassesDone counts written segments only.
            if (abandon || m_recorder.SampledSeconds < MinCountedSeconds)
            {
                m_recorder.AbandonSegment();
                return;
            }

            var result = m_recorder.EndSegment();
            PassesDone++;
            m_roundRows++;
            SegmentsDone++;
            m_host.Log(string.Format(
                "round {0}: {1} [{2}]: {3} frames, {4:F1} fps average, {5:F1} fps 1% low, {6} hitch(es).",
                Round + 1, result.Info.Name, result.Info.SettingsSet,
                result.Frames, result.AvgFps, result.Low1Fps,
                result.Hitches));
        }

        // ---------- settings sets ----------

        private void ApplySet(SettingsSet set)
        {
            // A null set or a null Apply does nothing; a throwing Apply is warned about and the
            // run continues on whatever state it left.
            try { set?.Apply?.Invoke(); }
            catch (Exception ex) { m_host.Warn("Applying settings set '" + (set != null ? set.Name : "") + "' failed: " + ex.Message); }
        }

        private IEnumerable SwitchSet(SettingsSet set)
        {
            // Frames during the fade and settle are not counted toward any segment.
            EndRecording(abandon: true);
            m_switching = true;
            m_host.FadeTo(1f, 0.5f);
            // The director keeps stepping while the screen darkens and settles, so the tour moves
            // on instead of pausing.
            while (m_host.Fade < BlackEnough)
            {
                if (Stopping) yield break;
                m_dir.Step(m_host.DeltaTime);
                yield return null;
            }
            // The name is set before Apply, so later segments are tagged with the new set even if
            // Apply fails.
            m_currentSet = set.Name;
            ApplySet(set);
            // Let the new set settle before recording resumes.
            float left = SetSettleSeconds;
            while (left > 0f)
            {
                if (Stopping) yield break;
                m_dir.Step(m_host.DeltaTime);
                left -= m_host.DeltaTime;
                yield return null;
            }
            // Recording resumes as the fade-in starts, not after it has finished.
            m_host.FadeTo(0f, 0.5f);
            m_switching = false;
            BeginRecording();
        }
    }
}
