// Stand-in for BepInEx 5: ConfigFile and ConfigEntry, reading and writing BepInEx's plain-text .cfg format (written from the plug-in's calls; not BepInEx's code).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Keeps bound settings and the file's unclaimed values in two dictionaries keyed by section
    /// and key. Reload parses the file into them, Bind moves a matching unclaimed value into the
    /// new entry, and ConfigText converts values to and from text both ways. Any Bind or Value
    /// change rewrites the whole file while SaveOnConfigSet is on. Unlike BepInEx, ConfigDefinition
    /// here accepts any section or key; BepInEx throws for characters such as =, quotes, tabs,
    /// newlines or brackets.
    /// </summary>
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition o) => o is not null && Section == o.Section && Key == o.Key;
        public override bool Equals(object o) => Equals(o as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    /// <summary>
    /// Holds only the text. BepInEx's ConfigDescription also takes acceptable values and tags, and
    /// its entry setter clamps each new value to them; this stub's setter never clamps.
    /// </summary>
    public class ConfigDescription
    {
        public string Description { get; }
        public ConfigDescription(string description) { Description = description ?? ""; }
        public static ConfigDescription Empty { get; } = new("");
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        { ConfigFile = file; Definition = definition; SettingType = type; DefaultValue = defaultValue; Description = description ?? ConfigDescription.Empty; }

        public string GetSerializedValue() => ConfigText.ToText(BoxedValue, SettingType);
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = ConfigText.FromText(value, SettingType); }
            catch (Exception e) { Logging.ManualLogSource.Loader.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}"); }
        }

        internal void Write(StringBuilder w)
        {
            if (Description.Description.Length > 0) w.Append("## ").Append(Description.Description.Replace("\n", "\n## ")).AppendLine();
            w.AppendLine("# Setting type: " + SettingType.Name);
            w.AppendLine("# Default value: " + ConfigText.ToText(DefaultValue, SettingType));
            if (SettingType.IsEnum) w.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
            w.AppendLine(Definition.Key + " = " + GetSerializedValue());
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) { value = defaultValue; }
        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                ConfigFile.OnSettingChanged();
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    // Values as text: enums by name, numbers in the invariant culture, strings with \ escapes.
    internal static class ConfigText
    {
        public static string ToText(object v, Type t)
        {
            if (t == typeof(string)) return ((string)v ?? "").Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
            if (t == typeof(bool)) return (bool)v ? "true" : "false";
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }
        public static object FromText(string s, Type t)
        {
            if (t == typeof(string))
            {
                var b = new StringBuilder();
                for (int i = 0; i < s.Length; i++)
                {
                    if (s[i] != '\\' || i + 1 == s.Length) { b.Append(s[i]); continue; }
                    char c = s[++i];
                    b.Append(c switch { 'n' => '\n', 'r' => '\r', 't' => '\t', _ => c });
                }
                return b.ToString();
            }
            if (t.IsEnum) return Enum.Parse(t, s, true);
            if (t == typeof(bool)) return bool.Parse(s);
            return Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
        }
    }

    public class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new();
        // Values read from the file that no Bind has claimed yet; they are written back as they were.
        readonly Dictionary<ConfigDefinition, string> orphans = new();
        readonly BepInPlugin owner;
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        /// <summary>
        /// Raises no ConfigReloaded event afterwards, which BepInEx does.
        /// </summary>
        public void Reload()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                string value = line.Substring(eq + 1).Trim();
                if (entries.TryGetValue(def, out var e)) e.SetSerializedValue(value);
                else orphans[def] = value;
            }
        }

        public void Save()
        {
            var w = new StringBuilder();
            if (owner != null)
            {
                w.AppendLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}");
                w.AppendLine("## Plugin GUID: " + owner.GUID).AppendLine();
            }
            var all = entries.Keys.Concat(orphans.Keys);
            foreach (var section in all.Select(d => d.Section).Distinct().OrderBy(s => s, StringComparer.Ordinal))
            {
                w.AppendLine("[" + section + "]");
                foreach (var def in all.Where(d => d.Section == section).OrderBy(d => d.Key, StringComparer.Ordinal))
                {
                    w.AppendLine();
                    if (entries.TryGetValue(def, out var e)) e.Write(w);
                    else w.AppendLine(def.Key + " = " + orphans[def]);
                }
                w.AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, w.ToString());
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));
        /// <summary>
        /// Unlike BepInEx, Bind does not reject a T that has no converter. Such a type only fails
        /// later, when a value read from text cannot be changed to it, and that failure is logged
        /// and ignored.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var configDefinition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(configDefinition, out var old))
                return old as ConfigEntry<T> ?? throw new ArgumentException($"The setting {configDefinition} is already bound with type {old.SettingType.Name}");
            var e = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            entries[configDefinition] = e;
            if (orphans.Remove(configDefinition, out var text)) e.SetSerializedValue(text);
            if (SaveOnConfigSet) Save();
            return e;
        }

        /// <summary>
        /// Only saves. BepInEx also raises the file's and the entry's SettingChanged events here.
        /// </summary>
        internal void OnSettingChanged() { if (SaveOnConfigSet) Save(); }
    }
}
