// Stand-in for BepInEx 5's configuration API: a plug-in's entries are bound to
// <ConfigPath>/<GUID>.cfg, kept in [Section] / key = value form that a user can edit.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<(string, string), string> _saved = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        internal ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path))
            {
                return;
            }
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#") && equals > 0)
                {
                    _saved[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
                }
            }
        }

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        /// <summary>
        /// Returns the entry already bound under that section and key, or a new one with the value
        /// saved in the file, or the default when it has none.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // Matches on type as well as section and key, so binding a key again with another type
            // adds a second entry. BepInEx finds the existing entry and throws when casting it to
            // the new type.
            ConfigEntry<T> entry = _entries.OfType<ConfigEntry<T>>().FirstOrDefault(bound => bound.Section == section && bound.Key == key);
            if (entry != null)
            {
                return entry;
            }
            entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (_saved.TryGetValue((section, key), out string text))
            {
                // Unparsable saved text throws out of Bind here. BepInEx logs a warning and keeps
                // the default.
                entry.Load(text);
            }
            _entries.Add(entry);
            Save();
            return entry;
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            Save();
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        }

        private void Save()
        {
            StringBuilder text = new StringBuilder();
            // Only bound entries are written, so values in the file that no entry has bound yet
            // are dropped. BepInEx keeps them when it saves.
            foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(entry => entry.Section))
            {
                text.Append('[').Append(section.Key).AppendLine("]");
                foreach (ConfigEntryBase entry in section)
                {
                    text.Append("## ").AppendLine(entry.Description?.Description);
                    text.Append(entry.Key).Append(" = ").AppendLine(entry.Serialize()).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile configFile, string section, string key, ConfigDescription description)
        {
            ConfigFile = configFile;
            Section = section;
            Key = key;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }

        public string Section { get; }

        public string Key { get; }

        public ConfigDescription Description { get; }

        internal abstract string Serialize();

        internal abstract void Load(string text);
    }

    /// <summary>A set clamps the value to the entry's range, saves the file and raises SettingChanged.</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, string section, string key, T defaultValue, ConfigDescription description)
            : base(configFile, section, key, description)
        {
            _value = Clamp(defaultValue);
        }

        public T Value
        {
            get => _value;
            set
            {
                value = Clamp(value);
                if (Equals(_value, value))
                {
                    return;
                }
                _value = value;
                ConfigFile.OnSettingChanged(this);
            }
        }

        private T Clamp(T value) => Description?.AcceptableValues is AcceptableValueBase range ? (T)range.Clamp(value) : value;

        internal override string Serialize() => _value is IConvertible convertible ? convertible.ToString(CultureInfo.InvariantCulture) : _value.ToString();

        internal override void Load(string text)
        {
            Type type = typeof(T);
            object value = type == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(text)
                : type.IsEnum ? Enum.Parse(type, text, true)
                : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            _value = Clamp((T)value);
        }
    }

    public class ConfigDescription
    {
        /// <summary>
        /// The tags are dropped here. BepInEx keeps them in a Tags property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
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
        /// <summary>
        /// There is no check on the bounds here. BepInEx throws when the minimum is above the
        /// maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }

        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
            {
                return MinValue;
            }
            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }

        public ConfigEntryBase ChangedSetting { get; }
    }

    /// <summary>A main key with modifiers; in the file it reads as "F8 + LeftControl".</summary>
    public struct KeyboardShortcut
    {
        private readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = modifiers;
        }

        public KeyCode MainKey { get; }

        public IEnumerable<KeyCode> Modifiers => _modifiers ?? Array.Empty<KeyCode>();

        /// <summary>True when the main key went down this frame and every modifier is held.</summary>
        public bool IsPressed() => Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        public override string ToString() => string.Join(" + ", Modifiers.Prepend(MainKey));

        internal static KeyboardShortcut Deserialize(string text)
        {
            // An unknown key name throws here. BepInEx logs an error and returns an empty
            // shortcut.
            KeyCode[] keys = text.Split('+').Select(key => (KeyCode)Enum.Parse(typeof(KeyCode), key.Trim(), true)).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}
