/*
 * Holds the plugin's identifier, display name and version as compile-time string constants.
 */
namespace GraphicsOverdrive
{
    public static class PluginInfo
    {
        public const string PLUGIN_GUID = "GraphicsOverdrive";
        public const string PLUGIN_NAME = "GraphicsOverdrive";
        public const string PLUGIN_VERSION = "1.1.4";
    }
}
