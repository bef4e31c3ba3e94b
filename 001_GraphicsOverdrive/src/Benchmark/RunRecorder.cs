/*
 * Measures a benchmark run as a sequence of segments and writes the results into a folder of its
 * own under the BepInEx config path. A caller opens a segment with BeginSegment, passes each
 * unscaled frame time to Frame, and closes the segment with EndSegment. Frames that fall inside
 * the settle time are skipped, and the video memory, ray tracing and frame generation counters are
 * polled every quarter second of sampled time. Each closed segment is appended at once as a row of
 * results.csv. Finish rewrites results.csv whole and writes summary.txt, which groups the segments
 * by settings set and by biome; AddResult brings in segments measured elsewhere, and Discard
 * deletes the run's files.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using GraphicsOverdrive.Native;
using GraphicsOverdrive.Presets;
using UnityEngine;

namespace GraphicsOverdrive.Benchmark
{
    /// <summary>The result of one run: a list of segments, each with its own frame times and
    /// graphics settings. Each CSV row is written when its segment ends; the whole CSV file and
    /// the summary are written when the run ends.</summary>
    public sealed class RunRecorder
    {
        /// <summary>
        /// Default settle time, in seconds of frame time, that BeginSegment(info) waits out before
        /// any frame counts.
        /// </summary>
        public const float SettleSeconds = 1.5f;
        /// <summary>
        /// Seconds of recorded frame time between two counter readings taken by TakeSample.
        /// </summary>
        const float SampleInterval = 0.25f;
        /// <summary>
        /// If a settings set holds more segments than this, the summary points to results.csv
        /// instead of listing each segment.
        /// </summary>
        const int MaxSegmentLines = 24;

        /// <summary>
        /// Four parallel lists with one entry per completed segment at the same index: the result,
        /// its raw frame times in seconds (null when AddResult was given none), its dial
        /// fingerprint and its profile name.
        /// </summary>
        readonly List<SegmentResult> m_results = new List<SegmentResult>();
        readonly List<float[]> m_resultFrames = new List<float[]>();
        readonly List<string> m_resultDials = new List<string>();
        readonly List<string> m_resultProfiles = new List<string>();
        /// <summary>
        /// Render scale, preset and dial lines, captured once by the constructor, so they describe
        /// the settings in force when the recorder was made.
        /// </summary>
        readonly List<string> m_settingsLines;
        /// <summary>
        /// Null until the first EndSegment or Finish, whichever comes first, fills it; later
        /// segments keep that first reading.
        /// </summary>
        List<string> m_displayLines;       // the display part of the run context
        /// <summary>
        /// Caveats about vsync, the frame limit and frame generation, captured at the same moment
        /// as m_displayLines.
        /// </summary>
        List<string> m_capNotes;
        /// <summary>
        /// Recorded frame times, in seconds, of the open segment. The initial capacity of 16384
        /// holds about four and a half minutes at 60 FPS without the list growing.
        /// </summary>
        readonly List<float> m_frames = new List<float>(16384);
        /// <summary>
        /// Free-text lines from AddNote, printed in the summary's NOTES block after the capture
        /// caveats.
        /// </summary>
        readonly List<string> m_notes = new List<string>();
        /// <summary>
        /// Start time of the recorder: it names the folder and heads the summary.
        /// </summary>
        readonly DateTime m_started = DateTime.Now;

        SegmentInfo m_current;            // null between segments
        /// <summary>
        /// Settle time still to wait out; frames are recorded only once this reaches zero or below.
        /// </summary>
        float m_settleLeft;
        /// <summary>
        /// Sum of the recorded frame times of the open segment, exposed as SampledSeconds.
        /// </summary>
        double m_sampled;
        /// <summary>
        /// Recorded time since the last counter reading. It is reset to zero, not reduced by the
        /// interval, when a reading is taken.
        /// </summary>
        float m_sampleClock;
        /// <summary>
        /// Counter readings taken in the open segment; EndSegment forces one reading when this is
        /// still zero.
        /// </summary>
        int m_samplesTaken;

        // Counter readings summed over the sampled part of a segment
        bool m_vramSeen;
        /// <summary>
        /// Highest used video memory and the most recent budget, both in MB, over the readings of
        /// the segment.
        /// </summary>
        float m_vramPeakMB, m_vramBudgetMB;
        /// <summary>
        /// Sums of the ray tracing GPU ms and of the real and generated frame generation rates;
        /// each is divided by its count in EndSegment.
        /// </summary>
        double m_rtSum, m_fgRealSum, m_fgGenSum;
        int m_rtCount, m_fgCount;
        /// <summary>
        /// Set by the first failed row append. From then on AppendRow writes nothing until Discard
        /// clears it.
        /// </summary>
        bool m_writeFailed;

        /// <summary>The folder where this run's files are written. Empty until the first write.</summary>
        public string Folder { get; private set; } = "";

        /// <summary>
        /// A null or whitespace kind becomes "run" and a null label becomes "". The settings lines
        /// are read through Guard, so a failing read leaves them empty instead of failing the
        /// constructor.
        /// </summary>
        public RunRecorder(string kind, string label)
        {
            Kind = string.IsNullOrWhiteSpace(kind) ? "run" : kind;
            Label = label ?? "";
            m_settingsLines = Guard(CaptureSettingsLines);
        }

        public string Kind { get; }            // "menu", "world", "tune"
        public string Label { get; }           // what the run is for

        /// <summary>The completed segments, in the order they were measured.</summary>
        public IReadOnlyList<SegmentResult> Results => m_results;

        /// <summary>
        /// True only while a segment is open and its settle time is used up.
        /// </summary>
        public bool Settled => m_current != null && m_settleLeft <= 0f;
        public float SampledSeconds => (float)m_sampled;

        /// <summary>Start a segment: discard whatever an earlier one left behind and wait for settling.</summary>
        public void BeginSegment(SegmentInfo info)
        {
            // Uses the default SettleSeconds of 1.5 s.
            BeginSegment(info, SettleSeconds);
        }

        /// <summary>Start a segment with a settle time of its own.</summary>
        public void BeginSegment(SegmentInfo info, float settleSeconds)
        {
            // The segment being replaced loses its frames and counter readings: a warning is
            // logged, and nothing is added to the results or written.
            if (m_current != null)
                Plugin.LogWarning("[Benchmark] Segment '" + m_current.Name +
                                  "' was still open when '" + (info != null ? info.Name : null) + "' began: its frames are dropped.");
            // Copy stores a new SegmentInfo with null strings replaced by "", so later changes to
            // the caller's object do not reach this segment.
            m_current = Copy(info);
            // A zero, negative or NaN settle time fails the test and becomes 0, so recording
            // starts with the first valid frame.
            m_settleLeft = settleSeconds > 0f ? settleSeconds : 0f;
            // Resets the same per-segment state as AbandonSegment.
            m_frames.Clear();
            m_sampled = 0;
            m_sampleClock = 0f;
            m_samplesTaken = 0;
            m_vramSeen = false;
            m_vramPeakMB = m_vramBudgetMB = 0f;
            m_rtSum = m_fgRealSum = m_fgGenSum = 0;
            m_rtCount = m_fgCount = 0;
        }

        /// <summary>
        /// Count one frame of the open segment. Frames that fall within the settle time are
        /// not recorded.
        /// </summary>
        public void Frame(float unscaledDeltaTime)
        {
            if (m_current == null) return;
            float secs = unscaledDeltaTime;
            // The negated test also rejects NaN. Rejected deltas count toward neither the settle
            // time nor the sampled time.
            if (!(secs > 0f) || float.IsInfinity(secs)) return;   // first frame, or a bad sample
            // The frame that uses up the last of the settle time is also dropped. With a 1.5 s
            // settle and steady 0.016 s frames, about 94 frames are skipped and the 95th is the
            // first one recorded.
            if (m_settleLeft > 0f)
            {
                m_settleLeft -= secs;
                return;
            }
            m_frames.Add(secs);
            m_sampled += secs;
            m_sampleClock += secs;
            // Because the clock restarts at zero, the overshoot is lost and readings come at least
            // 0.25 s apart: at 0.016 s per frame, one reading every 16 frames (16 × 0.016 =
            // 0.256).
            if (m_sampleClock >= SampleInterval)
            {
                m_sampleClock = 0f;
                TakeSample();
            }
        }

        /// <summary>Throw away the open segment: neither its frames nor its settings are wanted.</summary>
        public void AbandonSegment()
        {
            // Does nothing when no segment is open. Otherwise it clears the same per-segment state
            // as BeginSegment, and nothing reaches the results or the disk.
            if (m_current == null) return;
            m_current = null;
            m_settleLeft = 0f;
            m_frames.Clear();
            m_sampled = 0;
            m_sampleClock = 0f;
            m_samplesTaken = 0;
            m_vramSeen = false;
            m_vramPeakMB = m_vramBudgetMB = 0f;
            m_rtSum = m_fgRealSum = m_fgGenSum = 0;
            m_rtCount = m_fgCount = 0;
        }

        /// <summary>Close the open segment, compute its statistics and add it to the run.</summary>
        public SegmentResult EndSegment()
        {
            // Without an open segment an empty SegmentInfo is used, so a result with empty text
            // fields is still recorded.
            var info = m_current ?? new SegmentInfo();
            if (m_samplesTaken == 0 && m_frames.Count > 0)
                TakeSample();                 // a segment shorter than one sampling interval
            // The display state and the cap notes are read only once, at the first segment end.
            // Segments closed later share that reading.
            if (m_displayLines == null)
            {
                m_displayLines = Guard(CaptureDisplayLines);
                m_capNotes = Guard(CaptureCapNotes);
            }

            // FrameStats.Compute derives the frame statistics. The counter fields come from
            // TakeSample's totals: a peak of 6144 MB becomes 6 GB, and readings of 2, 3 and 4 ms
            // give an RtGpuMs of 3.
            var stats = FrameStats.Compute(m_frames);
            var result = new SegmentResult
            {
                Info = info,
                Frames = stats.Frames,
                AvgMs = (float)stats.AvgMs,
                MedianMs = (float)stats.MedianMs,
                P95Ms = (float)stats.P95Ms,
                P99Ms = (float)stats.P99Ms,
                MaxMs = (float)stats.MaxMs,
                AvgFps = (float)stats.AvgFps,
                Low1Fps = (float)stats.Low1Fps,
                Low01Fps = (float)stats.Low01Fps,
                Hitches = stats.Hitches,
                VramUsedGB = m_vramSeen ? m_vramPeakMB / 1024f : 0f,
                VramBudgetGB = m_vramSeen ? m_vramBudgetMB / 1024f : 0f,
                RtGpuMs = m_rtCount > 0 ? (float)(m_rtSum / m_rtCount) : 0f,
                FgRealFps = m_fgCount > 0 ? (float)(m_fgRealSum / m_fgCount) : 0f,
                FgGeneratedFps = m_fgCount > 0 ? (float)(m_fgGenSum / m_fgCount) : 0f
            };
            m_results.Add(result);
            // Keeps a copy of the frame times so that Pool can later merge segments frame by
            // frame.
            m_resultFrames.Add(m_frames.ToArray());
            // SafeText turns a failing fingerprint or profile read into "", which the summary
            // reports as not recorded.
            m_resultDials.Add(SafeText(DialFingerprint));
            m_resultProfiles.Add(SafeText(CurrentProfile));
            AppendRow(result);            // append-only: a run that dies part-way keeps its rows

            // Only the segment and its frames are cleared here; the counter totals stay until the
            // next BeginSegment or AbandonSegment resets them.
            m_current = null;
            m_frames.Clear();
            return result;
        }

        public void AddNote(string line)
        {
            // Blank and whitespace lines are ignored, and the others are trimmed.
            if (!string.IsNullOrWhiteSpace(line)) m_notes.Add(line.Trim());
        }

        /// <summary>
        /// Removes only the AddNote lines; the vsync, limit and frame generation caveats are
        /// rebuilt from m_capNotes in the summary.
        /// </summary>
        public void ClearNotes() { m_notes.Clear(); }

        /// <summary>Append an already-measured segment (the Test and Tune sweep runs inside this run).</summary>
        public SegmentResult AddResult(SegmentInfo info, SegmentResult result, float[] frameSeconds,
                                       string dials, string profile)
        {
            // The explicit info wins over result.Info. If both are null, an empty info is used.
            var copyInfo = Copy(info ?? (result != null ? result.Info : null));
            // A null result gives a row whose statistics are all zero.
            var src = result ?? new SegmentResult();
            var copy = new SegmentResult
            {
                Info = copyInfo,
                Frames = src.Frames,
                AvgMs = src.AvgMs,
                MedianMs = src.MedianMs,
                P95Ms = src.P95Ms,
                P99Ms = src.P99Ms,
                MaxMs = src.MaxMs,
                AvgFps = src.AvgFps,
                Low1Fps = src.Low1Fps,
                Low01Fps = src.Low01Fps,
                Hitches = src.Hitches,
                VramUsedGB = src.VramUsedGB,
                VramBudgetGB = src.VramBudgetGB,
                RtGpuMs = src.RtGpuMs,
                FgRealFps = src.FgRealFps,
                FgGeneratedFps = src.FgGeneratedFps
            };
            m_results.Add(copy);
            // The frame times may be null; Pool then uses only this result's Frames and AvgFps and
            // reports its percentiles as n/a. No row is appended here, so this result reaches the
            // disk only when Finish rewrites results.csv.
            m_resultFrames.Add(frameSeconds);
            m_resultDials.Add(dials ?? "");
            m_resultProfiles.Add(profile ?? "");
            return copy;
        }

        /// <summary>Forget the current batch of segments (their rows on disk are kept).</summary>
        public void Clear()
        {
            // Folder, notes and run context are kept, so segments measured later are appended to
            // the same results.csv after the rows already on disk.
            m_current = null;
            m_results.Clear();
            m_resultFrames.Clear();
            m_resultDials.Clear();
            m_resultProfiles.Clear();
            m_frames.Clear();
        }

        /// <summary>Reuse an existing folder instead of creating a new one (Test and Tune keeps its own folder).</summary>
        public void UseFolder(string path)
        {
            // Empty or nonexistent paths are ignored and leave Folder unchanged. A folder set here
            // makes EnsureFolder reuse it instead of creating a new one.
            if (!string.IsNullOrEmpty(path) && Directory.Exists(path)) Folder = path;
        }

        public FrameStats Overall(string settingsSet = null)
        {
            // A null set selects every result. Otherwise the set is compared ordinally, with a
            // null SettingsSet counting as "".
            return Pool(i => settingsSet == null ||
                             string.Equals(m_results[i].Info.SettingsSet ?? "", settingsSet, StringComparison.Ordinal));
        }

        /// <summary>
        /// Delete everything this run wrote and stop writing, so that the Benchmarks folder does
        /// not fill up with throw-away results.
        /// </summary>
        public void Discard()
        {
            m_current = null;
            m_results.Clear();
            m_resultFrames.Clear();
            m_resultDials.Clear();
            m_resultProfiles.Clear();
            m_frames.Clear();
            string folder = Folder;
            // The write-failure flag is also reset, so a recorder reused after Discard tries to
            // append rows again.
            Folder = "";              // nothing further may be written into the removed folder
            m_writeFailed = false;
            if (folder.Length == 0) return;
            try
            {
                // Only these four names are removed. Directory.Delete is not recursive, so it
                // throws if any other file remains, and the catch below logs that as a warning.
                foreach (string name in new[] { "results.csv", "summary.txt", "results.csv.tmp", "summary.txt.tmp" })
                {
                    string path = Path.Combine(folder, name);
                    if (File.Exists(path)) File.Delete(path);
                }
                if (Directory.Exists(folder)) Directory.Delete(folder, false);
            }
            catch (Exception e)
            {
                Plugin.LogWarning("[Benchmark] Could not remove the results of the discarded run in " + folder + ": " + e.Message);
            }
        }

        /// <summary>Write the summary file and return its text. The run context was captured when
        /// the run started; a point that cannot be captured then is still captured here.</summary>
        public string Finish()
        {
            // If no segment ended, the display context and cap notes are captured now, so the
            // summary still has them.
            if (m_displayLines == null)
            {
                m_displayLines = Guard(CaptureDisplayLines);
                m_capNotes = Guard(CaptureCapNotes);
            }
            string summary;
            // If the summary cannot be built, a one-line text naming the kind, label and segment
            // count is used instead, and the CSV is still written.
            try { summary = BuildSummary(); }
            catch (Exception e) { Plugin.LogWarning("[Benchmark] The summary could not be built: " + e); summary = Kind + " run '" + Label + "': " + m_results.Count + " segment(s). The summary could not be built; see results.csv."; }
            try
            {
                if (EnsureFolder())
                {
                    // Rewrites results.csv from every result in memory, including those from
                    // AddResult that were never appended. It replaces the file that AppendRow
                    // built row by row.
                    WriteWhole(Path.Combine(Folder, "results.csv"), BuildCsv());
                    WriteWhole(Path.Combine(Folder, "summary.txt"), summary);
                    Plugin.LogInfo("[Benchmark] Results of the " + Kind + " run (" + m_results.Count + " segments) saved to " + Folder);
                }
            }
            catch (Exception e) { Plugin.LogWarning("[Benchmark] Could not write the results to " + Folder + ": " + e.Message); }
            return summary;
        }

        // ------------------------------------------------------------------

        void TakeSample()
        {
            // The count rises even when a counter throws, so EndSegment does not take a second
            // reading for the same segment.
            m_samplesTaken++;
            try
            {
                // Only the peak of used memory is kept, while the budget is overwritten, so the
                // last reading's budget is reported.
                if (NativeBridge.TryGetVideoMemory(out float usedMB, out float budgetMB))
                {
                    m_vramSeen = true;
                    if (usedMB > m_vramPeakMB) m_vramPeakMB = usedMB;
                    m_vramBudgetMB = budgetMB;
                }
                if (RtShadows.Active)
                {
                    m_rtSum += RtShadows.GpuMsPerFrame;
                    m_rtCount++;
                }
                if (NativeUpscaler.FrameGenActive)
                {
                    m_fgRealSum += NativeUpscaler.FrameGenRealFps;
                    m_fgGenSum += NativeUpscaler.FrameGenGeneratedFps;
                    m_fgCount++;
                }
            }
            catch (Exception) { /* a missing counter leaves its column at zero */ }
        }

        static SegmentInfo Copy(SegmentInfo i)
        {
            // Null strings become "" so the CSV and the summary never meet a null field.
            if (i == null) return new SegmentInfo();
            return new SegmentInfo
            {
                Name = i.Name ?? "",
                Biome = i.Biome ?? "",
                Weather = i.Weather ?? "",
                TimeOfDay = i.TimeOfDay ?? "",
                Height = i.Height ?? "",
                SettingsSet = i.SettingsSet ?? "",
                Position = i.Position
            };
        }

        /// <summary>
        /// Merges the selected results into one FrameStats. Results that keep frame arrays are
        /// merged frame by frame, so percentiles are taken over all frames together rather than
        /// averaged per segment. Results without arrays add only their frame count and time: 600
        /// frames at AvgFps 60 add 10 s.
        /// </summary>
        FrameStats Pool(Predicate<int> include)
        {
            var all = new List<float>();
            int hitches = 0;
            long frames = 0;
            double total = 0;
            bool anySaved = false;
            for (int i = 0; i < m_results.Count; i++)
            {
                if (!include(i)) continue;
                hitches += m_results[i].Hitches;
                var frameArray = m_resultFrames[i];
                if (frameArray != null) all.AddRange(frameArray);
                else
                {
                    // A result without a recorded AvgFps still adds its frames but no time.
                    anySaved = true;
                    frames += m_results[i].Frames;
                    if (m_results[i].AvgFps > 0f) total += m_results[i].Frames / (double)m_results[i].AvgFps;
                }
            }
            var stats = FrameStats.Compute(all);
            if (!anySaved)
            {
                // Hitches are summed from the results, not recomputed, because each segment judged
                // its hitches against its own median.
                stats.Hitches = hitches;
                return stats;
            }
            // Pooled frames of 1200 over 20 s plus kept counts of 600 over 10 s give 1800 frames
            // in 30 s: 60 FPS and 16.667 ms.
            frames += stats.Frames;
            total += stats.TotalSeconds;
            // This group's frame times are gone, but its frames still count in the totals.
            double gone = double.NaN;
            return new FrameStats
            {
                Frames = (int)frames,
                TotalSeconds = total,
                AvgFps = total > 0.0 ? frames / total : 0.0,
                AvgMs = frames > 0 ? total / frames * 1000.0 : 0.0,
                MedianMs = gone,
                P95Ms = gone,
                P99Ms = gone,
                MinMs = gone,
                MaxMs = gone,
                StdDevMs = gone,
                Low1Fps = gone,
                Low01Fps = gone,
                Hitches = hitches
            };
        }

        /// <summary>
        /// The NaN fields from Pool, and any infinity, print as "n/a" instead of a number.
        /// </summary>
        static string Num(double v, string format)
        {
            return double.IsNaN(v) || double.IsInfinity(v) ? "n/a" : v.ToString(format, Inv);
        }

        /// <summary>
        /// Create this run's folder the first time something is written into it, not when the
        /// recorder is made: a menu that is built but never used should not leave an empty folder
        /// behind.
        /// </summary>
        bool EnsureFolder()
        {
            // An existing Folder is reused. Otherwise the name is the start stamp plus the cleaned
            // kind, such as "<stamp>-world", with "-2" up to "-99" tried when that name is taken.
            // After "-99" the last name is used as it is, and CreateDirectory accepts a folder
            // that already exists. The method returns true or throws.
            if (Folder.Length > 0 && Directory.Exists(Folder)) return true;
            string stamp = m_started.ToString("yyyyMMdd-HHmmss", Inv);
            string parent = Path.Combine(Paths.ConfigPath, "GraphicsOverdrive");
            string root = Path.Combine(parent, "Benchmarks");
            string folder = Path.Combine(root, stamp + "-" + CleanName(Kind));
            for (int n = 2; Directory.Exists(folder) && n < 100; n++)
                folder = Path.Combine(root, stamp + "-" + CleanName(Kind) + "-" + n.ToString(Inv));
            Directory.CreateDirectory(folder);
            Folder = folder;
            return true;
        }

        static string CleanName(string text)
        {
            var b = new StringBuilder();
            // ASCII letters and digits are lower-cased, '-' and '_' are kept, and every other
            // character becomes '_'. For example, "Test Run!" becomes "test_run_", and empty text
            // becomes "run".
            foreach (char ch in text)
                b.Append(char.IsLetterOrDigit(ch) && ch < 128 || ch == '-' || ch == '_'
                    ? char.ToLowerInvariant(ch) : '_');
            return b.Length > 0 ? b.ToString() : "run";
        }

        /// <summary>One row, written the moment its segment ends, so that a run that is stopped
        /// or that crashes after three segments still has those three segments on disk.</summary>
        void AppendRow(SegmentResult r)
        {
            // After one failed append, no more rows are tried, so a missing folder or a locked
            // file gives one warning and not one per segment.
            if (m_writeFailed) return;
            try
            {
                EnsureFolder();
                string path = Path.Combine(Folder, "results.csv");
                // The header is written only when the file is new, so a reused folder continues
                // its existing results.csv.
                bool create = !File.Exists(path);
                // Opens in append mode, writing UTF-8 without a byte-order mark; rows end in CRLF.
                using (var writer = new StreamWriter(path, true, new UTF8Encoding(false)))
                {
                    if (create) writer.Write(CsvText.HeaderRow() + "\r\n");
                    writer.Write(CsvRow(r) + "\r\n");
                }
            }
            catch (Exception e)
            {
                m_writeFailed = true;
                Plugin.LogWarning("[Benchmark] Could not write a result row to " + Folder + ": " + e.Message);
            }
        }

        /// <summary>Whole files are written through a temporary file so that a file of the previous
        /// run is never left half-written.</summary>
        static void WriteWhole(string path, string text)
        {
            // Writes to a .tmp file first and then replaces the target. Any exception reaches
            // Finish, which logs it; a .tmp left behind is one of the names Discard removes.
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, text, new UTF8Encoding(false));
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        string BuildCsv()
        {
            var b = new StringBuilder();
            // Builds the full file with the same header and row format that AppendRow uses, so the
            // rewrite matches the appended rows.
            b.Append(CsvText.HeaderRow()).Append("\r\n");
            foreach (var r in m_results) b.Append(CsvRow(r)).Append("\r\n");
            return b.ToString();
        }

        static string CsvRow(SegmentResult r)
        {
            // A result with no info writes empty text fields. Positions get one decimal,
            // milliseconds and GB three, and frame rates two.
            var i = r.Info ?? new SegmentInfo();
            return CsvText.Row(new[] {
                CsvText.Quote(i.Name), CsvText.Quote(i.Biome), CsvText.Quote(i.Weather),
                CsvText.Quote(i.TimeOfDay), CsvText.Quote(i.Height), CsvText.Quote(i.SettingsSet),
                CsvText.Number(i.Position.x, "F1"), CsvText.Number(i.Position.y, "F1"), CsvText.Number(i.Position.z, "F1"),
                CsvText.Integer(r.Frames),
                CsvText.Number(r.AvgMs, "F3"), CsvText.Number(r.MedianMs, "F3"),
                CsvText.Number(r.P95Ms, "F3"), CsvText.Number(r.P99Ms, "F3"), CsvText.Number(r.MaxMs, "F3"),
                CsvText.Number(r.AvgFps, "F2"), CsvText.Number(r.Low1Fps, "F2"), CsvText.Number(r.Low01Fps, "F2"),
                CsvText.Integer(r.Hitches),
                CsvText.Number(r.VramUsedGB, "F3"), CsvText.Number(r.VramBudgetGB, "F3"),
                CsvText.Number(r.RtGpuMs, "F3"),
                CsvText.Number(r.FgRealFps, "F2"), CsvText.Number(r.FgGeneratedFps, "F2") });
        }

        /// <summary>
        /// Any exception from the read is logged, and an empty list is returned, so a context block
        /// that fails is left out instead of failing the run.
        /// </summary>
        static List<string> Guard(Func<List<string>> read)
        {
            try { return read(); }
            catch (Exception e) { Plugin.LogWarning("[Benchmark] The run context is incomplete: " + e.Message); return new List<string>(); }
        }

        /// <summary>Read a value that may not be available; empty text stands for "not captured".</summary>
        static string SafeText(Func<string> read)
        {
            try { return read(); }
            catch (Exception) { return ""; }
        }

        static string CurrentProfile()
        {
            // Empty when there is no preset entry, which DescribeDials treats as no profile.
            return GraphicsConfig.CurrentPreset != null ? GraphicsConfig.CurrentPreset.Value : "";
        }

        /// <summary>FNV-1a over every graphics dial and ray-tracing setting: two segments with the
        /// same fingerprint were measured with identical settings, so their numbers should agree
        /// within the noise.</summary>
        static string DialFingerprint()
        {
            // The dial values are read from a captured PresetData through s_dialFields, so the
            // fingerprint covers exactly the fields that DialFields selects.
            var data = GraphicPresets.CaptureCurrentSettings("");
            // 32-bit FNV-1a offset basis and prime, hashed over each UTF-16 char of "Name=value;"
            // for every dial, in s_dialFields order, then, where ray tracing is offered, for every
            // entry of its section (no preset field holds those), in config order. Values use the
            // invariant culture so the same settings hash the same on any locale. The result is 8
            // upper-case hex digits.
            var entries = new List<string>();
            foreach (var field in s_dialFields)
                entries.Add(field.Name + "=" + Convert.ToString(field.GetValue(data), Inv) + ";");
            // Ray tracing entries are added only when it is offered, and only from the config
            // section that holds RtSunShadows.
            if (BasicMode.RtOffered)
                foreach (var pair in GraphicsConfig.RtSunShadows.ConfigFile)
                    if (pair.Key.Section == GraphicsConfig.RtSunShadows.Definition.Section)
                        entries.Add(pair.Key.Key + "=" + Convert.ToString(pair.Value.BoxedValue, Inv) + ";");
            uint hash = 2166136261u;
            foreach (string entry in entries)
            {
                foreach (char ch in entry)
                {
                    hash ^= ch;
                    hash *= 16777619u;
                }
            }
            return hash.ToString("X8", Inv);
        }

        const int LabelWidth = 20;

        /// <summary>One line of the context block: the label padded to a fixed width, then the
        /// value.</summary>
        static string Row(string label, string value)
        {
            // PadRight never truncates, so a label of 20 characters or more runs straight into its
            // value.
            return label.PadRight(LabelWidth) + value;
        }

        static List<string> CaptureSettingsLines()
        {
            var lines = new List<string>();
            // Order of the settings block: render scale, preset and changed dials, ray tracing,
            // then frame generation.
            lines.Add(Row("Render scale:", RenderScaleText()));
            AddPresetLines(lines);
            lines.Add(Row("Ray tracing:", RtShadows.Active ? RtShadows.Summary : "off"));
            lines.Add(Row("Frame generation:", NativeUpscaler.FrameGenActive ? NativeUpscaler.FrameGenStatusLine : "off"));
            return lines;
        }

        static List<string> CaptureDisplayLines()
        {
            var lines = new List<string>();
            // Total video memory is printed with one decimal in the invariant culture.
            lines.Add(Row("GPU:", VramTracker.GpuName + " (" + VramTracker.TotalVramGB.ToString("F1", Inv) + " GB video memory)"));
            lines.Add(Row("Graphics API:", VramTracker.GraphicsApi + ", " + VramTracker.DriverVersion));
            lines.Add(Row("Screen:", string.Format("{0}x{1}, {2}, display {3} Hz",
                Screen.width, Screen.height, Screen.fullScreenMode, DisplayPacing.DisplayHz)));
            lines.Add(Row("Vsync:", (DisplayPacing.VsyncOn ? "on" : "off") +
                string.Format(" (QualitySettings.vSyncCount {0})", QualitySettings.vSyncCount)));
            int limit = Application.targetFrameRate;
            lines.Add(Row("Frame limit:", (limit > 0 ? $"{limit} fps" : "none") + $" (Application.targetFrameRate {limit})"));
            // The cap is computed for the current vsync state; zero or less prints as "none".
            int cap = DisplayPacing.RenderCap(DisplayPacing.VsyncOn);
            lines.Add(Row("Frame gen limiter:", $"{DisplayPacing.LimitSetting} (0 = the display's rate), {(DisplayPacing.FillChosen ? "fill" : "even")} pacing, " +
                $"half refresh {(DisplayPacing.Half ? "on" : "off")}, the mod's cap on rendered frames: {(cap > 0 ? cap + " fps" : "none")}"));
            return lines;
        }

        static List<string> CaptureCapNotes()
        {
            var notes = new List<string>();
            // Either the mod's vsync flag or a vSyncCount above zero counts as vsync being on.
            if (DisplayPacing.VsyncOn || QualitySettings.vSyncCount > 0)
                notes.Add("Vsync is on, so frame rates cannot go above the display's " +
                          DisplayPacing.DisplayHz + " Hz (or a fraction of it).");
            // Any positive target frame rate adds the limit caveat; zero or negative means no
            // limit.
            if (Application.targetFrameRate > 0)
                notes.Add("A " + Application.targetFrameRate + " FPS limit is active, so frame rates cannot go above it.");
            if (NativeUpscaler.FrameGenActive)
                notes.Add("Frame generation is running: the frame times are the rendered frames only; the " +
                          "generated rate is in the FgGeneratedFps column.");
            return notes;
        }

        static string RenderScaleText()
        {
            string percent = GraphicsConfig.CustomRenderScalePercent != null
                ? GraphicsConfig.CustomRenderScalePercent.Value + "%" : "?";
            // The native upscaler is checked before FSR 1. A selected backend of 2 is labelled
            // DLSS, and any other value is labelled FSR 3.
            if (NativeUpscaler.IsActive)
            {
                string backend = NativeUpscaler.SelectedBackend == 2 ? "DLSS" : "FSR 3";
                return $"{backend} {NativeUpscaler.ModeLabel}, 3D size {NativeUpscaler.RenderWidth}x{NativeUpscaler.RenderHeight} (render scale dial {percent})";
            }
            if (Fsr1Scaler.IsActive)
                return $"FSR 1, 3D size {Fsr1Scaler.RenderWidth}x{Fsr1Scaler.RenderHeight} (render scale dial {percent})";
            // With no upscaler active, only the dial percentage is shown, or "?" when the render
            // scale entry is missing.
            return percent;
        }

        static FieldInfo[] DialFields()
        {
            var found = new List<FieldInfo>();
            // A dial is a public instance field of PresetData, other than Name and CreatedAt, that
            // has a public static GraphicsConfig field of the same name whose type derives from
            // ConfigEntryBase.
            foreach (var field in typeof(PresetData).GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                var entry = typeof(GraphicsConfig).GetField(field.Name, BindingFlags.Public | BindingFlags.Static);
                if (field.Name == nameof(PresetData.Name) || field.Name == nameof(PresetData.CreatedAt) ||
                    entry == null || !typeof(ConfigEntryBase).IsAssignableFrom(entry.FieldType))
                    continue;
                found.Add(field);
            }
            return found.ToArray();
        }

        static void AddPresetLines(List<string> lines)
        {
            // "?" marks a missing preset entry. A profile named "Custom", in any letter case,
            // counts as custom.
            string profile = GraphicsConfig.CurrentPreset != null ? GraphicsConfig.CurrentPreset.Value : "?";
            bool custom = string.Equals(profile, "Custom", StringComparison.OrdinalIgnoreCase);
            var state = GraphicsOverdrive.Config.ConfigMigrator.State;
            PresetData snapshot = null;
            // An unreadable snapshot is treated the same as no snapshot.
            if (!string.IsNullOrEmpty(state.PresetSnapshotJson))
                try { snapshot = JsonUtility.FromJson<PresetData>(state.PresetSnapshotJson); }
                catch (Exception) { snapshot = null; }
            // The base name is the recorded base if there is one. Otherwise it is the profile
            // itself, or "" for a custom profile.
            string baseName = !string.IsNullOrEmpty(state.PresetBase) ? state.PresetBase : custom ? "" : profile;
            var current = GraphicPresets.CaptureCurrentSettings("");

            // "Custom (started from X)" is used only when the profile is custom, a snapshot exists
            // and the base is known; otherwise the profile name is printed.
            lines.Add(Row("Preset:", custom && snapshot != null && baseName.Length > 0
                ? $"Custom (started from {baseName})"
                : profile));
            // With a snapshot, each dial that differs from it is listed with its current and
            // preset value.
            if (snapshot != null)
            {
                var changed = new List<string>();
                foreach (var field in s_dialFields)
                {
                    object value = field.GetValue(current), originalValue = field.GetValue(snapshot);
                    if (!SameDial(value, originalValue))
                        changed.Add(field.Name + " " + DialText(field, value) + " (preset: " + DialText(field, originalValue) + ")");
                }
                if (changed.Count == 0) lines.Add(Row("Changed dials:", baseName.Length > 0
                    ? "none (every dial is as " + baseName + " set it)" : "none"));
                else
                {
                    lines.Add(Row("Changed dials:", changed.Count + (baseName.Length > 0 ? " from " + baseName + ":" : ":")));
                    foreach (string c in changed) lines.Add("  " + c);
                }
            }
            else if (custom)
            {
                // With a custom profile and no snapshot, there is nothing to compare against, so
                // every dial is listed as Name=value.
                lines.Add(Row("Dials:", "the preset this started from is not recorded, so every dial is listed:"));
                var row = new StringBuilder("  ");
                foreach (var field in s_dialFields)
                {
                    string entry = field.Name + "=" + DialText(field, field.GetValue(current));
                    // Lines are wrapped once adding the next entry would pass 110 characters. A
                    // line holding only its two-space indent always takes the next entry, so an
                    // overlong entry still gets a line of its own.
                    if (row.Length > 2 && row.Length + entry.Length > 110)
                    {
                        lines.Add(row.ToString().TrimEnd());
                        row.Clear().Append("  ");
                    }
                    row.Append(entry).Append("  ");
                }
                if (row.Length > 2) lines.Add(row.ToString().TrimEnd());
            }
            else lines.Add(Row("Changed dials:", "none (changing a dial would have made the profile Custom)"));
        }

        static bool SameDial(object a, object b)
        {
            // Floats match within a relative 0.0001. For 100 and 100.005 the difference of 0.005
            // is within 0.0100005, so they match; below a magnitude of 1 the tolerance stays at
            // 0.0001.
            if (a is float x && b is float y)
                return Math.Abs(x - y) <= 0.0001f * Math.Max(1f, Math.Max(Math.Abs(x), Math.Abs(y)));
            return object.Equals(a, b);
        }

        static string DialText(FieldInfo field, object raw)
        {
            // Floats print with at most four decimals, so 1.23456 prints as 1.2346 and 0.75 stays
            // 0.75. Bools print as on or off.
            if (raw is float f) return f.ToString("0.####", Inv);
            if (raw is bool b) return b ? "on" : "off";
            if (raw is int i)
            {
                try
                {
                    var entry = typeof(GraphicsConfig).GetField(field.Name, BindingFlags.Public | BindingFlags.Static)
                        ?.GetValue(null) as ConfigEntryBase;
                    // An int prints as an enum name only when its config entry holds an enum and
                    // the value is defined in it; otherwise it prints as a number.
                    if (entry != null && entry.SettingType.IsEnum && Enum.IsDefined(entry.SettingType, i))
                        return Enum.ToObject(entry.SettingType, i).ToString();
                }
                catch (Exception) { }
                return i.ToString(Inv);
            }
            return Convert.ToString(raw, Inv);
        }

        static List<string> PluginLines()
        {
            var lines = new List<string>();
            var plugins = new List<BepInEx.PluginInfo>(Chainloader.PluginInfos.Values);
            // Plugins are sorted by name, ignoring letter case, so the list does not depend on
            // load order.
            plugins.Sort((a, b) => string.Compare(a.Metadata.Name, b.Metadata.Name, StringComparison.OrdinalIgnoreCase));
            lines.Add("Plugins (" + plugins.Count + "):");
            foreach (var plugin in plugins)
                lines.Add($"  {plugin.Metadata.Name} {plugin.Metadata.Version} ({plugin.Metadata.GUID})");
            return lines;
        }

        // ------------------------------------------------------------------ summary text

        string BuildSummary()
        {
            var s = new StringBuilder();
            s.AppendLine("Graphics Overdrive benchmark: " + KindTitle() + ", " + m_started.ToString("yyyy-MM-dd HH:mm:ss", Inv));
            if (Label.Length > 0) s.AppendLine(Label);
            s.AppendLine();
            s.AppendLine("RUN CONTEXT");
            s.AppendLine(Row("Mod:", "GraphicsOverdrive 1.2.3"));
            // The context block prints in this order: display lines, the settings lines from
            // construction, then the plugin list read now.
            foreach (var line in m_displayLines ?? new List<string>()) s.AppendLine(line);
            foreach (var line in m_settingsLines) s.AppendLine(line);
            foreach (var line in Guard(PluginLines)) s.AppendLine(line);
            var caveats = new List<string>();
            if (m_capNotes != null) caveats.AddRange(m_capNotes);
            caveats.AddRange(m_notes);
            if (caveats.Count > 0)
            {
                s.AppendLine();
                s.AppendLine("NOTES");
                foreach (var note in caveats) s.AppendLine(note);
            }
            s.AppendLine();

            // Without results, the summary stops after the context and notes.
            if (m_results.Count == 0)
            {
                s.AppendLine("No segment was measured.");
                return s.ToString();
            }

            // ----- By settings set -------------------------------------
            var sets = new List<string>();
            // Settings sets appear in the order of their first segment; the first set is the
            // baseline for the "vs first" column.
            foreach (var r in m_results)
            {
                string set = r.Info.SettingsSet ?? "";
                if (!sets.Contains(set)) sets.Add(set);
            }
            bool biomes = false;
            foreach (var r in m_results) biomes = biomes || !string.IsNullOrEmpty(r.Info.Biome);

            s.AppendLine("RESULTS BY SETTINGS SET (only frames after the settle time count)");
            s.AppendLine(string.Format(Inv, "{0,-24}{1,9}{2,9}{3,9}{4,9}{5,9}{6,9}{7,9}",
                "Settings set", "Segments", "Frames", "Avg FPS", "1% low", "p99 ms", "Hitches",
                sets.Count > 1 ? "vs first" : ""));
            double firstAvg = 0;
            for (int k = 0; k < sets.Count; k++)
            {
                var g = Overall(sets[k]);
                if (k == 0) firstAvg = g.AvgFps;
                // The difference is in average FPS against the first set. For example, 66 FPS
                // against a first set's 60 prints "+10.0%". It is left blank for the first set,
                // when there is only one set, or when the first average is zero.
                string delta = sets.Count > 1 && k > 0 && firstAvg > 0
                    ? string.Format(Inv, "{0:+0.0;-0.0;0.0}%", (g.AvgFps - firstAvg) / firstAvg * 100.0) : "";
                s.AppendLine(string.Format(Inv, "{0,-24}{1,9}{2,9}{3,9}{4,9}{5,9}{6,9}{7,9}",
                    Shorten(SetTitle(sets[k]), 23), CountSegments(sets[k]), g.Frames, Num(g.AvgFps, "F1"),
                    Num(g.Low1Fps, "F1"), Num(g.P99Ms, "F2"), g.Hitches, delta));
            }
            s.AppendLine("1% low: FPS at the 99th percentile frame time. p99 ms: that frame time. " +
                         "Hitches: frames longer than twice the median frame time of their segment.");

            // Two sets with the same dial fingerprint should give the same numbers: point it out
            for (int a = 0; a < sets.Count; a++)
                for (int c = a + 1; c < sets.Count; c++)
                {
                    // Every pair of sets is compared. A set with mixed or missing fingerprints
                    // gives "" and is never reported as identical.
                    string fa = SetDials(sets[a]), fc = SetDials(sets[c]);
                    if (fa.Length > 0 && fa == fc)
                        s.AppendLine("Note: the sets '" + SetTitle(sets[a]) + "' and '" + SetTitle(sets[c]) +
                                     "' were measured with identical dials (fingerprint " + fa +
                                     "), so their numbers should agree within the noise.");
                }

            // ----- Detail per set, sub-grouped by biome ----------------
            foreach (var set in sets)
            {
                s.AppendLine();
                s.AppendLine("SETTINGS SET: " + SetTitle(set));
                var indexes = new List<int>();
                for (int i = 0; i < m_results.Count; i++)
                    if (string.Equals(m_results[i].Info.SettingsSet ?? "", set, StringComparison.Ordinal))
                        indexes.Add(i);
                s.AppendLine("  Dials: " + DescribeDials(indexes));

                // Each segment is listed by its own figures in this table; the pooled figures
                // appear only in the tables above and below.
                if (indexes.Count <= MaxSegmentLines)
                {
                    s.AppendLine(string.Format(Inv, "  {0,-34}{1,8}{2,9}{3,9}{4,9}{5,9}",
                        "Segment", "Frames", "Avg FPS", "1% low", "p99 ms", "Hitches"));
                    foreach (int idx in indexes)
                    {
                        var r = m_results[idx];
                        s.AppendLine(string.Format(Inv, "  {0,-34}{1,8}{2,9:F1}{3,9:F1}{4,9:F2}{5,9}",
                            Shorten(r.Info.Name, 33), r.Frames, r.AvgFps, r.Low1Fps, r.P99Ms, r.Hitches));
                    }
                }
                else s.AppendLine("  " + indexes.Count + " segments: see results.csv");

                // The biome table appears in every set as soon as any segment of the run has a
                // biome. Segments without one are grouped as "(no biome)".
                if (biomes)
                {
                    var groups = new List<string>();
                    foreach (int idx in indexes)
                    {
                        string b = m_results[idx].Info.Biome ?? "";
                        if (!groups.Contains(b)) groups.Add(b);
                    }
                    s.AppendLine();
                    s.AppendLine(string.Format(Inv, "  {0,-34}{1,8}{2,9}{3,9}{4,9}{5,9}{6,9}",
                        "Biome", "Segments", "Frames", "Avg FPS", "1% low", "p99 ms", "Hitches"));
                    foreach (var biome in groups)
                    {
                        // Pools only the results of this set and biome, so percentiles are taken
                        // over their merged frames.
                        var g = Pool(i => string.Equals(m_results[i].Info.SettingsSet ?? "", set, StringComparison.Ordinal) &&
                                          string.Equals(m_results[i].Info.Biome ?? "", biome, StringComparison.Ordinal));
                        int segments = 0;
                        foreach (int idx in indexes)
                            if (string.Equals(m_results[idx].Info.Biome ?? "", biome, StringComparison.Ordinal)) segments++;
                        s.AppendLine(string.Format(Inv, "  {0,-34}{1,8}{2,9}{3,9}{4,9}{5,9}{6,9}",
                            Shorten(biome.Length > 0 ? biome : "(no biome)", 33), segments, g.Frames,
                            Num(g.AvgFps, "F1"), Num(g.Low1Fps, "F1"), Num(g.P99Ms, "F2"), g.Hitches));
                    }
                }
            }

            s.AppendLine();
            s.AppendLine("results.csv in this folder has one row per segment and settings set " +
                         "(frame time statistics, video memory, ray tracing GPU ms, frame generation rates).");
            return s.ToString();
        }

        /// <summary>The dial fingerprint of a settings set, or "" when the parts of it were
        /// measured with different dials (a mixed set the summary explains itself).</summary>
        string SetDials(string set)
        {
            // Returns the one fingerprint that every segment of the set shares. It returns "" if
            // any segment has none or if two segments differ.
            string found = null;
            for (int i = 0; i < m_results.Count; i++)
            {
                if (!string.Equals(m_results[i].Info.SettingsSet ?? "", set, StringComparison.Ordinal)) continue;
                string fp = i < m_resultDials.Count ? m_resultDials[i] : "";
                if (fp.Length == 0 || (found != null && found != fp)) return "";
                found = fp;
            }
            return found ?? "";
        }

        string DescribeDials(List<int> indexes)
        {
            // One settings set normally holds one fingerprint; more than one means its segments
            // were measured with different dials, which the summary says in so many words.
            var fingerprints = new List<string>();
            var profiles = new List<string>();
            foreach (int idx in indexes)
            {
                // Indexes beyond the dial or profile lists read as empty, the same as an
                // unrecorded value.
                string fp = idx < m_resultDials.Count ? m_resultDials[idx] : "";
                string profile = idx < m_resultProfiles.Count ? m_resultProfiles[idx] : "";
                if (fp.Length > 0 && !fingerprints.Contains(fp)) fingerprints.Add(fp);
                if (profile.Length > 0 && !profiles.Contains(profile)) profiles.Add(profile);
            }
            // With no fingerprint at all, profiles are not mentioned either.
            if (fingerprints.Count == 0) return "not recorded";
            string text = fingerprints.Count == 1
                ? "fingerprint " + fingerprints[0]
                : "fingerprints " + string.Join(", ", fingerprints.ToArray()) +
                  " (the settings changed while this set was measured)";
            if (profiles.Count > 0) text += ", profile " + string.Join(" / ", profiles.ToArray());
            return text;
        }

        string KindTitle()
        {
            // Known kinds get a readable title; any other kind is printed as it is.
            if (Kind == "menu") return "main menu stress test";
            if (Kind == "world") return "world fly-through";
            if (Kind == "tune") return "Test and Tune session";
            return Kind;
        }

        static string SetTitle(string set)
        {
            // A segment with no set name is grouped under "" and shown as "(not named)".
            return string.IsNullOrEmpty(set) ? "(not named)" : set;
        }

        int CountSegments(string set)
        {
            // Counts with the same ordinal match and null-as-"" rule that Overall uses.
            int n = 0;
            foreach (var r in m_results)
                if (string.Equals(r.Info.SettingsSet ?? "", set, StringComparison.Ordinal)) n++;
            return n;
        }

        static string Shorten(string text, int max)
        {
            // Line breaks become spaces so a name keeps the table on one line.
            text = (text ?? "").Replace("\r", " ").Replace("\n", " ");
            // Text longer than max keeps max − 1 characters plus "~": with a max of 23, a
            // 30-character set name keeps 22 characters and ends in "~".
            return text.Length > max ? text.Substring(0, max - 1) + "~" : text;
        }

        /// <summary>
        /// The invariant culture keeps numbers, dates and hashes the same on every system locale.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // The graphics dials: the preset fields that have a config entry of their own
        static readonly FieldInfo[] s_dialFields = DialFields();
    }
}
