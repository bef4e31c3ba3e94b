using System;
using UnityEngine;

namespace GraphicsOverdrive.Benchmark
{
    /// <summary>The day/night cycle's brightness, and how fast a tour may move the time of day.</summary>
    public static class TourClock
    {
        /// <summary>
        /// Both are per unit of the dt given to Approach: the most the brightness and the day
        /// fraction may change per second of it.
        /// </summary>
        public const double MaxBrightnessRate = 0.015;
        public const double MaxFractionRate = 0.01;

        private const double HorizonH = 0.08;
        private const double HorizonL = 0.02;
        private const double NightBrightness = 0.25;

        private static double Clamp01(double v) => v < 0 ? 0 : (v > 1 ? 1 : v);

        /// <summary>Night, daytime, morning and evening weights of a day fraction, summing to 1.</summary>
        public static void Weights(double fraction, out double night, out double day,
                                   out double morning, out double evening)
        {
            double f = Wrap(fraction);
            // Night is 1 at fractions 0 and 1, falling to 0 by 0.25 and rising from 0.75. Day
            // peaks at 0.5 and is 0 outside 0.25 to 0.75.
            double b0 = Math.Sqrt(Math.Max(1.0 - Clamp01(f / NightBrightness), Clamp01((f - 0.75) / NightBrightness)));
            double b1 = Math.Sqrt(Clamp01(1.0 - Math.Abs(f - 0.5) / NightBrightness));
            // Morning rises from 0.24 to a peak at 0.26 and is 0 again by 0.34. Evening rises from
            // 0.66 to 0.74 and is 0 by 0.76.
            double myc = Math.Min(Clamp01(1.0 - (f - 0.26) / -HorizonL), Clamp01(1.0 - (f - 0.26) / HorizonH));
            double ev = Math.Min(Clamp01(1.0 - (f - 0.74) / -HorizonH), Clamp01(1.0 - (f - 0.74) / HorizonL));
            double sum = b0 + b1 + myc + ev;
            // Keeps the division defined should every weight be 0.
            double k = sum > 1e-12 ? 1.0 / sum : 1.0;
            night = b0 * k;
            day = b1 * k;
            morning = myc * k;
            evening = ev * k;
        }

        public static double Wrap(double f)
        {
            // Into [0, 1): -0.2 gives 0.8, and 1.3 gives 0.3.
            f -= Math.Floor(f);
            return f;
        }

        /// <summary>The day/night cycle's brightness at a day fraction.</summary>
        public static double Brightness(double fraction)
        {
            Weights(fraction, out var night, out var day, out _, out _);
            // From 0.25 at full night to 1.0 at fraction 0.5, where the day weight is 1.
            return NightBrightness + 0.75 * day;
        }

        /// <summary>The shortest signed step from one day fraction to another.</summary>
        public static double Delta(double from, double to)
        {
            double d = Wrap(to - from);
            // From 0.9 to 0.1 gives +0.2; from 0.1 to 0.9 gives -0.2.
            return d > 0.5 ? d - 1.0 : d;
        }

        /// <summary>
        /// Where the clock may be now to head for a target fraction: as near it as this frame's brightness
        /// change allows, and no nearer than the game can pass while you look at it.
        /// </summary>
        public static double Approach(double current, double target, double dt)
        {
            double delta = Delta(current, target);
            if (Math.Abs(delta) < 1e-12 || dt <= 0) return Wrap(current);

            double maxMove = Math.Min(Math.Abs(delta), MaxFractionRate * dt);
            double dir = Math.Sign(delta);
            double maxB = MaxBrightnessRate * dt;

            // Brightness is not linear in the fraction, so the largest step within a brightness budget is
            // found rather than assumed.
            double from = Brightness(current);
            double step = maxMove;
            // Halves up to 48 times; if no step fits the budget, the clock stays where it is.
            for (int i = 0; i < 48; i++)
            {
                if (Math.Abs(Brightness(current + dir * step) - from) <= maxB)
                    return Wrap(current + dir * step);
                step *= 0.5;
            }
            return Wrap(current);
        }
    }
}
