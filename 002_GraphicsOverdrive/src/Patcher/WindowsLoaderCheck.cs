using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace GraphicsOverdrive.Patcher
{
    /// <summary>
    /// The Windows side of the door: the Vulkan loader must be installed and must
    /// not be told to drop the layer, and the manifest is also named in the
    /// loader's registry list. Runs on Windows only; other systems never call it.
    /// </summary>
    internal static class WindowsLoaderCheck
    {
        private const string LayersKey = @"SOFTWARE\Khronos\Vulkan\ExplicitLayers";
        private const string RouteFile = "registry-route.txt";

        // The door variables; UnsetDoorVariables gives them their captured values back.
        private static readonly string[] DoorVariables =
        {
            "VK_ADD_LAYER_PATH", "VK_LOADER_LAYERS_ENABLE", "VK_INSTANCE_LAYERS",
            "GO_LAYER_CONFIG", "GO_LAYER_LIB", "GO_NATIVE_STAGE", "GO_NATIVE_STAGE_NOTE", "GO_NATIVE_DIR",
        };

        private static readonly Dictionary<string, string> captured = new Dictionary<string, string>();

        // The loader state before the door changes anything.
        internal static void CaptureEnvironment()
        {
            captured.Clear();
            foreach (string name in DoorVariables)
                captured[name] = Environment.GetEnvironmentVariable(name);
            captured["VK_LOADER_LAYERS_DISABLE"] = Environment.GetEnvironmentVariable("VK_LOADER_LAYERS_DISABLE");
        }

        // Null when the request stands, else the reason it does not.
        internal static string Run(string workDir, string lib, Action<string> note, Action<string, string> setEnv)
        {
            string system = Environment.GetFolderPath(Environment.SpecialFolder.System);
            if (!File.Exists(Path.Combine(system, "vulkan-1.dll")))
                return "no Vulkan loader installed (vulkan-1.dll not in " + system + ")";
            string disable;
            captured.TryGetValue("VK_LOADER_LAYERS_DISABLE", out disable);
            if (!string.IsNullOrEmpty(disable)
                && (disable.Contains("~all~") || disable.Contains(NativeDoor.LayerName)))
                return "VK_LOADER_LAYERS_DISABLE=" + disable + " drops the layer";
            if (!File.Exists(lib))
                return "layer library missing (" + lib + ")";
            string manifest = Path.Combine(workDir, "VkLayer_weldevex_graphicsoverdrive.json");
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(LayersKey))
                    key.SetValue(manifest, 0, RegistryValueKind.DWord);
                File.WriteAllText(Path.Combine(workDir, RouteFile), manifest);
                note("Vulkan layer manifest listed for the loader: HKCU\\" + LayersKey + "\\" + manifest);
            }
            catch (Exception e)
            {
                note("Registry route not written (" + e.Message + "); the environment route stands");
            }
            return null;
        }

        internal static void UnsetDoorVariables(Action<string, string> setEnv)
        {
            foreach (string name in DoorVariables)
            {
                string before;
                captured.TryGetValue(name, out before);
                setEnv(name, before);
            }
        }

        // Takes back the registry value an earlier start listed.
        internal static void RemoveRegistryRoute(Action<string> note, string workDir)
        {
            string record = Path.Combine(workDir, RouteFile);
            try
            {
                if (!File.Exists(record)) return;
                string manifest = File.ReadAllText(record).Trim();
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(LayersKey, true))
                    if (key != null) key.DeleteValue(manifest, false);
                File.Delete(record);
                note("Registry route removed: " + manifest);
            }
            catch (Exception e)
            {
                note("Registry route not removed: " + e.Message);
            }
        }
    }
}
