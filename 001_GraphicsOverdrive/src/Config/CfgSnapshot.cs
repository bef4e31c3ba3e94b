/*
 * Reads BepInEx-style .cfg text once into an ordered list of settings plus a lookup by section and
 * key, and compares dotted version strings. Load wraps the file read and falls back to an empty
 * snapshot on any exception. Parse walks the lines in order, carrying the current section and any
 * '# Default value:' or '# Setting type:' comment forward until the next setting uses them. Each
 * setting goes into both m_entries, in file order, and m_index, keyed by Id; TryGet and GetValue
 * read m_index. CompareVersions and IsVersion share ParseVersion, which turns a string into
 * integer components.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace GraphicsOverdrive.Config
{
    /// <summary>
    /// A parsed snapshot of a BepInEx .cfg file, read once.
    /// </summary>
    public sealed class CfgSnapshot
    {
        /// <summary>
        /// m_entries and m_index hold the same Entry objects, so a change made through one list is
        /// seen through the other.
        /// </summary>
        public sealed class Entry
        {
            public string Section;
            public string Key;
            public string Value;
            /// <summary>
            /// Null when no default comment came between the previous blank, section or setting
            /// line and this setting.
            /// </summary>
            public string RecordedDefault;
            public string TypeName;
            public int Line;            // 1-based line number in the original text
        }

        private const string HeaderPrefix = "## Settings file was created by plugin ";
        private const string DefaultPrefix = "# Default value:";
        private const string TypePrefix = "# Setting type:";

        /// <summary>
        /// Holds the text with any leading byte order mark removed and its line endings unchanged;
        /// stays empty when there was no text to parse.
        /// </summary>
        public string RawText { get; private set; } = "";
        public string PluginName { get; private set; }
        public string PluginVersion { get; private set; }
        public IReadOnlyList<Entry> Entries => m_entries;
        public bool IsEmpty => m_entries.Count == 0;
        /// <summary>
        /// True once any setting line had a pending default, even if a later duplicate of that key
        /// set the entry's RecordedDefault back to null.
        /// </summary>
        public bool HasRecordedDefaults { get; private set; }

        /// <summary>Loads a snapshot, reading the file once. Returns an empty snapshot when the file is missing or unreadable.</summary>
        public static CfgSnapshot Load(string path)
        {
            try
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                    return Parse(File.ReadAllText(path));
            }
            catch (Exception) { }
            // Reached when the path is null or empty, the file is missing, or reading it threw.
            return new CfgSnapshot();
        }

        /// <summary>
        /// Parses BepInEx cfg text. Tolerant: unknown lines are skipped,
        /// duplicate keys keep the last value, and the rest of the file is
        /// left untouched. Never throws.
        /// </summary>
        public static CfgSnapshot Parse(string text)
        {
            var snapshot = new CfgSnapshot();
            if (string.IsNullOrEmpty(text))
                return snapshot;

            // The mark is dropped so that the first line is matched against '#', '[' and the
            // prefixes without a leading character in the way.
            if (text.Length > 0 && text[0] == '\uFEFF')
                text = text.Substring(1);
            snapshot.RawText = text;

            var section = "";
            string pendingDefault = null;
            string pendingType = null;
            // Replacing "\r\n" before a lone '\r' gives one array element per original line, so i
            // + 1 below stays a true line number.
            var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            for (var i = 0; i < lines.Length; i++)
            {
                // Trimming lets indented lines match the prefixes and strips whitespace around
                // keys and values.
                var line = lines[i].Trim();
                if (line.Length == 0)
                {
                    // A blank line detaches comments from the next setting, so a default written
                    // above a gap is not given to it.
                    pendingDefault = null;
                    pendingType = null;
                    continue;
                }

                if (line.StartsWith("#", StringComparison.Ordinal))
                {
                    if (line.StartsWith(HeaderPrefix, StringComparison.Ordinal))
                        snapshot.ReadHeader(line.Substring(HeaderPrefix.Length).Trim());
                    else if (line.StartsWith(DefaultPrefix, StringComparison.Ordinal))
                        pendingDefault = line.Substring(DefaultPrefix.Length).Trim();
                    else if (line.StartsWith(TypePrefix, StringComparison.Ordinal))
                        pendingType = line.Substring(TypePrefix.Length).Trim();
                    continue;
                }

                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    // Inner spaces stay, so "[ A ]" gives the section " A "; settings before any
                    // header get the section "".
                    section = line.Substring(1, line.Length - 2);
                    pendingDefault = null;
                    pendingType = null;
                    continue;
                }

                // The first '=' splits the line, so "Key = a=b" gives the key "Key" and the value
                // "a=b".
                var eq = line.IndexOf('=');
                if (eq < 0)
                    continue;                                   // malformed: skip, never throw

                var key = line.Substring(0, eq).Trim();
                var value = line.Substring(eq + 1).Trim();
                var id = Id(section, key);
                // A duplicate keeps its first place in Entries, but its value, default, type and
                // line come from the last occurrence.
                if (!snapshot.m_index.TryGetValue(id, out var entry))
                {
                    entry = new Entry { Section = section, Key = key };
                    snapshot.m_index[id] = entry;
                    snapshot.m_entries.Add(entry);
                }
                entry.Value = value;
                entry.RecordedDefault = pendingDefault;
                entry.TypeName = pendingType;
                entry.Line = i + 1;
                if (pendingDefault != null)
                    snapshot.HasRecordedDefaults = true;
                pendingDefault = null;
                pendingType = null;
            }

            return snapshot;
        }

        /// <summary>
        /// Section and key are both matched case-sensitively, by ordinal comparison.
        /// </summary>
        public bool TryGet(string section, string key, out Entry entry)
        {
            return m_index.TryGetValue(Id(section, key), out entry);
        }

        public string GetValue(string section, string key)
        {
            return TryGet(section, key, out var entry) ? entry.Value : null;
        }

        /// <summary>
        /// Compares two dotted version strings numerically: 1.2.1 vs 1.2.2 vs
        /// 1.10.0. Accepts a leading 'v'; a missing component counts as 0;
        /// a non-numeric first component counts as a pre-release (less than
        /// any numeric version). Returns negative, zero, or positive.
        /// </summary>
        public static int CompareVersions(string a, string b)
        {
            var pa = ParseVersion(a);
            var pb = ParseVersion(b);
            // An unparseable version sorts below any parsed one: CompareVersions("beta", "0.1")
            // returns -1, and two unparseable versions compare as 0.
            if (pa == null || pb == null)
                return pa == null ? (pb == null ? 0 : -1) : 1;

            // The shorter version is padded with zeros, so "1.2" against "1.2.0" gives 0, and
            // "1.10.0" against "1.2.1" gives 1 at the second component because 10 > 2.
            var n = Math.Max(pa.Length, pb.Length);
            for (var i = 0; i < n; i++)
            {
                var x = i < pa.Length ? pa[i] : 0;
                var y = i < pb.Length ? pb[i] : 0;
                if (x != y)
                    return x < y ? -1 : 1;
            }
            return 0;
        }

        public static bool IsVersion(string v) => ParseVersion(v) != null;

        private static int[] ParseVersion(string v)
        {
            if (string.IsNullOrEmpty(v))
                return null;
            v = v.Trim();
            if (v.StartsWith("v", StringComparison.OrdinalIgnoreCase))
                v = v.Substring(1);

            var parts = v.Split('.');
            var nums = new int[parts.Length];
            for (var i = 0; i < parts.Length; i++)
            {
                var j = 0;
                while (j < parts[i].Length && char.IsDigit(parts[i][j])) j++;
                // A part with no leading digit ends the version: null if it is the first part,
                // otherwise only the components before it, so "1.2.x" gives [1, 2].
                if (j == 0)
                    return i == 0 ? null : Trim(nums, i);
                // A run of at most nine digits always fits in an int, so int.Parse cannot overflow
                // here.
                nums[i] = int.Parse(parts[i].Substring(0, Math.Min(j, 9)));   // clamp absurd digit runs
                // Text after the digits keeps this number and drops the rest, so "v1.2.3-rc1.4"
                // gives [1, 2, 3].
                if (j < parts[i].Length)
                    return Trim(nums, i + 1);
            }
            return nums;
        }

        private static int[] Trim(int[] a, int length)
        {
            var b = new int[length];
            Array.Copy(a, b, length);
            return b;
        }

        // "Name Version" where Version is numeric: the last space separates them,
        // so names with spaces survive. Anything else is just the name.
        private void ReadHeader(string rest)
        {
            // The caller trims rest, so cut <= 0 means there is no space and the whole text is the
            // name.
            var cut = rest.LastIndexOf(' ');
            if (cut <= 0)
            {
                PluginName = rest;
                return;
            }

            // "My Plugin v2.0" gives the name "My Plugin" and the version "2.0" without its 'v';
            // "My Plugin beta" leaves the whole text as the name and PluginVersion null.
            var tail = rest.Substring(cut + 1);
            if (tail.StartsWith("v", StringComparison.OrdinalIgnoreCase))
                tail = tail.Substring(1);

            if (tail.Length > 0 && char.IsDigit(tail[0]))
            {
                PluginName = rest.Substring(0, cut).Trim();
                PluginVersion = tail;
            }
            else
            {
                PluginName = rest;
            }
        }

        /// <summary>
        /// The \x01 separator keeps ("a", "bc") and ("ab", "c") from producing the same id.
        /// </summary>
        private static string Id(string section, string key) => section + "\x01" + key;

        private readonly List<Entry> m_entries = new List<Entry>();
        private readonly Dictionary<string, Entry> m_index = new Dictionary<string, Entry>(StringComparer.Ordinal);
    }
}
