using BepInEx.Configuration;
using GraveyardKeeper2LocalizationAPI.Api;
using LazyBearTechnology;
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace GraveyardKeeper2LocalizationAPI.Tests
{
    // One class, so the tests run one at a time: LocalizationApi keeps static state.
    public sealed class JobTests
    {
        /// <summary>
        /// FastForward is the value whose label the settings-manager test expects under the text
        /// key "mode.fast_forward".
        /// </summary>
        private enum Mode
        {
            Normal,
            FastForward
        }

        private sealed class ConfigurationManagerAttributes
        {
            public string? DispName = "Attribute name";
        }

        /// <summary>
        /// A foreign tag whose Description property GetConfigDescription is expected to read in
        /// place of the plain description text.
        /// </summary>
        private sealed class OtherModTag
        {
            public string Description => "Other description";
        }

        /// <summary>
        /// Console.SetOut is process-wide, so the finally block puts the old writer back even when
        /// the action throws; in that case the exception propagates and nothing is returned.
        /// </summary>
        private static string Capture(Action action)
        {
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }

            return output.ToString();
        }

        private static string Start(string settings)
        {
            PlayerPrefs.SetString("settings", settings);
            // Awake is non-public, so it is found and invoked through reflection, as the engine
            // would call it; its log lines are captured for the caller.
            return Capture(() => typeof(GraveyardKeeper2LocalizationAPI).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(new GraveyardKeeper2LocalizationAPI(), null));
        }

        private static ModLocalizer Load(string json)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, json);
            // For hands back the same localizer for this GUID on every call, so each Load replaces
            // the texts loaded before it.
            ModLocalizer localizer = LocalizationApi.For("test.mod");
            localizer.RegisterJson(path);
            return localizer;
        }

        private static object? Read(object tag, string name)
        {
            // The tag types are not visible to the tests, so properties are read by name; a
            // missing property makes GetValue run on null and throw.
            return tag.GetType().GetProperty(name)!.GetValue(tag);
        }

        [Fact]
        public void Start_RestoresSavedLanguageAndLogs()
        {
            string output = Start("{\"language\": \"de\"}");

            Assert.Equal("de", LocalizationApi.CurrentLanguage);
            Assert.Contains("GraveyardKeeper2LocalizationAPI 1.0.1 initialized.", output);
        }

        [Fact]
        public void Start_KeepsLanguageWhenSavedOneIsMissingMalformedOrUnknown()
        {
            // Sets French first, so each later Start shows that an empty, keyless, malformed or
            // unknown saved language leaves the language from the earlier run in place.
            Start("{\"language\": \"fr\"}");
            foreach (string settings in new[] { "", "{\"volume\": 1}", "{language", "{\"language\": \"xx\"}" })
            {
                Start(settings);
                Assert.Equal("fr", LocalizationApi.CurrentLanguage);
            }
        }

        [Fact]
        public void LanguageChange_ReachesEveryHandlerAndLogsFailures()
        {
            Start("");
            string? received = null;
            // The throwing handler is added first, so receiving "ru" in the later handler proves
            // one failing handler does not stop the rest.
            Action<string> failing = code => throw new InvalidOperationException("broken mod");
            Action<string> recording = code => received = code;
            LocalizationApi.LanguageChanged += failing;
            LocalizationApi.LanguageChanged += recording;
            string output = Capture(() => GameSettings.ChangeLanguage("ru"));
            // The event is static, so the handlers are removed to keep them from firing in other
            // tests.
            LocalizationApi.LanguageChanged -= failing;
            LocalizationApi.LanguageChanged -= recording;

            Assert.Equal("ru", received);
            Assert.True(LocalizationApi.TryGetCurrentGameLanguage(out string? language));
            Assert.Equal("ru", language);
            Assert.Contains("Language change callback failed: System.InvalidOperationException: broken mod", output);
        }

        [Fact]
        public void LanguageChange_EmptyOrUnknownCodeGivesEnglish()
        {
            Start("");
            foreach (string code in new[] { "", "xx" })
            {
                // Switching to Japanese first makes sure English comes from the empty or unknown
                // code and not from the previous state.
                GameSettings.ChangeLanguage("ja");
                GameSettings.ChangeLanguage(code);
                Assert.Equal("en", LocalizationApi.CurrentLanguage);
            }
        }

        [Fact]
        public void For_GivesOneLocalizerPerGuidInAnyCase()
        {
            Assert.Same(LocalizationApi.For("Some.Mod"), LocalizationApi.For("some.MOD"));
            Assert.Throws<ArgumentException>(() => LocalizationApi.For(""));
            Assert.Throws<ArgumentException>(() => LocalizationApi.For("  "));
        }

        [Fact]
        public void RegisterJson_LoadsTextsInAnyCaseAndReplacesThem()
        {
            Start("");
            GameSettings.ChangeLanguage("de");
            // The current language is German, which is null in the file, so "speed.name" falls
            // back to the English "Speed.Name"; the case of the key does not matter.
            ModLocalizer localizer = Load("{\"en\": {\"Speed.Name\": \"Speed\"}, \"de\": null}");
            Assert.Equal("Speed", localizer.GetLocalizedText("speed.name"));

            // The second file replaces the first entirely: "speed.name" is gone and comes back as
            // the key, while "EN" counts as English.
            Load("{\"EN\": {\"other\": \"Other\"}}");
            Assert.Equal("speed.name", localizer.GetLocalizedText("speed.name"));
            Assert.Equal("Other", localizer.GetLocalizedText("OTHER"));
        }

        [Fact]
        public void RegisterJson_BadFileKeepsOldTexts()
        {
            ModLocalizer localizer = Load("{\"en\": {\"kept\": \"Kept\"}}");
            string path = Path.GetTempFileName();

            // Each failing call throws before any text is replaced, so "Kept" survives all four.
            Assert.Throws<ArgumentException>(() => localizer.RegisterJson(" "));
            Assert.Throws<FileNotFoundException>(() => localizer.RegisterJson(path + ".missing"));
            File.WriteAllText(path, "null");
            Assert.Throws<InvalidDataException>(() => localizer.RegisterJson(path));
            File.WriteAllText(path, "{\"de\": {\"kept\": \"Behalten\"}}");
            Assert.Throws<InvalidDataException>(() => localizer.RegisterJson(path));
            Assert.Equal("Kept", localizer.GetLocalizedText("kept"));

            // Without the English requirement the German-only file loads and replaces the English
            // texts, so the lookup falls back to the key.
            localizer.RegisterJson(path, requireDefaultLanguage: false);
            Assert.Equal("kept", localizer.GetLocalizedText("kept"));
        }

        [Fact]
        public void GetLocalizedText_TriesCurrentThenEnglishThenKey()
        {
            Start("");
            GameSettings.ChangeLanguage("de");
            ModLocalizer localizer = Load("{\"en\": {\"hello\": \"Hello {0}\", \"bye\": \"Bye\"}, \"de\": {\"hello\": \"Hallo {0}\"}}");

            // German has "hello", so its pattern is formatted with "Welt"; "bye" exists only in
            // English and "missing" nowhere, giving the key itself.
            Assert.Equal("Hallo Welt", localizer.GetLocalizedText("hello", "Welt"));
            Assert.Equal("Bye", localizer.GetLocalizedText("bye"));
            Assert.Equal("missing", localizer.GetLocalizedText("missing"));
        }

        [Fact]
        public void GetLocalizedText_BadPatternOrEmptyKey()
        {
            ModLocalizer localizer = Load("{\"en\": {\"bad\": \"{x} of {0}\", \"two\": \"{0} and {1}\"}}");

            // Both patterns fail to format, one with a named placeholder and one with too few
            // arguments, and each comes back unformatted instead of throwing.
            Assert.Equal("{x} of {0}", localizer.GetLocalizedText("bad", 1));
            Assert.Equal("{0} and {1}", localizer.GetLocalizedText("two", 1));
            Assert.Equal("", localizer.GetLocalizedText(""));
        }

        [Fact]
        public void Config_DescribesEntryWithTags()
        {
            Start("");
            GameSettings.ChangeLanguage("en");
            ModLocalizer localizer = Load("{\"en\": {\"speed.name\": \"Speed\", \"speed.description\": \"How fast\", \"general\": \"General\"}}");
            AcceptableValueRange<float> range = new AcceptableValueRange<float>(0f, 10f);

            // Tags[0] is the section tag built from "General", the "general" text and order 1;
            // Tags[1] is the entry tag with the "speed.name" and "speed.description" texts, order
            // 2 and slider step 0.5.
            ConfigDescription description = localizer.Config("speed", 2, "General", "general", 1, range, 0.5);
            object sectionTag = description.Tags[0];
            object entryTag = description.Tags[1];

            Assert.Equal("How fast", description.Description);
            Assert.Same(range, description.AcceptableValues);
            // Read returns object, so the values are cast to nullable types to compare the tuples.
            Assert.Equal(("General", "General", (int?)1), (Read(sectionTag, "Section"), Read(sectionTag, "DisplayName"), (int?)Read(sectionTag, "Order")));
            Assert.Equal(("Speed", "How fast", (int?)2, (double?)0.5), (Read(entryTag, "DisplayName"), Read(entryTag, "Description"), (int?)Read(entryTag, "Order"), (double?)Read(entryTag, "SliderStep")));
            // No "size.description" text exists, so the description is empty.
            Assert.Equal("", localizer.Config("size", 3, "General", "general", 1).Description);
        }

        [Fact]
        public void Config_RejectsEmptyKeysAndBadSliderSteps()
        {
            ModLocalizer localizer = LocalizationApi.For("test.mod");

            Assert.Throws<ArgumentException>(() => localizer.Config("", 0, "General", "general", 0));
            Assert.Throws<ArgumentException>(() => localizer.Config("speed", 0, " ", "general", 0));
            Assert.Throws<ArgumentException>(() => localizer.Config("speed", 0, "General", "", 0));
            // Zero, negative, NaN and infinite steps are each rejected as out of range.
            foreach (double step in new[] { 0, -1, double.NaN, double.PositiveInfinity })
            {
                Assert.Throws<ArgumentOutOfRangeException>(() => localizer.Config("speed", 0, "General", "general", 0, step));
            }
        }

        [Fact]
        public void SettingsManager_ShowsEntriesInCurrentLanguage()
        {
            Start("");
            GameSettings.ChangeLanguage("en");
            // German has the name and section but neither the description nor the value label,
            // which must come from English.
            ModLocalizer localizer = Load("{\"en\": {\"mode.name\": \"Mode\", \"mode.description\": \"Play mode\", \"mode.fast_forward\": \"Fast\", \"main\": \"Main\"}, \"de\": {\"mode.name\": \"Modus\", \"main\": \"Haupt\"}}");
            ConfigFile config = new ConfigFile();
            ConfigEntry<Mode> entry = config.Bind("Main", "Mode", Mode.FastForward, localizer.Config("mode", 0, "Main", "main", 0));

            // The entry was bound while English was current, so the German display name shows the
            // texts are looked up when read, not when bound.
            GameSettings.ChangeLanguage("de");

            Assert.Equal("Modus", LocalizationApi.GetConfigDisplayName(entry));
            Assert.Equal("Play mode", LocalizationApi.GetConfigDescription(entry));
            Assert.Equal("Haupt", LocalizationApi.GetConfigSection("Main", config));
            Assert.True(LocalizationApi.TryGetConfigDisplayValue(entry, Mode.FastForward, out string? label));
            Assert.Equal("Fast", label);
        }

        [Fact]
        public void SettingsManager_FallsBackAndReadsOtherTags()
        {
            // English has no texts, so name and section fall back to the entry key "Mode" and the
            // section name "Main", and no value label exists.
            ModLocalizer localizer = Load("{\"en\": {}}");
            ConfigFile config = new ConfigFile();
            ConfigEntry<Mode> ours = config.Bind("Main", "Mode", Mode.Normal, localizer.Config("mode", 0, "Main", "main", 0));
            ConfigEntry<int> other = config.Bind("Other", "Count", 1, new ConfigDescription("Plain text", null, new ConfigurationManagerAttributes(), new OtherModTag()));
            ConfigEntry<int> plain = config.Bind("Other", "Size", 1, new ConfigDescription("Plain text"));

            Assert.Equal("Mode", LocalizationApi.GetConfigDisplayName(ours));
            Assert.Equal("Attribute name", LocalizationApi.GetConfigDisplayName(other));
            Assert.Equal("Other description", LocalizationApi.GetConfigDescription(other));
            Assert.Equal("Plain text", LocalizationApi.GetConfigDescription(plain));
            Assert.Equal("Main", LocalizationApi.GetConfigSection("Main", config));
            Assert.False(LocalizationApi.TryGetConfigDisplayValue(ours, Mode.Normal, out _));
            // A null value or a null entry gives false instead of throwing.
            Assert.False(LocalizationApi.TryGetConfigDisplayValue(ours, null, out _));
            Assert.False(LocalizationApi.TryGetConfigDisplayValue(null, Mode.Normal, out _));
        }
    }
}
