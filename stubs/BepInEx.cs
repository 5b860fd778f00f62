// Stand-in for BepInEx: the plug-in base class with its logger, config file and info, the config
// file that binds entries and writes them out with their descriptions, and the log source that
// prints "[Level: Source] text". Not BepInEx: written from what the plug-in and the example call.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }

        /// <summary>
        /// The Version argument is ignored here. BepInEx keeps it as the plug-in's version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }
    }

    public static class Paths
    {
        /// <summary>Where config files go; the host sets it before loading plug-ins.</summary>
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public sealed class PluginInfo
    {
        /// <summary>The plug-in's dll.</summary>
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
        public PluginInfo Info { get; }

        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)GetCustomAttribute(GetType());
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
        }

        private static Attribute GetCustomAttribute(Type t)
            => Attribute.GetCustomAttribute(t, typeof(BepInPlugin)) ?? throw new InvalidOperationException(t.Name + " has no [BepInPlugin]");
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        private void Log(string level, object data) => Console.WriteLine($"[{level}: {SourceName}] {data}");

        public void LogDebug(object data) => Log("Debug", data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
        internal abstract string Describe();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        internal override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        internal override string Describe() => string.Format(CultureInfo.InvariantCulture, "From {0} to {1}", MinValue, MaxValue);
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        /// <summary>
        /// The tags are dropped here, while BepInEx keeps them on the description.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section;
        internal string Key;
        internal ConfigDescription Description;
        internal object Default;
        internal abstract object Boxed { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file)
        {
            _file = file;
        }

        /// <summary>Setting it clamps to the acceptable values and saves the file.</summary>
        public T Value
        {
            get => _value;
            set
            {
                // This saves on every set, even when the value is unchanged, and raises no
                // SettingChanged event. BepInEx skips an equal value and raises SettingChanged,
                // saving only when SaveOnConfigSet is on.
                Load(value);
                _file.Save();
            }
        }

        internal void Load(T value) => _value = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        internal override object Boxed => _value;
    }

    public sealed class ConfigFile
    {
        private readonly Dictionary<(string, string), string> _saved = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public string ConfigFilePath { get; }

        /// <summary>
        /// saveOnInit is ignored here, so a missing file is first written by Bind. BepInEx saves at
        /// once when it is true.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    _saved[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>The saved value when the file has a readable one, else the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Binding the same section and key twice adds a second entry here. BepInEx returns the
            // entry already bound.
            var entry = new ConfigEntry<T>(this) { Section = section, Key = key, Description = configDescription, Default = defaultValue };
            T value = defaultValue;
            if (_saved.TryGetValue((section, key), out string text))
            {
                try
                {
                    value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text);
                }
                catch (Exception)
                {
                    value = defaultValue;
                }
            }
            entry.Load(value);
            _entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> group in _entries.GroupBy(e => e.Section))
            {
                sb.Append('[').Append(group.Key).AppendLine("]").AppendLine();
                foreach (ConfigEntryBase e in group)
                {
                    sb.Append("## ").AppendLine(e.Description.Description);
                    sb.Append("# Setting type: ").AppendLine(e.Default.GetType().Name);
                    sb.Append("# Default value: ").AppendLine(Format(e.Default));
                    if (e.Description.AcceptableValues != null)
                        sb.Append("# Acceptable value range: ").AppendLine(e.Description.AcceptableValues.Describe());
                    sb.Append(e.Key).Append(" = ").AppendLine(Format(e.Boxed)).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        private static string Format(object value)
            => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}
