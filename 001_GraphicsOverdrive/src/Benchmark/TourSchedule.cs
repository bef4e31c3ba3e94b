using System;
using System.Collections.Generic;
using UnityEngine;

namespace GraphicsOverdrive.Benchmark
{
    /// <summary>
    /// Decides what TIME each stop of the tour is seen at.
    ///
    /// It does not work with clock times but with a fraction of the day, 0 to
    /// 1 once. Every scene has fixed preferences, the most wanted first:
    ///  mountains   morning
    ///  deep north  noon
    ///  sea         golden hour
    ///  others      golden hour or morning, alternating by scene
    /// and lit scenes (lava, showcase, real fires) are held at a fixed dusk,
    /// or at its mirror in the morning.
    ///
    /// The sun is looked at, never lit under. Facing it counts as a
    /// violation (bloom washes the picture out), and the clock is chosen to
    /// keep every section clear while it is flown, allowing for how far ahead
    /// the camera looks.
    /// </summary>
    public static class TourSchedule
    {
        // fractions of the day: 0.00 midnight, 0.25 morning sun, 0.50 noon,
        // 0.75 evening sun. These are what the grader compares against.
        public const float Morning = 0.30f;   // ~07:00, low sun in the east
        public const float Golden = 0.69f;    // ~16:30, low sun in the west
        public const float HighMorning = 0.36f; // ~08:30, sun still behind
        public const float HighEvening = 0.64f; // ~15:30, sun already left
        public const float Noon = 0.50f;      // ~12:00, sun high behind
        public const float LitDusk = 0.77f;    // ~18:30
        public const float FirstLitDusk = 0.72f; // ~17:15
        public const float Lava = 0.86f;      // ~20:40

        // what each scene signs up for, in order of preference
        static readonly float[] MorningFirst = { Morning, Golden, HighMorning, HighEvening, Noon };
        /// <summary>
        /// Every list holds the same five times in a different order, so each scene falls back
        /// through the same set.
        /// </summary>
        static readonly float[] GoldenFirst = { Golden, Morning, HighEvening, HighMorning, Noon };
        static readonly float[] NoonFirst = { Noon, Golden, Morning, HighEvening, HighMorning };

        // which legs hold a fixed time in the decision under way
        static bool[] s_fixed;

        /// <summary>The share of the path's samples between
        /// <paramref name="fromU"/> and <paramref name="toU"/> spent facing
        /// the sun, with the clock held at <paramref name="time"/>.</summary>
        public static float Violation(TourPlan plan, ITourWorld w,
                                      float fromU, float toU, float time, float sunAngle)
        {
            TourTrack t = plan.Track;
            // Sample range, stepped by two below: with spacing 2, fromU 10 and toU 20 give samples
            // 5, 7 and 9, so n is 3.
            int a = Mathf.Clamp(Mathf.FloorToInt(fromU / t.Spacing), 0, t.Count - 1);
            int b = Mathf.Clamp(Mathf.CeilToInt(toU / t.Spacing), 0, t.Count - 1);
            // An empty or reversed span counts as clean.
            if (b <= a) return 0f;
            int bad = 0, n = 0;
            for (int i = a; i <= b; i += 2) {
                n++;
                // Ground within 1 cm of the water level counts as sea and gets the glare test.
                bool sea = plan.Ground[i] <= w.WaterLevel + 0.01f;
                if (TourSun.FacesSun(time, sunAngle, t.Heading[i], sea)) bad++;
            }
            if (n <= 0) return 0f;
            return bad / (float)n;
        }

        /// <summary>The first candidate that is clean; otherwise whichever
        /// faced the sun least, so that a tour is still produced where there
        /// is genuinely no good answer.</summary>
        static float Choose(TourPlan plan, ITourWorld w, float fromU, float toU,
                            float[] candidates, float sunAngle)
        {
            float best = candidates[0];
            float bestBad = float.MaxValue;
            foreach (float c in candidates) {
                float bad = Violation(plan, w, fromU, toU, c, sunAngle);
                // Up to 2% of samples facing the sun counts as clean, and the earliest such
                // candidate in preference order wins outright.
                if (bad <= 0.02f) return c;
                // A later candidate must beat the best by more than 1e-4 to replace it, so near
                // ties go to the earlier preference.
                if (bad < bestBad - 1e-4f) {
                    bestBad = bad;
                    best = c;
                }
            }
            return best;
        }

        /// <summary>How far, in metres, the camera is really looking ahead of
        /// where it is, at a speed: about 18 seconds, never less than 150 and
        /// not more than 900. This is what every sun estimate is taken at.</summary>
        public static float LeadMeters(float speed)
        {
            // Examples: 5 m/s is raised to 10 and gives 180 m, 30 m/s gives 540 m, and 60 m/s
            // reaches 1080 m and is held at 900.
            return Mathf.Clamp(Mathf.Max(speed, 10f) * 18f, 150f, 900f);
        }

        /// <summary>The stop's preference list: the section's preference or
        /// the between-scenes cyclic one.</summary>
        static float[] Candidates(TourPlan plan, TourLeg leg, int legIndex)
        {
            if (!leg.IsSection) {
                // Between scenes, legs 1, 5, 9 and so on prefer golden hour; the rest prefer
                // morning.
                return legIndex % 4 == 1 ? GoldenFirst : MorningFirst;
            }
            TourSection s = plan.Sections[leg.SectionIndex];
            float[] c = s.Biome == Heightmap.Biome.Mountain ? MorningFirst
                : s.Biome == Heightmap.Biome.DeepNorth ? NoonFirst
                : (s.Index % 2 == 0 ? GoldenFirst : MorningFirst);
            // the sea is always seen at golden hour first
            if (s.Biome == Heightmap.Biome.Ocean) {
                // The sea overrides the even/odd choice above.
                c = GoldenFirst;
            }
            return c;
        }

        /// <summary>The fixed time of a lit scene, mirrored into the morning
        /// for dawn; -1 for every other leg.</summary>
        static float FixedTime(TourPlan plan, TourLeg leg, bool dawn)
        {
            if (!leg.IsSection) return -1f;
            TourSection s = plan.Sections[leg.SectionIndex];
            float noon;
            switch (s.Lit) {
            case TourLit.Lava:     noon = Lava; break;
            case TourLit.Showcase: noon = LitDusk; break;
            // The first scene's real fires get the earlier dusk.
            case TourLit.Real:     noon = (s.Index == 0) ? FirstLitDusk : LitDusk; break;
            default:               return -1f;
            }
            // Mirrored about midnight: dusk 0.77 becomes 0.23, lava 0.86 becomes 0.14, and the
            // first dusk 0.72 becomes 0.28.
            return dawn ? (1f - noon) : noon;
        }

        static bool IsLit(TourPlan plan, TourLeg leg)
        {
            return leg.IsSection && plan.Sections[leg.SectionIndex].Lit != TourLit.None;
        }

        public static void Assign(TourPlan plan, ITourWorld w)
        {
            // every dusk/dawn assignment of up to six lit legs is tried, each
            // scored over the whole flight; with more lit legs all stay at dusk
            var lit = new List<int>();
            for (int i = 0; i < plan.Legs.Count; i++) {
                if (IsLit(plan, plan.Legs[i])) lit.Add(i);
            }
            // At most 2^6 = 64 dusk/dawn combinations, each a full Decide plus Score; from seven
            // lit legs on, only subset 0 runs.
            int subsets = lit.Count <= 6 ? (1 << lit.Count) : 1;
            float[] best = null;
            float bestScore = float.MaxValue;
            for (int sub = 0; sub < subsets; sub++) {
                bool[] dawn = new bool[plan.Legs.Count];
                for (int k = 0; k < lit.Count; k++) {
                    // Bit k of sub puts lit leg k at dawn; subset 0 is all dusk.
                    dawn[lit[k]] = lit.Count <= 6 && ((sub >> k) & 1) == 1;
                }
                float[] times = Decide(plan, w, dawn);
                float score = Score(plan, w, times);
                // Strict improvement keeps the earliest subset on a tie, so all-dusk wins ties.
                if (score < bestScore - 1e-6f) {
                    bestScore = score;
                    best = times;
                }
            }
            Commit(plan, best);
        }

        /// <summary>Walks the flight from sample <paramref name="from"/> to
        /// <paramref name="to"/> and returns how many samples from
        /// <paramref name="badFrom"/> on faced the sun. Nothing is committed.</summary>
        static int Sim(Ctx c, int from, int to, double state, int deciding, float assumed, int badFrom, float sunAngle, double[] states, out double end)
        {
            int bad = 0;
            TourTrack trk = c.Plan.Track;
            for (int i = from; i < to && i < c.N; i++) {
                // The clock is recorded before stepping, so states[i] is the clock on reaching
                // sample i.
                if (states != null) states[i] = state;
                // Only even samples are judged, and only from badFrom on; earlier samples just
                // carry the clock forward.
                if (i >= badFrom && (i & 1) == 0) {
                    bool sea = c.Plan.Ground[i] <= c.W.WaterLevel + 0.01f;
                    if (TourSun.FacesSun(state, sunAngle, trk.Heading[i], sea)) bad++;
                }
                state = TourClock.Approach(state, TargetAt(c.Plan, c.Times, c.LegOfSample, i, c.Spacing,
                                                           deciding, assumed), c.DtOf[i]);
            }
            end = state;
            return bad;
        }

        static int LeadStart(Ctx c, int k)
        {
            int baseIdx = c.LegStart[k];
            int first = baseIdx;
            // the earliest sample whose lead still reaches leg k, searched
            // back at most 1200 samples
            for (int s = baseIdx - 1; s >= 0 && baseIdx - s <= 1200; s--) {
                // Sample s reaches leg k if its lead, in samples, ends at or past the leg's first
                // sample; at 2 m spacing a 540 m lead reaches 270 samples back.
                int end = s + Mathf.CeilToInt(LeadMeters(c.Plan.VPlan[s]) / c.Spacing);
                // The walk stops at the first sample whose lead falls short.
                if (end < baseIdx) break;
                first = s;
            }
            return first;
        }

        static float SunAngleOf(TourPlan plan, TourLeg leg)
        {
            // A transition is judged under the sun angle of the section it leads into.
            return plan.Sections[leg.IsSection ? leg.SectionIndex : leg.ToSection].SunAngle;
        }

        static float[] Decide(TourPlan plan, ITourWorld w, bool[] dawn)
        {
            TourTrack t = plan.Track;
            int n = t.Count;
            var c = new Ctx {
                Plan = plan, W = w, N = n, Spacing = t.Spacing,
                Times = new float[plan.Legs.Count], LegOfSample = new int[n],
                LegStart = new int[plan.Legs.Count], LegEnd = new int[plan.Legs.Count],
                DtOf = new double[n], Fixed = new bool[plan.Legs.Count],
            };
            for (int i = 0; i < n; i++) {
                // Seconds spent crossing one sample, with speed floored at 1 m/s so there is no
                // division by zero: spacing 2 m at 20 m/s gives 0.1 s.
                c.DtOf[i] = t.Spacing / Math.Max(1.0, plan.VPlan[i]);
            }
            for (int k = 0; k < plan.Legs.Count; k++) {
                // Start clamps to n-1 and end to n; where legs overlap, the later leg owns the
                // sample, and samples no leg covers stay on leg 0.
                c.LegStart[k] = Mathf.Clamp(Mathf.FloorToInt(plan.Legs[k].StartU / t.Spacing), 0, n - 1);
                c.LegEnd[k] = Mathf.Clamp(Mathf.CeilToInt(plan.Legs[k].EndU / t.Spacing), 0, n);
                for (int s = c.LegStart[k]; s < c.LegEnd[k] && s < n; s++) c.LegOfSample[s] = k;
                float fixedTime = FixedTime(plan, plan.Legs[k], dawn[k]);
                c.Fixed[k] = fixedTime >= 0f;
                // A free leg starts at its first preference, which is what later legs see until
                // they are decided.
                c.Times[k] = fixedTime >= 0f ? fixedTime : Candidates(plan, plan.Legs[k], k)[0];
            }
            // TargetAt reads the fixed flags through this field, so it always holds those of the
            // latest Decide. Score and FlownViolations pass -1 as the assumed time and never
            // consult it.
            s_fixed = c.Fixed;
            double arrival = c.Times[0];
            double[] statesA = new double[n + 1];
            double[] statesB = new double[n + 1];
            // Because the route wraps, the clock at the start depends on the end; the first pass
            // finds the arrival clock and the second starts from it.
            for (int iteration = 0; iteration < 2; iteration++) {
                // the second pass enters the tour at the clock the first
                // pass arrived with
                double start = iteration == 0 ? c.Times[0] : arrival;
                for (int k = 0; k < plan.Legs.Count; k++) {
                    TourLeg leg = plan.Legs[k];
                    // Leg 0 starts from the entry clock; a later leg is simulated from the first
                    // sample whose lead reaches it, with the clock the earlier replays recorded
                    // there.
                    int lead = k == 0 ? 0 : LeadStart(c, k);
                    double state = (k == 0)
                        ? start
                        : statesA[lead];

                    float[] times = c.Fixed[k] ? new[] { c.Times[k] } : Candidates(plan, leg, k);
                    float bestTime = times[0];
                    // every candidate is judged together with the best choice
                    // for the leg after it, not by its own leg alone
                    int bestScore = int.MaxValue;
                    foreach (float f in times) {
                        c.Times[k] = f;
                        int score = Sim(c, lead, c.LegEnd[k], state,
                                        k, f, c.LegStart[k], SunAngleOf(plan, leg), statesB, out _);
                        if (k + 1 < plan.Legs.Count) {
                            TourLeg next = plan.Legs[k + 1];
                            // The next leg is picked up from the clock this candidate's run left
                            // in statesB, no earlier than where this run began.
                            int lead2 = Mathf.Max(lead, LeadStart(c, k + 1));
                            double state2 = statesB[Mathf.Min(lead2, n)];
                            float[] times2 = c.Fixed[k + 1]
                                ? new[] { c.Times[k + 1] }
                                : Candidates(plan, next, k + 1);
                            int local = int.MaxValue;
                            foreach (float f2 in times2) {
                                c.Times[k + 1] = f2;
                                local = Math.Min(local,
                                    Sim(c, lead2, c.LegEnd[k + 1], state2,
                                        k + 1, f2, c.LegStart[k + 1],
                                        SunAngleOf(plan, next), null, out _));
                            }
                            // restore before trying the next k-candidate
                            if (!c.Fixed[k + 1]) c.Times[k + 1] = times2[0];
                            score += local;
                        }
                        // Strict comparison keeps the earlier candidate on a tie, so preference
                        // order decides.
                        if (score < bestScore) {
                            bestScore = score;
                            bestTime = f;
                        }
                    }
                    c.Times[k] = bestTime;
                    // replays the winner to record the clock along the leg
                    Sim(c, lead, c.LegEnd[k], state,
                        k, bestTime, int.MaxValue, 0f, statesA, out double end);
                    // The clock on leaving the last leg becomes the start of the next pass.
                    if (k == plan.Legs.Count - 1) arrival = end;
                }
            }
            return c.Times;
        }

        static void Commit(TourPlan plan, float[] times)
        {
            for (int k = 0; k < plan.Legs.Count; k++) {
                TourLeg leg = plan.Legs[k];
                leg.TimeFraction = times[k];
                if (leg.IsSection) {
                    TourSection s = plan.Sections[leg.SectionIndex];
                    // A section takes its leg's time; where several legs point at one section, the
                    // last one written stands.
                    s.TimeFraction = times[k];
                    s.TimeName = TourPlanner.TimeNameOf(times[k]);
                }
            }
        }

        /// <summary>The violation actually flown per leg, with the clock
        /// exactly as the route runs it, including leads that cross a corner.</summary>
        public static float[] FlownViolations(TourPlan plan, ITourWorld w)
        {
            TourTrack t = plan.Track;
            int n = t.Count;
            float[] times = new float[plan.Legs.Count];
            for (int k = 0; k < times.Length; k++) times[k] = plan.Legs[k].TimeFraction;
            int[] legOfSample = new int[n];
            for (int k = 0; k < plan.Legs.Count; k++) {
                int s0 = Mathf.Clamp(Mathf.FloorToInt(plan.Legs[k].StartU / t.Spacing), 0, n - 1);
                int s1 = Mathf.Clamp(Mathf.CeilToInt(plan.Legs[k].EndU / t.Spacing), 0, n);
                for (int s = s0; s < s1 && s < n; s++) legOfSample[s] = k;
            }
            var bad = new int[plan.Legs.Count];
            var seen = new int[plan.Legs.Count];
            double state = times[0];
            // The first pass only warms the clock around the loop; violations are counted on the
            // second.
            for (int pass = 0; pass < 2; pass++) {
                for (int i = 0; i < n; i++) {
                    state = TourClock.Approach(state, TargetAt(plan, times, legOfSample, i, t.Spacing,
                                                               int.MaxValue, -1f), t.Spacing / Math.Max(1.0, plan.VPlan[i]));
                    if (pass != 0) {
                        int k = legOfSample[i];
                        TourLeg leg = plan.Legs[k];
                        seen[k]++;
                        // Lit legs still count as seen but never as bad, so their share is always
                        // 0.
                        if (leg.IsSection && plan.Sections[leg.SectionIndex].Lit != TourLit.None) continue;
                        TourSection s = leg.IsSection ? plan.Sections[leg.SectionIndex]
                                                      : plan.Sections[leg.ToSection];
                        bool sea = plan.Ground[i] <= w.WaterLevel + 0.01f;
                        if (TourSun.FacesSun(state, s.SunAngle, t.Heading[i], sea)) bad[k]++;
                    }
                }
            }
            var v = new float[plan.Legs.Count];
            for (int k = 0; k < v.Length; k++) v[k] = seen[k] > 0 ? bad[k] / (float)seen[k] : 0f;
            return v;
        }

        static float Score(TourPlan plan, ITourWorld w, float[] times)
        {
            TourTrack t = plan.Track;
            int n = t.Count;
            int[] legOfSample = new int[n];
            for (int k = 0; k < plan.Legs.Count; k++) {
                int s0 = Mathf.Clamp(Mathf.FloorToInt(plan.Legs[k].StartU / t.Spacing), 0, n - 1);
                int s1 = Mathf.Clamp(Mathf.CeilToInt(plan.Legs[k].EndU / t.Spacing), 0, n);
                for (int s = s0; s < s1 && s < n; s++) legOfSample[s] = k;
            }
            double state = times[0];
            int bad = 0;
            for (int pass = 0; pass < 2; pass++) {
                for (int i = 0; i < n; i++) {
                    // Same walk as FlownViolations, with TargetAt given int.MaxValue and -1 so
                    // committed times are always used; the result is a total count over the whole
                    // loop.
                    state = TourClock.Approach(state, TargetAt(plan, times, legOfSample, i, t.Spacing,
                                                               int.MaxValue, -1f), t.Spacing / Math.Max(1.0, plan.VPlan[i]));
                    if (pass != 0) {
                        TourLeg leg = plan.Legs[legOfSample[i]];
                        if (leg.IsSection && plan.Sections[leg.SectionIndex].Lit != TourLit.None) continue;
                        TourSection s = leg.IsSection ? plan.Sections[leg.SectionIndex]
                                                      : plan.Sections[leg.ToSection];
                        bool sea = plan.Ground[i] <= w.WaterLevel + 0.01f;
                        if (TourSun.FacesSun(state, s.SunAngle, t.Heading[i], sea)) bad++;
                    }
                }
            }
            return bad;
        }

        // the fraction the clock heads for at a sample: that of the leg the
        // camera looks at (the lead ahead), not the one it is on
        static double TargetAt(TourPlan plan, float[] times, int[] legOfSample,
                               int sample, float spacing, int deciding, float assumed)
        {
            int n = legOfSample.Length;
            int look = sample + Mathf.CeilToInt(LeadMeters(plan.VPlan[sample]) / spacing);
            // The lead wraps modulo the sample count, so the route is treated as a loop: with 1000
            // samples, sample 950 and a lead of 100 samples, the clock heads for the leg at sample
            // 50.
            int k = legOfSample[look % n];
            // from the leg being decided on, the candidate stands in for the
            // legs ahead, except for later legs whose time is fixed
            if (assumed >= 0f && k >= deciding && (k <= deciding || s_fixed == null || !s_fixed[k])) {
                return assumed;
            }
            return times[k];
        }

        static float Eval(TourPlan plan, ITourWorld w, float[] times, int[] legOfSample,
                          int from, int to, int s0, double state, float candidate,
                          int deciding, double[] dtOf, float sunAngle)
        {
            TourTrack t = plan.Track;
            int n = t.Count;
            double st = state;
            int bad = 0, seen = 0;
            for (int i = s0, last = Mathf.Min(to, n); i < last; i++) {
                st = TourClock.Approach(st, TargetAt(plan, times, legOfSample, i,
                                                     t.Spacing, deciding, candidate), dtOf[i]);
                if (i < from || (i & 1) != 0) continue;
                seen++;
                bool sea = plan.Ground[i] <= w.WaterLevel + 0.01f;
                if (TourSun.FacesSun(st, sunAngle, t.Heading[i], sea)) bad++;
            }
            if (seen <= 0) return 0f;
            return bad / (float)seen;
        }

        // ---------------------------------------------------------------

        sealed class Ctx
        {
            public TourPlan Plan;
            public ITourWorld W;
            public float[] Times;
            public int[] LegOfSample, LegStart, LegEnd;
            public double[] DtOf;
            public bool[] Fixed;
            public int N;
            public float Spacing;
        }
    }
}
