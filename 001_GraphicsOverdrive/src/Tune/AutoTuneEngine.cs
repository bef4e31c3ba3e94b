/*
 * Searches for graphics settings that let the slowest place of a fly-by tour reach a target frame
 * rate. It steps configuration entries down, and later up, while measuring frame times, then
 * offers the changed entries as a proposal the user can keep or discard. Run is an iterator that
 * yields Starter delegates: Pump advances it and hands each Starter a resume callback, and each
 * asynchronous rig operation (travelling, waiting for a round of numbers, A/B probes) calls that
 * callback to continue. A run id, bumped by Start, Cancel and Finish, makes callbacks from an
 * abandoned run return without effect. Tick drives the polled parts: round waits, the time cap,
 * overdue operations and stalled fade restores.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace GraphicsOverdrive.Tune
{
    public sealed class AutoTuneEngine
    {
        /// <summary>
        /// Seconds after a fade restore was requested before Tick writes the deferred values and
        /// closes the run without waiting for the fade; WaitRound also adds it to its soft limit.
        /// </summary>
        private const float RestoreFallbackSeconds = 30f;
        /// <summary>
        /// Frames a place must have in the current numbers before WaitNumbers may stop early there
        /// because it misses the target.
        /// </summary>
        private const int MinHereFrames = 300;
        /// <summary>
        /// Lower bound on how many settings Budget keeps measuring when it trims to fit the time
        /// limit; with fewer eligible settings, all of them stay.
        /// </summary>
        private const int MinMeasured = 4;
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// One asynchronous step of the run: called with a resume callback, it starts rig work and
        /// calls resume once its result is stored in fields such as m_ok or m_measure, which lets
        /// Pump move the Run iterator on.
        /// </summary>
        private delegate void Starter(Action resume);

        /// <summary>
        /// Per-setting search state. Step is the planned step and Applied the step last written to
        /// the entry; StartStep and StartValue record what the entry held when the run began, and
        /// Saved sums the estimated milliseconds this setting's moves saved, with raises
        /// subtracting.
        /// </summary>
        private sealed class Knob
        {
            public TuneKnob K;
            public BepInEx.Configuration.ConfigEntryBase Entry;
            /// <summary>
            /// Position in m_knobs, used as the slot of this setting in the step arrays built by
            /// Logical and Physical and passed to ApplyState.
            /// </summary>
            public int Index;
            public object StartValue;
            public int StartStep;
            public int Step;
            public int Applied;
            public float Saved;

            public bool Brightness
            {
                get { return K.ChangesBrightness; }
            }
            /// <summary>
            /// Visual weight floored at 0.05, so Candidate.Score and the raise choice never divide
            /// by zero or by a tiny value; a weight of 0 is scored as 0.05.
            /// </summary>
            public float Weight
            {
                get { return Math.Max(K.VisualWeight, 0.05f); }
            }

            /// <summary>
            /// Maps a step index to a config value. The start step maps to the original boxed value
            /// rather than the table entry, so going back to the start restores exactly what the
            /// user had, even when StepOf only found the nearest step.
            /// </summary>
            public object ValueOf(int step)
            {
                return step == StartStep ? StartValue : K.Steps[step];
            }
        }

        /// <summary>
        /// A setting that can be lowered, with the milliseconds one step down is believed to save;
        /// the estimate decays by 0.8 after each step taken and is replaced when the setting is
        /// re-probed.
        /// </summary>
        private sealed class Candidate
        {
            public Knob Knob;
            public float SavedMs;

            /// <summary>
            /// Saving per unit of visual weight; higher is picked first. Example: 2 ms on weight
            /// 0.5 scores 4, 3 ms on weight 1 scores 3, so the first setting is lowered before the
            /// second.
            /// </summary>
            public float Score
            {
                get { return SavedMs / Knob.Weight; }
            }
        }
        /// <summary>
        /// Result of one probe. SavedMs is the median lap average of A minus that of B in ms per
        /// frame, so a positive value means B is faster; NoiseMs is the larger min-to-max spread of
        /// the two sides; HoldFpsA and HoldFpsB are hold rates over all frames of each side.
        /// </summary>
        private sealed class Measure
        {
            public float SavedMs;
            public float NoiseMs;
            public float HoldFpsA;
            public float HoldFpsB;
            public bool Ok;
        }
        /// <summary>
        /// One step move of one setting, From and To being step indexes, kept so Prune and
        /// Reconfirm can undo it; SavedMs is negative for raises.
        /// </summary>
        private sealed class Taken
        {
            public Knob Knob;
            public int From;
            public int To;
            public float SavedMs;
        }

        private readonly IAutoTuneRig m_rig;
        private readonly AutoTuneOptions m_options;
        /// <summary>
        /// Read through Target each time it is needed, so a target that changes during the run
        /// takes effect at the next comparison.
        /// </summary>
        private readonly Func<float> m_target;
        /// <summary>
        /// Selects whether a place's hold is its 1% low or its average FPS; read on every HoldOf
        /// and HoldFps call.
        /// </summary>
        private readonly Func<AutoTuneHold> m_hold;

        /// <summary>
        /// The active Run iterator; null when no run is active or after Cancel or Finish, which is
        /// what Done tests.
        /// </summary>
        private System.Collections.Generic.IEnumerator<Starter> m_run;
        /// <summary>
        /// Every rig callback captures the id current when it was created and ignores itself once
        /// the id has moved on.
        /// </summary>
        private int m_runId;

        /// <summary>
        /// While Pump is on the stack, a resume arriving from inside it only sets m_again, and the
        /// outer Pump loops once more instead of recursing.
        /// </summary>
        private bool m_pumping;
        private bool m_again;

        /// <summary>
        /// Settings of the current run, rebuilt by BuildKnobs at each Start; their order fixes the
        /// slots of every step array.
        /// </summary>
        private List<Knob> m_knobs = new List<Knob>();

        private double m_startedAt;
        private double m_slowCheckAt = -1e9;
        /// <summary>
        /// Fingerprint of the settings at Start; comparisons use it as the before side, and it is
        /// pinned with true at Start and with false in CloseRun.
        /// </summary>
        private string m_startFp = "";
        private string m_proposalFp = "";
        /// <summary>
        /// True between BeginTemporary at Start and EndTemporary in CloseRun, so the scope is ended
        /// only once.
        /// </summary>
        private bool m_inTemporary;
        /// <summary>
        /// True while a rig probe runs; Tick and Pump hold the time cap back until it clears.
        /// </summary>
        private bool m_probeInFlight;
        private IDisposable m_recordHold;
        /// <summary>
        /// Condition polled by CheckWaitFull, and the resume it calls once the condition holds or
        /// m_waitFullSoft seconds pass; both are cleared together.
        /// </summary>
        private Func<bool> m_waitFull;
        private Action m_waitFullResume;
        private double m_waitFullStart;
        private float m_waitFullSoft;
        private bool m_waitEarly;
        private bool m_partialStart;
        private float m_lastWaited;
        /// <summary>
        /// Set while brightness settings wait to be written back behind a fade; Blocker refuses a
        /// new start meanwhile, and Tick calls m_restoreFinish if the fade has not finished within
        /// RestoreFallbackSeconds.
        /// </summary>
        private bool m_restorePending;
        private double m_restoreAsked;
        private Action m_restoreFinish;
        /// <summary>
        /// Time of the last write that changed settings, used by ApplyState to count switches
        /// closer together than MinSwitchGapSeconds.
        /// </summary>
        private double m_lastSwitchAt = -1e9;
        /// <summary>
        /// Set by Pump each time a Starter begins; Tick fails the run once the time since then
        /// passes m_waitBudget, which the Starter set through Do.
        /// </summary>
        private double m_waitStarted;
        private float m_waitBudget;

        private string m_phaseText = "";
        private string m_failure = "";
        private string m_note = "";
        private float m_remainingSeconds;
        /// <summary>
        /// Set once the elapsed time reaches CapSeconds; from then, the first moment with no probe
        /// in flight ends the run through EndAtCap.
        /// </summary>
        private bool m_capHit;
        /// <summary>
        /// Cache for EstimateSeconds: counts of settings that can go down and up, valid for one
        /// fingerprint and one lock version.
        /// </summary>
        private bool m_countsValid;
        private int m_countsLocks;
        private int m_countDown;
        private int m_countUp;
        /// <summary>
        /// Set by MeasureAndSearch when a probe's A side already holds the target at the place;
        /// with nothing taken, Run marks the place disproved and tries another.
        /// </summary>
        private bool m_baselineHeld;
        private int m_disprovals;
        /// <summary>
        /// Every step move of the run in order, lowers and raises alike; m_raisedSteps holds only
        /// the raises so Reconfirm can take them back.
        /// </summary>
        private readonly List<Taken> m_taken = new List<Taken>();
        private readonly List<Taken> m_raisedSteps = new List<Taken>();
        private readonly List<AutoTuneRow> m_proposal = new List<AutoTuneRow>();
        private IReadOnlyList<TuneSegmentRow> m_fpsRows = Array.Empty<TuneSegmentRow>();
        private double m_fpsAt = -1e9;
        private string m_countsFp = "";
        private bool m_fullConfirm = true;
        /// <summary>
        /// Re-probes allowed after each search step, and below it the number of settings that may
        /// be measured; ApplyBudget lowers both to fit the time left.
        /// </summary>
        private int m_reprobeNow;
        private string m_place = "";
        private string m_atPlace = "";
        /// <summary>
        /// Places where the table looked slow but a probe held the target; SlowestOf and
        /// ChoosePlace skip them for the rest of the run.
        /// </summary>
        private readonly HashSet<string> m_disproved = new HashSet<string>(StringComparer.Ordinal);
        private int m_measureLimit = int.MaxValue;
        /// <summary>
        /// One-second cache of SlowestHold for one fingerprint; m_holdHave and m_holdTotal are
        /// filled at the same time and read by EstimateText.
        /// </summary>
        private string m_holdFp = "";
        private double m_holdAt = -1e9;
        private float m_holdValue;
        private int m_holdHave;
        private int m_holdTotal;
        /// <summary>
        /// Five-second cache of AverageTrip, used by TripEstimate.
        /// </summary>
        private double m_tripAt = -1e9;
        private float m_tripValue;
        /// <summary>
        /// Result of the last probe and the place it ran at; Confirm reuses it only when it was
        /// measured at the current m_place.
        /// </summary>
        private Measure m_measure;
        private string m_measurePlace = "";
        /// <summary>
        /// Travel seconds planned for the next trip, used in every time plan; set per place before
        /// going, and zero when already there.
        /// </summary>
        private float m_goSeconds = 3f;
        /// <summary>
        /// Seconds planned for finishing or collecting a round before the search; plans count them
        /// only when findLoop is true.
        /// </summary>
        private float m_findSeconds;
        /// <summary>
        /// Slowest place found by the last Confirm, with its hold in m_finalHoldFps; Run repeats
        /// the search there and Raise travels there.
        /// </summary>
        private string m_worstPlace = "";
        /// <summary>
        /// Result of the last GoTo or wait, read by Run right after the yield that set it.
        /// </summary>
        private bool m_ok;
        private bool m_confirmed;
        private float m_finalHoldFps;

        /// <summary>
        /// Counters and log lines for one run, reset by Start; the engine only adds to them and
        /// never reads them back to decide anything.
        /// </summary>
        internal int ProbesRun;
        internal int LoopsFlown;
        internal int SwitchViolations;
        internal int Writes;
        internal int Trips;
        internal int ApplyLaps;
        internal int MeasureProbes;
        internal int ReProbes;
        internal int RaiseProbes;
        internal int SearchSteps;
        internal int Repeats;
        internal readonly List<string> Log = new List<string>();

        public string Progress { get; private set; } = "";

        /// <summary>
        /// Null options fall back to defaults, a null target to TuneStats.TargetFps read at each
        /// call, and a null hold mode to the 1% low.
        /// </summary>
        public AutoTuneEngine(IAutoTuneRig rig, AutoTuneOptions options, Func<float> targetFps,
            Func<AutoTuneHold> hold)
        {
            m_rig = rig;
            m_options = options ?? new AutoTuneOptions();
            m_target = targetFps ?? (() => TuneStats.TargetFps);
            m_hold = hold ?? (() => AutoTuneHold.Low1);
        }

        public AutoTuneState State { get; private set; }

        /// <summary>
        /// Raised after every state or progress text change; RefreshProgress logs and swallows
        /// exceptions thrown by listeners.
        /// </summary>
        public event Action Changed;

        public bool IsRunning
        {
            get
            {
                return State == AutoTuneState.FindingSlowest || State == AutoTuneState.Measuring
                    || State == AutoTuneState.Searching || State == AutoTuneState.Confirming;
            }
        }

        public IReadOnlyList<AutoTuneRow> Proposal
        {
            get { return m_proposal; }
        }

        /// <summary>
        /// Reason a run may not start, or null or empty when it may. A pending restore takes
        /// precedence over the rig's own answer, and a rig that throws counts as no blocker.
        /// </summary>
        public string Blocker
        {
            get
            {
                if (m_restorePending) return "Auto-tune is still putting your settings back. Wait a moment, then start it again.";
                try { return m_rig.Blocker; }
                catch (Exception ex)
                {
                    Plugin.LogWarning("[Tune] The fly-by could not be asked whether Auto-tune may start: " + ex.Message);
                    return null;
                }
            }
        }

        public float RemainingSeconds
        {
            get { return IsRunning ? m_remainingSeconds : 0f; }
        }

        /// <summary>
        /// Before/after rows for the proposal, refreshed from the rig at most every half second and
        /// served from the cache in between.
        /// </summary>
        public IReadOnlyList<TuneSegmentRow> ProposalFps
        {
            get
            {
                if (State != AutoTuneState.Proposal) return Array.Empty<TuneSegmentRow>();
                if (m_rig.Now - m_fpsAt >= 0.5)
                {
                    m_fpsAt = m_rig.Now;
                    m_fpsRows = m_rig.Compare(m_startFp, m_proposalFp);
                }
                return m_fpsRows;
            }
        }

        /// <summary>
        /// A shown proposal or failure is discarded first; any other non-idle state makes the call
        /// do nothing. A blocker turns straight into the Failed state without touching any setting.
        /// </summary>
        public void Start()
        {
            if (State == AutoTuneState.Proposal || State == AutoTuneState.Failed) Discard();
            if (State != AutoTuneState.Idle) return;
            string blocker = Blocker;
            if (!string.IsNullOrEmpty(blocker))
            {
                m_proposal.Clear();
                m_failure = blocker;
                m_note = "";
                SetState(AutoTuneState.Failed, blocker);
                return;
            }
            // The run id moves on first, so any late callback of an earlier run is ignored; then
            // every per-run field goes back to its start value.
            m_runId++;
            m_proposal.Clear();
            m_taken.Clear();
            m_raisedSteps.Clear();
            m_failure = "";
            m_note = "";
            m_capHit = false;
            m_confirmed = false;
            m_finalHoldFps = 0f;
            // Budget fields start at their unlimited defaults and are trimmed by ApplyBudget once
            // Run starts.
            m_reprobeNow = m_options.Reprobe;
            m_measureLimit = int.MaxValue;
            m_fullConfirm = true;
            m_baselineHeld = false;
            m_place = "";
            m_atPlace = "";
            m_measure = null;
            m_measurePlace = "";
            m_goSeconds = m_options.GoToSeconds;
            m_findSeconds = 0f;
            m_waitFull = null;
            m_waitFullResume = null;
            m_waitEarly = false;
            m_partialStart = false;
            m_lastWaited = 0f;
            m_disproved.Clear();
            m_disprovals = 0;
            m_startedAt = m_rig.Now;
            m_lastSwitchAt = -1e9;
            ProbesRun = LoopsFlown = SwitchViolations = Writes = 0;
            Trips = ApplyLaps = MeasureProbes = ReProbes = RaiseProbes = SearchSteps = Repeats = 0;
            Log.Clear();
            try
            {
                // The start fingerprint and the knobs are read before the temporary scope begins
                // or anything is written, and the iterator is created and pumped last; an
                // exception anywhere here fails the run, which restores the start values.
                TuneStats.ReleaseHold();
                m_startFp = m_rig.Fingerprint;
                BuildKnobs();
                TuneSeams.BeginTemporary();
                m_inTemporary = true;
                m_recordHold = TuneSeams.HoldPresetRecord();
                m_rig.Pin(m_startFp, true);
                m_run = Run();
                SetState(AutoTuneState.FindingSlowest, "Starting");
                Pump(m_runId);
            }
            catch (Exception ex)
            {
                Plugin.LogWarning("[Tune] Auto-tune could not start: " + ex);
                Fail("Auto-tune could not start (" + ex.GetType().Name + "). Your settings are as they were.");
            }
        }

        /// <summary>
        /// Cancels callbacks, restores the start values (brightness ones behind a fade) and returns
        /// to Idle; with a fade pending, the run's scope closes later, when the fade finishes.
        /// </summary>
        public void Stop()
        {
            if (State == AutoTuneState.Idle) return;
            Cancel();
            EndRun(true);
            m_proposal.Clear();
            SetState(AutoTuneState.Idle, "");
        }

        public void Discard()
        {
            Stop();
        }

        /// <summary>
        /// The changed values are collected first because EndRun resets every Step to its start
        /// step. The originals are written back and the run closes, and only then are the proposed
        /// values written to the entries, without a fade. A failed write is logged and the
        /// remaining ones still go through.
        /// </summary>
        public void Keep()
        {
            if (State != AutoTuneState.Proposal) return;
            TuneStats.ReleaseHold();
            var written = new List<KeyValuePair<Knob, object>>();
            foreach (var k in m_knobs)
                if (k.Step != k.StartStep) written.Add(new KeyValuePair<Knob, object>(k, k.ValueOf(k.Step)));
            Cancel();
            EndRun(false);
            foreach (var w in written)
            {
                try { w.Key.Entry.BoxedValue = w.Value; }
                catch (Exception ex)
                {
                    Plugin.LogWarning("[Tune] Auto-tune could not keep " + w.Key.K.Label + ": " + ex.Message);
                }
            }
            m_proposal.Clear();
            SetState(AutoTuneState.Idle, "");
        }

        /// <summary>
        /// Each call may finish an overdue fade restore, resolve a pending round wait, end the run
        /// at the cap, or fail an operation that exceeded its budget.
        /// </summary>
        public void Tick(float dt)
        {
            if (m_restorePending && m_rig.Now - m_restoreAsked > RestoreFallbackSeconds)
            {
                Log.Add("restore without the fade");
                var finish = m_restoreFinish;
                if (finish != null) finish();
            }
            // CheckWaitFull can resume the iterator, which may fail or finish the run, so
            // IsRunning is tested again afterwards.
            if (!IsRunning) return;
            CheckWaitFull();
            if (!IsRunning) return;
            double now = m_rig.Now;
            if (!m_capHit && now - m_startedAt >= m_options.CapSeconds)
            {
                m_capHit = true;
                Log.Add("cap reached after " + (now - m_startedAt).ToString("0", Inv) + " s");
            }
            // A running probe is allowed to end first; this check and Pump end the run at the cap
            // as soon as no probe is in flight.
            if (m_capHit && !m_probeInFlight)
            {
                EndAtCap();
                return;
            }
            // m_waitStarted and m_waitBudget belong to the Starter currently awaited; exceeding
            // the budget fails the run and restores the settings.
            if (now - m_waitStarted > m_waitBudget)
                Fail("The fly-by did not answer in time, so Auto-tune stopped and put your settings back.");
        }

        private void SetState(AutoTuneState state, string text)
        {
            State = state;
            m_phaseText = text;
            RefreshProgress();
        }

        /// <summary>
        /// Appends the remaining time while running; a Failed state shows only the failure text.
        /// </summary>
        private void RefreshProgress()
        {
            string text = m_phaseText;
            if (IsRunning && m_remainingSeconds > 0f) text += " · " + Left(m_remainingSeconds);
            if (State == AutoTuneState.Failed) text = m_failure;
            Progress = text;
            try
            {
                var changed = Changed;
                if (changed != null) changed();
            }
            catch (Exception ex)
            {
                Plugin.LogWarning("[Tune] An Auto-tune listener failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Example: 45 s gives "less than a minute left"; 130 s gives ceil(2.17), so "about 3 min
        /// left".
        /// </summary>
        private static string Left(float seconds)
        {
            return seconds < 60f ? "less than a minute left" : "about " + Math.Ceiling(seconds / 60f).ToString("0", Inv) + " min left";
        }

        private float Target
        {
            get { return m_target(); }
        }

        /// <summary>
        /// True once Cancel or Finish cleared the iterator; every coroutine tests it after each
        /// yield to stop at once.
        /// </summary>
        private bool Done
        {
            get { return m_run == null; }
        }

        /// <summary>
        /// Cancel comes first so no late callback resumes the run, then the restore, then the
        /// failure state; the proposal is emptied so Keep has nothing to write.
        /// </summary>
        private void Fail(string reason)
        {
            Cancel();
            EndRun(true);
            m_failure = reason;
            m_proposal.Clear();
            Log.Add("failed: " + reason);
            SetState(AutoTuneState.Failed, reason);
        }

        /// <summary>
        /// Invalidates the run without touching settings: moves the id on so pending rig callbacks
        /// return early, and drops the iterator and any pending round wait.
        /// </summary>
        private void Cancel()
        {
            m_runId++;
            m_run = null;
            m_probeInFlight = false;
            m_waitFull = null;
            m_waitFullResume = null;
        }

        /// <summary>
        /// Closes at once unless RestoreOriginals deferred brightness writes behind a fade; in that
        /// case its finish callback calls CloseRun later.
        /// </summary>
        private void EndRun(bool fade)
        {
            if (RestoreOriginals(fade)) return;
            CloseRun();
        }

        /// <summary>
        /// Ends the temporary scope and the preset-record hold once each, unpins both fingerprints
        /// and clears per-run caches; each risky call is caught separately, so one that fails does
        /// not stop the rest.
        /// </summary>
        private void CloseRun()
        {
            if (m_inTemporary)
            {
                m_inTemporary = false;
                try { TuneSeams.EndTemporary(); }
                catch (Exception ex) { Plugin.LogWarning("[Tune] Auto-tune could not end the temporary scope: " + ex.Message); }
            }
            if (m_recordHold != null)
            {
                try { m_recordHold.Dispose(); } catch (Exception) { }
                m_recordHold = null;
            }
            try
            {
                if (m_startFp.Length > 0) m_rig.Pin(m_startFp, false);
                if (m_proposalFp.Length > 0) m_rig.Pin(m_proposalFp, false);
            }
            catch (Exception) { }
            m_proposalFp = "";
            m_fpsRows = Array.Empty<TuneSegmentRow>();
            m_fpsAt = -1e9;
            m_remainingSeconds = 0f;
            m_disproved.Clear();
        }

        /// <summary>
        /// Writes the start value back inside a preset-write bracket, skipping the write when the
        /// entry already holds an equal value.
        /// </summary>
        private void WriteOriginal(Knob k)
        {
            try
            {
                TuneSeams.BeginPresetWrite();
                try
                {
                    if (!Equals(k.Entry.BoxedValue, k.StartValue))
                        k.Entry.BoxedValue = k.StartValue;
                }
                finally { TuneSeams.EndPresetWrite(); }
            }
            catch (Exception ex)
            {
                Plugin.LogWarning("[Tune] Auto-tune could not put back " + k.K.Label + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Puts every setting back and resets Step and Applied to the start step. With fade,
        /// brightness settings whose value changed are left for a fade, and the method returns true
        /// so the run closes in finish instead of now.
        /// </summary>
        private bool RestoreOriginals(bool fade)
        {
            var later = new List<Knob>();
            foreach (var k in m_knobs)
            {
                if (fade && k.Brightness && !Equals(k.Entry.BoxedValue, k.StartValue)) later.Add(k);
                else WriteOriginal(k);
                k.Step = k.Applied = k.StartStep;
                k.Saved = 0f;
            }
            if (later.Count == 0) return false;
            m_restorePending = true;
            m_restoreAsked = m_rig.Now;
            bool wrote = false, closed = false;
            // write and finish guard themselves with flags because the rig may call either, the
            // catch below calls finish, and Tick's fallback may call finish again; finish runs
            // write first, so the values come back even if write was never called.
            Action write = () =>
            {
                if (wrote) return;
                wrote = true;
                foreach (var k in later) WriteOriginal(k);
                Writes += later.Count;
            };
            Action finish = () =>
            {
                write();
                if (closed) return;
                closed = true;
                m_restorePending = false;
                m_restoreFinish = null;
                CloseRun();
            };
            m_restoreFinish = finish;
            Log.Add("restore behind a fade: " + later.Count.ToString(Inv) + " settings");
            // The rig receives write and finish; if FadeSwitch throws, finish writes the values
            // and closes the run straightaway.
            try { m_rig.FadeSwitch(write, finish); }
            catch (Exception ex)
            {
                Plugin.LogWarning("[Tune] The fade for putting settings back failed: " + ex.Message);
                finish();
            }
            return true;
        }

        /// <summary>
        /// One Knob per table row that has an entry and at least one step, skipping null rows;
        /// Index equals the list position.
        /// </summary>
        private void BuildKnobs()
        {
            m_knobs = new List<Knob>();
            var rows = TuneSeams.Knobs();
            if (rows == null) return;
            foreach (var row in rows)
            {
                if (row == null || row.Entry == null || row.Steps == null || row.Steps.Count < 1) continue;
                int step = StepOf(row);
                m_knobs.Add(new Knob
                {
                    K = row,
                    Entry = row.Entry,
                    Index = m_knobs.Count,
                    StartValue = row.Entry.BoxedValue,
                    StartStep = step,
                    Step = step,
                    Applied = step
                });
            }
        }

        /// <summary>
        /// Finds the step matching the entry's current value: the knob's CurrentStep if its value
        /// is equal, else the first equal step, else the numerically nearest. Example: steps 0.5,
        /// 1, 2 and value 1.4 give distances 0.9, 0.4, 0.6, so step 1. A non-numeric value falls
        /// back to CurrentStep clamped into range.
        /// </summary>
        internal static int StepOf(TuneKnob knob)
        {
            object value = knob.Entry.BoxedValue;
            int count = knob.Steps.Count;
            int current = knob.CurrentStep();
            if (current >= 0 && current < count && Equals(knob.Steps[current], value)) return current;
            for (int i = 0; i < count; i++)
                if (Equals(knob.Steps[i], value)) return i;
            double current_value;
            try { current_value = Convert.ToDouble(value, Inv); }
            catch (Exception) { return Math.Min(Math.Max(current, 0), count - 1); }
            int best = 0;
            double best_d = double.MaxValue;
            for (int i = 0; i < count; i++)
            {
                double d;
                // Steps that do not convert are skipped; if none converts, step 0 is returned.
                try { d = Math.Abs(Convert.ToDouble(knob.Steps[i], Inv) - current_value); }
                catch (Exception) { continue; }
                if (d < best_d) { best_d = d; best = i; }
            }
            return best;
        }

        /// <summary>
        /// A setting may move only if it applies without a restart, is not locked, and its kind is
        /// not RestartOnly.
        /// </summary>
        private static bool Movable(TuneKnob k)
        {
            if (k.NeedsRestart) return false;
            if (AutoTuneLocks.IsLocked(k.Entry.Definition.Section, k.Entry.Definition.Key)) return false;
            return TuneStats.KindOf(k.Entry.Definition.Section, k.Entry.Definition.Key)
                != TuneEntryKind.RestartOnly;
        }

        /// <summary>
        /// Movable settings that can go one step down (Step above 0) or one step up (Step below the
        /// last) from their planned step.
        /// </summary>
        private List<Knob> EligibleKnobs(bool down)
        {
            var list = new List<Knob>();
            foreach (var k in m_knobs)
            {
                if (!Movable(k.K)) continue;
                if (down ? k.Step > 0 : k.Step < k.K.Steps.Count - 1) list.Add(k);
            }
            return list;
        }

        /// <summary>
        /// Logical is the planned step of every knob and Physical the step last written, both
        /// indexed like m_knobs; comparing them tells whether an apply is needed.
        /// </summary>
        private int[] Logical()
        {
            var a = new int[m_knobs.Count];
            for (int i = 0; i < a.Length; i++) a[i] = m_knobs[i].Step;
            return a;
        }

        private int[] Physical()
        {
            var a = new int[m_knobs.Count];
            for (int i = 0; i < a.Length; i++) a[i] = m_knobs[i].Applied;
            return a;
        }

        private static bool SameState(int[] a, int[] b)
        {
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        /// <summary>
        /// True if any brightness-changing knob differs between two states, which decides whether a
        /// probe needs a fade.
        /// </summary>
        private bool BrightnessDiffers(int[] from, int[] to)
        {
            for (int i = 0; i < m_knobs.Count; i++)
                if (m_knobs[i].Brightness && from[i] != to[i]) return true;
            return false;
        }

        /// <summary>
        /// Writes only the knobs whose Applied step differs from the target state, updating Applied
        /// per successful write; a failed write is logged and leaves Applied unchanged, so a later
        /// ApplyState tries again. The switch gap is checked once per call that wrote anything.
        /// </summary>
        private void ApplyState(int[] state)
        {
            bool wrote = false;
            for (int i = 0; i < m_knobs.Count; i++)
            {
                var k = m_knobs[i];
                int step = state[i];
                if (k.Applied == step) continue;
                try
                {
                    TuneSeams.BeginPresetWrite();
                    try { k.Entry.BoxedValue = k.ValueOf(step); }
                    finally { TuneSeams.EndPresetWrite(); }
                    k.Applied = step;
                    wrote = true;
                    Writes++;
                }
                catch (Exception ex)
                {
                    Plugin.LogWarning("[Tune] Auto-tune could not set " + k.K.Label + ": " + ex.Message);
                }
            }
            if (!wrote) return;
            double now = m_rig.Now;
            // Gaps shorter than the minimum by more than 0.05 s are counted and logged.
            if (now - m_lastSwitchAt < m_options.MinSwitchGapSeconds - 0.05)
            {
                SwitchViolations++;
                Log.Add("switch after only " + (now - m_lastSwitchAt).ToString("0.00", Inv) + " s");
            }
            m_lastSwitchAt = now;
        }

        /// <summary>
        /// Advances Run until it yields a Starter, then starts it. A resume that fires
        /// synchronously while Pump is still running sets m_again, and the do-while runs again
        /// instead of nesting; a changed run id ends the loop. An exception from the iterator or a
        /// Starter fails the run.
        /// </summary>
        private void Pump(int run)
        {
            if (run != m_runId) return;
            if (m_pumping) { m_again = true; return; }
            m_pumping = true;
            try
            {
                do
                {
                    m_again = false;
                    if (m_run == null) break;
                    if (run != m_runId) return;
                    // The cap is honoured between steps too, once no probe is running.
                    if (m_capHit && !m_probeInFlight)
                    {
                        EndAtCap();
                        return;
                    }
                    bool more;
                    Starter awaited;
                    try
                    {
                        more = m_run.MoveNext();
                    }
                    catch (Exception ex)
                    {
                        Plugin.LogWarning("[Tune] Auto-tune failed: " + ex);
                        Fail("Auto-tune stopped by an error (details are in BepInEx/LogOutput.log). Your settings are back.");
                        return;
                    }
                    // The iterator may have called Fail or Finish itself, which clears m_run.
                    if (!more || m_run == null) break;
                    if (run != m_runId) return;
                    awaited = m_run.Current;
                    // Captured id: a resume from a cancelled run finds a different m_runId and
                    // does nothing.
                    int id = m_runId;
                    m_waitStarted = m_rig.Now;
                    try
                    {
                        awaited(() =>
                        {
                            if (id != m_runId) return;
                            Pump(id);
                        });
                    }
                    catch (Exception ex)
                    {
                        Plugin.LogWarning("[Tune] Auto-tune failed: " + ex);
                        Fail("Auto-tune stopped by an error (details are in BepInEx/LogOutput.log). Your settings are back.");
                        return;
                    }
                }
                while (m_again && run == m_runId);
            }
            finally
            {
                m_pumping = false;
            }
        }

        /// <summary>
        /// Wraps a starter so the wait budget is set when it actually starts, not when it is
        /// created.
        /// </summary>
        private Starter Do(Action<Action> begin, float budgetSeconds)
        {
            return resume =>
            {
                m_waitBudget = budgetSeconds;
                begin(resume);
            };
        }

        /// <summary>
        /// At least 120 s, and at least 1.25 loops or twice the rig's trip estimate, each plus 60
        /// s. Example: trip 40 s and loop 200 s give max(120, 310, 140) = 310 s.
        /// </summary>
        private float TripBudget(string place)
        {
            float trip = m_rig.TripSeconds(place);
            return Math.Max(120f, Math.Max(LoopTime() * 1.25f + 60f, trip * 2f + 60f));
        }

        /// <summary>
        /// m_ok and m_atPlace record the rig's answer before resume continues the run.
        /// </summary>
        private Starter GoTo(string place)
        {
            return Do(resume =>
            {
                Trips++;
                m_rig.GoTo(place, ok =>
                {
                    m_ok = ok;
                    m_atPlace = ok ? place : "";
                    resume();
                });
            }, TripBudget(place));
        }

        /// <summary>
        /// Waits until the current settings have numbers for a full loop, or the settings change.
        /// After 1.4 times the expected seconds plus 30 the wait ends anyway, with m_ok still true;
        /// the hard budget is 1.5 times plus 180. Example: 100 s gives 170 s soft and 330 s hard.
        /// </summary>
        private Starter WaitRound(float finishSeconds)
        {
            return Do(resume =>
            {
                string fingerprint = m_rig.Fingerprint;
                // Cleared because flying on leaves the place the run was at.
                m_atPlace = "";
                m_waitFull = () => m_rig.HasFullLoop(fingerprint) || m_rig.Fingerprint != fingerprint;
                m_waitFullResume = resume;
                m_waitFullStart = m_rig.Now;
                m_waitFullSoft = finishSeconds * 1.4f + RestoreFallbackSeconds;
                m_ok = true;
                // Tested at once in case the condition already holds, which resumes synchronously
                // inside Pump.
                CheckWaitFull();
            }, finishSeconds * 1.5f + 180f);
        }

        /// <summary>
        /// Fewest places with numbers that count as enough coverage: a third rounded up, at least
        /// 3. Example: 10 places give 4, and 4 places give 3.
        /// </summary>
        private static int ThinLimit(int total)
        {
            return Math.Max(3, (total + 2) / 3);
        }

        /// <summary>
        /// Rate-limited to once a second. True when the place the fly-by is in now has at least
        /// MinHereFrames frames and a positive hold below target; it also sets m_waitEarly so the
        /// note can say collecting stopped there.
        /// </summary>
        private bool SlowHere(string fingerprint)
        {
            double now = m_rig.Now;
            if (now - m_slowCheckAt < 1.0) return false;
            m_slowCheckAt = now;
            string here = m_rig.CurrentPlace;
            if (string.IsNullOrEmpty(here)) return false;
            foreach (var row in m_rig.Compare(fingerprint, fingerprint))
            {
                if (!string.Equals(row.Name, here, StringComparison.Ordinal)) continue;
                bool slow = row.NowFrames >= MinHereFrames && HoldOf(row) > 0f
                    && HoldOf(row) < Target;
                if (slow) m_waitEarly = true;
                return slow;
            }
            return false;
        }

        /// <summary>
        /// Like WaitRound, but also ends as soon as SlowHere finds the current place too slow;
        /// maxSeconds is the soft limit.
        /// </summary>
        private Starter WaitNumbers(float maxSeconds)
        {
            return Do(resume =>
            {
                string fingerprint = m_rig.Fingerprint;
                m_atPlace = "";
                m_slowCheckAt = -1e9;
                m_waitEarly = false;
                m_waitFull = () => m_rig.HasFullLoop(fingerprint) || m_rig.Fingerprint != fingerprint
                    || SlowHere(fingerprint);
                m_waitFullResume = resume;
                m_waitFullStart = m_rig.Now;
                m_waitFullSoft = maxSeconds;
                m_ok = true;
                CheckWaitFull();
            }, maxSeconds + 180f);
        }

        /// <summary>
        /// Resolves the pending wait when its condition holds or the soft limit passed. The fields
        /// are cleared before resume runs, because resume may start a new wait straightaway.
        /// </summary>
        private void CheckWaitFull()
        {
            if (m_waitFull == null) return;
            double waited = m_rig.Now - m_waitFullStart;
            if (!m_waitFull() && waited <= m_waitFullSoft) return;
            var resume = m_waitFullResume;
            m_waitFull = null;
            m_waitFullResume = null;
            m_lastWaited = (float)waited;
            LoopsFlown++;
            Log.Add("waited " + waited.ToString("0", Inv) + " s for the numbers of a round");
            if (resume != null) resume();
        }

        /// <summary>
        /// A is the planned state and B the same with one knob at toStep. Laps run in pairs, A then
        /// B, then B then A, so two rounds give A B B A and neighbouring laps share a state,
        /// halving the switches. A fade is used if any switch, including the one from the applied
        /// state to the first lap, changes a brightness setting.
        /// </summary>
        private Starter ProbeStep(Knob knob, int toStep)
        {
            int rounds = m_options.EffectiveRounds;
            int laps = rounds * 2;
            float lapSeconds = m_options.EffectiveLapSeconds;
            int[] A = Logical();
            int[] B = (int[])A.Clone();
            B[knob.Index] = toStep;
            int[][] state = new int[laps][];
            bool[] isB = new bool[laps];
            for (int lap = 0; lap < rounds; lap++)
            {
                bool phaseA = (lap & 1) == 0;
                state[2 * lap] = phaseA ? A : B;
                state[2 * lap + 1] = phaseA ? B : A;
                isB[2 * lap] = !phaseA;
                isB[2 * lap + 1] = phaseA;
            }
            bool fade = BrightnessDiffers(Physical(), state[0]);
            // Once one switch needs a fade, the remaining ones are not checked.
            for (int lap = 1; lap < laps && !fade; lap++) fade = BrightnessDiffers(state[lap - 1], state[lap]);
            string what = knob.K.Label + " " + A[knob.Index].ToString(Inv) + ">" + toStep.ToString(Inv);
            return RunProbe(laps, lapSeconds, fade, state, isB, what);
        }

        /// <summary>
        /// Writes the planned state in a single lap counted as A and measures it, so confirmation
        /// starts from numbers taken under the proposed settings.
        /// </summary>
        private Starter ApplyProbe()
        {
            int[] current = Logical();
            bool fade = BrightnessDiffers(Physical(), current);
            ApplyLaps++;
            return RunProbe(1, m_options.EffectiveLapSeconds, fade, new[] { current }, new bool[1], "apply");
        }

        /// <summary>
        /// The rig calls back per lap to apply that lap's state, per lap with its frame times in
        /// ms, and once at the end; each callback ignores itself once the run id has changed. A
        /// failed end fails the run; otherwise the frames become m_measure. Budget: three times the
        /// probe length plus 60 s.
        /// </summary>
        private Starter RunProbe(int laps, float lapSeconds, bool fade, int[][] lapState, bool[] isB, string what)
        {
            return Do(resume =>
            {
                var frames = new float[laps][];
                int id = m_runId;
                ProbesRun++;
                m_probeInFlight = true;
                Log.Add("probe " + what + " fade=" + fade);
                m_rig.Probe(laps, lapSeconds, fade,
                    lap =>
                    {
                        if (id != m_runId) return;
                        Log.Add("lap " + lap + (isB[lap] ? " B" : " A"));
                        ApplyState(lapState[lap]);
                    },
                    (lap, ms) =>
                    {
                        if (id != m_runId) return;
                        // A lap without frames is stored as empty, which Evaluate counts as a bad
                        // lap.
                        frames[lap] = ms ?? new float[0];
                    },
                    ok =>
                    {
                        if (id != m_runId) return;
                        m_probeInFlight = false;
                        if (!ok)
                        {
                            Fail("The fly-by stopped while Auto-tune was measuring, so it put your settings back.");
                            return;
                        }
                        m_measure = Evaluate(frames, isB);
                        m_measurePlace = m_place;
                        resume();
                    });
            }, laps * lapSeconds * 3f + 60f);
        }

        /// <summary>
        /// Averages each lap's frame times and splits them by side; any lap with fewer than 5
        /// frames makes the result not Ok. Example: A laps averaging 20 and 21 ms and B laps 18 and
        /// 18.5 ms give SavedMs 20.5 - 18.25 = 2.25 and NoiseMs max(1, 0.5) = 1. With no A lap, an
        /// empty result that is not Ok is returned.
        /// </summary>
        private Measure Evaluate(float[][] laps, bool[] isB)
        {
            var pairA = new List<float>();
            var pairB = new List<float>();
            var rawA = new List<float[]>();
            var rawB = new List<float[]>();
            bool ok = true;
            for (int lap = 0; lap < laps.Length; lap++)
            {
                float[] ms = laps[lap];
                if (ms == null || ms.Length < 5) { ok = false; continue; }
                float sum = 0f;
                foreach (float m in ms) sum += m;
                float avg = sum / ms.Length;
                if (isB[lap])
                {
                    pairB.Add(avg);
                    rawB.Add(ms);
                }
                else
                {
                    pairA.Add(avg);
                    rawA.Add(ms);
                }
            }

            var result = new Measure();
            if (pairA.Count == 0)
                return result;
            result.HoldFpsA = HoldFps(rawA);
            result.NoiseMs = Spread(pairA);
            float A = Median(pairA);
            if (pairB.Count > 0)
            {
                result.HoldFpsB = HoldFps(rawB);
                result.NoiseMs = Math.Max(result.NoiseMs, Spread(pairB));
                result.SavedMs = A - Median(pairB);
            }
            // A single-lap apply probe has no B side and is still Ok.
            result.Ok = ok && (pairB.Count > 0 || isB.Length == 1);
            return result;
        }

        /// <summary>
        /// Works on a sorted copy, so the caller's list order is kept; both callers pass at least
        /// one value.
        /// </summary>
        private static float Median(List<float> values)
        {
            var a = new List<float>(values);
            a.Sort();
            int n = a.Count;
            return n % 2 == 1 ? a[n / 2] : (a[n / 2 - 1] + a[n / 2]) / 2f;
        }

        /// <summary>
        /// Max minus min; zero for fewer than two values.
        /// </summary>
        private static float Spread(List<float> values)
        {
            float lo = float.MaxValue, hi = float.MinValue;
            foreach (float v in values)
            {
                if (v < lo) lo = v;
                if (v > hi) hi = v;
            }
            return values.Count >= 2 ? hi - lo : 0f;
        }

        /// <summary>
        /// Hold rate over all frames of the given laps, converted from ms to seconds for
        /// FrameStats.Compute; the 1% low or the average, depending on the hold mode.
        /// </summary>
        private float HoldFps(List<float[]> laps)
        {
            var ms = new List<float>();
            foreach (var lap in laps)
                foreach (float m in lap) ms.Add(m / 1000f);
            var stats = GraphicsOverdrive.Benchmark.FrameStats.Compute(ms);
            return (float)(m_hold() == AutoTuneHold.Low1 ? stats.Low1Fps : stats.AvgFps);
        }

        private float HoldOf(TuneSegmentRow row)
        {
            return m_hold() == AutoTuneHold.Low1 ? row.NowLow1Fps : row.NowAvgFps;
        }

        /// <summary>
        /// Row with the lowest positive hold, considering only places on the current route (if the
        /// route lists any) and skipping disproved ones; null when none qualifies.
        /// </summary>
        private TuneSegmentRow SlowestOf(IReadOnlyList<TuneSegmentRow> rows)
        {
            var segments = new HashSet<string>(StringComparer.Ordinal);
            var source = m_rig.Segments;
            if (source != null) foreach (var s in source) segments.Add(s.Name);
            TuneSegmentRow worst = null;
            foreach (var row in rows)
            {
                if (HoldOf(row) <= 0f) continue;
                if (segments.Count > 0 && !segments.Contains(row.Name)) continue;
                if (m_disproved.Contains(row.Name)) continue;
                if (worst == null || HoldOf(row) < HoldOf(worst)) worst = row;
            }
            return worst;
        }

        /// <summary>
        /// A saving counts only above MinSavingMs and above half the probe's noise. Example:
        /// MinSavingMs 0.3 and noise 1.2 ms make the bar 0.6, so 0.5 ms is rejected and 0.7 ms
        /// accepted.
        /// </summary>
        private bool Useful(Measure m)
        {
            return m.Ok && m.SavedMs > Math.Max(m_options.MinSavingMs, m.NoiseMs * 0.5f);
        }

        /// <summary>
        /// Length of one step probe: two laps per round.
        /// </summary>
        private float ProbeSeconds()
        {
            return m_options.EffectiveRounds * 2 * m_options.EffectiveLapSeconds;
        }

        /// <summary>
        /// Counts re-probes as one batch per search step after the first, each batch as large as
        /// the re-probe setting but no larger than the measured count.
        /// </summary>
        private float Plan(bool findLoop, int measureProbes, int searchSteps, bool confirm,
            int raiseProbes, bool reconfirm)
        {
            int nextReprobes = Math.Max(0, searchSteps - 1)
                * Math.Min(m_reprobeNow, Math.Max(measureProbes, 1));
            return PlanExact(findLoop, measureProbes, nextReprobes, confirm, raiseProbes, reconfirm);
        }

        /// <summary>
        /// Sum of the planned parts. Example: find 0, trip 30, probe 40, 5 measures, 4 re-probes,
        /// confirm with a 10 s lap and a 240 s round gives 30 + 200 + 160 + 250 = 640 s. Raise
        /// probes add a second trip, and reconfirm adds another lap and round.
        /// </summary>
        internal float PlanExact(bool findLoop, int measureProbes, int reprobes, bool confirm,
            int raiseProbes, bool reconfirm)
        {
            float probe = ProbeSeconds();
            float round = RoundWait();
            float trip = m_goSeconds;
            float lapSeconds = m_options.EffectiveLapSeconds;
            float seconds = 0f;
            if (findLoop) seconds += m_findSeconds;
            seconds += trip;
            seconds += measureProbes * probe;
            seconds += reprobes * probe;
            if (confirm) seconds += lapSeconds + (m_fullConfirm ? round : 0f);
            if (raiseProbes > 0)
            {
                seconds += trip;
                seconds += raiseProbes * probe;
            }
            if (reconfirm) seconds += lapSeconds + (m_fullConfirm ? round : 0f);
            return seconds;
        }

        private void Remaining(bool findLoop, int measureProbes, int searchSteps, bool confirm,
            int raiseProbes, bool reconfirm)
        {
            // Never more than the time the limit leaves.
            m_remainingSeconds = Math.Min(Plan(findLoop, measureProbes, searchSteps, confirm, raiseProbes, reconfirm),
                (float)Math.Max(TimeLeft(), 0d));
            RefreshProgress();
        }

        /// <summary>
        /// Remaining time during the search: reprobesNow for the current batch plus one batch per
        /// later step.
        /// </summary>
        private void RemainingSearch(int reprobesNow, int stepsAfter, int candidates)
        {
            int reprobesLater = Math.Max(stepsAfter - 1, 0)
                * Math.Min(m_reprobeNow, Math.Max(candidates, 1));
            m_remainingSeconds = Math.Min(PlanExact(false, 0, reprobesNow + reprobesLater, true, 0, false),
                (float)Math.Max(TimeLeft(), 0d));
            RefreshProgress();
        }

        private float LoopTime()
        {
            return m_rig.LoopSeconds;
        }

        /// <summary>
        /// Expected wait for the numbers of a round once a place is reached: all but one segment of
        /// a loop. Example: a 300 s loop with 5 segments gives 240 s; one segment or none gives the
        /// whole loop.
        /// </summary>
        private float RoundWait()
        {
            var segments = m_rig.Segments;
            int count = segments == null ? 0 : segments.Count;
            if (count <= 1) return LoopTime();
            return LoopTime() * (count - 1) / count;
        }

        /// <summary>
        /// Falls back to GoToSeconds when the rig throws or reports a negative time; zero is kept
        /// and means already there.
        /// </summary>
        private float Trip(string place)
        {
            float trip;
            try { trip = m_rig.TripSeconds(place); }
            catch (Exception) { trip = -1f; }
            return trip >= 0f ? trip : m_options.GoToSeconds;
        }

        /// <summary>
        /// Mean of the positive trip times over the route, or GoToSeconds when there are none.
        /// </summary>
        private float AverageTrip()
        {
            var segments = m_rig.Segments;
            if (segments == null || segments.Count == 0) return m_options.GoToSeconds;
            float total = 0f;
            int n = 0;
            foreach (var s in segments)
            {
                float trip;
                try { trip = m_rig.TripSeconds(s.Name); }
                catch (Exception) { trip = -1f; }
                if (trip > 0f) { total += trip; n++; }
            }
            return n > 0 ? total / n : m_options.GoToSeconds;
        }

        /// <summary>
        /// Time kept back for confirming: one probe, 20 s spare, and 1.15 round waits when a full
        /// round is planned.
        /// </summary>
        private float ConfirmReserve()
        {
            return ProbeSeconds() + 20f + (m_fullConfirm ? RoundWait() * 1.15f : 0f);
        }

        /// <summary>
        /// Finishing a round fits when the time left covers 1.3 times the finish time plus one trip
        /// and two probes. Example: finish 200, trip 30 and probe 40 need 370 s.
        /// </summary>
        private bool FinishFits(double timeLeft, float finishSeconds)
        {
            return timeLeft >= finishSeconds * 1.3f + m_goSeconds + 2f * ProbeSeconds();
        }

        /// <summary>
        /// Trims how many settings are measured and re-probed so the search fits the time left.
        /// Re-probes are dropped first, down to one, then measured settings, down to MinMeasured or
        /// the eligible count.
        /// </summary>
        private void Budget(double timeLeft, bool findLoop, int eligible, int steps,
            out int measure, out int reprobe)
        {
            float probe = ProbeSeconds();
            // Find time is counted with a 10% margin here.
            double overhead = timeLeft - (findLoop ? m_findSeconds * 1.1f : 0f) - m_goSeconds;
            // A full confirming round is planned only if at least four probes remain after a full
            // reserve; ConfirmReserve below reads the result.
            m_fullConfirm = overhead - (probe + 20f + RoundWait() * 1.15f) >= 4f * probe;
            double budget = overhead - ConfirmReserve();
            measure = eligible;
            reprobe = Math.Min(m_options.Reprobe, Math.Max(eligible, 1));
            int minMeasure = Math.Min(eligible, MinMeasured);
            // Example: probe 40 s, budget 300, 8 eligible, 3 steps, Reprobe 3: (8+6)*40 = 560,
            // (8+4)*40 = 480, (8+2)*40 = 400, then measuring 7 gives 360, 6 gives 320 and 5 gives
            // 280, which fits.
            while ((measure > minMeasure || reprobe > 1)
                && (measure + Math.Max(steps - 1, 0) * Math.Min(reprobe, Math.Max(measure, 1))) * probe
                    > budget)
            {
                if (reprobe > 1) reprobe--;
                else measure--;
            }
        }

        private int ApplyBudget(bool findLoop, int eligible, int steps)
        {
            int measure, reprobe;
            Budget(TimeLeft(), findLoop, eligible, steps, out measure, out reprobe);
            m_measureLimit = measure;
            m_reprobeNow = reprobe;
            // Logs only when something was trimmed.
            if (measure < eligible || reprobe < Math.Min(m_options.Reprobe, Math.Max(eligible, 1)))
                Log.Add("budget: " + measure.ToString(Inv) + " of " + eligible.ToString(Inv)
                    + " settings measured, " + reprobe.ToString(Inv) + " re-probes a step");
            return measure;
        }

        /// <summary>
        /// Copy sorted by visual weight, heaviest first, ties by table order, cut to n.
        /// </summary>
        private static List<Knob> BiggestFirst(List<Knob> list, int n)
        {
            var sorted = new List<Knob>(list);
            sorted.Sort((x, y) =>
            {
                int c = y.Weight.CompareTo(x.Weight);
                return c != 0 ? c : x.Index.CompareTo(y.Index);
            });
            if (sorted.Count > n) sorted.RemoveRange(n, sorted.Count - n);
            return sorted;
        }

        /// <summary>
        /// Trip length beyond which a place counts as far; the actual limit grows to a fifth of the
        /// time left.
        /// </summary>
        private const float FarSeconds = 90f;

        /// <summary>
        /// Example: 600 s left makes the limit 120 s and the ceiling 300 s. A slowest place within
        /// the limit is taken. A far one is still taken when no place is near, or when the slowest
        /// near place already holds the target and the trip fits in half the time left; otherwise
        /// the slowest near place is used and a note explains why.
        /// </summary>
        private TuneSegmentRow ChoosePlace(IReadOnlyList<TuneSegmentRow> rows)
        {
            TuneSegmentRow slowest = SlowestOf(rows);
            if (slowest == null) return null;
            float left = (float)TimeLeft();
            float limit = Math.Max(FarSeconds, left * 0.2f);
            float ceiling = left * 0.5f;
            float trip = Trip(slowest.Name);
            if (trip <= limit) return slowest;
            var known = new HashSet<string>(StringComparer.Ordinal);
            var source = m_rig.Segments;
            if (source != null) foreach (var s in source) known.Add(s.Name);
            var nearby = new List<TuneSegmentRow>();
            foreach (var row in rows)
            {
                if (HoldOf(row) <= 0f) continue;
                if (m_disproved.Contains(row.Name)) continue;
                if (known.Count > 0 && !known.Contains(row.Name)) continue;
                if (Trip(row.Name) <= limit) nearby.Add(row);
            }
            nearby.Sort((x, y) => HoldOf(x).CompareTo(HoldOf(y)));
            TuneSegmentRow nearest = nearby.Count > 0 ? nearby[0] : null;
            if (nearest != null && HoldOf(nearest) >= Target && trip <= ceiling) return slowest;
            if (nearest == null) return slowest;
            string note = "The slowest place (" + slowest.Scene + ", " + HoldOf(slowest).ToString("0", Inv)
                + " FPS) is about " + Math.Ceiling(trip / 60f).ToString("0", Inv)
                + " min away, so Auto-tune worked at " + nearest.Scene + " ("
                + HoldOf(nearest).ToString("0", Inv) + " FPS) instead." + (HoldOf(nearest) >= Target
                ? " That holds the target, so nothing was changed." : "");
            m_note = m_note.Length > 0 ? m_note + " " + note : note;
            Log.Add("far: " + slowest.Name + " " + trip.ToString("0", Inv) + " s, took " + nearest.Name);
            return nearest;
        }

        private int CountWithNumbers(string fingerprint, out int total)
        {
            return CountRowsWithNumbers(m_rig.Compare(fingerprint, fingerprint), out total);
        }

        /// <summary>
        /// The now &gt;= m_tripAt test makes a clock that went back recompute.
        /// </summary>
        private float TripEstimate()
        {
            double now = m_rig.Now;
            if (now >= m_tripAt && now - m_tripAt < 5.0) return m_tripValue;
            m_tripAt = now;
            m_tripValue = AverageTrip();
            return m_tripValue;
        }

        /// <summary>
        /// A full round fits when the time left covers 1.1 times its expected seconds plus 5.
        /// </summary>
        private bool FullRoundFits(string fingerprint)
        {
            return TimeLeft() >= m_rig.SecondsToFullRound(fingerprint) * 1.1f + 5f;
        }

        /// <summary>
        /// True when the time left no longer covers the confirm reserve plus one more probe; it
        /// also leaves a note when none is set yet.
        /// </summary>
        private bool OutOfSearchTime()
        {
            if (TimeLeft() >= ConfirmReserve() + ProbeSeconds())
                return false;
            if (m_note.Length == 0)
                m_note = "Auto-tune stopped searching early to keep time for the confirming round (the time limit is " + CapText() + ").";
            return true;
        }

        /// <summary>
        /// Cached for one second per fingerprint; fills m_holdHave and m_holdTotal as a side
        /// effect.
        /// </summary>
        private float SlowestHold(string fingerprint)
        {
            double now = m_rig.Now;
            if (fingerprint == m_holdFp && now >= m_holdAt && now - m_holdAt < 1.0) return m_holdValue;
            var rows = m_rig.Compare(fingerprint, fingerprint);
            var worst = SlowestOf(rows);
            m_holdFp = fingerprint;
            m_holdAt = now;
            m_holdValue = worst != null ? HoldOf(worst) : 0f;
            m_holdHave = CountRowsWithNumbers(rows, out m_holdTotal);
            return m_holdValue;
        }

        /// <summary>
        /// Counts route places with a positive hold in the rows; total is the route length, and
        /// with no route both are zero.
        /// </summary>
        private int CountRowsWithNumbers(IReadOnlyList<TuneSegmentRow> rows, out int total)
        {
            var segments = m_rig.Segments;
            total = segments == null ? 0 : segments.Count;
            if (total == 0) return 0;
            var known = new HashSet<string>(StringComparer.Ordinal);
            foreach (var s in segments) known.Add(s.Name);
            int have = 0;
            foreach (var row in rows)
                if (known.Contains(row.Name) && HoldOf(row) > 0f) have++;
            return have;
        }

        /// <summary>
        /// Assumes each step saves 5% of the frame time. Example: hold 50 FPS (20 ms) and target 60
        /// (16.67 ms) give 3.33 / 1.0 = 3.33, so 4 steps, capped at MaxSearchSteps. Already at
        /// target gives 0.
        /// </summary>
        private int GuessSteps(float holdFps)
        {
            // The negated comparison also sends NaN to the default of 4.
            if (!(holdFps > 0f)) return 4;
            float holdMs = 1000f / holdFps;
            float targetMs = 1000f / Target;
            if (holdMs <= targetMs) return 0;
            return Math.Min(Math.Max((int)Math.Ceiling((holdMs - targetMs) / (0.05f * holdMs)), 1),
                m_options.MaxSearchSteps);
        }

        /// <summary>
        /// Settings that can go up and are not below their start, the ones Raise may try.
        /// </summary>
        private int RaisableCount()
        {
            int n = 0;
            foreach (var k in EligibleKnobs(false))
                if (k.Step >= k.StartStep) n++;
            return n;
        }

        /// <summary>
        /// Simulates the greedy search on copies holding saving, weight and step: each round takes
        /// the best saving per weight among settings still above step 0, subtracts it, decays it by
        /// 0.8 and lowers its step. Stops when the gap closes, nothing useful remains or
        /// MaxSearchSteps is reached; returns at least 1.
        /// </summary>
        private int PredictSteps(List<Candidate> cands, float holdMs, float targetMs)
        {
            var costs = new List<float[]>();
            foreach (var c in cands)
                if (c.SavedMs > m_options.MinSavingMs) costs.Add(new[] { c.SavedMs, c.Knob.Weight, c.Knob.Step });
            float saving = holdMs - targetMs;
            int steps = 0;
            while (saving > 0f && steps < m_options.MaxSearchSteps)
            {
                float[] best = null;
                foreach (var c in costs)
                {
                    if (c[2] <= 0f || c[0] <= m_options.MinSavingMs) continue;
                    if (best == null || c[0] / c[1] > best[0] / best[1]) best = c;
                }
                if (best == null) break;
                saving -= best[0];
                best[0] *= 0.8f;
                best[2]--;
                steps++;
            }
            return Math.Max(steps, 1);
        }

        /// <summary>
        /// Forecast for the next run. It mirrors Run's choices with the whole cap as time left,
        /// uses cached counts of movable settings and the table's slowest hold, and writes
        /// m_goSeconds, m_findSeconds and m_fullConfirm on the way. The result is capped at
        /// CapSeconds; 0 if anything throws.
        /// </summary>
        public float EstimateSeconds()
        {
            if (IsRunning) return m_remainingSeconds;
            try
            {
                string fingerprint = m_rig.Fingerprint;
                // Counts are rebuilt only when the fingerprint or the lock version changed.
                if (!m_countsValid || m_countsFp != fingerprint || m_countsLocks != AutoTuneLocks.Version)
                {
                    int down = 0, up = 0;
                    var knobs = TuneSeams.Knobs();
                    if (knobs != null)
                    {
                        foreach (var k in knobs)
                        {
                            if (k == null || k.Entry == null || k.Steps == null || k.Steps.Count < 2) continue;
                            if (!Movable(k)) continue;
                            int step = StepOf(k);
                            if (step > 0) down++;
                            if (step < k.Steps.Count - 1) up++;
                        }
                    }
                    m_countDown = down;
                    m_countUp = up;
                    m_countsFp = fingerprint;
                    m_countsLocks = AutoTuneLocks.Version;
                    m_countsValid = true;
                }
                int eligible = m_countDown;
                int eligibleUp = m_countUp;
                bool settled = m_rig.HasFullLoop(fingerprint);
                float slowest = SlowestHold(fingerprint);
                float target = Target;
                m_goSeconds = TripEstimate();
                // Already at target with a full round: only the raise part is estimated, and only
                // with headroom.
                if (settled && slowest > 0f && slowest >= target)
                {
                    int raised = slowest >= target * (1f + m_options.Headroom)
                        ? Math.Min(m_options.MaxRaiseProbes, eligibleUp) : 0;
                    return Math.Min(PlanExact(false, 0, 0, false, raised, raised > 0), m_options.CapSeconds);
                }
                float finish = settled ? 0f : m_rig.SecondsToFullRound(fingerprint);
                bool finishFits = !settled && finish > 0f && FinishFits(m_options.CapSeconds, finish);
                // Same choice as Run: finish the round if it fits, else collect for half the cap
                // when coverage is thin, else neither.
                bool collecting = !settled && !finishFits && m_holdHave < ThinLimit(m_holdTotal);
                m_findSeconds = finishFits ? finish : collecting ? m_options.CapSeconds * 0.5f : 0f;
                bool findLoop = finishFits || collecting;
                int steps = GuessSteps(slowest);
                int measure, reprobe;
                Budget(m_options.CapSeconds, findLoop, eligible, steps, out measure, out reprobe);
                return Math.Min(PlanExact(findLoop, measure, Math.Max(steps - 1, 0)
                    * Math.Min(reprobe, Math.Max(measure, 1)), true, 0, false), m_options.CapSeconds);
            }
            catch (Exception) { return 0f; }
        }

        /// <summary>
        /// 0 when the current settings already have a full round or the rig throws.
        /// </summary>
        public float FinishRoundSeconds()
        {
            try
            {
                string fingerprint = m_rig.Fingerprint;
                return m_rig.HasFullLoop(fingerprint) ? 0f : m_rig.SecondsToFullRound(fingerprint);
            }
            catch (Exception) { return 0f; }
        }

        private static string Minutes(float seconds)
        {
            return seconds < 60f ? "less than a minute" : Math.Ceiling(seconds / 60f).ToString("0", Inv) + " min";
        }

        /// <summary>
        /// Rounded rather than ceiling, at least 1 from 30 s on. Example: 90 s gives 2 min, 40 s
        /// gives 1 min.
        /// </summary>
        private static string MinutesGone(float seconds)
        {
            return seconds < 30f ? "less than a minute" : Math.Max(1d, Math.Round(seconds / 60f)).ToString("0", Inv) + " min";
        }

        /// <summary>
        /// Wording follows the same finish, collect or partial choice as EstimateSeconds.
        /// </summary>
        public string EstimateText()
        {
            try
            {
                if (IsRunning) return Left(m_remainingSeconds);
                string fingerprint = m_rig.Fingerprint;
                float estimate = EstimateSeconds();
                bool settled = m_rig.HasFullLoop(fingerprint);
                float finish = settled ? 0f : m_rig.SecondsToFullRound(fingerprint);
                if (settled || finish <= 0f)
                    return "About " + Minutes(estimate) + ".";
                // Called for its side effect of filling the coverage counts.
                SlowestHold(fingerprint);
                string coverage = m_holdHave.ToString(Inv) + " of " + m_holdTotal.ToString(Inv)
                    + " places";
                bool fits = FinishFits(m_options.CapSeconds, finish);
                if (!fits && m_holdHave < ThinLimit(m_holdTotal))
                    return "About " + Minutes(estimate) + ": the first " + Minutes(m_options.CapSeconds * 0.5f)
                        + " collect numbers along the tour, then Auto-tune works from the slowest places found.";
                return "About " + Minutes(estimate) + (fits
                    ? ", about " + Minutes(finish) + " of it to finish the round (there are numbers for "
                        + coverage + ")."
                    : ". There are numbers for " + coverage + ". Finishing the round takes about "
                        + Minutes(finish) + " more, more than the time limit of " + CapText()
                        + " allows, so Auto-tune works from the places it has and confirms the result at the slowest of them only.");
            }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// Negative once the cap has passed.
        /// </summary>
        private double TimeLeft()
        {
            return m_options.CapSeconds - (m_rig.Now - m_startedAt);
        }

        /// <summary>
        /// Preparation decides whether to finish or collect a round and trims the budget. The main
        /// loop goes to a place, measures and searches when it misses the target, switches place
        /// when the table proved wrong, confirms, and repeats at the worst place found while time
        /// allows. A confirmed result from a complete table may then be raised and reconfirmed.
        /// Each yield is followed by a Done test.
        /// </summary>
        private System.Collections.Generic.IEnumerator<Starter> Run()
        {
            if (m_rig.Segments == null || m_rig.Segments.Count == 0)
            {
                Fail("The fly-by has no route yet, so Auto-tune has nothing to measure on.");
                yield break;
            }
            bool loop = m_rig.HasFullLoop(m_startFp);
            float lastFinishRound = loop ? 0f : m_rig.SecondsToFullRound(m_startFp);
            m_goSeconds = AverageTrip();
            bool needFinish = !loop && lastFinishRound > 0f;
            bool collect = false;
            int have0, total0;
            have0 = CountWithNumbers(m_startFp, out total0);
            // A round that does not fit is skipped; with thin coverage half the time goes to
            // collecting instead, otherwise the run works from the places it has.
            if (needFinish && !FinishFits(TimeLeft(), lastFinishRound))
            {
                needFinish = false;
                collect = have0 < ThinLimit(total0);
                if (!collect)
                    m_note = "Finishing the round takes about " + Math.Ceiling(lastFinishRound / 60f).ToString("0", Inv)
                        + " more minutes, more than the time limit of " + CapText() + " allows, so the slowest place was taken from the numbers of "
                        + have0.ToString(Inv) + " of " + total0.ToString(Inv) + " places.";
            }
            float collectSeconds = collect ? (float)TimeLeft() * 0.5f : 0f;
            m_findSeconds = needFinish ? lastFinishRound : collectSeconds;
            bool findLoop = needFinish || collect;
            int down = EligibleKnobs(true).Count;
            SetState(AutoTuneState.FindingSlowest, needFinish
                ? "Flying on until every place has numbers"
                : collect ? "Collecting numbers along the tour"
                : "Finding the slowest place");
            // Trimmed before the wait, using the table's slowest hold for the step guess.
            int measureAll = ApplyBudget(findLoop, down, GuessSteps(SlowestHold(m_startFp)));

            Remaining(findLoop, measureAll, GuessSteps(SlowestHold(m_startFp)), true, 0, false);
            if (needFinish)
            {
                yield return WaitRound(lastFinishRound);
                if (Done) yield break;
                if (!m_ok) { Fail("The fly-by stopped, so Auto-tune put your settings back."); yield break; }
            }
            else if (collect)
            {
                yield return WaitNumbers(collectSeconds);
                if (Done) yield break;
                if (!m_ok) { Fail("The fly-by stopped, so Auto-tune put your settings back."); yield break; }
                int total;
                int have = CountWithNumbers(m_startFp, out total);
                m_note = "The table had numbers for " + have0.ToString(Inv) + " of " + total0.ToString(Inv)
                    + " places, so Auto-tune flew on for " + MinutesGone(m_lastWaited) + " to collect more ("
                    + have.ToString(Inv) + " now) and worked from the places it has."
                    + (m_waitEarly ? " It stopped collecting in a place that misses the target." : "");
            }

            // Whether the table still lacked a full loop after waiting; this blocks raising later,
            // because unseen places may be slower.
            m_partialStart = !m_rig.HasFullLoop(m_startFp);
            TuneSegmentRow row = ChoosePlace(m_rig.Compare(m_startFp, m_startFp));
            if (row == null)
            {
                Fail("The fly-by has no numbers" + (collect
                    ? " even after " + MinutesGone(m_lastWaited) + " of flying on"
                    : " yet")
                    + ". Let it fly for a while"
                    + (lastFinishRound > 60f ? " (a round takes about " + Math.Ceiling(LoopTime() / 60f).ToString("0", Inv) + " minutes)" : "")
                    + ", then start Auto-tune again.");
                yield break;
            }
            string place = row.Name;
            float holdAtPlace = HoldOf(row);

            // Counts passes at a new worst place, limited by MaxRepeats.
            int repeat = 0;
            while (true)
            {
                int takenBefore = m_taken.Count;
                m_place = place;

                SetState(AutoTuneState.Measuring, "Going to the slowest place");
                // Already here when the last trip ended here with no wait since, or the rig
                // reports standing here with a zero trip.
                bool already = m_atPlace == place || m_rig.CurrentPlace == place && Trip(place) <= 0f;
                m_goSeconds = already ? 0f : Trip(place);
                // Holding already: plan only raises. Missing the target: plan measuring, trimmed
                // for this place.
                if (holdAtPlace >= Target)
                    Remaining(false, 0, 0, false, holdAtPlace >= Target * (1f + m_options.Headroom)
                        ? Math.Min(m_options.MaxRaiseProbes, RaisableCount()) : 0,
                        holdAtPlace >= Target * (1f + m_options.Headroom) && RaisableCount() > 0);
                else
                    Remaining(false, ApplyBudget(false, EligibleKnobs(true).Count, GuessSteps(holdAtPlace)),
                        GuessSteps(holdAtPlace), true, 0, false);
                if (!already)
                {
                    yield return GoTo(place);
                }
                else
                {
                    m_ok = true;
                }
                if (Done) yield break;
                if (!m_ok) { Fail("The fly-by could not go to " + place + ", so Auto-tune put your settings back."); yield break; }
                // Reset each pass so it reflects only probes at this place.
                m_baselineHeld = false;
                bool searched = holdAtPlace < Target;
                if (holdAtPlace < Target)
                {
                    foreach (var starter in MeasureAndSearch(holdAtPlace))
                    {
                        yield return starter;
                        if (Done) yield break;
                    }
                }

                TuneSegmentRow retry;
                // The table said slow, but the probe held the target and nothing was lowered: the
                // place is set aside and the next slowest is tried, up to MaxRepeats plus 2
                // switches and while search time remains.
                if (m_baselineHeld && m_taken.Count == takenBefore)
                {
                    m_disproved.Add(place);
                    Log.Add("held at " + place);
                    retry = ChoosePlace(m_rig.Compare(m_startFp, m_startFp));
                    if (retry != null && HoldOf(retry) < Target
                        && m_disprovals < m_options.MaxRepeats + 2 && !OutOfSearchTime())
                    {
                        m_disprovals++;
                        place = retry.Name;
                        holdAtPlace = HoldOf(retry);
                        continue;
                    }
                }

                foreach (var starter in Confirm())
                {
                    yield return starter;
                    if (Done) yield break;
                }
                // Ends the loop when confirmed, out of repeats, with no worst place, after a
                // search that took nothing, with too little time for another pass, or when the
                // worst place is far.
                if (m_confirmed || repeat >= m_options.MaxRepeats || m_worstPlace.Length == 0
                    || searched && m_taken.Count == takenBefore
                    || TimeLeft() < ConfirmReserve() + 3f * ProbeSeconds() || Trip(m_worstPlace)
                    > Math.Max(FarSeconds, (float)TimeLeft() * 0.2f))
                    break;
                place = m_worstPlace;
                holdAtPlace = m_finalHoldFps;
                Repeats++;
                repeat++;
            }
            // Raising needs a table that covered every place at the start.
            if (m_confirmed && m_partialStart)
            {
                if (m_finalHoldFps >= Target * (1f + m_options.Headroom))
                    m_note = (m_note.Length > 0 ? m_note + " " : "")
                        + "Nothing was raised: the table does not cover every place yet, and the places not seen may be slower.";
            }
            else if (m_confirmed)
            {
                foreach (var starter in Raise())
                {
                    yield return starter;
                    if (Done) yield break;
                }
                if (m_raisedSteps.Count > 0)
                {
                    foreach (var starter in Reconfirm())
                    {
                        yield return starter;
                        if (Done) yield break;
                    }
                }
            }
            // Reached only when no step failed or cancelled the run.
            Finish();
        }

        /// <summary>
        /// Measures each eligible setting one step down, then lowers settings greedily until the
        /// estimated frame time meets the target, re-probing the top candidates after each step to
        /// refresh their savings and the hold. Prune then gives back steps that are not needed.
        /// Stops early when a probe shows the place already holds.
        /// </summary>
        private IEnumerable<Starter> MeasureAndSearch(float tableHold)
        {
            var eligible = EligibleKnobs(true);
            if (eligible.Count == 0)
            {
                m_note = "Nothing can be lowered: every setting is locked or already at its lowest step.";
                yield break;
            }
            // The trimmed list keeps the heaviest settings; a note is left only if none is set.
            if (m_measureLimit < eligible.Count)
            {
                eligible = BiggestFirst(eligible, Math.Max(m_measureLimit, 1));
                if (m_note.Length == 0)
                    m_note = "Only the " + eligible.Count.ToString(Inv) + " biggest settings were measured, to fit the time limit of " + CapText() + ".";
            }

            var cands = new List<Candidate>();
            float baselineFps = tableHold;
            bool holdsAlready = false;
            for (int i = 0; i < eligible.Count; i++)
            {
                var k = eligible[i];
                // The first setting is measured even when search time is short.
                if (i > 0 && OutOfSearchTime())
                    break;
                SetState(AutoTuneState.Measuring, "Measuring " + k.K.Label + " (" + (i + 1).ToString(Inv) + " of " + eligible.Count.ToString(Inv) + ")");
                Remaining(false, eligible.Count - i, GuessSteps(tableHold), true, 0, false);
                MeasureProbes++;
                yield return ProbeStep(k, k.Step - 1);
                if (Done) yield break;
                var m = m_measure;
                if (!m.Ok) continue;
                // The A side is the planned state, so each probe also refreshes the baseline hold.
                baselineFps = m.HoldFpsA;
                TuneStats.RecordCost(k.Entry, m.SavedMs);
                // Cost is recorded even when the saving is too small to use; such candidates get 0
                // and are never picked.
                cands.Add(new Candidate { Knob = k, SavedMs = Useful(m) ? m.SavedMs : 0f });
                // A held baseline ends measuring and skips the search.
                if (baselineFps >= Target)
                {
                    holdsAlready = true;
                    m_baselineHeld = true;
                    break;
                }
            }
            if (holdsAlready || baselineFps <= 0f)
                yield break;

            // The search works in frame time. Example: 50 FPS is 20 ms, and a 60 FPS target is
            // 16.67 ms.
            float holdMs = 1000f / baselineFps;
            float targetMs = 1000f / Target;
            int steps = 0;
            int predicted = PredictSteps(cands, holdMs, targetMs);
            RemainingSearch(0, predicted, cands.Count);
            bool outOfTime = false;
            while (holdMs > targetMs && steps < m_options.MaxSearchSteps)
            {
                if (steps > 0 && OutOfSearchTime())
                    break;
                var take = BestCandidate(cands);
                if (take == null)
                {
                    // Keeps an earlier note unless it is the trimming note, which this one
                    // replaces.
                    if (m_note.Length != 0 && !m_note.StartsWith("Only the ")) break;
                    m_note = "No setting that can be lowered saves enough to reach " + Target.ToString("0", Inv) + " FPS.";
                    break;
                }
                var knob = take.Knob;
                SetState(AutoTuneState.Searching, "Lowering " + knob.K.Label);
                // Planned only; nothing is written until the next probe applies the new logical
                // state.
                m_taken.Add(new Taken { Knob = knob, From = knob.Step, To = knob.Step - 1, SavedMs = take.SavedMs });
                knob.Step--;
                knob.Saved += take.SavedMs;
                // The estimate is floored at 0.1 ms. The taken saving decays by 0.8 for the next
                // step of the same setting, and a setting at step 0 leaves the list.
                holdMs = Math.Max(holdMs - take.SavedMs, 0.1f);
                steps++;
                SearchSteps++;
                if (knob.Step <= 0) cands.Remove(take);
                else take.SavedMs *= 0.8f;
                if (holdMs <= targetMs) break;
                // Re-probes the best m_reprobeNow candidates; the A side of each includes the step
                // just taken, so it measures the hold after that step.
                var top = TopCandidates(cands, m_reprobeNow);
                int stepsLeft = Math.Max(predicted - steps, 1);
                bool holds = false;
                for (int j = 0; j < top.Count; j++)
                {
                    var cand = top[j];
                    if (OutOfSearchTime())
                    {
                        outOfTime = true;
                        break;
                    }
                    SetState(AutoTuneState.Searching, "Checking " + cand.Knob.K.Label
                        + " (" + (j + 1).ToString(Inv) + " of " + top.Count.ToString(Inv) + ")");
                    RemainingSearch(top.Count - j, stepsLeft, cands.Count);
                    ReProbes++;
                    yield return ProbeStep(cand.Knob, cand.Knob.Step - 1);
                    if (Done) yield break;
                    var m2 = m_measure;
                    if (m2.Ok)
                    {
                        cand.SavedMs = Useful(m2) ? m2.SavedMs : 0f;
                        TuneStats.RecordCost(cand.Knob.Entry, m2.SavedMs);
                        // The measured hold replaces the running estimate; HoldFpsA is floored at
                        // 1 so the division stays finite.
                        holdMs = 1000f / Math.Max(m2.HoldFpsA, 1f);
                        if (m2.HoldFpsA >= Target)
                        {
                            holds = true;
                            break;
                        }
                    }
                }
                if (holds || outOfTime) break;
            }
            // Uses the last hold estimate, measured or derived.
            Prune(holdMs, targetMs);
        }

        /// <summary>
        /// Highest score above MinSavingMs, or null.
        /// </summary>
        private Candidate BestCandidate(List<Candidate> cands)
        {
            Candidate best = null;
            foreach (var c in cands)
            {
                if (c.SavedMs <= m_options.MinSavingMs) continue;
                if (best == null || c.Score > best.Score) best = c;
            }
            return best;
        }

        /// <summary>
        /// Up to n candidates above MinSavingMs, best score first.
        /// </summary>
        private List<Candidate> TopCandidates(List<Candidate> cands, int n)
        {
            var left = new List<Candidate>();
            foreach (var c in cands) if (c.SavedMs > m_options.MinSavingMs) left.Add(c);
            left.Sort((x, y) => y.Score.CompareTo(x.Score));
            if (left.Count > n) left.RemoveRange(n, left.Count - n);
            return left;
        }

        /// <summary>
        /// Gives back lowered steps, heaviest setting first, while the estimate stays within 98% of
        /// the target frame time. Example: target 60 FPS is 16.67 ms, 98% is 16.33; at 15.0 ms a
        /// step saving 1.2 ms is undone (16.2), one saving 1.5 ms is kept. Only steps still current
        /// and with a positive saving are undone, so raises are left alone.
        /// </summary>
        private void Prune(float holdMs, float targetMs)
        {
            var order = new List<Taken>(m_taken);
            order.Sort((x, y) => y.Knob.Weight.CompareTo(x.Knob.Weight));
            foreach (var t in order)
            {
                if (t.Knob.Step != t.To) continue;
                if (t.SavedMs <= 0f) continue;
                if (!m_taken.Contains(t)) continue;
                if (holdMs + t.SavedMs > targetMs * 0.98f) continue;
                t.Knob.Step = t.From;
                t.Knob.Saved -= t.SavedMs;
                holdMs += t.SavedMs;
                m_taken.Remove(t);
                Log.Add("gave back " + t.Knob.K.Label);
            }
        }

        /// <summary>
        /// Applies the planned state if needed, waits for a full round when it fits, then takes the
        /// worst hold from the comparison. Without a full round it falls back to the last probe at
        /// this place, so confirmation covers only that place.
        /// </summary>
        private IEnumerable<Starter> Confirm()
        {
            SetState(AutoTuneState.Confirming, "Confirming the result");
            bool moved = !SameState(Physical(), Logical());
            Remaining(false, 0, 0, moved || !m_rig.HasFullLoop(m_rig.Fingerprint), 0, false);
            if (moved)
            {
                yield return ApplyProbe();
                if (Done) yield break;
            }

            string fingerprint = m_rig.Fingerprint;
            if (!m_rig.HasFullLoop(fingerprint) && FullRoundFits(fingerprint))
            {
                SetState(AutoTuneState.Confirming, "Confirming with a full round");
                yield return WaitRound(m_rig.SecondsToFullRound(fingerprint));
                if (Done) yield break;
                if (!m_ok) { Fail("The fly-by stopped, so Auto-tune put your settings back."); yield break; }
                fingerprint = m_rig.Fingerprint;
            }
            // The fallback needs a probe measured here, since its A side is the state being
            // confirmed.
            if (!m_rig.HasFullLoop(fingerprint) && m_measure != null && m_measure.Ok
                && m_measurePlace == m_place)
            {
                m_finalHoldFps = m_measure.HoldFpsA;
                m_worstPlace = m_place;
                m_confirmed = m_finalHoldFps >= Target;
                string note = "Confirmed at the slowest place only: there was no time left for a full round.";
                m_note = m_note.Length > 0 && !m_note.Contains("Confirmed at") ? m_note + " " + note : note;
                yield break;
            }

            // Compared against the start fingerprint, the after side gives the hold of the
            // proposed settings at every place.
            var now = m_rig.Compare(m_startFp, fingerprint);
            TuneSegmentRow worst = SlowestOf(now);
            if (worst == null)
            {
                m_confirmed = false;
                m_worstPlace = "";
                m_finalHoldFps = 0f;
                yield break;
            }
            m_finalHoldFps = HoldOf(worst);
            m_worstPlace = worst.Name;
            m_confirmed = m_finalHoldFps >= Target;
        }

        /// <summary>
        /// Raises settings while the worst place keeps the target plus headroom, probing one step
        /// up and keeping it only if the B side still holds that rate. Example: a 60 FPS target
        /// with 10% headroom needs 66 FPS.
        /// </summary>
        private IEnumerable<Starter> Raise()
        {
            float needed = Target * (1f + m_options.Headroom);
            if (m_finalHoldFps < needed) yield break;
            bool already = m_atPlace == m_worstPlace;
            m_goSeconds = already ? 0f : Trip(m_worstPlace);
            // Skipped unless travel plus three probes fits.
            if (m_goSeconds * 1.2f + 3f * ProbeSeconds() > TimeLeft())
                yield break;
            if (!already)
            {
                SetState(AutoTuneState.Searching, "Going to the slowest place to raise settings");
                yield return GoTo(m_worstPlace);
                if (Done) yield break;
                if (!m_ok) yield break;
            }

            var rejected = new HashSet<Knob>();
            float holdFps = m_finalHoldFps;
            int probes = 0;
            while (probes < m_options.MaxRaiseProbes && m_raisedSteps.Count < m_options.MaxRaiseSteps
                && holdFps >= needed && TimeLeft() > ProbeSeconds() + 2 * m_options.EffectiveLapSeconds)
            {
                Knob best = null;
                float bestCost = -1f;
                int eligibleUp = 0;
                foreach (var k in EligibleKnobs(false))
                {
                    if (rejected.Contains(k) || k.Step < k.StartStep) continue;
                    eligibleUp++;
                    // Prefers the most visible setting per known millisecond of cost. Example:
                    // weight 1 at 2 ms scores 0.5, weight 0.6 at 0.5 ms scores 1.2 and is tried
                    // first.
                    float cost = k.Weight / Math.Max(KnownCost(k), 0.1f);
                    if (cost > bestCost) { bestCost = cost; best = k; }
                }
                if (best == null) break;

                SetState(AutoTuneState.Searching, "Trying " + best.K.Label + " one step higher");
                Remaining(false, 0, 0, false,
                    Math.Max(1, Math.Min(m_options.MaxRaiseProbes - probes, eligibleUp)), true);
                probes++;
                RaiseProbes++;
                yield return ProbeStep(best, best.Step + 1);
                if (Done) yield break;
                var m = m_measure;
                // SavedMs is negative when B, one step up, is slower; its magnitude is the cost.
                float cost2 = Math.Max(-m.SavedMs, 0f);
                bool costs = m.Ok && m.SavedMs > Math.Max(m_options.MinSavingMs, m.NoiseMs * 0.5f);
                if (costs) Log.Add("not raised (a step up is faster): " + best.K.Label);
                // Kept only after a good probe with no measurable speed-up and a B side that still
                // holds the raised requirement; otherwise the setting is not tried again this run.
                if (m.Ok && !costs && m.HoldFpsB >= needed)
                {
                    var t = new Taken { Knob = best, From = best.Step, To = best.Step + 1, SavedMs = -cost2 };
                    m_raisedSteps.Add(t);
                    m_taken.Add(t);
                    best.Step++;
                    best.Saved -= cost2;
                    holdFps = m.HoldFpsB;
                    Log.Add("raised " + best.K.Label);
                }
                else
                {
                    rejected.Add(best);
                }
                best = null;
            }
            // The final hold becomes the last accepted B side.
            if (m_raisedSteps.Count > 0) m_finalHoldFps = holdFps;
        }

        /// <summary>
        /// Stored cost of this setting, else the median stored cost of all settings, else 1 ms.
        /// </summary>
        private float KnownCost(Knob k)
        {
            float? ms = TuneStats.CostMs(k.Entry);
            if (ms != null && ms.Value > 0f) return ms.Value;
            var known = new List<float>();
            foreach (var o in m_knobs)
            {
                var c = TuneStats.CostMs(o.Entry);
                if (c != null && c.Value > 0f) known.Add(c.Value);
            }
            return known.Count > 0 ? Median(known) : 1f;
        }

        /// <summary>
        /// Applies the raised state and confirms with a full round if one fits. When the worst
        /// place falls below the plain target, all raises are taken back in reverse order and the
        /// lowered state is applied again.
        /// </summary>
        private IEnumerable<Starter> Reconfirm()
        {
            SetState(AutoTuneState.Confirming, "Confirming the raised settings");
            Remaining(false, 0, 0, false, 0, true);
            yield return ApplyProbe();
            if (Done) yield break;
            string fingerprint = m_rig.Fingerprint;
            if (!m_rig.HasFullLoop(fingerprint) && !FullRoundFits(fingerprint))
            {
                m_note = "The raised settings were checked at the slowest place only: no time was left for a full round.";
                yield break;
            }
            if (!m_rig.HasFullLoop(fingerprint))
            {
                yield return WaitRound(m_rig.SecondsToFullRound(fingerprint));
                if (Done) yield break;
                if (!m_ok) { Fail("The fly-by stopped, so Auto-tune put your settings back."); yield break; }
                fingerprint = m_rig.Fingerprint;
                if (!m_rig.HasFullLoop(fingerprint))
                {
                    m_note = "The raised settings were checked at the slowest place only: the numbers of a full round did not come.";
                    yield break;
                }
            }
            var now = m_rig.Compare(m_startFp, fingerprint);
            TuneSegmentRow worst = SlowestOf(now);
            if (worst != null && HoldOf(worst) >= Target)
            {
                m_finalHoldFps = HoldOf(worst);
                yield break;
            }
            for (int i = m_raisedSteps.Count - 1; i >= 0; i--)
            {
                var t = m_raisedSteps[i];
                t.Knob.Step = t.From;
                // A raise's SavedMs is negative, so this adds back the cost subtracted when it was
                // taken.
                t.Knob.Saved += -t.SavedMs;
                m_taken.Remove(t);
            }
            m_raisedSteps.Clear();
            m_note = "Raising settings was tried and taken back: a segment fell below the target.";
            // The rollback is written by another apply probe before Finish.
            yield return ApplyProbe();
        }

        /// <summary>
        /// Pins the fingerprint of the final settings so ProposalFps can compare it with the start;
        /// the run id moves on so nothing from the run can resume it.
        /// </summary>
        private void Finish()
        {
            BuildProposal();
            m_proposalFp = m_rig.Fingerprint;
            try { m_rig.Pin(m_proposalFp, true); }
            catch (Exception) { }
            int n = m_proposal.Count;
            string text;
            // With no change, the note or the confirmed hold explains why.
            if (n == 0)
            {
                if (m_note.Length > 0)
                    text = m_note;
                else if (m_confirmed && m_finalHoldFps > 0f)
                    text = "Nothing to change: the slowest place already holds "
                        + m_finalHoldFps.ToString("0", Inv) + " FPS (target " + Target.ToString("0", Inv) + ").";
                else
                    text = "Nothing to change.";
            }
            else
            {
                text = n.ToString(Inv) + (n == 1 ? " change" : " changes") + " proposed";
                if (m_finalHoldFps > 0f)
                    text += ", the slowest place holds " + m_finalHoldFps.ToString("0", Inv) + " FPS (target " + Target.ToString("0", Inv) + ")";
                if (!m_confirmed)
                    text += ". Not confirmed: " + (m_note.Length > 0 ? m_note : "a segment still misses the target");
                else if (m_note.Length > 0)
                    text += ". " + m_note;
            }
            m_remainingSeconds = 0f;
            m_run = null;
            m_runId++;
            SetState(AutoTuneState.Proposal, text);
        }

        /// <summary>
        /// One row per setting whose planned step differs from its start, biggest saving first.
        /// </summary>
        private void BuildProposal()
        {
            m_proposal.Clear();
            foreach (var k in m_knobs)
            {
                if (k.Step == k.StartStep) continue;
                m_proposal.Add(new AutoTuneRow
                {
                    Section = k.Entry.Definition.Section,
                    Key = k.Entry.Definition.Key,
                    Label = k.K.Label,
                    Now = Describe(k.StartValue),
                    After = Describe(k.ValueOf(k.Step)),
                    SavedMs = k.Saved
                });
            }
            m_proposal.Sort((x, y) => y.SavedMs.CompareTo(x.SavedMs));
        }

        /// <summary>
        /// Example: 300 s gives "5 minutes", 90 s gives "90 seconds".
        /// </summary>
        private string CapText()
        {
            float s = m_options.CapSeconds;
            return s >= 120f ? Math.Round(s / 60f).ToString("0", Inv) + " minutes" : Math.Round(s).ToString("0", Inv) + " seconds";
        }

        /// <summary>
        /// Planned steps are set to the applied ones, so the proposal contains only settings
        /// already running. With none it fails and restores; otherwise it shows an unconfirmed
        /// proposal.
        /// </summary>
        private void EndAtCap()
        {
            Cancel();
            foreach (var k in m_knobs) k.Step = k.Applied;
            BuildProposal();
            if (m_proposal.Count == 0)
            {
                Fail("Auto-tune ran out of time (" + CapText() + ") before it found a setting that helps. Your settings are back.");
                return;
            }
            m_confirmed = false;
            m_proposalFp = m_rig.Fingerprint;
            try { m_rig.Pin(m_proposalFp, true); }
            catch (Exception) { }
            m_remainingSeconds = 0f;
            int n = m_proposal.Count;
            SetState(AutoTuneState.Proposal, n.ToString(Inv) + (n == 1 ? " change" : " changes") + " proposed."
                + " Stopped at the time limit (" + CapText() + "): not confirmed with a full round");
        }

        /// <summary>
        /// Booleans show as on or off, floating point with up to four decimals, anything else
        /// through invariant ToString.
        /// </summary>
        private static string Describe(object v)
        {
            if (v is bool) return (bool)v ? "on" : "off";
            if (v is float) return ((float)v).ToString("0.####", Inv);
            if (v is double) return ((double)v).ToString("0.####", Inv);
            return Convert.ToString(v, Inv) ?? "";
        }
    }
}
