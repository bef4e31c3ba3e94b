/*
 * Turns a StashData into line-based, tab-separated text and parses that text back. Encode writes
 * the header line, then one tagged line per record: a T line for target, entry fingerprint and
 * folder, S lines for segments in index order, each F column line followed by its C cell lines,
 * then K cost lines. Decode needs the header first and then handles each line by its tag. A line
 * that fails its checks is dropped while the rest still load, so damaged text yields a partial
 * StashData. Escape and Unescape keep tabs, newlines and backslashes inside text fields from
 * breaking that layout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using GraphicsOverdrive.Benchmark;

namespace GraphicsOverdrive.Tune
{
    /// <summary>
    /// Bundles one segment's info and result under a settings fingerprint; FramesSeconds stays null
    /// when no per-frame times were kept.
    /// </summary>
    internal sealed class TuneCsvRow
    {
        public string Fingerprint = "";
        public SegmentInfo Info;
        public SegmentResult Result;
        public float[] FramesSeconds; // seconds per frame, oldest first; null if absent
    }

    /// <summary>
    /// Flat stats for one segment under one column; Segment indexes StashData.Segments, and Decode
    /// keeps only cells whose index is in range.
    /// </summary>
    internal sealed class StashCell
    {
        public int Segment;
        public int Frames;
        public float AvgMs;
        public float MedianMs;
        public float P95Ms, P99Ms, MaxMs;
        public float AvgFps, Low1Fps, Low01Fps;
        public int Hitches;
        public float VramUsedGB, VramBudgetGB;
        public float RtGpuMs;
        public float FgRealFps, FgGeneratedFps;
    }

    internal sealed class StashColumn
    {
        public string Fingerprint = "";
        public string Label = "";
        public readonly List<StashCell> Cells = new List<StashCell>();
    }

    internal sealed class StashData
    {
        public float Target;
        public string EntryFingerprint = "";
        public string Folder = "";
        public readonly List<SegmentInfo> Segments = new List<SegmentInfo>();
        public readonly List<StashColumn> Columns = new List<StashColumn>();
        /// <summary>
        /// Ordinal comparison, so cost names that differ only in case stay separate entries.
        /// </summary>
        public readonly Dictionary<string, float> Costs = new Dictionary<string, float>(StringComparer.Ordinal);
    }

    internal static class TuneStash
    {
        public const string Header = "GOTUNE1";
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Builds a new string only once an escapable character appears. The StringBuilder starts
        /// with the unchanged prefix s[0..i). Input with nothing to escape is returned as the same
        /// instance, and null becomes "".
        /// </summary>
        public static string Escape(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder b = null;
            for (var i = 0; i < s.Length; i++)
            {
                var c = s[i];
                string esc;
                switch (c)
                {
                    case '\\': esc = "\\\\"; break;
                    case '\t': esc = "\\t"; break;
                    case '\n': esc = "\\n"; break;
                    case '\r': esc = "\\r"; break;
                    default: esc = null; break;
                }
                // Example: for a, TAB, b the builder is created at i = 1 holding "a", then gets
                // backslash and t, then b.
                if (esc != null && b == null) b = new StringBuilder(s, 0, i, s.Length + 8);
                if (b != null) b.Append(esc ?? c.ToString());
            }
            return b == null ? s : b.ToString();
        }

        public static string Unescape(string s)
        {
            // Fast path: with no backslash there is nothing to undo. A null input becomes "".
            if (string.IsNullOrEmpty(s) || s.IndexOf('\\') < 0) return s ?? "";
            var b = new StringBuilder(s.Length);
            for (var i = 0; i < s.Length; i++)
            {
                var c = s[i];
                // A backslash before any other character yields that character, so a doubled
                // backslash gives one backslash; a lone trailing backslash is kept as is.
                if (c == '\\' && i + 1 < s.Length)
                {
                    var n = s[++i];
                    switch (n)
                    {
                        case 't': b.Append('\t'); break;
                        case 'n': b.Append('\n'); break;
                        case 'r': b.Append('\r'); break;
                        default: b.Append(n); break;
                    }
                }
                else b.Append(c);
            }
            return b.ToString();
        }

        /// <summary>
        /// G6 keeps at most six significant digits, so 16.6666667 is written as 16.6667 and reads
        /// back slightly different. The invariant culture always uses '.' as the decimal point.
        /// </summary>
        static string N(float v) { return v.ToString("G6", Inv); }

        /// <summary>
        /// Order matters to Decode: S lines must come before any C line so the segment index check
        /// passes, and each F line must precede its C lines so the column index resolves.
        /// </summary>
        public static string Encode(StashData d)
        {
            var b = new StringBuilder(4096);
            b.Append(Header).Append('\n');
            b.Append("T\t").Append(N(d.Target)).Append('\t').Append(Escape(d.EntryFingerprint)).Append('\t').Append(Escape(d.Folder)).Append('\n');
            for (var i = 0; i < d.Segments.Count; i++)
            {
                var s = d.Segments[i];
                b.Append("S\t").Append(i.ToString(Inv)).Append('\t').Append(Escape(s.Name)).Append('\t').Append(Escape(s.Biome))
                    .Append('\t').Append(Escape(s.Weather)).Append('\t').Append(Escape(s.TimeOfDay)).Append('\t').Append(Escape(s.Height))
                    .Append('\t').Append(N(s.Position.x)).Append('\t').Append(N(s.Position.y)).Append('\t').Append(N(s.Position.z)).Append('\n');
            }
            for (var ci = 0; ci < d.Columns.Count; ci++)
            {
                var col = d.Columns[ci];
                b.Append("F\t").Append(ci.ToString(Inv)).Append('\t').Append(Escape(col.Fingerprint)).Append('\t').Append(Escape(col.Label)).Append('\n');
                foreach (var cell in col.Cells)
                {
                    // Writes 18 tab-separated fields, the tag included, matching the f.Length < 18
                    // check in Decode.
                    b.Append("C\t").Append(ci.ToString(Inv)).Append('\t').Append(cell.Segment.ToString(Inv)).Append('\t').Append(cell.Frames.ToString(Inv));
                    b.Append('\t').Append(N(cell.AvgMs)).Append('\t').Append(N(cell.MedianMs)).Append('\t').Append(N(cell.P95Ms)).Append('\t').Append(N(cell.P99Ms))
                        .Append('\t').Append(N(cell.MaxMs)).Append('\t').Append(N(cell.AvgFps)).Append('\t').Append(N(cell.Low1Fps)).Append('\t').Append(N(cell.Low01Fps));
                    b.Append('\t').Append(cell.Hitches.ToString(Inv)).Append('\t').Append(N(cell.VramUsedGB)).Append('\t').Append(N(cell.VramBudgetGB)).Append('\t').Append(N(cell.RtGpuMs));
                    b.Append('\t').Append(N(cell.FgRealFps)).Append('\t').Append(N(cell.FgGeneratedFps)).Append('\n');
                }
            }
            // K lines follow the dictionary's enumeration order.
            foreach (var kv in d.Costs)
                b.Append("K\t").Append(Escape(kv.Key)).Append('\t').Append(N(kv.Value)).Append('\n');
            return b.ToString();
        }

        /// <summary>
        /// Rejects NaN and infinities even when parsing succeeds, so no non-finite value enters a
        /// cell, segment position, target or cost.
        /// </summary>
        static bool F(string s, out float v) { return float.TryParse(s, NumberStyles.Float, Inv, out v) && !float.IsNaN(v) && !float.IsInfinity(v); }
        static bool I(string s, out int v) { return int.TryParse(s, NumberStyles.Integer, Inv, out v); }

        public static StashData Decode(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            var lines = text.Split(new[] { '\n' });
            // Returns null for empty text or a missing header. TrimEnd('\r') lets CRLF line
            // endings pass.
            if (lines.Length == 0 || lines[0].TrimEnd('\r') != Header) return null;
            var data = new StashData();
            var columns = new Dictionary<int, StashColumn>();
            for (var li = 1; li < lines.Length; li++)
            {
                var line = lines[li].TrimEnd('\r');
                // Skips blank and too-short lines, including the empty element left after the
                // trailing newline.
                if (line.Length < 3) continue;
                var f = line.Split(new[] { '\t' });
                try
                {
                    switch (f[0])
                    {
                        case "T":
                            // A later valid T line overwrites an earlier one. Without any T line,
                            // Target stays 0.
                            if (f.Length < 4 || !F(f[1], out var target)) break;
                            data.Target = target;
                            data.EntryFingerprint = Unescape(f[2]);
                            data.Folder = Unescape(f[3]);
                            break;
                        case "S":
                            if (f.Length < 10 || !I(f[1], out var si) || si != data.Segments.Count) break;
                            if (!F(f[7], out var px) || !F(f[8], out var py) || !F(f[9], out var pz)) break;
                            data.Segments.Add(new SegmentInfo
                            {
                                Name = Unescape(f[2]),
                                Biome = Unescape(f[3]),
                                Weather = Unescape(f[4]),
                                TimeOfDay = Unescape(f[5]),
                                Height = Unescape(f[6]),
                                Position = new Vector3(px, py, pz)
                            });
                            break;
                        case "F":
                            if (f.Length < 4 || !I(f[1], out var fi)) break;
                            var col = new StashColumn { Fingerprint = Unescape(f[2]), Label = Unescape(f[3]) };
                            // A repeated column index points later C lines at the newer column,
                            // while both columns stay in Columns.
                            columns[fi] = col;
                            data.Columns.Add(col);
                            break;
                        case "C":
                            if (f.Length < 18 || !I(f[1], out var ci) || !columns.TryGetValue(ci, out var column)) break;
                            // Cells must name a column and segment already read. Out-of-order
                            // lines are dropped, not kept for later.
                            if (!I(f[2], out var seg) || seg < 0 || seg >= data.Segments.Count) break;
                            var cell = new StashCell { Segment = seg };
                            // Fields may be partly written into cell before a parse fails; the
                            // break discards that cell.
                            if (!(I(f[3], out cell.Frames) && F(f[4], out cell.AvgMs) && F(f[5], out cell.MedianMs) && F(f[6], out cell.P95Ms)
                                && F(f[7], out cell.P99Ms) && F(f[8], out cell.MaxMs) && F(f[9], out cell.AvgFps) && F(f[10], out cell.Low1Fps)
                                && F(f[11], out cell.Low01Fps) && I(f[12], out cell.Hitches) && F(f[13], out cell.VramUsedGB) && F(f[14], out cell.VramBudgetGB)
                                && F(f[15], out cell.RtGpuMs) && F(f[16], out cell.FgRealFps) && F(f[17], out cell.FgGeneratedFps))) break;
                            // Cells with zero or negative frame counts are dropped.
                            if (cell.Frames <= 0) break;
                            column.Cells.Add(cell);
                            break;
                        case "K":
                            // A repeated cost name keeps the last value.
                            if (f.Length >= 3 && F(f[2], out var c)) data.Costs[Unescape(f[1])] = c;
                            break;
                    }
                }
                catch (Exception) { /* malformed row — keep what parsed */ }
            }
            return data;
        }
    }
}
