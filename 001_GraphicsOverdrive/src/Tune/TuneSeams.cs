/*
 * Static delegate fields through which the tune code reaches its configuration, the session's
 * entry values and stash, the knob list, loop segments, display rate and preset writing. Each
 * default forwards to the live implementation, and since every field is public and writable,
 * assigning another delegate replaces that dependency for all later callers.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using GraphicsOverdrive.Benchmark;
using GraphicsOverdrive.Presets;

namespace GraphicsOverdrive.Tune
{
    public static class TuneSeams
    {
        // The configuration the session reads, the plugin's own file when the plugin is loaded; a test points it at another file instead.
        public static Func<ConfigFile> Config = delegate () { return Plugin.Instance != null ? Plugin.Instance.Config : null; };

        /// <summary>
        /// Each default body runs when invoked, so values like TuneLoop.Segments or
        /// DisplayPacing.DisplayHz are read fresh on every call.
        /// </summary>
        public static Func<string, string, string> EntryValue = delegate (string section, string key) { return TuneSession.EntryValue(section, key); };
        public static Action BeginTemporary = delegate () { TuneSession.BeginTemporary(); };
        public static Action EndTemporary = delegate () { TuneSession.EndTemporary(); };
        public static Func<string, string> GetStash = delegate (string key) { return TuneSession.GetStash(key); };
        public static Action<string, string> SetStash = delegate (string key, string value) { TuneSession.SetStash(key, value); };
        public static Func<IReadOnlyList<TuneKnob>> Knobs = delegate () { return TuneKnobs.All(); };
        public static Func<IReadOnlyList<SegmentInfo>> Segments = delegate () { return TuneLoop.Segments; };
        public static Func<int> DisplayHz = delegate () { return DisplayPacing.DisplayHz; };
        public static Func<float> RoundSeconds = delegate () { return TuneLoop.RoundSeconds; };
        public static Action BeginPresetWrite = delegate () { GraphicsConfig.BeginPresetWrite(); };
        public static Action EndPresetWrite = delegate () { GraphicsConfig.EndPresetWrite(); };
        /// <summary>
        /// Returns an IDisposable, so a caller can scope the hold with a using block.
        /// </summary>
        public static Func<IDisposable> HoldPresetRecord = delegate () { return GraphicPresets.HoldPresetRecord(); };
    }
}
