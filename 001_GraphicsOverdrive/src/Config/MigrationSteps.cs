using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace GraphicsOverdrive.Config
{
  // One thing that happens to the file when it is written from an older build than the
  // one being run. A step runs once per file it is about, in the order the plugin defines
  // it.
  public sealed class MigrationStep
  {
    public readonly string Id;

    // The version of the build that changes what the file says: a file written by that
    // version or a later one already has the change and does not get the step.
    public readonly string IntroducedIn;
    public readonly Action<MigrationContext> Apply;
    public MigrationStep(string id, string introducedIn, Action<MigrationContext> apply)
    {
      Id = id;
      IntroducedIn = introducedIn;
      Apply = apply;
    }
  }

  // The steps, each one saying why it exists. A step that finds nothing to change in a
  // file is not an error.
  public static class MigrationSteps
  {
    // The steps a file a given build wrote still needs: all of them when the version
    // cannot be read, else only those introduced after it.
    public static List<MigrationStep> StepsFor(string fileVersion)
    {
      var steps = new List<MigrationStep>();
      foreach (var step in All)
        if (!CfgSnapshot.IsVersion(fileVersion) || CfgSnapshot.CompareVersions(step.IntroducedIn, fileVersion) > 0) steps.Add(step);
      return steps;
    }

    /// <summary>
    /// Array order is run order.
    /// </summary>
    public static readonly IReadOnlyList<MigrationStep> All = new MigrationStep[]
    {
      new MigrationStep(
        id: "drop-terrain-displacement-scale",
        introducedIn: "1.2.0",
        apply: c => c.DropOrphan("8 - Water, Terrain & Atmosphere", "TerrainDisplacementScale",
          "it was removed in 1.1.1")),

      // Test switches earlier builds wrote and 1.2.0 removed.
      new MigrationStep(
        id: "drop-diagnostic-switches",
        introducedIn: "1.2.0",
        apply: c =>
        {
          // The last argument only feeds the log line.
          c.DropOrphan("Native", "FrameGenUprightInputs", "the test switch was removed in 1.2.0");
          c.DropOrphan("Native", "FrameGenOldDepthCopy", "the test switch was removed in 1.2.0");
          c.DropOrphan("Native", "FrameGenPlayerMotionVectors", "the test switch was removed in 1.2.0");
          c.DropOrphan("Native Scaler", "DiagnosticFlipMotionX", "the test switch was removed in 1.2.0");
          c.DropOrphan("Native Scaler", "DiagnosticFlipMotionY", "the test switch was removed in 1.2.0");
        }),
    };
  }

  // What a step runs against: the file being written, what it says now, and the one
  // ConfigFile call each piece of work about the file is built from.
  public sealed class MigrationContext
  {
    public readonly ConfigFile Config;
    public readonly CfgSnapshot Snapshot;
    private bool m_touched;

    public MigrationContext(ConfigFile config, CfgSnapshot snapshot)
    {
      Config = config;
      Snapshot = snapshot ?? new CfgSnapshot();
    }

    // Receives one line for every change a step makes.
    public Action<string> Log = delegate { };

    // Fires once, when the first step does something; a file no step changes never
    // fires it.
    public Action BeforeFirstChange = delegate { };
    public readonly HashSet<string> Forgotten = new HashSet<string>(StringComparer.Ordinal);

    public bool Touched { get { return m_touched; } }

    private void Touch()
    {
      // Later changes do not fire BeforeFirstChange again.
      if (m_touched) return;
      m_touched = true;
      BeforeFirstChange();
    }

    // Removes a setting this version no longer ships, with the value the file gave it.
    public bool DropOrphan(string section, string key, string why = null)
    {
      // Only a name the file actually holds, and that no earlier step removed, can be dropped.
      if (Snapshot.GetValue(section, key) == null) return false;
      if (Forgotten.Contains(MigrationPlan.Id(section, key))) return false;
      var def = new ConfigDefinition(section, key);

      // A name this code binds is never dropped.
      if (Config.ContainsKey(def)) return false;

      // Fires before the binding changes, so BeforeFirstChange still sees the config as it was.
      Touch();

      Unbind(def);
      // Recorded in the Id form that RenderLedger skips by, so a second drop does nothing.
      Forgotten.Add(MigrationPlan.Id(section, key));
      Log("Removed the unused setting [" + section + "] " + key + (string.IsNullOrEmpty(why) ? "." : " (" + why + ")."));
      return true;
    }

    // The value the file gave under an old name moves to where the setting now is, through
    // `convert` when one is given. A file with both the old and the new name keeps the
    // value the new name gives.
    public bool RenameKey(string oldSection, string oldKey, ConfigEntryBase newEntry, Func<string, string> convert = null)
    {
      string old = Snapshot.GetValue(oldSection, oldKey);
      if (old == null || newEntry == null) return false;
      if (Forgotten.Contains(MigrationPlan.Id(oldSection, oldKey))) return false;
      var def = newEntry.Definition;
      // Same place means there is nothing to move.
      if (def.Section == oldSection && def.Key == oldKey) return false;

      Touch();

      CfgSnapshot.Entry existing;
      // When the new name is already in the file, its value wins; the old name is still dropped.
      if (!Snapshot.TryGet(def.Section, def.Key, out existing))
      {
        string moved = convert != null ? convert(old) : old;
        // A null from convert leaves the new entry as it is.
        if (moved != null) newEntry.SetSerializedValue(moved);
        Log("Your value of [" + oldSection + "] " + oldKey + " moved to [" + def.Section + "] " + def.Key + ".");
      }
      // If the old name is still bound it stays, yet this call still reports a change.
      DropOrphan(oldSection, oldKey);
      return true;
    }

    // Maps a setting whose name and place are right but whose value spelling moved: a
    // value the file gives that matches one of `map`'s keys, ignoring case, now reads as
    // that key's value. A value already at the mapped spelling, or one the map does not
    // name, is left as the file gave it.
    public bool MapEnumValue(ConfigEntryBase entry, IDictionary<string, string> map)
    {
      if (entry == null || map == null) return false;
      string old = Snapshot.GetValue(entry.Definition.Section, entry.Definition.Key);
      if (old == null) return false;
      string moved = null;
      foreach (var pair in map)
        if (string.Equals(pair.Key, old.Trim(), StringComparison.OrdinalIgnoreCase)) { moved = pair.Value; break; }
      if (moved == null) return false;
      // Compared with the entry's current value, not the file text, so an entry already set to the
      // mapped spelling counts as no change.
      if (string.Equals(entry.GetSerializedValue(), moved, StringComparison.OrdinalIgnoreCase)) return false;

      Touch();

      entry.SetSerializedValue(moved);
      Log("Your value " + old.Trim() + " of [" + entry.Definition.Section + "] " + entry.Definition.Key + " is now called " + moved + ".");
      return true;
    }

    // Removing the binding is what makes the *next* save come out without the setting;
    // saving is left to the caller.
    private void Unbind(ConfigDefinition def)
    {
      // Bind would otherwise write the file mid-migration. The flag is restored even if Bind or
      // Remove throws.
      bool saveOnChange = Config.SaveOnConfigSet;
      Config.SaveOnConfigSet = false;
      try
      {
        // Bound first, with an empty value, so that Remove has an entry to take out.
        Config.Bind(def, "", (ConfigDescription)null);
        Config.Remove(def);
      }
      finally
      {
        Config.SaveOnConfigSet = saveOnChange;
      }
    }
  }
}
