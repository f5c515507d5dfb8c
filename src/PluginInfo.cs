/*
 * Holds the plugin's identifier, display name and version constants.
 */
namespace Empress.MicroCarts
{
    internal static class PluginInfo
    {
        public const string GUID = "Empress.VelreRen";
        public const string NAME = "VelreRen";
        public const string VERSION = "1.1.3";
    }
}
