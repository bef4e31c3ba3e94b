using System;
using HarmonyLib;

namespace GraphicsOverdrive.Patches
{
    public static class CameraDialsPatches
    {
        [HarmonyPatch(typeof(GameCamera), "Awake")]
        public static class Patch_GameCamera_Awake
        {
            [HarmonyPostfix]
            public static void Postfix(GameCamera __instance)
            {
                try
                {
                    // Records the new camera's own values before any dial is written to it.
                    CameraDials.OnCameraAwake(__instance);
                    // The new world's camera, post-processing and grass then get the dials.
                    GraphicsController.RequestApply();
                }
                catch (Exception ex)
                {
                    PatchGuard.Report("GameCamera.Awake", ex);
                }
            }
        }
    }
}
