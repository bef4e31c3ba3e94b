/*
 * Plain data for one measured benchmark segment: SegmentInfo records where and under which
 * conditions it ran, and SegmentResult holds its frame-time, frame-rate, hitch, VRAM, ray-tracing
 * and frame-generation figures.
 */
using UnityEngine;

namespace GraphicsOverdrive.Benchmark
{
    public sealed class SegmentInfo
    {
        public Vector3 Position;
        public string Name     = "";
        public string Biome    = "";
        public string Weather  = "";
        public string TimeOfDay = "";
        public string Height   = "";
        public string SettingsSet = "";
    }

    public sealed class SegmentResult
    {
        public SegmentInfo Info;
        public int        Frames;

        public float AvgMs, MedianMs, P95Ms, P99Ms, MaxMs;
        public float AvgFps, Low1Fps, Low01Fps;
        public int   Hitches;

        public float VramUsedGB, VramBudgetGB;

        public float RtGpuMs;
        public float FgRealFps, FgGeneratedFps;
    }
}
