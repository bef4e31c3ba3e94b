using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace GraphicsOverdrive.Benchmark
{
    public sealed class TourFeature
    {
        public TourStopKind Kind;
        public float X, Z;
        public float Radius;

        /// <summary>How much of a running start a sight is worth, in metres of approach.</summary>
        public float Weight = 1f;
        public int Lights;
        public int Fires;
        public string Name = "";
    }

    public sealed class TourStop
    {
        public TourStopKind Kind;
        public Heightmap.Biome Biome;
        public float X, Z;
        public float U;
        public float Radius;
        public int Lights;
        public string Label = "";
    }

    /// <summary>One piece of a tour: a settled group on its own circle, or a feature being flown through.</summary>
    public sealed class TourSection
    {
        public int Index;
        public Heightmap.Biome Biome;
        public string Label = "";

        /// <summary>The label of the stop this section makes for, the first when there are several.</summary>
        public string Primary => Stops.Count > 0 ? Stops[0].Label : "";
        public readonly List<TourStop> Stops = new List<TourStop>();
        public Vector2 Anchor;
        public Vector2 Entry, Exit;
        public float Room;
        public float StartU, EndU;
        public string TimeName = "day";
        public float TimeFraction;
        public List<EnvChoice> Weathers = new List<EnvChoice>();

        /// <summary>The circle this section's stops are orbited on.</summary>
        public TourTrack Loop;
        public float SunAngle = 45f;
        public float MeanSpeed = 16f;
        public float InBiomeSeconds;
        public TourLit Lit;
        public TourShowcasePlan Showcase;
    }

    /// <summary>The sights one section may make for, with a point on the route each one is closest at.</summary>
    public sealed class TourShowcasePlan
    {
        public float StartU, EndU;
        public readonly List<ShowcaseSite> Sites = new List<ShowcaseSite>();
    }

    /// <summary>
    /// A stretch of the tour from StartU to EndU, either one section's part (IsSection, with
    /// SectionIndex) or not.
    /// </summary>
    public sealed class TourLeg
    {
        public int Index;
        public bool IsSection;
        /// <summary>
        /// Stays -1 unless set; Describe indexes Sections with it only when IsSection is true.
        /// </summary>
        public int SectionIndex = -1;
        public int FromSection, ToSection;

        public float StartU, EndU;
        public string Label = "";
        public float Seconds;
        public float TimeFraction;
    }

    /// <summary>
    /// A complete tour: the route, one track through every biome stop, the per-biome plan along it, and a
    /// time estimate for flying it.
    /// </summary>
    public sealed class TourPlan
    {
        public WorldRoute Route;
        public TourTrack Track;
        public Vector2 Start;
        public readonly List<TourSection> Sections = new List<TourSection>();
        public readonly List<TourLeg> Legs = new List<TourLeg>();
        public readonly List<string> Notes = new List<string>();

        /// <summary>
        /// Samples along Track, one per Track.Spacing. Seconds is cumulative, and its last entry is
        /// TotalSeconds.
        /// </summary>
        public float[] Ground, Clear, Floor, YPlan, YFloor, VPlan, VCap, Seconds;
        /// <summary>The tour's waypoints, where each section decided its course, for checking the
        /// placement against them.</summary>
        public readonly List<Vector2> Waypoints = new List<Vector2>();

        public float Length => Track.Length;
        /// <summary>
        /// Seconds must hold at least one entry.
        /// </summary>
        public float TotalSeconds => Seconds[Seconds.Length - 1];

        /// <summary>
        /// The nearest sample, clamped into the track.
        /// </summary>
        public int IndexOf(float u) =>
            Mathf.Clamp(Mathf.RoundToInt(Track.Wrap(u) / Track.Spacing), 0, Track.Count - 1);

        public float SecondsAt(float u)
        {
            u = Track.Wrap(u);
            float at = u / Track.Spacing;
            int i = Mathf.Clamp(Mathf.FloorToInt(at), 0, Track.Count - 1);
            // Unlike Interp, the last sample never blends into the first, since the cumulative
            // Seconds would drop back toward the start.
            int j = Mathf.Min(i + 1, Track.Count - 1);
            return Mathf.Lerp(Seconds[i], Seconds[j], at - i);
        }

        public float SpeedAt(float u) => Interp(VPlan, u);
        public float CapAt(float u) => Interp(VCap, u);
        public float GroundAt(float u) => Interp(Ground, u);
        public float ClearAt(float u) => Interp(Clear, u);

        /// <summary>The lowest altitude the ship itself may be flown at of the ground under it.</summary>
        public float FloorAt(float u) => Floor != null ? Interp(Floor, u) : 8f;
        public float YPlanAt(float u) => Interp(YPlan, u);
        /// <summary>
        /// With no YFloor samples there is no lower bound.
        /// </summary>
        public float YFloorAt(float u) => YFloor != null ? Interp(YFloor, u) : float.MinValue;

        private float Interp(float[] a, float u)
        {
            u = Track.Wrap(u);
            float at = u / Track.Spacing;
            int i = Mathf.Clamp(Mathf.FloorToInt(at), 0, a.Length - 1);
            // Closed tracks blend the last sample into the first, and open ones hold the last.
            // Indexes follow the array's own length, not Track.Count.
            int j = Track.Closed ? (i + 1) % a.Length : Mathf.Min(i + 1, a.Length - 1);
            return Mathf.Lerp(a[i], a[j], Mathf.Clamp01(at - i));
        }

        public EnvChoice FindEnv(string name)
        {
            // Returns the first match in section order, ignoring case; null or empty finds
            // nothing.
            if (string.IsNullOrEmpty(name)) return null;
            foreach (var s in Sections)
                foreach (var w in s.Weathers)
                    if (string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase)) return w;
            return null;
        }

        /// <summary>The leg a distance along the tour falls in.</summary>
        public TourLeg LegAt(float u)
        {
            u = Track.Wrap(u);
            // Legs must not be empty.
            TourLeg last = Legs[Legs.Count - 1];
            foreach (var g in Legs)
                if (u >= g.StartU && u < g.EndU) return g;
            return last;
        }

        public string Describe()
        {
            var sb = new StringBuilder();
            sb.Append(string.Format("{0} tour: {1} sections, {2:F1} km, {3} at 1x",
                Route, Sections.Count, Length / 1000f, RoutePlan.FormatDuration(TotalSeconds)));
            foreach (var l in Legs)
            {
                if (l.IsSection)
                {
                    var s = Sections[l.SectionIndex];
                    sb.Append(string.Format("\n  {0}: {1:F0} s ({2:F0} s in the biome), {3} ({4:F2}), stops: {5}, weathers: {6}",
                        l.Label, l.Seconds, s.InBiomeSeconds, s.TimeName, s.TimeFraction,
                        s.Stops.Count == 0 ? "none" : string.Join(", ", s.Stops.ConvertAll(t => t.Label + " " + t.Kind)),
                        string.Join("/", s.Weathers.ConvertAll(w => w.Name))));
                }
                else sb.Append(string.Format("\n  {0}: {1:F0} s", l.Label, l.Seconds));
            }
            foreach (string n in Notes) sb.Append("\n  note: ").Append(n);
            return sb.ToString();
        }
    }
}
