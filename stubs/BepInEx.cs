// Stand-in for BepInEx, the plugin loader: the plugin attributes, the plugin base class with its
// config file and log, and the config entries. Written from the addon's calls.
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
        public readonly string GUID, Name, Version;

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public readonly string DependencyGUID, MinimumVersion;

        public BepInDependency(string DependencyGUID, string MinimumVersion)
        {
            this.DependencyGUID = DependencyGUID;
            this.MinimumVersion = MinimumVersion;
        }
    }

    /// <summary>
    /// The loader adds a plugin as a component; its config file and log are named by its
    /// BepInPlugin attribute.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// Reads `[Section]` and `Key = value` lines from the file when it exists; every other key
    /// keeps its default.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly Dictionary<string, string> _values = new();

        public ConfigFile(string path)
        {
            // Only reads. BepInEx writes a missing config file with the bound defaults, but this
            // stub never creates or saves a file.
            if (!File.Exists(path))
                return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith('[') && line.EndsWith(']'))
                    section = line[1..^1].Trim();
                else if (equals > 0 && !line.StartsWith('#'))
                    _values[section + "." + line[..equals].Trim()] = line[(equals + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Each call makes a new entry, while BepInEx returns the entry already bound for the same
        /// section and key.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigEntry<T> entry = new(configDescription) { Value = defaultValue };
            if (_values.TryGetValue(section + "." + key, out string text))
                entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            return entry;
        }
    }

    public sealed class ConfigEntry<T>
    {
        private readonly ConfigDescription _description;
        private T _value;

        internal ConfigEntry(ConfigDescription description) => _description = description;

        /// <summary>
        /// A value outside the acceptable values is brought inside them.
        /// </summary>
        public T Value
        {
            get => _value;
            // Unlike BepInEx, setting a value raises no SettingChanged event and writes nothing to
            // the file.
            set => _value = _description.AcceptableValues is { } acceptable ? (T)acceptable.Clamp(value) : value;
        }
    }

    public sealed class ConfigDescription
    {
        public readonly string Description;
        public readonly AcceptableValueBase AcceptableValues;

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public readonly T MinValue, MaxValue;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string _name;

        public ManualLogSource(string name) => _name = name;

        public void LogError(object data) => System.Console.WriteLine("[Error  :" + _name + "] " + data);
    }
}
