using System.Runtime.CompilerServices;

namespace GraphicsOverdrive.Patches
{
    public static class GraphicsSettingsPatches
    {
        /// <summary>
        /// The game's own AO intensity per effect, taken the first time the mod sets it, so the
        /// multiplier always works from the game's value and never from its own earlier result.
        /// </summary>
        private static readonly ConditionalWeakTable<AmplifyOcclusionEffect, GameIntensity> s_gameAo =
            new ConditionalWeakTable<AmplifyOcclusionEffect, GameIntensity>();

        private sealed class GameIntensity
        {
            public float Value;
        }

        /// <summary>Sets the AO intensity to the game's own value times the AOIntensity multiplier.</summary>
        public static void ApplyAoIntensity(AmplifyOcclusionEffect ao)
        {
            if (ao == null) return;
            GameIntensity game = s_gameAo.GetValue(ao, a => new GameIntensity { Value = a.Intensity });
            ao.Intensity = game.Value * GraphicsConfig.AOIntensity.Value;
        }
    }
}
