/*
 * Collects per-segment frame timing for each settings fingerprint and turns it into average fps,
 * frame time and 1% / 0.1% lows. TuneTableCore assigns each segment name a stable index and keeps
 * at most MaxColumns live TuneColumns. When one more is needed, it moves the least-recently-used
 * unpinned column to an archive. Each TuneColumn holds TuneCells by segment index. A cell records
 * frame times in a FloatRing and recomputes its figures through LiveStats on Refresh, or holds
 * fixed figures copied from a SegmentResult by Freeze. RollingWindow feeds LiveStats the same way,
 * over a time span instead of a frame count.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using GraphicsOverdrive.Benchmark;

namespace GraphicsOverdrive.Tune
{
    /// <summary>
    /// Plain row comparing a segment's entry figures with current ones; this file fills none of its
    /// fields.
    /// </summary>
    public sealed class TuneSegmentRow
    {
        public string Name = "";
        public string Scene = "";
        public float EntryAvgFps;
        public float EntryLow1Fps;
        public float NowAvgFps;
        public float NowLow1Fps;
        public int EntryFrames;
        public int NowFrames;
        public bool Slowest;
    }

    /// <summary>
    /// Fixed-size ring that overwrites its oldest value once full; m_head is the next slot to
    /// write.
    /// </summary>
    internal sealed class FloatRing
    {
        readonly float[] m_data;
        int m_head;
        int m_count;

        public FloatRing(int capacity) { m_data = new float[capacity]; }

        public int Count { get { return m_count; } }
        public int Capacity { get { return m_data.Length; } }

        public void Add(float value)
        {
            m_data[m_head] = value;
            m_head++;
            if (m_head == m_data.Length) m_head = 0;
            if (m_count < m_data.Length) m_count++;
        }

        /// <summary>
        /// Age 0 is the oldest stored value, and callers pass 0 to Count-1. Example: capacity 4
        /// after six adds leaves head 2 and count 4, so age 0 maps to index 2, which holds the
        /// third value added.
        /// </summary>
        public float FromOldest(int age)
        {
            var index = m_head - m_count + age;
            if (index < 0) index += m_data.Length;
            return m_data[index];
        }

        /// <summary>
        /// When into is shorter than Count, the newest values are kept. With 100 stored and a
        /// 30-slot array, skip is 70 and ages 70 to 99 are copied. Returns the number copied.
        /// </summary>
        public int CopyOldestFirst(float[] into)
        {
            if (into == null || into.Length == 0) return 0;
            var take = Math.Min(into.Length, m_count);
            var skip = m_count - take;
            for (var i = 0; i < take; i++) into[i] = FromOldest(skip + i);
            return take;
        }

        /// <summary>
        /// Only resets positions; old values stay in the array until they are overwritten.
        /// </summary>
        public void Clear()
        {
            m_head = 0;
            m_count = 0;
        }
    }

    internal static class LiveStats
    {
        /// <summary>
        /// Sorts the first n entries of scratch in place, so the caller's buffer is reordered.
        /// Example: 120 frames over 2 s give 60 fps and 16.67 ms.
        /// </summary>
        public static void Compute(float[] scratch, int n, double totalSeconds,
            out float avgFps, out float avgMs, out float low1Fps, out float low01Fps)
        {
            avgFps = avgMs = low1Fps = low01Fps = 0f;
            // Every output stays 0 for no frames or a total that is not positive; NaN fails this
            // check too.
            if (n <= 0 || !(totalSeconds > 0.0)) return;
            Array.Sort(scratch, 0, n);
            avgFps = (float)(n / totalSeconds);
            avgMs = (float)(totalSeconds / n * 1000.0);
            // After the ascending sort, larger indices hold longer frames. Each low takes the
            // frame time at the index FrameStats.LowIndex gives and inverts it to fps.
            low1Fps = (float)(1.0 / scratch[FrameStats.LowIndex(n, 0.99f)]);
            low01Fps = (float)(1.0 / scratch[FrameStats.LowIndex(n, 0.999f)]);
        }
    }

    // Ring of recent frame times that drops the oldest frames until the remaining span fits the window
    internal sealed class RollingWindow
    {
        readonly float[] m_data;
        readonly float[] m_scratch;
        readonly double m_seconds;
        int m_head;
        int m_count;
        double m_sum;

        public RollingWindow(float seconds, int capacity)
        {
            m_seconds = seconds;
            m_data = new float[capacity];
            m_scratch = new float[capacity];
        }

        public int Count { get { return m_count; } }
        public double Seconds { get { return m_sum; } }

        public void Add(float dt)
        {
            // A full buffer drops its oldest entry first, so the count never exceeds capacity.
            if (m_count == m_data.Length) DropOldest();
            m_data[m_head] = dt;
            m_head++;
            if (m_head == m_data.Length) m_head = 0;
            m_count++;
            m_sum += dt;
            while (m_count > 1 && m_sum > m_seconds) DropOldest();
        }

        void DropOldest()
        {
            // The oldest entry sits m_count slots behind the write position, wrapped once.
            var tail = m_head - m_count;
            if (tail < 0) tail += m_data.Length;
            m_sum -= m_data[tail];
            m_count--;
            if (m_count == 0) m_sum = 0.0; // exact zero instead of accumulated cancellation residue
        }

        public void Clear()
        {
            m_head = 0;
            m_count = 0;
            m_sum = 0.0;
        }

        /// <summary>
        /// Re-adds the stored frames into a fresh total instead of using the running m_sum. The
        /// scratch copy lets LiveStats sort without disturbing ring order.
        /// </summary>
        public void Stats(out float fps, out float frameMs, out float low1Fps, out float low01Fps)
        {
            var tail = m_head - m_count;
            if (tail < 0) tail += m_data.Length;
            var total = 0.0;
            for (var i = 0; i < m_count; i++)
            {
                var dt = m_data[(tail + i) % m_data.Length];
                m_scratch[i] = dt;
                total += dt;
            }
            LiveStats.Compute(m_scratch, m_count, total, out fps, out frameMs, out low1Fps, out low01Fps);
        }
    }

    internal sealed class TuneCell
    {
        public const int Capacity = 2048; // frame-time ring per cell — reached within ~10 s at 200 fps, covers ~34 s at 60 fps

        FloatRing m_ring;
        bool m_dirty = true;

        /// <summary>
        /// Counts every Add, while Frames is limited to the ring's size.
        /// </summary>
        public long TotalFrames;
        public int Frames;
        public float AvgFps, AvgMs, Low1Fps, Low01Fps;
        public bool Frozen;
        public SegmentResult FrozenResult;
        public SegmentResult Result;
        public bool ResultDirty = true;
        public CellFigures Figures;

        /// <summary>
        /// A frozen cell has data when its stored result had frames; a live cell has data when its
        /// ring holds any.
        /// </summary>
        public bool HasData { get { return Frozen ? Frames > 0 : m_ring != null && m_ring.Count > 0; } }

        public void Add(float dt)
        {
            if (Frozen)
            {
                Frozen = false; // reused after hydration (fresh capture)
                FrozenResult = null;
                m_ring = null;
                Figures = default(CellFigures);
            }
            if (m_ring == null) m_ring = new FloatRing(Capacity);
            m_ring.Add(dt);
            TotalFrames++;
            m_dirty = true;
            ResultDirty = true;
        }

        /// <summary>
        /// scratch must hold at least Capacity entries. A frozen or unchanged cell keeps its
        /// current figures.
        /// </summary>
        public void Refresh(float[] scratch)
        {
            if (Frozen || !m_dirty) return;
            m_dirty = false;
            var n = m_ring == null ? 0 : m_ring.Count;
            var total = 0.0;
            for (var i = 0; i < n; i++)
            {
                var dt = m_ring.FromOldest(i);
                scratch[i] = dt;
                total += dt;
            }
            Frames = n;
            LiveStats.Compute(scratch, n, total, out AvgFps, out AvgMs, out Low1Fps, out Low01Fps);
        }

        /// <summary>
        /// Returns frame times oldest first, or null when the cell is frozen or has recorded
        /// nothing.
        /// </summary>
        public float[] CopyFrames()
        {
            if (Frozen || m_ring == null) return null;
            var result = new float[m_ring.Count];
            for (var i = 0; i < result.Length; i++) result[i] = m_ring.FromOldest(i);
            return result;
        }

        /// <summary>
        /// Drops the ring and takes every figure from result, so Refresh and CopyFrames return
        /// nothing new until Add records a new frame.
        /// </summary>
        public void Freeze(SegmentResult result)
        {
            Frozen = true;
            FrozenResult = result;
            Result = result;
            ResultDirty = false;
            m_ring = null;
            m_dirty = false;
            Frames = result.Frames;
            AvgFps = result.AvgFps;
            AvgMs = result.AvgMs;
            Low1Fps = result.Low1Fps;
            Low01Fps = result.Low01Fps;
        }
    }

    internal sealed class TuneColumn
    {
        public string Fingerprint = "";
        public string Label = "";
        public readonly List<TuneCell> Cells = new List<TuneCell>();
        public long LastUse;
        public bool Pinned;

        /// <summary>
        /// Pads Cells with nulls up to segmentIndex even when create is false, so the list can hold
        /// gaps. A negative index returns null.
        /// </summary>
        public TuneCell Cell(int segmentIndex, bool create)
        {
            if (segmentIndex < 0) return null;
            while (Cells.Count <= segmentIndex) Cells.Add(null);
            var cell = Cells[segmentIndex];
            if (cell == null && create) Cells[segmentIndex] = cell = new TuneCell();
            return cell;
        }

        public int CellsWithData()
        {
            var n = 0;
            foreach (var cell in Cells)
                if (cell != null && cell.HasData) n++;
            return n;
        }
    }

    internal sealed class TuneTableCore
    {
        /// <summary>
        /// Upper bound on live columns; Column evicts one before adding past it.
        /// </summary>
        public const int MaxColumns = 16;

        readonly List<SegmentInfo> m_segments = new List<SegmentInfo>();
        readonly Dictionary<string, int> m_segmentIndex = new Dictionary<string, int>(StringComparer.Ordinal);
        readonly List<TuneColumn> m_live = new List<TuneColumn>();
        readonly List<TuneColumn> m_archive = new List<TuneColumn>();
        /// <summary>
        /// Rises on every Column call and hydration step, giving each column a LastUse order for
        /// eviction.
        /// </summary>
        long m_useCounter;

        public IReadOnlyList<SegmentInfo> Segments { get { return m_segments; } }
        public IReadOnlyList<TuneColumn> Live { get { return m_live; } }
        public IReadOnlyList<TuneColumn> Archive { get { return m_archive; } }

        /// <summary>
        /// The first call for a name stores a copy of info and fixes its index. Later calls return
        /// that index and ignore info. A null name is stored as "".
        /// </summary>
        public int SegmentIndex(string name, SegmentInfo info)
        {
            if (name == null) name = "";
            if (m_segmentIndex.TryGetValue(name, out var existing)) return existing;
            var index = m_segments.Count;
            m_segments.Add(CopyOf(info, name));
            m_segmentIndex[name] = index;
            return index;
        }

        /// <summary>
        /// Unlike SegmentIndex, a null name is not mapped to "" here and yields -1.
        /// </summary>
        public int SegmentIndexOf(string name)
        {
            if (name == null || !m_segmentIndex.TryGetValue(name, out var index)) return -1;
            return index;
        }

        /// <summary>
        /// The copy blanks SettingsSet and replaces null text fields with "", so stored segments do
        /// not depend on the caller's object.
        /// </summary>
        static SegmentInfo CopyOf(SegmentInfo i, string name)
        {
            if (i == null) return new SegmentInfo { Name = name };
            return new SegmentInfo
            {
                Name = name,
                Biome = i.Biome ?? "",
                Weather = i.Weather ?? "",
                TimeOfDay = i.TimeOfDay ?? "",
                Height = i.Height ?? "",
                SettingsSet = "",
                Position = i.Position
            };
        }

        /// <summary>
        /// Searches live columns only, so an archived fingerprint is not found and Column creates a
        /// fresh live column for it.
        /// </summary>
        public TuneColumn Find(string fingerprint)
        {
            foreach (var c in m_live)
                if (c.Fingerprint == fingerprint) return c;
            return null;
        }

        public TuneColumn Column(string fingerprint, string label)
        {
            var column = Find(fingerprint);
            if (column == null)
            {
                if (m_live.Count >= MaxColumns) EvictOne();
                column = new TuneColumn { Fingerprint = fingerprint, Label = label ?? "" };
                m_live.Add(column);
            }
            // Every call, including one for an existing column, marks it as most recently used.
            column.LastUse = ++m_useCounter;
            return column;
        }

        /// <summary>
        /// Picks the unpinned column with the smallest LastUse and moves it to the archive, keeping
        /// its cells.
        /// </summary>
        void EvictOne()
        {
            TuneColumn victim = null;
            foreach (var c in m_live)
            {
                if (c.Pinned) continue;
                if (victim == null || c.LastUse < victim.LastUse) victim = c;
            }
            if (victim == null) victim = m_live[0]; // every live column pinned — forced eviction of the oldest
            m_live.Remove(victim);
            m_archive.Add(victim);
        }

        /// <summary>
        /// Affects live columns only; an unknown or archived fingerprint is ignored.
        /// </summary>
        public void Pin(string fingerprint, bool pinned)
        {
            var column = Find(fingerprint);
            if (column != null) column.Pinned = pinned;
        }

        public void Clear()
        {
            m_segments.Clear();
            m_segmentIndex.Clear();
            m_live.Clear();
            m_archive.Clear();
            m_useCounter = 0;
        }

        /// <summary>
        /// Archived columns come first, then live ones, each in list order.
        /// </summary>
        public IEnumerable<TuneColumn> AllColumns()
        {
            foreach (var c in m_archive) yield return c;
            foreach (var c in m_live) yield return c;
        }

        // hydration — the oldest columns beyond the cap go to the archive, the rest stay live in the input's own order
        public void Restore(IList<TuneColumn> columnsOldestFirst)
        {
            // Appends to any columns already held. Example with an empty table and 20 columns: the
            // first 4 are archived, 16 stay live, and LastUse rises 1 to 20, so the next eviction
            // takes the earliest unpinned live column.
            var archiveCount = Math.Max(0, columnsOldestFirst.Count - MaxColumns);
            for (var i = 0; i < columnsOldestFirst.Count; i++)
            {
                var c = columnsOldestFirst[i];
                c.LastUse = ++m_useCounter;
                if (i < archiveCount) m_archive.Add(c);
                else m_live.Add(c);
            }
        }
    }
}
