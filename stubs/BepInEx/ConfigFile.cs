// Stand-in for BepInEx (the plugin loader): a plugin's settings file. The file holds `[Section]`
// headers, `# comment` lines and `key = value` lines. A bound entry starts with the value the file
// holds for it (its default when none or unreadable); the file is written whole after every bind
// and every change, keeping values of keys nobody bound.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly object _lock = new object();
        private readonly Dictionary<string, ConfigEntryBase> _entries = new Dictionary<string, ConfigEntryBase>(StringComparer.Ordinal);
        private readonly List<string> _order = new List<string>();
        private readonly Dictionary<string, string> _orphans = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Unlike BepInEx, this stub has no saveOnInit argument and never writes the file when
        /// constructed.
        /// </summary>
        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            Reload();
        }

        public string ConfigFilePath { get; private set; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (string.IsNullOrEmpty(section) || string.IsNullOrEmpty(key)) throw new ArgumentException("Section and key must not be empty.");
            string id = Id(section, key);
            lock (_lock)
            {
                ConfigEntryBase existing;
                if (_entries.TryGetValue(id, out existing))
                {
                    ConfigEntry<T> same = existing as ConfigEntry<T>;
                    if (same == null) throw new ArgumentException("Setting " + id + " is already bound with type " + existing.SettingType.Name);
                    return same;
                }
                ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
                string raw;
                if (_orphans.TryGetValue(id, out raw))
                {
                    _orphans.Remove(id);
                    entry.SetFromText(raw);
                }
                _entries[id] = entry;
                _order.Add(id);
                Save();
                return entry;
            }
        }

        // Reads the file again: bound entries take the values it holds.
        public void Reload()
        {
            // Unlike BepInEx, no ConfigReloaded event is raised after a reload.
            lock (_lock)
            {
                _orphans.Clear();
                if (!File.Exists(ConfigFilePath)) return;
                string section = "";
                foreach (string line0 in File.ReadAllLines(ConfigFilePath))
                {
                    string line = line0.Trim();
                    if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                    if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    string id = Id(section, line.Substring(0, eq).Trim());
                    string value = line.Substring(eq + 1).Trim();
                    ConfigEntryBase entry;
                    if (_entries.TryGetValue(id, out entry)) entry.SetFromText(value);
                    else _orphans[id] = value;
                }
            }
        }

        public void Save()
        {
            lock (_lock)
            {
                // Sections in first-bound order; keys nobody bound follow in their own sections.
                List<string> sections = new List<string>();
                Dictionary<string, StringBuilder> bodies = new Dictionary<string, StringBuilder>(StringComparer.Ordinal);
                foreach (string id in _order)
                {
                    ConfigEntryBase e = _entries[id];
                    StringBuilder b = Body(e.Section, sections, bodies);
                    // BepInEx writes descriptions with ## and adds Setting type and Default value
                    // lines; this stub writes only # lines and a # Default line.
                    if (!string.IsNullOrEmpty(e.Description))
                        foreach (string d in e.Description.Replace("\r", "").Split('\n')) b.Append("# ").Append(d).Append('\n');
                    b.Append("# Default: ").Append(e.DefaultText()).Append('\n');
                    b.Append(e.Key).Append(" = ").Append(e.ValueText()).Append("\n\n");
                }
                foreach (KeyValuePair<string, string> kv in _orphans)
                {
                    int cut = kv.Key.IndexOf('\n');
                    Body(kv.Key.Substring(0, cut), sections, bodies).Append(kv.Key.Substring(cut + 1)).Append(" = ").Append(kv.Value).Append("\n\n");
                }
                StringBuilder all = new StringBuilder();
                foreach (string s in sections) all.Append('[').Append(s).Append("]\n\n").Append(bodies[s]);
                string dir = Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath));
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(ConfigFilePath, all.ToString(), new UTF8Encoding(false));
            }
        }

        internal void EntryChanged()
        {
            Save();
        }

        private static StringBuilder Body(string section, List<string> sections, Dictionary<string, StringBuilder> bodies)
        {
            StringBuilder b;
            if (!bodies.TryGetValue(section, out b))
            {
                b = new StringBuilder();
                bodies[section] = b;
                sections.Add(section);
            }
            return b;
        }

        private static string Id(string section, string key)
        {
            return section + "\n" + key;
        }
    }
}
