using System.Collections.Generic;

namespace GraphicsOverdrive.Benchmark
{
    /// <summary>Reads the world's ground, biomes and water level.</summary>
    public interface IWorldProbe
    {
        Heightmap.Biome BiomeAt(float x, float z);
        float HeightAt(float x, float z);
        float WaterLevel { get; }
    }

    /// <summary>The world as the tour planner sees it.</summary>
    public interface ITourWorld
    {
        /// <summary>Half the edge of the world, in metres from its centre.</summary>
        float HalfSize { get; }
        Heightmap.Biome BiomeAt(float x, float z);
        float HeightAt(float x, float z);
        float WaterLevel { get; }
        float ForestAt(float x, float z);
        /// <summary>The features within radius; the list may be reused by the next call.</summary>
        IReadOnlyList<TourFeature> FeaturesNear(float x, float z, float radius);
    }
}
