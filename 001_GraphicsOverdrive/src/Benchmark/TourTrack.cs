/*
 * Turns a polyline into samples evenly spaced by arc length, stores a heading and a curvature for
 * each sample, and answers position, heading and curvature queries at any distance by
 * interpolating linearly between two neighbouring samples. The constructor removes repeated
 * points, sums segment lengths, resamples, and only then calls ComputeHeadings, which needs X, Z
 * and Spacing already set. The float and double queries follow the same rules: closed lines wrap
 * sample indices modulo Count, open lines clamp to the last sample. Smoothed averages the samples
 * and sends them back through the same constructor.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GraphicsOverdrive.Benchmark
{
    /// <summary>
    /// One flight line of the tour: arc-length parameterised X/Z with heading and curvature.
    /// All public methods take an absolute distance u in metres; closed lines wrap by their
    /// length, open lines clamp.
    /// </summary>
    public sealed class TourTrack
    {
        public readonly bool Closed;
        public readonly float Step;
        public readonly float[] X;
        public readonly float[] Z;
        public readonly float[] Heading;
        public readonly float[] Curvature;
        public readonly float Length;
        public readonly float Spacing;

        public int Count => X.Length;

        public TourTrack(IList<Vector2> points, bool closed, float step = 4f)
        {
            Closed = closed;
            Step = step;
            var pts = new List<Vector2>(points.Count + 1);
            // Drops each point within 1e-3 m of the one kept before it (squared distance 1e-6), so
            // no segment has zero length.
            foreach (var p in points)
                if (pts.Count == 0 || (p - pts[pts.Count - 1]).sqrMagnitude > 1e-6f)
                    pts.Add(p);
            // A closed input that repeats its first point at the end loses that copy; the closing
            // segment comes back through the modulo index below.
            if (closed && pts.Count > 1 && (pts[0] - pts[pts.Count - 1]).sqrMagnitude < 1e-6f)
                pts.RemoveAt(pts.Count - 1);
            if (pts.Count < 2)
                throw new ArgumentException("A line needs two different points.");

            // A closed line has one segment per point, the last joining back to the first; an open
            // line has one fewer.
            int n = closed ? pts.Count : pts.Count - 1;
            var cum = new float[n + 1];                      // cumulative polyline length per vertex
            for (int j = 0; j < n; j++)
                cum[j + 1] = cum[j] + Vector2.Distance(pts[j], pts[(j + 1) % pts.Count]);
            float total = cum[n];

            // Closed lines round, so the spacing is exactly total/steps and no sample repeats the
            // start; open lines use ceiling plus one, so both ends are samples. Example: open
            // total 10 m with step 4 gives 4 samples at 3.33 m, never wider than step.
            int steps = Mathf.Max(2, closed
                ? Mathf.RoundToInt(total / step)
                : Mathf.CeilToInt(total / step) + 1);
            float dx = closed ? total / steps : total / (steps - 1);

            X = new float[steps];
            Z = new float[steps];
            int seg = 0;
            for (int k = 0; k < steps; k++)
            {
                float d = k * dx;
                while (seg < n - 1 && cum[seg + 1] < d) seg++;
                float segLen = cum[seg + 1] - cum[seg];
                float t = segLen > 1e-6f ? Mathf.Clamp01((d - cum[seg]) / segLen) : 0f;
                var p = Vector2.Lerp(pts[seg], pts[(seg + 1) % pts.Count], t);
                X[k] = p.x;
                Z[k] = p.y;
            }

            // Open length is (steps-1)*dx, which equals total up to rounding; a closed line also
            // covers the dx gap from the last sample back to the first.
            Length = closed ? total : (steps - 1) * dx;      // arc length actually covered
            Spacing = dx;
            Heading = new float[steps];
            Curvature = new float[steps];
            ComputeHeadings();
        }

        void ComputeHeadings()
        {
            int n = Count;
            for (int i = 0; i < n; i++)                      // central difference; an open line uses one-sided at the ends
            {
                int im = i > 0 ? i - 1 : (Closed ? n - 1 : 0);
                int ip = i < n - 1 ? i + 1 : (Closed ? 0 : n - 1);
                float ddx = X[ip] - X[im];
                float ddz = Z[ip] - Z[im];
                // Heading 0 points along +z and π/2 along +x. Where both neighbours coincide, the
                // previous sample's heading is reused.
                Heading[i] = Mathf.Abs(ddx) + Mathf.Abs(ddz) > 1e-6f ? Mathf.Atan2(ddx, ddz) : (i > 0 ? Heading[i - 1] : 0f);
            }
            // After unwrapping, the headings form one continuous sequence and may run beyond ±π.
            for (int i = 1; i < n; i++)                      // unwrap so interpolating across ±π cannot spin the wrong way
            {
                float d = Heading[i] - Heading[i - 1];
                while (d > Mathf.PI) { Heading[i] -= 2f * Mathf.PI; d = Heading[i] - Heading[i - 1]; }
                while (d < -Mathf.PI) { Heading[i] += 2f * Mathf.PI; d = Heading[i] - Heading[i - 1]; }
            }
            for (int i = 0; i < n; i++)                      // curvature = heading change / arc length
            {
                int im = i > 0 ? i - 1 : (Closed ? n - 1 : 0);
                int ip = i < n - 1 ? i + 1 : (Closed ? 0 : n - 1);
                float dHeading = Heading[ip] - Heading[im];
                if (Closed)
                {
                    // At the seam, sample 0 and sample n-1 are neighbours, but their unwrapped
                    // headings differ by the whole turns a loop builds up, so the difference is
                    // folded back into ±π.
                    if (i == 0 || i == n - 1)                // the unwrapped headings jump by whole turns at the wrap seam
                    {
                        while (dHeading > Mathf.PI) dHeading -= 2f * Mathf.PI;
                        while (dHeading < -Mathf.PI) dHeading += 2f * Mathf.PI;
                    }
                }
                // Interior samples span two spacings; open ends span one. At the closed seam ip <
                // im, and adding n restores two: i = 0 gives 1 - (n-1) + n = 2.
                float ds = (ip - im + (Closed && ip < im ? n : 0)) * Spacing;
                Curvature[i] = ds > 1e-4f ? dHeading / ds : 0f;
            }
        }

        /// <summary>Absolute distance wrapped/clamped into the line.</summary>
        public float Wrap(float u) => Closed
            ? (Length > 0f ? Mathf.Repeat(u, Length) : 0f)
            : Mathf.Clamp(u, 0f, Length);

        /// <summary>
        /// Maps u to a sample pair and a fraction. Example: u = 10 with Spacing 4 gives i0 = 2, i1
        /// = 3, t = 0.5. On an open line u = Length lands on the last sample with t = 0.
        /// </summary>
        void Locate(float u, out int i0, out int i1, out float t)
        {
            u = Wrap(u);
            float f = u / Spacing;
            i0 = Mathf.FloorToInt(f);
            t = f - i0;
            int n = Count;
            if (Closed)
            {
                // Float rounding can make f reach n even after Wrap, so the index is reduced
                // modulo n again.
                i0 = ((i0 % n) + n) % n;
                i1 = (i0 + 1) % n;
            }
            else
            {
                i0 = Mathf.Clamp(i0, 0, n - 1);
                i1 = Mathf.Min(i0 + 1, n - 1);
                if (i0 == i1) t = 0f;
            }
        }

        /// <summary>Double-precision Wrap.</summary>
        public double WrapD(double u)
        {
            if (Closed)
            {
                if (Length <= 0f) return 0.0;
                // The C# remainder keeps the sign of u, so a negative result is shifted up by one
                // Length.
                double m = u % Length;
                return m < 0.0 ? m + Length : m;
            }
            return Math.Min(Math.Max(u, 0.0), Length);
        }

        /// <summary>
        /// Same as Locate, but the division and floor run in double, so large distances keep their
        /// fractional part; the floor goes through long before the modulo.
        /// </summary>
        void LocateD(double u, out int i0, out int i1, out float t)
        {
            u = WrapD(u);
            double f = u / Spacing;
            double bf = Math.Floor(f);
            t = (float)(f - bf);
            int n = Count;
            if (Closed)
            {
                i0 = (int)((((long)bf) % n + n) % n);
                i1 = (i0 + 1) % n;
            }
            else
            {
                i0 = (int)Math.Min(Math.Max(bf, 0.0), n - 1);
                i1 = Math.Min(i0 + 1, n - 1);
                if (i0 == i1) t = 0f;
            }
        }

        public Vector2 PositionAtD(double u)
        {
            LocateD(u, out int i0, out int i1, out float t);
            return new Vector2(Mathf.Lerp(X[i0], X[i1], t), Mathf.Lerp(Z[i0], Z[i1], t));
        }

        public float HeadingAtD(double u)
        {
            LocateD(u, out int i0, out int i1, out float t);
            // Across the closed seam the stored headings can differ by whole turns, so h1 is
            // shifted to within π of h0 and the blend takes the shorter way round.
            float h0 = Heading[i0], h1 = Heading[i1];
            while (h1 - h0 > Mathf.PI) h1 -= 2f * Mathf.PI;
            while (h1 - h0 < -Mathf.PI) h1 += 2f * Mathf.PI;
            return Mathf.Lerp(h0, h1, t);
        }

        public Vector2 PositionAt(float u)
        {
            Locate(u, out int i0, out int i1, out float t);
            return new Vector2(Mathf.Lerp(X[i0], X[i1], t), Mathf.Lerp(Z[i0], Z[i1], t));
        }

        public float HeadingAt(float u)
        {
            Locate(u, out int i0, out int i1, out float t);
            float h0 = Heading[i0], h1 = Heading[i1];
            while (h1 - h0 > Mathf.PI) h1 -= 2f * Mathf.PI;
            while (h1 - h0 < -Mathf.PI) h1 += 2f * Mathf.PI;
            return Mathf.Lerp(h0, h1, t);
        }

        public float CurvatureAt(float u)
        {
            Locate(u, out int i0, out int i1, out float t);
            return Mathf.Lerp(Curvature[i0], Curvature[i1], t);
        }

        /// <summary>Distance of the vertex closest to (x,z). Searches an arc-length window around hint.</summary>
        public float NearestU(float x, float z, float hint = 0f, float window = 0f)
        {
            // With no window every sample is scanned. Otherwise the scan covers h-w..h+w, which
            // wraps on closed lines. Example: hint 100, window 20, Spacing 4 scans samples 20 to
            // 30. The result is a sample distance, so its precision is one Spacing.
            int n = Count;
            int k0 = 0, k1 = n - 1;
            if (window > 0f)
            {
                int h = Mathf.RoundToInt(Wrap(hint) / Spacing);
                int w = Mathf.CeilToInt(window / Spacing);
                k0 = h - w; k1 = h + w;
                if (!Closed) { k0 = Mathf.Max(0, k0); k1 = Mathf.Min(n - 1, k1); }
            }
            float best = float.MaxValue; int bi = Mathf.Clamp(k0, 0, n - 1);
            for (int k = k0; k <= k1; k++)
            {
                int i = Closed ? ((k % n) + n) % n : k;
                float ex = X[i] - x, ez = Z[i] - z;
                float d = ex * ex + ez * ez;
                if (d < best) { best = d; bi = i; }
            }
            return bi * Spacing;
        }

        /// <summary>
        /// Arc-length ahead from u0 to u1 along travel direction. Closed lines go around the
        /// loop; open lines do not wrap, so a target behind the current U is a negative.
        /// </summary>
        public float Ahead(float u0, float u1)
        {
            // On a closed line Repeat returns a value in [0, Length), so a target just behind u0
            // counts as almost a full lap ahead.
            if (!Closed) return u1 - u0;
            return Mathf.Repeat(u1 - u0, Length);
        }

        public float MaxAbsCurvature()
        {
            float m = 0f;
            foreach (var c in Curvature) m = Mathf.Max(m, Mathf.Abs(c));
            return m;
        }

        /// <summary>
        /// Symmetric moving-average smoothing over arc-length windows. The result is new (the original is unchanged)
        /// and uses the same resampling step.
        /// </summary>
        public static TourTrack Smoothed(TourTrack t, float windowMeters, int passes = 1)
        {
            int n = t.Count;
            // Half-width in samples: a 24 m window with Spacing 4 gives 3, so each average covers
            // 7 samples.
            int half = Mathf.Max(1, Mathf.RoundToInt(windowMeters / t.Spacing / 2f));
            var xs = (float[])t.X.Clone();
            var zs = (float[])t.Z.Clone();
            for (int pass = 0; pass < passes; pass++)
            {
                var nx = new float[n];
                var nz = new float[n];
                for (int i = 0; i < n; i++)
                {
                    float sumx = 0f, sumz = 0f; int count = 0;
                    // An open line must not average across its ends (that would slide the endpoints inward).
                    int h = t.Closed ? half : Mathf.Min(half, Mathf.Min(i, n - 1 - i));
                    for (int k = -h; k <= h; k++)
                    {
                        int idx = t.Closed ? ((i + k) % n + n) % n : i + k;
                        sumx += xs[idx]; sumz += zs[idx]; count++;
                    }
                    nx[i] = sumx / count; nz[i] = sumz / count;
                }
                // Each pass averages the previous pass's output, not the original samples.
                xs = nx; zs = nz;
            }
            var pts = new List<Vector2>(n);
            for (int i = 0; i < n; i++) pts.Add(new Vector2(xs[i], zs[i]));
            // The averaged points are resampled again at the same Step; averaging pulls curves
            // inward, so Length can come out shorter.
            return new TourTrack(pts, t.Closed, t.Step);
        }
    }
}
