// Stand-in for BepInEx.Configuration (the loader's .cfg settings): written from the plug-in's calls, not from BepInEx.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    /// <summary>A .cfg file: `[Section]`, `## description`, `# Setting type/Default value/Acceptable ...` comments, `key = value`.
    /// Values in the file that no Bind has claimed yet are kept and written back.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> _entries = new Dictionary<(string, string), ConfigEntryBase>();
        private Dictionary<(string, string), string> _fileValues = new Dictionary<(string, string), string>();
        private bool _loading;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) _fileValues = Read();
            else if (saveOnInit) Save();
        }
        public string ConfigFilePath { get; }
        /// <summary>True: every change of a value (and every new Bind) writes the file.</summary>
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler ConfigReloaded;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (_entries.TryGetValue((section, key), out var old)) return (ConfigEntry<T>)old;
            // Nothing here checks that the acceptable values match the setting type, that the type
            // has a text converter, or that section and key are free of characters such as = and
            // brackets; BepInEx throws ArgumentException in each of these cases.
            var e = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription(""));
            _entries[(section, key)] = e;
            if (_fileValues.TryGetValue((section, key), out var text)) { _loading = true; try { e.SetSerializedValue(text); } finally { _loading = false; } }
            if (SaveOnConfigSet) Save();
            return e;
        }

        /// <summary>Re-reads the file into the same entries (ranges and lists applied), then raises ConfigReloaded.</summary>
        public void Reload()
        {
            _fileValues = Read();
            _loading = true;
            try { foreach (var kv in _entries) if (_fileValues.TryGetValue(kv.Key, out var text)) kv.Value.SetSerializedValue(text); }
            finally { _loading = false; }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var all = new SortedDictionary<string, SortedDictionary<string, string>>(StringComparer.Ordinal);
            SortedDictionary<string, string> Sec(string s) => all.TryGetValue(s, out var d) ? d : all[s] = new SortedDictionary<string, string>(StringComparer.Ordinal);
            foreach (var kv in _fileValues) if (!_entries.ContainsKey(kv.Key)) Sec(kv.Key.Item1)[kv.Key.Item2] = kv.Key.Item2 + " = " + kv.Value + "\n";
            foreach (var kv in _entries) Sec(kv.Key.Item1)[kv.Key.Item2] = kv.Value.Block();
            var sb = new StringBuilder();
            foreach (var sec in all)
            {
                sb.Append('[').Append(sec.Key).Append("]\n\n");
                foreach (var block in sec.Value.Values) sb.Append(block).Append('\n');
            }
            File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
        }

        private Dictionary<(string, string), string> Read()
        {
            var d = new Dictionary<(string, string), string>();
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) d[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
            return d;
        }

        internal void OnChanged(ConfigEntryBase e)
        {
            if (_loading) return;
            if (SaveOnConfigSet) Save();
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(e));
        }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
        public ConfigEntryBase ChangedSetting { get; }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description ?? ""; AcceptableValues = acceptableValues; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile file, string section, string key, Type type, object defaultValue, ConfigDescription description)
        { ConfigFile = file; Section = section; Key = key; SettingType = type; DefaultValue = defaultValue; Description = description; }
        public ConfigFile ConfigFile { get; }
        public string Section { get; } public string Key { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }
        public string GetSerializedValue() => TomlConvert.ToText(BoxedValue, SettingType);
        /// <summary>Sets the value from its text in the file; text that does not parse leaves the value as it is.</summary>
        public void SetSerializedValue(string text)
        {
            object v;
            try { v = TomlConvert.FromText(text, SettingType); }
            catch (Exception) { Console.WriteLine($"[Warning:   BepInEx] Config value of setting \"{Section}.{Key}\" could not be parsed and will be ignored: {text}"); return; }
            BoxedValue = v;
        }
        internal string Block()
        {
            var sb = new StringBuilder();
            if (Description.Description.Length > 0)
                foreach (var l in Description.Description.Split('\n')) sb.Append("## ").Append(l.TrimEnd('\r')).Append('\n');
            sb.Append("# Setting type: ").Append(SettingType.Name).Append('\n');
            sb.Append("# Default value: ").Append(TomlConvert.ToText(DefaultValue, SettingType)).Append('\n');
            // An enum setting without acceptable values gets no "# Acceptable values" line in this
            // stub; BepInEx lists the enum's names there, and for a flags enum it also adds a note
            // on joining several values with commas.
            if (Description.AcceptableValues != null) sb.Append(Description.AcceptableValues.ToDescriptionString()).Append('\n');
            sb.Append(Key).Append(" = ").Append(GetSerializedValue()).Append('\n');
            return sb.ToString();
        }
    }

    /// <summary>
    /// This stub has no per-entry SettingChanged event, so changes are seen only through
    /// ConfigFile.SettingChanged; the BepInEx ConfigEntry&lt;T&gt; also raises its own event for
    /// changes to that one entry.
    /// </summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, typeof(T), defaultValue, description) { _value = Clamp(defaultValue); }
        /// <summary>Setting applies the acceptable values (range clamps, list falls back to its first entry),
        /// then, when the value changed, saves the file and raises SettingChanged.</summary>
        public T Value
        {
            get => _value;
            set
            {
                var v = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(v, _value)) return;
                _value = v;
                ConfigFile.OnChanged(this);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
        private T Clamp(T v) => Description?.AcceptableValues is { } a ? (T)a.Clamp(v) : v;
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (minValue.CompareTo(maxValue) > 0) throw new ArgumentException("minValue must be lower than maxValue");
            MinValue = minValue; MaxValue = maxValue;
        }
        public T MinValue { get; } public T MaxValue { get; }
        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        public override string ToDescriptionString() => $"# Acceptable value range: From {TomlConvert.ToText(MinValue, typeof(T))} to {TomlConvert.ToText(MaxValue, typeof(T))}";
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null || acceptableValues.Length == 0) throw new ArgumentException("At least one acceptable value is needed");
            AcceptableValues = acceptableValues;
        }
        public T[] AcceptableValues { get; }
        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];
        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(x => x.Equals(v));
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => TomlConvert.ToText(x, typeof(T))));
    }

    /// <summary>Text form of the setting types the plug-in binds (int, float, bool, string, enums, KeyboardShortcut).</summary>
    public static class TomlConvert
    {
        public static string ToText(object value, Type type)
        {
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (type == typeof(string)) return Escape((string)value ?? "");
            if (value is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            return value?.ToString() ?? "";
        }
        public static object FromText(string text, Type type)
        {
            text = text.Trim();
            if (type == typeof(string)) return Unescape(text);
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(int)) return int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (type == typeof(float)) return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (type == typeof(double)) return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
        // One value per line: line breaks and backslashes in strings are written as \n, \r, \\.
        private static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r");
        private static string Unescape(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 == s.Length) { sb.Append(s[i]); continue; }
                char c = s[++i];
                sb.Append(c == 'n' ? '\n' : c == 'r' ? '\r' : c == '\\' ? '\\' : c);
            }
            return sb.ToString();
        }
    }

    /// <summary>A key with optional modifier keys; printed and parsed as "F8" or "LeftAlt + E" (modifiers first).</summary>
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        private readonly KeyCode[] _modifiers;
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { MainKey = mainKey; _modifiers = modifiers ?? new KeyCode[0]; }
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => _modifiers ?? new KeyCode[0];

        /// <summary>True in the frame the main key goes down while every modifier is held.</summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersHeld();
        /// <summary>True while the main key and every modifier are held.</summary>
        public bool IsPressed() => MainKey != KeyCode.None && Input.GetKey(MainKey) && ModifiersHeld();
        /// <summary>True in the frame the main key goes up while every modifier is held.</summary>
        public bool IsUp() => MainKey != KeyCode.None && Input.GetKeyUp(MainKey) && ModifiersHeld();
        /// <summary>
        /// Only the listed modifiers are tested, so holding extra keys does not stop a match;
        /// BepInEx also requires every other key to be up, so there Ctrl+Shift+E does not count as
        /// Ctrl+E.
        /// </summary>
        private bool ModifiersHeld() => Modifiers.All(Input.GetKey);

        public override string ToString() => MainKey == KeyCode.None ? "" : string.Join(" + ", Modifiers.Append(MainKey));
        public static KeyboardShortcut Deserialize(string text)
        {
            // An unknown key name throws here, and SetSerializedValue then keeps the old value;
            // BepInEx catches that failure, logs an error and returns the empty shortcut instead.
            var keys = (text ?? "").Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s.Length > 0)
                .Select(s => (KeyCode)Enum.Parse(typeof(KeyCode), s, true)).ToArray();
            return keys.Length == 0 ? new KeyboardShortcut(KeyCode.None) : new KeyboardShortcut(keys[keys.Length - 1], keys.Take(keys.Length - 1).ToArray());
        }
        public bool Equals(KeyboardShortcut o) => MainKey == o.MainKey && Modifiers.SequenceEqual(o.Modifiers);
        public override bool Equals(object obj) => obj is KeyboardShortcut k && Equals(k);
        public override int GetHashCode() => Modifiers.Aggregate((int)MainKey, (h, k) => h * 31 + (int)k);
    }
}
