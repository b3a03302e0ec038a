/*
 * Identity constants used by the BepInPlugin attribute; PLUGIN_GUID is the ID BepInEx registers
 * this plugin under.
 */
namespace GraveyardKeeper2LocalizationAPI
{
    public static class PluginInfo
    {
        public const string PLUGIN_GUID = "IxtaVex.GraveyardKeeper2.LocalizationAPI";
        public const string PLUGIN_NAME = "GraveyardKeeper2LocalizationAPI";
        public const string PLUGIN_VERSION = "1.0.1";
    }
}
