// BepInEx 5（插件加载器）的替身：只有 src/ 用到的成员。
// Stand-in for BepInEx 5, the mod loader that loads the plug-in into the game: only the members src/ uses.
// The logger prints each line to the console as the loader's console does; the config file is really kept on disk.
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
    public static class Paths
    {
        // <game>/BepInEx/config; the loader sets it before any plug-in starts.
        public static string ConfigPath { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute
    {
        public BepInProcess(string processName) { ProcessName = processName; }
        public string ProcessName { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            // A class without BepInPlugin fails here with a NullReferenceException, where BepInEx
            // throws an InvalidOperationException naming the missing attribute.
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        public void LogInfo(object data)    => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data)   => Log("Error", data);
        public void LogDebug(object data)   => Log("Debug", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    // <config folder>/<GUID>.cfg：Bind 读已保存的值或取默认值，每次 Bind 和每次写 Value 都存盘。
    public sealed class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<(string, string), string> _saved = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path, Encoding.UTF8))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    _saved[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Each call adds a new entry, so binding the same section and key twice writes the key
        /// twice; BepInEx returns the entry already bound for that pair.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (_saved.TryGetValue((section, key), out var text))
            {
                // A value that doesn't parse keeps the default.
                try { entry.SetSilently(ConfigEntryBase.Parse<T>(text)); } catch (Exception) { }
            }
            _entries.Add(entry);
            Save();
            return entry;
        }

        // Sections sort by name, entries keep the order they were bound in.
        internal void Save()
        {
            // Only bound entries are written, so a key read from the file but never bound is
            // dropped at the next save; BepInEx keeps such orphaned entries.
            var text = new StringBuilder();
            foreach (var group in _entries.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(group.Key).Append("]\n");
                foreach (var entry in group)
                {
                    // BepInEx also writes a Setting type line, which this stub leaves out.
                    text.Append("\n## ").Append(entry.Description.Description).Append('\n');
                    if (entry.Description.AcceptableValues != null)
                        text.Append("# ").Append(entry.Description.AcceptableValues.Describe()).Append('\n');
                    text.Append("# Default value: ").Append(entry.Format(entry.DefaultValue)).Append('\n');
                    text.Append(entry.Key).Append(" = ").Append(entry.Format(entry.BoxedValue)).Append('\n');
                }
                text.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, text.ToString(), new UTF8Encoding(false));
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, object defaultValue, ConfigDescription description)
        {
            File = file; Section = section; Key = key; DefaultValue = defaultValue; Description = description;
        }

        protected ConfigFile File { get; }
        public string Section { get; }
        public string Key { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; }

        internal string Format(object value) =>
            value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        internal static T Parse<T>(string text) =>
            typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, defaultValue, description)
        {
            SetSilently(defaultValue);
        }

        public override object BoxedValue => _value;

        // Setting the value saves the file at once.
        public T Value
        {
            get => _value;
            // Saves on every set, with no SettingChanged event; BepInEx raises that event and
            // saves only when the value actually changes.
            set { SetSilently(value); File.Save(); }
        }

        internal void SetSilently(T value) =>
            _value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string Describe();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// Nothing checks that minValue is below maxValue here; BepInEx throws an ArgumentException
        /// when it isn't.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }

        public override string Describe() =>
            string.Format(CultureInfo.InvariantCulture, "Acceptable value range: From {0} to {1}", MinValue, MaxValue);
    }
}
