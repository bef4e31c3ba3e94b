using System;
using System.Collections.Generic;
using UnityEngine;

namespace GraphicsOverdrive.Benchmark
{
    /// <summary>
    /// Smooth flight-line helpers: Catmull–Rom and Hermite sampling, Dubins connectors from an arbitrary pose
    /// onto a track, and corner filleting. The track itself is never deformed.
    /// </summary>
    public static class TourSpline
    {
        /// <summary>
        /// Catmull–Rom through control points, sampled at roughly <paramref name="spacing"/> metres. Uses the
        /// centripetal parameterisation (alpha = 0.5), which avoids cusps and self-intersections within a segment.
        /// </summary>
        public static List<Vector2> CatmullRom(IList<Vector2> waypoints, bool closed, float spacing = 3f)
        {
            var result = new List<Vector2>();
            int n = waypoints.Count;
            // Fewer than two points form no segment, so a copy of the input is returned.
            if (n < 2) { result.AddRange(waypoints); return result; }
            int segments = closed ? n : n - 1;
            for (int s = 0; s < segments; s++)
            {
                Vector2 p1 = waypoints[s];
                Vector2 p2 = waypoints[(s + 1) % n];
                // On an open line a missing neighbour is extrapolated by mirroring the far point
                // across the end.
                Vector2 p0 = closed ? waypoints[((s - 1) + n) % n] : (s > 0 ? waypoints[s - 1] : p1 + (p1 - p2));
                Vector2 p3 = closed ? waypoints[(s + 2) % n] : (s + 2 < n ? waypoints[s + 2] : p2 + (p2 - p1));
                float t0 = 0f;
                // Knot gaps are the square root of distance (alpha 0.5). The 1e-3 floor stops
                // coincident points from making a zero gap and a division by zero below.
                float t1 = Mathf.Sqrt(Mathf.Max(Vector2.Distance(p0, p1), 1e-3f));
                float t2 = t1 + Mathf.Sqrt(Mathf.Max(Vector2.Distance(p1, p2), 1e-3f));
                float t3 = t2 + Mathf.Sqrt(Mathf.Max(Vector2.Distance(p2, p3), 1e-3f));
                // Samples are even in the knot parameter, not in arc length, so the spacing is
                // only approximate. Each segment gets at least 2.
                int steps = Mathf.Max(2, Mathf.CeilToInt(Vector2.Distance(p1, p2) / spacing));
                // A segment emits t1 inclusive to t2 exclusive, so the next segment supplies p2
                // with no duplicate.
                for (int i = 0; i < steps; i++)
                {
                    float t = Mathf.Lerp(t1, t2, i / (float)steps);
                    Vector2 A1 = (t1 - t) / (t1 - t0) * p0 + (t - t0) / (t1 - t0) * p1;
                    Vector2 A2 = (t2 - t) / (t2 - t1) * p1 + (t - t1) / (t2 - t1) * p2;
                    Vector2 A3 = (t3 - t) / (t3 - t2) * p2 + (t - t2) / (t3 - t2) * p3;
                    Vector2 B1 = (t2 - t) / (t2 - t0) * A1 + (t - t0) / (t2 - t0) * A2;
                    Vector2 B2 = (t3 - t) / (t3 - t1) * A2 + (t - t1) / (t3 - t1) * A3;
                    Vector2 C = (t2 - t) / (t2 - t1) * B1 + (t - t1) / (t2 - t1) * B2;
                    result.Add(C);
                }
            }
            // An open curve has no following segment to supply its final point.
            if (!closed) result.Add(waypoints[n - 1]);
            return result;
        }

        /// <summary>
        /// One Hermite segment: starts at p0 with a given heading and arrives at p1 with a given heading. The tangent
        /// magnitude is the chord length times <paramref name="scale"/> (Bezier handle proportional to the distance covered).
        /// </summary>
        public static List<Vector2> Hermite(Vector2 p0, float h0, Vector2 p1, float h1, float spacing = 3f, float scale = 1f)
        {
            float chord = Vector2.Distance(p0, p1);
            // (sin, cos) turns a heading into a direction, matching the track convention of 0 down
            // +z.
            var m0 = new Vector2(Mathf.Sin(h0), Mathf.Cos(h0)) * chord * scale;
            var m1 = new Vector2(Mathf.Sin(h1), Mathf.Cos(h1)) * chord * scale;
            // The 1.2 factor allows for the curve being longer than its chord. At least 4 steps,
            // and steps + 1 points including both ends.
            int steps = Mathf.Max(4, Mathf.CeilToInt(chord * 1.2f / spacing));
            var pts = new List<Vector2>(steps + 1);
            for (int i = 0; i <= steps; i++)
            {
                float t = i / (float)steps;
                float t2 = t * t, t3 = t2 * t;
                float b0 = 2f * t3 - 3f * t2 + 1f;          //  p0
                float b1 = t3 - 2f * t2 + t;                //  m0
                float b2 = -2f * t3 + 3f * t2;              //  p1
                float b3 = t3 - t2;                         //  m1
                pts.Add(b0 * p0 + b1 * m0 + b2 * p1 + b3 * m1);
            }
            return pts;
        }

        public struct DubinsPath
        {
            public int Turn0, Turn1;            // +1 = right, -1 = left, for the first arc and the last
            /// <summary>
            /// Heading along the straight, which both arcs meet tangentially.
            /// </summary>
            public float Phi;
            public float Arc0, Arc1;            // arc angles, both >= 0
            public float Straight;
            /// <summary>
            /// Length = radius × (Arc0 + Arc1) + Straight.
            /// </summary>
            public float Length;
            public Vector2 Center0, Center1;
            public Vector2 Tangent0, Tangent1;  // end of arc 0 / start of arc 1, kept for point generation
        }

        /// <summary>
        /// Right vector of a heading, the direction a right-turn centre is displaced along. Heading 0 looks down +z
        /// and "right" is +x.
        /// </summary>
        static Vector2 RightOf(float heading) => new Vector2(Mathf.Cos(heading), -Mathf.Sin(heading));

        /// <summary>
        /// Result in [0, 2π). Angles within 1e-4 of a full turn snap to 0, so a rounding residue
        /// does not become a full loop.
        /// </summary>
        static float Mod2Pi(float a)
        {
            a %= 2f * Mathf.PI;
            if (a < 0f) a += 2f * Mathf.PI;
            return a > 2f * Mathf.PI - 1e-4f ? 0f : a;
        }

        /// <summary>
        /// Shortest of the four arc–straight–arc Dubins paths from (p0,h0) to (p1,h1) with every arc at radius <paramref name="radius"/>.
        /// </summary>
        public static bool DubinsShortest(Vector2 p0, float h0, Vector2 p1, float h1, float radius, out DubinsPath best)
        {
            best = default;
            best.Length = float.MaxValue;
            float r = Mathf.Max(1f, radius);
            for (int turn0 = -1; turn0 <= 1; turn0 += 2)
            for (int turn1 = -1; turn1 <= 1; turn1 += 2)
            {
                // Each centre sits r to the right of its pose for a right turn and r to the left
                // for a left turn.
                Vector2 c0 = p0 + turn0 * r * RightOf(h0);
                Vector2 c1 = p1 + turn1 * r * RightOf(h1);
                Vector2 dv = c1 - c0;
                float d = dv.magnitude;
                float baseAngle = Mathf.Atan2(dv.x, dv.y);     // heading from c0 towards c1
                float[] phis;
                if (turn0 == turn1)
                {
                    phis = new[] { baseAngle };                // RSR / LSL have exactly one outer tangent direction
                }
                else
                {
                    if (d < 2f * r + 0.001f) continue;         // unreachable: the two circles touch or overlap
                    // An inner tangent leans off the centre line by asin(2r/d). Both signs are
                    // tried, and the check below keeps the one that fits the turn pair. Example: d
                    // = 4r gives 30°.
                    float a = Mathf.Asin(Mathf.Clamp(2f * r / d, -1f, 1f));
                    phis = new[] { baseAngle + a, baseAngle - a };
                }
                foreach (float phi in phis)
                {
                    // Tangent points lie r from each centre, on the side opposite its turn
                    // relative to heading phi.
                    Vector2 t0 = c0 - turn0 * r * RightOf(phi);
                    Vector2 t1 = c1 - turn1 * r * RightOf(phi);
                    Vector2 v = t1 - t0;
                    Vector2 tangent = new Vector2(Mathf.Sin(phi), Mathf.Cos(phi));
                    float straight = Vector2.Dot(v, tangent);  // negative means the straight would run backwards
                    float cross = v.x * tangent.y - v.y * tangent.x;
                    // Rejects a candidate whose straight does not run along phi. The cross
                    // tolerance grows with the segment length.
                    if (straight < -0.01f || Mathf.Abs(cross) > 0.01f * Mathf.Max(1f, v.magnitude)) continue;
                    // A right turn increases heading, so each arc angle is measured in its own
                    // turn direction and is never negative.
                    float arc0 = turn0 > 0 ? Mod2Pi(phi - h0) : Mod2Pi(h0 - phi);
                    float arc1 = turn1 > 0 ? Mod2Pi(h1 - phi) : Mod2Pi(phi - h1);
                    float length = r * (arc0 + arc1) + Mathf.Max(0f, straight);
                    if (length < best.Length)
                    {
                        best.Turn0 = turn0; best.Turn1 = turn1; best.Phi = phi;
                        best.Arc0 = arc0; best.Arc1 = arc1; best.Straight = Mathf.Max(0f, straight);
                        best.Length = length;
                        best.Center0 = c0; best.Center1 = c1;
                        best.Tangent0 = t0; best.Tangent1 = t1;
                    }
                }
            }
            // False only when no candidate passed, in which case best.Length is float.MaxValue.
            return best.Length < float.MaxValue;
        }

        /// <summary>Sample a Dubins path at roughly <paramref name="spacing"/> metres.</summary>
        public static List<Vector2> DubinsPoints(Vector2 p0, float h0, DubinsPath path, float radius, float spacing = 3f)
        {
            // Output starts with p0 and ends at the end of the last non-empty part.
            var pts = new List<Vector2>() { p0 };
            float r = Mathf.Max(1f, radius);
            // Arc points are rebuilt from the centre at the swept heading, the same construction
            // as the tangent points.
            int n0 = path.Arc0 > 0f ? Mathf.Max(1, Mathf.CeilToInt(r * path.Arc0 / spacing)) : 0;
            for (int i = 1; i <= n0; i++)
            {
                float heading = h0 + path.Turn0 * path.Arc0 * i / n0;
                pts.Add(path.Center0 - path.Turn0 * r * RightOf(heading));
            }
            // Straights of 0.5 m or less get no samples.
            int ns = path.Straight > 0.5f ? Mathf.Max(1, Mathf.CeilToInt(path.Straight / spacing)) : 0;
            for (int i = 1; i <= ns; i++)
                pts.Add(Vector2.Lerp(path.Tangent0, path.Tangent1, i / (float)ns));
            int n1 = path.Arc1 > 0f ? Mathf.Max(1, Mathf.CeilToInt(r * path.Arc1 / spacing)) : 0;
            for (int i = 1; i <= n1; i++)
            {
                float heading = path.Phi + path.Turn1 * path.Arc1 * i / n1;
                pts.Add(path.Center1 - path.Turn1 * r * RightOf(heading));
            }
            return pts;
        }

        /// <summary>
        /// Connector from an arbitrary pose (position + heading) onto the track: the shortest Dubins path at radius
        /// <paramref name="minRadius"/> over candidate endpoints every 40 m from <paramref name="minAhead"/> ahead of
        /// <paramref name="uNear"/>. <paramref name="uEnd"/> is the track distance where the connector joins.
        /// </summary>
        public static TourTrack Connector(Vector2 position, float heading, TourTrack target, float uNear,
            float minAhead, float minRadius, out float uEnd, out float maxCurvature, float maxAheadLimit = 0f)
        {
            float r = Mathf.Max(1f, minRadius);
            // A closed target is searched up to one lap or 3000 m. An open one is searched up to
            // 90 % of its length, capped at 3000 m, but always at least one 40 m step past
            // minAhead.
            float maxAhead = target.Closed ? Mathf.Min(target.Length, 3000f) : Mathf.Max(minAhead + 40f,
                Mathf.Min(target.Length * 0.9f, 3000f));
            if (maxAheadLimit > 0f)
                maxAhead = Mathf.Max(minAhead, Mathf.Min(maxAhead, maxAheadLimit));
            var best = default(DubinsPath);
            float bestAhead = minAhead;
            bool found = false;
            for (float ahead = minAhead; ahead <= maxAhead + 0.001f; ahead += 40f)
            {
                // On an open target the search stops once a candidate would fall past the end.
                if (!target.Closed && uNear + ahead > target.Length) break;
                double du = target.WrapD((double)uNear + ahead);
                // A later candidate must be at least 1 m shorter, so near-ties join earlier on the
                // track.
                if (DubinsShortest(position, heading, target.PositionAtD(du), target.HeadingAtD(du), r, out var path)
                    && (!found || path.Length < best.Length - 1f))
                {
                    best = path; bestAhead = ahead; found = true;
                }
            }
            if (!found)
            {
                // Fallback target is uNear + max(0, Length - uNear), which on an open line is its
                // end.
                bestAhead = Mathf.Max(0f, target.Length - uNear);
                var p1 = target.PositionAt(uNear + bestAhead);
                DubinsShortest(position, heading, p1, target.HeadingAt(uNear + bestAhead), r, out best);
            }
            double u1 = target.WrapD((double)uNear + bestAhead);
            var pts = DubinsPoints(position, heading, best, r);
            // The last sample is replaced by the exact track point at u1, so float drift in the
            // arcs leaves no gap at the join.
            if (pts.Count < 2) pts.Add(target.PositionAtD(u1));
            else pts[pts.Count - 1] = target.PositionAtD(u1);
            uEnd = (float)u1;
            // Every arc uses radius r, so curvature peaks at 1/r. Example: r = 50 gives 0.02. A
            // pure straight gives 0.
            maxCurvature = best.Arc0 > 0f || best.Arc1 > 0f ? 1f / r : 0f;
            return new TourTrack(pts, false, target.Step);
        }

        /// <summary>
        /// Signed heading change at b in degrees, within ±180. Positive is a right turn.
        /// </summary>
        static float TurnDegrees(Vector2 a, Vector2 b, Vector2 c)
        {
            float h0 = Mathf.Atan2(b.x - a.x, b.y - a.y) * Mathf.Rad2Deg;
            float h1 = Mathf.Atan2(c.x - b.x, c.y - b.y) * Mathf.Rad2Deg;
            return Mathf.DeltaAngle(h0, h1);
        }

        /// <summary>Clockwise rotation when radians is positive (Unity's Mathf.Cos/Sin sign convention).</summary>
        static Vector2 Rotate(Vector2 v, float radians)
        {
            float cos = Mathf.Cos(radians), sin = Mathf.Sin(radians);
            return new Vector2(v.x * cos + v.y * sin, -v.x * sin + v.y * cos);
        }

        /// <summary>
        /// Replace every sharp corner with an arc of at most <paramref name="radius"/>. Open courses keep their two ends.
        /// </summary>
        public static List<Vector2> Fillet(IList<Vector2> input, bool closed, float radius, float minRadius, float spacing = 2.5f)
        {
            return Fillet(input, null, closed, radius, minRadius, out _, spacing);
        }

        /// <summary>
        /// Tag-aware <see cref="Fillet"/>. <paramref name="tags"/> is one int per input point (e.g. the serpentine row index), and the output carries one tag per
        /// output point: kept points carry their own tag, each corner arc carries its corner's tag at its mid-point and -1 elsewhere,
        /// and inserted split points are untagged (-1).
        /// </summary>
        public static List<Vector2> Fillet(IList<Vector2> input, IList<int> tags, bool closed, float radius, float minRadius,
            out List<int> outTags, float spacing = 2.5f)
        {
            var pts = new List<Vector2>();
            var tg = new List<int>();
            for (int i = 0; i < input.Count; i++)
            {
                var p = input[i];
                int tag = tags != null ? tags[i] : -1;
                // Points within 1 m of the previous kept point are dropped. A dropped point's tag
                // fills in when the kept point is untagged.
                if (pts.Count == 0 || Vector2.Distance(p, pts[pts.Count - 1]) > 1f) { pts.Add(p); tg.Add(tag); }
                else if (tg[tg.Count - 1] < 0) tg[tg.Count - 1] = tag;
            }
            if (closed && pts.Count > 1 && Vector2.Distance(pts[0], pts[pts.Count - 1]) <= 1f)
            {
                if (tg[0] < 0) tg[0] = tg[tg.Count - 1];   // the seam duplicate may carry the tag instead
                pts.RemoveAt(pts.Count - 1); tg.RemoveAt(tg.Count - 1);
            }
            outTags = new List<int>();
            // Fewer than three points have no corner to round.
            if (pts.Count < 3) { outTags.AddRange(tg); return pts; }

            // Each pass makes at most one change, either a split or a removal, and 40 bounds the
            // loop.
            for (int pass = 0; pass < 40; pass++)
            {
                bool changed = false;
                int n = pts.Count;
                // Split the first corner that turns by more than 110 deg.
                bool op = !closed; int lim = closed ? n : n - 1;
                for (int i = op ? 1 : 0; i < lim && !changed; i++)
                {
                    var p0 = pts[(i - 1 + n) % n]; var p1 = pts[i]; var p2 = pts[(i + 1) % n];
                    float turn = TurnDegrees(p0, p1, p2);
                    // Corners up to 110° are left to the filleting stage.
                    if (Mathf.Abs(turn) <= 110f) continue;
                    var d = p1 - p0;
                    var t = d.normalized;
                    var normal = new Vector2(t.y, -t.x);
                    var offset = (turn > 0 ? normal : -normal);
                    // The corner moves radius metres on along the incoming direction, and a new
                    // point goes 3.2 × radius to the turn side, so one sharp turn becomes two
                    // milder ones.
                    var split = p1 + t * radius;
                    var inserted = split + offset * (3.2f * radius);
                    pts[i] = split;
                    pts.Insert(i + 1, inserted);
                    tg.Insert(i + 1, -1);
                    changed = true;
                }
                if (!changed)
                {
                    // No corner over 110 deg left: drop the vertex whose fillet radius would be the smallest below minRadius.
                    n = pts.Count;
                    bool op2 = !closed; int lim2 = closed ? n : n - 1;
                    int worstRemove = -1; float worstRemaining = minRadius;
                    for (int i = op2 ? 1 : 0; i < lim2; i++)
                    {
                        var p0 = pts[(i - 1 + n) % n]; var p1 = pts[i]; var p2 = pts[(i + 1) % n];
                        float removable = TurnDegrees(p0, p1, p2);
                        float turn = Mathf.Abs(removable);
                        if (turn < 2f) continue;
                        // A corner may use at most 0.49 of its shorter leg, so two corners sharing
                        // a leg cannot overlap. Example: legs 20 and 30 with a 90° turn give 9.8,
                        // and since tan 45° = 1 the radius is at most 9.8.
                        float availableChord = 0.49f * Mathf.Min(Vector2.Distance(p0, p1), Vector2.Distance(p1, p2));
                        float remaining = Mathf.Min(radius, availableChord / Mathf.Tan(turn * 0.5f * Mathf.Deg2Rad));
                        if (remaining < worstRemaining) { worstRemaining = remaining; worstRemove = i; }
                    }
                    // Stops when no vertex falls below minRadius or only three points remain.
                    if (worstRemove < 0 || pts.Count <= 3) break;
                    pts.RemoveAt(worstRemove); tg.RemoveAt(worstRemove);
                }
            }

            var outPts = new List<Vector2>();
            int m = pts.Count;
            // Open ends are copied unchanged.
            if (!closed) { outPts.Add(pts[0]); outTags.Add(tg[0]); }
            int first = !closed ? 1 : 0, last = closed ? m : m - 1;
            for (int i = first; i < last; i++)
            {
                var p0 = pts[(i - 1 + m) % m];
                var p1 = pts[i];
                var p2 = pts[(i + 1) % m];
                float turn = TurnDegrees(p0, p1, p2);
                float a = Mathf.Abs(turn) * Mathf.Deg2Rad;
                // Under 2° the vertex is kept as a point instead of a near-zero arc.
                if (Mathf.Abs(turn) < 2f)
                {
                    outPts.Add(p1);
                    outTags.Add(tg[i]);
                    continue;
                }
                float availableChord = 0.49f * Mathf.Min(Vector2.Distance(p0, p1), Vector2.Distance(p1, p2));
                float r = Mathf.Min(radius, availableChord / Mathf.Tan(a * 0.5f));
                // Distance from the corner to where the arc touches each leg.
                float chord = r * Mathf.Tan(a * 0.5f);
                var dirIn = (p1 - p0).normalized;         // path direction arriving at the corner
                var dirOut = (p2 - p1).normalized;
                var depart = p1 - dirIn * chord;          // where the straight-line path actually leaves
                var normal = new Vector2(dirIn.y, -dirIn.x);        // 90 deg right of the incoming heading
                float side = turn > 0 ? 1f : -1f;
                // side puts the centre to the right of the incoming leg for a right turn.
                var center = depart + normal * side * r;
                var startVec = depart - center;          // == normal * -side * r
                // At least 2 steps, and steps + 1 points cover both ends of the arc.
                int steps = Mathf.Max(2, Mathf.CeilToInt(r * a / spacing));
                for (int s = 0; s <= steps; s++)
                {
                    outPts.Add(center + Rotate(startVec, side * a * s / steps));
                    // Only the middle sample carries the corner's tag.
                    outTags.Add(s == steps / 2 ? tg[i] : -1);
                }
            }
            if (!closed) { outPts.Add(pts[m - 1]); outTags.Add(tg[m - 1]); }
            return outPts;
        }

        /// <summary>
        /// Turn angle at each interior point divided by the mean of its two segment lengths.
        /// Segments under 1 mm are skipped, and fewer than three points give 0. Example: 90°
        /// between two 2 m legs gives about 0.785.
        /// </summary>
        public static float MaxCurvature(IList<Vector2> pts)
        {
            float m = 0f;
            for (int i = 1; i + 1 < pts.Count; i++)
            {
                var a = pts[i] - pts[i - 1];
                var b = pts[i + 1] - pts[i];
                float la = a.magnitude, lb = b.magnitude;
                if (la < 1e-3f || lb < 1e-3f) continue;
                float cross = (a.x * b.y - a.y * b.x) / (la * lb);
                float dot = Vector2.Dot(a, b) / (la * lb);
                float turn = Mathf.Abs(Mathf.Atan2(cross, dot));
                m = Mathf.Max(m, turn / (0.5f * (la + lb)));
            }
            return m;
        }
    }
}
