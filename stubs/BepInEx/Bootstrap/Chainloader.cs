// Stand-in for the BepInEx mod loader's chainloader: loads every assembly in the plug-ins folder and starts each [BepInPlugin] type as a component.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Every loaded plug-in by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>The object the plug-ins live on.</summary>
        public static GameObject ManagerObject { get; private set; }

        /// <summary>Loads every assembly in Paths.PluginPath and its folders (in path order) with the given loader, and
        /// starts the plug-ins of each.</summary>
        public static void LoadPlugins(Func<string, Assembly> load)
        {
            foreach (string file in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                Assembly assembly;
                try { assembly = load(file); }
                catch (Exception e)
                {
                    Log.LogWarning("Skipping " + file + ": it is not a plug-in assembly (" + e.Message + ")");
                    continue;
                }
                LoadPlugins(assembly);
            }
            Log.LogMessage("Chainloader startup complete");
        }

        /// <summary>Adds each [BepInPlugin] type of the assembly as a component of the "BepInEx_Manager" object
        /// (kept across scene loads) and records it in PluginInfos. A GUID already loaded is skipped.</summary>
        private static void LoadPlugins(Assembly assembly)
        {
            if (assembly == null) throw new ArgumentNullException(nameof(assembly));
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }

            foreach (Type type in types)
            {
                if (type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                BepInPlugin metadata = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin), false);
                if (metadata == null) continue;
                if (PluginInfos.ContainsKey(metadata.GUID))
                {
                    Log.LogWarning("Skipping [" + metadata.Name + " " + metadata.Version + "]: a plug-in with GUID " + metadata.GUID + " is already loaded.");
                    continue;
                }

                PluginInfo info = InfoFor(type, metadata);
                PluginInfos[metadata.GUID] = info;
                Log.LogInfo("Loading [" + metadata.Name + " " + metadata.Version + "]");
                try
                {
                    if (ManagerObject == null)
                    {
                        ManagerObject = new GameObject("BepInEx_Manager");
                        UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
                    }
                    ManagerObject.AddComponent(type);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(metadata.GUID);
                    Log.LogError("Error loading [" + metadata.Name + " " + metadata.Version + "]: " + (e.InnerException ?? e));
                }
            }
        }

        /// <summary>Forgets every loaded plug-in and the manager object, for a new run in this process.</summary>
        public static void Reset()
        {
            PluginInfos.Clear();
            ManagerObject = null;
        }

        internal static PluginInfo InfoFor(Type type, BepInPlugin metadata)
        {
            return new PluginInfo
            {
                Metadata = metadata,
                Location = type.Assembly.Location,
            };
        }

        private static readonly Logging.ManualLogSource Log = Logging.Logger.CreateLogSource("BepInEx");
    }
}
