using System;
using UnityEngine;

namespace GraphicsOverdrive.Benchmark
{
    /// <summary>
    /// Plans a fire avenue in every scene that is meant to have one and is
    /// not lit yet. Only sites: where, and with what fire. Making them is
    /// TourShowcaseWorld; nothing here touches the game's services.
    /// </summary>
    public static class TourShowcasePlanner
    {
        // the avenue stays on the path's own ground (each site is still
        // checked against the field before it is planned)
        public const float AvenueLength = 320f;
        // distance between sites along the path
        public const float SiteStep = 14f;
        // never starts closer than this to the start of the scene
        public const float EntryMeters = 250f;

        public static bool WantsShowcase(TourSection s)
        {
            // The first scene and scenes already lit never get an avenue.
            if (s.Index == 0 || s.Lit != TourLit.None) return false;
            return s.Biome == Heightmap.Biome.BlackForest
                || s.Biome == Heightmap.Biome.Plains
                || s.Biome == Heightmap.Biome.DeepNorth
                || s.Biome == Heightmap.Biome.Mistlands;
        }

        /// <summary>Adds a showcase to the scene. Nothing placed in the game:
        /// positions and feasibility only.</summary>
        public static void Build(TourPlan plan, TourSection s, ITourWorld w)
        {
            TourTrack t = plan.Track;
            float len = Mathf.Max(1f, s.EndU - s.StartU);
            float centreU = s.StartU + len * 0.5f;

            float named = centreU;
            // The avenue centres on the first stop that is neither entry nor sea, or else on the
            // scene's middle.
            foreach (TourStop stop in s.Stops) {
                if (stop.Kind != TourStopKind.Entry && stop.Kind != TourStopKind.Sea) {
                    named = stop.U;
                    break;
                }
            }

            // The avenue must start 250 m in and end 120 m before the scene's end: a 1000 m scene
            // allows starts from 250 to 560. Below 690 m there is no window, and the avenue is
            // simply centred.
            float low = s.StartU + EntryMeters;
            float high = s.EndU - 120f - AvenueLength;
            float start0 = high > low ? Mathf.Clamp(named - AvenueLength * 0.5f, low, high)
                                      : centreU - AvenueLength * 0.5f;
            float start = start0;
            int best = Count(t, s, w, start);
            if (high > low) {
                // Starts are tried every two site steps; the 0.01 lets high itself be reached
                // despite rounding.
                for (float u0 = low; u0 <= high + 0.01f; u0 += 28f) {
                    int c = Count(t, s, w, u0);
                    // More feasible sites wins; on a tie, the start nearer the preferred one wins.
                    if (c > best || (c == best && Mathf.Abs(u0 - start0) < Mathf.Abs(start - start0))) {
                        best = c;
                        start = u0;
                    }
                }
            }

            var plan2 = new TourShowcasePlan { StartU = start, EndU = start + AvenueLength };
            {
                // 320 / 14 rounds to 23, giving 24 positions, the last 322 m in.
                int half = Mathf.RoundToInt(AvenueLength / SiteStep);
                for (int i = 0; i <= half; i++) {
                    float u = start + i * SiteStep;
                    Vector2 p = t.PositionAt(u);
                    float h = t.HeadingAt(u);
                    // With headings measured from +z towards +x, as TourSun's bearings are, this
                    // points to the right of travel.
                    Vector2 right = new Vector2(Mathf.Cos(h), -Mathf.Sin(h));
                    int side = (i % 2 == 0) ? 1 : -1;
                    // Fixed per site and scene, so a rerun places the same: step 2 in scene 3
                    // gives (74 + 303) % 360 = 17 degrees.
                    float yaw = (i * 37 + s.Index * 101) % 360 * Mathf.Deg2Rad;

                    // With 23 steps: bonfire at 11, braziers at 5 (right) and 17 (left), and
                    // torches alternating sides 12, 15 or 18 m out.
                    if (i == half / 2) {
                        Add(plan2, w, s, ShowcaseKind.Bonfire, p + right * 26f, yaw);
                    } else if (i == half / 4 || i == 3 * half / 4) {
                        Add(plan2, w, s, ShowcaseKind.Brazier, p + right * (i == half / 4 ? 17f : -17f), yaw);
                    } else {
                        Add(plan2, w, s, ShowcaseKind.Torch, p + right * (side * (12f + (i % 3) * 3f)), yaw);
                    }

                    // Fire pits at steps 2, 6, 10 and so on, 24 m out on the side opposite that
                    // step's torch.
                    if (i % 4 == 2 && i != half / 2) {
                        Add(plan2, w, s, ShowcaseKind.FirePit, p - right * (side * 24f), yaw + 1f);
                    }
                }
            }
            s.Showcase = plan2;
            // Fewer than eight sites passing Fits leaves the scene unlit and drops the plan.
            s.Lit = plan2.Sites.Count >= 8 ? TourLit.Showcase : TourLit.None;

            // The avenue is now part of its scene, which makes it a STOP: the
            // validator and the tour draw both iterate the stops.
            if (s.Lit == TourLit.Showcase) {
                float u = start + AvenueLength * 0.5f;
                Vector2 p = t.PositionAt(u);
                s.Stops.Add(new TourStop {
                    Kind = TourStopKind.Showcase,
                    Biome = s.Biome,
                    X = p.x,
                    Z = p.y,
                    U = u,
                    Label = "fire avenue",
                    Radius = AvenueLength * 0.5f,
                    Lights = plan2.Sites.Count,
                });
            } else {
                s.Showcase = null;
            }
        }

        static void Add(TourShowcasePlan sp, ITourWorld w, TourSection s, ShowcaseKind kind,
                        Vector2 pos, float yaw)
        {
            if (!Fits(w, s, pos)) return;
            sp.Sites.Add(new ShowcaseSite { Kind = kind, X = pos.x, Z = pos.y, Yaw = yaw });
        }

        /// <summary>Still this scene, on land, and in the forest: a site in a
        /// clearing or in the sea is not placed.</summary>
        public static bool Fits(ITourWorld w, TourSection s, Vector2 pos)
        {
            if (w.BiomeAt(pos.x, pos.y) != s.Biome) return false;
            if (w.HeightAt(pos.x, pos.y) <= w.WaterLevel + 0.5f) return false;
            return w.ForestAt(pos.x, pos.y) >= 1.15f;
        }

        /// <summary>What placing here would give: position-feasible sites along
        /// the avenue. Only a position count (the planner compares positions,
        /// not objects).</summary>
        static int Count(TourTrack t, TourSection s, ITourWorld w, float u0)
        {
            int half = Mathf.RoundToInt(AvenueLength / SiteStep);
            int c = 0;
            for (int i = 0; i <= half; i++) {
                float u = u0 + i * SiteStep;
                Vector2 p = t.PositionAt(u);
                // A rough count: the path point must be forest, then a point one site step to
                // either side must fit, not the offsets Build uses.
                if (w.ForestAt(p.x, p.y) < 1.15f) continue;
                float h = t.HeadingAt(u);
                Vector2 right = new Vector2(Mathf.Cos(h), -Mathf.Sin(h));
                if (Fits(w, s, p + right * SiteStep)
                    || Fits(w, s, p - right * SiteStep)) c++;
            }
            return c;
        }
    }
}
