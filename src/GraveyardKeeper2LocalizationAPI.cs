/*
 * BepInEx entry point. In Awake it stores the logger, loads the saved language, and subscribes to
 * the game's language-change event so LocalizationApi follows later switches. Log stays null until
 * Awake runs, and LocalizationApi reads it with a null check.
 */
using BepInEx;
using BepInEx.Logging;
using GraveyardKeeper2LocalizationAPI.Api;
using LazyBearTechnology;

namespace GraveyardKeeper2LocalizationAPI
{
    [BepInPlugin(PluginInfo.PLUGIN_GUID, PluginInfo.PLUGIN_NAME, PluginInfo.PLUGIN_VERSION)]
    public sealed class GraveyardKeeper2LocalizationAPI : BaseUnityPlugin
    {
        internal static ManualLogSource Log { get; private set; } = null!;

        private void Awake()
        {
            Log = Logger;
            LocalizationApi.LoadSavedLanguage();

            GameSettings.OnLanguageChanged += OnLanguageChanged;
            Log.LogInfo($"{PluginInfo.PLUGIN_NAME} {PluginInfo.PLUGIN_VERSION} initialized.");
        }

        /// <summary>
        /// Passes the game's current code on; unsupported codes become the default language.
        /// </summary>
        private static void OnLanguageChanged()
        {
            LocalizationApi.NotifyLanguageChanged(LLBase.CurrentLang);
        }
    }
}
