/*
 * Answers the tour planner's questions about terrain, water and forest straight from the game's
 * world generator and zone system. FeaturesNear also finds the placed locations within a radius
 * whose prefab has enough outdoor lights and fires to be worth a stop. Light and fire counts are
 * cached per prefab name, falling back to the location name. Each count comes from Scan, which
 * reads the location's prefab handle by reflection, loads it if needed, counts its sources and
 * releases it only when it loaded it itself. The two counters grow for as long as the instance
 * lives.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace GraphicsOverdrive.Benchmark
{
    /// <summary>
    /// The game's world as the tour planner sees it: terrain, forest, and the
    /// locations near a section that carry enough lights or fires to be worth a stop.
    /// </summary>
    public sealed class GameTourWorld : ITourWorld, IWorldProbe
    {
        /// <summary>
        /// A source score of at least this makes a feature of kind Lights; lower qualifying scores
        /// become Landmark.
        /// </summary>
        public const int LightsSources = 8;
        /// <summary>
        /// The smallest source score that becomes a feature at all: one fire (3) qualifies, while
        /// two lights (2) do not.
        /// </summary>
        public const int MinSources = 3;

        /// <summary>
        /// Looked up once; when the field is missing it stays null, and Scan then returns a
        /// location's radius with zero counts.
        /// </summary>
        private static readonly FieldInfo s_prefabField = typeof(ZoneSystem.ZoneLocation).GetField("m_prefab");

        /// <summary>
        /// Holds every scanned prefab, including ones whose scan failed with zero counts, so a
        /// failing prefab is not scanned again.
        /// </summary>
        private readonly Dictionary<string, Traits> m_traits = new Dictionary<string, Traits>();
        /// <summary>
        /// Reused by every call: FeaturesNear clears and refills it, so a list returned earlier
        /// changes on the next call.
        /// </summary>
        private readonly List<TourFeature> m_scratch = new List<TourFeature>();

        /// <summary>
        /// Counts only the prefabs that Scan had to load itself.
        /// </summary>
        public int PrefabsScanned { get; private set; }
        /// <summary>
        /// Counts each location instance found within the radius before any light check, and counts
        /// it again on each later call.
        /// </summary>
        public int LocationsSeen { get; private set; }

        public float HalfSize { get { return 10400f; } }

        public Heightmap.Biome BiomeAt(float x, float z)
        {
            return WorldGenerator.instance.GetBiome(x, z, 0.02f, false);
        }

        public float HeightAt(float x, float z)
        {
            return WorldGenerator.instance.GetHeight(x, z);
        }

        public float WaterLevel
        {
            // 30 is used when no zone system exists.
            get { return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f; }
        }

        public float ForestAt(float x, float z)
        {
            return WorldGenerator.GetForestFactor(new Vector3(x, 0f, z));
        }

        /// <summary>Locations within `radius` that have enough light sources to be a stop.</summary>
        public IReadOnlyList<TourFeature> FeaturesNear(float x, float z, float radius)
        {
            m_scratch.Clear();
            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null || zones.m_locationInstances == null) return m_scratch;

            // Squared distances avoid a square root, and only x and z are compared, so height
            // plays no part.
            float r2 = radius * radius;
            foreach (ZoneSystem.LocationInstance instance in zones.m_locationInstances.Values)
            {
                ZoneSystem.ZoneLocation location = instance.m_location;
                if (location == null) continue;
                float dx = instance.m_position.x - x;
                float dz = instance.m_position.z - z;
                if (dx * dx + dz * dz > r2) continue;

                LocationsSeen++;
                Traits traits = TraitsOf(location);
                // TraitsOf gives null only when the location has neither a prefab name nor a name.
                if (traits != null && SourceScore(traits.Lights, traits.Fires) >= MinSources)
                {
                    // The name falls back from the location name to the prefab name, then to
                    // empty.
                    m_scratch.Add(MakeFeature(instance.m_position, location.m_name ?? location.m_prefabName ?? "",
                        traits.Radius, traits.Lights, traits.Fires));
                }
            }
            return m_scratch;
        }

        /// <summary>A fire counts for three lights.</summary>
        public static int SourceScore(int lights, int fires)
        {
            // Example: 2 lights and 1 fire score 2 + 3 = 5.
            return lights + 3 * fires;
        }

        /// <summary>
        /// Example: 4 lights and 2 fires score 10, which gives kind Lights and weight 5; a score of
        /// 14 or more is capped at weight 6. The radius is held between 0 and 80.
        /// </summary>
        public static TourFeature MakeFeature(Vector3 position, string name, float exteriorRadius, int lights, int fires)
        {
            int score = SourceScore(lights, fires);
            return new TourFeature
            {
                Kind = score >= LightsSources ? TourStopKind.Lights : TourStopKind.Landmark,
                X = position.x,
                Z = position.z,
                Radius = Mathf.Clamp(exteriorRadius, 0f, 80f),
                Weight = Mathf.Min(6f, score / 2f),
                Name = name ?? "",
                Lights = lights,
                Fires = fires
            };
        }

        /// <summary>
        /// Walks up from t through root inclusive and fails on the first object that is not active
        /// by itself. If root is not an ancestor, it walks to the top of the hierarchy.
        /// </summary>
        private static bool ActiveChain(Transform t, Transform root)
        {
            for (Transform cur = t; cur != null; cur = cur.parent)
            {
                if (!cur.gameObject.activeSelf) return false;
                if (cur == root) break;
            }
            return true;
        }

        /// <summary>
        /// Checks the names from t up to, but not including, root for "interior" in any case, so
        /// the root's own name never counts.
        /// </summary>
        private static bool UnderInterior(Transform t, Transform root)
        {
            for (Transform cur = t; cur != null && cur != root; cur = cur.parent)
            {
                string name = cur.name;
                if (name != null && name.IndexOf("interior", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        /// <summary>Counts the active, outdoor, non-directional lights and fuelled fireplaces of a prefab.</summary>
        public static void CountSources(GameObject prefab, out int lights, out int fires)
        {
            lights = 0;
            fires = 0;
            // A null prefab counts as no sources.
            if (prefab == null) return;

            Transform root = prefab.transform;
            // Inactive children are included so that ActiveChain can judge the whole parent chain.
            // Directional, disabled and zero-intensity lights are skipped first.
            foreach (Light light in prefab.GetComponentsInChildren<Light>(true))
            {
                if (light == null || light.type == LightType.Directional || !light.enabled || light.intensity <= 0f) continue;
                if (ActiveChain(light.transform, root) && !UnderInterior(light.transform, root)) lights++;
            }
            foreach (Fireplace fire in prefab.GetComponentsInChildren<Fireplace>(true))
            {
                if (fire == null) continue;
                // A fireplace counts only if it starts with fuel or has infinite fuel.
                if (!(fire.m_startFuel > 0f || fire.m_infiniteFuel)) continue;
                if (ActiveChain(fire.transform, root) && !UnderInterior(fire.transform, root)) fires++;
            }
        }

        private Traits TraitsOf(ZoneSystem.ZoneLocation loc)
        {
            // The prefab name is the cache key when present, otherwise the location name.
            string key = !string.IsNullOrEmpty(loc.m_prefabName) ? loc.m_prefabName : loc.m_name;
            if (string.IsNullOrEmpty(key)) return null;

            Traits traits;
            if (m_traits.TryGetValue(key, out traits)) return traits;
            traits = Scan(loc);
            m_traits[key] = traits;
            return traits;
        }

        /// <summary>
        /// Scans directly, bypassing and not filling the cache; returns lights then fires.
        /// </summary>
        public int[] ScanForTest(ZoneSystem.ZoneLocation loc)
        {
            Traits traits = Scan(loc);
            return new[] { traits.Lights, traits.Fires };
        }

        /// <summary>
        /// Looks into a location's prefab, loading it for the look when it is not
        /// loaded yet and releasing it again afterwards.
        /// </summary>
        private Traits Scan(ZoneSystem.ZoneLocation loc)
        {
            // The radius is set before any reflection, so it survives even a failed scan.
            var traits = new Traits { Radius = loc.m_exteriorRadius };
            object handle = null;
            bool loadedHere = false;
            MethodInfo release = null;
            try
            {
                handle = s_prefabField != null ? s_prefabField.GetValue(loc) : null;
                if (handle == null) return traits;

                Type type = handle.GetType();
                PropertyInfo isValid = type.GetProperty("IsValid");
                // The IsValid check is optional: when the handle type has no such property, the
                // scan goes on.
                if (isValid != null && !(bool)isValid.GetValue(handle, null)) return traits;

                // Looked up before loading so that the finally block can release what this call
                // loads.
                release = type.GetMethod("Release", Type.EmptyTypes);
                if (!(bool)type.GetProperty("IsLoaded").GetValue(handle, null))
                {
                    type.GetMethod("Load", Type.EmptyTypes).Invoke(handle, null);
                    loadedHere = true;
                    // Only loads made here are counted, matching what finally releases.
                    PrefabsScanned++;
                }

                var prefab = type.GetProperty("Asset").GetValue(handle, null) as GameObject;
                // CountSources writes straight into the traits' fields.
                if (prefab != null) CountSources(prefab, out traits.Lights, out traits.Fires);
            }
            catch (Exception ex)
            {
                // Any reflection or counting failure is logged; the traits keep whatever counts
                // were written before it.
                Plugin.LogWarning("[Tour] Could not look at the location '" + loc.m_name + "': " + ex.GetType().Name + ": " + ex.Message);
            }
            finally
            {
                // A prefab that was already loaded is left loaded; only a load made by this call
                // is undone.
                if (loadedHere && handle != null && release != null)
                {
                    // A failed release is ignored so that the counted traits are still returned.
                    try { release.Invoke(handle, null); }
                    catch (Exception) { }
                }
            }
            return traits;
        }

        private sealed class Traits
        {
            public int Lights;
            public int Fires;
            public float Radius;
        }
    }
}
