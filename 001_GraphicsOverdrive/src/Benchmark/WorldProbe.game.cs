/*
 * Answers biome, height and water-level queries straight from the game's world generator and zone
 * system, using a water level of 30 when no zone system exists.
 */
using UnityEngine;

namespace GraphicsOverdrive.Benchmark
{
    /// <summary>Reads the game's world for the benchmark.</summary>
    public sealed class GameWorldProbe : IWorldProbe
    {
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
            get { return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f; }
        }
    }
}
