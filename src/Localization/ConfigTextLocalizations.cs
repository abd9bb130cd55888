/*
 * Builds one JSON translation file for the config texts of each given mod under the BepInEx config
 * folder, and serves the translated strings back. Prepare has to run first. For each mod it
 * gathers default texts from the mod's config entries and adds any missing keys to the block for
 * the current language. It rewrites the file when needed, registers it with a per-GUID localizer
 * and caches a ConfigTextLocalization. Later lookups go through Get, which returns null for mods
 * that failed to load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using GraveyardKeeper2LocalizationAPI.Api;
using Newtonsoft.Json;
using ModSettingsMenu.Configuration;
using UnityEngine;

namespace ModSettingsMenu.Localization;

internal static class ConfigTextLocalizations
{
    /// <summary>
    /// Language codes mapped to names, which are written as a comment after that language's
    /// property in the JSON; codes not listed here get no comment.
    /// </summary>
    private static readonly Dictionary<string, string> Languages = new()
    {
        ["en"] = "English",
        ["de"] = "German",
        ["fr"] = "French",
        ["pt-br"] = "Portuguese (Brazil)",
        ["es"] = "Spanish",
        ["ru"] = "Russian",
        ["pl"] = "Polish",
        ["ja"] = "Japanese",
        ["zh_cn"] = "Chinese (Simplified)",
        ["ko"] = "Korean",
        ["tr"] = "Turkish"
    };
    /// <summary>
    /// Filled by Prepare and keyed by plugin GUID, ignoring case; cleared at the start of each
    /// Prepare.
    /// </summary>
    private static readonly Dictionary<string, ConfigTextLocalization> Items = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Written at the top of every file; a file whose text lacks it is rewritten.
    /// </summary>
    private const string FileComment = "ModSettingsMenu config translations";

    public static void Prepare(IReadOnlyList<ModConfig> mods)
    {
        Items.Clear();
        string directory = Path.Combine(Paths.ConfigPath, "ModSettingsMenu.Localization");
        // If the folder can't be created, no mod is loaded and Items stays empty.
        try { Directory.CreateDirectory(directory); }
        catch (Exception ex) { ModSettingsMenu.Log?.LogError($"Failed to create config localization directory: {ex}"); return; }

        foreach (var mod in mods)
        {
            string guid = mod.Info.Metadata.GUID;
            // The GUID is escaped so its characters stay within one file name, e.g. "a b" becomes
            // "a%20b.json".
            string path = Path.Combine(directory, Uri.EscapeDataString(guid) + ".json");
            try
            {
                Dictionary<string, string> source = GetSource(mod);
                string text = File.Exists(path) ? File.ReadAllText(path) : string.Empty;
                // A missing file starts as an empty object, while a file holding the literal null
                // deserializes to null and is rejected below.
                Dictionary<string, Dictionary<string, string>> data = File.Exists(path)
                    ? JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(text)
                    : new Dictionary<string, Dictionary<string, string>>();
                if (data == null) throw new InvalidDataException("Localization JSON must contain an object.");
                bool changed = AddMissing(data, LocalizationApi.CurrentLanguage, source);
                string note = I18n.Text("config.language_note");
                // Rewrites when keys were added or when either header comment is absent, e.g. when
                // the note's translated text no longer matches the file.
                if (changed || !text.Contains(FileComment) || !text.Contains("/*" + note + "*/"))
                    File.WriteAllText(path, WriteJson(data), new System.Text.UTF8Encoding(false));
                // Each mod gets its own localizer id, ending in its GUID.
                ModLocalizer localizer = LocalizationApi.For("IxtaVex.GraveyardKeeper2.ModSettingsMenu.config." + guid);
                localizer.RegisterJson(path, false);
                Items[guid] = new ConfigTextLocalization(localizer, data);
            }
            catch (Exception ex) { ModSettingsMenu.Log?.LogError($"Failed to load config localization for {guid}: {ex}"); }
        }
    }

    /// <summary>
    /// A null mod, or one that Prepare did not load, yields null.
    /// </summary>
    public static ConfigTextLocalization? Get(ModConfig? mod) => mod == null ? null : Items.TryGetValue(mod.Info.Metadata.GUID, out ConfigTextLocalization? value) ? value : null;

    /// <summary>
    /// Produces indented JSON preceded by the fixed header comment and the translated note, with
    /// each known language tagged by its display name; the result ends with a newline.
    /// </summary>
    private static string WriteJson(Dictionary<string, Dictionary<string, string>> data)
    {
        using StringWriter output = new();
        using JsonTextWriter writer = new(output) { Formatting = Formatting.Indented };
        writer.WriteComment(FileComment);
        writer.WriteWhitespace(Environment.NewLine);
        writer.WriteComment(I18n.Text("config.language_note"));
        writer.WriteWhitespace(Environment.NewLine);
        writer.WriteStartObject();
        JsonSerializer serializer = new();
        foreach (KeyValuePair<string, Dictionary<string, string>> language in data)
        {
            writer.WritePropertyName(language.Key);
            if (Languages.TryGetValue(language.Key, out string? comment)) writer.WriteComment(comment);
            serializer.Serialize(writer, language.Value);
        }
        writer.WriteEndObject();
        writer.Flush();
        return output + Environment.NewLine;
    }

    /// <summary>
    /// Ensures data has a block for language and copies in each source key it lacks, never
    /// overwriting existing translations; returns true if anything changed, e.g. {"en":{...}} with
    /// current language "de" gains a full "de" block.
    /// </summary>
    private static bool AddMissing(Dictionary<string, Dictionary<string, string>> data, string language, Dictionary<string, string> source)
    {
        bool changed = false;
        // A language mapped to JSON null is treated as missing and replaced.
        if (!data.TryGetValue(language, out Dictionary<string, string>? values) || values == null)
        {
            values = new Dictionary<string, string>();
            data[language] = values;
            changed = true;
        }
        foreach (KeyValuePair<string, string> item in source)
            if (!values.ContainsKey(item.Key)) { values[item.Key] = item.Value; changed = true; }
        return changed;
    }

    /// <summary>
    /// Collects the default text for each key: mod name, sections, entry names, non-blank
    /// descriptions and listed values. Texts the localization API supplies are preferred; otherwise
    /// raw config names or formatted values are used. A section shared by several entries just
    /// rewrites the same key.
    /// </summary>
    private static Dictionary<string, string> GetSource(ModConfig mod)
    {
        Dictionary<string, string> source = new(StringComparer.Ordinal);
        source[ConfigTextLocalization.ModNameKey] = GetModName(mod);
        foreach (ConfigEntryBase entry in mod.ConfigFile.GetConfigEntries())
        {
            string section = entry.Definition.Section;
            source[ConfigTextLocalization.SectionKey(section)] = LocalizationApi.GetConfigSection(section, mod.ConfigFile) ?? section;
            source[ConfigTextLocalization.NameKey(entry)] = LocalizationApi.GetConfigDisplayName(entry) ?? entry.Definition.Key;
            string? description = LocalizationApi.GetConfigDescription(entry);
            if (!string.IsNullOrWhiteSpace(description)) source[ConfigTextLocalization.DescriptionKey(entry)] = description;
            foreach (object value in GetValues(entry))
            {
                string local = LocalizationApi.TryGetConfigDisplayValue(entry, value, out string text) ? text : ConfigValues.FormatValue(value);
                source[ConfigTextLocalization.ValueKey(entry, value)] = local;
            }
        }
        return source;
    }

    public static string GetModName(ModConfig mod) => mod.Registration?.GetName() is string name && !string.IsNullOrWhiteSpace(name) ? name : mod.Info.Metadata.Name;

    /// <summary>
    /// Keybinds and bools get no value keys; enums list every member; other types list their
    /// acceptable values when those can be read, else nothing.
    /// </summary>
    private static IEnumerable<object> GetValues(ConfigEntryBase entry)
    {
        if (IsKeybind(entry) || entry.SettingType == typeof(bool)) return [];
        if (entry.SettingType.IsEnum) return Enum.GetValues(entry.SettingType).Cast<object>();
        return ConfigValues.TryGetAcceptableValues(entry.Description?.AcceptableValues, out IReadOnlyList<object> values) ? values : [];
    }

    private static bool IsKeybind(ConfigEntryBase entry) => entry.SettingType == typeof(KeyCode) || entry.SettingType == typeof(KeyboardShortcut);
}

/// <summary>
/// Holds one mod's parsed translation data and localizer, and builds the dotted keys under which
/// its texts are stored.
/// </summary>
internal sealed class ConfigTextLocalization
{
    public const string ModNameKey = "mod.name";
    private readonly ModLocalizer _localizer;
    private readonly Dictionary<string, Dictionary<string, string>> _data;
    public ConfigTextLocalization(ModLocalizer localizer, Dictionary<string, Dictionary<string, string>> data) { _localizer = localizer; _data = data; }
    public string? GetSection(string section) => Get(SectionKey(section));
    public string? GetModName() => Get(ModNameKey);
    public string? GetName(ConfigEntryBase entry) => Get(NameKey(entry));
    public string? GetDescription(ConfigEntryBase entry) => Get(DescriptionKey(entry));
    public IEnumerable<string> GetSearchText(ConfigEntryBase entry)
    {
        // Search matches name, description and section text in every language in the file, not
        // only the current one.
        string[] keys = [NameKey(entry), DescriptionKey(entry), SectionKey(entry.Definition.Section)];
        foreach (Dictionary<string, string> language in _data.Values)
            if (language != null)
                foreach (string key in keys)
                    if (language.TryGetValue(key, out string? text)) yield return text;
    }
    /// <summary>
    /// Bools never get a value translation, in line with GetValues writing no keys for them.
    /// </summary>
    public string? GetValue(ConfigEntryBase entry, object? value) => entry.SettingType == typeof(bool) ? null : Get(ValueKey(entry, value));
    public static string SectionKey(string section) => "section." + Escape(section);
    public static string NameKey(ConfigEntryBase entry) => EntryKey(entry) + ".name";
    public static string DescriptionKey(ConfigEntryBase entry) => EntryKey(entry) + ".description";
    public static string ValueKey(ConfigEntryBase entry, object? value) => EntryKey(entry) + ".value." + Escape(ConfigValues.FormatValue(value));
    /// <summary>
    /// Returns the localizer's text only when the current language's block has a non-blank value
    /// for key; otherwise null, so callers fall back to their own text.
    /// </summary>
    private string? Get(string key)
    {
        string language = LocalizationApi.CurrentLanguage;
        return _data.TryGetValue(language, out Dictionary<string, string>? values) && values != null && values.TryGetValue(key, out string? text) && !string.IsNullOrWhiteSpace(text) ? _localizer.GetLocalizedText(key) : null;
    }
    /// <summary>
    /// e.g. section "General" with key "Max.Speed" gives "entry.General.Max%2ESpeed".
    /// </summary>
    private static string EntryKey(ConfigEntryBase entry) => "entry." + Escape(entry.Definition.Section) + "." + Escape(entry.Definition.Key);
    /// <summary>
    /// "%" is escaped before "." so that text already holding "%2E" stays distinct from an escaped
    /// dot: "a.b" gives "a%2Eb" while "a%2Eb" gives "a%252Eb".
    /// </summary>
    private static string Escape(string? text) => (text ?? string.Empty).Replace("%", "%25").Replace(".", "%2E");
}
