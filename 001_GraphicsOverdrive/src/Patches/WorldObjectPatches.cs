/*
 * Harmony hooks that apply the plugin's graphics settings to world objects as the game creates or
 * updates them: water, terrain, light LODs, smoke and particle scalers. They also scale fog after
 * environment changes, can take over the game's supersampled frame buffer, adjust the frame rate
 * limit, and pause the menu camera. Most hooks report exceptions to PatchGuard and let the game
 * continue.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using GraphicsOverdrive.Benchmark;
using GraphicsOverdrive.Native;

namespace GraphicsOverdrive.Patches
{
    public static class WorldObjectPatches
    {
        [HarmonyPatch(typeof(WaterVolume), "SetupMaterial")]
        public static class Patch_WaterVolume_SetupMaterial
        {
            [HarmonyPostfix]
            public static void Postfix(WaterVolume __instance)
            {
                try
                {
                    WorldSurfaceDials.ApplyToWater(__instance);
                }
                catch (Exception ex)
                {
                    PatchGuard.Report("WaterVolume.SetupMaterial", ex);
                }
            }
        }

        [HarmonyPatch(typeof(Heightmap), "Initialize")]
        public static class Patch_Heightmap_Initialize
        {
            [HarmonyPostfix]
            public static void Postfix(Heightmap __instance)
            {
                try
                {
                    WorldSurfaceDials.ApplyToTerrain(__instance);
                }
                catch (Exception ex)
                {
                    PatchGuard.Report("Heightmap.Initialize", ex);
                }
            }
        }

        [HarmonyPatch(typeof(LightLod), "Awake")]
        public static class Patch_LightLod_Awake
        {
            [HarmonyPostfix]
            public static void Postfix(LightLod __instance)
            {
                try
                {
                    GraphicsController.ApplyLightLodTo(__instance);
                }
                catch (Exception ex)
                {
                    PatchGuard.Report("LightLod.Awake", ex);
                }
            }
        }

        [HarmonyPatch(typeof(SmokeRenderer), "Awake")]
        public static class Patch_SmokeRenderer_Awake
        {
            [HarmonyPostfix]
            public static void Postfix()
            {
                try
                {
                    GraphicsController.ApplySmoke();
                }
                catch (Exception ex)
                {
                    PatchGuard.Report("SmokeRenderer.Awake", ex);
                }
            }
        }

        [HarmonyPatch(typeof(ParticleIntensityScaler), "OnEnable")]
        public static class Patch_ParticleIntensityScaler_OnEnable
        {
            [HarmonyPostfix]
            public static void Postfix(ParticleIntensityScaler __instance)
            {
                try
                {
                    GraphicsController.RegisterScaler(__instance);
                }
                catch (Exception ex)
                {
                    PatchGuard.Report("ParticleIntensityScaler.OnEnable", ex);
                }
            }
        }

        [HarmonyPatch(typeof(ParticleIntensityScaler), "SetQuality")]
        public static class Patch_ParticleIntensityScaler_SetQuality
        {
            /// <summary>
            /// Records in __state whether the requested quality differs from lastItemDropLevel
            /// before the game's method runs; if the check throws, __state stays false.
            /// </summary>
            [HarmonyPrefix]
            public static void Prefix(ParticleIntensityScaler __instance, int quality, out bool __state)
            {
                __state = false;
                try
                {
                    __state = quality != __instance.lastItemDropLevel;
                }
                catch (Exception ex)
                {
                    PatchGuard.Report("ParticleIntensityScaler.SetQuality (prefix)", ex);
                }
            }

            /// <summary>
            /// Only rebases the scaler when the prefix saw a quality change, so repeated calls with
            /// the same quality do nothing.
            /// </summary>
            [HarmonyPostfix]
            public static void Postfix(ParticleIntensityScaler __instance, bool __state)
            {
                if (!__state)
                {
                    return;
                }
                try
                {
                    GraphicsController.RebaseScaler(__instance);
                }
                catch (Exception ex)
                {
                    PatchGuard.Report("ParticleIntensityScaler.SetQuality", ex);
                }
            }
        }

        [HarmonyPatch(typeof(EnvMan), "SetEnv")]
        public static class Patch_EnvMan_SetEnv
        {
            [HarmonyPostfix]
            public static void Postfix()
            {
                // Multiplies the fog density the game set, but only when the master switch is on,
                // the scale differs from 1 and a main camera exists.
                if (!GraphicsConfig.MasterEnable.Value)
                {
                    return;
                }
                try
                {
                    float scale = GraphicsConfig.FogDensityScale.Value;
                    if (Mathf.Approximately(scale, 1f) || Utils.GetMainCamera() == null)
                    {
                        return;
                    }
                    RenderSettings.fogDensity *= scale;
                }
                catch (Exception ex)
                {
                    PatchGuard.Report("EnvMan.SetEnv", ex);
                }
            }
        }

        /// <summary>
        /// Prefix that takes over the frame buffer's camera target update for supersampling or
        /// frame generation. After any exception it sets s_failed and hands this method back to the
        /// game's own code for the rest of the run.
        /// </summary>
        public static class Patch_UpscaledFrameBuffer_UpdateCameraTarget
        {
            private static bool s_failed;

            [HarmonyPrefix]
            public static bool Prefix(UpscaledFrameBuffer __instance)
            {
                bool nativeActive = NativeUpscaler.IsActive;
                bool frameGenActive = nativeActive || NativeUpscaler.FrameGenActive;

                // Leaves the game's code in charge when the hook has failed before, the plugin is
                // off, neither upscaler nor frame generation is active and the scale is 100 % or
                // less, or the game's buffer cannot be reached.
                if (s_failed || !GraphicsConfig.MasterEnable.Value
                    || (!frameGenActive && GraphicsConfig.CustomRenderScalePercent.Value <= 100)
                    || !GameFrameBuffer.Available)
                {
                    return true;
                }
                uint target = GameFrameBuffer.TargetVertical;
                // uint.MaxValue marks no vertical target. With frame generation active but no
                // native upscaler, a screen-sized pass-through buffer is still needed.
                bool passThroughNeeded = target == uint.MaxValue && frameGenActive && !nativeActive;
                // With no frame generation, a target at or below the screen height needs no
                // supersampling. For example, a target of 1620 on a 1080-line screen is handled
                // here, while 900 goes to the game.
                if ((target == uint.MaxValue && !passThroughNeeded) || (!frameGenActive && target <= (uint)Screen.height))
                {
                    return true;
                }

                try
                {
                    ref Camera camera = ref GameFrameBuffer.CameraOf(__instance);
                    if (camera == null)
                    {
                        // The camera field is written by reference, so a missing camera is filled
                        // in on the instance itself.
                        camera = __instance.GetComponent<Camera>();
                    }
                    ref bool usingScaling = ref GameFrameBuffer.UsingScaledRendering(__instance);
                    bool subscribed = GameFrameBuffer.Subscribers(__instance).Count > 0;

                    // With subscribers, the clear camera is created only when switching into
                    // scaled rendering, and the texture is reassigned. Without subscribers, an
                    // active scaled setup is torn down.
                    if (subscribed)
                    {
                        if (!usingScaling)
                        {
                            GameFrameBuffer.CreateClearCamera(__instance);
                        }

                        UpscalingAlgorithm saved = GameFrameBuffer.Algorithm;
                        if (passThroughNeeded)
                        {
                            // Pass-through temporarily renders at screen height with linear
                            // filtering; the finally block restores the no-target value and the
                            // saved algorithm even if the reassignment throws.
                            GameFrameBuffer.TargetVertical = (uint)Screen.height;
                            GameFrameBuffer.Algorithm = UpscalingAlgorithm.Linear;
                        }
                        try
                        {
                            GameFrameBuffer.ReassignTextureIfNeeded(__instance);
                        }
                        finally
                        {
                            if (passThroughNeeded)
                            {
                                GameFrameBuffer.TargetVertical = uint.MaxValue;
                                GameFrameBuffer.Algorithm = saved;
                            }
                        }
                    }
                    else
                    {
                        if (usingScaling)
                        {
                            GameFrameBuffer.ReleaseTextureIfExists(__instance);
                            GameFrameBuffer.DestroyClearCameraIfExists(__instance);
                        }
                    }

                    // Records the new scaling state and returns false so the game's version does
                    // not run.
                    usingScaling = subscribed;
                    return false;
                }
                catch (Exception ex)
                {
                    s_failed = true;
                    Plugin.LogWarning("[RenderScale] Supersampling hook failed and was disabled, falling back " +
                        "to the game's own scaler: " + ex.Message);
                    return true;
                }
            }
        }

        [HarmonyPatch(typeof(PresentManager), "GetLimitedFrameRate")]
        public static class Patch_PresentManager_GetLimitedFrameRate
        {
            [HarmonyPostfix]
            public static void Postfix(PresentManager __instance, int targetFrameRate, ref int __result)
            {
                if (!GraphicsConfig.MasterEnable.Value)
                {
                    return;
                }
                try
                {
                    // Outside the benchmark, DisplayPacing adjusts the limit. During it, the
                    // requested rate is used, with any negative value becoming -1, unless
                    // background usage reduction is on and the window is unfocused, which keeps
                    // the game's limit. AfterLimit always receives the final value.
                    if (!BenchmarkController.IsRunning)
                    {
                        DisplayPacing.Apply(__instance, ref __result);
                    }
                    else if (!Settings.ReduceBackgroundUsage || Application.isFocused)
                    {
                        __result = targetFrameRate < 0 ? -1 : targetFrameRate;
                    }
                    DisplayPacing.AfterLimit(__result);
                }
                catch (Exception ex)
                {
                    PatchGuard.Report("PresentManager.GetLimitedFrameRate", ex);
                }
            }
        }

        [HarmonyPatch(typeof(FejdStartup), "UpdateCamera")]
        public static class Patch_FejdStartup_UpdateCamera
        {
            [HarmonyPrefix]
            public static bool Prefix()
            {
                // Returning false skips the menu camera update while BenchmarkController is
                // running.
                return !BenchmarkController.IsRunning;
            }
        }
    }
}
