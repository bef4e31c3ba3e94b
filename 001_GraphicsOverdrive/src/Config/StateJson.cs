/*
 * Converts object graphs to indented JSON text and reads such text back into an existing object.
 * The writer walks values recursively: strings, bools, enums (as integers), floating point
 * numbers, other primitives and lists are written directly, and any other object is written
 * through the public fields picked by DataFields. The reader first parses the whole text with the
 * nested Parser into dictionaries, lists, strings, doubles, bools and nulls. Only after that
 * succeeds does Fill copy matching entries onto the target's fields, converting each one with
 * TryConvert. Because writer and reader share DataFields, they agree on which fields count as
 * data.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace GraphicsOverdrive.Config
{
    /// <summary>
    ///     Small self contained JSON helper used for the mod's own state files.
    ///     Writing uses reflection over public instance fields of plain classes/enums/primitives so the state types stay
    ///     POCOs.
    /// </summary>
    public static class StateJson
    {
        #region writer

        /// <summary>
        /// Returns JSON for value, starting at nesting depth 0 with no trailing newline; a null
        /// value yields the text null.
        /// </summary>
        public static string ToJson(object value)
        {
            StringBuilder sb = new StringBuilder();
            WriteValue(sb, value, 0);
            return sb.ToString();
        }

        /// <summary>
        /// Yields public instance fields sorted by metadata token, skipping readonly and
        /// NonSerialized ones; it is lazy, so each caller enumerates it anew.
        /// </summary>
        private static IEnumerable<FieldInfo> DataFields(Type type)
        {
            FieldInfo[] all = type.GetFields(BindingFlags.Public | BindingFlags.Instance);
            List<FieldInfo> list = new List<FieldInfo>(all);
            // stable, declaration-ish order; GetFields ordering is not guaranteed, so sort by metadata token
            list.Sort((a, b) => a.MetadataToken.CompareTo(b.MetadataToken));
            foreach (FieldInfo f in list)
            {
                if (f.IsInitOnly || f.IsNotSerialized)
                {
                    continue;
                }
                yield return f;
            }
        }

        /// <summary>
        /// Branch order matters: bool and char are primitive types, so they must be caught before
        /// the generic primitive branch, where Convert.ToString would produce True or a bare
        /// character instead of valid JSON.
        /// </summary>
        private static void WriteValue(StringBuilder sb, object v, int depth)
        {
            if (v == null)
            {
                sb.Append("null");
                return;
            }
            Type t = v.GetType();
            if (v is string s)
            {
                WriteString(sb, s);
            }
            else if (v is bool b)
            {
                sb.Append(b ? "true" : "false");
            }
            else if (t.IsEnum)
            {
                // Enums are written as their underlying integer, so a member with value 2 becomes
                // 2 rather than its name.
                sb.Append(Convert.ToInt64(v, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
            }
            else if (v is float fl)
            {
                // JSON has no literal for NaN or infinity, so those are written as 0; "R" keeps
                // enough digits for the value to round-trip.
                sb.Append(float.IsNaN(fl) || float.IsInfinity(fl) ? "0" : fl.ToString("R", CultureInfo.InvariantCulture));
            }
            else if (v is double db)
            {
                sb.Append(double.IsNaN(db) || double.IsInfinity(db) ? "0" : db.ToString("R", CultureInfo.InvariantCulture));
            }
            else if (v is char ch)
            {
                WriteString(sb, ch.ToString());
            }
            else if (t.IsPrimitive || v is decimal)
            {
                sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture));
            }
            else if (v is IList list)
            {
                if (list.Count == 0)
                {
                    sb.Append("[]");
                    return;
                }
                sb.Append("[\n");
                for (int i = 0; i < list.Count; i++)
                {
                    Indent(sb, depth + 1);
                    WriteValue(sb, list[i], depth + 1);
                    sb.Append(i < list.Count - 1 ? ",\n" : "\n");
                }
                Indent(sb, depth);
                sb.Append(']');
            }
            else
            {
                // Every other type, structs included, is written as an object of its data fields;
                // a type with no such fields becomes {}.
                List<FieldInfo> fields = new List<FieldInfo>(DataFields(t));
                if (fields.Count == 0)
                {
                    sb.Append("{}");
                    return;
                }
                sb.Append("{\n");
                for (int i = 0; i < fields.Count; i++)
                {
                    Indent(sb, depth + 1);
                    WriteString(sb, fields[i].Name);
                    sb.Append(": ");
                    object fv = fields[i].GetValue(v);
                    // A null string field is written as "" rather than null, while null fields of
                    // other types stay null.
                    WriteValue(sb, fv == null && fields[i].FieldType == typeof(string) ? "" : fv, depth + 1);
                    sb.Append(i < fields.Count - 1 ? ",\n" : "\n");
                }
                Indent(sb, depth);
                sb.Append('}');
            }
        }

        private static void Indent(StringBuilder sb, int depth)
        {
            // Four spaces per level, so depth 2 indents by 8 spaces.
            sb.Append(' ', depth * 4);
        }

        private static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < ' ')
                        {
                            sb.Append("\\u").Append(((int) c).ToString("x4", CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            sb.Append(c);
                        }
                        break;
                }
            }
            sb.Append('"');
        }

        #endregion

        #region reader

        /// <summary>Parses a JSON object and fills the matching public fields of target.</summary>
        public static bool FromJson(string json, object target)
        {
            // Returns false for empty text, a null target, a parse error or a root that is not an
            // object; true only means parsing succeeded, not that every field was set.
            if (string.IsNullOrEmpty(json) || target == null)
            {
                return false;
            }
            object parsed;
            try
            {
                Parser p = new Parser(json);
                parsed = p.ParseDocument();
            }
            catch (FormatException)
            {
                return false;
            }
            if (!(parsed is Dictionary<string, object> map))
            {
                return false;
            }
            // Fields with no entry in the map keep whatever value the target already had, so
            // defaults survive partial files.
            Fill(target, map);
            return true;
        }

        /// <summary>
        /// Copies map entries onto the target's data fields by exact, case-sensitive name; extra
        /// keys in the map are ignored.
        /// </summary>
        private static void Fill(object target, Dictionary<string, object> map)
        {
            foreach (FieldInfo f in DataFields(target.GetType()))
            {
                // A JSON null is treated like a missing key and leaves the field untouched.
                if (!map.TryGetValue(f.Name, out object raw) || raw == null)
                {
                    continue;
                }
                // SetValue or numeric conversion can throw, for example on an out-of-range number;
                // the catch limits the damage to this one field.
                try
                {
                    if (TryConvert(raw, f.FieldType, out object converted))
                    {
                        f.SetValue(target, converted);
                    }
                }
                catch (Exception)
                {
                    // one bad field never poisons the rest of the file
                }
            }
        }

        /// <summary>
        /// The raw value comes from Parser, so numbers always arrive as double, objects as
        /// Dictionary and arrays as List&lt;object&gt;.
        /// </summary>
        private static bool TryConvert(object raw, Type type, out object result)
        {
            result = null;
            if (raw == null)
            {
                return false;
            }
            if (type == typeof(string))
            {
                if (raw is string s)
                {
                    result = s;
                }
                else if (raw is bool b)
                {
                    result = b ? "true" : "false";
                }
                else if (raw is double d)
                {
                    // A number stored in a string field is kept in round-trip form, e.g. 1.5
                    // becomes "1.5".
                    result = d.ToString("R", CultureInfo.InvariantCulture);
                }
                else
                {
                    return false;
                }
                return true;
            }
            if (type == typeof(bool))
            {
                if (raw is bool rb)
                {
                    result = rb;
                    return true;
                }
                // Quoted "true" or "false" in any letter case is accepted for a bool field.
                if (raw is string rs && string.Equals(rs, "true", StringComparison.OrdinalIgnoreCase))
                {
                    result = true;
                    return true;
                }
                if (raw is string rf && string.Equals(rf, "false", StringComparison.OrdinalIgnoreCase))
                {
                    result = false;
                    return true;
                }
                return false;
            }
            if (type.IsEnum)
            {
                if (raw is double ed)
                {
                    // The cast truncates, so 2.7 becomes 2; Enum.ToObject also accepts numbers
                    // that match no declared member.
                    result = Enum.ToObject(type, (long) ed);
                    return true;
                }
                // Enum.IsDefined is case-sensitive, so although Parse ignores case, the string
                // must match a member name exactly to get here.
                if (raw is string es && Enum.IsDefined(type, es))
                {
                    result = Enum.Parse(type, es, true);
                    return true;
                }
                return false;
            }
            // Numbers, or numeric strings, are converted from double to the field's type; for
            // integer types Convert rounds to the nearest even value, so 2.5 becomes 2, and an
            // out-of-range value throws and is caught in Fill.
            if (type.IsPrimitive || type == typeof(decimal))
            {
                double d;
                if (raw is double dd)
                {
                    d = dd;
                }
                else if (!(raw is string sn && double.TryParse(sn, NumberStyles.Float, CultureInfo.InvariantCulture, out d)))
                {
                    return false;
                }
                result = Convert.ChangeType(d, type, CultureInfo.InvariantCulture);
                return true;
            }
            // Elements that fail conversion are dropped, so [1,"x",3] read into an int array gives
            // a two-element array [1,3].
            if (raw is List<object> list && (type.IsArray || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))))
            {
                Type elem = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                // A List is built first because the final count is known only after every element
                // has been converted.
                IList target = (IList) Activator.CreateInstance(typeof(List<>).MakeGenericType(elem));
                foreach (object o in list)
                {
                    if (TryConvert(o, elem, out object co))
                    {
                        target.Add(co);
                    }
                }
                if (type.IsArray)
                {
                    Array arr = Array.CreateInstance(elem, target.Count);
                    target.CopyTo(arr, 0);
                    result = arr;
                }
                else
                {
                    result = target;
                }
                return true;
            }
            // Nested objects get a fresh instance rather than filling the field's current value,
            // so keys missing from the nested JSON take that type's constructor defaults.
            if (raw is Dictionary<string, object> obj && (type.IsValueType || (type.IsClass && !type.IsAbstract && type.GetConstructor(Type.EmptyTypes) != null)))
            {
                object inner = Activator.CreateInstance(type);
                Fill(inner, obj);
                result = inner;
                return true;
            }
            return false;
        }

        /// <summary>Recursive descent parser producing Dictionary/List/string/double/bool/null.</summary>
        private sealed class Parser
        {
            /// <summary>
            /// The whole input text; the parser never modifies it.
            /// </summary>
            private readonly string m_s;
            /// <summary>
            /// Cursor shared by all parse methods; each advances it past exactly what it consumes.
            /// </summary>
            private int m_i;

            public Parser(string s)
            {
                m_s = s;
                // A leading byte order mark is skipped by starting the cursor at 1.
                if (m_s.Length > 0 && m_s[0] == '\uFEFF')
                {
                    m_i = 1; // UTF-8 byte order mark that some editors insist on writing
                }
            }

            /// <summary>
            /// Parses one value, then allows only trailing whitespace; anything else after the
            /// value is rejected.
            /// </summary>
            public object ParseDocument()
            {
                object root = ParseValue(0);
                SkipSpace();
                if (m_i != m_s.Length)
                {
                    throw new FormatException("text after the JSON value");
                }
                return root;
            }

            private void SkipSpace()
            {
                while (m_i < m_s.Length && char.IsWhiteSpace(m_s[m_i]))
                {
                    ++m_i;
                }
            }

            /// <summary>
            /// Skips whitespace and returns the next character without consuming it, throwing if
            /// the text ends first.
            /// </summary>
            private char Peek()
            {
                SkipSpace();
                if (m_i >= m_s.Length)
                {
                    throw new FormatException("unexpected end");
                }
                return m_s[m_i];
            }

            private object ParseValue(int depth)
            {
                // Caps nesting depth, so deeply nested input fails with FormatException instead of
                // exhausting the stack.
                if (depth > 32)
                {
                    throw new FormatException("too deep");
                }
                char c = Peek();
                switch (c)
                {
                    case '{':
                        return ParseObject(depth);
                    case '[':
                        return ParseArray(depth);
                    case '"':
                        return ParseString();
                    default:
                        // Any other character is tried against the literals (case-sensitive) and
                        // finally as a number, which reports the error if nothing matches.
                        if (Literal("true"))
                        {
                            return true;
                        }
                        if (Literal("false"))
                        {
                            return false;
                        }
                        if (Literal("null"))
                        {
                            return null;
                        }
                        return ParseNumber();
                }
            }

            private bool Literal(string word)
            {
                // CompareOrdinal compares only the text that remains, so a word cut off by the end
                // of the input fails here rather than throwing.
                if (string.CompareOrdinal(m_s, m_i, word, 0, word.Length) != 0)
                {
                    return false;
                }
                m_i += word.Length;
                return true;
            }

            private Dictionary<string, object> ParseObject(int depth)
            {
                // Keys are compared ordinally; if a key repeats, the later value overwrites the
                // earlier one.
                Dictionary<string, object> d = new Dictionary<string, object>(StringComparer.Ordinal);
                ++m_i; // '{'
                if (Peek() == '}')
                {
                    ++m_i;
                    return d;
                }
                while (true)
                {
                    if (Peek() != '"')
                    {
                        throw new FormatException("key expected");
                    }
                    string key = ParseString();
                    if (Peek() != ':')
                    {
                        throw new FormatException(": expected");
                    }
                    ++m_i;
                    d[key] = ParseValue(depth + 1);
                    // The separator is consumed before it is checked; a trailing comma such as
                    // {"a":1,} then fails on the next pass with key expected.
                    char sep = Peek();
                    ++m_i;
                    if (sep == '}')
                    {
                        return d;
                    }
                    if (sep != ',')
                    {
                        throw new FormatException(", or } expected");
                    }
                }
            }

            private List<object> ParseArray(int depth)
            {
                List<object> l = new List<object>();
                ++m_i; // '['
                if (Peek() == ']')
                {
                    ++m_i;
                    return l;
                }
                while (true)
                {
                    // A trailing comma in an array, as in [1,], reaches ParseValue with ']' and
                    // fails as number expected.
                    l.Add(ParseValue(depth + 1));
                    char sep = Peek();
                    ++m_i;
                    if (sep == ']')
                    {
                        return l;
                    }
                    if (sep != ',')
                    {
                        throw new FormatException(", or ] expected");
                    }
                }
            }

            /// <summary>
            /// Called with the cursor on the opening quote; unescaped control characters inside the
            /// string are accepted as they are.
            /// </summary>
            private string ParseString()
            {
                StringBuilder sb = new StringBuilder();
                ++m_i; // opening quote
                while (true)
                {
                    if (m_i >= m_s.Length)
                    {
                        throw new FormatException("unterminated string");
                    }
                    char c = m_s[m_i++];
                    if (c == '"')
                    {
                        return sb.ToString();
                    }
                    if (c != '\\')
                    {
                        sb.Append(c);
                        continue;
                    }
                    if (m_i >= m_s.Length)
                    {
                        throw new FormatException("unterminated escape");
                    }
                    c = m_s[m_i++];
                    switch (c)
                    {
                        case '"': sb.Append('"'); break;
                        case '\\': sb.Append('\\'); break;
                        case '/': sb.Append('/'); break;
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'u':
                            if (m_i + 4 > m_s.Length || !int.TryParse(m_s.Substring(m_i, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int code))
                            {
                                throw new FormatException("bad \\u escape");
                            }
                            sb.Append((char) code);
                            m_i += 4;
                            break;
                        default:
                            throw new FormatException("bad escape");
                    }
                }
            }

            private double ParseNumber()
            {
                int start = m_i;
                // Collects any run of number characters and leaves validation to double.TryParse,
                // so 1.5e3 gives 1500 while a lone - or an empty run fails.
                while (m_i < m_s.Length && "+-0123456789.eE".IndexOf(m_s[m_i]) >= 0)
                {
                    ++m_i;
                }
                if (m_i == start || !double.TryParse(m_s.Substring(start, m_i - start), NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                {
                    throw new FormatException("number expected");
                }
                return d;
            }
        }

        #endregion
    }
}
