/*
 * Hooks into frame buffer scaling: a postfix tells both upscalers when the scaler's buffer is
 * created, and a prefix suppresses the game's target resolution step while the native upscaler is
 * active.
 */
using System;
using HarmonyLib;
using UnityEngine;
using GraphicsOverdrive.Native;

namespace GraphicsOverdrive.Patches
{
    public static class NativeScalerPatches
    {
        public static class Patch_FrameBufferScaler_OnBufferCreated
        {
            [HarmonyPostfix]
            public static void Postfix(FrameBufferScaler __instance)
            {
                try
                {
                    NativeUpscaler.OnScalerBufferCreated(__instance);
                    Fsr1Scaler.OnScalerBufferCreated(__instance);
                }
                catch (Exception ex)
                {
                    PatchGuard.Report("FrameBufferScaler.OnBufferCreated", ex);
                }
            }
        }

        [HarmonyPatch(typeof(GraphicsSettingsManager), "ApplyTargetResolutionSetting")]
        public static class Patch_GraphicsSettingsManager_ApplyTargetResolutionSetting
        {
            [HarmonyPrefix]
            public static bool Prefix()
            {
                // Returning false skips the game's method, so the game does not apply its own
                // target resolution while the native upscaler is active.
                return !NativeUpscaler.IsActive;
            }
        }
    }
}
