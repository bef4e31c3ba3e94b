namespace GraphicsOverdrive
{
    using System;
    using System.Runtime.CompilerServices;
    using UnityEngine;

    /* Dials for two surfaces the player looks at all day: the land and the water.
     *
     *   - terrain tessellation: the _Tess value of each heightmap's material
     *   - water tessellation: the _Tess value of each water surface's material
     *   - the strength of the water's ripples (_NormalScale)
     *   - and how much the surface refracts what is under it (_RefractionScale)
     *
     * The ripple and refraction values differ per material, so each material's
     * own values are caught the first time it is written, stored against that
     * material, and the sliders scale what was stored.
     */
    public static class WorldSurfaceDials
    {
        private static readonly int s_tess = Shader.PropertyToID("_Tess");
        private static readonly int s_isLod = Shader.PropertyToID("_IsLod");
        private static readonly int s_normalScale = Shader.PropertyToID("_NormalScale");
        private static readonly int s_refractionScale = Shader.PropertyToID("_RefractionScale");

        // What each surface's values were before any of this touched them, and
        // which materials have been written at all
        private static readonly ConditionalWeakTable<Material, WaterBase> s_waterBase = new ConditionalWeakTable<Material, WaterBase>();
        private static readonly ConditionalWeakTable<Material, TerrainBase> s_terrainBase = new ConditionalWeakTable<Material, TerrainBase>();

        private sealed class WaterBase
        {
            // The ripple and refraction scales, taken once from each surface's
            // own value: the sliders scale that
            public float NormalScale;
            public float RefractionScale;
        }

        private sealed class TerrainBase
        {
        }

        // A shader that has no _Tess has no such dial: the wave sliders do nothing
        // on water and the tessellation slider does nothing on terrain. The shader
        // is named once, in whichever corner noticed the absence first
        private static string s_terrainWithoutDials;
        private static string s_waterWithoutDials;

        // For the options panel: the sliders always answer, so when one of them
        // changes nothing, these say why rather than leaving it at that
        public static string DialsNote
        {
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

        // Whether Valheim's own tessellation switch is on in the active settings
        public static bool VanillaTessellationActive
        {
            get
            {
                GraphicsSettingsManager settings = GraphicsSettingsManager.Instance;
                return settings != null && settings.ActiveSettings.m_tesselation;
            }
        }

        public static void ApplyAll()
        {
            if (!GraphicsConfig.MasterEnable.Value)
            {
                return;
            }

            try
            {
                // Every live WaterVolume's own surface
                int waterCount = 0;
                foreach (WaterVolume volume in WaterVolume.Instances)
                {
                    if (ApplyToWater(volume))
                    {
                        waterCount++;
                    }
                }

                int terrainCount = 0;
                foreach (object updater in Heightmap.Instances)
                {
                    if (updater is Heightmap heightmap && ApplyToTerrain(heightmap))
                    {
                        terrainCount++;
                    }
                }

                if (GraphicsConfig.VerboseLogging.Value)
                {
                    Plugin.LogInfo($"[WorldSurfaces] WaterTess={GraphicsConfig.WaterTessellation.Value:F1} ({waterCount} surfaces), TerrainTess={GraphicsConfig.TerrainTessellation.Value:F1} ({terrainCount} patches), Fog={GraphicsConfig.FogDensityScale.Value:F2}x, vanillaTessellation={(VanillaTessellationActive ? "ON" : "OFF")}");
                }
            }
            catch (Exception ex)
            {
                Plugin.LogWarning("[WorldSurfaces] Error applying water / terrain settings: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes the water settings to one volume's own surface material and
        /// returns true when something was actually written:
        /// master switch on, surface still alive, shader with a _Tess, and not
        /// the coarse distant block (_IsLod set)
        /// </summary>
        public static bool ApplyToWater(WaterVolume volume)
        {
            if (volume == null || volume.m_waterSurface == null || !GraphicsConfig.MasterEnable.Value)
            {
                return false;
            }

            // Reading .material gives the renderer its own instance, so the base values are
            // recorded against that instance and the shared material is left alone.
            Material mat = volume.m_waterSurface.material;
            if (mat == null)
            {
                return false;
            }

            if (!mat.HasProperty(s_tess))
            {
                if (s_waterWithoutDials == null && mat.shader != null)
                {
                    s_waterWithoutDials = mat.shader.name;
                    Plugin.LogInfo("[WorldSurfaces] the water shader '" + s_waterWithoutDials + "' has no _Tess: the water tessellation dials do nothing with it");
                }
                return false;
            }

            // The shader's own distant-water switch (a bool, so a float): the
            // coarse block is deliberately left as Valheim made it
            if (mat.HasProperty(s_isLod) && mat.GetFloat(s_isLod) > 0.5f)
            {
                return false;
            }

            // The factory runs only the first time a material is seen. Later calls reuse the first
            // values, so a slider multiplies the original value and never compounds: base 0.5 at
            // strength 2 gives 1.0 every time.
            WaterBase stored = s_waterBase.GetValue(mat, material => new WaterBase
            {
                NormalScale = material.HasProperty(s_normalScale) ? material.GetFloat(s_normalScale) : 0f,
                RefractionScale = material.HasProperty(s_refractionScale) ? material.GetFloat(s_refractionScale) : 0f
            });

            mat.SetFloat(s_tess, GraphicsConfig.WaterTessellation.Value);
            if (mat.HasProperty(s_normalScale))
            {
                mat.SetFloat(s_normalScale, stored.NormalScale * GraphicsConfig.WaterRippleStrength.Value);
            }
            if (mat.HasProperty(s_refractionScale))
            {
                mat.SetFloat(s_refractionScale, stored.RefractionScale * GraphicsConfig.WaterRefractionStrength.Value);
            }

            return true;
        }

        /// <summary>
        /// Writes the terrain tessellation to one heightmap's cached material and
        /// returns true when something was written: master switch on, live,
        /// and not a distant LOD heightmap.
        /// </summary>
        public static bool ApplyToTerrain(Heightmap heightmap)
        {
            if (heightmap == null || heightmap.IsDistantLod || !GraphicsConfig.MasterEnable.Value)
            {
                return false;
            }

            return ApplyToTerrainMaterial(heightmap.m_materialInstance);
        }

        /// <summary>
        /// Writes it to one material. A texture pack's own terrain shader may
        /// have no _Tess; then nothing is written and the shader is noted
        /// </summary>
        internal static bool ApplyToTerrainMaterial(Material material)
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

            // Stored before the value goes in: without the record, KeepTerrain
            // skips the material and never puts a value back
            s_terrainBase.GetValue(material, material2 => new TerrainBase());

            material.SetFloat(s_tess, GraphicsConfig.TerrainTessellation.Value);
            return true;
        }

        /// <summary>
        /// Keeps the water settings across anything that resets them: every
        /// surface this class has written is checked and written again when its
        /// values differ from the configured ones
        /// </summary>
        public static void KeepWater()
        {
            foreach (WaterVolume volume in WaterVolume.Instances)
            {
                if (volume == null || volume.m_waterSurface == null)
                {
                    continue;
                }
                // KeepWater reads sharedMaterial while ApplyToWater records .material; only a
                // material found in the table is rechecked, so an unrecorded one is skipped and
                // never rewritten.
                Material mat = volume.m_waterSurface.sharedMaterial;
                WaterBase snapshot;
                if (mat == null || !s_waterBase.TryGetValue(mat, out snapshot))
                {
                    continue;
                }

                bool reset =
                    Differs(mat, s_tess, GraphicsConfig.WaterTessellation.Value) ||
                    Differs(mat, s_normalScale, snapshot.NormalScale * GraphicsConfig.WaterRippleStrength.Value) ||
                    Differs(mat, s_refractionScale, snapshot.RefractionScale * GraphicsConfig.WaterRefractionStrength.Value);
                if (reset)
                {
                    // ApplyToWater works from the stored base, so rewriting never multiplies an
                    // already scaled value.
                    ApplyToWater(volume);
                    SettingsGuard.Corrected("Water surface (tessellation / ripples / refraction)", "was changed, GraphicsOverdrive's values are back");
                }
            }
        }

        public static void KeepTerrain()
        {
            foreach (object updater in Heightmap.Instances)
            {
                if (!(updater is Heightmap heightmap) || heightmap.IsDistantLod)
                {
                    continue;
                }
                Material mat = heightmap.m_materialInstance;
                TerrainBase snapshot;
                if (mat == null || !s_terrainBase.TryGetValue(mat, out snapshot))
                {
                    continue;
                }

                if (Differs(mat, s_tess, GraphicsConfig.TerrainTessellation.Value))
                {
                    ApplyToTerrain(heightmap);
                    SettingsGuard.Corrected("Terrain (tessellation)", "was changed, GraphicsOverdrive's values are back");
                }
            }
        }

        private static bool Differs(Material material, int property, float wanted)
        {
            // The tolerance is relative, 0.0001 * max(1, |wanted|): 0.0001 below 1 and 0.064 at
            // 640. Float round-trips therefore do not count as a reset, and a missing property
            // never counts as a difference.
            return material.HasProperty(property) && Mathf.Abs(material.GetFloat(property) - wanted) > 0.0001f * Mathf.Max(1f, Mathf.Abs(wanted));
        }

        /// <summary>
        /// Lists, on demand, the shader, the keywords and every property on the live
        /// water and terrain materials, so that a slider that turns out to have no
        /// effect can be traced to the numbers it writes. A surface that is not
        /// loaded yet says so rather than reporting half an answer
        /// </summary>
        public static void DumpToLog()
        {
            try
            {
                Material water = null;
                foreach (WaterVolume volume in WaterVolume.Instances)
                {
                    if (volume != null && volume.m_waterSurface != null)
                    {
                        // Only the first live surface is dumped; the assumption is that every
                        // volume uses the same shader.
                        water = volume.m_waterSurface.sharedMaterial;
                        break;
                    }
                }
                DumpMaterial("Water", water);

                Material terrain = null;
                foreach (object updater in Heightmap.Instances)
                {
                    if (updater is Heightmap heightmap && !heightmap.IsDistantLod && heightmap.m_materialInstance != null)
                    {
                        terrain = heightmap.m_materialInstance;
                        break;
                    }
                }
                DumpMaterial("Terrain", terrain);
            }
            catch (Exception ex)
            {
                Plugin.LogWarning("[Diagnostics] Shader dump failed: " + ex.Message);
            }
        }

        private static void DumpMaterial(string label, Material material)
        {
            if (material == null)
            {
                Plugin.LogInfo("[Diagnostics] No live " + label + " material found. Load into a world first.");
                return;
            }

            Shader shader = material.shader;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // If the material has no shader this line throws, and the catch in DumpToLog logs the
            // failure.
            sb.AppendLine($"[Diagnostics] {label} material '{material.name}' uses shader '{shader.name}' (maximumLOD {shader.maximumLOD}), keywords: {string.Join(", ", material.shaderKeywords)}");
            int count = shader.GetPropertyCount();
            for (int i = 0; i < count; i++)
            {
                string name = shader.GetPropertyName(i);
                UnityEngine.Rendering.ShaderPropertyType type = shader.GetPropertyType(i);
                string value;
                switch (type)
                {
                    case UnityEngine.Rendering.ShaderPropertyType.Float:
                    case UnityEngine.Rendering.ShaderPropertyType.Range:
                        // Uses invariant culture so the decimal separator in the log is always a
                        // point, whatever the system locale.
                        value = material.GetFloat(name).ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    case UnityEngine.Rendering.ShaderPropertyType.Color:
                        value = material.GetColor(name).ToString();
                        break;
                    case UnityEngine.Rendering.ShaderPropertyType.Vector:
                        value = material.GetVector(name).ToString();
                        break;
                    case UnityEngine.Rendering.ShaderPropertyType.Texture:
                        Texture t = material.GetTexture(name);
                        value = t != null ? t.name : "none";
                        break;
                    default:
                        value = string.Empty;
                        break;
                }
                sb.AppendLine($"    {name} ({type}) = {value}");
            }
            Plugin.LogInfo(sb.ToString());
        }
    }
}
