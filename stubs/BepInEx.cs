// Stand-in for the BepInEx mod loader's plug-in side (BepInEx.dll): the plug-in attribute, the base
// class with its log and config file, and config entries with value ranges. The host (example/)
// does the loader's part of finding the plug-in type and adding it to a GameObject.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is dropped in this stub, which has no Version property, unlike
        /// BepInEx, whose attribute keeps the version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _name;

        public ManualLogSource(string sourceName) => _name = sourceName;

        public void LogInfo(object data) => Console.WriteLine("[Info   :" + _name + "] " + data);
        public void LogWarning(object data) => Console.WriteLine("[Warning:" + _name + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    // The settings file: "[Section]" lines, then "Key = Value" lines, "#" starts a comment.
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _read = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public event EventHandler SettingChanged;

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0) _read[section + "/" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Binding a section and key a second time adds another entry in this stub, unlike
            // BepInEx, which hands back the entry already bound.
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (_read.TryGetValue(entry.Path, out string text))
            {
                try { entry.SetSerializedValue(text); }
                catch (Exception) { Console.WriteLine("[Warning:BepInEx] " + entry.Path + ": '" + text + "' is not valid, the default is kept."); }
            }
            _entries.Add(entry);
            Save();
            return entry;
        }

        // For the host: sets an entry ("Section/Key") from text, as an edit of the file would.
        // Returns the value it had; throws for an unknown entry or a value that does not parse.
        public string Set(string path, string text)
        {
            ConfigEntryBase entry = _entries.Find(e => e.Path == path) ?? throw new KeyNotFoundException("no setting " + path);
            string old = entry.GetSerializedValue();
            entry.SetSerializedValue(text);
            return old;
        }

        internal void OnSettingChanged()
        {
            Save();
            // Raised with empty arguments in this stub, unlike BepInEx, whose event arguments name
            // the entry that changed.
            SettingChanged?.Invoke(this, EventArgs.Empty);
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            using (var w = new StreamWriter(_path))
                foreach (var section in _entries.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    w.WriteLine("[" + section.Key + "]");
                    foreach (ConfigEntryBase e in section.OrderBy(e => e.Key, StringComparer.Ordinal))
                    {
                        w.WriteLine();
                        w.WriteLine("## " + e.Description.Description);
                        w.WriteLine("# Default value: " + e.DefaultText);
                        if (e.Description.AcceptableValues != null) w.WriteLine("# Acceptable values: " + e.Description.AcceptableValues);
                        w.WriteLine(e.Key + " = " + e.GetSerializedValue());
                    }
                    w.WriteLine();
                }
        }
    }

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
        private readonly T _min, _max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            _min = minValue;
            _max = maxValue;
        }

        public override object Clamp(object value)
        {
            if (_min.CompareTo(value) > 0) return _min;
            if (_max.CompareTo(value) < 0) return _max;
            return value;
        }

        public override string ToString() => "from " + _min + " to " + _max;
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key;
        internal ConfigDescription Description;
        internal string Path => Section + "/" + Key;
        internal abstract string DefaultText { get; }
        internal abstract string GetSerializedValue();
        internal abstract void SetSerializedValue(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private static readonly TypeConverter Converter = TypeDescriptor.GetConverter(typeof(T));
        private readonly ConfigFile _file;
        private readonly T _default;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
        {
            _file = file;
            Section = section;
            Key = key;
            Description = description;
            _default = defaultValue;
            _value = defaultValue;
        }

        public T Value
        {
            get => _value;
            set
            {
                if (Description.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
                if (EqualityComparer<T>.Default.Equals(value, _value)) return;
                _value = value;
                _file.OnSettingChanged();
            }
        }

        internal override string DefaultText => Converter.ConvertToInvariantString(_default);
        internal override string GetSerializedValue() => Converter.ConvertToInvariantString(_value);
        internal override void SetSerializedValue(string text) => Value = (T)Converter.ConvertFromInvariantString(text);
    }
}
