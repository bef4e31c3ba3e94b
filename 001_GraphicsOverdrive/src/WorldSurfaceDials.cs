/*
 * Writes the configured tessellation, ripple strength and refraction strength onto live water and
 * terrain materials. ApplyAll walks WaterVolume and Heightmap instances through ApplyToWater and
 * ApplyToTerrain. The first time a material is written, it is recorded in a weak table; for water,
 * the table also holds its original normal and refraction scales, so the strengths always multiply
 * those originals. KeepWater and KeepTerrain check only materials already in the tables, and
 * re-apply when a value has drifted past a tolerance. Shaders without _Tess are skipped, and the
 * first such shader name for each surface kind feeds DialsNote.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace GraphicsOverdrive
{
    /// <summary>
    /// Tessellation, ripple strength and refraction strength are uniforms, so
    /// writing them per material is safe to do every frame. The per-material
    /// bases live in weak tables.
    /// </summary>
    public static class WorldSurfaceDials
    {
        // Which tessellation dial each found material turned out not to have,
        // reported once per surface kind.
        private static string? s_terrainWithoutDials;
        /// <summary>
        /// Set once, to the first shader found without _Tess, and never cleared, so each kind is
        /// logged once and DialsNote keeps reporting it.
        /// </summary>
        private static string? s_waterWithoutDials;

        /// <summary>
        /// One line naming the surface dials this game's shaders do not have,
        /// or null when every found surface has its dials.
        /// </summary>
        public static string? DialsNote
        {
            // When both names are set, they give the combined line; otherwise the one that is set
            // is used, else null.
            get
            {
                if (s_terrainWithoutDials != null && s_waterWithoutDials != null)
                {
                    return "terrain shader '" + s_terrainWithoutDials + "' and water shader '" + s_waterWithoutDials + "' have no tessellation dials";
                }
                if (s_terrainWithoutDials != null)
                {
                    return "terrain shader '" + s_terrainWithoutDials + "' has no tessellation dial (a texture pack's own): that slider does nothing";
                }
                if (s_waterWithoutDials != null)
                {
                    return "water shader '" + s_waterWithoutDials + "' has no tessellation dials: those sliders do nothing";
                }
                return null;
            }
        }

        // Whether the game's own tessellation setting is on.
        public static bool VanillaTessellationActive
        {
            get
            {
                GraphicsSettingsManager? manager = GraphicsSettingsManager.Instance;
                return manager != null && manager.ActiveSettings.m_tesselation;
            }
        }

        /// <summary>
        /// Property IDs are resolved once and used with the int overloads of HasProperty, GetFloat
        /// and SetFloat.
        /// </summary>
        private static readonly int s_tess = Shader.PropertyToID("_Tess");
        private static readonly int s_isLod = Shader.PropertyToID("_IsLod");
        private static readonly int s_normalScale = Shader.PropertyToID("_NormalScale");
        private static readonly int s_refractionScale = Shader.PropertyToID("_RefractionScale");

        /// <summary>
        /// Values a water material had when first seen. Strengths multiply these, so repeated
        /// applies don't compound: a base normal scale of 0.8 with ripple strength 1.5 writes 1.2
        /// every time.
        /// </summary>
        private sealed class WaterBase
        {
            public float NormalScale;
            public float RefractionScale;
        }

        /// <summary>
        /// Empty on purpose: being present in s_terrainBase only marks a terrain material as
        /// applied, which KeepTerrain requires.
        /// </summary>
        private sealed class TerrainBase
        {
        }

        /// <summary>
        /// Weak keys: an entry does not keep its material alive, and it goes away once the material
        /// is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<Material, WaterBase> s_waterBase = new ConditionalWeakTable<Material, WaterBase>();
        private static readonly ConditionalWeakTable<Material, TerrainBase> s_terrainBase = new ConditionalWeakTable<Material, TerrainBase>();

        /// <summary>Re-assert the world surface dials.</summary>
        public static void ApplyAll()
        {
            // With MasterEnable off, nothing is written and nothing is logged.
            if (!GraphicsConfig.MasterEnable.Value)
            {
                return;
            }
            try
            {
                int water = 0;
                foreach (WaterVolume volume in WaterVolume.Instances)
                {
                    if (ApplyToWater(volume))
                    {
                        water++;
                    }
                }

                int patches = 0;
                // Heightmap.Instances holds IMonoUpdater entries, so only those that are Heightmap
                // get applied.
                foreach (IMonoUpdater updater in Heightmap.Instances)
                {
                    if (updater is Heightmap heightmap && ApplyToTerrain(heightmap))
                    {
                        patches++;
                    }
                }

                // The counts include only materials that were actually written.
                if (GraphicsConfig.VerboseLogging.Value)
                {
                    Plugin.LogInfo(string.Format(
                        "[WorldSurfaces] WaterTess={0:F1} ({1} surfaces), TerrainTess={2:F1} ({3} patches), Fog={4:F2}x, vanillaTessellation={5}",
                        GraphicsConfig.WaterTessellation.Value, water,
                        GraphicsConfig.TerrainTessellation.Value, patches,
                        GraphicsConfig.FogDensityScale.Value,
                        VanillaTessellationActive ? "ON" : "OFF"));
                }
            }
            catch (Exception e)
            {
                Plugin.LogWarning("[WorldSurfaces] Error applying water / terrain settings: " + e.Message);
            }
        }

        /// <summary>_Tess plus the ripple and refraction strengths, relative to values first seen.</summary>
        public static bool ApplyToWater(WaterVolume? volume)
        {
            if (volume == null || volume.m_waterSurface == null || !GraphicsConfig.MasterEnable.Value)
            {
                return false;
            }
            // Uses material rather than sharedMaterial; the object returned here is the key the
            // weak table stores.
            Material material = volume.m_waterSurface.material;
            if (material == null)
            {
                return false;
            }
            // A shader without _Tess gets none of the three values, even if it has the scale
            // properties.
            if (!material.HasProperty(s_tess))
            {
                if (s_waterWithoutDials == null && material.shader != null)
                {
                    s_waterWithoutDials = material.shader.name;
                    Plugin.LogInfo("[WorldSurfaces] the water shader '" + s_waterWithoutDials + "' has no _Tess: the water tessellation dials do nothing with it");
                }
                return false;
            }
            // The LOD proxy shares the shader and is left alone.
            if (material.HasProperty(s_isLod) && material.GetFloat(s_isLod) > 0.5f)
            {
                return false;
            }
            // The factory runs only the first time this material is seen, so it captures the
            // scales before any write below. A missing property records 0, and nothing is written
            // for it.
            WaterBase b = s_waterBase.GetValue(material, delegate (Material m)
            {
                return new WaterBase
                {
                    NormalScale = m.HasProperty(s_normalScale) ? m.GetFloat(s_normalScale) : 0f,
                    RefractionScale = m.HasProperty(s_refractionScale) ? m.GetFloat(s_refractionScale) : 0f
                };
            });

            // _Tess is always written here, since it was checked above; the two scales are written
            // only when present.
            material.SetFloat(s_tess, GraphicsConfig.WaterTessellation.Value);
            if (material.HasProperty(s_normalScale))
            {
                material.SetFloat(s_normalScale, b.NormalScale * GraphicsConfig.WaterRippleStrength.Value);
            }
            if (material.HasProperty(s_refractionScale))
            {
                material.SetFloat(s_refractionScale, b.RefractionScale * GraphicsConfig.WaterRefractionStrength.Value);
            }
            return true;
        }

        /// <summary>_Tess on a terrain patch's material.</summary>
        public static bool ApplyToTerrain(Heightmap? heightmap)
        {
            // Distant LOD patches are skipped, in the same way as the water LOD proxy.
            if (heightmap == null || heightmap.IsDistantLod || !GraphicsConfig.MasterEnable.Value)
            {
                return false;
            }
            return ApplyToTerrainMaterial(heightmap.m_materialInstance);
        }

        internal static bool ApplyToTerrainMaterial(Material? material)
        {
            if (material == null)
            {
                return false;
            }
            if (!material.HasProperty(s_tess))
            {
                if (s_terrainWithoutDials == null && material.shader != null)
                {
                    s_terrainWithoutDials = material.shader.name;
                    Plugin.LogInfo("[WorldSurfaces] the terrain shader '" + s_terrainWithoutDials + "' has no _Tess (a texture pack's own shader, such as Badger's HD Terrain): the terrain tessellation dial does nothing with it");
                }
                return false;
            }
            // Registers the material so KeepTerrain will watch it; the factory runs once per
            // material.
            s_terrainBase.GetValue(material, delegate (Material m)
            {
                return new TerrainBase();
            });

            material.SetFloat(s_tess, GraphicsConfig.TerrainTessellation.Value);
            return true;
        }

        /// <summary>
        /// Re-apply only where a water material's values no longer match the
        /// settings, for materials already seen by the full apply.
        /// </summary>
        public static void KeepWater()
        {
            // Reads values and writes only when one has drifted, so it can run often.
            foreach (WaterVolume volume in WaterVolume.Instances)
            {
                if (volume == null || volume.m_waterSurface == null)
                {
                    continue;
                }
                // Looks up by sharedMaterial. A volume whose material ApplyToWater never
                // registered is skipped, not registered here.
                Material? material = volume.m_waterSurface.sharedMaterial;
                // First seen at the full apply.
                if (material == null || !s_waterBase.TryGetValue(material, out WaterBase? b))
                {
                    continue;
                }
                // The first differing property triggers a full ApplyToWater, which rewrites all
                // three values from the stored bases, followed by one correction report per
                // volume.
                if (Differs(material, s_tess, GraphicsConfig.WaterTessellation.Value)
                    || Differs(material, s_normalScale, b.NormalScale * GraphicsConfig.WaterRippleStrength.Value)
                    || Differs(material, s_refractionScale, b.RefractionScale * GraphicsConfig.WaterRefractionStrength.Value))
                {
                    ApplyToWater(volume);
                    SettingsGuard.Corrected("Water surface (tessellation / ripples / refraction)", "was changed, GraphicsOverdrive's values are back");
                }
            }
        }

        public static void KeepTerrain()
        {
            foreach (IMonoUpdater updater in Heightmap.Instances)
            {
                // Same filter as ApplyToTerrain, so only patches it could have registered are
                // checked.
                if (!(updater is Heightmap heightmap) || heightmap.IsDistantLod)
                {
                    continue;
                }
                Material? material = heightmap.m_materialInstance;
                if (material == null || !s_terrainBase.TryGetValue(material, out _))
                {
                    continue;
                }
                if (Differs(material, s_tess, GraphicsConfig.TerrainTessellation.Value))
                {
                    ApplyToTerrain(heightmap);
                    SettingsGuard.Corrected("Terrain (tessellation)", "was changed, GraphicsOverdrive's values are back");
                }
            }
        }

        private static bool Differs(Material material, int property, float wanted)
        {
            // A missing property never counts as differing. The tolerance scales above 1: wanted
            // 64 allows 0.0064, and wanted 0.5 allows 0.0001.
            return material.HasProperty(property)
                && Mathf.Abs(material.GetFloat(property) - wanted) > 1e-4f * Mathf.Max(1f, Mathf.Abs(wanted));
        }

        /// <summary>
        /// Log every property with its current value for the live water and
        /// terrain materials. Never writes settings back.
        /// </summary>
        public static void DumpToLog()
        {
            try
            {
                // Only the first live water surface and the first near terrain patch are dumped; a
                // null makes DumpMaterial log a hint instead.
                Material? water = null;
                foreach (WaterVolume volume in WaterVolume.Instances)
                {
                    if (volume != null && volume.m_waterSurface != null)
                    {
                        water = volume.m_waterSurface.sharedMaterial;
                        break;
                    }
                }
                DumpMaterial("Water", water);

                Material? terrain = null;
                foreach (IMonoUpdater updater in Heightmap.Instances)
                {
                    if (updater is Heightmap heightmap && !heightmap.IsDistantLod && heightmap.m_materialInstance != null)
                    {
                        terrain = heightmap.m_materialInstance;
                        break;
                    }
                }
                DumpMaterial("Terrain", terrain);
            }
            catch (Exception e)
            {
                Plugin.LogWarning("[Diagnostics] Shader dump failed: " + e.Message);
            }
        }

        private static void DumpMaterial(string label, Material? material)
        {
            if (material == null)
            {
                Plugin.LogInfo("[Diagnostics] No live " + label + " material found. Load into a world first.");
                return;
            }
            Shader shader = material.shader;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture,
                "[Diagnostics] {0} material '{1}' uses shader '{2}' (maximumLOD {3}), keywords: {4}",
                label, material.name, shader.name, shader.maximumLOD, string.Join(", ", material.shaderKeywords)));
            // Walks the shader's declared properties and reads each one from this material by
            // name.
            int count = shader.GetPropertyCount();
            for (int i = 0; i < count; i++)
            {
                string name = shader.GetPropertyName(i);
                ShaderPropertyType type = shader.GetPropertyType(i);
                string value;
                switch (type)
                {
                    // Floats print in invariant culture with up to four decimals, so 0.123456
                    // prints as 0.1235.
                    case ShaderPropertyType.Float:
                    case ShaderPropertyType.Range:
                        value = material.GetFloat(name).ToString("0.####", CultureInfo.InvariantCulture);
                        break;
                    case ShaderPropertyType.Color:
                        value = material.GetColor(name).ToString();
                        break;
                    case ShaderPropertyType.Vector:
                        value = material.GetVector(name).ToString();
                        break;
                    case ShaderPropertyType.Texture:
                        // Textures print their name or "none"; property types not handled here
                        // print an empty value.
                        Texture texture = material.GetTexture(name);
                        value = texture != null ? texture.name : "none";
                        break;
                    default:
                        value = string.Empty;
                        break;
                }
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "    {0} ({1}) = {2}", name, type, value));
            }
            // The whole dump goes out as a single log entry.
            Plugin.LogInfo(sb.ToString());
        }
    }
}
