using System;
using System.Collections.Generic;
using GraphicsOverdrive.Native;
using HarmonyLib;
using UnityEngine;

namespace GraphicsOverdrive
{
    // The render pace, in one place: FPS limit and refresh-rate pairing.
    //
    // Render cap (applied to the game's desired frame limit in Apply):
    // - With frame generation and the game's Vsync ON, no cap: the display's refresh rate is the pace.
    // - With frame generation and Vsync OFF, the cap is the frame-generation target (Fill pacing) or
    //   half of it, lowered to half the display rate when "Half refresh rate" is set, never below 15.
    // - Without frame generation there is a cap only with "Half refresh rate": half the display rate.
    public static class DisplayPacing
    {
        // The display's refresh rate, 60 when unknown.
        public static int DisplayHz
        {
            get
            {
                double hz = Screen.currentResolution.refreshRateRatio.value;
                // A rate of 1 Hz or less counts as unknown. Example: 59.94 rounds to 60.
                return hz > 1.0 ? Mathf.RoundToInt((float)hz) : 60;
            }
        }

        public static int LimitSetting
            => GraphicsConfig.FrameGenLimit != null ? GraphicsConfig.FrameGenLimit.Value : 0;

        // The frame-generation target fps: the limit's own setting, or the display when the limit is 0
        // or the game's Vsync is on.
        public static int FrameGenTargetFps
        {
            get
            {
                // With Vsync on, the display rate is the target whatever limit is set.
                if (LimitSetting <= 0 || VsyncOn) return DisplayHz;
                return LimitSetting;
            }
        }

        public static bool Half => GraphicsConfig.HalfRefreshRate != null && GraphicsConfig.HalfRefreshRate.Value;
        // "Fill up to the limit": fill pacing is chosen in the config, and it is active only while
        // frame generation runs with the FSR presenter.
        public static bool FillChosen =>
            GraphicsConfig.FrameGenPacing != null && GraphicsConfig.FrameGenPacing.Value == GraphicsConfig.FrameGenPacingMode.Fill;
        public static bool FillActive =>
            NativeUpscaler.FrameGenActive && FillChosen && NativeUpscaler.SelectedFrameGen == 1;

        // The game's Vsync setting: PresentManager's own flag, with QualitySettings.vSyncCount as the
        // fallback before Apply has read it once.
        public static bool VsyncOn
        {
            get
            {
                if (!s_vsyncKnown) return QualitySettings.vSyncCount > 0;
                return s_vsyncOn;
            }
        }

        // The render fps cap the game must honour, or -1 for none. Split out so the decision is
        // testable without touching PresentManager.
        public static int RenderCap(bool vsyncOn)
        {
            // Example: at 144 Hz half is 72; at 24 Hz half would be 12, so the floor of 15
            // applies.
            int half = Math.Max(15, DisplayHz / 2);
            if (NativeUpscaler.FrameGenActive)
            {
                // Vsync ON: no cap - the display's refresh is the pace.
                if (vsyncOn) return -1;
                // Vsync OFF: Fill pacing renders up to the target itself; otherwise half of it.
                int gameFps = FillActive ? FrameGenTargetFps : FrameGenTargetFps / 2;
                if (Half) gameFps = Math.Min(gameFps, half);
                // The floor of 15 also covers a low target, e.g. target 20 halved to 10 becomes
                // 15.
                return Math.Max(15, gameFps);
            }
            // No frame generation: only the half refresh rate flag caps the rendering.
            if (!Half) return -1;
            return half;
        }

        // Lowers the game's desired frame limit to RenderCap and logs whenever the pacing state changes.
        public static void Apply(PresentManager manager, ref int limit)
        {
            if (manager != null)
            {
                // The field accessor is built once and reused; the vsync value itself is read
                // again on each call.
                if (s_vsyncField == null) s_vsyncField = AccessTools.FieldRefAccess<PresentManager, bool>("m_setVSyncEnabled");
                s_vsyncOn = s_vsyncField(manager);
                s_vsyncKnown = true;
            }
            int cap = RenderCap(VsyncOn);
            // A negative limit means unlimited, so the cap replaces it. Otherwise the lower of the
            // two wins, and the cap never raises the game's limit.
            if (cap > 0) limit = limit < 0 ? cap : Math.Min(limit, cap);

            bool fg = NativeUpscaler.FrameGenActive;
            // The state string holds every input of the decision, so the log line is written once
            // per change and not every frame.
            string state = $"{DisplayHz}|{fg}|{FillActive}|{FrameGenTargetFps}|{Half}|{VsyncOn}|{cap}";
            if (state != s_logged)
            {
                s_logged = state;
                string genText = !fg ? "off" : FillActive ?
                    $"on, fills up to {FrameGenTargetFps} fps shown (real frames first)" :
                    $"on, one frame halfway, up to {FrameGenTargetFps} fps shown";
                Plugin.LogInfo($"[Display] display {DisplayHz} Hz, frame generation {genText}, " +
                    $"half refresh {(Half ? "on" : "off")}, Vsync {(VsyncOn ? "on" : "off")}: " +
                    (cap > 0 ? $"the game renders at most {cap} fps" : "no cap from these settings") +
                    " (the game's own limits still apply)");
            }
        }

        // The FPS limit's status line plus a hint; with rich the hint uses Unity rich text markup.
        public static string StatusText(bool rich)
        {
            int hz = DisplayHz;
            int cap = RenderCap(VsyncOn);
            int fgTarget = FrameGenTargetFps;
            int limit = LimitSetting;
            bool fg = NativeUpscaler.FrameGenActive;
            bool vsync = VsyncOn;
            bool fill = FillActive;
            string text = $"Display {hz} Hz • Vsync {(vsync ? "on" : "off")}";
            if (fg && fill)
                text += $" • frame generation fills up to {fgTarget} fps shown, real frames first"
                    + (cap > 0 ? $" (the game renders up to {cap})" : "");
            else if (fg && vsync) text += $" • frame generation in step with the display: up to {hz / 2} rendered + {hz / 2} generated";
            else if (fg) text += $" • frame generation limited to {fgTarget} fps shown: the game renders up to {cap}";
            else if (cap > 0) text += $" • the game renders up to {cap} fps (half refresh)";
            else text += " • no cap";

            string hint = "";
            if (fg && !vsync && limit > hz) hint = $"The limit is above the display's {hz} Hz: the extra frames tear.";
            else if (fg && !vsync && limit == 0) hint = $"Limit 0 = the display's {hz} Hz. For a VRR display set it a few below (e.g. {Math.Max(30, hz - 3)}) so frames stay in its range.";
            else if (fg && !vsync && limit > 0 && limit < hz && hz % limit != 0 && EvenLimits(hz).Length > 0) hint = $"Without VRR, {limit} fps on {hz} Hz holds frames for uneven numbers of refreshes (judder): {EvenLimits(hz)} keep them even.";
            else if (fg && vsync && limit > 0) hint = "With the game's Vsync on the limiter is not needed: the display's refresh rate sets the pace.";
            else if (fg && !fill && FillChosen && NativeUpscaler.SelectedFrameGen == 2) hint = "DLSS Frame Generation paces one frame halfway (fill pacing is FSR 3 only).";
            else if (!fg && Half && !vsync) hint = "With Vsync off this is a frame cap: smooth with VRR, otherwise switch the game's Vsync on for every second refresh.";
            if (hint.Length == 0) return text;
            if (!rich) return text + "\n" + hint;
            return text + "\n<size=9><color=#9A8A6A>" + hint + " In menus the game caps at 60 fps.</color></size>";
        }

        private static string EvenLimits(int display)
        {
            var list = new List<int>();
            // Only divisors from 2 to 8 giving at least 30 fps count, and at most two are kept.
            // Example: 144 Hz gives 72 and 48.
            for (int n = 2; n <= 8 && list.Count < 2; n++) if (display % n == 0 && display / n >= 30) list.Add(display / n);
            return string.Join(" or ", list);
        }

        private static HarmonyLib.AccessTools.FieldRef<PresentManager, bool> s_vsyncField;
        private static bool s_vsyncKnown, s_vsyncOn;
        private static string s_logged = "";
    }
}
