/*
 * Stand-in for BepInEx's configuration: a ConfigFile binds typed entries to a .cfg file (sections,
 * "Key = value" lines, "## description" comments), loads the saved values when an entry is bound
 * and writes every entry back on Save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section = "";
        internal string Key = "";
        internal string Description = "";
        internal abstract string Serialized { get; }
        internal abstract void Parse(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(T defaultValue) { value = defaultValue; }

        public T Value
        {
            get => value;
            // Each set saves the file when SaveOnConfigSet is on, even if the value is unchanged.
            // BepInEx ignores a value equal to the current one and raises a SettingChanged event,
            // which this stub does not have.
            set
            {
                this.value = value;
                ConfigFile?.SaveIfAutomatic();
            }
        }

        internal ConfigFile ConfigFile;

        internal override string Serialized => Convert.ToString(value, CultureInfo.InvariantCulture);

        internal override void Parse(string text) =>
            value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
    }

    public sealed class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new();
        private readonly Dictionary<(string, string), string> saved = new();

        /// <summary>
        /// saveOnInit is ignored in this stub and nothing is written here. In BepInEx, true saves
        /// the file as soon as it is constructed.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            Reload();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var existing = entries.FirstOrDefault(entry => entry.Section == section && entry.Key == key);
            if(existing != null) return (ConfigEntry<T>)existing;
            var created = new ConfigEntry<T>(defaultValue) { Section = section, Key = key, Description = description };
            if(saved.TryGetValue((section, key), out var text))
            {
                try { created.Parse(text); }
                catch(FormatException) { }
            }
            created.ConfigFile = this;
            entries.Add(created);
            SaveIfAutomatic();
            return created;
        }

        public void Reload()
        {
            saved.Clear();
            if(!File.Exists(ConfigFilePath)) return;
            var section = "";
            foreach(var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if(line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1];
                else if(!line.StartsWith("#") && line.Contains('='))
                {
                    var split = line.IndexOf('=');
                    saved[(section, line[..split].Trim())] = line[(split + 1)..].Trim();
                }
            }
        }

        public void Save()
        {
            var builder = new StringBuilder();
            foreach(var group in entries.GroupBy(entry => entry.Section))
            {
                builder.Append('[').Append(group.Key).Append("]\n\n");
                foreach(var entry in group)
                    builder.Append("## ").Append(entry.Description).Append('\n')
                        .Append(entry.Key).Append(" = ").Append(entry.Serialized).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, builder.ToString());
        }

        internal void SaveIfAutomatic()
        {
            if(SaveOnConfigSet) Save();
        }
    }
}
