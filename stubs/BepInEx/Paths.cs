// Stand-in for the BepInEx mod loader's Paths: the loader's folders, rooted at the game folder.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string ExecutablePath { get; private set; }
        public static string ProcessName { get; private set; }
        public static string ManagedPath { get; private set; }
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string CachePath { get; private set; }
        public static string PatcherPluginPath { get; private set; }
        public static string PluginPath { get; private set; }

        /// <summary>Roots every path at the game folder of <paramref name="executablePath"/>, as the loader does at launch.</summary>
        public static void SetExecutablePath(string executablePath)
        {
            ExecutablePath = Path.GetFullPath(executablePath);
            GameRootPath = Path.GetDirectoryName(ExecutablePath);
            ProcessName = Path.GetFileNameWithoutExtension(ExecutablePath);
            ManagedPath = Path.Combine(GameRootPath, ProcessName + "_Data", "Managed");
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            CachePath = Path.Combine(BepInExRootPath, "cache");
            PatcherPluginPath = Path.Combine(BepInExRootPath, "patchers");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
        }
    }
}
