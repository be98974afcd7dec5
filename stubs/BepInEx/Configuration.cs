/*
 * Stand-in for BepInEx.Configuration: a config file of [Section] blocks with "Key = Value" lines.
 * The file is read when it is opened, so a value a user wrote there wins over the default; it is
 * written again, with every section, key, value and description, on each Bind and each change of a
 * value. Binding the same section and key again returns the same entry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string path;
        /// <summary>Values as read from the file, by section and key.</summary>
        private readonly Dictionary<(string, string), string> read = new Dictionary<(string, string), string>();
        private readonly Dictionary<(string, string), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && eq > 0)
                    read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (entries.TryGetValue((section, key), out var bound))
                return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (read.TryGetValue((section, key), out var text))
            {
                // Parsing goes through Convert.ChangeType, so text for an enum throws
                // InvalidCastException, which is not caught here; BepInEx parses enums with its
                // own TOML type converters.
                try { entry.value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            entries[(section, key)] = entry;
            Save();
            return entry;
        }

        /// <summary>
        /// Writes only the entries bound so far, so a key that was read from the file but never
        /// bound is dropped on the next save; BepInEx's ConfigFile keeps such orphaned entries and
        /// writes them back.
        /// </summary>
        public void Save()
        {
            var text = new StringBuilder();
            foreach (var section in entries.Values.GroupBy(e => e.Section))
            {
                text.Append('[').Append(section.Key).AppendLine("]").AppendLine();
                foreach (var e in section)
                {
                    text.AppendLine("## " + e.Description)
                        .AppendLine("# Default value: " + ConfigEntryBase.Write(e.DefaultValue))
                        .AppendLine(e.Key + " = " + ConfigEntryBase.Write(e.BoxedValue)).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            Save();
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        public abstract object DefaultValue { get; }
        public abstract object BoxedValue { get; }

        protected ConfigEntryBase(string section, string key, string description)
        {
            Section = section;
            Key = key;
            Description = description;
        }

        internal static string Write(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private readonly T defaultValue;
        internal T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(section, key, description)
        {
            this.file = file;
            this.defaultValue = defaultValue;
            value = defaultValue;
        }

        public override object DefaultValue => defaultValue;
        public override object BoxedValue => value;

        /// <summary>Setting a different value raises the file's SettingChanged and saves the file.</summary>
        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                file.OnSettingChanged(this);
            }
        }
    }

    public class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }

        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;
    }
}
