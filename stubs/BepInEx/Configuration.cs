// Small working replacement for BepInEx's settings file: a .cfg of [Section]s whose settings are written as
// "Key = Value" below their description, values in the invariant culture.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _fileValues = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        /// <summary>Reads the file when it exists, and writes it when saveOnInit is set.</summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            _path = configPath;
            if (File.Exists(_path))
            {
                string section = string.Empty;
                foreach (var raw in File.ReadAllLines(_path))
                {
                    var line = raw.Trim();
                    int equals = line.IndexOf('=');
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); }
                    else if (!line.StartsWith("#") && equals > 0) { _fileValues[section + "." + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim(); }
                }
            }
            if (saveOnInit) { Save(); }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>The entry holds the file's value when the key is there, else the default; the file then lists it.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T>(section, key, defaultValue, configDescription);
            string text;
            if (_fileValues.TryGetValue(section + "." + key, out text))
            {
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (Exception ex) when (ex is FormatException || ex is OverflowException) { }
            }
            // Binding the same key again adds a second entry, which Save then writes twice;
            // BepInEx instead returns the entry already bound to that key.
            _entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>Writes the current value of every bound setting.</summary>
        public void Save()
        {
            // Only bound settings are written, so a value in the file whose key is never bound is
            // lost at the next save, whereas BepInEx keeps such orphaned values.
            var text = new StringBuilder();
            foreach (var section in _entries.GroupBy(entry => entry.Section))
            {
                text.Append('[').Append(section.Key).AppendLine("]").AppendLine();
                foreach (var entry in section)
                {
                    text.Append("# ").AppendLine(entry.Description.Description);
                    text.Append(entry.Key).Append(" = ").AppendLine(entry.ValueText).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(string section, string key, ConfigDescription description) { Section = section; Key = key; Description = description; }

        public string Section { get; private set; }
        public string Key { get; private set; }
        public ConfigDescription Description { get; private set; }

        internal abstract string ValueText { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(string section, string key, T defaultValue, ConfigDescription description) : base(section, key, description) { Value = defaultValue; }

        /// <summary>Kept within the description's acceptable range, where it has one.</summary>
        public T Value
        {
            get { return _value; }
            // Setting Value here neither saves the file nor raises a change event, while BepInEx
            // does both by default.
            set { _value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value); }
        }

        internal override string ValueText
        {
            get { return _value is bool ? _value.ToString().ToLowerInvariant() : Convert.ToString(_value, CultureInfo.InvariantCulture); }
        }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }

        public string Description { get; private set; }
        public AcceptableValueBase AcceptableValues { get; private set; }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// There is no check that the minimum is below the maximum; BepInEx's range throws when it
        /// isn't.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

        public T MinValue { get; private set; }
        public T MaxValue { get; private set; }

        internal override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) { return MinValue; }
            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }
    }
}
