// Stand-in for BepInEx, the mod loader, which can't be had here. A plain stand-in that lets the
// plug-in's code run: the plug-in attributes, a base class that gives the plug-in its logger and
// its config file (BepInEx/config/<GUID>.cfg under the working folder), and the log source that
// writes to the console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is dropped and no Version property is kept, unlike BepInEx, whose
        /// attribute stores it as a System.Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        /// <summary>
        /// Only the hard flag is defined here; BepInEx also has SoftDependency.
        /// </summary>
        public enum DependencyFlags
        {
            HardDependency = 1
        }

        // The loader would start the dependencies first; here they are not checked.
        public BepInDependency(string DependencyGUID, DependencyFlags Flags)
        {
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    // An entry's value is read from the file when the file has it; Save writes every bound entry.
    public class ConfigFile
    {
        private readonly Dictionary<string, string> _read = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        private readonly string _path;

        public ConfigFile(string configPath)
        {
            _path = configPath;
            if (!File.Exists(configPath))
                return;
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && line.Contains('='))
                    _read[section + "." + line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        /// <summary>
        /// Binding never writes the file, and a second bind of the same section and key adds
        /// another entry; BepInEx saves on bind by default and hands back the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue;
            if (_read.TryGetValue(section + "." + key, out string text))
            {
                try
                {
                    value = typeof(T).IsEnum
                        ? (T)Enum.Parse(typeof(T), Enum.GetNames(typeof(T)).First(n => n.Equals(text, StringComparison.OrdinalIgnoreCase)))
                        : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                    // An unreadable value gives the default.
                }
            }
            var entry = new ConfigEntry<T>(section, key, description, defaultValue, value);
            _entries.Add(entry);
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            var lines = new List<string>();
            string section = null;
            foreach (ConfigEntryBase entry in _entries)
            {
                if (entry.Section != section)
                {
                    section = entry.Section;
                    lines.Add(string.Empty);
                    lines.Add($"[{section}]");
                }
                lines.Add(string.Empty);
                lines.Add("# " + entry.Description);
                lines.Add("# Default value: " + entry.Text(entry.DefaultValue));
                lines.Add($"{entry.Key} = {entry.Text(entry.BoxedValue)}");
            }
            File.WriteAllLines(_path, lines);
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, string description, object defaultValue)
        {
            Section = section;
            Key = key;
            Description = description;
            DefaultValue = defaultValue;
        }

        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; }

        internal string Text(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigEntry(string section, string key, string description, T defaultValue, T value)
            : base(section, key, description, defaultValue)
        {
            Value = value;
        }

        /// <summary>
        /// Setting the value only stores it; in BepInEx a change raises SettingChanged and, by
        /// default, saves the file.
        /// </summary>
        public T Value { get; set; }
        public override object BoxedValue => Value;
    }
}
