using UnityEngine;

namespace GraphicsOverdrive.Benchmark
{
    /// <summary>
    /// The game's sun (direction = rotation for the sun angle times
    /// Euler(-90 + 360 * dayFraction)), evaluated at an arbitrary fraction of
    /// the day and not at the live one. It needs nothing from the game.
    /// </summary>
    public static class TourSun
    {
        public const float LowSunDegrees = 25f;
        public const float KeepOffLowSun = 45f;
        public const float SeaGlareDegrees = 65f;
        public const float KeepOffSeaGlare = 30f;

        /// <summary>Elevation above the horizon (degrees) and the compass
        /// bearing (radians, north = 0, +90° = east) of the sun at a given
        /// fraction of the day.</summary>
        public static void Direction(double dayFraction, float sunAngle, out float elevationDegrees, out float bearingRadians)
        {
            float day = (float)TourClock.Wrap(dayFraction);
            Quaternion rot = Quaternion.Euler(-90f + sunAngle, 0f, 0f)
                * Quaternion.Euler(0f, -90f, 0f)
                * Quaternion.Euler(-90f + 360f * day, 0f, 0f);
            // The light shines along the rotated forward vector; its negation points at the sun.
            Vector3 light = -(rot * Vector3.forward);
            // The clamp keeps Asin defined when rounding pushes y just past 1.
            elevationDegrees = Mathf.Asin(Mathf.Clamp(light.y, -1f, 1f)) * Mathf.Rad2Deg;
            // Atan2(x, z) puts north on +z and east on +x.
            bearingRadians = Mathf.Atan2(light.x, light.z);
        }

        /// <summary>The sun's elevation at a fraction of the day.</summary>
        public static float Elevation(double dayFraction, float sunAngle)
        {
            Direction(dayFraction, sunAngle, out float elevation, out _);
            return elevation;
        }

        /// <summary>How far, in degrees, a compass heading turns away from the
        /// sun's bearing (0 = dead ahead, 180 = astern).</summary>
        public static float OffAngle(float headingRadians, float bearingRadians)
        {
            return Mathf.Abs(Mathf.DeltaAngle(headingRadians * Mathf.Rad2Deg, bearingRadians * Mathf.Rad2Deg));
        }

        /// <summary>Whether a camera pointed along <paramref name="headingRadians"/>
        /// would be looking into the sun at that fraction of the day: a low sun
        /// close ahead, or over the sea a higher sun closer ahead, where its
        /// glitter is in the picture.</summary>
        public static bool FacesSun(double dayFraction, float sunAngle, float headingRadians, bool overSea)
        {
            Direction(dayFraction, sunAngle, out float elevation, out float bearing);
            float off = OffAngle(headingRadians, bearing);
            // A sun from 3 degrees below to 25 above the horizon counts when within 45 degrees of
            // the heading, so a sun at the horizon still counts.
            if (elevation > -3f && elevation <= LowSunDegrees) {
                return off < KeepOffLowSun;
            }
            // Over the sea, 25 to 65 degrees counts within 30; above 65, or below -3, it never
            // counts.
            if (overSea && elevation > LowSunDegrees && elevation <= SeaGlareDegrees) {
                return off < KeepOffSeaGlare;
            }
            return false;
        }
    }
}
