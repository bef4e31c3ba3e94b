/*
 * Builds a closed flight tour through the world's biomes from a start point, with per-sample
 * heights, speeds and timings. A coarse BiomeMap samples biomes on a grid and keeps a chamfer
 * distance field per biome. FindAnchor uses those fields to choose one roomy anchor per biome, and
 * Order puts the anchors in sequence with an exact Held-Karp search. Each section then gets
 * feature stops, waypoints and orbits until its in-biome flight is long enough. Plan joins the
 * sections with straight connector legs, fillets them into one TourTrack, maps waypoints to track
 * distance to cut legs, and then fills clearance, height, speed, loops and timings; Problems
 * reports what the finished plan misses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace GraphicsOverdrive.Benchmark
{
    /// Tour planning. Each biome gets an anchor found with a chamfer distance
    /// transform, the anchors are ordered as a shortest closed tour, each section
    /// gets stops and orbits until it holds enough flight inside its biome, and the
    /// joined line is filleted into one closed track with heights and speeds.
    public static class TourPlanner
    {
        // ---- Tunables -------------------------------------------------------

        /// Biome map cell, metres.
        public const float Cell = 125f;

        /// Cruise speed inside a section.
        public const float SectionSpeed = 16f;

        /// Land-transit and sea-crossing ground speeds.
        public const float LandTransitSpeed = 32f;
        /// <summary>
        /// FillAttributes uses this target for transit samples whose ground lies below water level,
        /// and LandTransitSpeed for the rest.
        /// </summary>
        public const float SeaTransitSpeed = 46f;

        /// Every section should hold at least this many seconds inside its biome.
        public const float MinSectionSeconds = 60f;

        public const float TargetSectionSeconds = 78f;

        /// Biomes farther than this from the start are left out of the Quick tour.
        public const float QuickRadius = 4500f;

        /// Lateral and along-track acceleration budgets for the speed plan.
        public const float LateralAccel = 3.5f;
        /// <summary>
        /// Used as a in v² = v0² + 2·a·s, which limits how much VPlan may change from one track
        /// sample to the next, in both directions.
        /// </summary>
        public const float AlongAccel = 2f;

        /// The tour stays this far from the map edge.
        public const float EdgeMargin = 500f;

        /// Radius floor for section loops.
        public const float MinRadius = 70f;

        /// Nominal fillet radius for turns.
        public const float TurnRadius = 90f;

        /// Fillet radius floor.
        public const float FloorRadius = 45f;

        /// Speed and clearance for forest.
        public const float ForestSpeed = 11f;
        /// <summary>
        /// Serves three purposes: the clearance demand for BlackForest sections, the demand floor
        /// under forest crowns, and the lead that feeds the clearance floor for forest samples.
        /// </summary>
        public const float ForestClearance = 36f;

        /// Clearance near lit stops.
        public const float LightsClearance = 8f;

        /// Lower clearance bound.
        public const float MinClearance = 8f;

        /// Forest density threshold under the line.
        public const float OpenForestFactor = 1.35f;

        /// <summary>
        /// Only enters the forest candidate score, as (TreeForestFactor − lead)·5 + 1.
        /// </summary>
        public const float TreeForestFactor = 1.15f;

        /// Window for the clearance floor.
        public const float FloorReach = 60f;

        /// Section length caps.
        public const float MaxSectionMeters = 3200f;
        /// <summary>
        /// BuildSectionWaypoints uses this cap for BlackForest sections that have no Lights or Fire
        /// stop.
        /// </summary>
        public const float MaxForestSectionMeters = 2200f;
        /// <summary>
        /// This cap takes precedence over the other two whenever any stop of the section is Lights
        /// or Fire.
        /// </summary>
        public const float MaxLightsSectionMeters = 4200f;

        /// Feature stops are searched within this of the anchor.
        public const float FeatureRadius = 3000f;

        // ---- The day clock (fractions of a day) -----------------------------

        public const float MorningFraction = 0.30f;

        public const float DayFraction = 0.50f;

        /// <summary>
        /// Plan gives every section this fraction before TourSchedule.Assign runs.
        /// </summary>
        public const float DuskFraction = 0.69f;

        public const float NightFraction = 0.95f;

        // ---- Anchors --------------------------------------------------------

        /// The anchor of a biome: the cell with enough room nearest to the start.
        private static Anchor FindAnchor(BiomeMap map, Heightmap.Biome b, Vector2 start)
        {
            // The per-biome distance field from BiomeMap.Room. Cells of other biomes hold 0, and
            // any value above 1e8 counts as unreached and is ignored.
            float[] r = map.Room(b);
            float deepest = 0f;
            foreach (float v in r)
                if (v < 1e8f && v > deepest) deepest = v;
            // No reachable cell of the biome means no anchor. Plan then records a note for that
            // biome.
            if (deepest <= 0f)
                return null;

            // The required room is a third of the deepest room, kept within 100–300 m. For
            // example, deepest 1500 gives 500, clamped to 300; deepest 240 gives 80, raised to
            // 100. A biome whose deepest cell is under 100 m therefore yields no anchor.
            float need = Mathf.Min(300f, Mathf.Max(100f, deepest / 3f));
            Anchor best = null;
            float bestDist = float.MaxValue;
            for (int I = 0; I < map.N; I++)
                for (int J = 0; J < map.N; J++)
                {
                    float room = r[I * map.N + J];
                    if (room < need || room > 1e8f) continue;                  // map edge excluded
                    Vector2 p = new Vector2(map.Coord(J), map.Coord(I));
                    // Candidate cells must also lie inside the circle of radius Half − EdgeMargin,
                    // not just inside the square map.
                    if (p.magnitude > map.Half - EdgeMargin) continue;
                    float d = Vector2.Distance(p, start);
                    if (d < bestDist)
                    {
                        bestDist = d;
                        best = new Anchor { Biome = b, Pos = p, Room = room, Dist = d };
                    }
                }

            return best;
        }

        // ---- Route order ----------------------------------------------------

        /// Shortest closed tour from the start through all anchors (Held-Karp),
        /// run in the direction that leaves the nearer end for last.
        private static List<Anchor> Order(Vector2 start, List<Anchor> anchors)
        {
            // With zero or one anchor there is nothing to order, so a copy is returned.
            if (anchors.Count <= 1) return new List<Anchor>(anchors);
            // Index 0 is the start and anchors occupy indices 1..n−1. Bit c−1 of a mask marks
            // anchor c as visited.
            List<Vector2> pts = new List<Vector2> { start };
            foreach (Anchor a in anchors) pts.Add(a.Pos);
            int n = pts.Count;
            float[,] d = new float[n, n];
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++)
                    d[i, j] = Vector2.Distance(pts[i], pts[j]);

            int cities = n - 1;
            // The table size is 2^cities × n. Plan passes at most eight anchors, because
            // BiomeOrder has nine biomes and the first one is removed before the call, so at most
            // 256 × 9 entries.
            int full = 1 << cities;
            var cost = new float[full, n];
            var prev = new int[full, n];
            for (int m = 0; m < full; m++)
                for (int c = 0; c < n; c++)
                    cost[m, c] = float.MaxValue;
            for (int c = 1; c < n; c++)
            {
                // Base case: the path from the start straight to anchor c. Its predecessor 0 is
                // what ends the backtracking walk below.
                cost[1 << (c - 1), c] = d[0, c];
                prev[1 << (c - 1), c] = 0;
            }
            // Masks are visited in ascending order. Adding a bit always gives a larger mask m2, so
            // every subset is final before it is extended.
            for (int m = 1; m < full; m++)
                for (int c = 1; c < n; c++)
                    if ((m & (1 << (c - 1))) != 0 && cost[m, c] < float.MaxValue)
                        for (int nx = 1; nx < n; nx++)
                            if ((m & (1 << (nx - 1))) == 0)
                            {
                                int m2 = m | (1 << (nx - 1));
                                float c2 = cost[m, c] + d[c, nx];
                                if (c2 < cost[m2, nx]) { cost[m2, nx] = c2; prev[m2, nx] = c; }
                            }

            // The path from the start through all anchors is closed by adding the distance from
            // its last anchor back to the start.
            float best = float.MaxValue; int last = 1;
            for (int c = 1; c < n; c++)
            {
                float c2 = cost[full - 1, c] + d[c, 0];
                if (c2 < best) { best = c2; last = c; }
            }
            var tour = new List<int>();
            // Backtracking walks prev from the best last anchor, clearing each visited bit, until
            // it reaches index 0.
            int mask = full - 1, cur = last;
            while (cur != 0)
            {
                tour.Add(cur);
                int p = prev[mask, cur];
                mask &= ~(1 << (cur - 1));
                cur = p;
            }
            // After reversing, the list runs from the first anchor after the start to the last one
            // before returning.
            tour.Reverse();
            // If the last anchor is closer to the start than the first, the direction is flipped.
            // The first anchor visited is then never farther from the start than the last; the
            // tour length is the same either way.
            if (tour.Count >= 2 && d[0, tour[tour.Count - 1]] < d[0, tour[0]]) tour.Reverse();

            List<Anchor> ordered = new List<Anchor>();
            // Tour indices are offset by one from the anchors list because index 0 is the start.
            foreach (int i in tour) ordered.Add(anchors[i - 1]);
            return ordered;
        }

        // ---- Candidate features: sorted by interest within reach -------------

        private static float KindBoost(TourStopKind k)
        {
            // These multipliers feed every candidate score in Candidates. A kind not listed, such
            // as Core, gets 0.1.
            switch (k)
            {
                case TourStopKind.Lights: return 3.0f;
                case TourStopKind.Fire: return 1.6f;
                case TourStopKind.Emission: case TourStopKind.Lava: return 2.0f;
                case TourStopKind.Forest: return 1.3f;
                case TourStopKind.Water: return 1.2f;
                case TourStopKind.Peak: return 1.2f;
                case TourStopKind.Sea: return 1.0f;
                default: return 0.1f;
            }
        }

        /// <summary>
        /// Lowercase labels that serve as fallback stop names and as names for the synthetic
        /// forest, shore, summit and sea candidates.
        /// </summary>
        public static string KindLabel(TourStopKind k)
        {
            switch (k)
            {
                case TourStopKind.Lights: return "lights";
                case TourStopKind.Fire: return "fires";
                case TourStopKind.Forest: return "dense forest";
                case TourStopKind.Water: return "shore";
                case TourStopKind.Sea: return "open sea";
                case TourStopKind.Peak: return "peak";
                case TourStopKind.Emission: return "glow";
                case TourStopKind.Lava: return "lava";
                // Core and every kind not listed fall through to "centre".
                default: return "centre";
            }
        }

        /// Turns an internal name into a readable label: "canine_alert" to "Canine alert".
        private static string CleanName(string name)
        {
            // Worked example: "canine_alert" becomes "canine alert" and then "Canine alert".
            // "fireBowl" becomes "fire bowl", because a space is inserted before an uppercase
            // letter that follows a lowercase letter or a digit.
            if (string.IsNullOrEmpty(name)) return "";
            StringBuilder sb = new StringBuilder(name.Length + 4);
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                if (c == '_' || c == '-') { sb.Append(' '); continue; }
                if (i > 0 && char.IsUpper(c) && (char.IsLower(name[i - 1]) || char.IsDigit(name[i - 1])))
                    sb.Append(' ');
                // The first character keeps its case and all others are lowered. After trimming,
                // only the first character of the result is uppercased, so a leading "_" becomes a
                // space that is trimmed away.
                sb.Append(i == 0 ? c : char.ToLowerInvariant(c));
            }
            string s = sb.ToString().Trim();
            return s.Length > 0 ? char.ToUpperInvariant(s[0]) + s.Substring(1) : s;
        }

        /// <summary>
        /// Gathers stop candidates from two sources. The first is world features of lit kinds near
        /// the anchor that lie in the biome. The second is a grid scan that keeps the single best
        /// forest, shore and summit sample. Ocean additionally gets a sea candidate at the anchor.
        /// </summary>
        private static List<Candidate> Candidates(ITourWorld w, BiomeMap map,
            Heightmap.Biome biome, Vector2 anchor, float radius, float featureRadius)
        {
            List<Candidate> list = new List<Candidate>();
            float sea = w.WaterLevel;

            foreach (TourFeature f in w.FeaturesNear(anchor.x, anchor.y, featureRadius))
            {
                // The exact circle test is applied here whatever FeaturesNear returns. The next
                // two tests use the coarse 125 m grid for biome and room.
                if (Vector2.Distance(new Vector2(f.X, f.Z), anchor) > featureRadius) continue;
                if (map.At(f.X, f.Z) != biome) continue;
                if (map.RoomAt(biome, f.X, f.Z) < 40f) continue;
                // Only Lights, Fire, Emission and Lava features become candidates. Forest, water
                // and peak stops come only from the scan below.
                if (f.Kind != TourStopKind.Lights && f.Kind != TourStopKind.Fire
                    && f.Kind != TourStopKind.Emission && f.Kind != TourStopKind.Lava)
                    continue;
                list.Add(new Candidate
                {
                    Kind = f.Kind,
                    Pos = new Vector2(f.X, f.Z),
                    Radius = f.Radius,
                    Score = KindBoost(f.Kind) * Mathf.Min(6f, Mathf.Max(1f, f.Weight)),
                    Label = CleanName(f.Name),
                    Lights = f.Lights
                });
            }

            // The scan runs in 80 m steps. With radius 1500, reach is ceil(18.75) = 19, giving a
            // 39 × 39 grid clipped to the circle.
            int reach = Mathf.CeilToInt(radius / 80f);
            Candidate forest = null, shore = null, summit = null;
            // forestLead starts at 2, but only values below 1.1 are accepted. shoreHeight holds
            // the count of wet directions, not a height; summitHeight starts very low so the first
            // mountain sample is always taken.
            float forestLead = 2f, summitHeight = -1e9f, shoreHeight = 0f;
            for (int I = -reach; I <= reach; I++)
            {
                for (int J = -reach; J <= reach; J++)
                {
                    float x = anchor.x + J * 80f, z = anchor.y + I * 80f;
                    if (new Vector2(x, z).magnitude > map.Half - EdgeMargin) continue;
                    if (Vector2.Distance(new Vector2(x, z), anchor) > radius) continue;
                    // This uses the exact BiomeAt rather than the coarse grid. The room test then
                    // demands at least TurnRadius, which is 90 m.
                    if (w.BiomeAt(x, z) != biome) continue;
                    if (map.RoomAt(biome, x, z) < TurnRadius) continue;

                    float h = w.HeightAt(x, z);
                    // Ocean sections skip the forest, shore and summit searches entirely.
                    if (biome != Heightmap.Biome.Ocean)
                    {
                        float lead = w.ForestAt(x, z);
                        // The lowest ForestAt value below 1.1, on ground more than 2 m above
                        // water, wins the forest candidate.
                        if (lead < forestLead && lead < 1.1f && h > sea + 2f)
                        {
                            forestLead = lead;
                            forest = new Candidate
                            {
                                Kind = TourStopKind.Forest,
                                Pos = new Vector2(x, z),
                                Score = KindBoost(TourStopKind.Forest) * Mathf.Min(4f, (TreeForestFactor - lead) * 5f + 1f),
                                Label = KindLabel(TourStopKind.Forest)
                            };
                        }

                        // A shore sample must lie 1–14 m above water. Eight rays at 140 m count
                        // the directions whose ground is more than 0.5 m below water.
                        if (h > sea + 1f && h < sea + 14f)
                        {
                            int around = 0;
                            for (int s = 0; s < 8; s++)
                            {
                                float a = s * Mathf.PI / 4f;
                                if (w.HeightAt(x + Mathf.Sin(a) * 140f, z + Mathf.Cos(a) * 140f) < sea - 0.5f)
                                    ++around;
                            }
                            // Between two and six wet directions are required, so fully open water
                            // and dry inland are both rejected. The highest count wins, and the
                            // first sample found wins ties. Six wet directions score 1.2 × (1 +
                            // 2.4) = 4.08.
                            if (around >= 2 && around <= 6 && around > shoreHeight)
                            {
                                shoreHeight = around;
                                shore = new Candidate
                                {
                                    Kind = TourStopKind.Water,
                                    Pos = new Vector2(x, z),
                                    Score = KindBoost(TourStopKind.Water) * (1f + around * 0.4f),
                                    Label = KindLabel(TourStopKind.Water)
                                };
                            }
                        }

                        // In Mountain biomes the highest sample becomes the summit candidate, with
                        // a fixed score of 1.2 × 2.5 = 3.
                        if (biome == Heightmap.Biome.Mountain && h > summitHeight)
                        {
                            summitHeight = h;
                            summit = new Candidate
                            {
                                Kind = TourStopKind.Peak,
                                Pos = new Vector2(x, z),
                                Score = KindBoost(TourStopKind.Peak) * 2.5f,
                                Label = KindLabel(TourStopKind.Peak)
                            };
                        }
                    }
                }
            }
            if (forest != null) list.Add(forest);
            if (shore != null) list.Add(shore);
            if (summit != null) list.Add(summit);

            // Ocean sections get a sea candidate at the anchor with score 2, so they have at least
            // one candidate whatever the feature query returns.
            if (biome == Heightmap.Biome.Ocean)
                list.Add(new Candidate
                {
                    Kind = TourStopKind.Sea,
                    Pos = anchor,
                    Score = 2.0f,
                    Label = KindLabel(TourStopKind.Sea)
                });
            return list;
        }

        /// <summary>
        /// Greedily picks up to three candidates and then orders them as a nearest-neighbour walk
        /// from the section entry.
        /// </summary>
        private static List<Candidate> PickStops(List<Candidate> all, Vector2 anchor, Vector2 entry)
        {
            List<Candidate> chosen = new List<Candidate>();
            List<Candidate> remaining = new List<Candidate>(all);
            for (int k = 0; k < 3 && remaining.Count > 0; k++)
            {
                Candidate best = null;
                float bestNet = 0f;
                foreach (Candidate c in remaining)
                {
                    float net = c.Score;
                    foreach (Candidate e in chosen)
                    {
                        // A candidate within 350 m of an already chosen stop scores zero. Each
                        // chosen stop of the same kind multiplies the score by 0.4.
                        if (Vector2.Distance(e.Pos, c.Pos) < 350f) net = 0f;
                        else if (e.Kind == c.Kind) net *= 0.4f;
                    }
                    // Distance from the anchor halves the score at 1500 m. Example: a Lights score
                    // of 18 with one Lights stop already chosen becomes 7.2, and at 1500 m it
                    // becomes 3.6.
                    net /= 1f + Vector2.Distance(c.Pos, anchor) / 1500f;
                    if (net > bestNet) { bestNet = net; best = c; }
                }
                // Selection ends early when no candidate scores at least 0.05, so zeroed or far,
                // weak candidates are never picked.
                if (best == null || bestNet < 0.05f) break;
                chosen.Add(best);
                remaining.Remove(best);
            }

            List<Candidate> ordered = new List<Candidate>();
            Vector2 here = entry;
            List<Candidate> pending = new List<Candidate>(chosen);
            // Each step takes the closest remaining stop to the current position, beginning at the
            // entry. This order becomes the order of the waypoints.
            while (pending.Count > 0)
            {
                Candidate nearest = pending[0];
                foreach (Candidate p in pending)
                    if (Vector2.Distance(p.Pos, here) < Vector2.Distance(nearest.Pos, here)) nearest = p;
                ordered.Add(nearest);
                pending.Remove(nearest);
                here = nearest.Pos;
            }
            return ordered;
        }

        /// Name of the time of day for a day fraction.
        public static string TimeNameOf(float fraction)
        {
            // Repeat wraps any value into [0, 1). For example, 1.1 gives 0.1, which is night, and
            // −0.3 gives 0.7, which is dusk.
            float f = Mathf.Repeat(fraction, 1f);
            // Night covers both ends of the day: below 0.20 and from 0.85 on.
            if (f < 0.20f || f >= 0.85f) return "night";
            if (f < 0.26f) return "dawn";
            if (f < 0.38f) return "morning";
            if (f < 0.62f) return "day";
            return "dusk";
        }

        // ---- The plan itself ------------------------------------------------

        public static TourPlan Plan(ITourWorld w, WorldRoute route, Vector2 start,
            Func<Heightmap.Biome, IList<EnvChoice>> envsOf)
        {
            // Builds the whole plan. Notes collect the biomes that were skipped, and a plan
            // without sections or track is returned when no anchor exists.
            TourPlan plan = new TourPlan { Route = route, Start = start };

            // The map samples the world once. Each biome's distance field is computed on first use
            // and then cached.
            BiomeMap map = new BiomeMap(w);

            List<Anchor> anchors = new List<Anchor>();
            foreach (Heightmap.Biome b in BiomeOrder)
            {
                // Meadows is anchored at the start when the start cell is Meadows, with its room
                // raised to at least 100. Meadows is never dropped by the Quick radius and gets no
                // note when missing.
                if (b == Heightmap.Biome.Meadows)
                {
                    // The start itself anchors Meadows when it lies in them.
                    float roomAtStart = map.RoomAt(b, start.x, start.y);
                    Anchor pocket = map.At(start.x, start.y) == b
                        ? new Anchor { Biome = b, Pos = start, Room = Mathf.Max(roomAtStart, 100f), Dist = 0f }
                        : FindAnchor(map, b, start);
                    if (pocket != null) anchors.Add(pocket);
                    continue;
                }
                Anchor a = FindAnchor(map, b, start);
                // Other biomes without an anchor or, on the Quick route, farther than QuickRadius
                // are left out and explained in plan.Notes.
                if (a == null) { plan.Notes.Add(b + ": not found on this map"); continue; }
                if (route == WorldRoute.Quick && a.Dist > QuickRadius)
                {
                    plan.Notes.Add($"{b}: {a.Dist:F0} m from the start, left out of the Quick tour");
                    continue;
                }
                anchors.Add(a);
            }

            // The first section is the Meadows anchor when there is one, otherwise the first
            // anchor found in BiomeOrder. Only the remaining anchors go through Order.
            Anchor first = anchors.Find(a => a.Biome == Heightmap.Biome.Meadows)
                ?? (anchors.Count > 0 ? anchors[0] : null);
            // Without anchors the plan keeps no track, and Problems then reports "no tour".
            if (first == null) return plan;
            anchors.Remove(first);
            List<Anchor> order = Order(start, anchors);
            order.Insert(0, first);

            // Per-section waypoints, stops and orbits.
            int n = order.Count;
            var wpAt = new List<List<Vector2>>();
            var entry = new List<Vector2>();
            var exit = new List<Vector2>();
            var stopWpsAt = new List<List<Vector2>>();
            var stopsAt = new List<List<Candidate>>();
            for (int k = 0; k < n; k++)
            {
                Anchor a = order[k];
                // Neighbours wrap around, so the last section's exit points toward the first
                // section and the first section's entry comes from the last.
                Anchor prev = order[(k - 1 + n) % n];
                Anchor next = order[(k + 1) % n];
                TourSection section = new TourSection
                {
                    Index = k,
                    Biome = a.Biome,
                    Label = TourLabels.BiomeLabel(a.Biome.ToString()),
                    Anchor = a.Pos,
                    Room = a.Room
                };
                // The entry of the first section is the start itself. Other entries step from the
                // anchor toward the previous anchor by up to min(0.7 × room, 500) m. For example,
                // room 400 gives 280 m, and room 1000 gives 500 m.
                Vector2 S = k == 0 ? start : InsideShift(map, w, a, prev.Pos, Mathf.Min(0.7f * a.Room, EdgeMargin));
                Vector2 E = InsideShift(map, w, a, next.Pos, Mathf.Min(0.7f * a.Room, EdgeMargin));
                // A lone section has no neighbour to aim at, so its exit is pushed up to 400 m
                // along +x.
                if (n == 1) E = InsideShift(map, w, a, a.Pos + new Vector2(1f, 0f), 400f);

                // Grid candidates come from within 1500 m and features from within FeatureRadius.
                // The chosen stops are ordered starting from the section entry S.
                List<Candidate> stops = PickStops(Candidates(w, map, a.Biome, a.Pos, 1500f, FeatureRadius), a.Pos, S);
                // BuildSectionWaypoints may remove entries from stops while it trims the section.
                // stopsAt therefore stores the trimmed list, which stays index-aligned with
                // stopWps.
                List<Vector2> wp = BuildSectionWaypoints(w, map, a, S, E, stops, out List<Vector2> stopWps);
                stopsAt.Add(stops);
                float budget = 1248f;
                OrbitState st = new OrbitState();
                // Up to three orbit passes run while the filleted in-biome length is under 1248 m.
                // Each pass asks for the remaining shortfall, and st carries the circle so later
                // passes continue the same orbit.
                for (int pass = 0; pass < 3 && InsideLength(w, map, a.Biome, wp) < budget; pass++)
                    AddOrbit(w, map, a, stops, wp, E, budget - InsideLength(w, map, a.Biome, wp), prev.Pos, ref st);
                // The time fraction and showcase inputs are filled in the stop loop further down.
                // Entry and Exit record the final waypoints after orbits were inserted.
                section.TimeFraction = 0f;
                section.Entry = wp[0];
                section.Exit = wp[wp.Count - 1];
                plan.Sections.Add(section);
                wpAt.Add(wp);
                entry.Add(S);
                exit.Add(E);
                stopWpsAt.Add(stopWps);
            }

            // Join the sections with straight connector legs.

            var joined = new List<Vector2>();
            // Even entries of bounds are sections and odd entries are the connector gaps after
            // them. Each gap spans from the section's last waypoint to its last interior point.
            var bounds = new List<int[]>();        // [from, to] inclusive, per pattern and per gap leg
            for (int k = 0; k < n; k++)
            {
                int from = joined.Count;
                joined.AddRange(wpAt[k]);
                int sectionTo = joined.Count - 1;
                bounds.Add(new[] { from, sectionTo });
                Vector2 last = joined[joined.Count - 1];
                // The final gap runs back to the first section's entry, which closes the loop.
                Vector2 nextEntry = k + 1 < n ? wpAt[k + 1][0] : wpAt[0][0];
                int gapFrom = joined.Count;
                float gapLength = Vector2.Distance(last, nextEntry);
                // Gaps are split into pieces of roughly EdgeMargin length. For example, a 1700 m
                // gap gives round(3.4) = 3 legs, so two interior points are added. A gap under 250
                // m adds none, and its bounds collapse to one index.
                int legs = Mathf.Max(1, Mathf.RoundToInt(gapLength / EdgeMargin));
                for (int m = 1; m < legs; m++) joined.Add(Vector2.Lerp(last, nextEntry, m / (float)legs));
                bounds.Add(new[] { gapFrom - 1, Mathf.Max(gapFrom - 1, joined.Count - 1) });
            }
            // All waypoints, including section ones, are pulled onto the circle of radius HalfSize
            // − 400 when they lie beyond it.
            for (int i = 0; i < joined.Count; i++)
            {
                float radius = w.HalfSize - 400f;
                if (joined[i].magnitude > radius) joined[i] = joined[i].normalized * radius;
            }
            plan.Waypoints.AddRange(joined);
            var passAnchorAt = new List<int>(joined.Count);
            // An identity mapping lets samplePass from the fillet report, for each track sample,
            // which joined waypoint it belongs to.
            for (int i = 0; i < joined.Count; i++) passAnchorAt.Add(i);

            List<Vector2> flown = TourSpline.Fillet(joined, passAnchorAt, true, TurnRadius, FloorRadius, out List<int> samplePass, 2.5f);
            int startIndex = 0;
            float bestStart = float.MaxValue;
            // The closed fillet is rotated so the track begins at the sample nearest the start
            // point.
            for (int i = 0; i < flown.Count; i++)
            {
                float d = Vector2.Distance(flown[i], start);
                if (d < bestStart) { bestStart = d; startIndex = i; }
            }
            var resampled = new List<Vector2>(flown.Count);
            for (int i = 0; i < flown.Count; i++) resampled.Add(flown[(startIndex + i) % flown.Count]);
            TourTrack track = new TourTrack(resampled, true, 4f);
            plan.Track = track;

            // Track distance at which each waypoint is first reached; waypoints the
            // fillet skipped take the midpoint of their neighbours.

            var cum = new float[flown.Count + 1];
            for (int i = 0; i < flown.Count; i++)
                cum[i + 1] = cum[i] + Vector2.Distance(flown[i], flown[(i + 1) % flown.Count]);
            float total = cum[flown.Count];
            var begins = new float[joined.Count];
            for (int i = 0; i < joined.Count; i++) begins[i] = float.NaN;
            for (int i = 0; i < flown.Count; i++)
            {
                int p = samplePass[i];
                if (p >= 0 && p < joined.Count && float.IsNaN(begins[p]))
                    begins[p] = Mathf.Repeat(cum[i] - cum[startIndex], total) * (track.Length / Mathf.Max(1f, total));
            }
            // A waypoint with no sample gets the midpoint of its nearest known neighbours. Missing
            // neighbours count as 0 before the first waypoint and as track.Length after the last
            // one.
            for (int i = 0; i < joined.Count; i++)
                if (float.IsNaN(begins[i]))
                {
                    int lo = i - 1; while (lo >= 0 && float.IsNaN(begins[lo])) lo--;
                    int hi = i + 1; while (hi < joined.Count && float.IsNaN(begins[hi])) hi++;
                    float a0 = lo >= 0 ? begins[lo] : 0f, a1 = hi < joined.Count ? begins[hi] : track.Length;
                    begins[i] = (a0 + a1) * 0.5f;
                }

            var legStart = new List<float>();
            float floor2 = 0f;
            for (int k = 0; k < bounds.Count; k++)
            {
                // Leg starts are forced to be non-decreasing, and the first leg starts at 0. Legs
                // can have zero length but never run backwards.
                float s = k == 0 ? 0f : Mathf.Max(floor2, begins[bounds[k][0]]);
                legStart.Add(s);
                floor2 = s;
            }
            for (int k = 0; k < bounds.Count; k++)
            {
                bool isSection = (k % 2) == 0;
                int index = k / 2;
                TourLeg leg = new TourLeg
                {
                    Index = k,
                    IsSection = isSection,
                    SectionIndex = index,
                    FromSection = index,
                    ToSection = (index + 1) % n,
                    StartU = legStart[k],
                    EndU = k + 1 < bounds.Count ? legStart[k + 1] : track.Length
                };
                // Section legs copy their range into the section. Later steps rely on StartU and
                // EndU, including stop U, FillAttributes, MeanSpeed and InBiomeSeconds.
                if (isSection)
                {
                    leg.Label = plan.Sections[index].Label;
                    plan.Sections[index].StartU = leg.StartU;
                    plan.Sections[index].EndU = leg.EndU;
                }
                plan.Legs.Add(leg);
            }

            // Per-section stops' and section's environment choices

            for (int k = 0; k < n; k++)
            {
                TourSection sec = plan.Sections[k];
                Anchor a = order[k];
                List<Candidate> stops = stopsAt[k];
                List<Vector2> stopWps = stopWpsAt[k];
                // Stops and their waypoints are paired by index. U is searched near the middle of
                // the section with a window of at least 600 m.
                for (int i = 0; i < stops.Count && i < stopWps.Count; i++)
                {
                    Candidate c = stops[i];
                    Vector2 wpAtStop = stopWps[i];
                    TourStop stop = new TourStop
                    {
                        Kind = c.Kind,
                        Biome = a.Biome,
                        X = c.Pos.x,
                        Z = c.Pos.y,
                        Label = c.Label.Length > 0 ? c.Label : KindLabel(c.Kind),
                        Radius = c.Radius,
                        Lights = c.Lights,
                        U = track.NearestU(wpAtStop.x, wpAtStop.y, 0.5f * (sec.StartU + sec.EndU), Mathf.Max(600f, sec.EndU - sec.StartU))
                    };
                    sec.Stops.Add(stop);
                }
                // A section without stops gets one at its anchor, of kind Sea for Ocean and Core
                // otherwise, at the section start.
                if (sec.Stops.Count == 0)
                    sec.Stops.Add(new TourStop
                    {
                        Kind = a.Biome == Heightmap.Biome.Ocean ? TourStopKind.Sea : TourStopKind.Core,
                        Biome = a.Biome, X = a.Pos.x, Z = a.Pos.y,
                        Label = a.Biome == Heightmap.Biome.Ocean ? KindLabel(TourStopKind.Sea) : KindLabel(TourStopKind.Core),
                        U = sec.StartU
                    });
                // AshLands sections are Day lit. Other sections are Airport lit when any stop is
                // Lights, and None otherwise.
                sec.Lit = sec.Biome == Heightmap.Biome.AshLands ? TourLit.Day
                    : sec.Stops.Exists(stop => stop.Kind == TourStopKind.Lights) ? TourLit.Airport : TourLit.None;
                sec.TimeFraction = DuskFraction;
                sec.TimeName = TimeNameOf(sec.TimeFraction);

                // envsOf may be null. With no options, a single placeholder choice is used so that
                // ranked[0] always exists for SunAngle.
                IList<EnvChoice> options = envsOf?.Invoke(sec.Biome);
                List<EnvChoice> ranked = new List<EnvChoice>();
                if (options != null)
                {
                    var order2 = new List<KeyValuePair<int, EnvChoice>>();     // the source's order
                    foreach (EnvChoice e in options) order2.Add(new KeyValuePair<int, EnvChoice>(order2.Count, e));
                    // Sorts by ascending ClearScore, with the source position as tie-break.
                    // List.Sort is not stable, so the explicit index keeps equal scores in their
                    // given order.
                    order2.Sort((x, y) =>
                    {
                        int c = x.Value.ClearScore.CompareTo(y.Value.ClearScore);
                        return c != 0 ? c : x.Key.CompareTo(y.Key);
                    });
                    foreach (KeyValuePair<int, EnvChoice> e in order2) ranked.Add(e.Value);
                }
                if (ranked.Count == 0)
                    ranked.Add(new EnvChoice("", 0f, false));
                sec.Weathers = ranked;
                sec.SunAngle = ranked[0].SunAngle;

                if (TourShowcasePlanner.WantsShowcase(sec))
                    TourShowcasePlanner.Build(plan, sec, w);
            }

            // Attributes need the legs, the section ranges and the stop U values set above.
            // TourSchedule.Assign runs only after them.
            FillAttributes(w, map, plan);

            TourSchedule.Assign(plan, w);

            for (int k = 0; k < n; k++)
            {
                TourSection sec = plan.Sections[k];
                // Loops and in-biome seconds are computed last, after speeds and the schedule
                // exist, because InBiomeSeconds reads plan.SpeedAt.
                sec.Loop = BuildLoop(w, map, order[k], sec, stopWpsAt[k]);
                sec.InBiomeSeconds = InBiomeSeconds(w, map, plan, sec);
            }

            for (int k = 0; k < plan.Legs.Count; k++)
            {
                TourLeg l = plan.Legs[k];
                // The end is sampled 0.01 before EndU so that the final leg does not read the
                // wrapped start of the track. A leg with EndU ≤ StartU gets 0 seconds.
                float span = (l.EndU > l.StartU ? l.EndU - 0.01f : l.StartU);
                l.Seconds = plan.SecondsAt(span) - plan.SecondsAt(l.StartU);
                // A negative difference means the leg wraps past the track start, so one full tour
                // time is added.
                if (l.Seconds < 0f) l.Seconds += plan.TotalSeconds;
                if (!l.IsSection)
                {
                    TourSection from = plan.Sections[l.FromSection];
                    TourSection to = plan.Sections[l.ToSection];
                    l.Label = TransitLabel(w, plan, l, from, to);
                }
            }
            return plan;
        }

        /// A transit leg mostly over water is named an ocean crossing.
        private static string TransitLabel(ITourWorld w, TourPlan plan, TourLeg l, TourSection from, TourSection to)
        {
            // Samples the track every 50 m from StartU. A leg with zero length yields no samples
            // and gets the plain "from to" label.
            int water = 0, samples = 0;
            for (float u = l.StartU; u < l.EndU; u += 50f)
            {
                Vector2 p = plan.Track.PositionAt(u);
                ++samples;
                if (w.HeightAt(p.x, p.y) < w.WaterLevel) ++water;
            }
            // More than 60% of samples below water makes the leg an ocean crossing. For example, 7
            // of 10 samples below water qualifies. The section names are appended only when
            // neither end is an Ocean section.
            if (samples > 0 && water > samples * 0.6f)
                return "Ocean crossing"
                    + ((to.Biome == Heightmap.Biome.Ocean || from.Biome == Heightmap.Biome.Ocean)
                        ? "" : $" ({from.Label} to {to.Label})");
            return $"{from.Label} to {to.Label}";
        }

        /// Walks from the anchor toward a point while the biome still has room,
        /// returning the last point inside.
        private static Vector2 InsideShift(BiomeMap map, ITourWorld w, Anchor a, Vector2 toward, float maxDist)
        {
            // Steps from the anchor toward the target in 50 m increments. It stops at the first
            // step that leaves the biome or whose coarse room is under 60 m.
            Vector2 delta = toward - a.Pos;
            // A target within 1 m of the anchor has no usable direction, so the anchor itself is
            // returned. The anchor is also returned when the very first step fails.
            if (delta.sqrMagnitude < 1f) return a.Pos;
            delta.Normalize();
            Vector2 best = a.Pos;
            for (float d = 50f; d <= maxDist + 0.1f; d += 50f)
            {
                Vector2 p = a.Pos + delta * d;
                if (w.BiomeAt(p.x, p.y) != a.Biome || map.RoomAt(a.Biome, p.x, p.y) < 60f) break;
                best = p;
            }
            return best;
        }

        private static List<Vector2> BuildSectionWaypoints(ITourWorld w, BiomeMap map, Anchor a,
            Vector2 A, Vector2 B, List<Candidate> stops, out List<Vector2> stopWaypoints)
        {
            // The waypoints run from A through one waypoint per stop to B. stopWaypoints receives
            // the same stop points in the same order.
            List<Vector2> wp = new List<Vector2> { A };
            stopWaypoints = new List<Vector2>();
            Vector2 from = A;
            for (int i = 0; i < stops.Count; i++)
            {
                Candidate c = stops[i];
                Vector2 next = i + 1 < stops.Count ? stops[i + 1].Pos : B;
                Vector2 forward = (next - from);
                if (forward.sqrMagnitude < 1f) forward = c.Pos - from;
                forward.Normalize();
                // The offset direction is the perpendicular (forward.y, −forward.x) of the heading
                // toward the next stop, or toward B after the last stop.
                Vector2 left = new Vector2(forward.y, -forward.x);
                // The offset grows with feature radius within 30–60 m. For example, radius 0 gives
                // 30, radius 20 gives 35, and radius 100 gives 60.
                float offset = Mathf.Clamp(0.5f * c.Radius + 25f, 30f, 60f);
                Vector2 stopWp = c.Pos + left * offset;
                // If that side lies outside the biome or has under 40 m of coarse room, the
                // opposite side is tried, and then the stop position itself.
                if (w.BiomeAt(stopWp.x, stopWp.y) != a.Biome || map.RoomAt(a.Biome, stopWp.x, stopWp.y) < 40f)
                {
                    stopWp = c.Pos - left * offset;
                    if (w.BiomeAt(stopWp.x, stopWp.y) != a.Biome || map.RoomAt(a.Biome, stopWp.x, stopWp.y) < 40f)
                        stopWp = c.Pos;
                }
                wp.Add(stopWp);
                stopWaypoints.Add(stopWp);
                from = stopWp;
            }
            wp.Add(B);

            float pattern = stops.Exists(c => c.Kind == TourStopKind.Lights || c.Kind == TourStopKind.Fire)
                ? MaxLightsSectionMeters
                : a.Biome == Heightmap.Biome.BlackForest ? MaxForestSectionMeters : MaxSectionMeters;
            // The loop trims while more than the two end waypoints remain and either under 90% of
            // the filleted samples lie in the biome or the raw path exceeds the cap.
            while (wp.Count > 2
                && (InsideFraction(w, a.Biome, wp) < 0.9f || PathLength(wp) > pattern))
            {
                // The last stop that is not Lights or Fire is dropped first. If every stop is lit,
                // the last stop is dropped.
                int drop = stops.Count - 1;
                for (int i = stops.Count - 1; i >= 0; i--)
                    if (stops[i].Kind != TourStopKind.Lights && stops[i].Kind != TourStopKind.Fire)
                    { drop = i; break; }
                if (drop < 0 || drop + 1 >= wp.Count - 1) drop = wp.Count - 3;
                // Stop i sits at wp[i + 1], so the three lists shrink together and stay aligned.
                wp.RemoveAt(drop + 1);
                if (drop < stopWaypoints.Count) stopWaypoints.RemoveAt(drop);
                if (drop < stops.Count) stops.RemoveAt(drop);
                // Trimming stops once no stops remain, even if the section still fails the checks.
                // Only A and B are left at that point.
                if (stops.Count == 0) break;
                // The cap is recomputed because dropping a stop can remove the last lit stop.
                pattern = stops.Exists(c => c.Kind == TourStopKind.Lights || c.Kind == TourStopKind.Fire)
                    ? MaxLightsSectionMeters
                    : a.Biome == Heightmap.Biome.BlackForest ? MaxForestSectionMeters : MaxSectionMeters;
            }
            return wp;
        }

        private static List<Vector2> FlownLine(List<Vector2> wp, bool closed)
        {
            // The waypoints are filleted and then densified. A segment of length d gets
            // floor(d/20) interior points; for example, 65 m gets 3 points about 16 m apart. A
            // closed line also fills its wrap-around segment.
            List<Vector2> flown = TourSpline.Fillet(wp, closed, TurnRadius, FloorRadius, 2.5f);
            List<Vector2> line = new List<Vector2>(flown.Count * 2);
            for (int i = 0; i < flown.Count; i++)
            {
                line.Add(flown[i]);
                if (i + 1 < flown.Count || closed)
                {
                    Vector2 a = flown[i], b = flown[(i + 1) % flown.Count];
                    int legs = Mathf.FloorToInt(Vector2.Distance(a, b) / 20f);
                    for (int s = 1; s <= legs; s++) line.Add(Vector2.Lerp(a, b, s / (legs + 1f)));
                }
            }
            return line;
        }

        /// <summary>
        /// This measures the raw waypoint polyline, not the filleted line.
        /// </summary>
        private static float PathLength(List<Vector2> line)
        {
            float s = 0f;
            for (int i = 1; i < line.Count; i++) s += Vector2.Distance(line[i - 1], line[i]);
            return s;
        }

        /// <summary>
        /// Sums the filleted, densified segments whose end point lies in the biome, using the exact
        /// BiomeAt.
        /// </summary>
        private static float InsideLength(ITourWorld w, BiomeMap map, Heightmap.Biome biome, List<Vector2> wp)
        {
            List<Vector2> line = FlownLine(wp, false);
            float s = 0f;
            for (int i = 1; i < line.Count; i++)
            {
                if (w.BiomeAt(line[i].x, line[i].y) != biome) continue;
                s += Vector2.Distance(line[i - 1], line[i]);
            }
            return s;
        }

        private static float InsideFraction(ITourWorld w, Heightmap.Biome biome, List<Vector2> wp)
        {
            List<Vector2> line = FlownLine(wp, false);
            int inside = 0;
            foreach (Vector2 p in line)
                if (w.BiomeAt(p.x, p.y) == biome) ++inside;
            // An empty line counts as fully inside.
            return line.Count > 0 ? inside / (float)line.Count : 1f;
        }

        /// <summary>
        /// Measures fine-grained room with the exact BiomeAt. It casts 16 rays in 10 m steps and
        /// returns the nearest exit distance, capped at 200. A point outside the biome gets 0.
        /// </summary>
        private static float FineRoom(ITourWorld w, Heightmap.Biome biome, Vector2 c)
        {
            if (w.BiomeAt(c.x, c.y) != biome) return 0f;
            float nearest = 200f;
            for (int k = 0; k < 16; k++)
            {
                float a = k * Mathf.PI / 8f;
                Vector2 d = new Vector2(Mathf.Sin(a), Mathf.Cos(a));
                // Each ray only searches below the nearest exit found so far, so later rays are
                // shortened.
                for (float f = 10f; f < nearest; f += 10f)
                    if (w.BiomeAt(c.x + d.x * f, c.y + d.y * f) != biome) { nearest = f; break; }
            }
            return nearest;
        }

        private static Vector2 FineCenter(ITourWorld w, Heightmap.Biome biome, Vector2 c, out float room)
        {
            Vector2 best = c;
            room = FineRoom(w, biome, c);
            // Searches a 9 × 9 grid in 25 m steps, reaching up to 100 m each way. A point replaces
            // the current best only when its room beats it by more than 5 m.
            for (int i = -4; i <= 4; i++)
                for (int J = -4; J <= 4; J++)
                {
                    if (J == 0 && i == 0) continue;
                    Vector2 q = c + new Vector2(J * 25f, i * 25f);
                    float r = FineRoom(w, biome, q);
                    if (r > room + 5f) { room = r; best = q; }
                }
            return best;
        }

        /// <summary>
        /// Finds the angle on the circle where a line from f touches the circle tangentially while
        /// moving in direction sign. Angles follow Atan2(x, z), so a point is c + (sin a, cos a)·r,
        /// and sign &gt; 0 means increasing angle.
        /// </summary>
        private static bool TangentAngle(Vector2 f, Vector2 c, float r, int sign, out float psi)
        {
            psi = 0f;
            float d = Vector2.Distance(f, c);
            // Points inside or barely outside the circle, within 1.02·r, have no usable tangent.
            if (d <= r * 1.02f) return false;
            float toF = Mathf.Atan2(f.x - c.x, f.y - c.y), t = Mathf.Acos(Mathf.Clamp(r / d, -1f, 1f));
            for (int s = -1; s <= 1; s += 2)
            {
                float a = toF + s * t;
                Vector2 tp = c + new Vector2(Mathf.Sin(a), Mathf.Cos(a)) * r;
                Vector2 head = sign > 0 ? new Vector2(Mathf.Cos(a), -Mathf.Sin(a))
                                        : new Vector2(-Mathf.Cos(a), Mathf.Sin(a));
                Vector2 rest = tp - f;
                float fwd = Vector2.Dot(rest, head);
                float cross = rest.x * head.y - rest.y * head.x;
                // The tangent point must lie ahead along the orbit heading, and the line from f
                // must be parallel to that heading within 2% of its length.
                if (fwd > 0f && Mathf.Abs(cross) < 0.02f * rest.magnitude) { psi = a; return true; }
            }
            return false;
        }

        /// <summary>
        /// Carries the orbit across AddOrbit passes: whether one exists, its centre, radius, turn
        /// direction and the angle where it last ended.
        /// </summary>
        private struct OrbitState { public bool Has; public Vector2 Center; public float R; public int Sign; public float Angle; }

        private static void AddOrbit(ITourWorld w, BiomeMap map, Anchor a, List<Candidate> stops,
            List<Vector2> wp, Vector2 B, float missing, Vector2 before, ref OrbitState st)
        {
            // arrive is the waypoint just before B, where the orbit is attached. With fewer than
            // two waypoints the anchor is used.
            Vector2 arrive = wp.Count >= 2 ? wp[wp.Count - 2] : a.Pos;
            Vector2 off;
            float R;
            var cand = new List<KeyValuePair<int, float>>();
            bool started = false;
            if (st.Has)
            {
                off = st.Center;
                R = st.R;
                cand.Add(new KeyValuePair<int, float>(st.Sign, st.Angle));
            }
            else
            {
                // A new orbit centres on the last stop, or the anchor, moved by FineCenter to the
                // roomiest nearby point.
                off = stops.Count > 0 ? stops[stops.Count - 1].Pos : a.Pos;
                off = FineCenter(w, a.Biome, off, out float room);
                // The radius is room − 25, kept within 50–150. For example, room 120 gives 95, and
                // room 60 gives 35, raised to 50.
                R = Mathf.Clamp(Mathf.Min(150f, room - 25f), 50f, 150f);
                Vector2 incoming = wp.Count >= 3 ? wp[wp.Count - 3] : before;
                Vector2 forward = arrive - incoming;
                if (forward.sqrMagnitude < 1f) forward = B - arrive;
                forward = forward.sqrMagnitude < 1f ? new Vector2(0f, 1f) : forward.normalized;
                // When arrive is already near the centre, the circle is moved sideways so that
                // arrive lies on it, toward the side with more fine room. The radius shrinks when
                // that side has under R + 20 m.
                if (Vector2.Distance(arrive, off) < 1.05f * R)
                {
                    Vector2 side = new Vector2(forward.y, -forward.x);
                    float rightRoom = FineRoom(w, a.Biome, arrive + side * R);
                    float leftRoom = FineRoom(w, a.Biome, arrive - side * R);
                    bool right = rightRoom >= leftRoom;
                    float best = Mathf.Max(rightRoom, leftRoom);
                    if (best < R + 20f) R = Mathf.Clamp(best - 25f, 50f, R);
                    off = arrive + (right ? side : -side) * R;
                    cand.Add(new KeyValuePair<int, float>(right ? 1 : -1,
                        Mathf.Atan2(arrive.x - off.x, arrive.y - off.y)));
                }
                else
                {
                    // Otherwise the tangent entry points are tried for both turn directions.
                    // started marks that the orbit begins at a tangent point rather than at
                    // arrive.
                    for (int s = -1; s <= 1; s += 2)
                    {
                        float see;
                        if (TangentAngle(arrive, off, R, s, out see))
                            cand.Add(new KeyValuePair<int, float>(s, see));
                    }
                    started = cand.Count > 0;
                    // Without any tangent, both directions start at arrive's radial angle.
                    if (cand.Count == 0)
                    {
                        float p = Mathf.Atan2(arrive.x - off.x, arrive.y - off.y);
                        cand.Add(new KeyValuePair<int, float>(-1, p));
                        cand.Add(new KeyValuePair<int, float>(1, p));
                    }
                }
            }

            // The shortfall is converted to radians of arc. For example, 600 m at R = 100 is 6
            // rad.
            float miss = missing / R;
            // A new orbit sweeps at least a quarter turn. A continued orbit only needs π/8.
            float entry = st.Has ? 2f * Mathf.PI / 16f : 0.5f * Mathf.PI;
            float bestError = float.MaxValue, aim = Mathf.Max(miss, Mathf.PI);
            float angle = cand[0].Value;
            int sign = cand[0].Key;
            bool found = false;
            // Sweeps are tried in π/8 steps for up to one extra full turn. The first one whose
            // exit tangent points within 30° of B is taken; otherwise the sweep with the smallest
            // error is kept.
            for (float s = Mathf.Max(miss, entry); s <= Mathf.Max(miss, entry) + 2f * Mathf.PI + 0.01f && !found; s += Mathf.PI / 8f)
                foreach (KeyValuePair<int, float> ray in cand)
                {
                    float along = ray.Value + ray.Key * s;
                    Vector2 at = off + new Vector2(Mathf.Sin(along), Mathf.Cos(along)) * R;
                    float tangent = along + ray.Key * Mathf.PI * 0.5f;
                    Vector2 rest = B - at;
                    float wanted = Mathf.Atan2(rest.x, rest.y);
                    float error = Mathf.Abs(Mathf.DeltaAngle(tangent * Mathf.Rad2Deg, wanted * Mathf.Rad2Deg));
                    if (error < bestError - 1e-2f) { bestError = error; aim = s; sign = ray.Key; angle = ray.Value; }
                    if (error < 30f) { found = true; break; }
                }

            List<Vector2> orbit = new List<Vector2>();
            // One point is placed every π/5 of sweep, with at least four. For example, 6 rad gives
            // ceil(9.55) = 10 points.
            int points = Mathf.Max(4, Mathf.CeilToInt(aim / (Mathf.PI / 5f)));
            // Index 0 is added only for a tangent start. In the other cases that point is arrive
            // itself or the previous orbit's end, both already in wp.
            for (int i = started ? 0 : 1; i <= points; i++)
            {
                float psi = angle + sign * aim * i / points;
                orbit.Add(off + new Vector2(Mathf.Sin(psi), Mathf.Cos(psi)) * R);
            }
            // The end angle is stored so that the next pass continues from where this orbit left
            // off.
            st.Has = true; st.Center = off; st.R = R; st.Sign = sign; st.Angle = angle + sign * aim;
            // The orbit is inserted just before B, so the section still ends at its exit.
            wp.InsertRange(wp.Count - 1, orbit);
        }

        /// <summary>
        /// Builds a small closed loop track for the section. With at least three stop waypoints,
        /// they are used directly.
        /// </summary>
        private static TourTrack BuildLoop(ITourWorld w, BiomeMap map, Anchor a, TourSection s, List<Vector2> stopWaypoints)
        {
            List<Vector2> ring = new List<Vector2>();
            if (stopWaypoints.Count >= 3)
                ring.AddRange(stopWaypoints);
            else if (stopWaypoints.Count == 2)
            {
                Vector2 mid = (stopWaypoints[0] + stopWaypoints[1]) * 0.5f;
                Vector2 axis = stopWaypoints[1] - stopWaypoints[0];
                // With two stops, a diamond is formed. Its side points are offset by max(120, 0.35
                // × distance); for example, stops 400 m apart give 140 m.
                Vector2 side = new Vector2(axis.y, -axis.x).normalized * Mathf.Max(120f, axis.magnitude * 0.35f);
                ring.Add(stopWaypoints[0]);
                ring.Add(mid + side);
                ring.Add(stopWaypoints[1]);
                ring.Add(mid - side);
            }
            else
            {
                Vector2 p = stopWaypoints.Count == 1 ? stopWaypoints[0] : a.Pos;
                // With one stop or none, a 10-point circle is placed around the stop or the
                // anchor. Its radius is coarse room − 40, within MinRadius and 150.
                float r = Mathf.Clamp(Mathf.Min(150f, map.RoomAt(a.Biome, p.x, p.y) - 40f), MinRadius, 150f);
                for (int k = 0; k < 10; k++)
                {
                    float ang = k * 2f * Mathf.PI / 10f;
                    ring.Add(p + new Vector2(Mathf.Sin(ang), Mathf.Cos(ang)) * r);
                }
            }
            List<Vector2> line = FlownLine(ring, true);
            int outside = 0;
            foreach (Vector2 p in line)
                if (w.BiomeAt(p.x, p.y) != a.Biome) ++outside;
            // If more than 5% of the filleted loop lies outside the biome, it is replaced by a
            // circle around the anchor sized from the anchor's room.
            if (outside > line.Count * 0.05f)
            {
                ring.Clear();
                float r = Mathf.Clamp(Mathf.Min(150f, a.Room - 40f), MinRadius, 150f);
                for (int k = 0; k < 10; k++)
                {
                    float ang = k * 2f * Mathf.PI / 10f;
                    ring.Add(a.Pos + new Vector2(Mathf.Sin(ang), Mathf.Cos(ang)) * r);
                }
                line = FlownLine(ring, true);
            }
            return new TourTrack(line, true, 4f);
        }

        private static float InBiomeSeconds(ITourWorld w, BiomeMap map, TourPlan plan, TourSection s)
        {
            float seconds = 0f;
            TourTrack t = plan.Track;
            // Walks the section's track range in Spacing steps. Each in-biome step adds Spacing /
            // speed, with speed floored at 1 m/s.
            for (float u = s.StartU; u < s.EndU; u += t.Spacing)
            {
                Vector2 p = t.PositionAt(u);
                if (w.BiomeAt(p.x, p.y) == s.Biome)
                    seconds += t.Spacing / Mathf.Max(1f, plan.SpeedAt(u));
            }
            return seconds;
        }

        /// <summary>
        /// Circular moving average with a running sum. The window is 2·half + 1 samples, where half
        /// = round(windowMeters / spacing / 2) and is at least 1. For example, 300 m at spacing 4
        /// gives half 38, so 77 samples.
        /// </summary>
        private static float[] Box(float[] a, float spacing, float windowMeters, bool closed)
        {
            int n = a.Length;
            int half = Mathf.Max(1, Mathf.RoundToInt(windowMeters / spacing / 2f));
            var simple = new float[n];
            double run = 0;
            int size = 2 * half + 1;
            // The running sum is kept in double, and indices wrap around, so the average treats
            // the array as a closed loop.
            for (int k = -half; k <= half; k++) run += a[((k % n) + n) % n];
            for (int I = 0; I < n; I++)
            {
                simple[I] = (float)(run / size);
                run -= a[(((I - half) % n) + n) % n];
                run += a[(((I + half + 1) % n) + n) % n];
            }
            return simple;
        }

        /// <summary>
        /// Circular running maximum over half = round(windowMeters / spacing) samples on each side.
        /// For example, 60 m at spacing 4 gives 15 each side, so 31 samples. The cost is n ×
        /// (2·half + 1).
        /// </summary>
        private static float[] WindowMax(float[] a, float spacing, float windowMeters)
        {
            int n = a.Length;
            int half = Mathf.Max(1, Mathf.RoundToInt(windowMeters / spacing));
            var simple = new float[n];
            for (int I = 0; I < n; I++)
            {
                float best = float.MinValue;
                for (int k = -half; k <= half; k++)
                    best = Mathf.Max(best, a[(((I + k) % n) + n) % n]);
                simple[I] = best;
            }
            return simple;
        }

        /// <summary>
        /// Fills the per-sample arrays on the finished track: ground, clearance, clearance floor,
        /// planned heights, speed caps, planned speeds and cumulative seconds. It then sets each
        /// section's mean speed.
        /// </summary>
        private static void FillAttributes(ITourWorld w, BiomeMap map, TourPlan plan)
        {
            TourTrack track = plan.Track;
            int n = track.Count;
            float sea = w.WaterLevel;
            plan.Ground = new float[n];
            plan.Clear = new float[n];
            plan.YPlan = new float[n];
            plan.VPlan = new float[n];
            plan.VCap = new float[n];
            plan.Seconds = new float[n];

            var demand = new float[n];
            var speed = new float[n];
            var inSea = new bool[n];
            var lead = new float[n];

            for (int I = 0; I < n; I++)
            {
                float u = I * track.Spacing;
                float ground = w.HeightAt(track.X[I], track.Z[I]);
                // Ground below water is raised to water level, so heights over the sea are
                // measured from the surface.
                plan.Ground[I] = Mathf.Max(ground, sea);
                inSea[I] = ground < sea;
                TourLeg leg = plan.LegAt(u);
                // A sample counts as forest when it is not over the sea and ForestAt is under
                // OpenForestFactor. The lead is 36 m for forest and 8 m otherwise.
                bool forest = !inSea[I] && w.ForestAt(track.X[I], track.Z[I]) < OpenForestFactor;
                lead[I] = forest ? ForestClearance : LightsClearance;
                if (leg.IsSection)
                {
                    Heightmap.Biome biome = plan.Sections[leg.SectionIndex].Biome;
                    float clear = biome == Heightmap.Biome.Ocean ? 10f
                        : biome == Heightmap.Biome.AshLands ? 10f
                        : biome == Heightmap.Biome.Mistlands ? 40f
                        : biome == Heightmap.Biome.BlackForest ? ForestClearance
                        : biome == Heightmap.Biome.Mountain ? 22f
                        : biome == Heightmap.Biome.DeepNorth ? 30f
                        : biome == Heightmap.Biome.Swamp ? 28f : 20f;
                    // Forest samples in biomes other than Ocean, AshLands and Mountain take at
                    // least ForestClearance and forest speed. BlackForest always flies at forest
                    // speed.
                    bool crownCut = forest && biome != Heightmap.Biome.Ocean
                        && biome != Heightmap.Biome.AshLands && biome != Heightmap.Biome.Mountain;
                    demand[I] = crownCut ? Mathf.Max(clear, ForestClearance) : clear;
                    speed[I] = crownCut || biome == Heightmap.Biome.BlackForest ? ForestSpeed : SectionSpeed;
                }
                else
                {
                    // Transit legs take 38 m clearance over the sea and 34 m over land.
                    demand[I] = inSea[I] ? 38f : 34f;
                    speed[I] = inSea[I] ? SeaTransitSpeed : LandTransitSpeed;
                }
            }

            // Smoothed clearance demand along the track
            plan.Clear = Box(demand, track.Spacing, 300f, true);

            // Come down close around lit stops
            foreach (TourSection section in plan.Sections)
                foreach (TourStop stop in section.Stops)
                    if (stop.Kind == TourStopKind.Lights || stop.Kind == TourStopKind.Fire
                        || stop.Kind == TourStopKind.Showcase)
                    {
                        // Around each lit stop the clearance is pulled toward LightsClearance. The
                        // pull is full within 60 m and fades smoothly to none at 160 m; for
                        // example, at 110 m it is half. It only ever lowers the clearance.
                        int c = Mathf.RoundToInt(stop.U / track.Spacing);
                        int half = Mathf.CeilToInt(160f / track.Spacing);
                        for (int k = -half; k <= half; k++)
                        {
                            int I = ((c + k) % n + n) % n;
                            float s = Mathf.Abs(k) * track.Spacing;
                            float inside = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((s - 60f) / 100f));
                            plan.Clear[I] = Mathf.Lerp(plan.Clear[I], Mathf.Min(plan.Clear[I], LightsClearance), inside);
                        }
                    }

            // The floor is the largest lead within the window, and clearance never goes below it.
            // Near forest the lit-stop dip therefore still keeps 36 m.
            plan.Floor = WindowMax(lead, track.Spacing, FloorReach);
            for (int I = 0; I < n; I++) plan.Clear[I] = Mathf.Max(plan.Clear[I], plan.Floor[I]);

            // Smoothed crest of the ground under the line, then grade-limited heights
            var crest = Box(WindowMax(plan.Ground, track.Spacing, 160f), track.Spacing, 360f, true);
            for (int I = 0; I < n; I++) crest[I] = Mathf.Max(crest[I], plan.Ground[I]);

            plan.YFloor = new float[n];
            for (int I = 0; I < n; I++)
            {
                plan.YPlan[I] = crest[I] + plan.Clear[I];
                plan.YFloor[I] = crest[I] + plan.Floor[I];
            }
            // Limits descent to 0.22 m per metre between neighbours. Heights are only raised,
            // never lowered. Two passes each way over 2n steps propagate the limit around the
            // closed loop; for example, at spacing 4 a sample after 100 m stays at least 99.12.
            for (int rep = 0; rep < 2; rep++)
            {
                for (int s = 0; s < 2 * n; s++)
                {
                    int c = s % n, d = (s + 1) % n;
                    plan.YPlan[d] = Mathf.Max(plan.YPlan[d], plan.YPlan[c] - 0.22f * track.Spacing);
                    plan.YFloor[d] = Mathf.Max(plan.YFloor[d], plan.YFloor[c] - 0.22f * track.Spacing);
                }
                for (int s = 2 * n; s > 0; s--)
                {
                    int c = s % n, d = (s - 1) % n;
                    plan.YPlan[d] = Mathf.Max(plan.YPlan[d], plan.YPlan[c] - 0.22f * track.Spacing);
                    plan.YFloor[d] = Mathf.Max(plan.YFloor[d], plan.YFloor[c] - 0.22f * track.Spacing);
                }
            }

            // Speed: smoothed targets, capped by lateral acceleration in turns
            var deconflictedSpeed = LateralAccel;
            // Speed targets are averaged over 500 m. Curvature is averaged over 80 m before it
            // sets the turn cap.
            var vOld = Box(speed, track.Spacing, EdgeMargin, true);
            var abs = AbsCopy(track.Curvature);
            var vCurve = Box(abs, track.Spacing, 80f, true);
            for (int I = 0; I < n; I++)
            {
                // The turn cap is √(lateral accel / curvature). For example, a 90 m radius allows
                // √(3.5 × 90) ≈ 17.7 m/s. Straight track gets 1000 m/s before clamping to 6–200.
                float hinged = vCurve[I] > 1e-5f ? Mathf.Sqrt(deconflictedSpeed / vCurve[I]) : 1000f;
                plan.VCap[I] = Mathf.Clamp(hinged, 6f, 200f);
                plan.VPlan[I] = Mathf.Clamp(Mathf.Min(vOld[I], hinged), 6f, 200f);
            }

            // Along-track acceleration limits, both directions
            for (int rep = 0; rep < 2; rep++)
            {
                // The forward pass limits acceleration and the backward pass limits braking, with
                // v² ≤ v0² + 2·a·spacing. For example, 10 m/s at spacing 4 allows up to √116 ≈
                // 10.77 m/s next. Speeds stay at least 6, so the division below is never by zero.
                for (int s = 0; s < 2 * n; s++)
                {
                    int c = s % n, d = (s + 1) % n;
                    float reach = Mathf.Sqrt(plan.VPlan[c] * plan.VPlan[c] + 2f * AlongAccel * track.Spacing);
                    plan.VPlan[d] = Mathf.Min(plan.VPlan[d], reach);
                }
                for (int s = 2 * n; s > 0; s--)
                {
                    int c = s % n, d = (s - 1) % n;
                    float reach = Mathf.Sqrt(plan.VPlan[c] * plan.VPlan[c] + 2f * AlongAccel * track.Spacing);
                    plan.VPlan[d] = Mathf.Min(plan.VPlan[d], reach);
                }
            }
            float time = 0f;
            for (int I = 0; I < n; I++)
            {
                plan.Seconds[I] = time;
                float dt = track.Spacing / plan.VPlan[I];
                time += dt;
            }

            foreach (TourSection section in plan.Sections)
            {
                // Mean speed is the section length over its time, kept within 6–SectionSpeed. A
                // section under one second long gets SectionSpeed.
                int s0 = Mathf.Clamp(Mathf.RoundToInt(section.StartU / track.Spacing), 0, n - 1);
                int s1 = Mathf.Clamp(Mathf.RoundToInt(section.EndU / track.Spacing), 0, n - 1);
                float span = plan.Seconds[s1] - plan.Seconds[s0];
                section.MeanSpeed = span > 1f ? Mathf.Clamp((section.EndU - section.StartU) / span, 6f, SectionSpeed) : SectionSpeed;
            }
        }

        private static float[] AbsCopy(float[] a)
        {
            var simple = new float[a.Length];
            for (int I = 0; I < a.Length; I++) simple[I] = Mathf.Abs(a[I]);
            return simple;
        }

        /// What the plan does not achieve.
        public static List<string> Problems(TourPlan plan, ITourWorld w)
        {
            List<string> missed = new List<string>();
            // Reports what the plan misses. A plan without a track reports only "no tour".
            if (plan.Track == null) { missed.Add("no tour"); return missed; }
            foreach (TourSection s in plan.Sections)
                if (s.InBiomeSeconds < 60f)
                    missed.Add($"{s.Label}: only {s.InBiomeSeconds:F0} s inside the biome (at least {60f:F0})");
            float tightest = plan.Track.MaxAbsCurvature();
            // The tightest turn is flagged when its radius is under 42 m.
            if (tightest > 1f / 42f) missed.Add($"the tightest turn has a radius of {1f / tightest:F0} m");
            // The line is flagged when any track sample lies beyond HalfSize − 100. Only the first
            // such sample is reported.
            for (int I = 0; I < plan.Track.Count; I++)
                if (Mathf.Sqrt(plan.Track.X[I] * plan.Track.X[I] + plan.Track.Z[I] * plan.Track.Z[I]) > w.HalfSize - 100f)
                { missed.Add("the line leaves the map"); break; }
            return missed;
        }

        /// <summary>
        /// Anchors are searched, and notes are written, in this order. When Meadows has no anchor,
        /// the first biome found here leads the tour.
        /// </summary>
        public static readonly Heightmap.Biome[] BiomeOrder = new[]
        {
            Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp,
            Heightmap.Biome.Mountain, Heightmap.Biome.Plains, Heightmap.Biome.Ocean,
            Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth
        };

        /// Coarse biome grid with per-biome distance transforms.
        public sealed class BiomeMap
        {
            /// <summary>
            /// N cells per side cover −Half..+Half at 125 m spacing. For example, Half 10000 gives
            /// 160 + 1 = 161.
            /// </summary>
            public readonly int N;
            public readonly float Half;
            public readonly Heightmap.Biome[] Biomes;
            private readonly Dictionary<Heightmap.Biome, float[]> m_room = new Dictionary<Heightmap.Biome, float[]>();

            public BiomeMap(ITourWorld w)
            {
                Half = w.HalfSize;
                N = Mathf.CeilToInt(2f * Half / Cell) + 1;
                Biomes = new Heightmap.Biome[N * N];
                for (int i = 0; i < N; i++)
                    for (int J = 0; J < N; J++)
                        Biomes[i * N + J] = w.BiomeAt(Coord(J), Coord(i));
            }

            public float Coord(int i) => -Half + i * Cell;
            /// <summary>
            /// Rounds to the nearest cell. Coordinates off the map clamp to edge cells.
            /// </summary>
            public int Index(float v) => Mathf.Clamp(Mathf.RoundToInt((v + Half) / Cell), 0, N - 1);
            public Heightmap.Biome At(float x, float z) => Biomes[Index(z) * N + Index(x)];

            /// Distance from each cell of `b` to the nearest cell of another biome or the map edge.
            public float[] Room(Heightmap.Biome b)
            {
                // The cached array itself is returned, so every caller shares the same data.
                if (m_room.TryGetValue(b, out var cached))
                    return cached;

                var d = new float[N * N];
                // Cells of other biomes are sources at 0. Cells of the biome start at 1e9 and are
                // lowered by two chamfer sweeps.
                for (int I = 0; I < d.Length; I++)
                    d[I] = Biomes[I] == b ? 1e9f : 0f;

                // Two chamfer sweeps: orthogonal 1, diagonal 1.414 cells
                for (int i = 0; i < N; i++)
                    for (int J = 0; J < N; J++)
                    {
                        int I = i * N + J;
                        if (d[I] == 0f) continue;
                        float v = d[I];
                        // Biome cells on the map border are capped at one cell, so the map edge
                        // counts as a boundary just like another biome.
                        if (J == 0 || i == 0 || J == N - 1 || i == N - 1) v = Cell;
                        if (J > 0) v = Mathf.Min(v, d[I - 1] + Cell);
                        if (i > 0) v = Mathf.Min(v, d[I - N] + Cell);
                        if (J > 0 && i > 0) v = Mathf.Min(v, d[I - N - 1] + 1.414f * Cell);
                        if (J < N - 1 && i > 0) v = Mathf.Min(v, d[I - N + 1] + 1.414f * Cell);
                        d[I] = v;
                    }
                for (int i = N - 1; i >= 0; i--)
                    for (int J = N - 1; J >= 0; J--)
                    {
                        int I = i * N + J;
                        if (d[I] == 0f) continue;
                        float v = d[I];
                        // The second sweep runs in reverse and takes distances from the right and
                        // lower neighbours. For example, a cell two columns inside from another
                        // biome ends at 250.
                        if (J < N - 1) v = Mathf.Min(v, d[I + 1] + Cell);
                        if (i < N - 1) v = Mathf.Min(v, d[I + N] + Cell);
                        if (J < N - 1 && i < N - 1) v = Mathf.Min(v, d[I + N + 1] + 1.414f * Cell);
                        if (J > 0 && i < N - 1) v = Mathf.Min(v, d[I + N - 1] + 1.414f * Cell);
                        d[I] = v;
                    }
                m_room[b] = d;
                return d;
            }

            public float RoomAt(Heightmap.Biome b, float x, float z)
            {
                float r = Room(b)[Index(z) * N + Index(x)];
                // Values that stayed above 1e8 are reported as 20000.
                return r > 1e8f ? 20000f : r;
            }
        }

        private sealed class Anchor
        {
            /// <summary>
            /// Pos is the anchor point, Room its coarse room and Dist its distance to the start,
            /// which the Quick tour check reads.
            /// </summary>
            public Heightmap.Biome Biome;
            public Vector2 Pos;
            public float Room;
            public float Dist;
        }

        private sealed class Candidate
        {
            public TourStopKind Kind;
            public Vector2 Pos;
            public float Radius;
            public float Score;
            public int Lights;
            /// <summary>
            /// The label defaults to empty, so that Plan can fall back to the kind label for grid
            /// candidates whose features had no name.
            /// </summary>
            public string Label = "";
        }
    }
}
