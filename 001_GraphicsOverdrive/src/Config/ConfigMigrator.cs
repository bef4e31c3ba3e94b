using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using GraphicsOverdrive.Presets;

namespace GraphicsOverdrive.Config
{
  // The settings file across updates: at every start it finishes what an older build's file
  // still needs (the migration steps, the defaults the player never changed), backs the
  // file up before the first change, keeps the record of what changed for the update notice,
  // and writes the ledger of this build's defaults that the next start (and the patcher)
  // compare against.
  public static class ConfigMigrator
  {
    // The mod's own folder under BepInEx/config: the update state, the ledger and the backups.
    public const string FolderName = "GraphicsOverdrive";
    public const string StateFileName = "update-state.json";

    private static UpdateState s_state;
    private static CfgSnapshot s_file;
    private static string s_fileVersion;
    private static string s_backupThisStart;
    private static bool s_reportThisStart;

    // Raised whenever the notice the menus show changes (a new report, more lines in it).
    public static event Action NoticeChanged;

    // What the mod remembers between launches; read from its file on first use.
    public static UpdateState State
    {
      get { return s_state ?? (s_state = LoadState()); }
    }

    public static string FolderPath
    {
      get { return Path.Combine(Paths.ConfigPath, FolderName); }
    }

    private static string StatePath
    {
      get { return Path.Combine(FolderPath, StateFileName); }
    }

    private static string LedgerPath
    {
      get { return Path.Combine(Paths.ConfigPath, DefaultHistory.ShippedDefaultsFile.Replace('/', Path.DirectorySeparatorChar)); }
    }

    private static UpdateState LoadState()
    {
      var state = new UpdateState();
      try
      {
        // A missing or damaged file leaves the defaults: nothing recorded yet.
        if (File.Exists(StatePath)) StateJson.FromJson(File.ReadAllText(StatePath), state);
      }
      catch (Exception ex)
      {
        Plugin.LogWarning("[Update] Could not read " + StateFileName + ": " + ex.Message);
      }
      if (state.LastReport == null) state.LastReport = new List<MigrationChange>();
      return state;
    }

    // Writes the state file; a failure is logged and the state stays in memory.
    public static void SaveState()
    {
      try
      {
        Directory.CreateDirectory(FolderPath);
        File.WriteAllText(StatePath, StateJson.ToJson(State));
      }
      catch (Exception ex)
      {
        Plugin.LogWarning("[Update] Could not write " + StateFileName + ": " + ex.Message);
      }
    }

    // `file` is the .cfg as it was before this build bound anything, `ledger` the defaults the
    // previous start shipped. Runs after every Bind, before the change listener is attached.
    public static void Run(ConfigFile config, CfgSnapshot file, CfgSnapshot ledger, bool freshInstall)
    {
      s_file = file ?? new CfgSnapshot();
      ledger = ledger ?? new CfgSnapshot();
      s_backupThisStart = null;
      s_reportThisStart = false;
      s_state = LoadState();
      string thisVersion = PluginInfo.PLUGIN_VERSION;
      List<SettingInfo> bound = Bound(config);
      List<SettingInfo> ledgerRows = bound;
      ICollection<string> forgotten = null;
      // Names a backup taken later this start (the preset merge may take one) after the file's version.
      s_fileVersion = MigrationPlan.FileVersion(s_file.PluginVersion, State.Version, thisVersion, !ledger.IsEmpty);

      string newer = MigrationPlan.NewerThanThisBuild(thisVersion, s_file.PluginVersion, State.Version);
      if (newer != null)
      {
        // A newer build's file is left as that build wrote it, and so are its records.
        Plugin.LogInfo("[Update] The settings were written by version " + newer + ", newer than this one (" + thisVersion
          + "): nothing is migrated.");
        SaveConfig(config);
        return;
      }

      if (!freshInstall)
      {
        var context = new MigrationContext(config, s_file);
        context.Log = line => Plugin.LogInfo("[Update] " + line);
        context.BeforeFirstChange = BackUpOnce;
        foreach (MigrationStep step in MigrationSteps.StepsFor(s_fileVersion))
        {
          try { step.Apply(context); }
          catch (Exception ex) { Plugin.LogWarning("[Update] Step " + step.Id + " failed: " + ex.Message); }
        }
        forgotten = context.Forgotten;

        List<PlannedMove> moves = MigrationPlan.NonPresetMoves(bound, s_file, ledger);
        bool follow = GraphicsConfig.FollowUpdatedDefaults == null || GraphicsConfig.FollowUpdatedDefaults.Value;
        if (follow)
        {
          var changes = new List<MigrationChange>();
          foreach (PlannedMove move in moves)
          {
            ConfigEntryBase entry;
            if (!config.TryGetValue(new ConfigDefinition(move.Section, move.Key), out entry)) continue;
            BackUpOnce();
            entry.SetSerializedValue(move.NewText);
            string reason = MigrationPlan.ReasonFor(move, thisVersion);
            Plugin.LogInfo("[Update] [" + move.Section + "] " + move.Key + " = " + move.OldText + " was the default; it is "
              + move.NewText + " now (" + reason + ").");
            changes.Add(new MigrationChange
            {
              Section = move.Section, Key = move.Key,
              OldValue = move.OldText, NewValue = move.NewText, Reason = reason,
            });
          }
          if (changes.Count > 0) StartReport(changes);
        }
        else if (moves.Count > 0)
        {
          // Held back: the ledger keeps the old default for these, so that following the updated
          // defaults later still finds them untouched.
          foreach (PlannedMove move in moves)
            Plugin.LogInfo("[Update] [" + move.Section + "] " + move.Key + " = " + move.OldText + " was the default and the default is "
              + move.NewText + " now: kept because [0 - Master] FollowUpdatedDefaults = false.");
          ledgerRows = MigrationPlan.LedgerRowsHoldingBack(bound, moves);
        }
      }

      State.Version = thisVersion;
      SaveState();
      SaveConfig(config);
      try
      {
        string text = MigrationPlan.RenderLedger(PluginInfo.PLUGIN_NAME, thisVersion, ledgerRows, ledger, forgotten);
        Directory.CreateDirectory(Path.GetDirectoryName(LedgerPath));
        File.WriteAllText(LedgerPath, text);
      }
      catch (Exception ex)
      {
        Plugin.LogWarning("[Update] Could not write the shipped-defaults ledger: " + ex.Message);
      }
    }

    // The preset merge at startup changed dials the player never touched: they join this
    // start's report.
    public static void AddPresetChanges(List<MigrationChange> changes)
    {
      if (changes == null || changes.Count == 0) return;
      BackUpOnce();
      if (s_reportThisStart)
      {
        State.LastReport.AddRange(changes);
        State.NoticeTitle = UpdateTitle(State.LastReport.Count);
        State.NoticeDismissed = false;
        SaveState();
        RaiseNoticeChanged();
      }
      else
      {
        StartReport(changes);
      }
    }

    // A Test and Tune save: the values it wrote become the notice, with `backupFile` (empty for
    // none) as what Undo puts back.
    public static void RecordSave(string backupFile, List<MigrationChange> changes)
    {
      State.LastReport = changes != null ? new List<MigrationChange>(changes) : new List<MigrationChange>();
      State.ReportVersion = PluginInfo.PLUGIN_VERSION;
      State.BackupFile = backupFile ?? "";
      State.NoticeTitle = MigrationPlan.SaveNoticeTitle(State.LastReport.Count);
      State.NoticeDismissed = false;
      SaveState();
      RaiseNoticeChanged();
    }

    private static void StartReport(List<MigrationChange> changes)
    {
      s_reportThisStart = true;
      State.LastReport = new List<MigrationChange>(changes);
      State.ReportVersion = PluginInfo.PLUGIN_VERSION;
      State.BackupFile = s_backupThisStart ?? "";
      State.NoticeTitle = UpdateTitle(State.LastReport.Count);
      State.NoticeDismissed = false;
      SaveState();
      RaiseNoticeChanged();
    }

    private static string UpdateTitle(int count)
    {
      return "Updated to " + PluginInfo.PLUGIN_VERSION + ": " + count + (count == 1 ? " setting" : " settings")
        + " you never changed took the new values";
    }

    private static void RaiseNoticeChanged()
    {
      Action handler = NoticeChanged;
      if (handler != null) handler();
    }

    // The .cfg as it was before this start, written once per start before the first change;
    // the oldest backups beyond the kept number are deleted.
    private static void BackUpOnce()
    {
      if (s_backupThisStart != null || s_file == null || s_file.RawText.Length == 0) return;
      try
      {
        Directory.CreateDirectory(FolderPath);
        DateTime now = DateTime.Now;
        string name;
        int copy = 1;
        do name = MigrationPlan.BackupFileName(s_fileVersion, now, copy++);
        while (File.Exists(Path.Combine(FolderPath, name)));
        File.WriteAllText(Path.Combine(FolderPath, name), s_file.RawText);
        s_backupThisStart = name;
        if (s_reportThisStart && State.BackupFile.Length == 0) State.BackupFile = name;
        Plugin.LogInfo("[Update] The settings file was backed up to BepInEx/config/" + FolderName + "/" + name + ".");

        var files = new List<KeyValuePair<string, DateTime>>();
        foreach (string path in Directory.GetFiles(FolderPath))
          files.Add(new KeyValuePair<string, DateTime>(Path.GetFileName(path), File.GetLastWriteTimeUtc(path)));
        foreach (string doomed in MigrationPlan.BackupsToDelete(files, MigrationPlan.BackupsKept))
          File.Delete(Path.Combine(FolderPath, doomed));
      }
      catch (Exception ex)
      {
        Plugin.LogWarning("[Update] Could not back up the settings file: " + ex.Message);
      }
    }

    private static void SaveConfig(ConfigFile config)
    {
      try { config.Save(); }
      catch (Exception ex) { Plugin.LogWarning("[Update] Could not save the settings file: " + ex.Message); }
    }

    // Every bound setting with its type and default as the file writes them. The preset dials
    // (and the preset name) are decided by the preset merge, not by the default rule.
    private static List<SettingInfo> Bound(ConfigFile config)
    {
      var presetOwned = new HashSet<ConfigEntryBase>();
      foreach (FieldInfo field in typeof(PresetData).GetFields(BindingFlags.Instance | BindingFlags.Public))
      {
        FieldInfo cfg = typeof(GraphicsConfig).GetField(field.Name, BindingFlags.Public | BindingFlags.Static);
        var entry = cfg != null ? cfg.GetValue(null) as ConfigEntryBase : null;
        if (entry != null) presetOwned.Add(entry);
      }
      if (GraphicsConfig.CurrentPreset != null) presetOwned.Add(GraphicsConfig.CurrentPreset);

      var bound = new List<SettingInfo>();
      foreach (ConfigDefinition def in config.Keys)
      {
        ConfigEntryBase entry = config[def];
        bound.Add(new SettingInfo(def.Section, def.Key, entry.SettingType.Name,
          TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType),
          presetOwned.Contains(entry), MigrationRule.KindOf(entry.SettingType)));
      }
      return bound;
    }
  }
}
