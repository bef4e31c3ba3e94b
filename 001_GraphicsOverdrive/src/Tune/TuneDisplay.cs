using System;
using UnityEngine;

namespace GraphicsOverdrive.Tune
{
    /// <summary>
    /// A display mode descriptor.
    /// </summary>
    public struct TuneMode
    {
        public int Width, Height;
        public uint RefreshNum, RefreshDen;

        public bool Valid => Width > 0 && Height > 0;
        /// <summary>
        /// 0 when the denominator is 0. Example: 60000/1001 gives about 59.94.
        /// </summary>
        public double Hz => RefreshDen != 0 ? (double)RefreshNum / RefreshDen : 0;

        /// <summary>
        /// A zero denominator becomes 1, so an unknown rate is passed as 0/1 rather than with a
        /// zero denominator.
        /// </summary>
        public RefreshRate Refresh => new RefreshRate { numerator = RefreshNum, denominator = RefreshDen == 0 ? 1u : RefreshDen };

        /// <summary>
        /// Example: 2560 x 1440 at 144000/1000 reads "2560 x 1440, 144 Hz". A rate of 1 Hz or less
        /// is left out, and an invalid mode gives "".
        /// </summary>
        public string Label => Valid
            ? Width + " x " + Height + (Hz > 1 ? ", " + Math.Round(Hz).ToString(System.Globalization.CultureInfo.InvariantCulture) + " Hz" : "")
            : "";
    }

    /// <summary>
    /// The tune's borderless display mode: choosing it, applying it, remembering the entry
    /// state and putting it back. All Unity calls go through <see cref="DisplayBasics"/>' host.
    /// </summary>
    public static class TuneDisplay
    {
        // Unity's screen pref keys, and the value that marks a pref as unset.
        private const string PrefWidth = "Screenmanager Resolution Width";
        private const string PrefHeight = "Screenmanager Resolution Height";
        private const string PrefUseNative = "Screenmanager Resolution Use Native";
        private const string PrefFullscreenMode = "Screenmanager Fullscreen mode";
        /// <summary>
        /// int.MinValue as the default tells an unset pref apart from any stored value. ReadPref
        /// turns it into -1.
        /// </summary>
        private const int Unset = int.MinValue;

        /// <summary>
        /// The display mode the session asks for: the largest offered fullscreen size within the
        /// desktop (else the largest offered size) at the refresh offered for that size. False
        /// when nothing was offered.
        /// </summary>
        public static bool TryTarget(out TuneMode target)
        {
            target = default;
            try
            {
                // The same list the dialog draws its fullscreen rows from.
                var offered = DisplayBasics.Offered(DisplayBasics.WindowChoice.Fullscreen);
                if (offered == null || offered.Count == 0) return false;
                Resolution desktop = DisplayBasics.Host.Desktop;
                bool haveDesktop = desktop.width > 0 && desktop.height > 0;
                Resolution pick = default;
                // -1 means nothing picked yet. It stays -1 when every offered size is larger than
                // the desktop.
                long area = -1;
                foreach (Resolution r in offered)
                {
                    if (haveDesktop && (r.width > desktop.width || r.height > desktop.height)) continue;
                    // Computed as long so large sizes cannot overflow int.
                    long a = (long)r.width * r.height;
                    // On equal areas the wider size wins. For example, 2560 x 1080 beats 1920 x
                    // 1440, since both are 2,764,800 pixels.
                    if (a > area || (a == area && r.width > pick.width)) { pick = r; area = a; }
                }
                // Fallback when no offered size fits within the desktop: take the largest area
                // regardless. Ties keep the first one seen.
                if (area < 0)
                    foreach (Resolution r in offered)
                    {
                        long a = (long)r.width * r.height;
                        if (a > area) { pick = r; area = a; }
                    }
                if (area < 0) return false;
                // The refresh rate is looked up for the picked size, not taken from the desktop.
                RefreshRate hz = DisplayBasics.RefreshFor(pick.width, pick.height);
                target = new TuneMode
                {
                    Width = pick.width,
                    Height = pick.height,
                    RefreshNum = hz.numerator,
                    RefreshDen = hz.denominator
                };
                return true;
            }
            catch (Exception e)
            {
                Plugin.LogWarning("[Tune] Could not work out the display mode: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// The window size as Unity reports it now, with the desktop's refresh rate.
        /// </summary>
        public static TuneMode Current()
        {
            var host = DisplayBasics.Host;
            // The refresh rate comes from the desktop, not from the window.
            Resolution r = host.Desktop;
            return new TuneMode
            {
                Width = host.Width,
                Height = host.Height,
                RefreshNum = r.refreshRateRatio.numerator,
                RefreshDen = r.refreshRateRatio.denominator
            };
        }

        /// <summary>The window has the mode's size and is not windowed.</summary>
        public static bool Reached(TuneMode mode)
        {
            var host = DisplayBasics.Host;
            return host.Width == mode.Width && host.Height == mode.Height
                && host.Mode != FullScreenMode.Windowed;
        }

        /// <summary>Remember the display state and screen prefs the game had on entry.</summary>
        public static void RecordEntry(TuneSessionFile f)
        {
            var host = DisplayBasics.Host;
            Resolution d = host.Desktop;
            // False when the host reports no size. Restore then does nothing and returns false.
            f.HasEntryDisplay = host.Width > 0 && host.Height > 0;
            f.EntryWidth = host.Width;
            f.EntryHeight = host.Height;
            f.EntryMode = (int)host.Mode;
            f.EntryRefreshNum = (int)d.refreshRateRatio.numerator;
            f.EntryRefreshDen = (int)d.refreshRateRatio.denominator;
            f.EntryPrefWidth = ReadPref(host, PrefWidth);
            f.EntryPrefHeight = ReadPref(host, PrefHeight);
            f.EntryPrefMode = ReadPref(host, PrefFullscreenMode);
            f.EntryPrefUseNative = ReadPref(host, PrefUseNative);
        }

        /// <summary>A pref's value, or -1 when it is unset.</summary>
        private static int ReadPref(DisplayBasics.IDisplayHost host, string key)
        {
            int v = host.GetPref(key, Unset);
            return v == Unset ? -1 : v;
        }

        /// <summary>Remember the session's target mode in the state file.</summary>
        public static void RecordTarget(TuneSessionFile f, TuneMode target)
        {
            f.HasTargetDisplay = target.Valid;
            f.TargetWidth = target.Width;
            f.TargetHeight = target.Height;
            // Always recorded as borderless fullscreen, the mode Apply requests.
            f.TargetMode = (int)FullScreenMode.FullScreenWindow;
            f.TargetRefreshNum = (int)target.RefreshNum;
            f.TargetRefreshDen = (int)target.RefreshDen;
            f.TargetLabel = target.Label;
        }

        /// <summary>Rebuild the session's target mode from a state file.</summary>
        public static TuneMode TargetOf(TuneSessionFile f) => new TuneMode
        {
            Width = f.TargetWidth,
            Height = f.TargetHeight,
            RefreshNum = (uint)Math.Max(0, f.TargetRefreshNum),
            RefreshDen = (uint)Math.Max(0, f.TargetRefreshDen)
        };

        /// <summary>Ask for the target mode as borderless fullscreen. False when the mode is not valid or the request failed.</summary>
        public static bool Apply(TuneMode mode)
        {
            if (!mode.Valid) return false;
            try
            {
                DisplayBasics.Host.SetResolution(mode.Width, mode.Height, FullScreenMode.FullScreenWindow, mode.Refresh);
                Plugin.LogInfo("[Tune] Display mode " + mode.Label + " (borderless fullscreen) requested for the session.");
                return true;
            }
            catch (Exception e)
            {
                Plugin.LogWarning("[Tune] The game refused the session's display mode: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Put back the screen prefs the file's entry block records and, when
        /// <paramref name="live"/>, the entry display mode if it differs from the current one.
        /// False when there is no entry block or the display request failed.
        /// </summary>
        public static bool Restore(TuneSessionFile f, bool live)
        {
            if (f == null || !f.HasEntryDisplay) return false;
            DisplayBasics.IDisplayHost host = DisplayBasics.Host;
            try
            {
                // -1 marks a pref that was unset on entry. Such prefs are left as they are now,
                // not removed.
                if (f.EntryPrefWidth >= 0) host.SetPref(PrefWidth, f.EntryPrefWidth);
                if (f.EntryPrefHeight >= 0) host.SetPref(PrefHeight, f.EntryPrefHeight);
                if (f.EntryPrefMode >= 0) host.SetPref(PrefFullscreenMode, f.EntryPrefMode);
                if (f.EntryPrefUseNative >= 0) host.SetPref(PrefUseNative, f.EntryPrefUseNative);
                host.SavePrefs();
            }
            catch (Exception e)
            {
                // A failure here does not stop the display mode from being put back below.
                Plugin.LogWarning("[Tune] Could not put the saved screen state back: " + e.Message);
            }
            // When not live, only the prefs are put back, and the result is true even if that
            // failed.
            if (!live) return true;
            try
            {
                // Stored values from 0 through Windowed are used as they are. Anything else,
                // including -1, falls back to borderless fullscreen.
                FullScreenMode entryMode = f.EntryMode >= 0 && f.EntryMode <= (int)FullScreenMode.Windowed
                    ? (FullScreenMode)f.EntryMode
                    : FullScreenMode.FullScreenWindow;
                // The refresh rate is not compared, so a matching size and mode skip the request
                // even if the rate differs.
                if (host.Width == f.EntryWidth && host.Height == f.EntryHeight && host.Mode == entryMode)
                    return true;
                var hz = new RefreshRate
                {
                    numerator = (uint)Math.Max(0, f.EntryRefreshNum),
                    denominator = (uint)Math.Max(1, f.EntryRefreshDen)
                };
                host.SetResolution(f.EntryWidth, f.EntryHeight, entryMode, hz);
                Plugin.LogInfo("[Tune] Display mode put back: " + f.EntryWidth + " x " + f.EntryHeight + " "
                    + entryMode + ".");
                return true;
            }
            catch (Exception e)
            {
                Plugin.LogWarning("[Tune] Could not put the display mode back: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Store the mode as borderless fullscreen in the game's remembered screen prefs.
        /// </summary>
        public static void KeepTarget(TuneMode mode)
        {
            // An invalid mode leaves the stored prefs untouched.
            if (!mode.Valid) return;
            try
            {
                var host = DisplayBasics.Host;
                host.SetPref(PrefWidth, mode.Width);
                host.SetPref(PrefHeight, mode.Height);
                host.SetPref(PrefFullscreenMode, (int)FullScreenMode.FullScreenWindow);
                host.SetPref(PrefUseNative, 0);
                host.SavePrefs();
            }
            catch (Exception e)
            {
                Plugin.LogWarning("[Tune] Could not keep the session's display mode: " + e.Message);
            }
        }
    }
}
