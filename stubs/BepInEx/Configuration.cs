// Stand-in for BepInEx.Configuration: a .cfg file of sections and entries, read and written as BepInEx does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace BepInEx.Configuration
{
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new();
        readonly Dictionary<ConfigDefinition, string> orphans = new();
        readonly BepInPlugin owner;
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        /// <summary>
        /// BepInEx throws an ArgumentException when no TOML converter handles T, but this stub
        /// binds any T. Its values are then read back through Toml, which covers only strings,
        /// bools, enums and what Convert.ChangeType accepts.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var def = new ConfigDefinition(section, key);
            if (entries.TryGetValue(def, out var old)) return (ConfigEntry<T>)old;
            var e = new ConfigEntry<T>(this, def, defaultValue, configDescription);
            entries[def] = e;
            if (orphans.TryGetValue(def, out var text))
            {
                e.SetSerializedValue(text);
                orphans.Remove(def);
            }
            if (SaveOnConfigSet) Save();
            return e;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entries.TryGetValue(new ConfigDefinition(section, key), out var e);
            entry = e as ConfigEntry<T>;
            return entry != null;
        }

        public void Reload()
        {
            orphans.Clear();
            var section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                var kv = line.Split(new[] { '=' }, 2);
                if (kv.Length != 2) continue;
                var def = new ConfigDefinition(section, kv[0].Trim());
                if (entries.TryGetValue(def, out var e)) e.SetSerializedValue(kv[1].Trim());
                else orphans[def] = kv[1].Trim();
            }
        }

        public void Save()
        {
            var w = new StringBuilder();
            if (owner != null)
                w.Append($"## Settings file was created by plugin {owner.Name} v{owner.Version}\n## Plugin GUID: {owner.GUID}\n\n");
            var all = entries.Select(x => (x.Key, e: x.Value, v: x.Value.GetSerializedValue()))
                .Concat(orphans.Select(x => (x.Key, e: (ConfigEntryBase)null, v: x.Value)));
            foreach (var s in all.GroupBy(x => x.Key.Section).OrderBy(x => x.Key, StringComparer.Ordinal))
            {
                w.Append($"[{s.Key}]\n");
                foreach (var x in s)
                {
                    w.Append('\n');
                    x.e?.WriteDescription(w);
                    w.Append($"{x.Key.Key} = {x.v}\n");
                }
                w.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, w.ToString().Replace("\n", Environment.NewLine));
        }

        internal void Changed()
        {
            if (SaveOnConfigSet) Save();
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key)
        {
            Section = section; Key = key;
        }
        public bool Equals(ConfigDefinition o) => o != null && o.Section == Section && o.Key == Key;
        public override bool Equals(object o) => Equals(o as ConfigDefinition);
        public override int GetHashCode() => (Section, Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? ""; AcceptableValues = acceptableValues;
        }
        public static ConfigDescription Empty { get; } = new("");
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (minValue.CompareTo(maxValue) >= 0) throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue; MaxValue = maxValue;
        }
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        public override string ToDescriptionString() =>
            $"# Acceptable value range: From {Toml.Write(MinValue, typeof(T))} to {Toml.Write(MaxValue, typeof(T))}";
    }

    /// <summary>
    /// There is no constructor here, so AcceptableValues stays null unless a subclass overrides it.
    /// BepInEx's AcceptableValueList takes params T[] and throws when that list is null or empty.
    /// </summary>
    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public virtual T[] AcceptableValues { get; }
        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];
        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(x => x.Equals(v));
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => x.ToString()));
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile; Definition = definition; SettingType = settingType; DefaultValue = defaultValue;
            Description = configDescription ?? ConfigDescription.Empty;
        }

        public string GetSerializedValue() => Toml.Write(BoxedValue, SettingType);

        public void SetSerializedValue(string value)
        {
            try { BoxedValue = Toml.Read(value, SettingType); }
            catch (Exception e)
            {
                Logging.Logger.CreateLogSource("BepInEx").LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}");
            }
        }

        protected object ClampValue(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;

        internal void WriteDescription(StringBuilder w)
        {
            if (!string.IsNullOrEmpty(Description.Description)) w.Append("## " + Description.Description.Replace("\n", "\n## ") + "\n");
            w.Append("# Setting type: " + SettingType.Name + "\n");
            w.Append("# Default value: " + Toml.Write(DefaultValue, SettingType) + "\n");
            if (Description.AcceptableValues != null) w.Append(Description.AcceptableValues.ToDescriptionString() + "\n");
            else if (SettingType.IsEnum) w.Append("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)) + "\n");
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T typed;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) => typed = (T)ClampValue(defaultValue);

        public T Value
        {
            get => typed;
            set
            {
                value = (T)ClampValue(value);
                if (Equals(typed, value)) return;
                typed = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.Changed();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    // The value text of each setting type, as BepInEx's TomlTypeConverter writes it.
    static class Toml
    {
        public static string Write(object v, Type t)
        {
            if (t == typeof(string)) return ((string)v ?? "").Replace("\\", @"\\").Replace("\n", @"\n").Replace("\r", @"\r").Replace("\t", @"\t").Replace("\"", "\\\"");
            if (t == typeof(bool)) return v.ToString().ToLowerInvariant();
            if (t.IsEnum) return v.ToString();
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public static object Read(string s, Type t)
        {
            if (t == typeof(string)) return Regex.Unescape(s);
            if (t == typeof(bool)) return bool.Parse(s);
            if (t.IsEnum) return Enum.Parse(t, s, true);
            return Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
        }
    }
}
