// Stand-in for BepInEx.Configuration's ConfigFile, ConfigDefinition and ConfigDescription: binds entries, reads the
// saved value of each key from its .cfg file at bind (values of keys not bound yet are kept and written back), saves
// in the BepInEx layout ([Section], ## description, # Setting type, # Default value, Key = value) whenever a value is
// set while SaveOnConfigSet is on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        private static readonly char[] InvalidChars = { '=', '\n', '\t', '\\', '"', '\'', '[', ']' };

        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            Check(section, nameof(section));
            Check(key, nameof(key));
            Section = section;
            Key = key;
        }

        private static void Check(string value, string name)
        {
            if (value == null) throw new ArgumentNullException(name);
            if (value.Trim() != value) throw new ArgumentException("Cannot use whitespace at the start or end of a config " + name, name);
            if (value.IndexOfAny(InvalidChars) >= 0) throw new ArgumentException("Cannot use any of the characters = \\n \\t \\ \" ' [ ] in a config " + name + ": " + value, name);
        }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section.GetHashCode() * 397) ^ Key.GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    /// <summary>
    /// Holds only the text in this stub; BepInEx's ConfigDescription also takes acceptable values
    /// and tags.
    /// </summary>
    public class ConfigDescription
    {
        public static ConfigDescription Empty { get; } = new ConfigDescription("");

        public string Description { get; }

        public ConfigDescription(string description)
        {
            Description = description ?? "";
        }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
    }

    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin _owner;
        private bool _reloading;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public ConfigEntryBase this[string section, string key] => _entries[new ConfigDefinition(section, key)];

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath ?? throw new ArgumentNullException(nameof(configPath)));
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
            => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException($"Type {typeof(T)} is not supported by the config system. Supported types: {string.Join(", ", TomlTypeConverter.GetSupportedTypes().Select(t => t.Name))}");
            if (_entries.TryGetValue(configDefinition, out var existing))
                return existing as ConfigEntry<T> ?? throw new ArgumentException($"The setting {configDefinition} is already bound with type {existing.SettingType.Name}");

            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            _entries[configDefinition] = entry;
            if (_orphans.TryGetValue(configDefinition, out string saved))
            {
                _orphans.Remove(configDefinition);
                entry.LoadSerializedValue(saved);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>
        /// Nothing is raised after a reload here; BepInEx's ConfigFile raises ConfigReloaded.
        /// </summary>
        public void Reload()
        {
            var values = new List<KeyValuePair<ConfigDefinition, string>>();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                try { values.Add(new KeyValuePair<ConfigDefinition, string>(new ConfigDefinition(section, line.Substring(0, eq).Trim()), line.Substring(eq + 1).Trim())); }
                catch (ArgumentException) { }
            }

            _orphans.Clear();
            _reloading = true;
            try
            {
                foreach (var pair in values)
                {
                    if (_entries.TryGetValue(pair.Key, out var entry)) entry.SetSerializedValue(pair.Value);
                    else _orphans[pair.Key] = pair.Value;
                }
            }
            finally { _reloading = false; }
        }

        public void Save()
        {
            var sb = new StringBuilder();
            if (_owner != null)
                sb.Append("## Settings file was created by plugin ").Append(_owner.Name).Append(" v").Append(_owner.Version).AppendLine()
                  .Append("## Plugin GUID: ").Append(_owner.GUID).AppendLine().AppendLine();

            var all = _entries.Keys.Concat(_orphans.Keys);
            foreach (var group in all.GroupBy(d => d.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(group.Key).Append(']').AppendLine().AppendLine();
                foreach (var def in group.OrderBy(d => d.Key, StringComparer.Ordinal))
                {
                    if (_entries.TryGetValue(def, out var entry))
                    {
                        entry.WriteDescription(sb);
                        sb.Append(def.Key).Append(" = ").Append(entry.GetSerializedValue()).AppendLine().AppendLine();
                    }
                    else sb.Append(def.Key).Append(" = ").Append(_orphans[def]).AppendLine().AppendLine();
                }
            }

            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            if (SaveOnConfigSet && !_reloading) Save();
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => _entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
