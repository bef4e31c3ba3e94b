using System;
using System.IO;
using UnityEngine;

namespace GraphicsOverdrive.Native
{
    // The NVIDIA backends live in a separate plugin folder from the FSR 3 one,
    // so the options offered depend on whether the DLSS add-on is installed.
    public static class NativeOptions
    {
        // A per-launch stable fact, read from disk once and remembered.
        private static bool? s_dlssAddonInstalled;

        public static bool OfferNvidiaOptions
        {
            // The disk check runs at most once per launch; later calls return the cached answer.
            get => s_dlssAddonInstalled ?? (s_dlssAddonInstalled = FindDlssAddon()).Value;
        }

        // Both names once the add-on is there, FSR 3 alone otherwise.
        public static string UpscalerNames =>
            OfferNvidiaOptions ? "FSR 3 / DLSS" : "FSR 3";

        // A DLSS plugin folder carries its library in native/<platform-rid>/.
        // Every patcher plugin folder is checked for it.
        private static bool FindDlssAddon()
        {
            string rid, library;
            // Only the Windows and Linux players are checked; the editor and every other platform
            // report no add-on.
            switch (Application.platform)
            {
                case RuntimePlatform.WindowsPlayer:
                    rid = "windows-x64"; library = "go_backend_dlss.dll"; break;
                case RuntimePlatform.LinuxPlayer:
                    rid = "linux-x64"; library = "libgo_backend_dlss.so"; break;
                default:
                    return false;
            }
            try
            {
                if (!Directory.Exists(BepInEx.Paths.PatcherPluginPath)) return false;
                foreach (string dir in Directory.GetDirectories(BepInEx.Paths.PatcherPluginPath))
                {
                    // The scan looks for the library itself, so empty folders
                    // do not count.
                    string dll = Path.Combine(Path.Combine(Path.Combine(dir,
                        "native"), rid), library);
                    // The first folder holding the library is enough.
                    if (File.Exists(dll)) return true;
                }
            }
            catch (Exception ex)
            {
                Plugin.LogWarning("[Native] Could not look for the DLSS add-on: " + ex.Message);
            }
            return false;
        }

        // Ray-traced shadows are always offered.
        public static readonly bool OfferRtShadows = true;
    }
}
