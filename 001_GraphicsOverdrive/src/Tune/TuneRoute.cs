using System;
using System.Collections.Generic;
using GraphicsOverdrive.Benchmark;
using UnityEngine;

namespace GraphicsOverdrive.Tune
{
    // Turns the game's tour plan into the named, settable segments the tuner works with.
    //
    // A segment is one thing to set and measure: a section of the loop — a place and a
    // time of day — or a transit between two places. A transit's weather is the one over
    // the leg's second place.
    //
    // A segment is named <name> for its plain variant and <name>-creatures for the one
    // flown with creatures on.
    public sealed class TuneRoute
    {
        /// <summary>
        /// A transit's weather is the one WeatherFor names for the section it leads into.
        /// </summary>
        public readonly TourPlan Plan;
        public int WeatherRound { get; private set; }
        public bool ThunderAllowed { get; private set; }

        // Every segment of the route, one per leg of the plan, in the plan's order.
        public readonly List<TuneSegment> All = new List<TuneSegment>();

        public TuneRoute(TourPlan plan, int weatherRound = 0, bool thunderAllowed = false)
        {
            Plan = plan;
            Rebuild(weatherRound, thunderAllowed);
        }

        // The weather a section is *named* for. With lightning barred only the section's
        // weathers without lightning are picked from; when that leaves none, all of its
        // weathers are. A section with no weathers at all gets an empty choice.
        public static EnvChoice WeatherFor(TourSection section, int weatherRound, bool thunderAllowed)
        {
            var allowed = new List<EnvChoice>();
            foreach (var w in section.Weathers)
            {
                if (thunderAllowed || !w.Lightning) allowed.Add(w);
            }
            if (allowed.Count == 0) allowed.AddRange(section.Weathers);
            // A section with no weathers at all gets an empty name and no lightning. Rebuild then
            // labels it natural weather.
            if (allowed.Count == 0) return new EnvChoice("", 0f, false);
            // Round zero or below names every section for its first allowed weather.
            if (weatherRound <= 0)
            {
                return allowed[0];
            }

            // From round one on, each round moves a section one weather along its allowed list,
            // and the section's index offsets neighbours from one another. The outer modulo keeps
            // the index non-negative. Example: round 2, section index 3, two allowed weathers: (5
            // % 2 + 2) % 2 = 1, the second weather.
            int i = ((weatherRound + section.Index) % allowed.Count + allowed.Count) % allowed.Count;
            return allowed[i];
        }

        // Every weather of a section that the lightning setting allows.
        public static List<EnvChoice> AllowedWeathers(TourSection section, bool thunderAllowed)
        {
            // Unlike WeatherFor there is no fallback: with lightning barred, a section whose
            // weathers all bring lightning answers an empty list.
            var allowed = new List<EnvChoice>();
            foreach (var w in section.Weathers)
            {
                if (thunderAllowed || !w.Lightning) allowed.Add(w);
            }
            return allowed;
        }

        // (Re)derives the segments and their named weathers from the round and the
        // lightning setting. The Segment objects are replaced wholesale.
        public void Rebuild(int weatherRound, bool thunderAllowed)
        {
            WeatherRound = weatherRound;
            ThunderAllowed = thunderAllowed;
            All.Clear();
            // This list is indexed by position in Plan.Sections, but it is read by section.Index
            // below, so a section's Index must equal its position there.
            var weathers = new List<EnvChoice>();
            foreach (var section in Plan.Sections)
            {
                weathers.Add(WeatherFor(section, weatherRound, thunderAllowed));
            }
            foreach (var leg in Plan.Legs)
            {
                // A segment's Index is its position in All.
                var seg = new TuneSegment { Index = All.Count, Leg = leg };

                // Thirty units into the leg, at the plan's flight height there.
                Vector2 xz = Plan.Track.PositionAt(leg.StartU + 30f);
                Vector3 pos = new Vector3(xz.x, Plan.YPlanAt(leg.StartU + 30f), xz.y);

                if (leg.IsSection)
                {
                    var section = Plan.Sections[leg.SectionIndex];
                    seg.Section = section;
                    seg.From = seg.To = section;
                    EnvChoice weather = weathers[section.Index];
                    seg.Weather = weather.Name;
                    seg.Lightning = weather.Lightning;
                    string primary = section.Primary;
                    string weatherLabel = TourLabels.WeatherLabel(weather.Name, section.Biome.ToString());
                    // An empty label becomes natural weather, so neither the label nor the name
                    // ends on an empty part.
                    if (weatherLabel.Length == 0) weatherLabel = "natural weather";
                    seg.Label = TourLabels.BiomeLabel(section.Biome.ToString())
                        + (primary.Length > 0 ? " · " + primary : "")
                        + " · " + section.TimeName + " · " + weatherLabel;
                    // The name is the slug of the label's own parts. Sections that agree in biome,
                    // primary, time and weather label share one name.
                    string key = TourLabels.Slug(TourLabels.BiomeLabel(section.Biome.ToString()) + " " + primary
                        + " " + section.TimeName + " " + weatherLabel);
                    seg.Plain = Make(seg, key, "low-flight", pos);
                    seg.WithCreatures = Make(seg, key + "-creatures", "low-flight", pos);
                }
                else
                {
                    var from = Plan.Sections[leg.FromSection];
                    var to = Plan.Sections[leg.ToSection];
                    seg.From = from;
                    seg.To = to;
                    // A transit stands under the weather of the place it leads into.
                    EnvChoice weather = weathers[to.Index];
                    seg.Weather = weather.Name;
                    seg.Lightning = weather.Lightning;
                    seg.Label = leg.Label;
                    // The name says which two places it runs between, and nothing about
                    // the weather.
                    string key = "transit-" + TourLabels.Slug(TourLabels.BiomeLabel(from.Biome.ToString())
                        + " " + TourLabels.BiomeLabel(to.Biome.ToString()));
                    // Two transits between the same pair of biomes get the same name.
                    seg.Plain = Make(seg, key, "transit", pos);
                    seg.WithCreatures = Make(seg, key + "-creatures", "transit", pos);
                }
                All.Add(seg);
            }
        }

        /// <summary>
        /// The plain and creature variants differ only in name. Both carry the leg's biome,
        /// weather, time and position.
        /// </summary>
        static SegmentInfo Make(TuneSegment seg, string name, string height, Vector3 position)
        {
            return new SegmentInfo
            {
                Name = name,
                Biome = seg.BiomeName,
                Weather = seg.Weather,
                TimeOfDay = seg.TimeName,
                Height = height,
                SettingsSet = "",
                Position = position,
            };
        }

        // The segment the camera is in at track distance u.
        public TuneSegment SegmentAt(float u)
        {
            // Segments cover half-open ranges [StartU, EndU) of the wrapped distance; the first
            // one that holds u wins.
            u = Plan.Track.Wrap(u);
            for (int i = 0; i < All.Count; i++)
            {
                if (u >= All[i].StartU && u < All[i].EndU) return All[i];
            }
            // A u that falls in no segment answers with the last one.
            return All[All.Count - 1];
        }

        // The index of the segment at track distance u; the last one when u falls in none.
        public int IndexAt(float u)
        {
            u = Plan.Track.Wrap(u);
            for (int i = 0; i < All.Count; i++)
            {
                if (u >= All[i].StartU && u < All[i].EndU) return i;
            }
            // With no segments at all this answers -1.
            return All.Count - 1;
        }

        // The segment a set name belongs to — a Plain or WithCreatures name's segment,
        // either of which is accepted.
        public TuneSegment Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Only one trailing -creatures is removed, compared ordinally.
            string plain = name.EndsWith("-creatures", StringComparison.Ordinal) ? name.Substring(0, name.Length - "-creatures".Length) : name;
            foreach (var s in All)
            {
                // Matching goes by Plain.Name only. Where several segments share a name, the first
                // in route order is found.
                if (s.Plain.Name == plain) return s;
            }
            return null;
        }

        // Display text for a biome or weather name.
        public static string BiomeLabel(string biome) { return TourLabels.BiomeLabel(biome); }
        public static string WeatherLabel(string weather, string biome = null) { return TourLabels.WeatherLabel(weather, biome); }
    }
}
