using System;
using GraphicsOverdrive.Benchmark;

namespace GraphicsOverdrive.Tune
{
    // One Tune Native segment: a section or travel ramp of the tour, with the
    // collector's segment info, plain and with creatures.
    public sealed class TuneSegment
    {
        public const string CreaturesSuffix = "-creatures";

        public int Index;
        public TourLeg Leg;
        public TourSection Section;       // null for a travel ramp
        public TourSection From;          // travel ramp: source of the ramp
        public TourSection To;            // travel ramp: destination of the ramp
        public string Weather = "";
        public bool Lightning;
        public SegmentInfo Plain;         // the segment without creatures
        public SegmentInfo WithCreatures; // the same segment with creatures
        public string Label = "";         // human name for the log and the summary

        /// <summary>
        /// A null Section marks a travel ramp; From and To are then the fields that are read.
        /// </summary>
        public bool IsSection { get { return Section != null; } }
        public float StartU { get { return Leg.StartU; } }
        public float EndU { get { return Leg.EndU; } }

        public string BiomeName
        {
            // A section supplies its own biome and time. A ramp takes the biome from its source
            // and the time from its destination, so a ramp needs both From and To set.
            get { return (Section ?? From).Biome.ToString(); }
        }

        public string WeatherName
        {
            get { return Weather; }
        }

        public string TimeName
        {
            get { return (Section ?? To).TimeName; }
        }

        /// <summary>
        /// Plain and WithCreatures describe the same stretch; the flag picks which run is read.
        /// </summary>
        public SegmentInfo Info(bool creatures)
        {
            return creatures ? WithCreatures : Plain;
        }
    }
}
