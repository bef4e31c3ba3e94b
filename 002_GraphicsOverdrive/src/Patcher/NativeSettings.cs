/*
 * Works out the value each [Native] key takes for this start from three snapshots: the game's cfg,
 * a ledger of recorded defaults, and an optional Test and Tune session read from a sidecar file.
 * Effective asks MigrationRule whether the cfg value is an untouched older default. If it is, the
 * new default is used when FollowUpdatedDefaults allows it; otherwise the cfg value holds and that
 * fact is flagged. An instance computes each key once on its first Text call, caches it, and notes
 * any move, hold or session override, with exceptions falling back to the Spec default. The
 * sidecar-aware Load only passes a session to the instance when TuneProtocol accepts the file for
 * the given restart token.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GraphicsOverdrive.Config;
using GraphicsOverdrive.Tune;

namespace GraphicsOverdrive.Patcher
{
    /// <summary>
    /// The effective values of the [Native] keys for this start. The game's cfg
    /// wins only where the user changed the value; a value the user never
    /// touched moves to the new default on its own.
    ///
    /// `FollowUpdatedDefaults` lives in [0 - Master]: when it is false, a setting
    /// the user kept on purpose stays on that value across plugin updates.
    ///
    /// While Test and Tune runs, the session's value wins over the cfg: this start
    /// and its restart carry the tuner's value, so the value whose tuning the user
    /// applied is the value that switches on.
    /// </summary>
    internal sealed class NativeSettings
    {
        internal const string Section = "Native";
        internal const string MasterSection = "0 - Master";
        internal const string FollowKey = "FollowUpdatedDefaults";
        internal const string DefaultDeviceExtensions = "VK_NVX_binary_import,VK_NVX_image_view_handle,VK_KHR_push_descriptor,VK_KHR_buffer_device_address,VK_KHR_timeline_semaphore,VK_KHR_synchronization2";
        internal const string DefaultFeatures = "bufferDeviceAddress,timelineSemaphore,synchronization2,storageWriteNoFormat,storageReadNoFormat";

        /// <summary>
        /// One [Native] key, its current default, and the kind MigrationRule uses when comparing
        /// values of that key.
        /// </summary>
        internal sealed class Spec
        {
            internal readonly string Key;
            internal readonly string Default;
            internal readonly MigrationRule.ValueKind Kind;

            internal Spec(string key, string dflt, MigrationRule.ValueKind kind)
            {
                this.Key = key;
                this.Default = dflt;
                this.Kind = kind;
            }
        }

        internal static readonly Spec Enabled = new Spec("Enabled", "true", MigrationRule.ValueKind.Boolean);
        internal static readonly Spec DeviceExtensions = new Spec("DeviceExtensions", DefaultDeviceExtensions, MigrationRule.ValueKind.Text);
        internal static readonly Spec Features = new Spec("Features", DefaultFeatures, MigrationRule.ValueKind.Text);
        internal static readonly Spec Inject = new Spec("Inject", "true", MigrationRule.ValueKind.Boolean);
        internal static readonly Spec LayerLogLevel = new Spec("LayerLogLevel", "1", MigrationRule.ValueKind.Text);
        internal static readonly Spec RayTracing = new Spec("RayTracing", "true", MigrationRule.ValueKind.Boolean);
        internal static readonly Spec FrameGeneration = new Spec("FrameGeneration", "Off", MigrationRule.ValueKind.EnumName);
        internal static readonly Spec FrameGenPreload = new Spec("FrameGenPreload", "true", MigrationRule.ValueKind.Boolean);

        internal static readonly Spec[] All = new[]
        {
            Enabled, DeviceExtensions, Features, Inject,
            LayerLogLevel, RayTracing, FrameGeneration, FrameGenPreload
        };

        internal sealed class Result
        {
            /// <summary>The value this start uses.</summary>
            internal string Value;
            /// <summary>What this profile's cfg text says.</summary>
            internal string FileValue;
            /// <summary>The default in force when the value was last recorded.</summary>
            internal string Base;
            /// <summary>The store has a newer default and this value is taken once.</summary>
            internal bool Moved;
            /// <summary>The new default is waiting and the user's value holds on.</summary>
            internal bool HeldBack;
        }

        internal static Result Effective(Spec spec, CfgSnapshot cfg,
            CfgSnapshot ledger, bool follow)
        {
            cfg = cfg ?? new CfgSnapshot();
            ledger = ledger ?? new CfgSnapshot();

            Result r = new Result();
            r.FileValue = cfg.GetValue(Section, spec.Key);
            // Base is the default that was in force when this value was last recorded, taken from
            // the ledger and the cfg.
            r.Base = MigrationRule.BaseFor(Section, spec.Key, ledger, cfg);

            MigrationRule.Outcome outcome = MigrationRule.Decide(
                r.FileValue, r.Base, spec.Default, spec.Kind);
            if (outcome == MigrationRule.Outcome.TakeNew)
            {
                if (follow) r.Moved = true;
                else r.HeldBack = true;
            }
            // If the key is absent from the cfg, FileValue is null and the default is used. If the
            // cfg holds an old default X and Decide returns TakeNew, then follow=true gives the
            // new default, while follow=false sets HeldBack and keeps X.
            r.Value = r.Moved ? spec.Default : (r.FileValue ?? spec.Default);
            return r;
        }

        internal static bool Follow(CfgSnapshot cfg)
        {
            bool follow;
            string raw = cfg == null ? null : cfg.GetValue(MasterSection, FollowKey);
            // A missing or unparsable value counts as true, so only text that parses as false
            // turns following off.
            return raw == null || !bool.TryParse(raw, out follow) || follow;
        }

        internal static string Describe(Spec spec, Result r, CfgSnapshot cfg, CfgSnapshot ledger)
        {
            // Callers invoke this only when Moved or HeldBack is set, and any result that is not
            // Moved is worded as held back.
            string line = "[Native] " + spec.Key + " = " + r.FileValue
                + " was the default of " + Era(spec, r, cfg, ledger);
            if (r.Moved) return line + ": this start uses " + spec.Default
                + " (the mod saves it; Undo is in its menus)";
            return line + " and the default is " + spec.Default + " now: this start keeps "
                + r.FileValue + " because [0 - Master] FollowUpdatedDefaults = false";
        }

        // The release the file's value belongs to: the history first, then the two
        // records only an older build leaves behind.
        private static string Era(Spec spec, Result r, CfgSnapshot cfg, CfgSnapshot ledger)
        {
            // Matches the recorded base against the shipped default history first, and the first
            // matching row names the release range.
            foreach (DefaultHistory.Row row in DefaultHistory.Rows)
            {
                if (row.Section != Section || row.Key != spec.Key) continue;
                if (MigrationRule.SameValue(row.OldDefault, r.Base, spec.Kind))
                    return row.UntilVersion + " and earlier";
            }
            CfgSnapshot.Entry e;
            string stamp = null;
            // When the history has no match, the ledger's own record takes priority over the
            // default the cfg entry recorded.
            if (ledger != null && ledger.TryGet(Section, spec.Key, out e)
                && MigrationRule.SameValue(e.Value, r.Base, spec.Kind))
                stamp = ledger.PluginVersion;
            else if (cfg != null && cfg.TryGet(Section, spec.Key, out e) && e.RecordedDefault != null
                && MigrationRule.SameValue(e.RecordedDefault, r.Base, spec.Kind))
                stamp = cfg.PluginVersion;
            return stamp ?? "an earlier version";
        }

        private readonly CfgSnapshot cfg;
        private readonly CfgSnapshot ledger;
        private readonly CfgSnapshot session;
        private readonly bool follow;
        private readonly Action<string> note;
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        internal NativeSettings(CfgSnapshot cfg, CfgSnapshot ledger, Action<string> note,
            CfgSnapshot session = null)
        {
            this.cfg = cfg ?? new CfgSnapshot();
            this.ledger = ledger ?? new CfgSnapshot();
            // A no-op delegate, so note can be called without null checks.
            this.note = note ?? delegate { };
            this.session = session;
            // Follow is read once per instance, so every key uses the same setting for this start.
            follow = Follow(this.cfg);
        }

        internal static NativeSettings Load(string cfgFile, string ledgerFile, Action<string> note)
        {
            return new NativeSettings(
                CfgSnapshot.Load(cfgFile),
                CfgSnapshot.Load(ledgerFile),
                note);
        }

        internal static NativeSettings Load(string cfgFile, string ledgerFile, Action<string> note,
            string sidecarFile, string restartToken)
        {
            Action<string> say = note ?? delegate { };
            CfgSnapshot session = null;
            try
            {
                // With no sidecar, session stays null and the cfg values apply without any note.
                if (sidecarFile != null && File.Exists(sidecarFile))
                {
                    string why;
                    // A null result means the file was not accepted for this restart token, and
                    // the why text is reported.
                    session = TuneProtocol.ReadSidecar(sidecarFile, restartToken, out why);
                    say(session != null
                        ? "Test and Tune restart: this start uses the session's [Native] values"
                          + " (tune-native.cfg, the restart token matches)"
                        : "Test and Tune: tune-native.cfg is not used for this start (" + why
                          + "); the cfg's values apply");
                }
            }
            catch (Exception ex)
            {
                say("Test and Tune: tune-native.cfg could not be read (" + ex.Message
                    + "); the cfg's values apply");
                // The reset ensures that a session which was partly read before the exception is
                // never used.
                session = null;
            }
            return new NativeSettings(
                CfgSnapshot.Load(cfgFile),
                CfgSnapshot.Load(ledgerFile),
                say, session);
        }

        /// <summary>Each value is read and noted once; later reads reuse it.</summary>
        internal string Text(Spec spec)
        {
            string value;
            // The cache is keyed by spec.Key, so repeated calls return the same value and do not
            // note it again.
            if (values.TryGetValue(spec.Key, out value)) return value;
            try
            {
                Result r = Effective(spec, cfg, ledger, follow);
                CfgSnapshot.Entry session;
                // The session value wins even when the cfg value would move or be held, and in
                // that case Describe is not noted.
                if (this.session != null && this.session.TryGet(Section, spec.Key, out session))
                {
                    // The comparison is ordinal, so "True" against "true" counts as a difference
                    // and is noted.
                    if (!string.Equals(session.Value, r.Value, StringComparison.Ordinal))
                        note("[Native] " + spec.Key + " = " + session.Value
                            + ": this start uses the Test and Tune session's value"
                            + " (the cfg has " + r.Value + ")");
                    value = session.Value;
                }
                else
                {
                    if (r.Moved || r.HeldBack) note(Describe(spec, r, cfg, ledger));
                    value = r.Value;
                }
            }
            catch (Exception ex)
            {
                note("[Native] " + spec.Key + " could not be worked out (" + ex.Message
                    + "): this start uses " + spec.Default);
                // The fallback value is cached as well, so a failing key is reported only once.
                value = spec.Default;
            }
            values[spec.Key] = value;
            return value;
        }

        internal bool Bool(Spec spec)
        {
            bool parsed;
            // Text that does not parse as a boolean falls back to the parsed default of the spec.
            return bool.TryParse(Text(spec), out parsed) ? parsed : bool.Parse(spec.Default);
        }
    }
}
