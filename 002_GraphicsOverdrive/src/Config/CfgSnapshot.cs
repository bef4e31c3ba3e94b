namespace GraphicsOverdrive.Config;

/// <summary>
/// The cfg file as the writer wrote it, parsed tolerantly: the writer's "# Default value:"/"# Setting type:" annotations ride along with each entry, so
/// a later version can see what the previous one offered as default. The header names the plugin and the version that wrote the file.
/// </summary>
/// <remarks>
/// <see cref="Parse"/> is pure: it takes the file's TEXT. Tolerance is the point: a cfg the user has ruined (broken brackets, stray "=", a deleted header) must cost nothing
/// worse than no history -- parsing skips what it does not understand, and an empty snapshot behaves like a missing file.
/// </remarks>
public sealed class CfgSnapshot
{
    /// <summary>One key: the section and setting the writer used as the id, plus the annotations of ITS OWN line (null when the file has none there).</summary>
    public sealed class Entry
    {
        public string Section;
        public string Key;
        /// <summary>The value as written, after the "=".</summary>
        public string Value;
        /// <summary>The "# Default value:" text of this entry's line, or null when it had none.</summary>
        public string RecordedDefault;
        /// <summary>The "# Setting type:" text of its line, or null.</summary>
        public string TypeName;
        /// <summary>1-based line number.</summary>
        public int Line;
    }

    public string PluginName { get; private set; }
    public string PluginVersion { get; private set; }
    public System.Collections.Generic.IReadOnlyList<Entry> Entries => m_entries;
    public bool IsEmpty => m_entries.Count == 0;
    /// <summary>
    /// This is true once any entry had a "# Default value:" line in its own block.
    /// </summary>
    public bool HasRecordedDefaults { get; private set; }

    public static CfgSnapshot Load(string path)
    {
        try
        {
            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) return new CfgSnapshot();
            return Parse(System.IO.File.ReadAllText(path)); // a leading BOM, if any, is removed by Parse
        }
        catch (System.Exception)
        {
            return new CfgSnapshot(); // tolerated: a file that cannot be read or parsed has no history
        }
    }

    private readonly System.Collections.Generic.List<Entry> m_entries = new System.Collections.Generic.List<Entry>();
    /// <summary>
    /// Sections and keys are case-sensitive: "[A] k" and "[a] k" are two entries.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, Entry> m_index = new System.Collections.Generic.Dictionary<string, Entry>(System.StringComparer.Ordinal);
    /// <summary>
    /// The file's text, whole and untouched (without a leading BOM). Empty for a missing/unreadable file.
    /// </summary>
    public string RawText { get; private set; } = "";
    private const string HeaderPrefix = "## Settings file was created by plugin ";
    private const string DefaultPrefix = "# Default value:";
    private const string TypePrefix = "# Setting type:";

    /// <summary>Reads the file's text: entries with their record, and the header's plugin name and version.</summary>
    public static CfgSnapshot Parse(string text)
    {
        var snapshot = new CfgSnapshot();
        if (string.IsNullOrEmpty(text)) return snapshot;
        if (text[0] == '\uFEFF') text = text.Substring(1); // a BOM would glue itself to the first line and ruin that line's recognition
        snapshot.RawText = text;
        var section = "";
        string pendingDefault = null, pendingType = null;
        // Both CRLF and a lone CR become LF, so Line counts the same under every line ending.
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            var raw = lines[i];
            var line = raw.Trim();
            // A blank line ends an annotation block. A default above a blank line never reaches
            // the setting below it.
            if (line.Length == 0) { pendingDefault = null; pendingType = null; continue; }
            if (line.StartsWith("#", System.StringComparison.Ordinal))
            {
                // A header line may appear anywhere, and a later one overwrites the name and a
                // found version.
                if (line.StartsWith(HeaderPrefix, System.StringComparison.Ordinal))
                    snapshot.ReadHeader(line.Substring(HeaderPrefix.Length).Trim());
                else if (line.StartsWith(DefaultPrefix, System.StringComparison.Ordinal))
                    pendingDefault = line.Substring(DefaultPrefix.Length).Trim();
                else if (line.StartsWith(TypePrefix, System.StringComparison.Ordinal))
                    pendingType = line.Substring(TypePrefix.Length).Trim();
                // Any other comment (description, "# Acceptable values", the header's own rest lines) has no state
                continue;
            }
            // A "[" line without a closing "]" is not a section. Without "=" it is ignored.
            if (line.StartsWith("[", System.StringComparison.Ordinal) && line.EndsWith("]", System.StringComparison.Ordinal))
            { section = line.Substring(1, line.Length - 2); pendingDefault = null; pendingType = null; continue; }
            // The line splits at the first "=", so "a = b=c" gives key "a" and value "b=c". A
            // non-comment line without "=" keeps pending annotations for the next entry.
            var eq = line.IndexOf('=');
            if (eq >= 0)
            {
                var key = line.Substring(0, eq).Trim();
                var value = line.Substring(eq + 1).Trim();
                var id = Id(section, key);
                // A repeated (section, key) keeps its first position in Entries. The last line's
                // value, annotations and line number replace the earlier ones.
                if (!snapshot.m_index.TryGetValue(id, out var entry))
                {
                    entry = new Entry { Section = section, Key = key };
                    snapshot.m_index[id] = entry;
                    snapshot.m_entries.Add(entry);
                }
                entry.Value = value;
                entry.RecordedDefault = pendingDefault; // each line belongs to ITS own annotations
                entry.TypeName = pendingType;
                entry.Line = i + 1;
                if (pendingDefault != null) snapshot.HasRecordedDefaults = true;
                // Annotations answer exactly one line
                pendingDefault = null; pendingType = null;
            }
        }
        return snapshot;
    }

    /// <summary>The entry behind (section, key); false when there is none.</summary>
    public bool TryGet(string section, string key, out Entry entry) => m_index.TryGetValue(Id(section, key), out entry);

    /// <summary>
    /// The value of (section, key) as written; null when the key is absent.
    /// </summary>
    public string GetValue(string section, string key) => TryGet(section, key, out var entry) ? entry.Value : null;

    /// <summary>
    /// "1.1.1" vs "1.1.9": -1/0/+1. Lenient like the header: "v1.2" is 1.2. Versions that cannot be read compare equal to each other,
    /// and a version that HAS numbers compares above one that cannot be read at all.
    /// </summary>
    public static int CompareVersions(string a, string b)
    {
        var pa = ParseVersion(a);
        var pb = ParseVersion(b);
        // An unreadable version sorts below any readable one: ("dev", "0.1") gives -1.
        if (pa is null || pb is null)
            return pa is null ? (pb is null ? 0 : -1) : 1;
        // Missing parts count as 0, so "1.2" equals "1.2.0".
        int length = System.Math.Max(pa.Length, pb.Length);
        for (int i = 0; i < length; i++)
        {
            int x = i < pa.Length ? pa[i] : 0;
            int y = i < pb.Length ? pb[i] : 0;
            if (x != y) return x < y ? -1 : 1;
        }
        return 0;
    }

    /// <summary>True when the string has numbers a version can be read from (ParseVersion not null).</summary>
    public static bool IsVersion(string v) => ParseVersion(v) is not null;

    /// <summary>A version's numbers: "1.1.4" -> {1, 1, 4}; a leading "v" is ignored ("v3" reads as 3), other symbols stop a number; null for a version nothing can be read from (empty, " ", "dev").</summary>
    private static int[] ParseVersion(string v)
    {
        if (string.IsNullOrEmpty(v)) return null;
        v = v.Trim();
        // Only one leading "v" or "V" is dropped.
        if (v.StartsWith("v", System.StringComparison.OrdinalIgnoreCase)) v = v.Substring(1);
        var parts = v.Split('.');
        var result = new int[parts.Length];
        for (int i = 0; i < parts.Length; i++)
        {
            int p = 0;
            while (p < parts[i].Length && char.IsDigit(parts[i][p])) p++;
            // "beta" gives null. "1.2.beta" and "1.2rc3" both give {1, 2}, and "1.10" gives {1,
            // 10}, which is above "1.9".
            if (p == 0) return i == 0 ? (int[])null : Trim(result, i);
            // "1234567890" reads as 123456789.
            result[i] = int.Parse(parts[i].Substring(0, System.Math.Min(p, 9))); // at most nine digits, so the number fits an int
            if (p < parts[i].Length) return Trim(result, i + 1);
        }
        return result;
    }

    private static int[] Trim(int[] a, int length)
    {
        var b = new int[length];
        System.Array.Copy(a, b, length);
        return b;
    }

    /// <summary>"Graphics Overdrive 1.1.2" -> name and version; a header without a version that starts with a digit keeps the whole line as the name.</summary>
    private void ReadHeader(string rest)
    {
        // The version is the last word, so "Graphics Overdrive 1.1.2" gives the name "Graphics
        // Overdrive". With no space, or only a leading one, the whole rest is the name and the
        // version stays unset.
        var space = rest.LastIndexOf(' ');
        if (space <= 0)
        {
            PluginName = rest;
            return;
        }
        var version = rest.Substring(space + 1);
        // The stored version loses its "v", so "GraphicsOverdrive v1.2.0" stores "1.2.0".
        if (version.StartsWith("v", System.StringComparison.OrdinalIgnoreCase)) version = version.Substring(1);
        if (version.Length > 0 && char.IsDigit(version[0]))
        {
            PluginName = rest.Substring(0, space).Trim();
            PluginVersion = version;
        }
        else
        {
            PluginName = rest;
        }
    }

    // The index key: "<section>\u0001<key>"; \u0001 cannot appear in a section/key typed inside a cfg
    private static string Id(string section, string key) => section + "\u0001" + key;
}

/// <summary>
/// Whether a cfg line should take a new default. <see cref="SameValue"/> compares what the text MEANT, per type, not what it looks like:
/// "1" and "1.000" are the same real value; where the type is text or unknown, identical text is the only kind of "same".
/// </summary>
public static class MigrationRule
{
    /// <summary>How much noise the comparison may absorb for one entry: edge whitespace always, more per kind.</summary>
    public enum ValueKind
    {
        Text, // String values (and no type): the text itself, up to edge whitespace
        Boolean, // bool: the word, no case
        Integer, // numbers without a fraction: the number
        Real, // float, double, other decimal numbers: the number, floating point tolerance
        EnumName, // enums by name: the word, no case
    }

    /// <summary>What the "# Setting type:" annotation names: known number, bool and text types by name; no annotation is text; any other name is an enum.</summary>
    public static ValueKind KindOf(string typeName)
    {
        // Names are matched exactly and case-sensitively. Any name not listed, including an
        // unfamiliar .NET type, is compared as an enum word without case.
        switch (typeName)
        {
            case "Boolean":
                return ValueKind.Boolean;
            case "Byte":
            case "SByte":
            case "Int16":
            case "Int32":
            case "Int64":
            case "UInt16":
            case "UInt32":
            case "UInt64":
                return ValueKind.Integer;
            case "Decimal":
            case "Single":
            case "Double":
                return ValueKind.Real;
            case null:
            case "String":
            case "Color":
            case "Vector2":
            case "Vector3":
            case "Vector4":
            case "Quaternion":
            case "":
                return ValueKind.Text;
        }
        return ValueKind.EnumName;
    }

    /// <summary>The kind for a .NET type: enums by name, otherwise by the type's name.</summary>
    public static ValueKind KindOf(System.Type type)
    {
        if (type is null) return ValueKind.Text;
        // IsEnum goes first, so an enum type named "Color" or "String" is still compared by name
        // without case.
        if (type.IsEnum) return ValueKind.EnumName;
        return KindOf(type.Name);
    }

    /// <summary>True when the two cfg texts mean the same VALUE for a setting of that kind. Null texts only equal null (a missing entry against a present one is always a change).</summary>
    public static bool SameValue(string a, string b, ValueKind kind)
    {
        if (a == null || b == null) return a == null && b == null;
        a = a.Trim();
        b = b.Trim();
        switch (kind)
        {
            case ValueKind.Boolean:
            case ValueKind.EnumName:
                return string.Equals(a, b, System.StringComparison.OrdinalIgnoreCase);
            case ValueKind.Integer:
            {
                // NumberStyles.Integer allows a sign and leading zeros, so "+007" equals "7". A
                // UInt64 above long.MaxValue falls back to exact text.
                if (long.TryParse(a, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var x)
                    && long.TryParse(b, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var y))
                    return x == y;
                return string.Equals(a, b, System.StringComparison.Ordinal); // an integer setting with an unreadable value: never equal to a different text
            }
            case ValueKind.Real:
            {
                // The tolerance is 1e-6 absolute or 1e-5 relative, whichever is larger. For
                // example, 1 and 1.000001 are the same, and 1000 and 1000.005 are too (0.005 ≤
                // 0.01). "1e3" equals "1000", but NaN never equals anything.
                if (double.TryParse(a, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var x)
                    && double.TryParse(b, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var y))
                    return System.Math.Abs(x - y) <= System.Math.Max(1e-6, 1e-5 * System.Math.Max(System.Math.Abs(x), System.Math.Abs(y)));
                return string.Equals(a, b, System.StringComparison.Ordinal);
            }
        }
        return string.Equals(a, b, System.StringComparison.Ordinal); // Text and unknown: the text, unchanged in meaning even by case
    }

    /// <summary>
    /// NoBase when there is no base value; TakeNew only when the user's line still holds the base and the new default differs from it; Keep otherwise.
    /// </summary>
    public static Outcome Decide(string mine, string baseValue, string newValue, ValueKind kind)
    {
        if (baseValue == null) return Outcome.NoBase;
        // With Real values, mine "1", base "1.000" and new "2" give TakeNew. A missing line, an
        // edited value, or an unchanged default all give Keep.
        if (mine == null || !SameValue(mine, baseValue, kind) || SameValue(newValue, baseValue, kind)) return Outcome.Keep;
        return Outcome.TakeNew;
    }

    /// <summary>What the comparison finds for one setting: keep the line as it is, take the new default for it, or keep it because there is no base value to compare with.</summary>
    public enum Outcome
    {
        Keep,
        TakeNew,
        /// <summary>No base value to compare with: the line is kept.</summary>
        NoBase,
    }

    /// <summary>
    /// base = the ledger's value for the key, unless the cfg's header version is older than the ledger's; else the cfg's own
    /// "# Default value:" record; else what <see cref="DefaultHistory"/> says the era's version shipped (the cfg's header version, else the
    /// ledger's); else null.
    /// </summary>
    public static string BaseFor(string section, string key, CfgSnapshot ledger, CfgSnapshot cfg)
    {
        // When the cfg's header version is older than the ledger's, the ledger is skipped. A cfg
        // version of "dev" against "1.2" counts as older.
        bool sessionIsStranded = ledger is not null && cfg is not null && cfg.PluginVersion is not null && ledger.PluginVersion is not null
            && CfgSnapshot.CompareVersions(cfg.PluginVersion, ledger.PluginVersion) < 0;
        if (ledger is not null && !sessionIsStranded && ledger.TryGet(section, key, out var entry)) return entry.Value;
        if (cfg is not null && cfg.TryGet(section, key, out var sessionEntry) && sessionEntry.RecordedDefault is not null)
            return sessionEntry.RecordedDefault;
        // DefaultHistory is looked up by the cfg's header version, falling back to the ledger's
        // when the cfg has none.
        var eraVersion = cfg?.PluginVersion ?? ledger?.PluginVersion;
        return DefaultHistory.DefaultShippedBy(section, key, eraVersion);
    }
}
