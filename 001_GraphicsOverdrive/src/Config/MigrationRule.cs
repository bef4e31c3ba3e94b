using System;
using System.Globalization;

namespace GraphicsOverdrive.Config
{
  /// <summary>
  /// Pure decisions over text: nothing here reads or writes the settings file.
  /// </summary>
  public static class MigrationRule
  {
    // What one value's comparison is rooted in.
    public enum ValueKind { Text, Boolean, Integer, Real, EnumName }

    // Numbers and booleans by their type name, text-like and missing types as text, and
    // enums, other and unknown types as names.
    public static ValueKind KindOf(string typeName)
    {
      switch (typeName)
      {
        case "Boolean": return ValueKind.Boolean;
        case "Byte": case "SByte": case "Int16": case "Int32": case "Int64":
        case "UInt16": case "UInt32": case "UInt64": return ValueKind.Integer;
        case "Decimal": case "Single": case "Double": return ValueKind.Real;
        case "String": case "Color": case "Vector2": case "Vector3": case "Vector4":
        // An entry without a type line compares exactly as written.
        case "Quaternion": case "": case null: return ValueKind.Text;
        default: return ValueKind.EnumName;
      }
    }

    // The same reading for a Type rather than a type name.
    public static ValueKind KindOf(System.Type type)
    {
      if (type == null) return ValueKind.Text;
      // IsEnum is checked first, so an enum that happens to be named like Color is still compared
      // as a name.
      return type.IsEnum ? ValueKind.EnumName : KindOf(type.Name);
    }

    // Whether two values are the same setting: a number compares as the number it parses
    // to, a name compares ignoring case, anything else is compared as written. Trimming is
    // safe because every kind reads its text through the same trim.
    public static bool SameValue(string a, string b, ValueKind kind)
    {
      if (a == null || b == null) return a == null && b == null;
      a = a.Trim();
      b = b.Trim();
      switch (kind)
      {
        case ValueKind.Boolean:
        case ValueKind.EnumName:
          return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        case ValueKind.Integer:
        {
          long x, y;
          if (long.TryParse(a, NumberStyles.Integer, CultureInfo.InvariantCulture, out x)
            && long.TryParse(b, NumberStyles.Integer, CultureInfo.InvariantCulture, out y))
            return x == y;
          // Text that does not fit a long, such as a UInt64 above its range, compares as written.
          return string.Equals(a, b, StringComparison.Ordinal);
        }
        case ValueKind.Real:
        {
          // A double print and a single parse of the same value differ past the
          // sixth digit; a value that watched them differ would count as a changed
          // setting and come back in the next report.
          double x, y;
          if (double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out x)
            && double.TryParse(b, NumberStyles.Float, CultureInfo.InvariantCulture, out y))
            return Math.Abs(x - y) <= Math.Max(1e-6, 1e-5 * Math.Max(Math.Abs(x), Math.Abs(y)));
          return string.Equals(a, b, StringComparison.Ordinal);
        }
        default:
          return string.Equals(a, b, StringComparison.Ordinal);
      }
    }

    // Replace the old default with the new one, keep anything that is not exactly the old
    // default, report back when the old default is not on record.
    public enum Outcome { Keep = 0, TakeNew = 1, NoBase = 2 }

    // `baseValue == null` means the old default is not on record and nothing may be
    // inferred; nearly everything else is Keep.
    public static Outcome Decide(string mine, string baseValue, string newValue, ValueKind kind)
    {
      // A missing base wins over every other input, even a missing value.
      if (baseValue == null) return Outcome.NoBase;
      if (mine == null || !SameValue(mine, baseValue, kind)) return Outcome.Keep;

      // A new default that equals the old one changes nothing, so nothing is written.
      if (SameValue(newValue, baseValue, kind)) return Outcome.Keep;
      return Outcome.TakeNew;
    }

    // The default the ledger records for a setting, unless the file comes from a newer
    // build than the ledger; else the default the file itself recorded; else the default
    // the plugin's history says the file's (or the ledger's) version shipped.
    public static string BaseFor(string section, string key, CfgSnapshot ledger, CfgSnapshot cfg)
    {
      CfgSnapshot.Entry e;
      bool ledgerIsStale = ledger != null && cfg != null && cfg.PluginVersion != null
        && ledger.PluginVersion != null
        && CfgSnapshot.CompareVersions(cfg.PluginVersion, ledger.PluginVersion) < 0;
      // The ledger is passed over only when both versions are known and the file's version is
      // older than the ledger's. An unknown version on either side keeps the ledger in use.
      if (ledger != null && !ledgerIsStale && ledger.TryGet(section, key, out e)) return e.Value;
      if (cfg != null && cfg.TryGet(section, key, out e) && e.RecordedDefault != null) return e.RecordedDefault;

      // Falls back to the ledger's version when the file names none, and to null when neither
      // does.
      string at = cfg != null && cfg.PluginVersion != null ? cfg.PluginVersion : (ledger != null ? ledger.PluginVersion : null);
      return DefaultHistory.DefaultShippedBy(section, key, at);
    }
  }
}
