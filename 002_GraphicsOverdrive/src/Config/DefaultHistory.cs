namespace GraphicsOverdrive.Config;

/// <summary>
/// The writer's knowledge about ITS OWN past defaults, for lines with no ledger entry and no "# Default value:" record.
/// </summary>
/// <remarks>
/// One row per setting whose shipped default this mod has changed. UntilVersion is the last build that wrote the OLD default; the
/// version that writes the new default is named in ChangedIn.
/// </remarks>
public static class DefaultHistory
{
    public const string ShippedDefaultsFile = "GraphicsOverdrive/shipped-defaults.cfg";

    public sealed class Row
    {
        public readonly string Section;
        public readonly string Key;
        public readonly string UntilVersion;
        public readonly string OldDefault;
        public readonly string ChangedIn;
        public Row(string section, string key, string untilVersion, string oldDefault, string changedIn = null)
        {
            Section = section;
            Key = key;
            UntilVersion = untilVersion;
            OldDefault = oldDefault;
            ChangedIn = changedIn;
        }
    }

    /// <summary>
    /// The version that replaced <paramref name="oldDefault"/> for the key: the latest readable ChangedIn among the rows with that old default
    /// (no case); null when there is none.
    /// </summary>
    public static string ChangedInFor(string section, string key, string oldDefault)
        => ChangedInFor(Rows, section, key, oldDefault);

    public static string ChangedInFor(System.Collections.Generic.IEnumerable<Row> rows, string section, string key, string oldDefault)
    {
        if (oldDefault == null) return null;
        Row best = null;
        foreach (var row in rows)
        {
            if (row.Section != section || row.Key != key) continue;
            // Rows without a readable ChangedIn are never chosen.
            if (string.IsNullOrEmpty(row.ChangedIn) || !CfgSnapshot.IsVersion(row.ChangedIn)) continue;
            // "False" matches a row whose old default is "false".
            if (!string.Equals(row.OldDefault, oldDefault, System.StringComparison.OrdinalIgnoreCase)) continue;
            if (best == null || CfgSnapshot.CompareVersions(row.ChangedIn, best.ChangedIn) > 0)
                best = row;
        }
        return best?.ChangedIn;
    }

    /// <summary>
    /// The default a build of <paramref name="version"/> shipped for the key: the old default of the row with the nearest UntilVersion at or
    /// above that version; null for no version or no such row.
    /// </summary>
    public static string DefaultShippedBy(string section, string key, string version)
        => DefaultShippedBy(Rows, section, key, version);

    public static string DefaultShippedBy(System.Collections.Generic.IEnumerable<Row> rows, string section, string key, string version)
    {
        if (string.IsNullOrEmpty(version)) return null;
        Row best = null;
        foreach (var row in rows)
        {
            if (row.Section != section || row.Key != key)
                continue;
            // A version equal to UntilVersion still counts as the old default's era.
            if (CfgSnapshot.CompareVersions(version, row.UntilVersion) > 0)
                continue; // that build has moved past the old default
            // For RayTracing, version 1.0.5 or "v1.1" gives "false", and 1.1.1 gives null. On a
            // tie, the earlier row stays.
            if (best == null || CfgSnapshot.CompareVersions(row.UntilVersion, best.UntilVersion) < 0)
                best = row; // nearest boundary: the default THAT build wrote
        }
        return best?.OldDefault;
    }

    /// <summary>
    /// Order carries no meaning, because selection compares versions. A row's ChangedIn should sort
    /// above its UntilVersion.
    /// </summary>
    public static readonly Row[] Rows =
    {
        new Row("Native", "RayTracing", "1.1.0", "false", "1.1.1"),
        new Row("6 - Resolution & AA", "TexturePackFit", "1.1.4", "Auto", "1.2.0"),
    };
}
