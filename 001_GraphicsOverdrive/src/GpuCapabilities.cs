/*
 * Builds the rich-text rows of a GPU and render-settings readout. GetLines hands out a cached
 * list, rebuilds it only after half a second of unscaled time, and returns the same list object in
 * between. Build copies the device rows, which are read from SystemInfo only once. It then adds
 * the ray tracing probe summary, rows that can change while running, and a closing note that
 * depends on whether the native bridge is loaded.
 */
using System;
using System.Collections.Generic;
using GraphicsOverdrive.Native;
using UnityEngine;
using UnityEngine.Rendering;

namespace GraphicsOverdrive;

public static class GpuCapabilities
{
    /// <summary>
    /// Cache lifetime in unscaled seconds, so a paused time scale doesn't freeze the readout.
    /// </summary>
    private const float RefreshSeconds = 0.5f;

    private static List<string> s_staticLines;
    private static List<string> s_lines;
    private static float s_nextRefresh;

    private static string Row(string label, string value) =>
        "<color=#C8A865>" + label + ":</color> " + value;

    private static string YesNo(bool value) => value ? "<color=#52E08D>yes</color>" : "<color=#EF4444>no</color>";

    public static IReadOnlyList<string> HardwareScanLines { get; internal set; } = new List<string>();

    public static List<string> GetLines()
    {
        // Callers share this list, so changing it alters what every caller sees until the next
        // rebuild.
        if (s_lines != null && Time.unscaledTime < s_nextRefresh)
        {
            return s_lines;
        }

        s_nextRefresh = Time.unscaledTime + RefreshSeconds;
        s_lines = Build();
        return s_lines;
    }

    private static List<string> Build()
    {
        // Built on the first call only. Later calls reuse these rows without reading SystemInfo
        // again.
        if (s_staticLines == null)
        {
            s_staticLines = new List<string>
            {
                Row("Graphics API", string.Format("{0} ({1})", SystemInfo.graphicsDeviceType, SystemInfo.graphicsDeviceVersion)),
                Row("GPU", string.Format("{0} ({1}), {2} MB", SystemInfo.graphicsDeviceName, SystemInfo.graphicsDeviceVendor, SystemInfo.graphicsMemorySize)),
                Row("Compute shaders", YesNo(SystemInfo.supportsComputeShaders)) + "   " + Row("Async compute queue", YesNo(SystemInfo.supportsAsyncCompute)),
                Row("Unity's own ray tracing", YesNo(SystemInfo.supportsRayTracing)) + "   " + Row("Motion vectors", YesNo(SystemInfo.supportsMotionVectors)),
                Row("GPU fences", YesNo(SystemInfo.supportsGraphicsFence)) + "   " + Row("Async GPU readback", YesNo(SystemInfo.supportsAsyncGPUReadback)),
            };
        }

        // Copied, so appending the changing rows never grows the cached static list.
        var lines = new List<string>(s_staticLines)
        {
            Row("Hardware ray tracing (game's Vulkan device)", Native.RayTracingProbe.DeviceSummary),
        };
        // The ray tracing row is added only when that config entry exists.
        if (GraphicsConfig.RtSunShadows != null)
        {
            lines.Add(Row("Ray tracing", RtShadows.Summary));
        }

        // These rows read game and engine state that can throw. AddRow swaps a failing row for a
        // placeholder, so one failure doesn't lose the whole list.
        AddRow(lines, DisplayRow);
        AddRow(lines, FramePacingRow);
        AddRow(lines, TessellationRow);
        AddRow(lines, RenderTargetRow);

        // The closing note has three forms: one without the native bridge, and two with it, chosen
        // by whether ray-traced shadows are offered.
        lines.Add(NativeBridge.Loaded
            ? "<color=#8A7A5A>" + NativeOptions.UpscalerNames + " upscaling and frame generation run through the Native Door (Settings > Graphics). Unity's own ray tracing and Reflex are not exposed by this game build; " + (NativeOptions.OfferRtShadows ? "the Native Door has the GPU's ray tracing ready on the game's device ([Native] RayTracing, on by default) for the ray-traced shadows and lighting (switch them on in the settings, no restart needed).</color>" : "the Native Door has the GPU's ray tracing ready on the game's device ([Native] RayTracing, on by default); nothing is drawn with it yet.</color>")
            : "<color=#8A7A5A>Unity's own ray tracing and Reflex are not exposed by this game build. " + NativeOptions.UpscalerNames + " upscaling, frame generation and the ray tracing probe need the Native Door (Settings > Graphics, Vulkan only).</color>");
        return lines;
    }

    private static void AddRow(List<string> lines, Func<string> row)
    {
        try { lines.Add(row()); }
        catch (Exception) { lines.Add("<color=#8A7A5A>(a row could not be read on this game version)</color>"); }
    }

    private static string DisplayRow()
    {
        Resolution current = Screen.currentResolution;
        // The refresh rate prints with no decimals, so 59.94 shows as 60.
        return Row("Display", string.Format("{0}x{1} at {2:F0} Hz, {3}",
            Screen.width, Screen.height, current.refreshRateRatio.value,
            Screen.fullScreenMode));
    }

    private static string FramePacingRow()
    {
        // A target frame rate of zero or less prints as none.
        return Row("Frame pacing", string.Format("limit {0}, vsync {1}, queued frames {2}",
            Application.targetFrameRate <= 0 ? "none" : Application.targetFrameRate.ToString(),
            QualitySettings.vSyncCount, QualitySettings.maxQueuedFrames));
    }

    private static string TessellationRow()
    {
        return Row("Tessellation (game setting)", WorldSurfaceDials.VanillaTessellationActive
            ? "<color=#52E08D>on</color>" : "<color=#EF4444>off</color>");
    }

    private static string RenderTargetRow()
    {
        // Checked first, because the accessors below have nothing to read when the game's fields
        // weren't found.
        if (!GameFrameBuffer.Available) return Row("3D render target", "unknown (the game's code has changed)");
        // uint.MaxValue prints as native. Any other value gets a trailing p, so 720 becomes 720p.
        string target = GameFrameBuffer.TargetVertical == uint.MaxValue ? "native" : GameFrameBuffer.TargetVertical + "p";
        return Row("3D render target", target) + "   " + Row("Upscaler", GameFrameBuffer.Algorithm.ToString());
    }
}
