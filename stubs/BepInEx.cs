// Stand-in for the plug-in loader (BepInEx): the plug-in attribute and base class, options read from the user's .cfg file, and log lines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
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
        /// <summary>
        /// Version stays the given string here, whereas BepInEx parses it into a System.Version.
        /// </summary>
        public string Version { get; }
    }

    public static class Paths
    {
        /// <summary>
        /// This path is settable and based on the working directory here, whereas in BepInEx the
        /// loader sets it from its own root folder.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(info.GUID + ".cfg");
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal abstract void Read(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigEntry(T defaultValue) => Value = DefaultValue = defaultValue;

        public T DefaultValue { get; }
        public T Value { get; set; }

        // No line in the file means the default.
        internal override void Read(string text)
        {
            if (text == null)
                Value = DefaultValue;
            else if (typeof(T).IsEnum)
                Value = (T)Enum.Parse(typeof(T), text, true);
            else
                Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    // The file <guid>.cfg in Paths.ConfigPath: `[Section]` headers and `Key = Value` lines.
    public sealed class ConfigFile
    {
        readonly string fileName;
        readonly Dictionary<(string, string), ConfigEntryBase> entries = new();
        Dictionary<(string, string), string> values;

        // The loader makes the settings folder when it starts.
        public ConfigFile(string fileName)
        {
            this.fileName = fileName;
            Directory.CreateDirectory(Paths.ConfigPath);
            values = ReadFile();
        }

        /// <summary>
        /// The description is ignored and the file is never written here, whereas BepInEx saves the
        /// bound entries, with their defaults and descriptions, to the .cfg.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(defaultValue);
            entries[(section, key)] = entry;
            entry.Read(values.GetValueOrDefault((section, key)));
            return entry;
        }

        public void Reload()
        {
            values = ReadFile();
            foreach (var (id, entry) in entries)
                entry.Read(values.GetValueOrDefault(id));
        }

        Dictionary<(string, string), string> ReadFile()
        {
            var values = new Dictionary<(string, string), string>();
            string path = Path.Combine(Paths.ConfigPath, fileName);
            if (!File.Exists(path))
                return values;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith('[') && line.EndsWith(']'))
                    section = line[1..^1].Trim();
                else if (eq > 0 && !line.StartsWith('#'))
                    values[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
            return values;
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        readonly string sourceName;

        public ManualLogSource(string sourceName) => this.sourceName = sourceName;

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        void Write(string level, object data) => Console.WriteLine($"[{level}: {sourceName}] {data}");
    }
}
