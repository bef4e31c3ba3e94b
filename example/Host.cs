using System;
using System.IO;
using System.Reflection;

namespace GameHost
{
    /// <summary>
    /// The host's part at launch: lays out the game folder, runs the preloader patcher, then the game.
    /// </summary>
    public static class Host
    {
        public const string ExecutableName = "Game.x86_64";
        public const string ModFolder = "GraphicsOverdrive";

        /// <summary>Creates a missing game folder with the loader's folders and the native payload;
        /// an existing one gets the loader's folders and the mod's assemblies, and keeps its payload as it is.</summary>
        public static void Prepare(string gameFolder)
        {
            bool fresh = !Directory.Exists(gameFolder);
            BepInEx.Paths.SetExecutablePath(Path.Combine(gameFolder, ExecutableName));
            foreach (string dir in new[] { BepInEx.Paths.ConfigPath, BepInEx.Paths.PluginPath, BepInEx.Paths.PatcherPluginPath, BepInEx.Paths.CachePath, BepInEx.Paths.ManagedPath })
                Directory.CreateDirectory(dir);
            string here = AppContext.BaseDirectory;
            string patcherDir = Path.Combine(BepInEx.Paths.PatcherPluginPath, ModFolder);
            Directory.CreateDirectory(patcherDir);
            File.Copy(Path.Combine(here, "GraphicsOverdrive.Patcher.dll"), Path.Combine(patcherDir, "GraphicsOverdrive.Patcher.dll"), true);
            if (fresh)
            {
                string payload = Path.Combine(patcherDir, "native", "linux-x64");
                Directory.CreateDirectory(payload);
                foreach (string file in Directory.GetFiles(Path.Combine(here, "native")))
                    File.Copy(file, Path.Combine(payload, Path.GetFileName(file)), true);
            }
        }

        /// <summary>Runs every preloader patcher's Initialize, as the loader does before the game loads.</summary>
        public static void RunPatchers(GameLoadContext context)
        {
            foreach (string file in Directory.GetFiles(BepInEx.Paths.PatcherPluginPath, "*.dll", SearchOption.AllDirectories))
            {
                Assembly assembly = context.LoadFromAssemblyPath(file);
                foreach (Type type in assembly.GetExportedTypes())
                {
                    if (type.GetProperty("TargetDLLs", BindingFlags.Public | BindingFlags.Static) == null) continue;
                    MethodInfo init = type.GetMethod("Initialize", BindingFlags.Public | BindingFlags.Static, Type.EmptyTypes);
                    init?.Invoke(null, null);
                }
            }
        }

        public static GameLoadContext NewContext()
        {
            string nativeDir = Path.Combine(BepInEx.Paths.GameRootPath, BepInEx.Paths.ProcessName + "_Data", "Plugins", "x86_64");
            return new GameLoadContext(nativeDir,
                Path.Combine(BepInEx.Paths.PatcherPluginPath, ModFolder),
                Path.Combine(BepInEx.Paths.PluginPath, ModFolder));
        }

        public static int Run(string gameFolder, string scriptPath)
        {
            Prepare(gameFolder);
            GameLoadContext context = NewContext();
            RunPatchers(context);
            return 0;
        }
    }
}
