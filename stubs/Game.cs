// Stand-in for the game: its current language and the settings screen's language change.
using System;

namespace LazyBearTechnology
{
    public static class LLBase
    {
        public static string CurrentLang { get; set; } = "en";
    }

    public static class GameSettings
    {
        public static event Action? OnLanguageChanged;

        /// <summary>
        /// What the settings screen does when the player picks a language.
        /// </summary>
        public static void ChangeLanguage(string code)
        {
            LLBase.CurrentLang = code;
            OnLanguageChanged?.Invoke();
        }
    }
}
