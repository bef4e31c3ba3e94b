using System;
using System.Collections.Generic;
using System.Text;

namespace GraphicsOverdrive.Tune
{
    // Tab-separated rows of escaped fields, as the session file stores them.
    public static class TuneRows
    {
        // Escape so a field contains no tab and no line break.
        public static string Escape(string s)
        {
            // Null and empty both encode as empty, so a null field reads back as an empty string.
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder(s.Length + 8);
            string value = s;
            for (int i = 0; i < value.Length; ++i)
            {
                switch (value[i])
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    default: sb.Append(value[i]); break;
                }
            }
            return sb.ToString();
        }

        public static string Unescape(string s)
        {
            // Text with no backslash comes back unchanged; null comes back empty.
            if (string.IsNullOrEmpty(s) || s.IndexOf('\\') < 0) return s ?? "";
            StringBuilder sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; ++i)
            {
                char c = s[i];
                // A lone backslash at the very end is kept as written.
                if (c != '\\' || i + 1 >= s.Length) { sb.Append(c); continue; }
                char next = s[++i];
                switch (next)
                {
                    case '\\': sb.Append('\\'); break;
                    case 't': sb.Append('\t'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    // An escape this class never writes keeps both characters, so no text is
                    // dropped.
                    default: sb.Append('\\').Append(next); break;
                }
            }
            return sb.ToString();
        }

        // Join fields with tabs; a field never contains one, since tabs are escaped too.
        public static string Encode(params string[] fields)
        {
            string[] escaped = new string[fields.Length];
            for (int i = 0; i < fields.Length; ++i) escaped[i] = Escape(fields[i]);
            return string.Join("\t", escaped);
        }

        // Split a row back into its fields; a short row pads with empty strings so a reader reads by name instead of counting, and a long row's extra field keeps its tabs.
        public static string[] Decode(string row, int count)
        {
            string[] fields = new string[count];
            for (int i = 0; i < count; ++i) fields[i] = "";
            if (row == null) return fields;
            string[] parts = row.Split('\t');
            for (int i = 0; i < count && i < parts.Length; ++i) fields[i] = Unescape(parts[i]);
            if (parts.Length > count)
            {
                // Rejoin the tail so a vocabulary growing a field keeps reading an older row.
                List<string> rest = new List<string>();
                // The extra fields fold into the last one: Decode("a\tb\tc\td", 3) gives "a", "b"
                // and "c\td".
                for (int i = count - 1; i < parts.Length; ++i) rest.Add(parts[i]);
                fields[count - 1] = Unescape(string.Join("\t", rest.ToArray()));
            }
            return fields;
        }

        // What identifies a graphics setting: the same section and key, whatever either was set to.
        public static string Id(string section, string key)
        {
            // U+0001 keeps "ab"+"c" and "a"+"bc" apart, as long as neither part contains that
            // character.
            return section + "\u0001" + key;
        }

        // A "section\tkey\tvalue" set as a map keyed by Id.
        public static Dictionary<string, string> ToMap(IEnumerable<string> rows)
        {
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.Ordinal);
            if (rows == null) return map;
            foreach (string row in rows)
            {
                string[] f = Decode(row, 3);
                // A later row with the same id overwrites an earlier one.
                map[Id(f[0], f[1])] = f[2];
            }
            return map;
        }

        // A "key\tvalue" set as a map.
        public static Dictionary<string, string> ToKeyValueMap(IEnumerable<string> rows)
        {
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.Ordinal);
            if (rows == null) return map;
            foreach (string row in rows)
            {
                string[] f = Decode(row, 2);
                // A later row with the same key overwrites an earlier one.
                map[f[0]] = f[1];
            }
            return map;
        }
    }
}
