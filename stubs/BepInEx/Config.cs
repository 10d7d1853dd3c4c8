// Stand-in for the BepInEx loader's settings (BepInEx.Configuration): a plain .cfg text file of
// [Section] headers, "## description" comments and "Key = Value" lines, with typed entries.
// Written from the plugin's calls; not the real loader.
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
        internal ConfigEntryBase(ConfigFile file, string section, string key, string description)
        { ConfigFile = file; Section = section; Key = key; Description = description ?? ""; }
        internal ConfigFile ConfigFile { get; }
        internal string Section { get; }
        internal string Key { get; }
        internal string Description { get; }
        internal abstract Type SettingType { get; }
        internal abstract object BoxedValue { get; set; }
        internal abstract void Load(object stored);

        internal static string Write(object value) => value switch
        {
            null => "",
            string s => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r"),
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };
        internal static bool TryRead(string text, Type type, out object value)
        {
            value = null; text = text?.Trim() ?? "";
            try
            {
                if (type == typeof(string)) value = text.Replace("\\r", "\r").Replace("\\n", "\n").Replace("\\\\", "\\");
                else if (type == typeof(bool)) value = bool.Parse(text);
                else if (type.IsEnum) value = Enum.Parse(type, text, true);
                else value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException || e is InvalidCastException) { return false; }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(file, section, key, description) { value = defaultValue; }
        internal override Type SettingType => typeof(T);
        public event EventHandler SettingChanged;
        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
                // Only this entry's event is raised here. BepInEx also raises the file-level
                // SettingChanged event, which this stub lacks.
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        internal override object BoxedValue { get => value; set => Value = (T)value; }
        internal override void Load(object stored) => value = (T)stored;
    }

    public class ConfigFile
    {
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        // Values read from the file, kept (and written back) even when nothing binds them.
        readonly Dictionary<(string, string), string> stored = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            Reload();
            if (saveOnInit) Save();
        }
        internal string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var existing = entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null) return existing as ConfigEntry<T> ?? throw new ArgumentException($"{section}.{key} is already bound as {existing.SettingType.Name}");
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (stored.TryGetValue((section, key), out var text) && ConfigEntryBase.TryRead(text, typeof(T), out var v)) entry.Load(v);
            entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        // Host plumbing: sets a bound setting from text, as if a person edited it while the game runs.
        public bool TrySet(string section, string key, string text)
        {
            var entry = entries.FirstOrDefault(e => string.Equals(e.Section, section, StringComparison.OrdinalIgnoreCase) && string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));
            if (entry == null || !ConfigEntryBase.TryRead(text, entry.SettingType, out var v)) return false;
            entry.BoxedValue = v;
            return true;
        }

        internal void Reload()
        {
            stored.Clear();
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) stored[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
            foreach (var e in entries)
                if (stored.TryGetValue((e.Section, e.Key), out var text) && ConfigEntryBase.TryRead(text, e.SettingType, out var v))
                    e.Load(v);
        }

        /// <summary>
        /// Writes only "##" description lines and "key = value" pairs. BepInEx also writes a file
        /// header and "# Setting type" and "# Default value" comment lines for each setting.
        /// </summary>
        internal void Save()
        {
            foreach (var e in entries) stored[(e.Section, e.Key)] = ConfigEntryBase.Write(e.BoxedValue);
            var sb = new StringBuilder();
            foreach (var group in stored.Keys.GroupBy(k => k.Item1).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var (section, key) in group.OrderBy(k => k.Item2, StringComparer.Ordinal))
                {
                    var e = entries.FirstOrDefault(x => x.Section == section && x.Key == key);
                    if (e != null)
                        foreach (var d in e.Description.Split('\n')) sb.Append("## ").Append(d.TrimEnd()).Append('\n');
                    sb.Append(key).Append(" = ").Append(stored[(section, key)]).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
