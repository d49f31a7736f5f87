// Stand-in for the BepInEx mod loader (BepInEx, BepInEx.Configuration, BepInEx.Logging), which
// does not run here: the plug-in attributes, the plug-in base class with its logger, settings
// file and location, and the settings file itself.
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
    public class BepInPlugin : Attribute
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

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        /// <summary>
        /// Both arguments are dropped in this stub; BepInEx keeps them on the attribute as
        /// DependencyGUID and Flags.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
        }
    }

    public class PluginInfo
    {
        public string Location { get; internal set; }
    }

    // Set up before the plug-in's Awake runs, as the loader does.
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine("config", metadata.GUID + ".cfg"));
            Info = new PluginInfo { Location = GetType().Assembly.Location };
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
        public PluginInfo Info { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// A plain property in this stub: setting Value neither raises SettingChanged nor saves the
        /// file, as BepInEx does while SaveOnConfigSet is on.
        /// </summary>
        public T Value { get; set; }
    }

    // Values the file sets win over the defaults; a file that did not exist is written with every
    // bound entry.
    public class ConfigFile
    {
        private readonly string path;
        private readonly bool existed;
        private readonly Dictionary<string, string> values = new();
        private readonly List<(string section, string lines)> bound = new();

        public ConfigFile(string path)
        {
            this.path = path;
            existed = File.Exists(path);
            string section = "";
            foreach (string raw in existed ? File.ReadAllLines(path) : Array.Empty<string>())
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    section = line[1..^1];
                }
                else if (!line.StartsWith('#') && equals > 0)
                {
                    values[section + "." + line[..equals].Trim()] = line[(equals + 1)..].Trim();
                }
            }
        }

        /// <summary>
        /// Binding the same key twice gives a second, separate entry here, unlike BepInEx, which
        /// returns the entry already bound; and only a file that did not exist is written here,
        /// where BepInEx saves after each bind while SaveOnConfigSet is on.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = new() { Value = defaultValue };
            if (values.TryGetValue(section + "." + key, out string text))
            {
                entry.Value = (T)Parse(text, typeof(T));
            }
            if (!existed)
            {
                bound.Add((section, $"## {description}\n{key} = {Format(defaultValue)}\n"));
                Write();
            }
            return entry;
        }

        private void Write()
        {
            List<string> sections = new();
            bound.ForEach(b => { if (!sections.Contains(b.section)) sections.Add(b.section); });
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            using StreamWriter writer = new(path);
            foreach (string section in sections)
            {
                writer.Write($"[{section}]\n\n");
                bound.FindAll(b => b.section == section).ForEach(b => writer.Write(b.lines + "\n"));
            }
        }

        private static object Parse(string text, Type type)
        {
            if (type == typeof(Color))
            {
                uint rgba = uint.Parse(text.TrimStart('#'), NumberStyles.HexNumber);
                return new Color((rgba >> 24) / 255f, (rgba >> 16 & 0xFF) / 255f, (rgba >> 8 & 0xFF) / 255f, (rgba & 0xFF) / 255f);
            }
            return type == typeof(bool) ? bool.Parse(text) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        private static string Format(object value)
        {
            if (value is Color c)
            {
                return $"{Byte(c.r)}{Byte(c.g)}{Byte(c.b)}{Byte(c.a)}";
            }
            return value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static string Byte(float channel) => ((int)Math.Round(Mathf.Clamp01(channel) * 255f)).ToString("X2");
    }
}
