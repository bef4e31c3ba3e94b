/*
 * Reconciles the player's dial values with a built-in preset whose values may have changed, using
 * a three-way comparison per dial. Dials() pairs each public PresetData field with the same-named
 * static GraphicsConfig entry. BaseFor picks the earlier preset values, either from the snapshot
 * in ConfigMigrator.State or from the embedded baseline. The callers apply the preset, capture it
 * as "applied", and let Merge build a Restore copy holding the player's kept values. Record then
 * stores the new snapshot, saving the config first, and ConfigMigrator receives the list of values
 * that were taken.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using GraphicsOverdrive.Config;

namespace GraphicsOverdrive.Presets
{
    internal static class PresetMerge
    {
        /// <summary>
        /// Metadata fields and TerrainDisplacementScale are skipped by Dials, so Merge never
        /// compares them; Restore still gets applied's value for them through Copy.
        /// </summary>
        private static readonly HashSet<string> s_notMerged = new HashSet<string>
        {
            "Name", "CreatedAt", "Version", "TerrainDisplacementScale"
        };

        /// <summary>
        /// Ties a preset field to its config entry and to the value kind MigrationRule uses when
        /// comparing.
        /// </summary>
        private sealed class Dial
        {
            public FieldInfo Field;
            public ConfigEntryBase Entry;
            public MigrationRule.ValueKind Kind;
        }

        /// <summary>
        /// Built on the first call to Dials and reused for every later call.
        /// </summary>
        private static List<Dial> s_dials;

        private static List<Dial> Dials()
        {
            if (s_dials != null) return s_dials;
            var dials = new List<Dial>();
            foreach (FieldInfo field in typeof(PresetData).GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                if (s_notMerged.Contains(field.Name)) continue;
                // A preset field only becomes a dial when GraphicsConfig has a public static field
                // of the same name holding a ConfigEntryBase; any other field is dropped without a
                // message.
                FieldInfo cfg = typeof(GraphicsConfig).GetField(field.Name, BindingFlags.Public | BindingFlags.Static);
                var entry = cfg != null ? cfg.GetValue(null) as ConfigEntryBase : null;
                if (entry == null) continue;
                dials.Add(new Dial { Field = field, Entry = entry, Kind = MigrationRule.KindOf(entry.SettingType) });
            }
            s_dials = dials;
            return dials;
        }

        /// <summary>
        /// Turns a raw preset value into the TOML text of the entry's type, so all comparisons run
        /// on text. Enum dials are stored as numbers: a value of 2 becomes the enum member with
        /// value 2 before conversion. A value that cannot be converted throws, which the callers'
        /// catch blocks handle.
        /// </summary>
        private static string Text(Dial dial, object presetValue)
        {
            Type t = dial.Entry.SettingType;
            object typed = t.IsEnum
                ? Enum.ToObject(t, Convert.ToInt32(presetValue, CultureInfo.InvariantCulture))
                : Convert.ChangeType(presetValue, t, CultureInfo.InvariantCulture);
            return TomlTypeConverter.ConvertToString(typed, t);
        }

        internal static PresetData CopyOf(PresetData source) { return Copy(source); }

        /// <summary>
        /// Shallow copy of every public instance field, metadata included.
        /// </summary>
        private static PresetData Copy(PresetData source)
        {
            var copy = new PresetData();
            foreach (FieldInfo field in typeof(PresetData).GetFields(BindingFlags.Instance | BindingFlags.Public))
                field.SetValue(copy, field.GetValue(source));
            return copy;
        }

        /// <summary>
        /// Null, empty or unparseable JSON all give null, which Merge treats as having no base.
        /// </summary>
        private static PresetData Parse(string json)
        {
            if (string.IsNullOrEmpty(json)) return null;
            try { return UnityEngine.JsonUtility.FromJson<PresetData>(json); }
            catch (Exception) { return null; }
        }

        private static bool HasField(string json, string name)
        {
            // JsonUtility fills absent fields with defaults, so only the raw text shows whether
            // the base really held this field. The check is a plain substring search for the
            // quoted name.
            return json != null && json.IndexOf("\"" + name + "\"", StringComparison.Ordinal) >= 0;
        }

        internal static string DisplayName(string key)
        {
            // "ssrt" becomes "SSRT"; any other key gets an uppercase first letter, so "ultra"
            // becomes "Ultra". An empty key throws.
            return key == "ssrt" ? "SSRT" : char.ToUpperInvariant(key[0]) + key.Substring(1);
        }

        // The baselines written with 1.1.4.
        private static string EmbeddedBaseline(string key, out string version)
        {
            version = PresetBaseline114.Version;
            return PresetBaseline114.JsonFor(key);
        }

        private static PresetData BaseFor(string key, out string json, out string version, out bool fromRecord)
        {
            UpdateState state = ConfigMigrator.State;
            // The recorded snapshot is only used when it belongs to this preset (case ignored) and
            // parses; otherwise the embedded baseline is used, and fromRecord tells the caller
            // which source was used.
            if (string.Equals(state.PresetBase, key, StringComparison.OrdinalIgnoreCase))
            {
                PresetData recorded = Parse(state.PresetSnapshotJson);
                if (recorded != null)
                {
                    json = state.PresetSnapshotJson;
                    version = state.PresetVersion;
                    fromRecord = true;
                    return recorded;
                }
            }
            json = EmbeddedBaseline(key, out version);
            fromRecord = false;
            return Parse(json);
        }

        // True when the record in update-state.json came from a newer version than
        // this one. Merging against a newer base could catch up values this version
        // does not know, so the merge stops instead.
        private static bool RecordIsNewer()
        {
            string stored = ConfigMigrator.State.PresetVersion;
            // An empty stored version means there is no record, so it never counts as newer.
            return !string.IsNullOrEmpty(stored) && CfgSnapshot.CompareVersions(stored, "1.2.3") > 0;
        }

        private sealed class Outcome
        {
            public readonly List<MigrationChange> Changes = new List<MigrationChange>();
            /// <summary>
            /// Counts dials whose base differs from the applied value, whatever the player did with
            /// them.
            /// </summary>
            public int Retuned;
            /// <summary>
            /// Counts dials reset to the player's value in Restore.
            /// </summary>
            public int Kept;
            /// <summary>
            /// Starts as a copy of the applied preset; kept dials overwrite their fields.
            /// </summary>
            public PresetData Restore;
            public bool RestoreNeeded;
        }

        // mine = the dial values the player has; base = what the selected preset used to
        // be; applied = what it is now. A dial that still equals its base follows the new
        // value; a dial the player changed to something else keeps that value.
        private static Outcome Merge(PresetData mine, PresetData baseData, string baseJson, PresetData applied, bool follow, string reason)
        {
            var outcome = new Outcome { Restore = Copy(applied) };
            foreach (Dial dialItem in Dials())
            {
                string name = dialItem.Field.Name;
                object mineValue = dialItem.Field.GetValue(mine);
                string spec = Text(dialItem, mineValue);
                string topSpec = Text(dialItem, dialItem.Field.GetValue(applied));
                bool baseHasPresetField = baseData != null && HasField(baseJson, name);
                // When the base is missing or lacks this field, the player's own value is used as
                // the base, and the dial is not counted in Retuned.
                string baseSpec = baseHasPresetField ? Text(dialItem, dialItem.Field.GetValue(baseData)) : spec;
                if (baseHasPresetField && !MigrationRule.SameValue(baseSpec, topSpec, dialItem.Kind))
                    outcome.Retuned++;
                // The player's value already equals the applied value, so Restore already holds it
                // and nothing is recorded.
                if (MigrationRule.SameValue(spec, topSpec, dialItem.Kind)) continue;
                // With follow false every differing dial is kept. With mine "2.0", base "1.0" and
                // applied "1.5", a dial the player changed keeps "2.0" in Restore and Kept rises
                // by one, unless Decide returns TakeNew.
                if (follow && MigrationRule.Decide(spec, baseSpec, topSpec, dialItem.Kind) == MigrationRule.Outcome.TakeNew)
                {
                    outcome.Changes.Add(new MigrationChange
                    {
                        Section = dialItem.Entry.Definition.Section,
                        Key = dialItem.Entry.Definition.Key,
                        OldValue = spec,
                        NewValue = topSpec,
                        Reason = reason
                    });
                }
                else
                {
                    // Stores the raw value, not its text, so Restore holds the type PresetData
                    // expects.
                    dialItem.Field.SetValue(outcome.Restore, mineValue);
                    outcome.Kept++;
                }
            }
            // With nothing kept, the live settings already equal applied, so no reapply is needed.
            outcome.RestoreNeeded = outcome.Kept > 0;
            return outcome;
        }

        // The built-in's own record for the update record.
        private static string Snapshot(PresetData written, string key)
        {
            // Blanking CreatedAt and Version makes snapshots of equal values produce equal JSON,
            // which lets Record skip writes that change nothing.
            PresetData copy = Copy(written);
            copy.Name = key;
            copy.CreatedAt = "";
            copy.Version = "";
            return UnityEngine.JsonUtility.ToJson(copy);
        }

        // The config is saved before the update record is written.
        private static void SaveConfigNow()
        {
            // A failed save is only logged, so the record is still written after it.
            try { Plugin.Instance?.Config.Save(); }
            catch (Exception ex) { Plugin.LogWarning("[GraphicPresets] Could not save the config before the update record: " + ex.Message); }
        }

        private static void Record(string key, string version, string json)
        {
            UpdateState state = ConfigMigrator.State;
            // An identical record causes neither a config save nor a state write.
            if (state.PresetBase == key && state.PresetVersion == version && state.PresetSnapshotJson == json) return;
            SaveConfigNow();
            state.PresetBase = key;
            state.PresetVersion = version;
            state.PresetSnapshotJson = json;
            ConfigMigrator.SaveState();
        }

        // Records the values of the preset '<key>', so a later start can catch the dial
        // values up without taking the player's own changes.
        internal static void RecordWritten(string key)
        {
            // Nothing is recorded while GraphicPresets holds recording or when no key is given;
            // failures are logged instead of thrown.
            if (key == null || GraphicPresets.RecordHeld) return;
            try { Record(key, "1.2.3", Snapshot(GraphicPresets.CaptureCurrentSettings(key), key)); }
            catch (Exception ex) { Plugin.LogWarning("[GraphicPresets] Could not record the values of preset '" + key + "': " + ex.Message); }
        }

        // The selection moved to a custom preset or to Custom, so the dial values are no
        // longer derived from a built-in and there is nothing to follow.
        internal static void ClearBase()
        {
            if (GraphicPresets.RecordHeld) return;
            UpdateState state = ConfigMigrator.State;
            // State that is already empty is not saved again.
            if (state.PresetBase == "" && state.PresetVersion == "" && state.PresetSnapshotJson == "") return;
            state.PresetBase = "";
            state.PresetVersion = "";
            state.PresetSnapshotJson = "";
            ConfigMigrator.SaveState();
        }

        // Sets the preset '<key>' up without losing the dial changes. mine is the dial
        // values as the player left them; follow is true when that is what the selection
        // currently derives, false when the dial values were already separated (Custom).
        internal static void ApplyAtStartup(string key, string targetName, PresetData mine, bool follow)
        {
            if (RecordIsNewer())
            {
                Plugin.LogInfo("[GraphicPresets] The preset record in update-state.json" +
                    " is from a newer version (" + ConfigMigrator.State.PresetVersion + ") than this one (1.2.3" +
                    "), so the dial values were left as they are.");
                return;
            }
            string label = DisplayName(key);
            try
            {
                string baseJson;
                string baseVersion;
                bool baseFromRecord;
                // The base is read before the preset is applied, while the state still holds the
                // earlier snapshot.
                PresetData baseData = BaseFor(key, out baseJson, out baseVersion, out baseFromRecord);
                GraphicPresets.ApplyPresetWithoutRecord(targetName);
                // The live settings now hold the preset's current values, which become the merge
                // target.
                PresetData applied = GraphicPresets.CaptureCurrentSettings("applied");
                Outcome outcome = Merge(mine, baseData, baseJson, applied, follow, label + " retuned in 1.2.3");
                if (outcome.RestoreNeeded) GraphicPresets.ApplyPresetData(outcome.Restore);
                // Any kept dial means the values no longer match the preset, so the profile is
                // marked Custom.
                if (outcome.Kept > 0) GraphicPresets.MarkCustom();
                // Following stores the new preset values as the next base. Without following, an
                // embedded baseline is stored so a later start has a record, while an existing
                // record is left unchanged.
                if (follow)
                    Record(key, "1.2.3", Snapshot(applied, key));
                else if (!baseFromRecord)
                    Record(key, baseVersion, baseJson);
                ConfigMigrator.AddPresetChanges(outcome.Changes);
                if (follow && outcome.Retuned > 0)
                    Plugin.LogInfo(string.Format(CultureInfo.InvariantCulture,
                        "[GraphicPresets] {0} was retuned in {1}: {2} dial(s) you never changed took the new values; {3} dial(s) you changed stay",
                        label, "1.2.3", outcome.Changes.Count, outcome.Kept));
                if (outcome.Kept > 0)
                    Plugin.LogInfo("[GraphicPresets] The dial values in the config differ from preset '" + targetName + "', so they were kept and the profile is now Custom. Pick the preset again to apply it.");
            }
            catch (Exception ex)
            {
                // Any failure reapplies the values the player had, undoing the preset that was
                // applied above.
                GraphicPresets.ApplyPresetData(mine);
                Plugin.LogWarning("[GraphicPresets] Could not merge the preset '" + targetName + "' into your dial values, they were kept as they were: " + ex.Message);
            }
        }

        // The profile is Custom but still derives from a recorded built-in: dial values the
        // player left follow the retuned preset, the ones the player changed are kept, and
        // the profile stays Custom.
        internal static void FollowCustomProfile()
        {
            // Without a built-in name for the recorded base there is nothing to follow, so the
            // method returns before touching any setting.
            string name = GraphicPresets.CanonicalBuiltIn(ConfigMigrator.State.PresetBase);
            if (name == null || RecordIsNewer()) return;
            PresetData mine = GraphicPresets.CaptureCurrentSettings("stored");
            try
            {
                string baseJson;
                string baseVersion;
                bool baseFromRecord;
                PresetData baseData = BaseFor(name, out baseJson, out baseVersion, out baseFromRecord);
                GraphicPresets.ApplyPresetWithoutRecord(name);
                PresetData applied = GraphicPresets.CaptureCurrentSettings("applied");
                Outcome outcome = Merge(mine, baseData, baseJson, applied, true, DisplayName(name) + " retuned in 1.2.3");
                // Restore is applied every time, and the profile is set to Custom even when no
                // dial was kept.
                GraphicPresets.ApplyPresetData(outcome.Restore);
                GraphicsConfig.CurrentPreset.Value = "Custom";
                // The snapshot of the newly applied preset becomes the base for the next start.
                Record(name, "1.2.3", Snapshot(applied, name));
                ConfigMigrator.AddPresetChanges(outcome.Changes);
                if (outcome.Retuned > 0)
                    Plugin.LogInfo(string.Format(CultureInfo.InvariantCulture,
                        "[GraphicPresets] {0} was retuned in {1}: {2} dial(s) you never changed took the new values; {3} dial(s) you changed stay",
                        DisplayName(name), "1.2.3", outcome.Changes.Count, outcome.Kept));
            }
            catch (Exception ex)
            {
                // Reapplies the values captured before the preset was applied, then logs the
                // failure.
                GraphicPresets.ApplyPresetData(mine);
                Plugin.LogWarning("[GraphicPresets] Could not follow the retuned preset '" + name + "', your dial values were kept: " + ex.Message);
            }
        }
    }
}
