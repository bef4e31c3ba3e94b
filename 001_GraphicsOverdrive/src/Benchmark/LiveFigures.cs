using UnityEngine;
using UnityEngine.SceneManagement;

namespace GraphicsOverdrive.Benchmark
{
    /// <summary>The header's benchmark numbers. False means the figure is not available.</summary>
    internal static class LiveFigures
    {
        /// <summary>Video memory the game holds on this adapter, and the budget it has.</summary>
        public static bool Vram(out float usedMB, out float budgetMB)
        {
            // Returns false when the figure is not available.
            return Native.NativeBridge.TryGetVideoMemory(out usedMB, out budgetMB);
        }

        /// <summary>The ray tracing shadows pass's GPU time per frame, when it is running.</summary>
        public static bool Rt(out float gpuMs)
        {
            // The out values are zeroed first, so they are defined even when this returns false.
            gpuMs = 0f;
            if (!Native.RtShadows.Active) return false;
            gpuMs = Native.RtShadows.GpuMsPerFrame;
            return true;
        }

        /// <summary>Frames the game renders and frames the frame generation puts among them.</summary>
        public static bool FrameGen(out float realFps, out float generatedFps)
        {
            // Both outputs are zeroed before the early return.
            realFps = generatedFps = 0f;
            if (!Native.NativeUpscaler.FrameGenActive) return false;
            realFps = Native.NativeUpscaler.FrameGenRealFps;
            generatedFps = Native.NativeUpscaler.FrameGenGeneratedFps;
            return true;
        }
    }
}
