using System;
using System.Collections.Generic;
using GraphicsOverdrive.Native;
using UnityEngine;

namespace GraphicsOverdrive
{
    /*
     * Everything the settings screen shows about the frame rate (DisplayBasics.cs holds the
     * resolution and window rows): the render cap while frame generation runs, Vsync, the
     * queued-frames number and the status and advice lines.
     */
    public static class DisplayPacing
    {
        // The display's refresh rate, 60 when the driver reports no rate.
        public static int DisplayHz
        {
            get
            {
                double rate = Screen.currentResolution.refreshRateRatio.value;
                // For example, 59.94 shows as 60 and 143.99 as 144, while a rate of 0 or 1 shows
                // as 60.
                return rate > 1 ? Mathf.RoundToInt((float)rate) : 60;
            }
        }

        // The raw limit setting (0 = the display's own refresh, see FrameGenTargetFps).
        public static int LimitSetting
        {
            // A missing config entry reads as 0.
            get { return GraphicsConfig.FrameGenLimit != null ? GraphicsConfig.FrameGenLimit.Value : 0; }
        }

        // The fps to be shown: the display rate when the limit is 0 or Vsync is on, the limit
        // otherwise.
        public static int FrameGenTargetFps
        {
            // Vsync on overrides the limit setting.
            get { return LimitSetting <= 0 || VsyncOn ? DisplayHz : LimitSetting; }
        }

        public static bool Half
        {
            // A missing config entry reads as off.
            get { return GraphicsConfig.HalfRefreshRate != null && GraphicsConfig.HalfRefreshRate.Value; }
        }

        public static bool FillChosen
        {
            get { return GraphicsConfig.FrameGenPacing != null && GraphicsConfig.FrameGenPacing.Value == GraphicsConfig.FrameGenPacingMode.Fill; }
        }

        // Fill pacing applies to FSR 3 frame generation only.
        public static bool FillActive
        {
            get { return NativeUpscaler.FrameGenActive && FillChosen && NativeUpscaler.SelectedFrameGen == 1; }
        }

        // The game's own Vsync state as read in Apply, or the quality setting until then.
        public static bool VsyncOn
        {
            // Until Apply has read a PresentManager, the quality setting decides.
            get { return s_vsyncKnown ? s_vsyncOn : QualitySettings.vSyncCount > 0; }
        }

        // At least 2 frames may be queued while anything paces the frames: 1 gives uneven
        // frames there.
        public static bool QueuedFramesRaised
        {
            get { return GraphicsConfig.MaxQueuedFrames != null && GraphicsConfig.MaxQueuedFrames.Value < 2 && Paced; }
        }

        public static int QueuedFrames
        {
            get
            {
                int q = GraphicsConfig.MaxQueuedFrames != null ? GraphicsConfig.MaxQueuedFrames.Value : 2;
                // A setting under 2 becomes 2 while paced, and a missing entry gives 2. Values of
                // 3 and up are kept.
                return q < 2 && Paced ? 2 : q;
            }
        }

        public static bool Paced
        {
            // s_limited is the last limit AfterLimit saw.
            get { return s_limited || VsyncOn || NativeUpscaler.FrameGenActive || Application.targetFrameRate > 0 || QualitySettings.vSyncCount > 0; }
        }

        public static void AfterLimit(int limit)
        {
            // This is set before QueuedFrames is read, since Paced depends on it.
            s_limited = limit > 0;
            int queued = QueuedFrames;
            // The setting is written only when it changes.
            if (QualitySettings.maxQueuedFrames != queued) QualitySettings.maxQueuedFrames = queued;
            // Logged once per change.
            string key = queued + "|" + QueuedFramesRaised;
            if (key != s_queuedLogged)
            {
                s_queuedLogged = key;
                Plugin.LogInfo(QueuedFramesRaised
                    ? "[Display] frames the CPU may queue: 2 while a frame limit, Vsync or frame generation paces the frames (the setting is 1, which gives uneven frames there)"
                    : "[Display] frames the CPU may queue: " + queued);
            }
            // The game's own frame rate with pacing fully off, averaged slowly while playing,
            // so the advice can compare it with the frame generation cap.
            float dt = Time.unscaledDeltaTime;
            // A sample is taken only when unpaced, in a running, unpaused, focused game outside a
            // benchmark, for frames between 0.5 ms and 250 ms (2000 to 4 fps).
            if (!Paced && Game.instance != null && !Game.IsPaused() && Application.isFocused && dt > 0.0005f && dt < 0.25f && !GraphicsOverdrive.Benchmark.BenchmarkController.IsRunning)
            {
                float fps = 1f / dt;
                // The weight is dt / 2, about 0.008 per frame at 60 fps, so the average follows
                // over a few seconds. After a 5 s gap it restarts from this frame alone.
                s_freeFps = Time.realtimeSinceStartup - s_freeFpsAt < 5f && s_freeFps > 0f ? Mathf.Lerp(s_freeFps, fps, Mathf.Clamp01(dt / 2f)) : fps;
                s_freeFpsAt = Time.realtimeSinceStartup;
            }
        }

        /// <summary>
        /// 0 means no sample yet.
        /// </summary>
        public static int FreeFps { get { return s_freeFps > 0f ? Mathf.RoundToInt(s_freeFps) : 0; } }

        // The real frames per second the game renders with frame generation on, for the advice.
        public static int FrameGenRenderCap
        {
            get
            {
                // The cap is half the display rate and at least 15: 144 Hz gives 72, 24 Hz gives
                // 15.
                if (VsyncOn) return Math.Max(15, DisplayHz / 2);
                // This reads the config choice, not the running state as RenderCap does. FSR 3
                // with fill keeps the full target, and anything else renders half of it: 120 shown
                // gives 60.
                int limit = FillChosen && GraphicsConfig.NativeFrameGeneration != null && GraphicsConfig.NativeFrameGeneration.Value == GraphicsConfig.FrameGenChoice.FSR3 ? FrameGenTargetFps : FrameGenTargetFps / 2;
                if (Half) limit = Math.Min(limit, Math.Max(15, DisplayHz / 2));
                return Math.Max(15, limit);
            }
        }

        // The CPU cap asked from the game for this frame, or -1 where the game's own rate
        // stands (no frame generation and Half off, or frame generation with Vsync on).
        public static int RenderCap(bool vsyncOn)
        {
            // For example, 144 Hz gives 72 and 24 Hz gives 15.
            int floor = Math.Max(15, DisplayHz / 2);
            if (NativeUpscaler.FrameGenActive)
            {
                // With Vsync on, the game's own rate stands.
                if (vsyncOn) return -1;
                int limit = FillActive ? FrameGenTargetFps : FrameGenTargetFps / 2;
                if (Half) limit = Math.Min(limit, floor);
                return Math.Max(15, limit);
            }
            return Half ? floor : -1;
        }

        private static string s_logged = "";

        // Vsync is read from the game's own PresentManager field.
        private static HarmonyLib.AccessTools.FieldRef<PresentManager, bool> s_vsyncField;
        private static bool s_vsyncKnown;
        private static bool s_vsyncOn;
        private static bool s_limited;
        private static float s_freeFps;
        private static float s_freeFpsAt = -1000f;
        private static string s_queuedLogged = "";

        /// <summary>Reads the game's Vsync state and lowers the frame limit to the render cap.</summary>
        public static void Apply(PresentManager manager, ref int limit)
        {
            if (manager != null)
            {
                if (s_vsyncField == null)
                {
                    // The field is looked up by name once, on the first manager seen.
                    s_vsyncField = HarmonyLib.AccessTools.FieldRefAccess<PresentManager, bool>("m_setVSyncEnabled");
                }
                s_vsyncOn = s_vsyncField(manager);
                s_vsyncKnown = true;
            }

            int cap = RenderCap(VsyncOn);
            int wait = CapFor(cap);
            if (wait > 0)
            {
                // A negative incoming limit means none, so the cap replaces it; otherwise the
                // lower value wins. With a cap of 72, a limit of 200 gives 72 and 60 stays 60.
                limit = limit < 0 ? wait : Math.Min(limit, wait);
            }

            bool fgOn = NativeUpscaler.FrameGenActive;
            // This is logged only when one of these values changes.
            string status = DisplayHz + "|" + fgOn + "|" + FillActive + "|" + FrameGenTargetFps + "|" + Half + "|" + VsyncOn + "|" + cap;
            if (status != s_logged)
            {
                s_logged = status;
                string mode = !fgOn ? "off" : (FillActive ? "on, fills up to " + FrameGenTargetFps + " fps shown (real frames first)" : "on, one frame halfway, up to " + FrameGenTargetFps + " fps shown");
                Plugin.LogInfo("[Display] display " + DisplayHz + " Hz, frame generation " + mode + ", half refresh " + (Half ? "on" : "off") + ", Vsync " + (VsyncOn ? "on" : "off") + ": " + (cap > 0 ? "the game renders at most " + cap + " fps" : "no cap from these settings") + " (the game's own limits still apply)");
            }
        }

        // True while the game renders below the cap and the cap is left off.
        public static bool CapResting
        {
            get { return s_capResting && NativeUpscaler.FrameGenActive; }
        }

        /// <summary>The cap to pass to the game on this frame: the cap rests (-1) after the game
        /// has rendered below it for 1.5 s and comes back after it reaches the cap for 0.3 s.</summary>
        private static int CapFor(int cap)
        {
            // With no cap or no frame generation, every counter resets and the cap passes through
            // unchanged.
            if (cap <= 0 || !NativeUpscaler.FrameGenActive)
            {
                s_capResting = false;
                s_capSeen = cap;
                s_belowFor = s_aboveFor = 0f;
                s_dtAvg = 0f;
                return cap;
            }

            // A changed target restarts the comparison.
            if (cap != s_capSeen)
            {
                s_capSeen = cap;
                s_capResting = false;
                s_belowFor = s_aboveFor = 0f;
                s_dtAvg = 0f;
            }

            float dt = Time.unscaledDeltaTime;
            if (Game.instance != null && !Game.IsPaused() && Application.isFocused && dt > 0.0005f && dt < 0.25f)
            {
                // The weight is dt / 0.5, about 0.033 per frame at 60 fps, so this average moves
                // faster than the free-fps one.
                s_dtAvg = s_dtAvg > 0f ? Mathf.Lerp(s_dtAvg, dt, Mathf.Clamp01(dt / 0.5f)) : dt;
                float fps = 1f / s_dtAvg;
                if (!s_capResting)
                {
                    // Below 97% of the cap means under 69.84 fps for a cap of 72, and it must hold
                    // for 1.5 s in a row. One frame at or above resets the count.
                    s_belowFor = fps < 0.97f * cap ? s_belowFor + dt : 0f;
                    if (s_belowFor >= 1.5f)
                    {
                        s_capResting = true;
                        s_aboveFor = 0f;
                        // At most 12 of these lines are logged per session, both kinds together.
                        if (s_capLogs++ < 12)
                        {
                            Plugin.LogInfo("[Display] frame generation: the game renders about " + fps.ToString("0") + " fps, under the cap of " + cap + ": the cap rests and the presenter paces the frames (it comes back when the game reaches " + cap + ")");
                        }
                    }
                }
                else
                {
                    // The cap comes back only at the full cap held for 0.3 s, so it returns faster
                    // than it rests.
                    s_aboveFor = fps >= cap ? s_aboveFor + dt : 0f;
                    if (s_aboveFor >= 0.3f)
                    {
                        s_capResting = false;
                        s_belowFor = 0f;
                        if (s_capLogs++ < 12)
                        {
                            Plugin.LogInfo("[Display] frame generation: the game reaches " + fps.ToString("0") + " fps: the cap of " + cap + " is back");
                        }
                    }
                }
            }

            return s_capResting ? -1 : cap;
        }

        private static bool s_capResting;
        private static int s_capLogs;
        /// <summary>
        /// -1 makes the first positive cap count as a change.
        /// </summary>
        private static int s_capSeen = -1;
        private static float s_dtAvg;
        private static float s_belowFor;
        private static float s_aboveFor;

        /// <summary>The pacing status line for the settings page, with a note where one applies.</summary>
        public static string StatusText(bool rich)
        {
            int display = DisplayHz;
            int c = RenderCap(VsyncOn);
            int shown = FrameGenTargetFps;
            int limit = LimitSetting;
            bool fgOn = NativeUpscaler.FrameGenActive;
            bool vsync = VsyncOn;
            bool fill = FillActive;
            string text = "Display " + display + " Hz • Vsync " + (vsync ? "on" : "off");
            if (fgOn && fill) text += " • frame generation fills up to " + shown + " fps shown, real frames first" + (c > 0 ? " (the game renders up to " + c + (CapResting ? "; it is under that now: the cap rests)" : ")") : "");
            else if (fgOn && vsync) text += " • frame generation in step with the display: up to " + (display / 2) + " rendered + " + (display / 2) + " generated";
            else if (fgOn) text += " • frame generation limited to " + shown + " fps shown: the game renders up to " + c + (CapResting ? " (it is under that now: the cap rests)" : "");
            else if (c > 0) text += " • the game renders up to " + c + " fps (half refresh)";
            else text += " • no cap";

            string extra = "";
            // Only the first matching note is shown.
            if (fgOn && !vsync && limit > display)
            {
                extra = "The limit is above the display's " + display + " Hz: the extra frames tear.";
            }
            else if (fgOn && !vsync && limit == 0)
            {
                // For example, 144 Hz suggests 141 and 60 Hz suggests 57, never under 30.
                extra = "Limit 0 = the display's " + display + " Hz. For a VRR display set it a few below (e.g. " + Math.Max(30, display - 3) + ") so frames stay in its range.";
            }
            else if (fgOn && !vsync && limit > 0 && limit < display && display % limit != 0 && EvenLimits(display).Length > 0)
            {
                extra = "Without VRR, " + limit + " fps on " + display + " Hz holds frames for uneven numbers of refreshes (judder): " + EvenLimits(display) + " keep them even.";
            }
            else if (fgOn && vsync && limit > 0)
            {
                extra = "With the game's Vsync on the limiter is not needed: the display's refresh rate sets the pace.";
            }
            else if (fgOn && !fill && FillChosen && NativeUpscaler.SelectedFrameGen == 2)
            {
                extra = "DLSS Frame Generation paces one frame halfway (fill pacing is FSR 3 only).";
            }
            else if (!fgOn && Half && !vsync)
            {
                extra = "With Vsync off this is a frame cap: smooth with VRR, otherwise switch the game's Vsync on for every second refresh.";
            }

            if (extra.Length == 0) return text;
            // The menu sentence is added to the rich form only.
            return rich ? text + "\n<size=9><color=#9A8A6A>" + extra + " In menus the game caps at 60 fps.</color></size>" : text + "\n" + extra;
        }

        /// <summary>The advice under the pacing choice, plain or rich text.</summary>
        public static string AdviceText(bool rich)
        {
            int free = FreeFps;
            int cap = FrameGenRenderCap;
            // Any frame generation choice counts here, loaded or not.
            bool fgOn = GraphicsConfig.NativeFrameGeneration != null && GraphicsConfig.NativeFrameGeneration.Value != GraphicsConfig.FrameGenChoice.Off;
            string gain = "";
            // This is shown only when the free rate beats the cap by over 10%: with a cap of 60,
            // above 66.
            if (fgOn && free > 0 && free > cap * 1.1f)
            {
                gain = "Without frame generation the game rendered about " + free + " fps here; with it, at most " + cap + " real ones. It pays off when the game renders fewer than " + cap + " by itself" + (VsyncOn ? "." : ": otherwise raise the limit or switch it off.");
            }

            string queued = QueuedFramesRaised ? "Frames the CPU may queue: 2 is used while a frame limit, Vsync or frame generation paces the frames (1 gives uneven frames there)." : "";
            string text = gain.Length > 0 && queued.Length > 0 ? gain + "\n" + queued : gain + queued;
            if (text.Length == 0) return "";
            return rich ? "<size=9><color=#C8A050>" + text + "</color></size>" : text;
        }

        // Up to two limits that divide the display rate evenly, at least 30 fps.
        private static string EvenLimits(int display)
        {
            List<int> rates = new List<int>();
            // The divisors run from 2 to 8, taking the first two that give 30 fps or more: 144
            // gives 72 or 48, 120 gives 60 or 40, and 60 gives only 30.
            for (int n = 2; n <= 8 && rates.Count < 2; n++)
            {
                if (display % n == 0 && display / n >= 30) rates.Add(display / n);
            }
            return string.Join(" or ", rates);
        }
    }
}
