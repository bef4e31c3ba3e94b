/*
 * Plans a tour over the game's world and gives the planner its weather choices. PlanTour builds a
 * fresh GameTourWorld, hands it to TourPlanner.Plan with the route, the start and EnvironmentsOf,
 * then adds a note with the counters the world gathered while planning. EnvironmentsOf turns each
 * environment entry of every biome setup that covers the asked biome into an EnvChoice. Each
 * choice carries a ClearScore, where lower means clearer, plus the setup's fog, darkness, wetness
 * and sun facts.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GraphicsOverdrive.Benchmark
{
    /// <summary>Plans a tour over the game's world and reads its weather.</summary>
    internal static class GameRoute
    {
        public static TourPlan PlanTour(WorldRoute route, Vector2 start)
        {
            // A new world per plan, so its trait cache and both counters start from zero; the note
            // reads them only after Plan has finished.
            var world = new GameTourWorld();
            TourPlan plan = TourPlanner.Plan(world, route, start, EnvironmentsOf);
            plan.Notes.Add(string.Format("{0} locations lie near the sections, {1} prefabs were looked at for light sources",
                world.LocationsSeen, world.PrefabsScanned));
            return plan;
        }

        /// <summary>The environments the game may choose in a biome.</summary>
        public static IList<EnvChoice> EnvironmentsOf(Heightmap.Biome biome)
        {
            var list = new List<EnvChoice>();
            EnvMan env = EnvMan.instance;
            // Without an environment manager there is nothing to choose from, and the list comes
            // back empty.
            if (env == null) return list;

            foreach (BiomeEnvSetup setup in env.m_biomes)
            {
                // The setup must hold every flag of the asked biome, not just one of them: a setup
                // for A|B matches A, but a setup for A alone does not match A|B.
                if (setup == null || (setup.m_biome & biome) != biome) continue;
                foreach (EnvEntry entry in setup.m_environments)
                {
                    // Override entries and entries with no environment name are left out entirely.
                    if (entry == null || entry.m_ashlandsOverride || entry.m_deepnorthOverride
                        || string.IsNullOrEmpty(entry.m_environment)) continue;

                    // The entry's own setup is preferred, with a lookup by name as the fallback;
                    // either may give null.
                    EnvSetup envSetup = entry.m_env ?? env.GetEnv(entry.m_environment);
                    var choice = new EnvChoice(entry.m_environment, ClearScore(envSetup), EnvLightning.HasLightning(envSetup));
                    // With no setup, the choice keeps EnvChoice's default fog and sun values and
                    // the worst clear score.
                    if (envSetup != null)
                    {
                        choice.WithFacts(envSetup.m_fogDensityDay, envSetup.m_fogDensityMorning,
                            envSetup.m_fogDensityEvening, envSetup.m_fogDensityNight,
                            envSetup.m_alwaysDark, envSetup.m_isWet, envSetup.m_sunAngle);
                    }
                    list.Add(choice);
                }
            }
            return list;
        }

        /// <summary>Lower is clearer; a missing environment scores worst.</summary>
        public static float ClearScore(EnvSetup s)
        {
            // Sorts a missing environment behind any real one.
            if (s == null) return 1e6f;

            float score = 0f;
            // Worked example: wet, rain cloud alpha 0.5, day fog 0.01, with particle systems,
            // gives 1000 + 150 + 50 + 200 = 1400.
            if (s.m_isWet) score += 1000f;
            score += s.m_rainCloudAlpha * 300f;
            score += s.m_fogDensityDay * 5000f;
            if (s.m_psystems != null && s.m_psystems.Length != 0) score += 200f;
            if (s.m_alwaysDark) score += 500f;
            // A name containing "clear" in any case takes 5000 off, which outweighs the other
            // terms in the example above.
            if (s.m_name != null && s.m_name.IndexOf("clear", StringComparison.OrdinalIgnoreCase) >= 0) score -= 5000f;
            return score;
        }
    }
}
