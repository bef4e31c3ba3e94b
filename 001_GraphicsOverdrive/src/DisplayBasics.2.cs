using System;
using System.Collections.Generic;
using GraphicsOverdrive.Native;
using UnityEngine;

namespace GraphicsOverdrive
{
    // Resolution / window mode and the display's FPS limit / Vsync. A resolution change is applied through
    // Screen.SetResolution and reverted after ConfirmSeconds unless the player keeps it; a kept change is
    // written to the "Screenmanager ..." PlayerPrefs keys. Window changes go through the same countdown.
    //
    // FPS limit / Vsync are the game's own Present settings (fpsLimit, vsync): SetFpsLimit reuses
    // GraphicsSettingsManager's own apply (SaveAndApplyGraphicsSettingsWithPreset or
    // SaveAndApplyGraphicsSettingsCustom, then PlatformPrefs.Save), so the change is saved as if selected
    // in the game's menu.
    //
    // Everything below is pure on top of an IDisplayHost; UnityHost binds it to Screen, PlayerPrefs,
    // GraphicsSettingsManager and Time.
    public static class DisplayBasics
    {
        public enum WindowChoice { Fullscreen, Windowed }

        public struct Choice
        {
            public int Width;
            public int Height;
            public WindowChoice Window;

            public override string ToString() =>
                $"{Width} x {Height} " + (Window == WindowChoice.Fullscreen ? "fullscreen" : "windowed");
        }

        // The host: where the values live and where a change is applied. Set to null to go back to
        // UnityHost. Writing it cancels a pending confirmation.
        public static IDisplayHost Host
        {
            get { return s_host; }
            set
            {
                // A null value falls back to a new UnityHost, so Host is never null.
                s_host = value ?? new UnityHost();
                Confirming = false;
                s_hasPending = false;
                // The cached mode list came from the old host and would be stale.
                s_list = null;
                LastResult = "";
            }
        }

        private static IDisplayHost s_host = new UnityHost();

        // Feedback to show in the UI after a failed or reverted change. Apply and Revert fill it,
        // CanApply never writes it (Apply calls CanApply and publishes the refusal).
        public static string LastResult { get; private set; } = "";

        public static bool Confirming { get; private set; }

        public static float Remaining => Confirming ? Math.Max(0f, s_deadline - Host.Now) : 0f;

        private static bool GuardEnabled
            => GraphicsConfig.FixUnsupportedResolution == null || GraphicsConfig.FixUnsupportedResolution.Value;

        public static Choice Current => new Choice
        {
            Width = Host.Width,
            Height = Host.Height,
            Window = Host.Mode == FullScreenMode.Windowed ? WindowChoice.Windowed : WindowChoice.Fullscreen
        };

        // What the selection shows until Apply; Current while nothing is selected.
        public static Choice Pending => s_hasPending ? s_pending : Current;

        public static bool HasPendingChange => s_hasPending && !Same(s_pending, Current);

        private static bool Same(Choice a, Choice b)
            => a.Width == b.Width && a.Height == b.Height && a.Window == b.Window;

        // The modes the menu offers for a window mode, every distinct size once (highest refresh each).
        // Sizes smaller than MinWidth x MinHeight are dropped. In fullscreen, sizes that Allowed vetoes
        // (another shape than the display while frame generation is loaded) are left out.
        public static List<Resolution> Offered(WindowChoice window)
        {
            List<Resolution> all = AllModes();
            // Allowed never vetoes a windowed size, so the full list comes back as is.
            if (window == WindowChoice.Windowed) return all;
            var kept = new List<Resolution>(all.Count);
            foreach (Resolution r in all)
            {
                if (!Allowed(r.width, r.height, window, out _)) continue;
                kept.Add(r);
            }
            return kept;
        }

        // How many modes the Offered(Fullscreen) list hides (for the menu's note).
        public static int HiddenInFullscreen => AllModes().Count - Offered(WindowChoice.Fullscreen).Count;

        // The OS mode list, one entry per size with the highest refresh, sorted largest first; cached
        // for ListSeconds or until the frame generation state changes.
        private static List<Resolution> AllModes()
        {
            float now = Host.Now;
            bool fgOn = Host.FrameGenOn;
            // The cache is rebuilt when it is older than ListSeconds or when frame generation was
            // toggled, since Allowed depends on FrameGenOn.
            if (s_list != null && now - s_listAt < ListSeconds && fgOn == s_listPresenter) return s_list;

            var best = new Dictionary<long, Resolution>();
            Resolution[] modes = Host.Modes ?? new Resolution[0];
            foreach (Resolution r in modes)
            {
                if (r.width < MinWidth || r.height < MinHeight) continue;
                // Width goes in the high 32 bits and height in the low 32, so each size gets one
                // key. The cast to uint stops a negative height from sign-extending over the width
                // bits.
                long key = ((long)r.width << 32) | (uint)r.height;
                // On a tie or a lower refresh the first entry stays, so each size keeps its
                // highest refresh.
                if (best.TryGetValue(key, out Resolution kept) && r.refreshRateRatio.value <= kept.refreshRateRatio.value) continue;
                best[key] = r;
            }
            var list = new List<Resolution>(best.Values);

            // The applied size may not appear in the enumeration at all; the menu needs a chip to show
            // it as selected.
            Choice applied = Current;
            // Width 0 means the size is not known yet, so no chip is added for it.
            if (applied.Width > 0 && !best.ContainsKey(((long)applied.Width << 32) | (uint)applied.Height))
                list.Add(new Resolution { width = applied.Width, height = applied.Height, refreshRateRatio = Host.Desktop.refreshRateRatio });

            list.Sort((a, b) => a.width != b.width ? b.width.CompareTo(a.width) : b.height.CompareTo(a.height));
            s_list = list;
            s_listAt = now;
            s_listPresenter = fgOn;
            return list;
        }

        // A fullscreen size is allowed when it matches the display's width/height ratio while frame
        // generation is loaded. ShapeDiffers compares the ratios at a precision of 0.01; an unknown
        // desktop size vetoes nothing.
        public static bool Allowed(int width, int height, WindowChoice window, out string why)
        {
            why = "";
            if (window == WindowChoice.Windowed || !GuardEnabled || !Host.FrameGenOn) return true;
            Resolution desktop = Host.Desktop;
            // A desktop size of zero or less counts as unknown and allows everything, so no
            // fullscreen size can be blocked by missing data.
            if (desktop.width <= 0 || desktop.height <= 0 || !ShapeDiffers(width, height, desktop.width, desktop.height)) return true;
            why = string.Format("{0} x {1} is another shape than the display ({2} x {3}): with frame generation on that crashed the game's graphics driver",
                width, height, desktop.width, desktop.height);
            return false;
        }

        private static bool ShapeDiffers(int w, int h, int nw, int nh)
            => Math.Abs((double)w / h - (double)nw / nh) > 0.01;

        // Only records the selection; nothing is applied until Apply.
        public static void SelectResolution(int width, int height)
        {
            // The selection is frozen while a confirmation runs, so Keep and Revert act on the
            // same s_applied and old size.
            if (Confirming) return;
            // The base is Pending, not Current, so a window choice made earlier survives a later
            // size pick.
            Choice pending = Pending;
            pending.Width = width;
            pending.Height = height;
            s_pending = pending;
            s_hasPending = true;
        }

        public static void SelectWindow(WindowChoice window)
        {
            if (Confirming) return;
            Choice pending = Pending;
            pending.Window = window;
            // A vetoed shape is replaced by the desktop size instead of being refused, so
            // switching to fullscreen always leaves a pending choice that passes Allowed.
            if (!Allowed(pending.Width, pending.Height, window, out string why))
            {
                Resolution desktop = Host.Desktop;
                LastResult = string.Format("Fullscreen cannot use {0} x {1} while frame generation is " +
                    "loaded (another shape than the display): ", pending.Width, pending.Height)
                    + string.Format("{0} x {1} picked.", desktop.width, desktop.height);
                pending.Width = desktop.width;
                pending.Height = desktop.height;
            }
            s_pending = pending;
            s_hasPending = true;
        }

        public static void ClearPending()
        {
            if (Confirming) return;
            s_hasPending = false;
        }

        // Empty reason = the Apply button can be enabled; otherwise the reason shows inline. Pure: it
        // never writes LastResult (Apply calls this and publishes the refusal itself).
        public static bool CanApply(out string why)
        {
            // BlockedReason is checked first, so while the game's Settings window is open that
            // reason wins over every other one.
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
            // Only reached when HasPendingChange is true, so s_pending was set and differs from
            // Current.
            Choice pending = s_pending;
            return Allowed(pending.Width, pending.Height, pending.Window, out why);
        }

        // Returns false (with the reason in LastResult) when the game refuses the change.
        public static bool Apply()
        {
            if (!CanApply(out string why))
            {
                LastResult = why;
                return false;
            }
            Choice pending = s_pending;
            // The old state is captured before SetResolution, because Revert needs the values from
            // before the switch.
            s_oldW = Host.Width;
            s_oldH = Host.Height;
            s_oldMode = Host.Mode;
            s_oldRefresh = Host.Desktop.refreshRateRatio;

            // Fullscreen always means FullScreenWindow; exclusive fullscreen is never requested.
            FullScreenMode mode = pending.Window == WindowChoice.Windowed ? FullScreenMode.Windowed : FullScreenMode.FullScreenWindow;
            try { Host.SetResolution(pending.Width, pending.Height, mode, RefreshFor(pending.Width, pending.Height)); }
            catch (Exception e)
            {
                LastResult = "The game refused the change: " + e.Message;
                Plugin.LogWarning("[Display] SetResolution failed: " + e.Message);
                return false;
            }
            // The countdown starts only after SetResolution returned. On an exception nothing
            // changes and no confirmation is pending.
            s_applied = pending;
            Confirming = true;
            s_deadline = Host.Now + ConfirmSeconds;
            // The applied size may be new in the list, so the cached list is dropped.
            s_list = null;
            LastResult = "";
            Plugin.LogInfo($"[Display] Applied {pending} (was {s_oldW} x {s_oldH} {s_oldMode}): kept or reverted within {ConfirmSeconds:0} s.");
            return true;
        }

        // The desktop's refresh at the requested size, or the highest offered refresh when that size has
        // several of them.
        private static RefreshRate RefreshFor(int w, int h)
        {
            Resolution desktop = Host.Desktop;
            // The desktop refresh is reused only when the desktop already has this size and a real
            // rate above 1 Hz. Otherwise the highest refresh listed for the size is used.
            if (desktop.width == w && desktop.height == h && desktop.refreshRateRatio.value > 1.0) return desktop.refreshRateRatio;
            // If no mode matches the size, the desktop refresh is the fallback.
            RefreshRate refresh = desktop.refreshRateRatio;
            double best = -1;
            Resolution[] modes = Host.Modes ?? new Resolution[0];
            foreach (Resolution r in modes)
            {
                if (r.width != w || r.height != h) continue;
                // best starts at -1, so the first match always wins and later ones win only with a
                // strictly higher refresh.
                if (r.refreshRateRatio.value <= best) continue;
                refresh = r.refreshRateRatio;
                best = r.refreshRateRatio.value;
            }
            return refresh;
        }

        public static void Keep()
        {
            if (!Confirming) return;
            // Confirming is cleared before saving, so a save failure still ends the confirmation
            // and the new size stays applied.
            Confirming = false;
            Choice choice = s_applied;

            try
            {
                Host.SetPref(PrefWidth, choice.Width);
                Host.SetPref(PrefHeight, choice.Height);
                Host.SetPref(PrefFullscreenMode, choice.Window == WindowChoice.Windowed ? (int)FullScreenMode.Windowed : (int)FullScreenMode.FullScreenWindow);
                // Use Native is written as 0 so the explicit width and height are used on the next
                // start.
                Host.SetPref(PrefUseNative, 0);
                Host.SavePrefs();
            }
            catch (Exception e) { Plugin.LogWarning("[Display] Could not save the screen state: " + e.Message); }

            s_hasPending = false;
            s_list = null;
            LastResult = $"Kept {choice}.";
            Plugin.LogInfo($"[Display] Kept {choice}.");
        }

        public static void Revert(string reason)
        {
            if (!Confirming) return;
            // Confirming is cleared first, so a failing switch back still ends the countdown and
            // is not retried by Tick.
            Confirming = false;
            // Switch back now; the reinstated size is never written into the keys.
            try { Host.SetResolution(s_oldW, s_oldH, s_oldMode, s_oldRefresh); }
            catch (Exception e) { Plugin.LogWarning("[Display] Could not switch back: " + e.Message); }
            s_hasPending = false;
            s_list = null;
            LastResult = $"Reverted to {s_oldW} x {s_oldH} ({reason}).";
            Plugin.LogInfo($"[Display] Reverted to {s_oldW} x {s_oldH} {s_oldMode} ({reason}).");
        }

        // Called from the menu host while the UI is open.
        public static void Tick()
        {
            // The deadline runs on realtimeSinceStartup, which keeps running while the game's time
            // scale is 0.
            if (Confirming && Host.Now >= s_deadline) Revert($"no answer in {ConfirmSeconds:0} s");
        }

        // ---- FPS limit / Vsync (the game's own Present settings) ----

        // The current values: (fpsLimit, vsync), false when the settings manager is not up yet.
        public static bool TryGetPresent(out int fpsLimit, out bool vsync)
        {
            if (!Host.GetPresent(out int limit, out vsync))
            {
                fpsLimit = FpsUnlimited;
                return false;
            }
            // Values outside FpsMin..360 read as unlimited. Example: 0 or 400 become 361.
            fpsLimit = limit < FpsMin || limit > 360 ? FpsUnlimited : limit;
            return true;
        }

        public static void SetFpsLimit(int limit)
        {
            // Only the limit changes; the current vsync is read back so it is written unchanged.
            if (!TryGetPresent(out _, out bool vsync) || Host.BlockedReason.Length > 0) return;
            // The clamp's upper end is FpsUnlimited, so 361 passes through as unlimited.
            Present(Mathf.Clamp(limit, FpsMin, FpsUnlimited), vsync);
        }

        public static void SetVsync(bool on)
        {
            if (!TryGetPresent(out int limit, out _) || Host.BlockedReason.Length > 0) return;
            Present(limit, on);
        }

        // The game's own apply route (what the in-game Settings does): the change is saved through
        // PlatformPrefs.Save.
        private static void Present(int fps, bool vsync)
        {
            try
            {
                Host.SetPresent(fps, vsync);
                LastResult = "";
                Plugin.LogInfo($"[Display] FPS limit {(fps >= FpsUnlimited ? "unlimited" : fps.ToString())}, " +
                    $"Vsync {(vsync ? "on" : "off")} saved through the game's graphics settings.");
            }
            catch (Exception e)
            {
                LastResult = "The game's graphics settings refused the change: " + e.Message;
                Plugin.LogWarning("[Display] Could not save the FPS limit / Vsync: " + e.Message);
            }
        }

        // The production host: Unity, PlayerPrefs and the game's graphics settings.
        private sealed class UnityHost : IDisplayHost
        {
            public Resolution[] Modes => Screen.resolutions;
            public Resolution Desktop
            {
                get
                {
                    Resolution r = Screen.currentResolution;
                    // If Unity reports a zero size, the system size of the main display stands in,
                    // so the shape check keeps working.
                    if (r.width <= 0 || r.height <= 0) { r.width = Display.main.systemWidth; r.height = Display.main.systemHeight; }
                    return r;
                }
            }
            public int Width => Screen.width;
            public int Height => Screen.height;
            public FullScreenMode Mode => Screen.fullScreenMode;
            public bool FrameGenOn
            {
                get
                {
                    // The FSR or DLSS choice counts only when a presenter is loaded or the layer
                    // variable is set, so the config value alone does not veto sizes.
                    if (!NativeBridge.FgPresenterLoaded && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("GO_FG_LAYER_LIB"))) return false;
                    if (GraphicsConfig.NativeFrameGeneration == null) return false;
                    GraphicsConfig.FrameGenChoice c = GraphicsConfig.NativeFrameGeneration.Value;
                    return c == GraphicsConfig.FrameGenChoice.FSR3 || c == GraphicsConfig.FrameGenChoice.DLSS;
                }
            }
            public float Now => Time.realtimeSinceStartup;

            public string BlockedReason
            {
                get
                {
                    if (!GraphicsSettingsManager.CanChangePresentSettings()) return "This platform does not let the game change its display.";
                    // An open Settings window holds its own copy of these values, which would
                    // write back over this change.
                    if (Settings.instance != null) return "Close the game's Settings window first: it keeps its own copy of these values.";
                    return "";
                }
            }

            public void SetResolution(int width, int height, FullScreenMode mode, RefreshRate refresh)
                => Screen.SetResolution(width, height, mode, refresh);

            public int GetPref(string key, int fallback) => PlayerPrefs.GetInt(key, fallback);
            public void SetPref(string key, int value) => PlayerPrefs.SetInt(key, value);
            public void SavePrefs() => PlayerPrefs.Save();

            public bool GetPresent(out int fpsLimit, out bool vsync)
            {
                fpsLimit = FpsUnlimited;
                vsync = false;
                GraphicsSettingsManager manager = GraphicsSettingsManager.Instance;
                if (manager == null) return false;
                try
                {
                    PresentSettingsState present = manager.GetCurrentSettingsWithCurrentPresetApplied(false, false).m_presentSettings;
                    fpsLimit = present.m_fpsLimit;
                    vsync = present.m_vsync;
                    return true;
                }
                catch (Exception) { return false; }
            }

            public void SetPresent(int fpsLimit, bool vsync)
            {
                GraphicsSettingsManager manager = GraphicsSettingsManager.Instance;
                GraphicsSettingsState state = manager.CurrentPlayerSettingsRaw;
                state.m_presentSettings.m_fpsLimit = fpsLimit;
                state.m_presentSettings.m_vsync = vsync;
                GraphicsModeConfiguration modeConfiguration = manager.GetCurrentGraphicsModeConfiguration(false);
                GraphicsSettingsPreset preset = modeConfiguration.GetPresetByID(manager.CurrentPresetID);
                // An unknown preset id with no custom preset falls back to the mode's default
                // preset. With a custom preset, the custom save is used.
                if (preset == null && !modeConfiguration.HasCustomPreset) preset = modeConfiguration.DefaultPreset;
                if (preset != null) manager.SaveAndApplyGraphicsSettingsWithPreset(ref state, preset.m_type);
                else manager.SaveAndApplyGraphicsSettingsCustom(ref state);
                // The manager's apply is followed by an explicit PlatformPrefs.Save, so the values
                // are saved to disk.
                PlatformPrefs.Save();
            }
        }

        public interface IDisplayHost
        {
            Resolution[] Modes { get; }
            Resolution Desktop { get; }
            int Width { get; }
            int Height { get; }
            FullScreenMode Mode { get; }
            // Frame generation (either presenter) is loaded: fullscreen sizes that are not the display's
            // own shape are refused (see DisplayBasics.Allowed).
            bool FrameGenOn { get; }
            string BlockedReason { get; }
            float Now { get; }
            void SetResolution(int width, int height, FullScreenMode mode, RefreshRate refresh);

            int GetPref(string key, int fallback);
            void SetPref(string key, int value);
            void SavePrefs();

            bool GetPresent(out int fpsLimit, out bool vsync);
            void SetPresent(int fpsLimit, bool vsync);
        }

        public const float ConfirmSeconds = 10f;

        public const int FpsMin = 30;
        /// <summary>
        /// 361 is one above the highest real limit that TryGetPresent accepts (360), so it means no
        /// limit.
        /// </summary>
        public const int FpsUnlimited = 361;     // unlimited

        // The smallest modes to offer.
        private const int MinWidth = 1280;
        private const int MinHeight = 720;

        private const string PrefWidth = "Screenmanager Resolution Width";
        private const string PrefHeight = "Screenmanager Resolution Height";
        private const string PrefUseNative = "Screenmanager Resolution Use Native";
        private const string PrefFullscreenMode = "Screenmanager Fullscreen mode";

    // The OS mode list is re-read at most this often.
    private const float ListSeconds = 2f;
    private static Choice s_pending;
    private static bool s_hasPending;             // a choice has been selected
        private static Choice s_applied;              // what the confirmation is about
        private static int s_oldW, s_oldH;            // the overwritten size, to switch back
        private static FullScreenMode s_oldMode;
        private static RefreshRate s_oldRefresh;
        private static float s_deadline;
        private static List<Resolution> s_list;
        private static bool s_listPresenter;           // the frame generation state the cached list was built for
        private static float s_listAt = -100f;
    }
}
