/*
 * Holds the plugin's identifier, display name and version string as constants.
 */
namespace GraphicsOverdrive
{
    public static class PluginInfo
    {
        public const string PLUGIN_GUID = "GraphicsOverdrive";
        public const string PLUGIN_NAME = "GraphicsOverdrive";
        public const string PLUGIN_VERSION = "1.2.3";
    }
}
