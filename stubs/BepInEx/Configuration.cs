// Stands in for the BepInEx loader's configuration: entries bound to a real .cfg file, so values persist between runs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        /// <summary>Values read from the file, by section and key, as text; kept for keys nothing binds.</summary>
        private readonly Dictionary<(string Section, string Key), string> stored = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Load();
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// A key bound twice gives the same entry. A value stored in the file replaces the default
        /// (a value that does not parse keeps the default), and the file is saved with the entry.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            foreach (var existing in entries)
                if (existing.Section == section && existing.Key == key) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (stored.TryGetValue((section, key), out var text))
            {
                try { entry.Load((T)TomlConverter.Parse(text, typeof(T))); }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException) { }
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        private void Load()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int split = line.IndexOf('=');
                if (split > 0) stored[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
            }
        }

        /// <summary>Writes every bound entry, and every unbound key read from the file, grouped by section.</summary>
        public void Save()
        {
            foreach (var entry in entries) stored[(entry.Section, entry.Key)] = TomlConverter.ToText(entry.BoxedValue);
            var text = new StringBuilder();
            foreach (var section in stored.Keys.Select(k => k.Section).Distinct().OrderBy(s => s, StringComparer.Ordinal))
            {
                text.Append('[').Append(section).AppendLine("]").AppendLine();
                foreach (var pair in stored.Where(p => p.Key.Section == section))
                {
                    var entry = entries.FirstOrDefault(e => e.Section == section && e.Key == pair.Key.Key);
                    if (entry != null)
                    {
                        foreach (var line in (entry.Description?.Description ?? "").Split('\n').Where(l => l.Trim().Length > 0))
                            text.Append("## ").AppendLine(line.Trim());
                        text.Append("# Setting type: ").AppendLine(entry.SettingType.Name);
                        text.Append("# Default value: ").AppendLine(TomlConverter.ToText(entry.DefaultValue));
                        if (entry.Description?.AcceptableValues != null)
                            text.Append("# Acceptable value range: ").AppendLine(entry.Description.AcceptableValues.ToString());
                    }
                    text.Append(pair.Key.Key).Append(" = ").AppendLine(pair.Value).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(string section, string key, Type settingType, object defaultValue, ConfigDescription description)
        {
            Section = section;
            Key = key;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        internal string Section { get; }
        internal string Key { get; }
        internal Type SettingType { get; }
        internal object DefaultValue { get; }
        internal ConfigDescription Description { get; }
        internal abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(section, key, typeof(T), defaultValue, description)
        {
            this.file = file;
            value = Clamp(defaultValue);
        }

        /// <summary>Kept within the description's acceptable values; a change is saved to the file at once.</summary>
        public T Value
        {
            get => value;
            set
            {
                var next = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(this.value, next)) return;
                this.value = next;
                file.Save();
            }
        }

        internal override object BoxedValue => value;

        internal void Load(T stored) => value = Clamp(stored);

        private T Clamp(T candidate)
            => Description?.AcceptableValues == null ? candidate : (T)Description.AcceptableValues.Clamp(candidate);
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// This stub stores minValue and maxValue without comparing them, unlike BepInEx, which
        /// throws an ArgumentException unless minValue is lower than maxValue; here reversed bounds
        /// are kept, and Clamp checks MaxValue first.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        internal override object Clamp(object value)
        {
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            if (MinValue.CompareTo(value) > 0) return MinValue;
            return value;
        }

        public override string ToString() => $"From {MinValue} to {MaxValue}";
    }

    /// <summary>A main key with the modifier keys that must be held with it.</summary>
    public struct KeyboardShortcut
    {
        private readonly KeyCode[] modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            this.modifiers = modifiers ?? Array.Empty<KeyCode>();
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => modifiers ?? Array.Empty<KeyCode>();

        /// <summary>The .cfg form: the main key, then each modifier, joined by " + ", as in "Q + LeftAlt".</summary>
        public override string ToString() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

        internal static KeyboardShortcut Parse(string text)
        {
            var keys = text.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(part => (KeyCode)Enum.Parse(typeof(KeyCode), part.Trim(), true)).ToArray();
            return keys.Length == 0 ? new KeyboardShortcut(KeyCode.None) : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }

    /// <summary>The text form of setting values in the .cfg file.</summary>
    internal static class TomlConverter
    {
        /// <summary>
        /// This stub writes a string through Convert.ToString exactly as given, unlike BepInEx,
        /// which escapes backslashes and control characters such as line breaks before writing a
        /// string to the file.
        /// </summary>
        internal static string ToText(object value)
            => value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        internal static object Parse(string text, Type type)
        {
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
