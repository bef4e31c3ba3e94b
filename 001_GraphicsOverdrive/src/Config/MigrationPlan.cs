using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Configuration;

namespace GraphicsOverdrive.Config
{
  // Everything the change notice reports and the next run finishes, computed from data
  // alone.
  public static class MigrationPlan
  {
    // Backups kept in the plugin directory, newest first. Files that do not carry the
    // backup name are not counted.
    public const int BackupsKept = 5;

    // Every backup file is named this and nothing else, which is what makes the ones the
    // plugin may delete identifiable without looking inside them.
    public const string BackupPrefix = "com.weldevex.graphicsoverdrive.";

    // The bound settings whose value the file holds and the rule decides. A setting this
    // does not send anywhere is absent, never present with the raw text: its entry already
    // runs through the code's own migration and will be rewritten from them, and copying
    // the old file's text across would re-plant the value 1.2.0 threw away.
    public static List<PlannedMove> NonPresetMoves(IEnumerable<SettingInfo> bound, CfgSnapshot cfg, CfgSnapshot ledger)
    {
      var moves = new List<PlannedMove>();
      if (bound == null || cfg == null) return moves;
      foreach (var s in bound)
      {
        if (s.Skip) continue;
        var mine = cfg.GetValue(s.Section, s.Key);
        if (mine == null) continue;
        var baseValue = MigrationRule.BaseFor(s.Section, s.Key, ledger, cfg);
        if (MigrationRule.Decide(mine, baseValue, s.DefaultText, s.Kind) != MigrationRule.Outcome.TakeNew) continue;
        moves.Add(new PlannedMove
        {
          Section = s.Section, Key = s.Key,
          OldText = mine, BaseText = baseValue, NewText = s.DefaultText,
          ChangedIn = DefaultHistory.ChangedInFor(s.Section, s.Key, baseValue),
        });
      }
      return moves;
    }

    // The rows a test recorded for what the setup would write, with the rows the setup
    // then holds back on the original's text. That text is what the file still says, and
    // what the file says is the only base the next run's rule can be shown to reach on a
    // clean ledger. `bound` is left unchanged.
    public static List<SettingInfo> LedgerRowsHoldingBack(IEnumerable<SettingInfo> bound, IEnumerable<PlannedMove> heldBack)
    {
      var held = new Dictionary<string, PlannedMove>(StringComparer.Ordinal);
      if (heldBack != null) foreach (var m in heldBack) held[Id(m.Section, m.Key)] = m;
      var rows = new List<SettingInfo>();
      if (bound == null) return rows;
      foreach (var s in bound)
      {
        PlannedMove move;
        rows.Add(held.TryGetValue(Id(s.Section, s.Key), out move) && move.BaseText != null
          ? new SettingInfo(s.Section, s.Key, s.TypeName, move.BaseText, s.Skip, s.Kind)
          : s);
      }
      return rows;
    }

    // "default changed in 1.2.0": the version in which the default the file records first
    // gave the setting a different value, and never later than this build's version.
    public static string ReasonFor(PlannedMove move, string thisVersion)
    {
      var reasonVersion = thisVersion;
      if (move != null && CfgSnapshot.IsVersion(move.ChangedIn)
        && (!CfgSnapshot.IsVersion(thisVersion) || CfgSnapshot.CompareVersions(move.ChangedIn, thisVersion) <= 0))
        reasonVersion = move.ChangedIn;
      return "default changed in " + reasonVersion;
    }

    // The older of the two recorded versions, or the one that is readable. A file that
    // names only this very build, with no state version and no ledger beside it, cannot
    // be placed and gives no version.
    public static string FileVersion(string cfgVersion, string stateVersion, string thisVersion = null, bool hasLedger = true)
    {
      bool cfgValid = CfgSnapshot.IsVersion(cfgVersion);
      bool stateValid = CfgSnapshot.IsVersion(stateVersion);
      string best = cfgValid && stateValid
        ? (CfgSnapshot.CompareVersions(cfgVersion, stateVersion) <= 0 ? cfgVersion : stateVersion)
        : (cfgValid ? cfgVersion : (stateValid ? stateVersion : null));
      if (!stateValid && !hasLedger && cfgValid && thisVersion != null
        && CfgSnapshot.CompareVersions(cfgVersion, thisVersion) == 0)
        return null;
      return best;
    }

    // The report is always current or absent, and absent includes a damaged header: a
    // file that cannot place the version is not worth a line that changes between looks.
    public static bool ReportIsWaiting(bool hasReport, string reportVersion, bool dismissed, string thisVersion)
    {
      return hasReport && !dismissed
        && CfgSnapshot.IsVersion(reportVersion)
        && !(CfgSnapshot.CompareVersions(reportVersion, thisVersion) < 0);
    }

    // The title of the notice shown after a save.
    public static string SaveNoticeTitle(int count)
    {
      return "Test and Tune saved " + count.ToString(CultureInfo.InvariantCulture) + (count == 1 ? " setting" : " settings");
    }

    // Whether a session file records a session that has not finished yet.
    public static bool SessionMayTakeStart(string sessionFileText)
    {
      if (string.IsNullOrEmpty(sessionFileText)) return false;
      var match = Regex.Match(sessionFileText, "\"State\"\\s*:\\s*\"([^\"]*)\"");
      if (!match.Success) return false;
      var state = match.Groups[1].Value;
      return state == "pending" || state == "restarting" || state == "running";
    }

    public static bool IsNewer(string a, string b)
    {
      return CfgSnapshot.IsVersion(a) && CfgSnapshot.CompareVersions(a, b) > 0;
    }

    // The newest recorded version that is newer than this build, or null when none is.
    public static string NewerThanThisBuild(string thisVersion, string cfgVersion, string stateVersion)
    {
      string newest = null;
      if (IsNewer(cfgVersion, thisVersion)) newest = cfgVersion;
      if (IsNewer(stateVersion, thisVersion)
        && (newest == null || CfgSnapshot.CompareVersions(stateVersion, newest) > 0))
        newest = stateVersion;
      return newest;
    }

    // The ledger: the default of every bound setting, then every entry the previous ledger
    // held that is neither bound now nor forgotten, grouped by section in ordinal order.
    public static string RenderLedger(string pluginName, string version, IEnumerable<SettingInfo> bound, CfgSnapshot previous, ICollection<string> forgotten)
    {
      var sections = new SortedDictionary<string, List<string[]>>(StringComparer.Ordinal);
      var seen = new HashSet<string>(StringComparer.Ordinal);
      if (bound != null)
        foreach (var s in bound)
          if (seen.Add(Id(s.Section, s.Key))) Add(sections, s.Section, s.Key, s.TypeName, s.DefaultText);
      if (previous != null)
      {
        foreach (var e in previous.Entries)
        {
          var id = Id(e.Section, e.Key);
          if (seen.Contains(id)) continue;
          if (forgotten != null && forgotten.Contains(id)) continue;
          seen.Add(id);
          Add(sections, e.Section, e.Key, e.TypeName, e.Value);
        }
      }

      var text = new StringBuilder();
      text.Append("## Settings file was created by plugin ").Append(pluginName).Append(" v").Append(version).Append('\n');
      text.Append("## The defaults this version ships, rewritten at every start. The update rule reads them to tell a value you changed from one you never touched. Do not edit.\n");
      foreach (var section in sections)
      {
        text.Append('\n').Append('[').Append(section.Key).Append("]\n");
        foreach (var row in section.Value)
        {
          text.Append('\n');
          if (!string.IsNullOrEmpty(row[1])) text.Append("# Setting type: ").Append(row[1]).Append('\n');
          text.Append(row[0]).Append(" = ").Append(row[2]).Append('\n');
        }
      }
      return text.ToString();
    }

    private static void Add(SortedDictionary<string, List<string[]>> sections, string section, string key, string typeName, string value)
    {
      List<string[]> rows;
      if (!sections.TryGetValue(section, out rows)) sections[section] = rows = new List<string[]>();
      rows.Add(new[] { key, typeName, value ?? "" });
    }

    public static string Id(string section, string key)
    {
      return section + "\u0001" + key;
    }

    // The backup's name: the prefix, the file's version with anything unsafe replaced,
    // the time it was taken, and a copy number when more than one is taken that second.
    public static string BackupFileName(string fileVersion, DateTime when, int copy = 1)
    {
      var versionPart = "unknown";
      if (CfgSnapshot.IsVersion(fileVersion))
      {
        var safe = new StringBuilder();
        var trimmed = fileVersion.Trim();
        for (int i = 0; i < trimmed.Length; i++)
        {
          char ch = trimmed[i];
          safe.Append((char.IsLetterOrDigit(ch) && ch < 128) || ch == '.' || ch == '-' ? ch : '_');
        }
        versionPart = safe.ToString();
      }
      return BackupPrefix + versionPart + "-" + when.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)
        + (copy > 1 ? "-" + copy.ToString(CultureInfo.InvariantCulture) : "") + ".cfg";
    }

    // The backups beyond the newest `keep`, newest first by time and then by name; files
    // without the backup name are never listed.
    public static List<string> BackupsToDelete(IEnumerable<KeyValuePair<string, DateTime>> files, int keep)
    {
      var backups = new List<KeyValuePair<string, DateTime>>();
      foreach (var f in files)
        if (f.Key.StartsWith(BackupPrefix, StringComparison.Ordinal) && f.Key.EndsWith(".cfg", StringComparison.OrdinalIgnoreCase))
          backups.Add(f);
      backups.Sort((x, y) =>
      {
        int byTime = y.Value.CompareTo(x.Value);
        return byTime == 0 ? string.CompareOrdinal(y.Key, x.Key) : byTime;
      });
      var doomed = new List<string>();
      for (int i = Math.Max(0, keep); i < backups.Count; i++) doomed.Add(backups[i].Key);
      return doomed;
    }
  }

  // One bound setting as the rule sees it: where it is, the type the file names, the default
  // this build writes, whether the rule leaves it to another path, and how its values compare.
  public sealed class SettingInfo
  {
    public readonly string Section;
    public readonly string Key;
    public readonly string TypeName;
    public readonly string DefaultText;
    public readonly bool Skip;
    public readonly MigrationRule.ValueKind Kind;

    public SettingInfo(string section, string key, string typeName, string defaultText, bool skip, MigrationRule.ValueKind kind)
    {
      Section = section;
      Key = key;
      TypeName = typeName;
      DefaultText = defaultText;
      Skip = skip;
      Kind = kind;
    }
  }

  // A setting the rule moves to the new default: the file's text, the default it was compared
  // with, the new default, and the version that changed it.
  public sealed class PlannedMove
  {
    public string Section;
    public string Key;
    public string OldText;
    public string BaseText;
    public string NewText;
    public string ChangedIn;
  }
}
