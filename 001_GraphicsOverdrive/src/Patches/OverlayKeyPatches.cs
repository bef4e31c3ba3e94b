using System;
using HarmonyLib;
using UnityEngine;

namespace GraphicsOverdrive.Patches
{
    public static class OverlayKeyPatches
    {
        // The game's menu reads Esc for its pause menu and the overlay key for its screenshot.
        // It is skipped while the overlay owns Esc (a key being captured, the display question),
        // and in the frame the overlay key opens or closes the window, so the key does not also
        // take a screenshot.
        [HarmonyPatch(typeof(Menu), "Update")]
        public static class Patch_Menu_Update
        {
            [HarmonyPrefix]
            public static bool Prefix()
            {
                try
                {
                    if (LiveTweakOverlay.OwnsEsc) return false;
                    // The overlay's Update may run before or after the game's in a frame: its
                    // record of the press, or the press itself while the overlay takes the key.
                    bool toggling = LiveTweakOverlay.ToggleFrame == Time.frameCount
                        || (GraphicsConfig.MasterEnable.Value && Input.GetKeyDown(GraphicsConfig.LiveOverlayToggleKey.Value));
                    return !toggling;
                }
                catch (Exception e)
                {
                    PatchGuard.Report("Menu.Update (overlay keys)", e);
                    return true;
                }
            }
        }
    }
}
