/*
 * Hooks the game's CameraEffects.Awake so that SettingsGuard learns of each camera effects
 * component as it wakes; any exception is passed to PatchGuard, and the game's own Awake still
 * completes.
 */
using System;
using HarmonyLib;

namespace GraphicsOverdrive.Patches
{
    public static class SettingsGuardPatches
    {
        [HarmonyPatch(typeof(CameraEffects), "Awake")]
        public static class Patch_CameraEffects_Awake
        {
            [HarmonyPostfix]
            public static void Postfix(CameraEffects __instance)
            {
                try
                {
                    // Remembers the game camera's post-processing behaviour and its own profile.
                    SettingsGuard.OnCameraEffectsAwake(__instance);
                }
                catch (Exception ex)
                {
                    PatchGuard.Report("CameraEffects.Awake (exclusive control)", ex);
                }
            }
        }
    }
}
