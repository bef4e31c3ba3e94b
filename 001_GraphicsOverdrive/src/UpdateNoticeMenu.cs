using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using GraphicsOverdrive.Config;

namespace GraphicsOverdrive
{
    /// <summary>
    /// The update notice the menus show: what the last migration (or Test and Tune save) changed,
    /// with Undo and OK, read from the migrator's state.
    /// </summary>
    internal static class UpdateNoticeMenu
    {
        /// <summary>A report of this version that has lines and was not answered yet.</summary>
        public static bool Pending
        {
            get
            {
                UpdateState state = ConfigMigrator.State;
                return MigrationPlan.ReportIsWaiting(state.LastReport != null && state.LastReport.Count > 0,
                    state.ReportVersion, state.NoticeDismissed, PluginInfo.PLUGIN_VERSION);
            }
        }

        public static string Heading()
        {
            string title = ConfigMigrator.State.NoticeTitle;
            return string.IsNullOrEmpty(title) ? "Settings changed by the update" : title;
        }

        /// <summary>One line per changed setting: its name, the old and the new value, and why.</summary>
        public static IEnumerable<string> Lines()
        {
            List<MigrationChange> report = ConfigMigrator.State.LastReport;
            if (report == null) yield break;
            foreach (MigrationChange change in report)
            {
                yield return change.Key + ": " + change.OldValue + " → " + change.NewValue
                    + (string.IsNullOrEmpty(change.Reason) ? "" : " (" + change.Reason + ")");
            }
        }

        /// <summary>
        /// Puts the old values back: the backup the change made, when there is one, else each listed
        /// setting's old value. The notice is answered either way.
        /// </summary>
        public static void Undo()
        {
            UpdateState state = ConfigMigrator.State;
            ConfigFile config = Plugin.Instance != null ? Plugin.Instance.Config : null;
            if (config != null)
            {
                // Old values are the player's own, so putting them back never marks the preset Custom.
                GraphicsConfig.BeginPresetWrite();
                try
                {
                    string backup = string.IsNullOrEmpty(state.BackupFile) ? null : Path.Combine(ConfigMigrator.FolderPath, state.BackupFile);
                    if (backup != null && File.Exists(backup))
                    {
                        File.Copy(backup, config.ConfigFilePath, true);
                        config.Reload();
                        Plugin.LogInfo("[Update] Undo: the settings file was put back from " + state.BackupFile + ".");
                    }
                    else
                    {
                        foreach (MigrationChange change in state.LastReport)
                        {
                            ConfigEntryBase entry;
                            if (config.TryGetValue(new ConfigDefinition(change.Section, change.Key), out entry))
                                entry.SetSerializedValue(change.OldValue);
                        }
                        Plugin.LogInfo("[Update] Undo: " + state.LastReport.Count + " setting(s) put back to their old values.");
                    }
                    config.Save();
                }
                catch (Exception ex)
                {
                    Plugin.LogWarning("[Update] Undo failed: " + ex.Message);
                }
                finally
                {
                    GraphicsConfig.EndPresetWrite();
                }
                GraphicsConfig.TriggerSettingsChanged();
            }
            Dismiss();
        }

        /// <summary>OK: the new values stay and the notice is not shown again.</summary>
        public static void Dismiss()
        {
            ConfigMigrator.State.NoticeDismissed = true;
            ConfigMigrator.SaveState();
        }
    }
}
