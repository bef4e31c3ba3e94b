/*
 * Runs SettingsGuard.BeforeMainCameraCull before each PostProcessingBehaviour.OnPreCull, reporting
 * any exception to PatchGuard and swallowing it so the game's own pre-cull still runs.
 */
using System;
using HarmonyLib;
using UnityEngine.PostProcessing;
using GraphicsOverdrive.Benchmark;

namespace GraphicsOverdrive.Patches
{
    public static class ExclusiveControlPatches
    {
        [HarmonyPatch(typeof(PostProcessingBehaviour), "OnPreCull")]
        public static class Patch_PostProcessingBehaviour_OnPreCull
        {
            [HarmonyPrefix]
            [HarmonyPriority(Priority.Last)]
            public static void Prefix(PostProcessingBehaviour __instance)
            {
                try
                {
                    SettingsGuard.BeforeMainCameraCull(__instance);
                }
                catch (Exception ex)
                {
                    PatchGuard.Report("PostProcessingBehaviour.OnPreCull (exclusive control)", ex);
                }
            }
        }
    }
}
