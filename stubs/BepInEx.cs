/*
 * Stand-in for the BepInEx plug-in loader, not the loader itself: the plug-in attribute and base
 * class, the .cfg file with its entries, the log, and a chainloader that the host calls to start
 * plug-ins. Only the members that LanviTor and the host here call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    /// <summary>
    /// Gives each plug-in its log under its name and its .cfg under its GUID in Paths.ConfigPath.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        public static string ConfigPath = Path.Combine("BepInEx", "config");
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata;
        public BaseUnityPlugin Instance;
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// Starts each [BepInPlugin] class of the assemblies on a GameObject of its own, so its
        /// Awake runs, and registers it by GUID.
        /// </summary>
        public static void LoadPlugins(params Assembly[] assemblies)
        {
            foreach (Assembly assembly in assemblies)
                foreach (Type type in assembly.GetTypes())
                {
                    BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
                    if (meta == null) continue;
                    // Each plug-in gets a GameObject of its own and starts in assembly and type
                    // order, whereas BepInEx puts all plug-ins on one manager object and orders
                    // them by declared dependencies.
                    var plugin = (BaseUnityPlugin)new GameObject(meta.Name).AddComponent(type);
                    PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta, Instance = plugin };
                }
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string _name;

        public ManualLogSource(string name)
        {
            _name = name;
        }

        public void LogInfo(object data) { Console.WriteLine("[Info   : " + _name + "] " + data); }
        public void LogWarning(object data) { Console.WriteLine("[Warning: " + _name + "] " + data); }
    }
}

namespace BepInEx.Configuration
{
    public sealed record ConfigDefinition(string Section, string Key);

    /// <summary>
    /// One plug-in's .cfg: sections in brackets, "## description" and "Key = value" lines. Values
    /// read from the file take the place of the defaults when their entries are bound.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private Dictionary<ConfigDefinition, string> _fileValues;

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            Read();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntryBase this[ConfigDefinition key]
        {
            get { return _entries.FirstOrDefault(e => e.Definition == key) ?? throw new KeyNotFoundException(key.Section + " / " + key.Key); }
        }

        /// <summary>
        /// Binding an already bound definition adds a second entry here, and the indexer finds the
        /// first, whereas BepInEx returns the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, description);
            string text;
            if (_fileValues.TryGetValue(entry.Definition, out text)) entry.SetSerializedValue(text);
            _entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public bool TryGetEntry<T>(ConfigDefinition key, out ConfigEntry<T> entry)
        {
            entry = _entries.FirstOrDefault(e => e.Definition == key) as ConfigEntry<T>;
            return entry != null;
        }

        /// <summary>
        /// Reads the file again into the bound entries, without writing it.
        /// </summary>
        public void Reload()
        {
            Read();
            string text;
            foreach (ConfigEntryBase entry in _entries)
                if (_fileValues.TryGetValue(entry.Definition, out text)) entry.SetSerializedValue(text);
        }

        /// <summary>
        /// Only bound entries are written, so file values no plug-in has bound yet are dropped,
        /// whereas BepInEx keeps such orphaned values when saving.
        /// </summary>
        public void Save()
        {
            var sb = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(e => e.Definition.Section))
            {
                sb.Append('[').Append(section.Key).Append("]\n\n");
                foreach (ConfigEntryBase entry in section)
                    sb.Append("## ").Append(entry.Description).Append('\n')
                        .Append(entry.Definition.Key).Append(" = ").Append(Format(entry.BoxedValue)).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        private void Read()
        {
            _fileValues = new Dictionary<ConfigDefinition, string>();
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq > 0) _fileValues[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        internal static string Format(object value)
        {
            if (value is bool) return (bool)value ? "true" : "false";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal static object Parse(Type type, string text)
        {
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, string description)
        {
            ConfigFile = configFile;
            Definition = definition;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public string Description { get; }
        public abstract object BoxedValue { get; set; }
        internal abstract void SetSerializedValue(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, string description)
            : base(configFile, definition, description)
        {
            _value = defaultValue;
        }

        /// <summary>
        /// Setting it writes the file unless the file's SaveOnConfigSet is off.
        /// </summary>
        public T Value
        {
            get { return _value; }
            set
            {
                _value = value;
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override object BoxedValue
        {
            get { return _value; }
            set { Value = (T)value; }
        }

        internal override void SetSerializedValue(string text)
        {
            // A value that does not parse throws out of Bind or Reload here, whereas BepInEx logs
            // it and keeps the entry's value.
            _value = (T)ConfigFile.Parse(typeof(T), text);
        }
    }
}
