// Stand-in for BepInEx's Configuration.ConfigFile (namespace BepInEx.Configuration). Plain working replacement written from src/'s use; not BepInEx's code.
// Reads an existing .cfg on construction ([section], key = value, # comments), keeps unbound keys in the
// non-public OrphanedEntries, and writes the whole file after each Bind and value set while SaveOnConfigSet is on.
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
        readonly BepInPlugin _owner;
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; }
        Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            SaveOnConfigSet = true;
            if (File.Exists(ConfigFilePath)) Read();
            else if (saveOnInit) Save();
        }

        /// <summary>
        /// Any T is accepted here, whereas BepInEx throws ArgumentException for types its TOML
        /// converter cannot handle.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var def = new ConfigDefinition(section, key);
            ConfigEntryBase existing;
            if (_entries.TryGetValue(def, out existing)) return (ConfigEntry<T>)existing;

            T value = defaultValue;
            string raw;
            if (OrphanedEntries.TryGetValue(def, out raw))
            {
                // Raw text goes through FromText with no string unescaping, while BepInEx's
                // converter unescapes strings. Text that fails to convert silently keeps the
                // default and is dropped from the orphans.
                try { value = (T)FromText(raw, typeof(T)); } catch (Exception) { value = defaultValue; }
                OrphanedEntries.Remove(def);
            }
            var entry = new ConfigEntry<T>(this, def, defaultValue, value, description);
            _entries[def] = entry;
            if (SaveOnConfigSet) Save();
            return entry;
        }

        // Every key of the file is an orphan until a Bind claims it.
        void Read()
        {
            string section = "";
            foreach (string line0 in File.ReadAllLines(ConfigFilePath, Encoding.UTF8))
            {
                string line = line0.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                OrphanedEntries[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>
        /// Writes without the I/O lock that BepInEx's Save takes, and without acceptable-values
        /// lines.
        /// </summary>
        public void Save()
        {
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var sb = new StringBuilder();
            if (_owner != null)
            {
                sb.AppendLine("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version);
                sb.AppendLine("## Plugin GUID: " + _owner.GUID);
                sb.AppendLine();
            }
            var defs = _entries.Keys.Concat(OrphanedEntries.Keys);
            foreach (var section in defs.Select(d => d.Section).Distinct().OrderBy(s => s, StringComparer.Ordinal))
            {
                sb.AppendLine("[" + section + "]");
                sb.AppendLine();
                foreach (var def in defs.Where(d => d.Section == section).OrderBy(d => d.Key, StringComparer.Ordinal))
                {
                    ConfigEntryBase e;
                    if (_entries.TryGetValue(def, out e))
                    {
                        if (!string.IsNullOrEmpty(e.Description))
                            foreach (string l in e.Description.Replace("\r", "").Split('\n'))
                                sb.AppendLine("## " + l);
                        sb.AppendLine("# Setting type: " + e.SettingType.Name);
                        sb.AppendLine("# Default value: " + ToText(e.DefaultValue));
                        sb.AppendLine(def.Key + " = " + ToText(e.BoxedValue));
                    }
                    else sb.AppendLine(def.Key + " = " + OrphanedEntries[def]);
                    sb.AppendLine();
                }
            }
            File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
        }

        /// <summary>
        /// Strings are written as they are, without the backslash escaping BepInEx applies.
        /// </summary>
        static string ToText(object value)
        {
            if (value is bool) return (bool)value ? "true" : "false";
            var f = value as IFormattable;
            if (f != null && !(value is Enum)) return f.ToString(null, CultureInfo.InvariantCulture);
            return value == null ? "" : value.ToString();
        }

        static object FromText(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
