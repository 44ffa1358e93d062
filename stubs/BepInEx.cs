// Stand-in for the BepInEx loader (BepInEx, its IL2CPP plug-in base, configuration and logging): not
// the loader, only the members the plug-in calls.
#nullable disable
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
        public string Version { get; }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        private GameObject loaderObject;

        protected BasePlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(info.Name);
            // The loader keeps each plug-in's config in BepInEx/config/<guid>.cfg under its folder.
            Config = new ConfigFile(Path.Combine(Environment.CurrentDirectory, "BepInEx", "config", info.GUID + ".cfg"));
        }

        public ManualLogSource Log { get; }

        public ConfigFile Config { get; }

        public abstract void Load();

        /// <summary>Adds a new T to the loader's own object, which the engine updates every frame.</summary>
        public T AddComponent<T>() where T : Component
        {
            loaderObject ??= new GameObject();
            return loaderObject.AddComponent<T>();
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly Dictionary<(string Section, string Key), string> values = new();

        public ConfigFile(string path)
        {
            if (!File.Exists(path))
                return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith('[') && line.EndsWith(']'))
                    section = line[1..^1].Trim();
                else if (!line.StartsWith('#') && line.IndexOf('=') is var at and > 0)
                    values[(section, line[..at].Trim())] = line[(at + 1)..].Trim();
            }
        }

        /// <summary>The file's value for the key, or the default where the file or its line is missing.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Unlike BepInEx, this stub ignores the description and never writes the default back,
            // so a missing config file stays missing; text converts with Convert.ChangeType.
            T value = values.TryGetValue((section, key), out string text)
                ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)
                : defaultValue;
            return new ConfigEntry<T> { Value = value };
        }
    }

    public sealed class ConfigEntry<T>
    {
        /// <summary>
        /// Here a plain property: setting it raises no SettingChanged event and saves nothing,
        /// unlike BepInEx's ConfigEntry.
        /// </summary>
        public T Value { get; set; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName)
        {
            this.sourceName = sourceName;
        }

        public void LogInfo(object data) => Write("Info", data);

        public void LogWarning(object data) => Write("Warning", data);

        public void LogError(object data) => Write("Error", data);

        /// <summary>
        /// Writes only to the console, whereas BepInEx passes log events to its listeners, such as
        /// its log file.
        /// </summary>
        private void Write(string level, object data) =>
            Console.WriteLine($"[{level,-7}:{sourceName}] {data}");
    }
}
