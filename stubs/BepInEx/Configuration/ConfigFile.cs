// Stand-in for the BepInEx mod loader's ConfigFile: the settings of one plug-in, read from and written to its .cfg file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }

        public ConfigEntryBase ChangedSetting { get; }
    }

    public class ConfigFile : IDictionary<ConfigDefinition, ConfigEntryBase>
    {
        internal static readonly ManualLogSource Log = Logger.CreateLogSource("BepInEx");

        private readonly object m_ioLock = new object();
        private readonly BepInPlugin m_owner;
        // Bound entries in bind order; the file is written section by section in this order.
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> m_entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly List<ConfigDefinition> m_order = new List<ConfigDefinition>();
        // Values the file holds for keys nothing has bound yet, in file order; a later Bind takes them.
        private readonly Dictionary<ConfigDefinition, string> m_orphans = new Dictionary<ConfigDefinition, string>();
        private readonly List<ConfigDefinition> m_orphanOrder = new List<ConfigDefinition>();
        private bool m_reloading;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null)
        {
        }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            m_owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        /// <summary>When on (the default), every Bind of a new setting and every changed value writes the file.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler ConfigReloaded;

        /// <summary>
        /// BepInEx also offers an indexer taking a section and a key; this stub has only the
        /// ConfigDefinition one.
        /// </summary>
        public ConfigEntryBase this[ConfigDefinition key]
        {
            get { lock (m_ioLock) return m_entries[key]; }
        }

        public int Count { get { lock (m_ioLock) return m_entries.Count; } }

        /// <summary>The definitions of the bound settings (a copy).</summary>
        public ICollection<ConfigDefinition> Keys { get { lock (m_ioLock) return m_order.ToList(); } }

        public ICollection<ConfigEntryBase> Values { get { lock (m_ioLock) return m_order.Select(d => m_entries[d]).ToList(); } }

        public bool ContainsKey(ConfigDefinition key) { lock (m_ioLock) return m_entries.ContainsKey(key); }

        /// <summary>Unbinds the setting; its value is gone from the file at the next save.</summary>
        public bool Remove(ConfigDefinition key)
        {
            lock (m_ioLock)
            {
                if (!m_entries.Remove(key)) return false;
                m_order.Remove(key);
                return true;
            }
        }

        public void Clear()
        {
            lock (m_ioLock)
            {
                m_entries.Clear();
                m_order.Clear();
            }
        }

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system.");
            lock (m_ioLock)
            {
                if (m_entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
                    return (ConfigEntry<T>)existing;

                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                m_entries[configDefinition] = entry;
                m_order.Add(configDefinition);

                if (m_orphans.TryGetValue(configDefinition, out string fileValue))
                {
                    m_orphans.Remove(configDefinition);
                    m_orphanOrder.Remove(configDefinition);
                    // Taken silently: a value read from the file is no change of the setting.
                    bool reloading = m_reloading;
                    m_reloading = true;
                    try { entry.SetSerializedValue(fileValue); }
                    finally { m_reloading = reloading; }
                }

                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        /// <summary>Reads the file again: bound settings take its values, the rest are kept as orphans.</summary>
        public void Reload()
        {
            lock (m_ioLock)
            {
                m_orphans.Clear();
                m_orphanOrder.Clear();
                bool reloading = m_reloading;
                m_reloading = true;
                try
                {
                    string section = "";
                    foreach (string raw in File.ReadAllLines(ConfigFilePath))
                    {
                        string line = raw.Trim();
                        if (line.Length > 0 && line[0] == '\uFEFF') line = line.Substring(1).Trim();
                        if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                        if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                        {
                            section = line.Substring(1, line.Length - 2);
                            continue;
                        }
                        int eq = line.IndexOf('=');
                        if (eq < 0) continue;
                        var definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                        string value = line.Substring(eq + 1).Trim();
                        if (m_entries.TryGetValue(definition, out ConfigEntryBase entry))
                        {
                            entry.SetSerializedValue(value);
                        }
                        else
                        {
                            if (!m_orphans.ContainsKey(definition)) m_orphanOrder.Add(definition);
                            m_orphans[definition] = value;
                        }
                    }
                }
                finally
                {
                    m_reloading = reloading;
                }
            }
            // An exception from a ConfigReloaded handler propagates out of Reload here, whereas
            // BepInEx catches and logs it for each handler.
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Writes the whole file: the header, then each section in sorted order with its bound settings and the orphaned values.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Save()
        {
            lock (m_ioLock)
            {
                string directory = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

                var sections = new SortedDictionary<string, List<KeyValuePair<ConfigDefinition, ConfigEntryBase>>>(StringComparer.Ordinal);
                foreach (ConfigDefinition definition in m_order.Concat(m_orphanOrder))
                {
                    if (!sections.TryGetValue(definition.Section, out var rows))
                        sections[definition.Section] = rows = new List<KeyValuePair<ConfigDefinition, ConfigEntryBase>>();
                    m_entries.TryGetValue(definition, out ConfigEntryBase entry);
                    rows.Add(new KeyValuePair<ConfigDefinition, ConfigEntryBase>(definition, entry));
                }

                var writer = new StringWriter { NewLine = "\n" };
                if (m_owner != null)
                {
                    writer.WriteLine("## Settings file was created by plugin " + m_owner.Name + " v" + m_owner.Version);
                    writer.WriteLine("## Plugin GUID: " + m_owner.GUID);
                    writer.WriteLine();
                }
                foreach (var section in sections)
                {
                    writer.WriteLine("[" + section.Key + "]");
                    writer.WriteLine();
                    foreach (var row in section.Value)
                    {
                        string value;
                        if (row.Value != null)
                        {
                            row.Value.WriteDescription(writer);
                            value = row.Value.GetSerializedValue();
                        }
                        else
                        {
                            value = m_orphans[row.Key];
                        }
                        writer.WriteLine(row.Key.Key + " = " + value);
                        writer.WriteLine();
                    }
                }
                File.WriteAllText(ConfigFilePath, writer.ToString(), new UTF8Encoding(false));
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            if (m_reloading) return;
            // Here handlers run before the save, and a throwing handler stops the later handlers
            // and the save; BepInEx saves first and catches and logs each handler's exception.
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntry));
            if (SaveOnConfigSet) Save();
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            List<KeyValuePair<ConfigDefinition, ConfigEntryBase>> pairs;
            lock (m_ioLock) pairs = m_order.Select(d => new KeyValuePair<ConfigDefinition, ConfigEntryBase>(d, m_entries[d])).ToList();
            return pairs.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        bool ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>.IsReadOnly => false;

        ConfigEntryBase IDictionary<ConfigDefinition, ConfigEntryBase>.this[ConfigDefinition key]
        {
            get => this[key];
            set => throw new InvalidOperationException("Directly setting a config entry is not supported; use Bind.");
        }

        void IDictionary<ConfigDefinition, ConfigEntryBase>.Add(ConfigDefinition key, ConfigEntryBase value) =>
            throw new InvalidOperationException("Directly adding a config entry is not supported; use Bind.");

        void ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>.Add(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) =>
            throw new InvalidOperationException("Directly adding a config entry is not supported; use Bind.");

        bool ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>.Contains(KeyValuePair<ConfigDefinition, ConfigEntryBase> item)
        {
            lock (m_ioLock) return m_entries.TryGetValue(item.Key, out ConfigEntryBase e) && ReferenceEquals(e, item.Value);
        }

        void ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>.CopyTo(KeyValuePair<ConfigDefinition, ConfigEntryBase>[] array, int arrayIndex)
        {
            lock (m_ioLock) ((ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)m_entries).CopyTo(array, arrayIndex);
        }

        bool ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>.Remove(KeyValuePair<ConfigDefinition, ConfigEntryBase> item)
        {
            lock (m_ioLock)
            {
                if (!m_entries.TryGetValue(item.Key, out ConfigEntryBase e) || !ReferenceEquals(e, item.Value)) return false;
            }
            return Remove(item.Key);
        }

        public bool TryGetValue(ConfigDefinition key, out ConfigEntryBase value)
        {
            lock (m_ioLock) return m_entries.TryGetValue(key, out value);
        }
    }
}
