using System;
using System.Collections.Generic;

namespace GraphicsOverdrive.Tune
{
    /// <summary>
    /// The auto-detect front: measures with an instrumentation rig and moves the
    /// graphics settings towards the target frame rate. The proposal is applied
    /// and then either kept or discarded; Stop restores what a run changed.
    /// </summary>
    public static class AutoTune
    {
        /// <summary>
        /// A zero or negative target means the TargetFps getter falls back to TuneStats.TargetFps.
        /// </summary>
        private static float s_target;
        private static AutoTuneEngine? s_engine;
        private static IAutoTuneRig? s_rig;
        private static Action? s_changed;

        /// <summary>The configured target, falling back to the rig's own default.</summary>
        public static float TargetFps
        {
            get => s_target > 0f ? s_target : TuneStats.TargetFps;
            set => s_target = value;
        }

        /// <summary>
        /// Before any engine exists, this reports Idle with empty progress without creating one.
        /// </summary>
        public static AutoTuneState State => s_engine != null ? s_engine.State : AutoTuneState.Idle;

        public static string Progress => s_engine != null ? s_engine.Progress : "";

        public static float EstimateSeconds()
        {
            // The Engine property builds the engine on first use, so this call can create it.
            return Engine.EstimateSeconds();
        }

        public static float FinishRoundSeconds()
        {
            return Engine.FinishRoundSeconds();
        }

        public static string EstimateText()
        {
            return Engine.EstimateText();
        }

        public static string? Blocker
        {
            get { return Engine.Blocker; }
        }

        public static bool IsRunning
        {
            get { return s_engine != null && s_engine.IsRunning; }
        }

        public static bool IsLocked(string section, string key)
        {
            return AutoTuneLocks.IsLocked(section, key);
        }

        /// <summary>
        /// Flips one setting's lock; <see cref="AutoTuneLocks"/> holds it across sessions.
        /// </summary>
        public static void SetLocked(string section, string key, bool locked)
        {
            AutoTuneLocks.SetLocked(section, key, locked);
        }

        /// <summary>Start a run.</summary>
        public static void Start()
        {
            Engine.Start();
        }

        /// <summary>Stop a run, restoring what it changed.</summary>
        public static void Stop()
        {
            // Stop, Keep and Discard never create an engine; with none they do nothing.
            if (s_engine != null)
            {
                s_engine.Stop();
            }
        }

        public static IReadOnlyList<AutoTuneRow> Proposal
        {
            get { return s_engine != null ? s_engine.Proposal : Array.Empty<AutoTuneRow>(); }
        }

        public static IReadOnlyList<TuneSegmentRow> ProposalFps
        {
            get { return s_engine != null ? s_engine.ProposalFps : Array.Empty<TuneSegmentRow>(); }
        }

        /// <summary>Keep the proposal as part of the user's own settings.</summary>
        public static void Keep()
        {
            if (s_engine != null)
            {
                s_engine.Keep();
            }
        }

        /// <summary>Take the proposal back off.</summary>
        public static void Discard()
        {
            if (s_engine != null)
            {
                s_engine.Discard();
            }
        }

        /// <summary>Raised whenever the state changes, so the page can redraw.</summary>
        public static event Action? Changed
        {
            add { s_changed += value; }
            remove { s_changed -= value; }
        }

        internal static void Tick(float dt)
        {
            if (s_engine != null)
            {
                s_engine.Tick(dt);
            }
        }

        /// <summary>Use another instrumentation rig.</summary>
        public static void UseRig(IAutoTuneRig rig)
        {
            // Any current run is stopped before switching rigs. The engine is dropped so the next
            // use builds one on the new rig.
            if (s_engine != null)
            {
                s_engine.Stop();
            }
            s_rig = rig;
            s_engine = null;
        }

        internal static AutoTuneEngine? CurrentEngine
        {
            get { return s_engine; }
        }

        private static AutoTuneEngine Engine
        {
            get
            {
                if (s_engine == null)
                {
                    // The target and hold are passed as delegates, so changes made after the
                    // engine exists still reach it. Options is shared by reference.
                    s_engine = new AutoTuneEngine(s_rig ?? new TuneLoopRig(), Options, () => TargetFps, () => Hold);
                    // s_changed is read when the event fires, so subscribers added later are still
                    // called.
                    s_engine.Changed += delegate () { if (s_changed != null) s_changed(); };
                }
                return s_engine;
            }
        }

        /// <summary>How the next run behaves - the panel's own switches.</summary>
        public static AutoTuneOptions Options { get; } = new AutoTuneOptions();

        /// <summary>Which frame-time hold the next run uses.</summary>
        public static AutoTuneHold Hold { get; set; } = AutoTuneHold.Low1;
    }

    /// <summary>One row of the proposal, as the panel prints it.</summary>
    public sealed class AutoTuneRow
    {
        /// <summary>Ms per frame this change is expected to give back.</summary>
        public float SavedMs;
        public string Section = "";
        public string Key = "";
        public string Label = "";
        public string Now = "";
        public string After = "";
    }

    /// <summary>Per-setting locks the auto-detect does not touch, persisted in a stash slot.</summary>
    internal static class AutoTuneLocks
    {
        /// <summary>
        /// The stash holds one "section&lt;TAB&gt;key" entry per line.
        /// </summary>
        private const string StashKey = "autotune.locks";
        private static HashSet<string>? s_locks;
        private static int s_version;

        /// <summary>Bumped on every lock change, so the page can tell one happened.</summary>
        public static int Version
        {
            get { return s_version; }
        }

        private static string Id(string section, string key)
        {
            // A tab separates section and key; a section that contains a tab would not match the
            // stored form.
            return section + "\t" + key;
        }

        private static HashSet<string> Locks()
        {
            if (s_locks != null)
            {
                return s_locks;
            }
            // The set is loaded once. If the stash read fails it starts empty.
            s_locks = new HashSet<string>(StringComparer.Ordinal);
            string? raw;
            try { raw = TuneSeams.GetStash(StashKey); }
            catch (Exception) { raw = null; }
            if (!string.IsNullOrEmpty(raw))
            {
                foreach (string line in raw!.Split('\n'))
                {
                    // Trimming '\r' accepts CRLF line ends.
                    string id = line.TrimEnd('\r');
                    // An index above 0 needs a non-empty section; blank lines and lines without a
                    // tab are dropped.
                    if (id.IndexOf('\t') > 0)
                    {
                        s_locks.Add(id);
                    }
                }
            }
            return s_locks;
        }

        public static bool IsLocked(string section, string key)
        {
            return Locks().Contains(Id(section, key));
        }

        public static void SetLocked(string section, string key, bool locked)
        {
            HashSet<string> locks = Locks();
            // Add and Remove report no change for a duplicate or an absent lock; there is then no
            // version bump and no write.
            bool changed = locked ? locks.Add(Id(section, key)) : locks.Remove(Id(section, key));
            if (!changed)
            {
                return;
            }
            s_version++;
            var sb = new System.Text.StringBuilder();
            foreach (string id in locks)
            {
                // The whole set is rewritten each time, in HashSet order, which has no defined
                // sequence.
                sb.Append(id).Append('\n');
            }
            // A failed write is ignored: the lock still holds for this session but is lost on
            // reload.
            try { TuneSeams.SetStash(StashKey, sb.ToString()); }
            catch (Exception) { }
        }

        public static void Reset()
        {
            // The next read reloads from the stash, and the bump lets the page redraw.
            s_locks = null;
            s_version++;
        }
    }
}
