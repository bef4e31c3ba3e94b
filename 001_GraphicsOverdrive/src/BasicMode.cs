using System;

namespace GraphicsOverdrive
{
    /// <summary>
    /// The Basic menu: ray tracing as a single control that moves the whole group by level. These levels are
    /// VIEWS onto the config entries the advanced pages show, nothing more: applying a level writes the same
    /// entries the advanced controls write, so the two never disagree.
    /// </summary>
    public static class BasicMode
    {
        /// <summary>
        /// Custom is never applied. It only names a mix of settings that matches none of the
        /// recipes.
        /// </summary>
        public enum RtLevel { Off, Low, Medium, High, Ultra, Custom }

        /// <summary>True when the Basic menu is shown (also before the menu setting exists).</summary>
        public static bool IsBasic
        {
            // A null MenuMode means the config has not been bound yet, and in that case the menu
            // starts as Basic.
            get { return GraphicsConfig.MenuMode == null || GraphicsConfig.MenuMode.Value == GraphicsConfig.MenuModeChoice.Basic; }
        }

        /// <summary>True when the ray tracing settings exist.</summary>
        public static bool RtOffered
        {
            get { return GraphicsConfig.RtSunShadows != null; }
        }

        /// <summary>The levels that have a recipe. Custom has none: there is no recipe for "your own mix".</summary>
        public static readonly RtLevel[] Levels = { RtLevel.Off, RtLevel.Low, RtLevel.Medium, RtLevel.High, RtLevel.Ultra };

        struct Recipe
        {
            public GraphicsConfig.RtShadowMode shadows;
            public GraphicsConfig.RtGiMode gi;
            public bool reflections, water, lights;
            public GraphicsConfig.RtResolution resolution;
        }

        /// <summary>
        /// Any level without a case, Off included, falls to default: no shadows, no GI, and nothing
        /// bounced.
        /// </summary>
        static Recipe Of(RtLevel level)
        {
            switch (level)
            {
                case RtLevel.Low:
                    return new Recipe { shadows = GraphicsConfig.RtShadowMode.Hybrid, gi = GraphicsConfig.RtGiMode.Off,
                                        resolution = GraphicsConfig.RtResolution.Half };
                case RtLevel.Medium:
                    return new Recipe { shadows = GraphicsConfig.RtShadowMode.Hybrid, gi = GraphicsConfig.RtGiMode.AmbientOcclusion,
                                        water = true, lights = true, resolution = GraphicsConfig.RtResolution.Half };
                case RtLevel.High:
                    return new Recipe { shadows = GraphicsConfig.RtShadowMode.Hybrid, gi = GraphicsConfig.RtGiMode.Full,
                                        reflections = true, water = true, lights = true, resolution = GraphicsConfig.RtResolution.Half };
                case RtLevel.Ultra:
                    return new Recipe { shadows = GraphicsConfig.RtShadowMode.Hybrid, gi = GraphicsConfig.RtGiMode.Full,
                                        reflections = true, water = true, lights = true, resolution = GraphicsConfig.RtResolution.Full };
                default:
                    return new Recipe { shadows = GraphicsConfig.RtShadowMode.Off, gi = GraphicsConfig.RtGiMode.Off,
                                        resolution = GraphicsConfig.RtResolution.Half };
            }
        }

        /// <summary>
        /// The level the current settings amount to: the first one whose recipe they all match, or Custom for the rest.
        /// The resolution only counts for levels that bounce light.
        /// </summary>
        public static RtLevel CurrentRtLevel()
        {
            // Without the ray-tracing entries the settings cannot be read, so the level is
            // reported as Off and never as Custom.
            if (!RtOffered)
                return RtLevel.Off;

            // Levels are checked in order and the first match wins. The recipes differ in at least
            // one flag or resolution, so a set of settings matches at most one level.
            foreach (RtLevel level in Levels)
            {
                Recipe r = Of(level);
                // Low and Off bounce nothing. For them the resolution entry is ignored, so Low
                // matches at both Half and Full.
                bool bounced = r.gi != GraphicsConfig.RtGiMode.Off || r.reflections || r.water || r.lights;
                bool match = GraphicsConfig.RtSunShadows.Value == r.shadows
                    && GraphicsConfig.RtGlobalIllumination.Value == r.gi
                    && GraphicsConfig.RtReflections.Value == r.reflections
                    && GraphicsConfig.RtWaterReflections.Value == r.water
                    && GraphicsConfig.RtPointLights.Value == r.lights
                    && (!bounced || GraphicsConfig.RtLightingResolution.Value == r.resolution);
                if (match)
                    return level;
            }
            return RtLevel.Custom;
        }

        /// <summary>
        /// Apply a whole level. Custom is a no-op: there is nothing to apply.
        /// </summary>
        public static void ApplyRtLevel(RtLevel level)
        {
            // The entries are written one after another. Anything watching the config can see an
            // in-between mix before the last write.
            if (!RtOffered || level == RtLevel.Custom)
                return;

            Recipe r = Of(level);
            GraphicsConfig.RtSunShadows.Value = r.shadows;
            GraphicsConfig.RtGlobalIllumination.Value = r.gi;
            GraphicsConfig.RtReflections.Value = r.reflections;
            GraphicsConfig.RtWaterReflections.Value = r.water;
            GraphicsConfig.RtPointLights.Value = r.lights;
            // Keep the previous resolution when this level does not bounce anything.
            if (r.gi != GraphicsConfig.RtGiMode.Off || r.reflections || r.water || r.lights)
                GraphicsConfig.RtLightingResolution.Value = r.resolution;
        }

        /// <summary>
        /// Unknown values, including Custom, get the label "Custom".
        /// </summary>
        public static string Label(RtLevel level)
        {
            switch (level)
            {
                case RtLevel.Off:    return "Off";
                case RtLevel.Low:    return "Low";
                case RtLevel.Medium: return "Medium";
                case RtLevel.High:   return "High";
                case RtLevel.Ultra:  return "Ultra";
                default:             return "Custom";
            }
        }

        /// <summary>One line saying what the choice builds.</summary>
        public static string Describe(RtLevel level)
        {
            switch (level)
            {
                case RtLevel.Off:    return "no ray tracing";
                case RtLevel.Low:    return "sun shadows";
                case RtLevel.Medium: return "shadows, shade, torches, water";
                case RtLevel.High:   return "+ bounced light, reflections";
                case RtLevel.Ultra:  return "everything, full resolution";
                default:             return "set in Expert mode";
            }
        }
    }
}
