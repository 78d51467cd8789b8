// Stand-in for BepInEx, the game's mod loader (a working replacement): the plugin attribute, the
// plugin base class with its log source, the config folder and a real config file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// Kept as the given string here; BepInEx parses the version into a System.Version.
        /// </summary>
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    public static class Paths
    {
        /// <summary>The folder of the config files, set by the host before plugins load.</summary>
        public static string ConfigPath { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            // Without a BepInPlugin attribute, this falls back to the type name, where BepInEx
            // throws because the plugin metadata is missing.
            Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// These are plain sequential values; BepInEx's LogLevel is a flags enum with None and All, so
    /// levels cannot be combined in this stub.
    /// </summary>
    public enum LogLevel { Fatal, Error, Warning, Message, Info, Debug }

    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        /// <summary>One console line per message, with its level and source.</summary>
        public void Log(LogLevel level, object data) => Console.WriteLine($"[{level}:{SourceName}] {data}");
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// A config file of [section]s and "key = value" lines. A bound entry takes the file's value
    /// when it has one that parses, else its default; every bind rewrites the file.
    /// </summary>
    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        private readonly Dictionary<(string, string), string> _fromFile = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            // The loader runs on Windows, where '\' separates folders.
            ConfigFilePath = configPath.Replace('\\', Path.DirectorySeparatorChar);
            if (File.Exists(ConfigFilePath))
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    int eq = line.IndexOf('=');
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                    else if (!line.StartsWith("#") && eq > 0) _fromFile[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = _entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key);
            if (entry == null)
            {
                entry = new ConfigEntry<T>(section, key, defaultValue, description);
                if (_fromFile.TryGetValue((section, key), out string text) && TryParse(text, out T value)) entry.Value = value;
                _entries.Add(entry);
            }
            Save();
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            using var writer = new StreamWriter(ConfigFilePath);
            // Only bound entries are written, so keys read from the file that nothing has bound
            // are dropped at the next save; BepInEx keeps such orphaned entries and writes them
            // back.
            foreach (var section in _entries.GroupBy(e => e.Section))
            {
                writer.WriteLine("[" + section.Key + "]");
                foreach (ConfigEntryBase e in section)
                {
                    writer.WriteLine();
                    foreach (string line in e.Description.Split('\n')) writer.WriteLine("## " + line);
                    writer.WriteLine("# Setting type: " + e.SettingType.Name);
                    writer.WriteLine("# Default value: " + Format(e.DefaultValue));
                    if (e.SettingType.IsEnum) writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(e.SettingType)));
                    writer.WriteLine(e.Key + " = " + Format(e.BoxedValue));
                }
                writer.WriteLine();
            }
        }

        private static string Format(object value) =>
            value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        private static bool TryParse<T>(string text, out T value)
        {
            try
            {
                value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException || e is InvalidCastException)
            {
                value = default;
                return false;
            }
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        public abstract Type SettingType { get; }
        public abstract object DefaultValue { get; }
        public abstract object BoxedValue { get; }

        protected ConfigEntryBase(string section, string key, string description)
        {
            Section = section;
            Key = key;
            Description = description;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly T _default;
        /// <summary>
        /// A plain property: setting it here neither saves the file nor raises SettingChanged, as
        /// BepInEx's ConfigEntry does.
        /// </summary>
        public T Value { get; set; }
        public override Type SettingType => typeof(T);
        public override object DefaultValue => _default;
        public override object BoxedValue => Value;

        internal ConfigEntry(string section, string key, T defaultValue, string description) : base(section, key, description)
        {
            _default = defaultValue;
            Value = defaultValue;
        }
    }
}
