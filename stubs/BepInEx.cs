// Stand-in for the mod loader BepInEx 6 (IL2CPP): the plug-in attribute, BasePlugin with its log
// and config file, and the config entries. It does what the loader does for one plug-in.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID, Name, Version;

        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        public ManualLogSource Log;
        public ConfigFile Config;

        protected BasePlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        public abstract void Load();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName;

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void LogInfo(object data) => Console.WriteLine($"[Info   :{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// An ini-style file of [section] headers, "## description" lines and "key = value" lines.
    /// </summary>
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> fileValues = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Trim('[', ']');
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    fileValues[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        /// <summary>
        /// BepInEx returns the entry already bound under the same section and key. This stub
        /// instead binds a new entry every time, so binding one key twice writes it twice. Its
        /// saved file also leaves out the "# Setting type" and "# Default value" lines that BepInEx
        /// writes.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (fileValues.TryGetValue(section + "." + key, out var text))
            {
                entry.BoxedValue = TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text);
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var lines = new List<string>();
            foreach (var group in entries.GroupBy(e => e.Section))
            {
                lines.Add($"[{group.Key}]");
                foreach (var e in group)
                {
                    lines.Add("");
                    lines.AddRange(e.Description.Split('\n').Select(d => "## " + d));
                    lines.Add($"{e.Key} = {TypeDescriptor.GetConverter(e.BoxedValue).ConvertToInvariantString(e.BoxedValue)}");
                }
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile;
        public string Section, Key, Description;
        public abstract object BoxedValue { get; set; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            Description = description;
            value = defaultValue;
        }

        public override object BoxedValue { get => value; set => this.value = (T)value; }

        /// <summary>Setting the value saves the file, as the loader does.</summary>
        public T Value
        {
            get => value;
            // BepInEx ignores a value equal to the current one and raises SettingChanged. This
            // stub always rewrites the whole file.
            set
            {
                this.value = value;
                ConfigFile.Save();
            }
        }
    }
}
