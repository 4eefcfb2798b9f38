// Stand-in for the BepInEx mod loader: a plugin's settings, kept in a .cfg text file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Sections <c>[Section]</c>, each setting after its <c>## description</c> and <c># ...</c> notes
    /// as <c>Key = Value</c>. Rewritten whole on every Bind and every change.
    /// </summary>
    public class ConfigFile
    {
        readonly string path;
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        // Values in the file that no Bind has asked for yet; a Bind takes its own, the rest are
        // written back as they were.
        readonly Dictionary<ConfigDefinition, string> unbound = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string path, bool saveOnInit)
        {
            this.path = path;
            if (File.Exists(path)) Read();
            else if (saveOnInit) Save();
        }

        public ConfigEntryBase this[ConfigDefinition key] =>
            entries.FirstOrDefault(e => e.Definition == key)
                ?? throw new KeyNotFoundException("no setting '" + key.Key + "' in [" + key.Section + "]");

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var definition = new ConfigDefinition(section, key);
            var old = entries.FirstOrDefault(e => e.Definition == definition);
            if (old != null) return (ConfigEntry<T>)old;

            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription ?? new ConfigDescription(""));
            entries.Add(entry);
            // A value a person wrote in the file wins over the default (clamped like any other).
            if (unbound.Remove(definition, out var text)) entry.SetSerializedValue(text);
            Save();
            return entry;
        }

        void Read()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq < 0) continue; // not a setting
                unbound[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public void Save()
        {
            var sb = new StringBuilder();
            var sections = entries.Select(e => e.Definition.Section)
                .Concat(unbound.Keys.Select(d => d.Section)).Distinct();
            foreach (var section in sections)
            {
                sb.Append('[').Append(section).Append("]\n");
                foreach (var e in entries.Where(e => e.Definition.Section == section))
                {
                    sb.Append('\n');
                    if (!string.IsNullOrEmpty(e.Description.Description))
                        foreach (var line in e.Description.Description.Split('\n'))
                            sb.Append("## ").Append(line.TrimEnd('\r')).Append('\n');
                    sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    sb.Append("# Default value: ").Append(ConfigEntryBase.ToText(e.DefaultValue)).Append('\n');
                    if (e.Description.AcceptableValues != null)
                        sb.Append("# ").Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    sb.Append(e.Definition.Key).Append(" = ").Append(e.GetSerializedValue()).Append('\n');
                }
                foreach (var u in unbound.Where(u => u.Key.Section == section))
                    sb.Append('\n').Append(u.Key.Key).Append(" = ").Append(u.Value).Append('\n');
                sb.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        }
    }

    public sealed record ConfigDefinition(string Section, string Key);

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        readonly T min, max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            min = minValue;
            max = maxValue;
        }

        public override object Clamp(object value)
        {
            var v = (T)value;
            if (v.CompareTo(min) < 0) return min;
            if (v.CompareTo(max) > 0) return max;
            return v;
        }

        public override string ToDescriptionString() =>
            "Acceptable value range: From " + ConfigEntryBase.ToText(min) + " to " + ConfigEntryBase.ToText(max);
    }
}
