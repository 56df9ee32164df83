/*
 * Stand-in for the BepInEx 5 plugin loader: BaseUnityPlugin with its Logger, Config and Info,
 * the BepInPlugin attribute, a config file read from and written to BepInEx/config/<GUID>.cfg
 * under the game folder (the current directory), log sources writing "[Level:Source] message"
 * lines to the console, and Chainloader.LoadPlugin loading a plugin class from its DLL.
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
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", metadata.GUID + ".cfg"), metadata);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        /// <summary>Adds each plugin class of the DLL to a new GameObject, as the loader does at game start.</summary>
        public static List<BaseUnityPlugin> LoadPlugin(string assemblyPath)
        {
            var plugins = new List<BaseUnityPlugin>();
            var types = Assembly.LoadFrom(assemblyPath).GetTypes()
                .Where(t => !t.IsAbstract && t.IsSubclassOf(typeof(BaseUnityPlugin)) && t.GetCustomAttribute<BepInPlugin>() != null);
            foreach (var type in types)
            {
                var metadata = type.GetCustomAttribute<BepInPlugin>();
                Log.LogInfo("Loading [" + metadata.Name + " " + metadata.Version + "]");
                plugins.Add((BaseUnityPlugin)new GameObject(metadata.Name).AddComponent(type));
            }
            return plugins;
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry(T defaultValue)
        {
            Value = defaultValue;
        }

        /// <summary>
        /// Setting Value only stores it. In BepInEx, setting it raises SettingChanged and, with
        /// SaveOnConfigSet, rewrites the config file; this stub does neither.
        /// </summary>
        public T Value { get; set; }
    }

    public sealed class ConfigFile
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        private readonly string _path;
        private readonly BepInPlugin _owner;
        private readonly Dictionary<string, string> _read = new Dictionary<string, string>();
        private readonly List<(string Section, string Key, string Text)> _entries = new List<(string, string, string)>();

        public ConfigFile(string configPath, BepInPlugin owner)
        {
            _path = configPath;
            _owner = owner;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(configPath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int split = line.IndexOf('=');
                    _read[section + "\n" + line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
                }
            }
        }

        /// <summary>The value the file holds for the entry, else its default; the file is then written with every entry bound so far.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Binding the same section and key twice makes a second entry and writes the key
            // twice. BepInEx instead returns the entry already bound.
            var entry = new ConfigEntry<T>(defaultValue);
            if (_read.TryGetValue(section + "\n" + key, out var text))
            {
                try { entry.Value = (T)Parse(typeof(T), text); }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
                {
                    Log.LogWarning("Config value of setting \"" + section + "." + key + "\" could not be parsed and will be ignored. Reason: " + e.Message + "; Value: " + text);
                }
            }
            var type = typeof(T).IsEnum ? "\n# Acceptable values: " + string.Join(", ", Enum.GetNames(typeof(T))) : "";
            _entries.Add((section, key, "## " + description + "\n# Setting type: " + typeof(T).Name + "\n# Default value: " + Format(defaultValue) + type + "\n" + key + " = " + Format(entry.Value)));
            Save();
            return entry;
        }

        private void Save()
        {
            var text = new StringBuilder("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version + "\n## Plugin GUID: " + _owner.GUID + "\n");
            foreach (var section in _entries.Select(e => e.Section).Distinct())
            {
                text.Append("\n[").Append(section).Append("]\n");
                foreach (var entry in _entries.Where(e => e.Section == section)) text.Append('\n').Append(entry.Text).Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, text.ToString());
        }

        private static object Parse(Type type, string text)
        {
            if (type.IsEnum)
            {
                if (!Enum.GetNames(type).Contains(text, StringComparer.OrdinalIgnoreCase)) throw new ArgumentException("Requested value '" + text + "' was not found.");
                return Enum.Parse(type, text, true);
            }
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(float)) return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (type == typeof(int)) return int.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(string)) return text;
            throw new ArgumentException("No converter for " + type.Name);
        }

        private static string Format(object value)
        {
            return value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string _source;

        public ManualLogSource(string sourceName) { _source = sourceName; }

        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }

        private void Write(string level, object data)
        {
            Console.Out.WriteLine("[" + level + ":" + _source + "] " + data);
        }
    }
}
