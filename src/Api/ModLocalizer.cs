/*
 * Holds one plugin's translations as tables of language, key and text loaded from a JSON file.
 * Keys resolve against LocalizationApi.CurrentLanguage, fall back to the default language, and
 * finally return the key itself. Config builds a BepInEx ConfigDescription whose description is
 * localized once at creation, while its tags resolve names and values later. For that reason
 * RegisterJson needs to run before Config for descriptions to be translated.
 */
using BepInEx.Configuration;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace GraveyardKeeper2LocalizationAPI.Api
{
    public sealed class ModLocalizer
    {
        /// <summary>
        /// Both levels ignore case: the outer dictionary by language code, and the inner ones
        /// because they come from IgnoreCaseDictionary.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, string>> _localizations = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        internal ModLocalizer()
        {
        }

        public void RegisterJson(string jsonPath)
        {
            RegisterJson(jsonPath, requireDefaultLanguage: true);
        }

        /// <summary>
        /// Expects JSON such as {"en": {"key": "text"}}. All validation happens before Clear, so a
        /// failing call keeps the old tables. Languages with blank codes or null tables are
        /// dropped, and the new data replaces earlier registrations instead of merging with them.
        /// </summary>
        public void RegisterJson(string jsonPath, bool requireDefaultLanguage)
        {
            if (string.IsNullOrWhiteSpace(jsonPath))
            {
                throw new ArgumentException("Localization file path cannot be empty.", nameof(jsonPath));
            }

            if (!File.Exists(jsonPath))
            {
                throw new FileNotFoundException("Localization file not found.", jsonPath);
            }

            string json = File.ReadAllText(jsonPath);
            IgnoreCaseDictionary<IgnoreCaseDictionary<string>?>? parsed = JsonConvert.DeserializeObject<IgnoreCaseDictionary<IgnoreCaseDictionary<string>?>>(json);
            // JSON whose content is the literal null deserializes to null and is rejected here.
            if (parsed == null)
            {
                throw new InvalidDataException("Localization JSON must contain an object.");
            }

            if (requireDefaultLanguage && !parsed.ContainsKey(LocalizationApi.DefaultLanguage))
            {
                throw new InvalidDataException($"Localization file must contain a {LocalizationApi.DefaultLanguage} section.");
            }

            _localizations.Clear();
            foreach (KeyValuePair<string, IgnoreCaseDictionary<string>?> language in parsed)
            {
                if (!string.IsNullOrWhiteSpace(language.Key) && language.Value != null)
                {
                    _localizations[language.Key] = language.Value;
                }
            }
        }

        /// <summary>
        /// Returns the key unchanged when neither language has it; the tags rely on this to detect
        /// missing translations. Args are applied with string.Format.
        /// </summary>
        public string GetLocalizedText(string key, params object[] args)
        {
            if (string.IsNullOrEmpty(key))
            {
                return string.Empty;
            }

            string language = LocalizationApi.CurrentLanguage;
            if (TryGetText(language, key, out string? text))
            {
                return Format(text!, args);
            }

            if (!string.Equals(language, LocalizationApi.DefaultLanguage, StringComparison.OrdinalIgnoreCase) &&
                TryGetText(LocalizationApi.DefaultLanguage, key, out text))
            {
                return Format(text!, args);
            }

            return key;
        }

        public ConfigDescription Config(string key, int entryOrder, string section, string sectionKey, int sectionOrder, AcceptableValueBase? acceptableValues = null)
        {
            return CreateConfig(key, entryOrder, section, sectionKey, sectionOrder, acceptableValues, null);
        }

        public ConfigDescription Config(string key, int entryOrder, string section, string sectionKey, int sectionOrder, double sliderStep)
        {
            return CreateConfig(key, entryOrder, section, sectionKey, sectionOrder, null, sliderStep);
        }

        public ConfigDescription Config(string key, int entryOrder, string section, string sectionKey, int sectionOrder, AcceptableValueBase? acceptableValues, double sliderStep)
        {
            return CreateConfig(key, entryOrder, section, sectionKey, sectionOrder, acceptableValues, sliderStep);
        }

        /// <summary>
        /// sliderStep must be positive and finite. An untranslated description becomes empty rather
        /// than the raw key.
        /// </summary>
        private ConfigDescription CreateConfig(string key, int entryOrder, string section, string sectionKey, int sectionOrder, AcceptableValueBase? acceptableValues, double? sliderStep)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                throw new ArgumentException("Localization key cannot be empty.", nameof(key));
            }

            if (string.IsNullOrWhiteSpace(section))
            {
                throw new ArgumentException("Config section cannot be empty.", nameof(section));
            }

            if (string.IsNullOrWhiteSpace(sectionKey))
            {
                throw new ArgumentException("Section localization key cannot be empty.", nameof(sectionKey));
            }

            if (sliderStep.HasValue && (sliderStep.Value <= 0 || double.IsNaN(sliderStep.Value) || double.IsInfinity(sliderStep.Value)))
            {
                throw new ArgumentOutOfRangeException(nameof(sliderStep));
            }

            string descriptionKey = key + ".description";
            string description = GetLocalizedText(descriptionKey);
            if (string.Equals(description, descriptionKey, StringComparison.Ordinal))
            {
                description = string.Empty;
            }

            return new ConfigDescription(
                description,
                acceptableValues,
                new ConfigSectionTag(this, section, sectionKey, sectionOrder),
                new ConfigEntryTag(this, key, entryOrder, sliderStep));
        }

        /// <summary>
        /// Returns false both when the language has no table and when the key is absent.
        /// </summary>
        private bool TryGetText(string language, string key, out string? text)
        {
            text = null;
            return _localizations.TryGetValue(language, out Dictionary<string, string>? values) && values.TryGetValue(key, out text);
        }

        /// <summary>
        /// A format error, e.g. "{2}" with one argument, returns the unformatted text.
        /// </summary>
        private static string Format(string text, object[] args)
        {
            if (args == null || args.Length == 0)
            {
                return text;
            }

            try
            {
                return string.Format(text, args);
            }
            catch (FormatException)
            {
                return text;
            }
        }

        private sealed class IgnoreCaseDictionary<TValue> : Dictionary<string, TValue>
        {
            public IgnoreCaseDictionary()
                : base(StringComparer.OrdinalIgnoreCase)
            {
            }
        }
    }
}
