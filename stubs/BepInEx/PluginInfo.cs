// Stand-in for the BepInEx mod loader's PluginInfo: what the chainloader knows of one loaded plug-in.
using System.Collections.Generic;

namespace BepInEx
{
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInProcess> Processes { get; internal set; } = new BepInProcess[0];
        public IEnumerable<BepInDependency> Dependencies { get; internal set; } = new BepInDependency[0];
        /// <summary>The path of the plug-in's assembly.</summary>
        public string Location { get; internal set; }
        /// <summary>The plug-in's component once it is loaded.</summary>
        public BaseUnityPlugin Instance { get; internal set; }
        public string TypeName { get; internal set; }

        public override string ToString() => Metadata != null ? Metadata.Name + " " + Metadata.Version : base.ToString();
    }
}
