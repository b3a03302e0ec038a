// The start: does the hosts' part (the game's saved settings, the loader and the engine starting the
// plugin, the game's language change), then a mod's and the settings manager's calls.
using BepInEx.Configuration;
using GraveyardKeeper2LocalizationAPI.Api;
using LazyBearTechnology;
using Newtonsoft.Json.Linq;
using System.Reflection;
using UnityEngine;
using Plugin = GraveyardKeeper2LocalizationAPI.GraveyardKeeper2LocalizationAPI;

string textsPath = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "localization.json");
string savedLanguage = args.Length > 1 ? args[1] : "de";
string newLanguage = args.Length > 2 ? args[2] : "fr";

// The game: the language saved in its settings.
PlayerPrefs.SetString("settings", new JObject { ["language"] = savedLanguage }.ToString());

// The loader creates the plugin and the engine calls its Awake.
typeof(Plugin).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(new Plugin(), null);
Console.WriteLine($"Current language: {LocalizationApi.CurrentLanguage}");

// A mod: its texts and its config entries.
ModLocalizer localizer = LocalizationApi.For("example.mod");
LocalizationApi.LanguageChanged += code => Console.WriteLine($"Mod told of the language: {code}");
try
{
    localizer.RegisterJson(textsPath);
}
catch (Exception exception) when (exception is IOException || exception is ArgumentException)
{
    Console.Error.WriteLine(exception.Message);
    return 1;
}

ConfigFile config = new ConfigFile();
AcceptableValueRange<float> speedRange = new AcceptableValueRange<float>(0.5f, 4f);
ConfigEntryBase[] entries =
{
    config.Bind("General", "Speed", 1.5f, localizer.Config("speed", 0, "General", "section.general", 0, speedRange, 0.5)),
    config.Bind("General", "Mode", GameMode.FastForward, localizer.Config("mode", 1, "General", "section.general", 0))
};
Console.WriteLine($"Speed range: {speedRange.MinValue} to {speedRange.MaxValue}");
Show();

// The game: the player picks another language on the settings screen.
GameSettings.ChangeLanguage(newLanguage);
Show();
return 0;

// The settings manager and the mod show what they have in the current language.
void Show()
{
    Console.WriteLine(localizer.GetLocalizedText("greeting", "gravedigger"));
    Console.WriteLine($"[{LocalizationApi.GetConfigSection("General", config)}]");
    foreach (ConfigEntryBase entry in entries)
    {
        string value = LocalizationApi.TryGetConfigDisplayValue(entry, entry.BoxedValue, out string? label) ? label : $"{entry.BoxedValue}";
        Console.WriteLine($"  {LocalizationApi.GetConfigDisplayName(entry)} = {value} ({LocalizationApi.GetConfigDescription(entry)})");
    }
}

internal enum GameMode
{
    Normal,
    FastForward
}
