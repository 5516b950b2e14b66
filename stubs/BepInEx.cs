/*
 * Stand-in for BepInEx: the plug-in base class with its config file and log, and the config
 * file itself, kept in [Section] / Key = Value form. Entries in the file that are not bound yet
 * are kept, and written back when it is saved.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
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
    }

    public static class Paths
    {
        /// <summary>
        /// Settable here, whereas in BepInEx the path is set by BepInEx itself from the game
        /// folder.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
            Logger = new ManualLogSource(meta.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        /// <summary>
        /// Writes straight to the console, whereas BepInEx passes each entry to its registered log
        /// listeners.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{sourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> entries = [];
        private readonly Dictionary<(string, string), string> orphans = [];

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            Reload();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description = null)
        {
            if (entries.TryGetValue((section, key), out ConfigEntryBase bound))
            {
                return (ConfigEntry<T>)bound;
            }
            ConfigEntry<T> entry = new(this, defaultValue, description);
            entries[(section, key)] = entry;
            if (orphans.Remove((section, key), out string saved))
            {
                entry.SetSerializedValue(saved);
            }
            if (SaveOnConfigSet)
            {
                Save();
            }
            return entry;
        }

        public void Reload()
        {
            string section = "";
            foreach (string line in File.Exists(ConfigFilePath) ? File.ReadAllLines(ConfigFilePath).Select(l => l.Trim()) : [])
            {
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    section = line[1..^1];
                }
                else if (!line.StartsWith('#') && line.IndexOf('=') is int eq and > 0)
                {
                    (string, string) key = (section, line[..eq].Trim());
                    string value = line[(eq + 1)..].Trim();
                    if (entries.TryGetValue(key, out ConfigEntryBase entry))
                    {
                        entry.SetSerializedValue(value);
                    }
                    else
                    {
                        orphans[key] = value;
                    }
                }
            }
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            IEnumerable<((string Section, string Key) Def, string Value)> values =
                entries.Select(e => (e.Key, e.Value.GetSerializedValue())).Concat(orphans.Select(o => (o.Key, o.Value)));
            // Only key = value lines are written, whereas BepInEx also writes each setting's
            // description, type and default as comment lines.
            File.WriteAllLines(ConfigFilePath, values.GroupBy(v => v.Def.Section).OrderBy(g => g.Key).SelectMany(g =>
                new[] { "", $"[{g.Key}]" }.Concat(g.OrderBy(v => v.Def.Key).Select(v => $"{v.Def.Key} = {v.Value}"))).Skip(1));
        }
    }

    public abstract class ConfigEntryBase
    {
        public event EventHandler SettingChanged;

        internal abstract string GetSerializedValue();
        internal abstract void SetSerializedValue(string value);

        protected void OnSettingChanged(ConfigFile file)
        {
            SettingChanged?.Invoke(this, EventArgs.Empty);
            if (file.SaveOnConfigSet)
            {
                file.Save();
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private static readonly TypeConverter Converter = TypeDescriptor.GetConverter(typeof(T));
        private readonly ConfigFile file;
        private readonly ConfigDescription description;
        private T value;

        internal ConfigEntry(ConfigFile file, T defaultValue, ConfigDescription description)
        {
            this.file = file;
            this.description = description;
            value = Clamp(defaultValue);
        }

        public T Value
        {
            get => value;
            set
            {
                value = Clamp(value);
                if (!Equals(this.value, value))
                {
                    this.value = value;
                    OnSettingChanged(file);
                }
            }
        }

        private T Clamp(T v) => description?.AcceptableValues is AcceptableValueBase range ? (T)range.Clamp(v) : v;

        internal override string GetSerializedValue() => Converter.ConvertToInvariantString(value);
        internal override void SetSerializedValue(string text) => Value = (T)Converter.ConvertFromInvariantString(text);
    }

    /// <summary>
    /// The tags are dropped, so attributes such as IsAdminOnly have no effect here, unlike BepInEx,
    /// which keeps them in Tags.
    /// </summary>
    public class ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
    {
        public AcceptableValueBase AcceptableValues { get; } = acceptableValues;
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        public override object Clamp(object value) =>
            minValue.CompareTo(value) > 0 ? minValue : maxValue.CompareTo(value) < 0 ? maxValue : value;
    }
}
