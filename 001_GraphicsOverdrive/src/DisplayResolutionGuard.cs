/*
 * Checks whether the fullscreen resolution saved in PlayerPrefs can be used on the current display
 * and, if it can't, writes a replacement size back and applies it with Screen.SetResolution.
 * OnLoad reads the saved values and picks a verdict. When a replacement is needed it calls
 * Replace, which stores the bad size, the target mode and the reason in static fields and starts a
 * 20-second watch window. Tick must then be called every frame: four times a second it re-applies
 * the fix while the window still has the old bad size, up to three fixes in total.
 * FrameGenShapeProblem separately reports when the current fullscreen shape differs from the
 * monitor's.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GraphicsOverdrive
{
    public static class DisplayResolutionGuard
    {
        /// <summary>
        /// PlayerPrefs keys under which Unity stores its own screen settings, so writing them
        /// changes what Unity restores on a later start.
        /// </summary>
        private const string PrefWidth = "Screenmanager Resolution Width";
        private const string PrefHeight = "Screenmanager Resolution Height";
        private const string PrefUseNative = "Screenmanager Resolution Use Native";
        private const string PrefFullscreenMode = "Screenmanager Fullscreen mode";
        /// <summary>
        /// Length of the watch after a startup fix and the spacing of Tick's checks inside it, both
        /// in real seconds.
        /// </summary>
        private const float WatchSeconds = 20f;
        private const float CheckInterval = 0.25f;
        /// <summary>
        /// The startup fix counts toward this limit, so Tick can re-apply at most twice more.
        /// </summary>
        private const int MaxFixes = 3;

        /// <summary>
        /// State shared by Replace, Fix and Tick: the rejected size, the mode to switch to, the
        /// fullscreen mode to keep and the reason text.
        /// </summary>
        private static int s_badW;
        private static int s_badH;
        private static string s_reason = "";
        private static Resolution s_best;
        private static FullScreenMode s_mode;
        private static float s_nextCheck;
        private static int s_fixes;
        /// <summary>
        /// Real-time end of the watch window; a negative value means Tick does nothing.
        /// </summary>
        private static float s_watchUntil = -1f;

        /** what the last guard run did, for the graphics config: empty when nothing was needed */
        public static string LastAction { get; private set; } = "";

        /// <summary>
        /// A missing config entry (null) counts as enabled.
        /// </summary>
        private static bool Enabled => GraphicsConfig.FixUnsupportedResolution == null || GraphicsConfig.FixUnsupportedResolution.Value;

        // ---- startup -----------------------------------------------------------------------------

        public static void OnLoad()
        {
            // An exception only logs a warning and leaves the saved resolution as it is.
            try
            {
                int w = PlayerPrefs.GetInt(PrefWidth, 0);
                int h = PlayerPrefs.GetInt(PrefHeight, 0);
                FullScreenMode saved = SavedMode();
                bool useNative = PlayerPrefs.GetInt(PrefUseNative, 0) != 0;
                Resolution[] modes = Screen.resolutions;
                Resolution desk = Screen.currentResolution;
                string pres = FrameGenOnAtStart ? "on at start" : (PresenterLoaded ? "off (presenter preloaded)" : "off");
                string start = $"saved {w}x{h} {saved}{(useNative ? " (use native)" : "")}, window now {Screen.width}x{Screen.height} {Screen.fullScreenMode}, "
                    + $"desktop {desk.width}x{desk.height} @ {desk.refreshRateRatio.value:0.##} Hz, frame generation {pres}, "
                    + $"display modes [{ModeList()}]";
                string verdict;

                // The checks run in order and the first match wins; only the two Replace branches
                // change anything. For example, a saved fullscreen 1280x1024 on a display that
                // lists only 1920x1080 and 2560x1440 is replaced by 2560x1440, the largest mode.
                if (!Enabled)
                    verdict = "off ([Display] FixUnsupportedResolution = false)";
                else if (saved == FullScreenMode.Windowed)
                    verdict = "windowed: any size is fine";
                else if (useNative)
                    verdict = "Unity uses the display's own size";
                else if (w <= 0 || h <= 0)
                    verdict = "nothing saved";
                else if (modes == null || modes.Length == 0)
                    verdict = "the display lists no modes: not checked";
                else if (!IsMode(modes, w, h))
                    verdict = Replace(w, h, saved, Largest(modes), "not a mode of this display");
                else if (FrameGenOnAtStart && Native(modes, out Resolution native) && ShapeDiffers(w, h, native.width, native.height))
                    verdict = Replace(w, h, saved, native,
                        $"another shape than the display ({native.width}x{native.height}) while frame generation is on");
                else
                    verdict = "a mode of this display: kept";

                Plugin.LogInfo("[Display] Startup resolution check: " + start + " -> " + verdict);
            }
            catch (Exception e)
            {
                Plugin.LogWarning("[Display] Could not check the saved screen resolution: " + e.Message);
            }
        }

        private static FullScreenMode SavedMode()
        {
            // -1 means nothing was saved; that value, or any other value outside the enum range,
            // falls back to the current mode.
            int mode = PlayerPrefs.GetInt(PrefFullscreenMode, -1);
            return mode >= 0 && mode <= (int)FullScreenMode.Windowed ? (FullScreenMode)mode : Screen.fullScreenMode;
        }

        // ---- watchdog ----------------------------------------------------------------------------

        public static void Tick()
        {
            // There is nothing to watch until Replace has started the window.
            if (s_watchUntil < 0)
                return;

            float t = Time.realtimeSinceStartup;
            // When the window is over, the watch is switched off so later frames return at the
            // first check.
            if (t > s_watchUntil)
            {
                s_watchUntil = -1f;
                return;
            }

            if (t < s_nextCheck)
                return;
            s_nextCheck = t + CheckInterval;

            try
            {
                // Fix is called again only while the window is exactly the rejected size; once
                // Unity shows any other size, it is left alone.
                if (Enabled && s_fixes < MaxFixes && Screen.width == s_badW && Screen.height == s_badH)
                    Fix("again, Unity still applied the old value");
            }
            catch (Exception e)
            {
                // An exception ends the watch for good.
                s_watchUntil = -1f;
                Plugin.LogWarning("[Display] Could not check the screen resolution: " + e.Message);
            }
        }

        // ---- decisions ---------------------------------------------------------------------------

        private static string Replace(int w, int h, FullScreenMode mode, Resolution best, string reason)
        {
            // These fields are set before Fix because Fix reads them. The watch starts only after
            // the first apply.
            s_badW = w;
            s_badH = h;
            s_best = best;
            s_mode = mode;
            s_reason = reason;
            Fix("at start");
            s_watchUntil = Time.realtimeSinceStartup + WatchSeconds;
            return $"{reason}: {best.width}x{best.height} set";
        }

        private static void Fix(string when)
        {
            // The counter goes up first, so the startup call counts toward MaxFixes.
            s_fixes++;
            // The prefs carry the choice into later starts; SetResolution changes the current
            // window.
            PlayerPrefs.SetInt(PrefWidth, s_best.width);
            PlayerPrefs.SetInt(PrefHeight, s_best.height);
            PlayerPrefs.Save();
            Screen.SetResolution(s_best.width, s_best.height, s_mode, s_best.refreshRateRatio);
            LastAction = $"The saved resolution {s_badW}x{s_badH} was {s_reason}: switched to "
                       + $"{s_best.width}x{s_best.height} at {s_best.refreshRateRatio.value:0} Hz.";
            Plugin.LogWarning($"[Display] Saved screen resolution {s_badW}x{s_badH} is {s_reason}: set "
                + $"{s_best.width}x{s_best.height} at {s_best.refreshRateRatio.value:0.##} Hz " + when
                + " ([Display] FixUnsupportedResolution = false leaves it).");
        }

        /// <summary>
        /// True when the environment variable is set to a non-empty value.
        /// </summary>
        private static bool PresenterLoaded => !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("GO_FG_LAYER_LIB"));

        private static bool FrameGenOnAtStart => PresenterLoaded && GraphicsConfig.NativeFrameGeneration != null
            && (GraphicsConfig.NativeFrameGeneration.Value == GraphicsConfig.FrameGenChoice.FSR3
                || GraphicsConfig.NativeFrameGeneration.Value == GraphicsConfig.FrameGenChoice.DLSS);

        /** why a fullscreen size cannot be used with frame generation, '' when there is no problem */
        public static string FrameGenShapeProblem()
        {
            try
            {
                // Returns an empty string whenever there is no problem, including when the check
                // is disabled, the window is windowed, no native mode is found, or an exception
                // occurs.
                if (!Enabled || Screen.fullScreenMode == FullScreenMode.Windowed)
                    return "";

                Resolution[] modes = Screen.resolutions;
                if (modes == null || modes.Length == 0 || !Native(modes, out Resolution native))
                    return "";

                if (!ShapeDiffers(Screen.width, Screen.height, native.width, native.height))
                    return "";

                return $"not started: the fullscreen resolution {Screen.width}x{Screen.height} has another shape than the monitor ({native.width}x{native.height}), "
                     + $"which crashed the graphics driver with frame generation (Linux, XWayland). Pick {native.width}x{native.height} (or windowed) in the graphics "
                     + "settings, then switch frame generation on";
            }
            catch (Exception)
            {
                return "";
            }
        }

        private static bool Native(Resolution[] modes, out Resolution native)
        {
            // Trusts currentResolution when it has a size and a refresh rate above 1 Hz. Otherwise
            // it looks for that size, or the main display's system size, in the mode list and
            // keeps the entry with the highest refresh rate.
            Resolution desk = Screen.currentResolution;
            native = desk;
            if (desk.width > 0 && desk.height > 0 && desk.refreshRateRatio.value > 1)
                return true;

            int w = desk.width > 0 ? desk.width : Display.main.systemWidth;
            int h = desk.height > 0 ? desk.height : Display.main.systemHeight;
            native = default;
            bool ok = false;
            foreach (Resolution m in modes)
            {
                if (m.width == w && m.height == h && (!ok || m.refreshRateRatio.value > native.refreshRateRatio.value))
                {
                    native = m;
                    ok = true;
                }
            }
            return ok;
        }

        private static bool ShapeDiffers(int w, int h, int nw, int nh)
        {
            // Compares width/height ratios with a tolerance of 0.01, so 1920x1080 (1.7778) and
            // 1366x768 (1.7786) count as the same shape, while 1920x1200 (1.6) does not.
            return Math.Abs((double)w / h - (double)nw / nh) > 0.01;
        }

        private static bool IsMode(Resolution[] modes, int w, int h)
            => modes != null && Array.Exists(modes, m => m.width == w && m.height == h);

        /** the largest mode; on the same area the one with the higher refresh rate */
        private static Resolution Largest(Resolution[] modes)
        {
            // Expects a non-empty array; OnLoad checks this before calling. Areas are multiplied
            // as long so large sizes can't overflow int.
            Resolution best = modes[0];
            for (int i = 1; i < modes.Length; i++)
            {
                long area = (long)modes[i].width * modes[i].height;
                long bestArea = (long)best.width * best.height;
                if (area > bestArea || (area == bestArea && modes[i].refreshRateRatio.value > best.refreshRateRatio.value))
                    best = modes[i];
            }
            return best;
        }

        private static string ModeList()
        {
            List<string> names = new List<string>();
            // Lists each size once, ignoring refresh rates, for the startup log.
            foreach (Resolution r in Screen.resolutions)
            {
                string n = r.width + "x" + r.height;
                if (!names.Contains(n))
                    names.Add(n);
            }
            return string.Join(", ", names);
        }
    }
}
