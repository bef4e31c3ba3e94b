// Stand-in for the BepInEx mod loader's BaseUnityPlugin: the MonoBehaviour a plug-in derives from, with its Logger and Config.
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>Reads the class's [BepInPlugin], takes (or makes) its PluginInfo, opens Paths.ConfigPath/&lt;GUID&gt;.cfg.</summary>
        protected BaseUnityPlugin()
        {
            Type type = GetType();
            BepInPlugin metadata = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin), false);
            if (metadata == null)
                throw new InvalidOperationException("Can't create an instance of " + type.FullName + " because it has no BepInPlugin attribute.");

            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info) || info.Instance != null)
                info = Chainloader.InfoFor(type, metadata);
            info.Instance = this;

            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}
