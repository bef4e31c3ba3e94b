/*
 * Harmony patches that hook game rendering, world and frame-pacing methods and hand their
 * instances to the mod's own controllers. Nearly every hook wraps its work in a try/catch that
 * passes the exception to PatchGuard.Report, so a failure in mod code does not escape into the
 * patched game method. Prefixes that return bool decide whether the original method runs at all:
 * true runs it, false skips it. Several hooks read shared switches such as
 * NativeUpscaler.IsActive, RtShadows.Active, GraphicsConfig.MasterEnable and
 * BenchmarkController.IsRunning. As a result, one flag can change the behaviour of several game
 * methods at once.
 */
using GraphicsOverdrive.Benchmark;
using GraphicsOverdrive.Native;
using HarmonyLib;
using UnityEngine;
using UnityEngine.PostProcessing;

namespace GraphicsOverdrive.Patches
{
    public static class ExclusiveControlPatches
    {
        [HarmonyPatch(typeof(PostProcessingBehaviour), nameof(PostProcessingBehaviour.OnPreCull))]
        public static class Patch_PostProcessingBehaviour_OnPreCull
        {
            /// <summary>
            /// Priority.Last makes Harmony run this prefix after other prefixes on OnPreCull, so
            /// the guard sees the settings as the other prefixes left them.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPriority(Priority.Last)]
            public static void Prefix(PostProcessingBehaviour __instance)
            {
                try
                {
                    SettingsGuard.BeforeMainCameraCull(__instance);
                }
                catch (System.Exception e)
                {
                    // The prefix returns void, so the game's OnPreCull still runs even when the
                    // guard throws.
                    PatchGuard.Report("PostProcessingBehaviour.OnPreCull (exclusive control)", e);
                }
            }
        }
    }

    public static class NativeScalerPatches
    {
        public static class Patch_FrameBufferScaler_OnBufferCreated
        {
            [HarmonyPostfix]
            public static void Postfix(FrameBufferScaler __instance)
            {
                try
                {
                    // Both scalers share one try, so if the native upscaler throws, the FSR1
                    // scaler is not told about the new buffer.
                    NativeUpscaler.OnScalerBufferCreated(__instance);
                    Fsr1Scaler.OnScalerBufferCreated(__instance);
                }
                catch (System.Exception e)
                {
                    PatchGuard.Report("FrameBufferScaler.OnBufferCreated", e);
                }
            }
        }

        // While the native upscaler is active the vanilla resolution apply is skipped.
        [HarmonyPatch(typeof(GraphicsSettingsManager), nameof(GraphicsSettingsManager.ApplyTargetResolutionSetting))]
        public static class Patch_GraphicsSettingsManager_ApplyTargetResolutionSetting
        {
            [HarmonyPrefix]
            public static bool Prefix()
            {
                // Returning false makes Harmony skip the game's resolution apply. When the
                // upscaler is inactive, this returns true and the vanilla code runs.
                return !NativeUpscaler.IsActive;
            }
        }
    }

    // Tells the ray-traced scene when a mesh or its root changes.
    public static class RtScenePatches
    {
        [HarmonyPatch(typeof(Heightmap), nameof(Heightmap.RebuildRenderMesh))]
        public static class Patch_Heightmap_RebuildRenderMesh
        {
            [HarmonyPostfix]
            public static void Postfix(Heightmap __instance)
            {
                // Checked before the try, so no component lookup is done while ray-traced shadows
                // are off.
                if (!RtShadows.Active) return;
                try
                {
                    var mf = __instance.GetComponent<MeshFilter>();
                    // A heightmap without a MeshFilter is skipped. Reading sharedMesh avoids
                    // creating the per-object mesh copy that Unity's mesh property makes.
                    if (mf != null) RtScene.MeshChanged(mf.sharedMesh);
                }
                catch (System.Exception e) { PatchGuard.Report("Heightmap.RebuildRenderMesh", e); }
            }
        }

        [HarmonyPatch(typeof(MineRock5), nameof(MineRock5.UpdateMesh))]
        public static class Patch_MineRock5_UpdateMesh
        {
            [HarmonyPostfix]
            public static void Postfix(MineRock5 __instance)
            {
                if (!RtShadows.Active) return;
                try
                {
                    var mf = __instance.GetComponent<MeshFilter>();
                    if (mf != null) RtScene.MeshChanged(mf.sharedMesh);
                    // The root transform is reported even when no MeshFilter was found, since this
                    // call sits outside the null check.
                    RtScene.RootChanged(__instance.transform);
                }
                catch (System.Exception e) { PatchGuard.Report("MineRock5.UpdateMesh", e); }
            }
        }
    }

    public static class WorldObjectPatches
    {
        [HarmonyPatch(typeof(WaterVolume), nameof(WaterVolume.SetupMaterial))]
        public static class Patch_WaterVolume_SetupMaterial
        {
            [HarmonyPostfix]
            public static void Postfix(WaterVolume __instance)
            {
                // Running as a postfix means the dials act on the material SetupMaterial has just
                // configured.
                try { WorldSurfaceDials.ApplyToWater(__instance); }
                catch (System.Exception e) { PatchGuard.Report("WaterVolume.SetupMaterial", e); }
            }
        }

        [HarmonyPatch(typeof(Heightmap), nameof(Heightmap.Initialize))]
        public static class Patch_Heightmap_Initialize
        {
            [HarmonyPostfix]
            public static void Postfix(Heightmap __instance)
            {
                // Applied after Initialize, so the terrain the dials touch has been fully set up
                // by the game.
                try { WorldSurfaceDials.ApplyToTerrain(__instance); }
                catch (System.Exception e) { PatchGuard.Report("Heightmap.Initialize", e); }
            }
        }

        [HarmonyPatch(typeof(LightLod), nameof(LightLod.Awake))]
        public static class Patch_LightLod_Awake
        {
            [HarmonyPostfix]
            public static void Postfix(LightLod __instance)
            {
                // Each LightLod gets the mod's settings as soon as it wakes, so newly spawned
                // lights match already existing ones.
                try { GraphicsController.ApplyLightLodTo(__instance); }
                catch (System.Exception e) { PatchGuard.Report("LightLod.Awake", e); }
            }
        }

        [HarmonyPatch(typeof(SmokeRenderer), nameof(SmokeRenderer.Awake))]
        public static class Patch_SmokeRenderer_Awake
        {
            [HarmonyPostfix]
            public static void Postfix()
            {
                try { GraphicsController.ApplySmoke(); }
                catch (System.Exception e) { PatchGuard.Report("SmokeRenderer.Awake", e); }
            }
        }

        [HarmonyPatch(typeof(ParticleIntensityScaler), nameof(ParticleIntensityScaler.OnEnable))]
        public static class Patch_ParticleIntensityScaler_OnEnable
        {
            [HarmonyPostfix]
            public static void Postfix(ParticleIntensityScaler __instance)
            {
                // Each scaler is registered when it is enabled, so the controller can reach it
                // later for a rebase.
                try { GraphicsController.RegisterScaler(__instance); }
                catch (System.Exception e) { PatchGuard.Report("ParticleIntensityScaler.OnEnable", e); }
            }
        }

        // The scaler is rebased only when the requested quality differs from the
        // level the setter last applied.
        [HarmonyPatch(typeof(ParticleIntensityScaler), nameof(ParticleIntensityScaler.SetQuality))]
        public static class Patch_ParticleIntensityScaler_SetQuality
        {
            [HarmonyPrefix]
            public static void Prefix(ParticleIntensityScaler __instance, int quality, out bool __state)
            {
                // The out parameter is set before the try so that a throwing comparison still
                // yields false, and the postfix then skips the rebase.
                __state = false;
                // The level is compared in the prefix, before the setter runs. Example: with
                // lastItemDropLevel 2, quality 2 gives false (no rebase) and quality 3 gives true.
                try { __state = quality != __instance.lastItemDropLevel; }
                catch (System.Exception e) { PatchGuard.Report("ParticleIntensityScaler.SetQuality (prefix)", e); }
            }

            [HarmonyPostfix]
            public static void Postfix(ParticleIntensityScaler __instance, bool __state)
            {
                // Harmony hands the prefix's __state to this postfix, so a rebase happens only
                // when the prefix saw a change.
                if (!__state) return;
                try { GraphicsController.RebaseScaler(__instance); }
                catch (System.Exception e) { PatchGuard.Report("ParticleIntensityScaler.SetQuality", e); }
            }
        }

        [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.SetEnv))]
        public static class Patch_EnvMan_SetEnv
        {
            // Scales the fog density the environment sets.
            [HarmonyPostfix]
            public static void Postfix()
            {
                if (!GraphicsConfig.MasterEnable.Value) return;
                try
                {
                    float s = GraphicsConfig.FogDensityScale.Value;
                    // A scale of 1 would leave the density unchanged, so it returns early; it also
                    // returns when there is no main camera.
                    if (Mathf.Approximately(s, 1f) || Utils.GetMainCamera() == null) return;
                    // Example: a density of 0.01 that SetEnv left in place, with a scale of 1.5,
                    // becomes 0.015.
                    RenderSettings.fogDensity *= s;
                }
                catch (System.Exception e) { PatchGuard.Report("EnvMan.SetEnv", e); }
            }
        }

        // A failure disables the hook for the rest of the session and leaves the camera
        // to the game's own scaler.
        public static class Patch_UpscaledFrameBuffer_UpdateCameraTarget
        {
            /// <summary>
            /// Once set, this stays true for the life of the process, so every later call falls
            /// through to the game's code.
            /// </summary>
            static bool s_failed;

            [HarmonyPrefix]
            public static bool Prefix(UpscaledFrameBuffer __instance)
            {
                bool native = NativeUpscaler.IsActive;
                // The hook is "wanted" when either the native upscaler or frame generation is
                // active, even without a custom render scale.
                bool wanted = native || NativeUpscaler.FrameGenActive;
                // Lets the original run when the hook has failed, the mod is off, nothing is
                // wanted and the render scale is 100% or less, or the frame buffer cannot be
                // reached.
                if (s_failed || !GraphicsConfig.MasterEnable.Value
                    || (!wanted && GraphicsConfig.CustomRenderScalePercent.Value <= 100) || !GameFrameBuffer.Available)
                {
                    return true;
                }

                uint resolution = GameFrameBuffer.TargetVertical;
                // uint.MaxValue marks a target resolution that is still unset. Deferring happens
                // only when frame generation is wanted without the native upscaler.
                bool defer = resolution == uint.MaxValue && wanted && !native;
                // An unset target is left to the game unless it is deferred. Without an upscaler,
                // a target of 1080 on a 1080-pixel screen also goes to the game, while 2160
                // proceeds to supersample.
                if ((resolution == uint.MaxValue && !defer)
                    || (!wanted && resolution <= (uint)UnityEngine.Screen.height)) return true;

                try
                {
                    // Taken by ref so that the GetComponent fallback is written back into the
                    // instance's camera field.
                    ref Camera camera = ref GameFrameBuffer.CameraOf(__instance);
                    if (camera == null) camera = __instance.GetComponent<Camera>();

                    // Taken by ref so that the assignment near the end of the method stores the
                    // new mode on the instance.
                    ref bool usingScaledRendering = ref GameFrameBuffer.UsingScaledRendering(__instance);
                    bool subscribed = GameFrameBuffer.Subscribers(__instance).Count > 0;

                    if (subscribed)
                    {
                        // The clear camera is created only on the switch into scaled rendering,
                        // not on every call.
                        if (!usingScaledRendering) GameFrameBuffer.CreateClearCamera(__instance);

                        // With the target resolution still unset, the reassign runs against the
                        // screen height and a swapped algorithm, and both are restored afterwards.
                        UpscalingAlgorithm previous = GameFrameBuffer.Algorithm;
                        if (defer)
                        {
                            GameFrameBuffer.TargetVertical = (uint)UnityEngine.Screen.height;
                            GameFrameBuffer.Algorithm = UpscalingAlgorithm.None;
                        }
                        try { GameFrameBuffer.ReassignTextureIfNeeded(__instance); }
                        finally
                        {
                            // The finally block restores the target and algorithm even if the
                            // reassign throws, before the outer catch disables the hook.
                            if (defer)
                            {
                                GameFrameBuffer.TargetVertical = uint.MaxValue;
                                GameFrameBuffer.Algorithm = previous;
                            }
                        }
                    }
                    else if (usingScaledRendering)
                    {
                        // Last subscriber gone while scaled rendering is still on.
                        GameFrameBuffer.ReleaseTextureIfExists(__instance);
                        // The texture is released before the clear camera is destroyed, mirroring
                        // the order in which they were set up.
                        GameFrameBuffer.DestroyClearCameraIfExists(__instance);
                    }

                    // Recording whether there were subscribers lets the next call detect a switch
                    // in either direction.
                    usingScaledRendering = subscribed;
                    // Returning false skips the game's UpdateCameraTarget, because this prefix has
                    // already done its work.
                    return false;
                }
                catch (System.Exception e)
                {
                    s_failed = true;
                    Plugin.LogWarning("[RenderScale] Supersampling hook failed and was disabled, "
                        + "falling back to the game's own scaler: " + e.Message);
                    // Returning true on failure lets the game's own scaler handle this same frame.
                    return true;
                }
            }
        }

        [HarmonyPatch(typeof(PresentManager), nameof(PresentManager.GetLimitedFrameRate))]
        public static class Patch_PresentManager_GetLimitedFrameRate
        {
            [HarmonyPostfix]
            public static void Postfix(PresentManager __instance, int targetFrameRate, ref int __result)
            {
                try
                {
                    if (!BenchmarkController.IsRunning)
                    {
                        // Outside a benchmark, DisplayPacing may rewrite the game's limited frame
                        // rate.
                        DisplayPacing.Apply(__instance, ref __result);
                        return;
                    }
                    // During a benchmark, an unfocused window with background reduction on keeps
                    // the game's throttled value.
                    if (Settings.ReduceBackgroundUsage && !Application.isFocused)
                    {
                        return;
                    }
                    // Otherwise the benchmark runs at the requested rate without the game's cap;
                    // any negative request becomes -1. For example, -5 gives -1 and 144 gives 144.
                    __result = targetFrameRate < 0 ? -1 : targetFrameRate;
                }
                catch (System.Exception e) { PatchGuard.Report("PresentManager.GetLimitedFrameRate", e); }
            }
        }

        [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.UpdateCamera))]
        public static class Patch_FejdStartup_UpdateCamera
        {
            // Leaves the title screen camera alone while a benchmark is running.
            [HarmonyPrefix]
            public static bool Prefix() => !BenchmarkController.IsRunning;
        }
    }
}
