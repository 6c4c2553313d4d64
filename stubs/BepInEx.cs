// Stand-in for BepInEx, the plug-in loader: the plug-in attribute, BaseUnityPlugin with its
// Logger and Config, a config file of "Key = value" lines under [Section] headers kept at
// BepInEx/config/<GUID>.cfg under the working folder, and a log source that prints its lines.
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

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"), true);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }
        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }
        /// <summary>
        /// This stub prints straight to the console; BepInEx's ManualLogSource instead raises a log
        /// event that its registered listeners write out.
        /// </summary>
        private void Log(string level, object data) { Console.WriteLine("[" + level + ": " + SourceName + "] " + data); }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// A plain property here; in BepInEx, setting Value also raises SettingChanged and saves
        /// the config file.
        /// </summary>
        public T Value { get; set; }
    }

    public class ConfigFile
    {
        private readonly List<(string Section, string Key, string Value, string Description)> _entries =
            new List<(string, string, string, string)>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = string.Empty;
            foreach (var line in File.ReadAllLines(configPath).Select(line => line.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int split = line.IndexOf('=');
                    _entries.Add((section, line.Substring(0, split).Trim(), line.Substring(split + 1).Trim(), null));
                }
            }
        }

        public string ConfigFilePath { get; }

        /// <summary>Reads the key's value from the file; a missing key is written there with its default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            int index = _entries.FindIndex(entry => entry.Section == section && entry.Key == key);
            if (index >= 0)
                return new ConfigEntry<T> { Value = (T)Convert.ChangeType(_entries[index].Value, typeof(T), CultureInfo.InvariantCulture) };
            _entries.Add((section, key, Convert.ToString(defaultValue, CultureInfo.InvariantCulture), description));
            Save();
            return new ConfigEntry<T> { Value = defaultValue };
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var lines = new List<string>();
            foreach (var group in _entries.GroupBy(entry => entry.Section))
            {
                lines.Add("[" + group.Key + "]");
                foreach (var entry in group)
                {
                    if (entry.Description != null) lines.Add("# " + entry.Description);
                    lines.Add(entry.Key + " = " + entry.Value);
                }
                lines.Add(string.Empty);
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
