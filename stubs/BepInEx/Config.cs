/*
 * Stands in for BepInEx's configuration: a ConfigFile reads and writes a .cfg file in BepInEx's
 * format ([Section], "#" comment lines, Key = Value). Bind makes a ConfigEntry (a saved value wins
 * over the default, a range clamps) and saves; values read but not bound stay in the non-public
 * OrphanedEntries and are written after the bound ones. bool, int, float and string values are
 * written in the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            _path = configPath;
            if (!File.Exists(_path))
            {
                if (saveOnInit) Save();
                return;
            }
            string section = "";
            foreach (string line in File.ReadAllLines(_path).Select(l => l.Trim()))
            {
                if (line.StartsWith('#')) continue;
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                else if (line.Split('=', 2) is [var key, var value])
                    OrphanedEntries[new ConfigDefinition(section, key.Trim())] = value.Trim();
            }
        }

        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new();

        public bool SaveOnConfigSet { get; set; } = true;
        public ICollection<ConfigDefinition> Keys => _entries.Keys;
        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];
        public bool ContainsKey(ConfigDefinition key) => _entries.ContainsKey(key);

        /// <summary>
        /// Unlike BepInEx, which throws ArgumentException when T is a type its converter does not
        /// support, this stub binds any T. A saved value of a type that Convert cannot change then
        /// throws when it is read.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var def = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(def, out ConfigEntryBase old)) return (ConfigEntry<T>)old;
            var entry = new ConfigEntry<T>(this, def, defaultValue, configDescription);
            _entries[def] = entry;
            if (OrphanedEntries.Remove(def, out string saved)) entry.SetSerializedValue(saved);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            var sb = new StringBuilder();
            var all = _entries.Select(kv => (kv.Key, kv.Value, kv.Value.GetSerializedValue()))
                .Concat(OrphanedEntries.Select(kv => (kv.Key, (ConfigEntryBase)null, kv.Value)));
            foreach (var section in all.GroupBy(x => x.Key.Section).OrderBy(g => g.Key))
            {
                sb.AppendLine($"[{section.Key}]");
                foreach (var (def, entry, value) in section)
                {
                    sb.AppendLine();
                    entry?.WriteDescription(sb);
                    sb.AppendLine($"{def.Key} = {value}");
                }
                sb.AppendLine();
            }
            File.WriteAllText(_path, sb.ToString());
        }
    }

    // A record, for equality by section and key.
    public sealed record ConfigDefinition
    {
        /// <summary>
        /// BepInEx's ConfigDefinition throws ArgumentException when the section or key contains
        /// characters such as = or a line break. This stub accepts any text, so such a key is
        /// written to the file as it is and cannot be read back as the same entry.
        /// </summary>
        public ConfigDefinition(string section, string key) => (Section, Key) = (section, key);

        public string Section { get; }
        public string Key { get; }
    }

    public class ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
    {
        public string Description { get; } = description;
        public AcceptableValueBase AcceptableValues { get; } = acceptableValues;
        public object[] Tags { get; } = tags;
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; } = minValue;
        public T MaxValue { get; } = maxValue;

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToDescriptionString() =>
            string.Create(CultureInfo.InvariantCulture, $"# Acceptable value range: From {MinValue} to {MaxValue}");
    }

    public abstract class ConfigEntryBase(ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
    {
        public ConfigDefinition Definition { get; } = definition;
        public ConfigDescription Description { get; } = configDescription ?? new ConfigDescription("");
        public Type SettingType { get; } = settingType;
        public object DefaultValue { get; } = defaultValue;
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => Serialize(BoxedValue);

        // Parses like a value read from the file; text that does not parse leaves the value.
        public void SetSerializedValue(string value)
        {
            // When a value cannot be parsed, BepInEx catches the failure and logs a warning naming
            // the setting. This stub logs nothing, and any exception other than these two (such as
            // InvalidCastException) propagates.
            try
            {
                BoxedValue = SettingType == typeof(string)
                    ? Regex.Replace(value, @"\\(.)", m => m.Groups[1].Value switch { "n" => "\n", "r" => "\r", "t" => "\t", var c => c })
                    : Convert.ChangeType(value, SettingType, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException or OverflowException) { }
        }

        internal void WriteDescription(StringBuilder sb)
        {
            if (!string.IsNullOrEmpty(Description.Description)) sb.AppendLine("## " + Description.Description.Replace("\n", "\n## "));
            sb.AppendLine("# Setting type: " + SettingType.Name);
            sb.AppendLine("# Default value: " + Serialize(DefaultValue));
            if (Description.AcceptableValues != null) sb.AppendLine(Description.AcceptableValues.ToDescriptionString());
        }

        // Strings are escaped so that each value stays on its one line.
        private static string Serialize(object value) => value switch
        {
            bool b => b ? "true" : "false",
            string s => s.Replace("\\", @"\\").Replace("\n", @"\n").Replace("\r", @"\r").Replace("\t", @"\t"),
            _ => Convert.ToString(value, CultureInfo.InvariantCulture),
        };
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(definition, typeof(T), defaultValue, configDescription)
        {
            _file = configFile;
            _value = Clamp(defaultValue);
        }

        // Clamped, and saved with the file when the file saves on every set.
        public T Value
        {
            get => _value;
            set
            {
                value = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                if (_file.SaveOnConfigSet) _file.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        private T Clamp(T value) => Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
    }
}
