using System;
using System.Collections.Generic;
using GraphicsOverdrive.Benchmark;

namespace GraphicsOverdrive.Tune
{
    /// <summary>
    /// The game half of Auto-tune as the engine sees it: the clock, the fly-by's segments and
    /// places, the measured loops by settings fingerprint, and the probes. TuneLoopRig is the one
    /// that runs in the game.
    /// </summary>
    public interface IAutoTuneRig
    {
        double Now { get; }
        IReadOnlyList<SegmentInfo> Segments { get; }
        float LoopSeconds { get; }
        string Fingerprint { get; }
        bool HasFullLoop(string fingerprint);
        IReadOnlyList<TuneSegmentRow> Compare(string beforeFingerprint, string nowFingerprint);
        void Pin(string fingerprint, bool pinned);
        void GoTo(string segmentName, Action<bool> arrived);
        string CurrentPlace { get; }
        float TripSeconds(string segmentName);
        float SecondsToFullRound(string fingerprint);
        void FadeSwitch(Action atBlack, Action done);
        /// <summary>Null when nothing blocks a run; otherwise the reason, for the player.</summary>
        string Blocker { get; }
        void Probe(int laps, float lapSeconds, bool fadeSwitches, Action<int> atLapStart,
            Action<int, float[]> measured, Action<bool> done);
    }
}
