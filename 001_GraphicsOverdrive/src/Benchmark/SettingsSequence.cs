/*
 * Captures every entry of the mod's config and the preset record kept by ConfigMigrator, then puts
 * them back later, so a benchmark can switch settings and still return to the user's own setup.
 * Snapshot takes a State and wraps it in a Held, which is registered in a static list and also
 * holds the preset record through GraphicPresets. Disposing a Held restores the values, re-applies
 * graphics and releases that hold. ReleaseAll unwinds any holds still open, newest first. The
 * SettingsSet lists name the configurations a run cycles through, and Order reverses them on odd
 * rounds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using GraphicsOverdrive.Config;
using GraphicsOverdrive.Presets;
using UnityEngine;

namespace GraphicsOverdrive.Benchmark
{
    /// <summary>
    /// A named configuration to measure; Apply switches the game to it, and does nothing for the
    /// settings as they already are.
    /// </summary>
    public sealed class SettingsSet
    {
        public string Name;
        public Action Apply;

        public SettingsSet(string name, Action apply)
        {
            Name = name;
            Apply = apply;
        }
    }

    public static class SettingsSequence
    {
        /// <summary>
        /// Preset names passed to GraphicPresets.ApplyPreset, in the order they are measured on
        /// even rounds.
        /// </summary>
        private static readonly string[] s_builtInPresets = { "vanilla", "balanced", "high", "ultra", "ssrt" };
        /// <summary>
        /// Every Held not yet disposed; IsActive reads its count and ReleaseAll empties it from the
        /// end.
        /// </summary>
        private static readonly List<Held> s_open = new List<Held>();

        private sealed class State
        {
            /// <summary>
            /// Each config entry paired with its boxed value at capture time; Restore writes these
            /// values back.
            /// </summary>
            private readonly List<KeyValuePair<ConfigEntryBase, object>> m_values =
                new List<KeyValuePair<ConfigEntryBase, object>>();
            /// <summary>
            /// Preset record fields; a null read at capture is stored as an empty string.
            /// </summary>
            private string m_presetBase = "", m_presetVersion = "", m_presetSnapshot = "";

            public int Entries { get { return m_values.Count; } }

            public static State Take()
            {
                var result = new State();
                // Without a plugin instance or config, the returned State has zero entries, so a
                // later Restore changes no config entry.
                var config = Plugin.Instance != null ? Plugin.Instance.Config : null;
                if (config == null)
                {
                    Plugin.LogWarning("[Benchmark] The mod's config file is not available, so no settings were captured.");
                    return result;
                }

                foreach (var definition in config.Keys)
                {
                    var entry = config[definition];
                    result.m_values.Add(new KeyValuePair<ConfigEntryBase, object>(entry, entry.BoxedValue));
                }

                // A failure reading the preset record is logged and leaves those fields empty,
                // while the config values captured above are kept.
                try
                {
                    var s = ConfigMigrator.State;
                    result.m_presetBase    = s.PresetBase         ?? "";
                    result.m_presetVersion = s.PresetVersion      ?? "";
                    result.m_presetSnapshot = s.PresetSnapshotJson ?? "";
                }
                catch (Exception e)
                {
                    Plugin.LogWarning("[Benchmark] The update record could not be read: " + e.Message);
                }

                return result;
            }

            public int Restore()
            {
                int changed = 0;
                // Writes are grouped between BeginPresetWrite and EndPresetWrite, and the finally
                // closes the group even when an entry throws.
                GraphicsConfig.BeginPresetWrite();
                try
                {
                    foreach (var pair in m_values)
                    {
                        // A failing entry is logged and skipped, so the remaining entries are
                        // still restored.
                        try
                        {
                            // Entries already holding the captured value are skipped and not
                            // counted. For example, 3 of 120 entries differing gives a return of
                            // 3.
                            if (Equals(pair.Key.BoxedValue, pair.Value)) continue;
                            pair.Key.BoxedValue = pair.Value;
                            changed++;
                        }
                        catch (Exception e)
                        {
                            Plugin.LogWarning("[Benchmark] Could not put back [" + pair.Key.Definition.Section +
                                              "] " + pair.Key.Definition.Key + ": " + e.Message);
                        }
                    }
                }
                finally
                {
                    GraphicsConfig.EndPresetWrite();
                }

                // The preset record is put back after the entries, outside the write group.
                RestorePresetRecord();

                try
                {
                    // Graphics are re-applied and listeners notified once, after every value is
                    // back; a failure here is logged, not thrown.
                    GraphicsController.ApplyAll();
                    GraphicsConfig.TriggerSettingsChanged();
                }
                catch (Exception e)
                {
                    Plugin.LogWarning("[Benchmark] Applying the restored settings failed: " + e.Message);
                }

                return changed;
            }

            private void RestorePresetRecord()
            {
                try
                {
                    var s = ConfigMigrator.State;
                    // Nothing is saved when the live record already matches the captured one.
                    if (s.PresetBase == m_presetBase && s.PresetVersion == m_presetVersion &&
                        s.PresetSnapshotJson == m_presetSnapshot) return;

                    s.PresetBase          = m_presetBase;
                    s.PresetVersion       = m_presetVersion;
                    s.PresetSnapshotJson  = m_presetSnapshot;
                    ConfigMigrator.SaveState();
                }
                catch (Exception e)
                {
                    Plugin.LogWarning("[Benchmark] The update record could not be put back: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Ties one captured State to a hold on the preset record for as long as the snapshot stays
        /// open.
        /// </summary>
        private sealed class Held : IDisposable
        {
            private State m_state;
            private IDisposable m_recordHold;

            public Held(State state)
            {
                m_state = state;
                s_open.Add(this);
                m_recordHold = GraphicPresets.HoldPresetRecord();
            }

            public void Dispose()
            {
                // Clearing m_state first makes any later Dispose return at once, so the settings
                // are restored only once even if both ReleaseAll and the owner dispose.
                var state = m_state;
                if (state == null) return;
                m_state = null;
                s_open.Remove(this);

                try
                {
                    int changed = state.Restore();
                    Plugin.LogInfo(string.Format(
                        "[Benchmark] Settings put back as they were ({0} of {1} entries had changed).",
                        changed, state.Entries));
                }
                catch (Exception e)
                {
                    Plugin.LogError(string.Format("[Benchmark] Putting the settings back failed: {0}", e));
                }
                finally
                {
                    // The record hold is released in finally, so it ends even when restoring
                    // throws.
                    m_recordHold?.Dispose();
                    m_recordHold = null;
                }
            }
        }

        /// <summary>
        /// True while any snapshot is still open.
        /// </summary>
        public static bool IsActive { get { return s_open.Count > 0; } }

        /// <summary>Ends any that were left open after a crash or a forced run end.</summary>
        public static void ReleaseAll()
        {
            // Newest first: each Held is taken off the end before it is disposed, so its own
            // Remove finds nothing and the list shrinks on every pass.
            while (s_open.Count > 0)
            {
                var held = s_open[s_open.Count - 1];
                s_open.RemoveAt(s_open.Count - 1);
                held.Dispose();
            }
        }

        /// <summary>
        /// The caller owns the returned handle and must dispose it to put the settings back; until
        /// then IsActive is true.
        /// </summary>
        public static IDisposable Snapshot()
        {
            var state = State.Take();
            Plugin.LogInfo(string.Format("[Benchmark] Settings captured ({0} entries).", state.Entries));
            return new Held(state);
        }

        public static List<SettingsSet> CurrentOnly()
        {
            // Measures the settings as they stand, so its Apply does nothing.
            return new List<SettingsSet> { new SettingsSet("current", () => { }) };
        }

        /// <summary>The settings before these changes, and every built-in preset.</summary>
        public static List<SettingsSet> CurrentAndBuiltInPresets()
        {
            // Captured when the list is built, so applying "current" after a preset returns to the
            // settings of that moment; this State is never registered in s_open.
            var current = State.Take();
            var sets = new List<SettingsSet>
            {
                new SettingsSet("current", () => current.Restore()),
            };
            foreach (string name in s_builtInPresets)
            {
                // Each lambda captures its own copy of the name.
                string preset = name;
                sets.Add(new SettingsSet(preset, () => ApplyPresetOnly(preset)));
            }
            return sets;
        }

        private static void ApplyPresetOnly(string preset)
        {
            // A switch through presets must not be taken for one made by hand.
            using (GraphicPresets.HoldPresetRecord())
                GraphicPresets.ApplyPreset(preset, false);
        }

        /// <summary>The order for one round: reversed on every other one.</summary>
        public static IEnumerable<SettingsSet> Order(List<SettingsSet> sets, int round)
        {
            // A null list gives an empty order rather than an exception.
            if (sets == null) return new List<SettingsSet>();
            // Even rounds return the same list instance, and odd rounds get a reversed copy. For
            // example, round 1 with current, vanilla, balanced gives balanced, vanilla, current.
            if ((round & 1) == 0) return sets;
            var reversed = new List<SettingsSet>(sets);
            reversed.Reverse();
            return reversed;
        }
    }
}
