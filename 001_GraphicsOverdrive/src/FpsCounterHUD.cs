/*
 * Draws an on-screen frame-rate panel with IMGUI and keeps its numbers current. Update records
 * each frame's unscaled delta in a 1000-slot ring buffer. Every quarter second, or when the
 * graphics settings change, CalculateMetrics turns the samples into average FPS, frame time and 1%
 * and 0.1% lows, and BuildLines formats them into cached rich-text strings. OnGUI only sizes,
 * positions and draws the box and those cached lines, so the text is rebuilt a few times a second
 * rather than on every GUI event. A toggle key flips the config entry for the panel, which is
 * shown only while both that entry and the master switch are on.
 */
using GraphicsOverdrive.Native;
using UnityEngine;
using UnityEngine.Profiling;

namespace GraphicsOverdrive
{
    public class FpsCounterHUD : MonoBehaviour
    {
        /// <summary>
        /// The ring size limits the sample used for the lows; the average uses only the newest 60
        /// frames.
        /// </summary>
        private const int SampleCapacity = 1000;
        private const int AverageWindow = 60;

        /// <summary>
        /// m_frameDeltas keeps arrival order. m_sortedDeltas is a scratch copy sorted on each
        /// refresh, so the ring itself stays in order.
        /// </summary>
        private readonly float[] m_frameDeltas = new float[SampleCapacity];
        private readonly float[] m_sortedDeltas = new float[SampleCapacity];

        /// <summary>
        /// m_sampleIndex is the next slot to write; m_sampleCount grows to SampleCapacity and then
        /// stays there.
        /// </summary>
        private int m_sampleCount;
        private int m_sampleIndex;
        private float m_updateTimer;
        private const float UpdateInterval = 0.25f;
        /// <summary>
        /// Frames of one second or longer are not recorded, though they still advance the refresh
        /// timer.
        /// </summary>
        private const float MaxSampleSeconds = 1.0f;

        private float m_displayFps;
        private float m_displayMs;
        private float m_display1PercentLow;
        private float m_display01PercentLow;
        private long m_displayTotalMemMb;

        /// <summary>
        /// The FPS used to colour the top line: the real rate plus generated frames when frame
        /// generation adds any.
        /// </summary>
        private float m_colorFps;
        /// <summary>
        /// Remembers whether the panel was shown last frame, so showing it again starts from an
        /// empty buffer.
        /// </summary>
        private bool m_wasActive;
        private GUIStyle m_fpsStyle;
        private GUIStyle m_subStyle;

        private string m_fpsLine = "";
        private string m_realLine = "";
        private string m_lowsLine = "";
        private string m_memLine = "";
        private string m_vramLine = "";
        /// <summary>
        /// Starts true so the first active frame builds the lines at once.
        /// </summary>
        private bool m_rebuildRequested = true;

        private void Awake()
        {
            // The object survives scene loads. OnDestroy removes the subscription so the static
            // event stops calling a destroyed component.
            Object.DontDestroyOnLoad(gameObject);
            GraphicsConfig.OnSettingsChanged += RequestRebuild;
        }

        private void OnDestroy()
        {
            GraphicsConfig.OnSettingsChanged -= RequestRebuild;
        }

        private void RequestRebuild()
        {
            m_rebuildRequested = true;
        }

        private void Update()
        {
            // The key is checked before the enabled test, so it can turn the panel back on.
            if (Input.GetKeyDown(GraphicsConfig.FpsHudToggleKey.Value))
            {
                GraphicsConfig.EnableFpsHud.Value = !GraphicsConfig.EnableFpsHud.Value;
            }

            // No samples are taken while the panel is hidden. Clearing m_wasActive makes the next
            // shown frame restart the buffer.
            if (!GraphicsConfig.EnableFpsHud.Value || !GraphicsConfig.MasterEnable.Value)
            {
                m_wasActive = false;
                return;
            }

            if (!m_wasActive)
            {
                m_wasActive = true;
                m_sampleCount = 0;
                m_sampleIndex = 0;
                m_updateTimer = 0f;
                m_rebuildRequested = true;
            }

            // Unscaled time keeps the numbers real when the game's time scale changes, e.g. to 0
            // while paused.
            float frameSeconds = Time.unscaledDeltaTime;
            if (frameSeconds < MaxSampleSeconds)
            {
                m_frameDeltas[m_sampleIndex] = frameSeconds;
                m_sampleIndex = (m_sampleIndex + 1) % SampleCapacity;
                if (m_sampleCount < SampleCapacity)
                {
                    m_sampleCount++;
                }
            }

            m_updateTimer += frameSeconds;
            // A rebuild request forces an immediate refresh, so a settings change shows at once
            // rather than up to 0.25 s later.
            if (m_updateTimer >= UpdateInterval || m_rebuildRequested)
            {
                m_updateTimer = 0f;

                m_rebuildRequested = false;
                CalculateMetrics();
                BuildLines();
            }
        }

        private void CalculateMetrics()
        {
            // If nothing has been recorded yet, e.g. every frame so far took a second or more, the
            // previous values stay.
            if (m_sampleCount == 0)
                return;

            // Copies the first m_sampleCount slots. Before the ring fills these are exactly the
            // recorded samples; after that they are all 1000.
            for (int i = 0; i < m_sampleCount; i++)
            {
                m_sortedDeltas[i] = m_frameDeltas[i];
            }

            int averageCount = Mathf.Min(m_sampleCount, AverageWindow);
            float sumDeltas = 0f;
            // Walks backwards from the newest sample. For example, with m_sampleIndex 3 and i = 5,
            // idx = (3 - 5 + 1000) % 1000 = 998, which wraps to the end of the ring.
            for (int i = 1; i <= averageCount; i++)
            {
                int idx = (m_sampleIndex - i + SampleCapacity) % SampleCapacity;
                sumDeltas += m_frameDeltas[idx];
            }

            // averageCount is at least 1 here because m_sampleCount is above zero.
            float avgDelta = sumDeltas / averageCount;
            m_displayFps = avgDelta > 0f ? (1f / avgDelta) : 0f;
            m_displayMs = avgDelta * 1000f;

            // An ascending sort puts the slowest frames at the end, so the lows come from the top
            // percentiles of frame time. With 1000 samples, the 1% low reads index 990 and the
            // 0.1% low reads index 999. With 50 samples, both read index 49, the slowest frame.
            System.Array.Sort(m_sortedDeltas, 0, m_sampleCount);

            int p1Index = Mathf.Clamp(Mathf.FloorToInt(m_sampleCount * 0.99f), 0, m_sampleCount - 1);
            float d1 = m_sortedDeltas[p1Index];
            m_display1PercentLow = d1 > 0f ? (1f / d1) : 0f;

            int p01Index = Mathf.Clamp(Mathf.FloorToInt(m_sampleCount * 0.999f), 0, m_sampleCount - 1);
            float d01 = m_sortedDeltas[p01Index];
            m_display01PercentLow = d01 > 0f ? (1f / d01) : 0f;

            // Unity's total allocated memory, truncated to whole megabytes.
            m_displayTotalMemMb = Profiler.GetTotalAllocatedMemoryLong() / (1024L * 1024L);
        }

        private void BuildLines()
        {
            int fpsInt = Mathf.RoundToInt(m_displayFps);

            // Generated frames count only when frame generation is active and reports more than
            // 0.5 FPS. In that case the top line shows the sum and a second line shows real and
            // generated rates separately.
            float generated = NativeUpscaler.FrameGenActive ? NativeUpscaler.FrameGenGeneratedFps : 0f;
            if (generated > 0.5f)
            {
                m_colorFps = m_displayFps + generated;
                m_fpsLine = $"{Mathf.RoundToInt(m_colorFps)} FPS  <size=13><color=#C8A865>with frame gen</color></size>";

                m_realLine = GraphicsConfig.FpsHudShowFrameTime.Value
                    ? $"Real: <color=#F0E6D2>{fpsInt} FPS</color> ({m_displayMs:F1} ms)  |  generated <color=#F0E6D2>{Mathf.RoundToInt(generated)}</color>"
                    : $"Real: <color=#F0E6D2>{fpsInt} FPS</color>  |  generated <color=#F0E6D2>{Mathf.RoundToInt(generated)}</color>";
            }
            else
            {
                m_colorFps = m_displayFps;
                m_fpsLine = GraphicsConfig.FpsHudShowFrameTime.Value
                    ? $"{fpsInt} FPS  <size=13><color=#C8A865>({m_displayMs:F1} ms)</color></size>"
                    : $"{fpsInt} FPS";
                m_realLine = "";
            }

            m_lowsLine = $"1% Low: <color=#F5D058>{Mathf.RoundToInt(m_display1PercentLow)}</color>  |  0.1%: <color=#F87171>{Mathf.RoundToInt(m_display01PercentLow)}</color>";
            // Backend 2 is labelled DLSS and any other backend FSR 3. Without that upscaler the
            // label falls back to the FSR 1 render size, then to the configured render scale
            // percent.
            string scaleLabel = NativeUpscaler.IsActive
                ? $"{(NativeUpscaler.SelectedBackend == 2 ? "DLSS" : "FSR 3")} {NativeUpscaler.ModeLabel} {NativeUpscaler.RenderWidth}x{NativeUpscaler.RenderHeight}"
                : Fsr1Scaler.IsActive ? $"FSR 1 {Fsr1Scaler.RenderWidth}x{Fsr1Scaler.RenderHeight}" : $"{GraphicsConfig.CustomRenderScalePercent.Value}%";
            m_memLine = $"Mem: <color=#F0E6D2>{m_displayTotalMemMb}MB</color>  |  Scale: <color=#F0E6D2>{scaleLabel}</color>";

            // The VRAM line is rebuilt only while it is shown. When the option is off, the old
            // string stays but OnGUI doesn't draw it.
            if (GraphicsConfig.FpsHudShowVram.Value)
            {
                VramTracker.VramProjection prj = VramTracker.GetProjection(false);
                string colorHex = VramTracker.GetStatusColorHex(prj.HealthStatus);

                // With a driver reading above zero, the line shows measured use plus the estimate;
                // otherwise it shows the estimate and its percent of total VRAM.
                if (prj.DetectedGpuDriverMB > 0f)
                {
                    m_vramLine = $"VRAM: <color={colorHex}>{prj.DetectedGpuDriverGB:F1}G</color> / {VramTracker.TotalVramGB:F1}G  [est. <color={colorHex}>{prj.ProjectedTotalGB:F1}G</color>]";
                }
                else
                {
                    m_vramLine = $"VRAM est.: <color={colorHex}>{prj.ProjectedTotalGB:F1}G</color> / {VramTracker.TotalVramGB:F1}G (<color={colorHex}>{prj.ProjectedUsagePercent:F0}%</color>)";
                }
            }
        }

        private void InitStyles()
        {
            float scale = GraphicsConfig.FpsHudTextScale.Value;

            // Styles are created once. Their font sizes are set on every call so a change to the
            // text scale applies at once.
            if (m_fpsStyle == null)
            {
                m_fpsStyle = new GUIStyle();
                m_fpsStyle.fontStyle = FontStyle.Bold;
                m_fpsStyle.alignment = TextAnchor.MiddleLeft;
                m_fpsStyle.richText = true;
            }

            if (m_subStyle == null)
            {
                m_subStyle = new GUIStyle();
                m_subStyle.normal.textColor = new Color(0.78f, 0.66f, 0.40f, 0.95f);
                m_subStyle.alignment = TextAnchor.MiddleLeft;
                m_subStyle.richText = true;
            }

            m_fpsStyle.fontSize = Mathf.RoundToInt(20f * scale);
            m_subStyle.fontSize = Mathf.RoundToInt(12f * scale);
        }

        private void OnGUI()
        {
            if (!GraphicsConfig.EnableFpsHud.Value || !GraphicsConfig.MasterEnable.Value)
                return;

            InitStyles();

            Color fpsColor;
            // The thresholds 59.5 and 29.5 match the rounded number on screen: a rate shown as 60
            // is green, one shown as 59 is yellow.
            if (m_colorFps >= 59.5f)
                fpsColor = new Color(0.32f, 0.88f, 0.55f);
            else if (m_colorFps >= 29.5f)
                fpsColor = new Color(0.96f, 0.82f, 0.35f);
            else
                fpsColor = new Color(0.95f, 0.40f, 0.40f);

            m_fpsStyle.normal.textColor = fpsColor;

            // The height is 40 plus 20 for each optional line, all scaled, and must match the
            // labels drawn below. At scale 1 with lows and memory shown, it is 40 + 20 + 20 = 80.
            float boxWidth = 250f * GraphicsConfig.FpsHudTextScale.Value;
            float boxHeight = 40f * GraphicsConfig.FpsHudTextScale.Value;
            if (m_realLine.Length > 0)
                boxHeight += 20f * GraphicsConfig.FpsHudTextScale.Value;
            if (GraphicsConfig.FpsHudShowLows.Value)
                boxHeight += 20f * GraphicsConfig.FpsHudTextScale.Value;
            if (GraphicsConfig.FpsHudShowMemory.Value)
                boxHeight += 20f * GraphicsConfig.FpsHudTextScale.Value;
            if (GraphicsConfig.FpsHudShowVram.Value)
                boxHeight += 20f * GraphicsConfig.FpsHudTextScale.Value;
            float padding = 15f;

            float x = 15f;
            float y = 15f;

            // Right and bottom corners are computed from the screen size so the box stays 15 px
            // from the edges. An unmatched value keeps the top-left default.
            switch (GraphicsConfig.FpsHudPosition.Value)
            {
                case GraphicsConfig.HudCorner.TopRight:
                    x = Screen.width - boxWidth - padding;
                    y = padding;
                    break;
                case GraphicsConfig.HudCorner.TopLeft:
                    x = padding;
                    y = padding;
                    break;
                case GraphicsConfig.HudCorner.BottomRight:
                    x = Screen.width - boxWidth - padding;
                    y = Screen.height - boxHeight - padding;
                    break;
                case GraphicsConfig.HudCorner.BottomLeft:
                    x = padding;
                    y = Screen.height - boxHeight - padding;
                    break;
            }

            var rect = new Rect(x, y, boxWidth, boxHeight);

            Color oldColor = GUI.color;
            // Background opacity is kept between 0.05 and 1.
            float alpha = Mathf.Clamp(GraphicsConfig.FpsHudBackgroundAlpha.Value, 0.05f, 1.0f);

            // GUI.color tints the white texture: first a dark fill, then four 1-pixel border
            // lines. The colour is restored afterwards so the labels are not tinted.
            GUI.color = new Color(0.02f, 0.02f, 0.04f, alpha);
            GUI.DrawTexture(rect, Texture2D.whiteTexture);

            GUI.color = new Color(0.85f, 0.68f, 0.28f, 0.7f);
            GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, 1), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.y + rect.height - 1, rect.width, 1), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.y + 1, 1, rect.height - 2), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x + rect.width - 1, rect.y + 1, 1, rect.height - 2), Texture2D.whiteTexture);

            GUI.color = oldColor;

            // Insets the text from the border; labels are stacked in the same order the height was
            // computed.
            var contentRect = new Rect(rect.x + 8f, rect.y + 5f, rect.width - 16f, rect.height - 8f);
            GUILayout.BeginArea(contentRect);
            GUILayout.Label(m_fpsLine, m_fpsStyle);
            if (m_realLine.Length > 0)
            {
                GUILayout.Label(m_realLine, m_subStyle);
            }
            if (GraphicsConfig.FpsHudShowLows.Value)
            {
                GUILayout.Label(m_lowsLine, m_subStyle);
            }
            if (GraphicsConfig.FpsHudShowMemory.Value)
            {
                GUILayout.Label(m_memLine, m_subStyle);
            }
            if (GraphicsConfig.FpsHudShowVram.Value)
            {
                GUILayout.Label(m_vramLine, m_subStyle);
            }
            GUILayout.EndArea();
        }
    }
}
