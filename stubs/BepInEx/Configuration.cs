// Stand-in for BepInEx.Configuration: a config file that binds entries, saves them to its .cfg
// file and reads them back, entry definitions and descriptions, acceptable values, and the value
// converters (bool, string, numbers in invariant culture, enums, KeyCode, KeyboardShortcut).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Bind returns the entry already bound to a section and key, or creates one from the text the
    /// constructor read out of the .cfg file, then saves. Every later change passes through the
    /// acceptable values and saves again while SaveOnConfigSet is true. Converter turns values into
    /// that text and back.
    /// </summary>
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            // Section and key are taken as given, while BepInEx rejects null or padded names and
            // characters such as = and [ here.
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? string.Empty;
            AcceptableValues = acceptableValues;
            Tags = tags ?? Array.Empty<object>();
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        /// <summary>Returns the value to store, or throws when the value is refused.</summary>
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) { AcceptableValues = acceptableValues; }

        public T[] AcceptableValues { get; }

        /// <summary>
        /// A value outside the list throws here, while BepInEx's list returns its first acceptable
        /// value instead.
        /// </summary>
        public override object Clamp(object value) => AcceptableValues.Any(item => item.Equals((T)value))
            ? value
            : throw new ArgumentException($"{value} is not one of the acceptable values.");
    }

    public struct KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            Modifiers = modifiers;
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers { get; }
        public override string ToString() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers ?? Array.Empty<KeyCode>()));

        internal static KeyboardShortcut Parse(string text)
        {
            // Text that names no key code throws here, while BepInEx logs an error and gives an
            // empty shortcut instead.
            var keys = text.Split('+').Select(part => (KeyCode)Enum.Parse(typeof(KeyCode), part.Trim(), true)).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription(string.Empty);
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }

        /// <summary>A value of another type, or one the acceptable values refuse, throws.</summary>
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => Converter.ToText(BoxedValue, SettingType);

        /// <summary>Text that does not parse throws.</summary>
        public void SetSerializedValue(string value) => BoxedValue = Converter.FromText(value, SettingType);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _value = defaultValue;
        }

        public T Value
        {
            get => _value;
            set
            {
                var clamped = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
                if (Equals(_value, clamped)) return;
                _value = clamped;
                // No SettingChanged event is raised on a change, unlike BepInEx, which raises it
                // alongside this save.
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _stored = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath;
            OwnerMetadata = ownerMetadata;
            if (!File.Exists(configPath)) return;
            var section = string.Empty;
            foreach (var line in File.ReadAllLines(configPath).Select(l => l.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                    _stored[new ConfigDefinition(section, line.Substring(0, line.IndexOf('=')).Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        public string ConfigFilePath { get; }
        public BepInPlugin OwnerMetadata { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>A value already in the file wins over the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (_entries.FirstOrDefault(e => e.Definition.Equals(definition)) is ConfigEntry<T> existing) return existing;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            _entries.Add(entry);
            if (_stored.TryGetValue(definition, out var text))
            {
                try { entry.SetSerializedValue(text); }
                catch (Exception) { Console.WriteLine($"[Warning : BepInEx] Config value of {definition} could not be read: {text}"); }
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public ConfigEntryBase[] GetConfigEntries() => _entries.ToArray();

        public void Save()
        {
            var builder = new StringBuilder();
            foreach (var section in _entries.GroupBy(e => e.Definition.Section))
            {
                builder.Append('[').Append(section.Key).AppendLine("]").AppendLine();
                foreach (var entry in section)
                {
                    // Each entry gets only its description line, while BepInEx also writes the
                    // setting type, default value and acceptable values as comments.
                    if (entry.Description.Description.Length > 0) builder.Append("## ").AppendLine(entry.Description.Description);
                    builder.Append(entry.Definition.Key).Append(" = ").AppendLine(entry.GetSerializedValue()).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, builder.ToString());
        }
    }

    internal static class Converter
    {
        internal static string ToText(object value, Type type)
        {
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            return value is IFormattable formattable ? formattable.ToString(null, CultureInfo.InvariantCulture) : value?.ToString() ?? string.Empty;
        }

        internal static object FromText(string text, Type type)
        {
            // Strings are read exactly as written, while BepInEx unescapes backslashes and line
            // breaks that it escaped on save.
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text.Trim(), true);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Parse(text);
            return Convert.ChangeType(text.Trim(), type, CultureInfo.InvariantCulture);
        }
    }
}
