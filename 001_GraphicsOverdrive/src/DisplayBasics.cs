using System;
using System.Collections.Generic;
using GraphicsOverdrive.Native;
using UnityEngine;

namespace GraphicsOverdrive
{
    /*
     * The resolution, window mode, FPS limit and Vsync rows of the settings screen.
     *
     * A new resolution or window mode is applied at once and has to be confirmed: Keep saves it
     * to the Unity prefs the game reads at start (Screenmanager Resolution Width and Height,
     * Screenmanager Fullscreen mode, and Use Native = 0), Revert or no answer within
     * ConfirmSeconds puts the old mode back. Nothing is saved before Keep.
     *
     * While frame generation is loaded, fullscreen is held to the display's own shape: switching
     * to another shape crashed the game's graphics driver. Windowed keeps every size.
     *
     * The FPS limit and Vsync are written through the game's own graphics settings.
     */
    public static class DisplayBasics
    {
        // How long the prompt waits for the player before putting the old mode back.
        public const float ConfirmSeconds = 10f;

        // The limiter's range: 361 means unlimited.
        public const int FpsMin = 30;
        /// <summary>
        /// TryGetPresent reads any stored limit outside 30..360 as 361, and SetFpsLimit clamps into
        /// 30..361, so 361 is the only unlimited value this class writes.
        /// </summary>
        public const int FpsUnlimited = 361;

        // The smallest size offered in the list.
        private const int MinWidth = 1280;

        /// <summary>
        /// A mode is dropped when either side is under the minimum, so 1280 x 600 is left out as
        /// well as 1024 x 768.
        /// </summary>
        private const int MinHeight = 720;
        /// <summary>
        /// Keep writes all four keys, and each must match the key the game reads at start exactly.
        /// </summary>
        private const string PrefWidth = "Screenmanager Resolution Width";
        private const string PrefHeight = "Screenmanager Resolution Height";
        private const string PrefUseNative = "Screenmanager Resolution Use Native";
        private const string PrefFullscreenMode = "Screenmanager Fullscreen mode"; // 1 fullscreen, 3 windowed

        // Screen.resolutions is not re-walked every frame: the list is kept this long.
        private const float ListSeconds = 2f;

        /// <summary>
        /// This only counts while s_hasPending is true; otherwise Pending reads Current.
        /// </summary>
        private static Choice s_pending;

        private static bool s_hasPending;
        /// <summary>
        /// This is the choice Apply switched to, and Keep saves it rather than s_pending.
        /// </summary>
        private static Choice s_applied;
        /// <summary>
        /// The mode from before Apply is taken before SetResolution and put back by Revert.
        /// </summary>
        private static int s_oldW;
        private static int s_oldH;
        private static FullScreenMode s_oldMode;
        private static RefreshRate s_oldRefresh;
        /// <summary>
        /// It is set from Host.Now, which for UnityHost is real time, so a paused or slowed game
        /// clock does not stretch the countdown.
        /// </summary>
        private static float s_deadline;
        private static List<Resolution> s_list;
        /// <summary>
        /// -100 puts the first age check well past ListSeconds.
        /// </summary>
        private static float s_listAt = -100f;
        /// <summary>
        /// This is the frame generation state the list was built under. A change rebuilds the list
        /// at once instead of after ListSeconds.
        /// </summary>
        private static bool s_listPresenter;

        public enum WindowChoice
        {
            Fullscreen = 0,
            Windowed = 1
        }

        /// <summary>
        /// Choice is a value type: SelectResolution and SelectWindow copy Pending, change the copy
        /// and store it back.
        /// </summary>
        public struct Choice
        {
            public int Width;
            public int Height;
            public WindowChoice Window;

            public override string ToString()
            {
                return Width + " x " + Height + " " + (Window == WindowChoice.Fullscreen ? "fullscreen" : "windowed");
            }
        }

        // Where the display's facts come from: Unity for the sizes and the switching, the prefs
        // for saving, the game's graphics settings for the FPS limit and Vsync. A test can fake
        // all of them.
        public interface IDisplayHost
        {
            Resolution[] Modes { get; }       // Screen.resolutions
            Resolution Desktop { get; }       // Screen.currentResolution with the Display fallback
            int Width { get; }                // Screen.width
            int Height { get; }               // Screen.height
            FullScreenMode Mode { get; }      // Screen.fullScreenMode
            bool FrameGenOn { get; }          // the layer loaded with FSR 3 or DLSS chosen
            string BlockedReason { get; }     // "" when the display may be changed now
            float Now { get; }                // Time.realtimeSinceStartup
            void SetResolution(int width, int height, FullScreenMode mode, RefreshRate refresh);

            int GetPref(string key, int fallback);
            void SetPref(string key, int value);

            void SavePrefs();

            // The game's own FPS limit and Vsync, read and saved through its graphics settings.
            bool GetPresent(out int fpsLimit, out bool vsync);
            void SetPresent(int fpsLimit, bool vsync);
        }

        /// <summary>
        /// This is the default host, and setting Host to null falls back to a new one.
        /// </summary>
        private sealed class UnityHost : IDisplayHost
        {
            public Resolution[] Modes { get { return Screen.resolutions; } }

            public Resolution Desktop
            {
                get
                {
                    Resolution r = Screen.currentResolution;
                    // A zero size from Screen.currentResolution falls back to the system size. The
                    // refresh rate is left as reported, so callers test it for > 1.
                    if (r.width <= 0 || r.height <= 0)
                    {
                        r.width = Display.main.systemWidth;
                        r.height = Display.main.systemHeight;
                    }
                    return r;
                }
            }

            public int Width { get { return Screen.width; } }
            public int Height { get { return Screen.height; } }
            public FullScreenMode Mode { get { return Screen.fullScreenMode; } }

            public bool FrameGenOn
            {
                get
                {
                    // Either a loaded presenter or a non-empty GO_FG_LAYER_LIB counts as the
                    // layer. A missing config entry means off.
                    bool layer = NativeBridge.FgPresenterLoaded || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("GO_FG_LAYER_LIB"));
                    if (!layer || GraphicsConfig.NativeFrameGeneration == null) return false;
                    GraphicsConfig.FrameGenChoice choice = GraphicsConfig.NativeFrameGeneration.Value;
                    return choice == GraphicsConfig.FrameGenChoice.FSR3 || choice == GraphicsConfig.FrameGenChoice.DLSS;
                }
            }

            public float Now { get { return Time.realtimeSinceStartup; } }

            public string BlockedReason
            {
                get
                {
                    // The platform check comes first, so its reason wins over the Settings
                    // window's.
                    if (!GraphicsSettingsManager.CanChangePresentSettings())
                    {
                        return "This platform does not let the game change its display.";
                    }
                    if (Settings.instance == null)
                    {
                        // An empty string means not blocked, and callers test its length.
                        return "";
                    }
                    return "Close the game's Settings window first: it keeps its own copy of these values.";
                }
            }

            public void SetResolution(int width, int height, FullScreenMode mode, RefreshRate refresh)
            {
                Screen.SetResolution(width, height, mode, refresh);
            }

            public int GetPref(string key, int fallback)
            {
                return PlayerPrefs.GetInt(key, fallback);
            }

            public void SetPref(string key, int value)
            {
                PlayerPrefs.SetInt(key, value);
            }

            public void SavePrefs()
            {
                PlayerPrefs.Save();
            }

            public bool GetPresent(out int fpsLimit, out bool vsync)
            {
                // These are assigned before any return, so a missing manager or a throw still
                // reads as unlimited with Vsync off.
                fpsLimit = FpsUnlimited;
                vsync = false;
                GraphicsSettingsManager manager = GraphicsSettingsManager.Instance;
                if (manager == null) return false;
                try
                {
                    // Any exception here reports false, and the caller treats the values as
                    // unreadable.
                    PresentSettingsState present = manager.GetCurrentSettingsWithCurrentPresetApplied(false, false).m_presentSettings;
                    fpsLimit = present.m_fpsLimit;
                    vsync = present.m_vsync;
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }

            // Saved the way the game's own settings page does: with the preset that owns the
            // values, or as custom settings.
            public void SetPresent(int fpsLimit, bool vsync)
            {
                // SetFpsLimit and SetVsync reach this only after GetPresent succeeded, which needs
                // a manager.
                GraphicsSettingsManager manager = GraphicsSettingsManager.Instance;
                // Only the two present fields change, and the rest of the state goes back as read.
                GraphicsSettingsState state = manager.CurrentPlayerSettingsRaw;
                state.m_presentSettings.m_fpsLimit = fpsLimit;
                state.m_presentSettings.m_vsync = vsync;
                GraphicsModeConfiguration config = manager.GetCurrentGraphicsModeConfiguration(false);
                GraphicsSettingsPreset preset = config.GetPresetByID(manager.CurrentPresetID);
                // With no preset for the current ID and no custom preset, the default preset owns
                // the values. With no preset for the ID but a custom one, the values are saved as
                // custom.
                if (preset == null && !config.HasCustomPreset)
                {
                    preset = config.DefaultPreset;
                }
                if (preset != null)
                {
                    manager.SaveAndApplyGraphicsSettingsWithPreset(ref state, preset.m_type);
                }
                else
                {
                    manager.SaveAndApplyGraphicsSettingsCustom(ref state);
                }
                PlatformPrefs.Save();
            }
        }

        public static IDisplayHost Host
        {
            get { return s_host; }
            set
            {
                // Switching hosts drops the prompt, the pending pick, the list and the message,
                // but does not revert the mode.
                s_host = value ?? new UnityHost();
                Confirming = false;
                s_hasPending = false;
                s_list = null;
                LastResult = "";
            }
        }

        private static IDisplayHost s_host = new UnityHost();
        public static bool Confirming { get; private set; }
        public static string LastResult { get; private set; } = "";
        /// <summary>
        /// The value is clamped at 0 for the frames between the deadline and the Tick that reverts.
        /// </summary>
        public static float Remaining { get { return Confirming ? Math.Max(0f, s_deadline - Host.Now) : 0f; } }

        private static bool GuardEnabled
        {
            // A missing config entry counts as the guard being on.
            get { return GraphicsConfig.FixUnsupportedResolution == null || GraphicsConfig.FixUnsupportedResolution.Value; }
        }

        public static Choice Current
        {
            // Every mode but Windowed counts as Fullscreen, exclusive or borderless alike.
            get { return new Choice { Width = Host.Width, Height = Host.Height, Window = Host.Mode == FullScreenMode.Windowed ? WindowChoice.Windowed : WindowChoice.Fullscreen }; }
        }

        public static Choice Pending { get { return s_hasPending ? s_pending : Current; } }
        /// <summary>
        /// Picking the current size and mode again leaves nothing to apply.
        /// </summary>
        public static bool HasPendingChange { get { return s_hasPending && !Same(s_pending, Current); } }

        private static bool Same(Choice a, Choice b)
        {
            // The refresh rate is not compared.
            return a.Width == b.Width && a.Height == b.Height && a.Window == b.Window;
        }

        /// <summary>The sizes offered for this window mode: the display's modes from 1280 x 720 up,
        /// one per size with its highest refresh rate. In fullscreen, sizes that Allowed refuses are
        /// left out; windowed keeps all of them.</summary>
        public static List<Resolution> Offered(WindowChoice window)
        {
            List<Resolution> all = AllModes();
            // This returns the cached list itself, so callers must not change it.
            if (window == WindowChoice.Windowed) return all;
            // Fullscreen builds a fresh list on each call.
            List<Resolution> offered = new List<Resolution>(all.Count);
            foreach (Resolution r in all)
            {
                string why;
                if (Allowed(r.width, r.height, window, out why))
                {
                    offered.Add(r);
                }
            }
            return offered;
        }

        /// <summary>How many of the display's sizes are left out of the fullscreen list.</summary>
        public static int HiddenInFullscreen { get { return AllModes().Count - Offered(WindowChoice.Fullscreen).Count; } }

        private static List<Resolution> AllModes()
        {
            float now = Host.Now;
            bool presenter = Host.FrameGenOn;
            if (s_list != null && now - s_listAt < ListSeconds && presenter == s_listPresenter)
            {
                return s_list;
            }

            Dictionary<long, Resolution> best = new Dictionary<long, Resolution>();
            // A null mode list reads as empty.
            foreach (Resolution r in Host.Modes ?? new Resolution[0])
            {
                if (r.width < MinWidth || r.height < MinHeight) continue;
                // Width goes in the upper 32 bits and height in the lower, so 1920 x 1080 becomes
                // (1920 << 32) | 1080. The uint cast keeps a height from sign-extending into the
                // width bits.
                long key = ((long)r.width << 32) | (uint)r.height;
                // Only a strictly higher rate replaces an entry, so of equal rates the first
                // stays.
                if (best.TryGetValue(key, out Resolution held) && r.refreshRateRatio.value <= held.refreshRateRatio.value) continue;
                best[key] = r;
            }

            List<Resolution> list = new List<Resolution>(best.Values);

            // The current size is kept even when the display's list misses it.
            Choice now2 = Current;
            // A current size under 1280 x 720 is added too, since it was filtered out above. A
            // zero width never is.
            if (now2.Width > 0 && !best.ContainsKey(((long)now2.Width << 32) | (uint)now2.Height))
            {
                // The display's list has no rate for this size, so the desktop's rate is used.
                list.Add(new Resolution { width = now2.Width, height = now2.Height, refreshRateRatio = Host.Desktop.refreshRateRatio });
            }

            // Wider sizes come first, then taller at the same width: 2560 x 1440, 1920 x 1200,
            // 1920 x 1080.
            list.Sort((a, b) => a.width == b.width ? b.height.CompareTo(a.height) : b.width.CompareTo(a.width));
            s_list = list;
            s_listAt = now;
            s_listPresenter = presenter;
            return list;
        }

        /// <summary>Whether this size may be used in this window mode right now.
        /// Returns false with a reason.</summary>
        public static bool Allowed(int width, int height, WindowChoice window, out string why)
        {
            why = "";
            // With windowed mode, the guard off or no frame generation, every size passes.
            if (window == WindowChoice.Windowed || !GuardEnabled || !Host.FrameGenOn)
            {
                return true;
            }
            Resolution desktop = Host.Desktop;
            // An unknown desktop size lets every size pass.
            if (desktop.width <= 0 || desktop.height <= 0 || !ShapeDiffers(width, height, desktop.width, desktop.height))
            {
                return true;
            }
            why = width + " x " + height + " is another shape than the display (" + desktop.width + " x " + desktop.height + "): with frame generation on that crashed the game's graphics driver";
            return false;
        }

        private static bool ShapeDiffers(int w, int h, int nw, int nh)
        {
            // Aspect ratios within 0.01 count as one shape: 1366 x 768 (1.7786) matches 1920 x
            // 1080 (1.7778), but 1920 x 1200 (1.6) does not.
            return Math.Abs((double)w / h - (double)nw / nh) > 0.01;
        }

        /// <summary>Called by the settings screen when the player picks a size; nothing changes yet.</summary>
        public static void SelectResolution(int width, int height)
        {
            // Picks are ignored while the prompt is open.
            if (Confirming) return;
            // This starts from Pending so the window mode already picked stays.
            Choice c = Pending;
            c.Width = width;
            c.Height = height;
            s_pending = c;
            s_hasPending = true;
        }

        public static void SelectWindow(WindowChoice window)
        {
            if (Confirming) return;
            Choice c = Pending;
            c.Window = window;
            // Fullscreen at another shape is switched to the display's own size.
            if (!Allowed(c.Width, c.Height, window, out _))
            {
                Resolution d = Host.Desktop;
                LastResult = "Fullscreen cannot use " + c.Width + " x " + c.Height + " while frame generation is loaded (another shape than the display): " + d.width + " x " + d.height + " picked.";
                c.Width = d.width;
                c.Height = d.height;
            }
            s_pending = c;
            s_hasPending = true;
        }

        public static void ClearPending()
        {
            if (Confirming) return;
            s_hasPending = false;
        }

        public static bool CanApply(out string why)
        {
            // The checks run in this order: platform or Settings window, open prompt, nothing to
            // apply, then the shape rule, whose reason is returned.
            why = Host.BlockedReason;
            if (why.Length > 0) return false;
            if (Confirming)
            {
                why = "Answer the question first: keep or revert.";
                return false;
            }
            if (!HasPendingChange)
            {
                why = "Pick a resolution or a window mode first.";
                return false;
            }
            Choice c = s_pending;
            return Allowed(c.Width, c.Height, c.Window, out why);
        }

        /// <summary>Applies the pending choice and starts the confirmation. The new state is not
        /// saved: only Keep does.</summary>
        public static bool Apply()
        {
            string why;
            if (!CanApply(out why))
            {
                LastResult = why;
                return false;
            }

            Choice c = s_pending;
            // These are captured before the switch. The refresh rate is the desktop's, not a
            // stored one.
            s_oldW = Host.Width;
            s_oldH = Host.Height;
            s_oldMode = Host.Mode;
            s_oldRefresh = Host.Desktop.refreshRateRatio;

            // Fullscreen is applied as borderless FullScreenWindow, never exclusive.
            FullScreenMode mode = c.Window == WindowChoice.Windowed ? FullScreenMode.Windowed : FullScreenMode.FullScreenWindow;
            try
            {
                // On a throw no prompt starts and nothing is saved, and the captured old values go
                // unused.
                Host.SetResolution(c.Width, c.Height, mode, RefreshFor(c.Width, c.Height));
            }
            catch (Exception e)
            {
                LastResult = "The game refused the change: " + e.Message;
                Plugin.LogWarning("[Display] SetResolution failed: " + e.Message);
                return false;
            }

            s_applied = c;
            Confirming = true;
            s_deadline = Host.Now + ConfirmSeconds;
            // The current size changed, so the cached list is rebuilt.
            s_list = null;
            LastResult = "";
            Plugin.LogInfo("[Display] Applied " + c + " (was " + s_oldW + " x " + s_oldH + " " + s_oldMode + "): kept or reverted within " + ConfirmSeconds.ToString("0") + " s.");
            return true;
        }

        /// <summary>The refresh rate for this size: the desktop's when it is the desktop size,
        /// otherwise the highest the display reports for it.</summary>
        internal static RefreshRate RefreshFor(int w, int h)
        {
            Resolution desktop = Host.Desktop;
            // A desktop rate of 1 Hz or less counts as unreported.
            if (desktop.width == w && desktop.height == h && desktop.refreshRateRatio.value > 1)
            {
                return desktop.refreshRateRatio;
            }
            // The desktop's rate stays when the display lists no mode of this size.
            RefreshRate fallback = desktop.refreshRateRatio;
            double best = -1;
            foreach (Resolution r in Host.Modes ?? new Resolution[0])
            {
                if (r.width == w && r.height == h && r.refreshRateRatio.value > best)
                {
                    fallback = r.refreshRateRatio;
                    best = r.refreshRateRatio.value;
                }
            }
            return fallback;
        }

        /// <summary>Keep pressed: the size, the window mode (1 fullscreen, 3 windowed) and
        /// "Use Native" 0 are saved to the prefs the game reads at start.</summary>
        public static void Keep()
        {
            if (!Confirming) return;
            // Confirming is cleared before saving, so a failed save still ends the prompt. The
            // mode then stays applied but unsaved.
            Confirming = false;
            Choice a = s_applied;
            try
            {
                Host.SetPref(PrefWidth, a.Width);
                Host.SetPref(PrefHeight, a.Height);
                Host.SetPref(PrefFullscreenMode, a.Window == WindowChoice.Windowed ? 3 : 1);
                Host.SetPref(PrefUseNative, 0);
                Host.SavePrefs();
            }
            catch (Exception e)
            {
                Plugin.LogWarning("[Display] Could not save the screen state: " + e.Message);
            }
            // After this, Pending reads Current again.
            s_hasPending = false;
            s_list = null;
            LastResult = "Kept " + a + ".";
            Plugin.LogInfo("[Display] Kept " + a + ".");
        }

        /// <summary>Puts the mode from before Apply back.</summary>
        public static void Revert(string reason)
        {
            if (!Confirming) return;
            // Confirming is cleared before switching, so a throw here does not leave the prompt
            // open for Tick to revert every frame.
            Confirming = false;
            try
            {
                // The old mode is put back as it was, exclusive fullscreen included.
                Host.SetResolution(s_oldW, s_oldH, s_oldMode, s_oldRefresh);
            }
            catch (Exception e)
            {
                Plugin.LogWarning("[Display] Could not switch back: " + e.Message);
            }
            s_hasPending = false;
            s_list = null;
            LastResult = "Reverted to " + s_oldW + " x " + s_oldH + " (" + reason + ").";
            Plugin.LogInfo("[Display] Reverted to " + s_oldW + " x " + s_oldH + " " + s_oldMode + " (" + reason + ").");
        }

        public static void Tick()
        {
            // This fires only once, because Revert clears Confirming.
            if (Confirming && Host.Now >= s_deadline)
            {
                Revert("no answer in " + ConfirmSeconds.ToString("0") + " s");
            }
        }

        // --- FPS limit and Vsync ---------------------------------------------------------------

        /// <summary>The game's FPS limit and Vsync. A limit below 30 or above 360 reads as
        /// unlimited (361).</summary>
        public static bool TryGetPresent(out int fpsLimit, out bool vsync)
        {
            // An unreadable state reads as unlimited, with Vsync as the host left it.
            if (!Host.GetPresent(out fpsLimit, out vsync))
            {
                fpsLimit = FpsUnlimited;
                return false;
            }
            // For example, 0 or 20 reads as 361, while 360 stays.
            fpsLimit = fpsLimit >= FpsMin && fpsLimit <= 360 ? fpsLimit : FpsUnlimited;
            return true;
        }

        public static void SetFpsLimit(int limit)
        {
            bool vsync;
            int current;
            // Nothing is written and LastResult is left unchanged when the values cannot be read
            // or the display is blocked.
            if (!TryGetPresent(out current, out vsync) || Host.BlockedReason.Length > 0) return;
            // For example, 20 becomes 30 and 500 becomes 361.
            Present(Mathf.Clamp(limit, FpsMin, FpsUnlimited), vsync);
        }

        public static void SetVsync(bool on)
        {
            int current;
            bool vsync;
            if (!TryGetPresent(out current, out vsync) || Host.BlockedReason.Length > 0) return;
            // The limit written back is the normalized one, so a stored limit outside 30..360 is
            // saved as 361.
            Present(current, on);
        }

        private static void Present(int fps, bool vsync)
        {
            try
            {
                Host.SetPresent(fps, vsync);
                // A success clears whatever message was shown before.
                LastResult = "";
                Plugin.LogInfo("[Display] FPS limit " + (fps >= FpsUnlimited ? "unlimited" : fps.ToString()) + ", Vsync " + (vsync ? "on" : "off") + " saved through the game's graphics settings.");
            }
            catch (Exception e)
            {
                LastResult = "The game's graphics settings refused the change: " + e.Message;
                Plugin.LogWarning("[Display] Could not save the FPS limit / Vsync: " + e.Message);
            }
        }
    }
}
