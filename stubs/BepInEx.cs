// Stand-in for the BepInEx mod loader's plugin API (BepInEx, BepInEx.Configuration,
// BepInEx.Logging), which can't be had here: plugin metadata, the settings file and the log.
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
    public class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public string Version { get; } = Version;
    }

    public static class Paths
    {
        /// <summary>BepInEx/config under the game's folder, here the current folder.</summary>
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>()!;
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource(string sourceName)
    {
        /// <summary>
        /// Writes straight to standard output, whereas BepInEx hands each entry to its registered
        /// log listeners, such as the console and the log file.
        /// </summary>
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// Reads `[Section]` and `Key = Value` lines (`#` starts a comment) when made and on Reload; a
    /// bound entry takes the file's value when there is one. It never writes the file.
    /// </summary>
    public class ConfigFile
    {
        private readonly Dictionary<(string Section, string Key), string> _fileValues = [];
        private readonly List<ConfigEntryBase> _entries = [];

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            Reload();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription? configDescription = null)
        {
            var entry = new ConfigEntry<T>(section, key, defaultValue, configDescription ?? new ConfigDescription(""));
            _entries.Add(entry);
            Apply(entry);
            return entry;
        }

        public void Reload()
        {
            _fileValues.Clear();
            if (File.Exists(ConfigFilePath))
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith('[') && line.EndsWith(']'))
                        section = line[1..^1].Trim();
                    else if (!line.StartsWith('#') && line.Split('=', 2) is [var key, var value])
                        _fileValues[(section, key.Trim())] = value.Trim();
                }
            }

            foreach (ConfigEntryBase entry in _entries)
                Apply(entry);
        }

        private void Apply(ConfigEntryBase entry)
        {
            if (_fileValues.TryGetValue((entry.Section, entry.Key), out string? text))
                entry.SetSerializedValue(text);
        }
    }

    public abstract class ConfigEntryBase(string section, string key, ConfigDescription description)
    {
        public string Section { get; } = section;
        public string Key { get; } = key;
        public ConfigDescription Description { get; } = description;

        internal abstract void SetSerializedValue(string text);
    }

    public class ConfigEntry<T>(string section, string key, T defaultValue, ConfigDescription description) : ConfigEntryBase(section, key, description)
    {
        private T _value = defaultValue;

        /// <summary>A value outside the entry's acceptable range is clamped into it.</summary>
        public T Value
        {
            get => _value;
            // Unlike BepInEx, this setter raises no SettingChanged event and does not save the
            // file, so no listener learns of a change.
            set => _value = Description.AcceptableValues is { } range ? (T)range.Clamp(value!) : value;
        }

        // A value the type can't read is ignored and the entry keeps its value.
        internal override void SetSerializedValue(string text)
        {
            // Only these five types are read here; BepInEx's converters also read types such as
            // strings and integers, which this stub leaves at their current value.
            object? value = typeof(T) switch
            {
                var t when t == typeof(bool) => bool.TryParse(text, out bool b) ? b : null,
                var t when t == typeof(float) => float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : null,
                var t when t.IsEnum => Enum.TryParse(t, text, true, out object? e) ? e : null,
                var t when t == typeof(KeyboardShortcut) => KeyboardShortcut.Deserialize(text),
                var t when t == typeof(Color) => ColorUtility.TryParseHtmlString(text, out Color c) ? c : null,
                _ => null
            };
            if (value != null)
                Value = (T)value;
        }
    }

    public class ConfigDescription(string description, AcceptableValueBase? acceptableValues = null)
    {
        public string Description { get; } = description;
        public AcceptableValueBase? AcceptableValues { get; } = acceptableValues;
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        public override object Clamp(object value)
        {
            if (minValue.CompareTo(value) > 0)
                return minValue;
            return maxValue.CompareTo(value) < 0 ? maxValue : value;
        }
    }

    /// <summary>A main key and the modifiers held with it, written as e.g. `F + LeftAlt`.</summary>
    public struct KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
    {
        public KeyCode MainKey { get; } = mainKey;
        public IEnumerable<KeyCode> Modifiers { get; } = modifiers;

        public static KeyboardShortcut Deserialize(string text)
        {
            try
            {
                KeyCode[] keys = text.Split('+').Select(k => Enum.Parse<KeyCode>(k.Trim(), true)).ToArray();
                return new KeyboardShortcut(keys[0], keys[1..]);
            }
            catch (ArgumentException)
            {
                return new KeyboardShortcut(KeyCode.None);
            }
        }
    }
}
