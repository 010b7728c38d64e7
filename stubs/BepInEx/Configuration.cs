/*
 * Stand-in for the loader's configuration: a file of [Section] groups with "## description"
 * comments and "Key = value" lines, read once when made. Bind takes the value read for its key
 * (the default when missing or unparsable), clamped to its range; the whole file is written again
 * on each Bind and each changed Value.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>Enumerates its entries in bind order.</summary>
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<string, string> _read = new Dictionary<string, string>();

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0) _read[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public string ConfigFilePath { get; }

        /// <summary>
        /// Binding a section and key that are already bound adds a second entry here, and Save
        /// writes it twice. Real BepInEx returns the existing entry instead.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            object read = null;
            if (_read.TryGetValue(section + "\n" + key, out string text))
            {
                try { read = typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true) : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (Exception) { }
            }
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), read is T v ? v : defaultValue, configDescription);
            _entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            var sb = new StringBuilder();
            foreach (var section in _entries.Select(e => e.Definition.Section).Distinct())
            {
                sb.Append('[').Append(section).Append("]\n");
                foreach (var e in _entries.Where(e => e.Definition.Section == section))
                {
                    sb.Append("## ").Append(e.Description.Description.Replace("\n", "\n## ")).Append('\n');
                    if (e.Description.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    sb.Append(e.Definition.Key).Append(" = ").Append(ConfigEntryBase.ToText(e.BoxedValue)).Append("\n\n");
                }
            }
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            return _entries.Select(e => new KeyValuePair<ConfigDefinition, ConfigEntryBase>(e.Definition, e)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// Definitions compare by reference here. BepInEx's ConfigDefinition compares by section and
    /// key.
    /// </summary>
    public class ConfigDefinition
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }

        public string Section { get; }
        public string Key { get; }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        /// <summary>The comment line written above the entry.</summary>
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _min, _max;

        public AcceptableValueRange(T minValue, T maxValue) { _min = minValue; _max = maxValue; }

        public override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(_min) < 0 ? _min : v.CompareTo(_max) > 0 ? _max : v;
        }

        public override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + ConfigEntryBase.ToText(_min) + " to " + ConfigEntryBase.ToText(_max);
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; protected set; }
        public ConfigDescription Description { get; protected set; }
        public abstract object BoxedValue { get; }

        /// <summary>Invariant text: enums by name, bools as true/false.</summary>
        internal static string ToText(object value)
        {
            return value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T value, ConfigDescription description)
        {
            _file = file;
            Definition = definition;
            Description = description;
            _value = Clamp(value);
        }

        public override object BoxedValue { get => Value; }

        /// <summary>Clamped to the range, if any; a changed value saves the file at once.</summary>
        public T Value
        {
            get { return _value; }
            set
            {
                value = Clamp(value);
                // Unlike BepInEx, whose entries raise SettingChanged when their value changes, a
                // change here only saves the file.
                if (Equals(value, _value)) return;
                _value = value;
                _file.Save();
            }
        }

        private T Clamp(T value) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
    }
}
