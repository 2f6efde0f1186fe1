// Stand-in for the BepInEx mod loader (BepInEx.Configuration): settings bound to a .cfg text file.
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
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        // Values read from the file and not bound yet; they are written back so they are kept.
        readonly Dictionary<(string, string), string> stored = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath) // host: also usable on its own
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                if (line[0] == '[' && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) stored[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public string ConfigFilePath { get; }

        /// <summary>
        /// BepInEx's own indexer throws for a key that is not bound.
        /// </summary>
        public ConfigEntryBase this[string section, string key] => entries.Find(e => e.Definition.Section == section && e.Definition.Key == key); // host: null when not bound

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description, null));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // A key already bound with a different type gets a second entry here, where BepInEx
            // throws.
            if (this[section, key] is ConfigEntry<T> bound) return bound;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            if (stored.TryGetValue((section, key), out string text))
            {
                stored.Remove((section, key));
                try { entry.Load((T)ConfigEntryBase.Parse(text, typeof(T))); }
                catch (Exception) { } // an unreadable stored value leaves the default
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var rows = entries.Select(e => (e.Definition.Section, e.Definition.Key, e.Description.Description, Value: e.GetSerializedValue()))
                .Concat(stored.Select(s => (Section: s.Key.Item1, Key: s.Key.Item2, Description: (string)null, s.Value)));
            var text = new StringBuilder();
            foreach (var section in rows.GroupBy(r => r.Section))
            {
                text.Append('[').Append(section.Key).Append("]\n\n");
                foreach (var r in section)
                {
                    // The description is the only comment, after "# ", whereas BepInEx writes it
                    // after "## " and adds the setting type and default value.
                    if (!string.IsNullOrEmpty(r.Description)) text.Append("# ").Append(r.Description.Replace("\n", "\n# ")).Append('\n');
                    text.Append(r.Key).Append(" = ").Append(r.Value).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues) { Description = description; AcceptableValues = acceptableValues; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// Unlike BepInEx, a maximum below the minimum is not rejected.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, ConfigDescription description)
        { ConfigFile = file; Definition = definition; SettingType = settingType; Description = description; }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public abstract object BoxedValue { get; set; }
        public string GetSerializedValue() => BoxedValue is bool b ? (b ? "true" : "false") : BoxedValue is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : BoxedValue.ToString();
        public void SetSerializedValue(string value) => BoxedValue = Parse(value, SettingType); // host: `set SECTION/KEY VALUE`

        /// <summary>
        /// Convert.ChangeType cannot turn text into an enum, so enum settings fail to parse here
        /// (Bind keeps the default), while BepInEx's converter reads them.
        /// </summary>
        internal static object Parse(string text, Type type) =>
            type == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(text) : Convert.ChangeType(text.Trim(), type, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), description) { value = Clamp(defaultValue); }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => value;
            set
            {
                value = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get => value; set => Value = (T)value; }

        internal void Load(T stored) => value = Clamp(stored);

        T Clamp(T v) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(v) : v;
    }

    /// <summary>
    /// Only a main key is kept, without modifiers, and Deserialize throws on bad text, where
    /// BepInEx reads keys joined by "+" and returns an empty shortcut.
    /// </summary>
    public struct KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey) { MainKey = mainKey; }
        public KeyCode MainKey { get; }
        public bool IsDown() => Input.GetKeyDown(MainKey);
        public override string ToString() => MainKey.ToString();
        public static KeyboardShortcut Deserialize(string text) => new KeyboardShortcut((KeyCode)Enum.Parse(typeof(KeyCode), text.Trim(), true));
    }
}
