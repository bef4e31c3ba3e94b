using GraphicsOverdrive.Native;
using UnityEngine;

namespace GraphicsOverdrive
{
    /// <summary>
    /// What the menus show of NVIDIA Smooth Motion: whether it is offered at all, and the guard's
    /// note and question after a start that stopped before the main menu.
    /// </summary>
    internal static class SmoothMotionMenu
    {
        /// <summary>The driver's frame generation: with the NVIDIA options, on an NVIDIA GPU, in the Linux player.</summary>
        public static bool Offered =>
            NativeOptions.OfferNvidiaOptions
            && SystemInfo.graphicsDeviceVendorID == 0x10DE
            && Application.platform == RuntimePlatform.LinuxPlayer;

        /// <summary>The guard's one-line note while Smooth Motion is held off, null otherwise.</summary>
        public static string Note => SmoothMotionGuard.Note;

        /// <summary>The note comes with the two answers until one is picked.</summary>
        public static bool AsksForChoice => SmoothMotionGuard.AsksForChoice;

        public static void TryAgainNextStart() => SmoothMotionGuard.TryAgainNextStart();

        public static void TurnItOff() => SmoothMotionGuard.TurnOff();
    }
}
