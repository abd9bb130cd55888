// Stand-in for the localization mod (SunkenlandLocalizationAPI.Api): one localizer per plug-in
// GUID reading { "<language>": { "<key>": "<text>" } } JSON files, the current language with its
// change event, and the config-text look-ups in the localizer of the plug-in that owns the file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using BepInEx.Configuration;

namespace SunkenlandLocalizationAPI.Api
{
    public static class LocalizationApi
    {
        private static readonly Dictionary<string, ModLocalizer> Localizers = new Dictionary<string, ModLocalizer>(StringComparer.OrdinalIgnoreCase);
        private static string _currentLanguage = "en";

        public static event Action<string> LanguageChanged;

        public static string CurrentLanguage
        {
            get => _currentLanguage;
            set
            {
                _currentLanguage = value;
                LanguageChanged?.Invoke(value);
            }
        }

        /// <summary>A new start of the game: English, no localizers, no listeners.</summary>
        internal static void Reset()
        {
            Localizers.Clear();
            _currentLanguage = "en";
            LanguageChanged = null;
        }

        public static ModLocalizer For(string guid)
        {
            if (!Localizers.TryGetValue(guid, out var localizer)) Localizers[guid] = localizer = new ModLocalizer();
            return localizer;
        }

        public static string GetConfigSection(string section, ConfigFile file) =>
            Owner(file).TryGet("config." + section, out var text) ? text : section;

        public static string GetConfigDisplayName(ConfigEntryBase entry) =>
            Owner(entry.ConfigFile).TryGet($"config.{entry.Definition.Section}.{entry.Definition.Key}", out var text) ? text : entry.Definition.Key;

        public static bool TryGetConfigDisplayValue(ConfigEntryBase entry, object value, out string text) =>
            Owner(entry.ConfigFile).TryGet($"config.{entry.Definition.Section}.{entry.Definition.Key}.{value}", out text);

        private static ModLocalizer Owner(ConfigFile file) => For(file.OwnerMetadata?.GUID ?? string.Empty);
    }

    public sealed class ModLocalizer
    {
        private readonly Dictionary<string, Dictionary<string, string>> _texts = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        public void RegisterJson(string path)
        {
            var languages = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(path));
            foreach (var language in languages)
            {
                if (!_texts.TryGetValue(language.Key, out var texts)) _texts[language.Key] = texts = new Dictionary<string, string>();
                foreach (var pair in language.Value) texts[pair.Key] = pair.Value;
            }
        }

        /// <summary>The current language's text, else English, else the key; formatted with args.</summary>
        public string GetLocalizedText(string key, params object[] args)
        {
            var text = TryGet(key, out var found) ? found : key;
            return args == null || args.Length == 0 ? text : string.Format(text, args);
        }

        internal bool TryGet(string key, out string text)
        {
            text = null;
            return (_texts.TryGetValue(LocalizationApi.CurrentLanguage, out var texts) && texts.TryGetValue(key, out text))
                || (_texts.TryGetValue("en", out texts) && texts.TryGetValue(key, out text));
        }
    }
}
