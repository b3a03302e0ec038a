/*
 * Keeps the current game language and one localizer per plugin GUID, and turns configuration entry
 * tags into localized display names, descriptions, section titles and value labels.
 * LoadSavedLanguage reads the language from the stored "settings" JSON at startup, and
 * NotifyLanguageChanged later updates it and calls subscribers. ModLocalizer attaches
 * ConfigSectionTag and ConfigEntryTag instances to each ConfigDescription. These tags look up
 * their text through that localizer each time they are read, so labels follow the current language
 * without rebuilding entries. Tags of other types are read by reflection through properties named
 * Section, DisplayName or Description.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace GraveyardKeeper2LocalizationAPI.Api
{
    public static class LocalizationApi
    {
        public const string DefaultLanguage = "en";

        /// <summary>
        /// Keys ignore case, so GUIDs that differ only in letter case share one localizer.
        /// </summary>
        private static readonly Dictionary<string, ModLocalizer> Localizers = new Dictionary<string, ModLocalizer>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Only these codes are accepted as the current language. Other codes from saved settings
        /// are ignored, and other codes from change notifications become DefaultLanguage.
        /// </summary>
        private static readonly HashSet<string> GameLanguages = new HashSet<string>(new[]
        {
            DefaultLanguage,
            "de",
            "fr",
            "pt-br",
            "es",
            "ru",
            "pl",
            "ja",
            "zh_cn",
            "ko",
            "tr"
        }, StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Shared static state with no locking, read by every ModLocalizer.GetLocalizedText call.
        /// </summary>
        private static string _currentLanguage = DefaultLanguage;

        public static event Action<string>? LanguageChanged;

        public static string CurrentLanguage => _currentLanguage;

        /// <summary>
        /// Creates the localizer on first request and returns that same instance on later calls for
        /// the GUID. The dictionary has no locking.
        /// </summary>
        public static ModLocalizer For(string pluginGuid)
        {
            if (string.IsNullOrWhiteSpace(pluginGuid))
            {
                throw new ArgumentException("Plugin GUID cannot be empty.", nameof(pluginGuid));
            }

            if (!Localizers.TryGetValue(pluginGuid, out var localizer))
            {
                localizer = new ModLocalizer();
                Localizers.Add(pluginGuid, localizer);
            }

            return localizer;
        }

        /// <summary>
        /// Always returns true, because CurrentLanguage starts at DefaultLanguage and is only ever
        /// replaced by non-empty codes.
        /// </summary>
        public static bool TryGetCurrentGameLanguage([NotNullWhen(true)] out string? language)
        {
            language = CurrentLanguage;
            return true;
        }

        /// <summary>
        /// A missing or blank setting, or a parse error, leaves the current language unchanged
        /// because the catch swallows everything. A stored code outside GameLanguages is ignored
        /// rather than mapped to the default.
        /// </summary>
        internal static void LoadSavedLanguage()
        {
            try
            {
                string? settings = PlayerPrefs.GetString("settings");
                if (string.IsNullOrWhiteSpace(settings))
                {
                    return;
                }

                JObject root = JObject.Parse(settings);
                string? language = (string?)root["language"];
                if (!string.IsNullOrWhiteSpace(language) && GameLanguages.Contains(language))
                {
                    _currentLanguage = language;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Non-blank tag text wins. Otherwise it falls back to the ConfigDescription text, which
        /// CreateConfig localized once when the entry was built.
        /// </summary>
        public static string? GetConfigDescription(ConfigEntryBase? entry)
        {
            string? description = GetEntryTagText(entry, "Description");
            if (!string.IsNullOrWhiteSpace(description))
            {
                return description;
            }

            return entry?.Description.Description;
        }

        /// <summary>
        /// Falls back to the raw config key when no tag supplies a name.
        /// </summary>
        public static string? GetConfigDisplayName(ConfigEntryBase? entry)
        {
            string? displayName = GetEntryTagText(entry, "DisplayName");
            if (!string.IsNullOrWhiteSpace(displayName))
            {
                return displayName;
            }

            return entry?.Definition.Key;
        }

        /// <summary>
        /// Checks the tags of every entry in the section whose Section property equals it, and a
        /// later match overwrites an earlier one. With no name found it returns the section itself,
        /// e.g. "General" stays "General".
        /// </summary>
        public static string? GetConfigSection(string? section, ConfigFile? configFile)
        {
            ConfigEntryBase?[] entries = configFile?.GetConfigEntries() ?? Array.Empty<ConfigEntryBase?>();
            string? sectionDisplayName = null;

            foreach (ConfigEntryBase? entry in entries)
            {
                if (!string.Equals(entry!.Definition.Section, section, StringComparison.Ordinal))
                {
                    continue;
                }

                foreach (object? tag in entry.Description?.Tags ?? Array.Empty<object>())
                {
                    if (!string.Equals(ReadString(tag, "Section"), section, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    // A ConfigSectionTag yields a name only when a translation exists, so an
                    // untranslated key never replaces the raw section name.
                    if (tag is ConfigSectionTag sectionTag)
                    {
                        if (sectionTag.TryGetDisplayName(out string? displayName))
                        {
                            sectionDisplayName = displayName;
                        }
                    }
                    else
                    {
                        string? displayName = ReadString(tag, "DisplayName");
                        if (!string.IsNullOrWhiteSpace(displayName))
                        {
                            sectionDisplayName = displayName;
                        }
                    }
                }
            }

            return string.IsNullOrWhiteSpace(sectionDisplayName) ? section : sectionDisplayName;
        }

        /// <summary>
        /// The first ConfigEntryTag with a translation for the normalized value wins, and tags of
        /// other types are not consulted.
        /// </summary>
        public static bool TryGetConfigDisplayValue(ConfigEntryBase? entry, object? value, [NotNullWhen(true)] out string? displayValue)
        {
            displayValue = null;
            if (entry == null || value == null)
            {
                return false;
            }

            foreach (object tag in entry.Description?.Tags ?? Array.Empty<object>())
            {
                if (tag is ConfigEntryTag entryTag && entryTag.TryGetDisplayValue(value, out displayValue))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The new language is stored before handlers run, so each handler sees the updated
        /// CurrentLanguage.
        /// </summary>
        internal static void NotifyLanguageChanged(string? code)
        {
            string language = GetLanguage(code);
            _currentLanguage = language;

            Action<string>? handlers = LanguageChanged;
            if (handlers == null)
            {
                return;
            }

            // Each handler runs separately, so one that throws is logged and the rest still run.
            foreach (Delegate handler in handlers.GetInvocationList())
            {
                try
                {
                    ((Action<string>)handler)(language);
                }
                catch (Exception exception)
                {
                    GraveyardKeeper2LocalizationAPI.Log?.LogError($"Language change callback failed: {exception}");
                }
            }
        }

        private static string GetLanguage(string? code)
        {
            if (string.IsNullOrEmpty(code) || !GameLanguages.Contains(code!))
            {
                return DefaultLanguage;
            }

            return code!;
        }

        /// <summary>
        /// Tags with a Section property describe the section, not the entry, and are skipped. The
        /// last non-blank match is kept, and a ConfigurationManagerAttributes DispName is used only
        /// when no tag supplies the property.
        /// </summary>
        private static string? GetEntryTagText(ConfigEntryBase? entry, string propertyName)
        {
            if (entry == null)
            {
                return null;
            }

            string? value = null;
            string? attributeValue = null;

            foreach (object tag in entry.Description?.Tags ?? Array.Empty<object>())
            {
                if (ReadProperty(tag, "Section") != null)
                {
                    continue;
                }

                // Skipping reflection here matters: an untranslated ConfigEntryTag's DisplayName
                // property returns the raw key plus ".name", which would otherwise be picked up as
                // a name.
                if (tag is ConfigEntryTag entryTag)
                {
                    if (entryTag.TryGetText(propertyName, out string? text))
                    {
                        value = text;
                    }

                    continue;
                }

                string? displayValue = ReadString(tag, propertyName);
                if (!string.IsNullOrWhiteSpace(displayValue))
                {
                    value = displayValue;
                }

                // The match is on the type name alone, so a class with that name from any assembly
                // qualifies.
                if (string.Equals(propertyName, "DisplayName", StringComparison.Ordinal) &&
                    string.Equals(tag?.GetType().Name, "ConfigurationManagerAttributes", StringComparison.Ordinal))
                {
                    string? dispName = tag!.GetType().GetField("DispName")?.GetValue(tag) as string;
                    if (!string.IsNullOrWhiteSpace(dispName))
                    {
                        attributeValue = dispName;
                    }
                }
            }

            return value ?? attributeValue;
        }

        private static string? ReadString(object? value, string propertyName)
        {
            return ReadProperty(value, propertyName) as string;
        }

        /// <summary>
        /// Any reflection failure, such as a throwing getter, yields null instead of propagating.
        /// </summary>
        private static object? ReadProperty(object? value, string propertyName)
        {
            try
            {
                if (value == null)
                {
                    return null;
                }

                return AccessTools.FirstProperty(value.GetType(), property => string.Equals(property.Name, propertyName, StringComparison.Ordinal))?.GetValue(value, null);
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Section tag whose public Section, DisplayName and Order properties can be found by
    /// reflection-based readers. DisplayName is looked up on every read.
    /// </summary>
    internal sealed class ConfigSectionTag
    {
        private readonly ModLocalizer _localizer;
        private readonly string _key;

        internal ConfigSectionTag(ModLocalizer localizer, string section, string key, int order)
        {
            _localizer = localizer;
            _key = key;
            Section = section;
            Order = order;
        }

        public string Section { get; }
        public string DisplayName => _localizer.GetLocalizedText(_key);
        public int? Order { get; }

        /// <summary>
        /// GetLocalizedText returns the key itself when nothing is found, so equality with _key
        /// signals a missing translation.
        /// </summary>
        internal bool TryGetDisplayName(out string displayName)
        {
            displayName = _localizer.GetLocalizedText(_key);
            return !string.Equals(displayName, _key, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Entry tag whose keys all derive from one base key: key.name, key.description and
    /// key.&lt;normalized value&gt;.
    /// </summary>
    internal sealed class ConfigEntryTag
    {
        private readonly ModLocalizer _localizer;
        private readonly string _key;

        internal ConfigEntryTag(ModLocalizer localizer, string key, int order, double? sliderStep = null)
        {
            _localizer = localizer;
            _key = key;
            Order = order;
            SliderStep = sliderStep;
        }

        public string DisplayName => _localizer.GetLocalizedText(_key + ".name");
        public string Description => _localizer.GetLocalizedText(_key + ".description");
        public int? Order { get; }
        public double? SliderStep { get; }

        internal bool TryGetText(string propertyName, [NotNullWhen(true)] out string? text)
        {
            // Any property name other than DisplayName maps to ".description".
            string suffix = string.Equals(propertyName, nameof(DisplayName), StringComparison.Ordinal) ? ".name" : ".description";
            string fullKey = _key + suffix;
            text = _localizer.GetLocalizedText(fullKey);
            return !string.Equals(text, fullKey, StringComparison.Ordinal);
        }

        /// <summary>
        /// Example: key "mod.mode" with enum value FastTravel looks up "mod.mode.fast_travel". It
        /// fails when the value normalizes to nothing or no translation exists.
        /// </summary>
        internal bool TryGetDisplayValue(object value, [NotNullWhen(true)] out string? displayValue)
        {
            displayValue = null;
            string valueKey = NormalizeValue(value);
            if (valueKey.Length == 0)
            {
                return false;
            }

            string fullKey = _key + "." + valueKey;
            string localizedValue = _localizer.GetLocalizedText(fullKey);
            if (string.Equals(localizedValue, fullKey, StringComparison.Ordinal))
            {
                return false;
            }

            displayValue = localizedValue;
            return true;
        }

        /// <summary>
        /// Lowercases the value, turns each run of non-alphanumeric characters into one underscore,
        /// inserts an underscore at lower-to-upper boundaries, then trims underscores. For example,
        /// "Very High!" becomes "very_high", 1.5 becomes "1_5", and "FastTravel" becomes
        /// "fast_travel".
        /// </summary>
        private static string NormalizeValue(object value)
        {
            string raw = Convert.ToString(value, CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(raw))
            {
                return string.Empty;
            }

            StringBuilder builder = new StringBuilder(raw.Length + 4);
            for (int i = 0; i < raw.Length; i++)
            {
                char current = raw[i];
                if (!char.IsLetterOrDigit(current))
                {
                    if (builder.Length > 0 && builder[builder.Length - 1] != '_')
                    {
                        builder.Append('_');
                    }

                    continue;
                }

                // Only a lowercase-to-uppercase step splits words, so "ABCDef" becomes "abcdef"
                // with no underscores.
                if (char.IsUpper(current) && i > 0 && char.IsLower(raw[i - 1]) && builder.Length > 0 && builder[builder.Length - 1] != '_')
                {
                    builder.Append('_');
                }

                builder.Append(char.ToLowerInvariant(current));
            }

            return builder.ToString().Trim('_');
        }
    }

}
