// Stand-in for the BepInEx plugin loader (BepInEx, BepInEx.Configuration, BepInEx.Logging): the
// plugin base class, its attributes, the config file and the log. The host's part does the loader's
// own work: it sets Paths.GameRootPath and puts each plugin class on a GameObject. A config file is
// read when it is made (an absent file reads as empty), a key takes its value from that read or the
// last Reload() when bound, the file is written out whenever a key is bound or set, and Reload()
// re-reads it, raising SettingChanged for every value that changed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// Version is dropped here, unlike BepInEx, whose attribute keeps it as a Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        /// <summary>
        /// ProcessName is ignored here, unlike BepInEx, which loads the plugin only in the named
        /// processes.
        /// </summary>
        public BepInProcess(string ProcessName) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        /// <summary>
        /// Neither argument is kept and no dependency is checked here, unlike BepInEx, which orders
        /// and checks plugins by their dependencies.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public static class Paths
    {
        public static string GameRootPath { get; set; } = Directory.GetCurrentDirectory();
        public static string ConfigPath { get { return Path.Combine(GameRootPath, "BepInEx", "config"); } }
        public static string BepInExConfigPath { get { return Path.Combine(ConfigPath, "BepInEx.cfg"); } }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), false);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDescription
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
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigFile file;
        internal string section, key;
        internal ConfigDescription description;
        internal object defaultValue;

        internal abstract object Boxed { get; set; }
        internal abstract Type SettingType { get; }

        internal static string Format(object value)
        {
            if (value is bool b) return b ? "true" : "false";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        // An unreadable value keeps the one the entry had.
        internal void Deserialize(string text)
        {
            try
            {
                Type t = SettingType;
                Boxed = t.IsEnum ? Enum.Parse(t, text, true) : Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        public event EventHandler SettingChanged;

        public T Value
        {
            get { return _value; }
            set
            {
                object v = description.AcceptableValues != null ? description.AcceptableValues.Clamp(value) : value;
                if (Equals(_value, v)) return;
                _value = (T)v;
                file.Changed();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        internal override object Boxed { get { return _value; } set { Value = (T)value; } }
        internal override Type SettingType { get { return typeof(T); } }
    }

    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private Dictionary<string, string> _onDisk;
        private bool _reading;

        /// <summary>
        /// saveOnInit is ignored. BepInEx writes the file at once when it is true; here the file is
        /// first written by Bind.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            _onDisk = Read();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            foreach (ConfigEntryBase e in _entries)
            {
                if (e.section == section && e.key == key) return (ConfigEntry<T>)e;
            }
            var entry = new ConfigEntry<T> { file = this, section = section, key = key, description = configDescription, defaultValue = defaultValue };
            _reading = true;
            entry.Value = defaultValue;
            if (_onDisk.TryGetValue(section + "\n" + key, out string text)) entry.Deserialize(text);
            _reading = false;
            _entries.Add(entry);
            Save();
            return entry;
        }

        public void Reload()
        {
            _onDisk = Read();
            _reading = true;
            try
            {
                foreach (ConfigEntryBase e in _entries)
                {
                    if (_onDisk.TryGetValue(e.section + "\n" + e.key, out string text)) e.Deserialize(text);
                }
            }
            finally
            {
                _reading = false;
            }
        }

        public void Save()
        {
            var sb = new StringBuilder();
            var sections = new List<string>();
            foreach (ConfigEntryBase e in _entries) if (!sections.Contains(e.section)) sections.Add(e.section);
            foreach (string section in sections)
            {
                sb.AppendLine("[" + section + "]").AppendLine();
                foreach (ConfigEntryBase e in _entries)
                {
                    if (e.section != section) continue;
                    foreach (string line in (e.description.Description ?? "").Split('\n')) sb.AppendLine("## " + line);
                    sb.AppendLine("# Setting type: " + e.SettingType.Name);
                    sb.AppendLine("# Default value: " + ConfigEntryBase.Format(e.defaultValue));
                    sb.AppendLine(e.key + " = " + ConfigEntryBase.Format(e.Boxed)).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal void Changed()
        {
            if (!_reading) Save();
        }

        private Dictionary<string, string> Read()
        {
            var values = new Dictionary<string, string>();
            if (!File.Exists(ConfigFilePath)) return values;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                if (line[0] == '[' && line[line.Length - 1] == ']') { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) values[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return values;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName) { _sourceName = sourceName; }

        public void LogInfo(object data) { Write("Info", data); }
        public void LogMessage(object data) { Write("Message", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }

        private void Write(string level, object data)
        {
            Console.WriteLine("[" + level.PadRight(7) + ":" + _sourceName + "] " + data);
        }
    }
}
