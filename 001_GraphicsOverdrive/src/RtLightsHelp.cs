/*
 * Fixed help texts for the ray-traced light options. They explain that lights still light what
 * reflection, water reflection or global illumination rays see, even with Point lights off.
 */
namespace GraphicsOverdrive
{
    public static class RtLightsHelp
    {
        public const string Reflections =
            "Mirror-smooth surfaces show every light as a soft glow, and the lights light what the " +
            "reflection sees, even with Point lights off.";

        public const string WaterReflections =
            "The sea and lakes mirror the shore, ships and mountains, and every light as a soft glow, " +
            "even with Point lights off.";

        public const string PointLights =
            "Ray-traced soft shadows from torches and fires. With Reflections, Water reflections " +
            "or Global illumination on, the lights also light what those rays see, even with this off.";
    }
}
