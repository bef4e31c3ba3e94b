using System;
using System.Collections.Generic;
using GraphicsOverdrive.Benchmark;

namespace GraphicsOverdrive.Tune
{
    // The game half of auto-tune. It answers the question the tuner keeps asking, "what does this
    // setting cost right now?", by replaying the fly-by lap and measuring it.
    internal sealed class TuneLoopRig : IAutoTuneRig
    {
        public double Now { get { return TuneStats.Clock; } }
        public IReadOnlyList<SegmentInfo> Segments { get { return TuneLoop.Segments; } }
        public float LoopSeconds { get { return TuneStats.LoopSeconds; } }
        public string Fingerprint { get { return TuneStats.Fingerprint; } }
        public bool HasFullLoop(string fingerprint) { return TuneStats.HasFullLoop(fingerprint); }
        public IReadOnlyList<TuneSegmentRow> Table { get { return TuneStats.Table; } }
        public IReadOnlyList<TuneSegmentRow> Compare(string beforeFingerprint, string nowFingerprint) { return TuneStats.Compare(beforeFingerprint, nowFingerprint); }

        // The tuner pins the baseline's and eliminates the budget's saves, so they never age out.
        public void Pin(string fingerprint, bool pinned) { TuneStats.Pin(fingerprint, pinned); }

        public void GoTo(string segmentName, Action<bool> arrived) { TuneLoop.GoTo(segmentName, arrived); }
        public string CurrentPlace
        {
            // Returns "" rather than null when the fly-by has no current segment.
            get { SegmentInfo seg = TuneLoop.CurrentSegment; return seg == null ? "" : seg.Name; }
        }

        // For the pre-run estimate: how long a probe of each biome has taken, and how long a full loop is likely to take.
        public float TripSeconds(string segmentName) { return TuneLoop.TripSeconds(segmentName); }
        public float SecondsToFullRound(string fingerprint) { return TuneStats.SecondsToFullRound(fingerprint); }

        public void FadeSwitch(Action atBlack, Action done) { TuneLoop.FadeSwitch(atBlack, done); }

        // The main menu leaves the fly-by looking like a broken game (the pause menu sits over it, music 
        // keeps playing), so the backdrop run refuses until the player has it back the way it belongs.
        public string Blocker
        {
            get
            {
                // Checks run in this order and only the first failing one is reported, so the
                // player fixes one thing at a time.
                if (!TuneLoop.IsRunning) return "The fly-by is not running yet.";
                if (TuneLoop.Paused) return "The fly-by is paused. Resume it, then start Auto-tune.";
                // Compared with a small tolerance rather than ==, because a float speed slider may
                // not land exactly on 1.
                if (Math.Abs(TuneLoop.Speed - 1f) > 0.001f) return "The fly-by is not at normal speed. Set the speed to 1x, then start Auto-tune.";
                if (TuneLoop.StayHere) return "\"Stay here\" is on. Turn it off, then start Auto-tune.";
                // Any picker holding a non-empty value blocks the run; null and "" both count as
                // cleared.
                if (!string.IsNullOrEmpty(TuneLoop.Biome) || !string.IsNullOrEmpty(TuneLoop.Weather) || !string.IsNullOrEmpty(TuneLoop.TimeOfDay) || !string.IsNullOrEmpty(TuneLoop.Height))
                    return "A place is picked (biome, weather, time of day or height). Clear the pickers, then start Auto-tune.";
                // Null means nothing blocks the run.
                return null;
            }
        }

        // Runs the given number of measured laps of the fly-by; atLapStart is called as each lap begins,
        // measured receives each lap's numbers, and done reports whether the probe completed.
        public void Probe(int laps, float lapSeconds, bool fadeSwitches, Action<int> atLapStart,
            Action<int, float[]> measured, Action<bool> done)
        {
            TuneLoop.Probe(laps, lapSeconds, fadeSwitches, atLapStart, measured, done);
        }
    }

    // The knobs behind an auto-tune run. Kept apart from the UI so it can be tried without it.
    public sealed class AutoTuneOptions
    {
        public int Rounds = 2;                  // loops measured per view; made even, so both directions of the pendulum count
        public float LapSeconds = 4f;           // settle floor between timed loops
        public float MinLapSeconds = 3.5f;      // shortest LapSeconds may go
        public int Reprobe = 3;                 // long passes between promotions (eliminations bypass it)
        public int MaxSearchSteps = 12;         // bounds the wait before the next save when most of the loop saves nothing
        public int MaxRepeats = 2;              // at most this many exploratory saves per applied step
        public float Headroom = 0.1f;           // stop when this far from the budget
        public const float MaxCapSeconds = 3600f;
        public float CapSeconds = 1200f;        // a realistic cap on the whole run, "Stop" at any time (clamped to MaxCapSeconds)
        public float MinSavingMs = 0.05f;       // at or below this a candidate is too small to be worth keeping
        public int MaxRaiseProbes = 8;          // bounds the spend on the Priority symmetry probe: one pass = 1 probe + 1 baseline lap
        public int MaxRaiseSteps = 6;           // consecutive raises before the symmetry phase stops and hands back to the point/civilized phase
        public float MinSwitchGapSeconds = 3f;  // shortest fly-by period: frames surviving a weather/time/height switch spoil the lap
        public float GoToSeconds = 3f;          // failover only: a switch that does not arrive in this time counts as a dead lap and is retried

        /// <summary>
        /// Rounds up to the next even number and never below 2: Rounds 3 gives 4, Rounds 4 stays 4,
        /// and Rounds 0 or a negative value gives 2.
        /// </summary>
        internal int EffectiveRounds { get { return Math.Max(2, Rounds + (Rounds & 1)); } }
        /// <summary>
        /// The largest of the three wins, so no lap is shorter than the switch gap or the lap
        /// floor. With the defaults that is max(3, 3.5, 4) = 4 seconds; with LapSeconds at 2 it is
        /// 3.5.
        /// </summary>
        internal float EffectiveLapSeconds { get { return Math.Max(Math.Max(MinSwitchGapSeconds, MinLapSeconds), LapSeconds); } }
    }
}
