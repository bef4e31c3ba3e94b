using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.IO;
using System.Reflection;
using UnityEngine;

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
            RestoreEnvironment();
            bool fresh = !Directory.Exists(gameFolder);
            BepInEx.Paths.SetExecutablePath(Path.Combine(gameFolder, ExecutableName));
            foreach (string dir in new[] { BepInEx.Paths.ConfigPath, BepInEx.Paths.PluginPath, BepInEx.Paths.PatcherPluginPath, BepInEx.Paths.CachePath, BepInEx.Paths.ManagedPath })
                Directory.CreateDirectory(dir);
            string here = AppContext.BaseDirectory;
            string patcherDir = Path.Combine(BepInEx.Paths.PatcherPluginPath, ModFolder);
            Directory.CreateDirectory(patcherDir);
            // A new file in place of the old one: a game still running on the old file (the one a restart replaces) keeps it.
            File.Copy(Path.Combine(here, "GraphicsOverdrive.Patcher.dll"), Path.Combine(patcherDir, "GraphicsOverdrive.Patcher.dll.new"), true);
            File.Move(Path.Combine(patcherDir, "GraphicsOverdrive.Patcher.dll.new"), Path.Combine(patcherDir, "GraphicsOverdrive.Patcher.dll"), true);
            string pluginDir = Path.Combine(BepInEx.Paths.PluginPath, ModFolder);
            Directory.CreateDirectory(pluginDir);
            CopyWithOwnModuleId(Path.Combine(here, "GraphicsOverdrive.dll"), Path.Combine(pluginDir, "GraphicsOverdrive.dll"));
            if (fresh)
            {
                string payload = Path.Combine(patcherDir, "native", "linux-x64");
                Directory.CreateDirectory(payload);
                foreach (string file in Directory.GetFiles(Path.Combine(here, "native")))
                    File.Copy(file, Path.Combine(payload, Path.GetFileName(file)), true);
            }
        }

        [DllImport("libc", EntryPoint = "setenv")]
        private static extern int c_setenv(string name, string value, int overwrite);
        [DllImport("libc", EntryPoint = "unsetenv")]
        private static extern int c_unsetenv(string name);

        private static IDictionary startEnvironment;

        /// <summary>Each launch is a new game process: the environment is put back as this process started
        /// (in .NET and in libc, where the door writes it), so a launch never sees an earlier one's variables.</summary>
        private static void RestoreEnvironment()
        {
            if (startEnvironment == null)
            {
                startEnvironment = Environment.GetEnvironmentVariables();
                return;
            }
            IDictionary now = Environment.GetEnvironmentVariables();
            foreach (DictionaryEntry entry in now)
                if (!startEnvironment.Contains(entry.Key))
                {
                    Environment.SetEnvironmentVariable((string)entry.Key, null);
                    c_unsetenv((string)entry.Key);
                }
            foreach (DictionaryEntry entry in startEnvironment)
                if (!Equals(now[entry.Key], entry.Value))
                {
                    Environment.SetEnvironmentVariable((string)entry.Key, (string)entry.Value);
                    c_setenv((string)entry.Key, (string)entry.Value, 1);
                }
        }

        /// <summary>Copies the plug-in with a module version id of its own. Harmony finds a patch method by its module's
        /// id among every assembly loaded in the process, and each launch loads the plug-in anew into this process:
        /// copies sharing one id would let a later launch's patches call an earlier copy's methods.</summary>
        private static void CopyWithOwnModuleId(string from, string to)
        {
            byte[] bytes = File.ReadAllBytes(from);
            Guid mvid;
            using (var pe = new System.Reflection.PortableExecutable.PEReader(new MemoryStream(bytes)))
            {
                System.Reflection.Metadata.MetadataReader md = System.Reflection.Metadata.PEReaderExtensions.GetMetadataReader(pe);
                mvid = md.GetGuid(md.GetModuleDefinition().Mvid);
            }
            byte[] old = mvid.ToByteArray(), fresh = Guid.NewGuid().ToByteArray();
            for (int at = 0, found; (found = bytes.AsSpan(at).IndexOf(old)) >= 0; at += found + old.Length)
                Buffer.BlockCopy(fresh, 0, bytes, at + found, fresh.Length);
            // A new file in place of the old one: a copy loaded by an earlier launch keeps its own.
            File.WriteAllBytes(to + ".new", bytes);
            File.Move(to + ".new", to, true);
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

        /// <summary>The game's launch: the patchers, the main menu, the plug-ins as the chainloader loads them.</summary>
        public static void Launch(string gameFolder)
        {
            Prepare(gameFolder);
            GameLoadContext context = NewContext();
            RunPatchers(context);
            EngineLoop.Boot(BepInEx.Paths.GameRootPath, BepInEx.Paths.ProcessName);
            GameStandIn.OpenMainMenu();
            BepInEx.Bootstrap.Chainloader.Reset();
            BepInEx.Bootstrap.Chainloader.LoadPlugins(context.LoadFromAssemblyPath);
        }

        /// <summary>Runs one script line; false once the game has quit.</summary>
        public static bool Step(string line, TextWriter output)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) return !EngineLoop.QuitRequested;
            int space = line.IndexOf(' ');
            string verb = space < 0 ? line : line.Substring(0, space);
            string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            switch (verb)
            {
                case "frames":
                    int count = int.Parse(rest);
                    for (int i = 0; i < count && !EngineLoop.QuitRequested; i++) EngineLoop.RunFrame();
                    break;
                case "key": ScriptedInput.PressKey(Key(rest)); EngineLoop.RunFrame(); break;
                case "hold": ScriptedInput.HoldKey(Key(rest)); break;
                case "release": ScriptedInput.ReleaseKey(Key(rest)); break;
                case "click": ScriptedInput.Click(rest); EngineLoop.RunFrame(); break;
                case "type": ScriptedInput.Type(rest); EngineLoop.RunFrame(); break;
                case "screen":
                    foreach (string text in ScriptedInput.ScreenLines) output.WriteLine("| " + text);
                    break;
                case "play": GameStandIn.Play(); break;
                case "quit": Application.Quit(); break;
                default: throw new ArgumentException("unknown script line: " + line);
            }
            return !EngineLoop.QuitRequested;
        }

        private static KeyCode Key(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name, true);

        /// <summary>Ends the game: every object is destroyed (OnDisable/OnDestroy run) and the patches are taken off.</summary>
        public static void Shutdown()
        {
            foreach (GameObject go in UnityEngine.Object.FindObjectsOfType<GameObject>())
                UnityEngine.Object.DestroyImmediate(go);
            var harmony = new HarmonyLib.Harmony("host");
            foreach (MethodBase method in new System.Collections.Generic.List<MethodBase>(HarmonyLib.Harmony.GetAllPatchedMethods()))
                harmony.Unpatch(method, HarmonyLib.HarmonyPatchType.All, "*");
        }

        public static int Run(string gameFolder, string scriptPath)
        {
            Launch(gameFolder);
            try
            {
                if (scriptPath != null)
                    foreach (string line in File.ReadAllLines(scriptPath))
                        if (!Step(line, System.Console.Out)) break;
            }
            finally
            {
                Shutdown();
            }
            return 0;
        }
    }
}
