using System;
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace GraphicsOverdrive.Patches
{
    public static class GraphicsSettingsPatches
    {
        [HarmonyPatch(typeof(GraphicsSettingsManager), "ApplyGraphicsSettingsToCurrentSession")]
        public static class Patch_GraphicsSettingsManager_ApplyGraphicsSettingsToCurrentSession
        {
            [HarmonyPostfix]
            public static void Postfix()
            {
                try
                {
                    // The game has put its own values back; the mod's dials follow (none while the master switch is off).
                    GraphicsController.RequestApply();
                }
                catch (Exception ex)
                {
                    PatchGuard.Report("GraphicsSettingsManager.ApplyGraphicsSettingsToCurrentSession", ex);
                }
            }
        }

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
