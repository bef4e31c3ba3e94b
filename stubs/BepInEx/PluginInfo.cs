// Stand-in for the BepInEx mod loader's PluginInfo: what the chainloader knows of one loaded plug-in.
namespace BepInEx
{
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        /// <summary>The path of the plug-in's assembly.</summary>
        public string Location { get; internal set; }
        /// <summary>The plug-in's component once it is loaded.</summary>
        public BaseUnityPlugin Instance { get; internal set; }

        public override string ToString() => Metadata != null ? Metadata.Name + " " + Metadata.Version : base.ToString();
    }
}
