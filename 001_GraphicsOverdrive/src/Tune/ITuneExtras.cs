using GraphicsOverdrive.Benchmark;

namespace GraphicsOverdrive.Tune
{
    /// <summary>
    /// What the fly-by script needs beyond the run host: the flashing-lights setting, the per-frame
    /// statistics feed and the creatures switch.
    /// </summary>
    public interface ITuneExtras
    {
        bool ReduceFlashingLights { get; }
        /// <summary>
        /// One frame of the fly-by: its unscaled time, the segment it belongs to (null between
        /// segments) and whether it counts towards the numbers.
        /// </summary>
        void Stats(float unscaledDeltaTime, SegmentInfo segment, bool counts);
        void SetCreatures(bool on);
    }
}
