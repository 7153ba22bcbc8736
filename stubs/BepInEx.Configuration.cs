// Stand-in for BepInEx's configuration (BepInEx.Configuration: ConfigFile, ConfigEntry, ConfigDefinition,
// ConfigDescription, AcceptableValueRange, SettingChangedEventArgs): settings bound to a .cfg text file
// that is read and written for real. The format: "[Section]" headers, "## description" lines,
// "# Setting type:", "# Default value:" and "# Acceptable value..." comment lines, and "Key = Value" lines,
// with values in invariant culture. Keys in the file that nothing has bound are kept and written back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public sealed partial class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        // Characters that would break the file format.
        private static readonly char[] InvalidChars = { '=', '\n', '\t', '\\', '"', '\'', '[', ']' };

        public ConfigDefinition(string section, string key)
        {
            CheckName(section, nameof(section));
            CheckName(key, nameof(key));
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        private static void CheckName(string value, string name)
        {
            if (value == null) throw new ArgumentNullException(name);
            if (value != value.Trim())
                throw new ArgumentException("A section or key cannot start or end with whitespace: '" + value + "'", name);
            if (value.IndexOfAny(InvalidChars) >= 0)
                throw new ArgumentException("A section or key cannot contain = \\n \\t \\ \" ' [ ]: '" + value + "'", name);
        }

        public bool Equals(ConfigDefinition other) =>
            other != null && string.Equals(Section, other.Section) && string.Equals(Key, other.Key);

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);

        public override int GetHashCode() => (Section.GetHashCode() * 397) ^ Key.GetHashCode();

        public static bool operator ==(ConfigDefinition left, ConfigDefinition right) => Equals(left, right);
        public static bool operator !=(ConfigDefinition left, ConfigDefinition right) => !Equals(left, right);

        public override string ToString() => Section + "." + Key;
    }

    public partial class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? throw new ArgumentNullException(nameof(description));
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract partial class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public Type ValueType { get; }

        /// <summary>Brings a value into the accepted set.</summary>
        public abstract object Clamp(object value);

        /// <summary>The "# Acceptable value..." comment line written above the setting.</summary>
        public abstract string ToDescriptionString();
    }

    public partial class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue == null) throw new ArgumentNullException(nameof(maxValue));
            if (minValue == null) throw new ArgumentNullException(nameof(minValue));
            if (minValue.CompareTo(maxValue) >= 0)
                throw new ArgumentException("minValue has to be lower than maxValue");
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

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + ValueText.ToText(MinValue, typeof(T)) + " to " + ValueText.ToText(MaxValue, typeof(T));
    }

    public sealed partial class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }

        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract partial class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile ?? throw new ArgumentNullException(nameof(configFile));
            Definition = definition ?? throw new ArgumentNullException(nameof(definition));
            SettingType = settingType;
            Description = configDescription ?? new ConfigDescription("");
            if (Description.AcceptableValues != null && !SettingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException("The acceptable values of " + definition + " are for another type than " + settingType.Name);
            DefaultValue = defaultValue;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }

        /// <summary>Setting it to another value raises SettingChanged (and saves if the file says so).</summary>
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => ValueText.ToText(BoxedValue, SettingType);

        /// <summary>Sets the value from its text form; text that does not parse is logged and ignored.</summary>
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = ValueText.FromText(value, SettingType); }
            catch (Exception e) { ConfigFile.Log.LogWarning(ParseWarning(value, e)); }
        }

        // The value read from the file when the setting is bound: taken in without a change event.
        internal void LoadSerializedValue(string value)
        {
            try { SetInitialValue(ValueText.FromText(value, SettingType)); }
            catch (Exception e) { ConfigFile.Log.LogWarning(ParseWarning(value, e)); }
        }

        internal abstract void SetInitialValue(object value);

        private string ParseWarning(string value, Exception e) =>
            $"Value \"{value}\" of setting \"{Definition}\" could not be parsed and is ignored: {e.Message}";

        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);

        internal void WriteDescription(StringBuilder sb)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                foreach (string line in Description.Description.Split('\n'))
                    sb.Append("## ").AppendLine(line.TrimEnd('\r'));
            sb.Append("# Setting type: ").AppendLine(SettingType.Name);
            sb.Append("# Default value: ").AppendLine(ValueText.ToText(DefaultValue, SettingType));
            if (Description.AcceptableValues != null)
                sb.AppendLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum)
                sb.Append("# Acceptable values: ").AppendLine(string.Join(", ", Enum.GetNames(SettingType)));
        }
    }

    public sealed partial class ConfigEntry<T> : ConfigEntryBase
    {
        private T _typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _typedValue = Clamp(defaultValue);
            // The entry's own event is raised from the file's, so both follow one subscription order.
            configFile.SettingChanged += (sender, args) =>
            {
                if (args.ChangedSetting == this) SettingChanged?.Invoke(sender, args);
            };
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _typedValue;
            set
            {
                value = Clamp(value);
                if (Equals(_typedValue, value)) return;
                _typedValue = value;
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        internal override void SetInitialValue(object value) => _typedValue = Clamp((T)value);

        private T Clamp(T value) =>
            Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
    }

    public partial class ConfigFile
    {
        internal static readonly ManualLogSource Log = Logger.CreateLogSource("BepInEx");

        private readonly BepInPlugin _ownerMetadata;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Keys read from the file that nothing has bound (yet), with their text values.
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private bool _reloading;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath ?? throw new ArgumentNullException(nameof(configPath)));
            _ownerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        /// <summary>When true (the default), every changed value and every new binding rewrites the file.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>The bound settings (a copy).</summary>
        public ICollection<ConfigDefinition> Keys => _entries.Keys.ToList();

        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description, null));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        /// <summary>
        /// Returns the entry of the definition, made on the first call: its value is the one in the file,
        /// else the default. Binding the same definition again returns the same entry.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!ValueText.CanConvert(typeof(T)))
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system (bool, int, float, string and enums are)");
            if (_entries.TryGetValue(configDefinition, out var existing))
                return (ConfigEntry<T>)existing;

            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            _entries[configDefinition] = entry;
            if (_orphans.TryGetValue(configDefinition, out string text))
            {
                entry.LoadSerializedValue(text);
                _orphans.Remove(configDefinition);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Drops a bound setting, so the file is written without it.</summary>
        public bool Remove(ConfigDefinition key)
        {
            bool removed = _entries.Remove(key);
            if (SaveOnConfigSet) Save();
            return removed;
        }

        /// <summary>
        /// Reads the file again: bound settings take its values (raising SettingChanged where one changes),
        /// the other keys are kept as they are.
        /// </summary>
        public void Reload()
        {
            var values = new Dictionary<ConfigDefinition, string>();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                values[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }

            _orphans.Clear();
            _reloading = true;
            try
            {
                foreach (var kv in values)
                {
                    if (_entries.TryGetValue(kv.Key, out var entry)) entry.SetSerializedValue(kv.Value);
                    else _orphans[kv.Key] = kv.Value;
                }
            }
            finally { _reloading = false; }
        }

        /// <summary>Writes every bound setting and every kept unbound key, sections and keys in order.</summary>
        public void Save()
        {
            var sb = new StringBuilder();
            if (_ownerMetadata != null)
            {
                sb.AppendLine($"## Settings file was created by plugin {_ownerMetadata.Name} v{_ownerMetadata.Version}");
                sb.AppendLine($"## Plugin GUID: {_ownerMetadata.GUID}");
                sb.AppendLine();
            }
            var sections = _entries.Keys.Concat(_orphans.Keys)
                .GroupBy(d => d.Section)
                .OrderBy(g => g.Key, StringComparer.Ordinal);
            foreach (var group in sections)
            {
                sb.Append('[').Append(group.Key).AppendLine("]");
                sb.AppendLine();
                foreach (ConfigDefinition def in group.OrderBy(d => d.Key, StringComparer.Ordinal))
                {
                    if (_entries.TryGetValue(def, out var entry))
                    {
                        entry.WriteDescription(sb);
                        sb.Append(def.Key).Append(" = ").AppendLine(entry.GetSerializedValue());
                    }
                    else
                        sb.Append(def.Key).Append(" = ").AppendLine(_orphans[def]);
                    sb.AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
        }

        // Saves (unless values come from the file itself) and raises SettingChanged; a handler that
        // throws is logged and does not stop the others.
        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            if (SaveOnConfigSet && !_reloading) Save();
            var handlers = SettingChanged;
            if (handlers == null) return;
            var args = new SettingChangedEventArgs(changedEntry);
            foreach (EventHandler<SettingChangedEventArgs> handler in handlers.GetInvocationList())
            {
                try { handler(sender, args); }
                catch (Exception e) { Log.LogError(e); }
            }
        }
    }

    // Text form of setting values: invariant culture; enums by name (a number also parses);
    // strings with \ \n \r \t escaped.
    internal static class ValueText
    {
        internal static bool CanConvert(Type type) =>
            type == typeof(bool) || type == typeof(int) || type == typeof(float) || type == typeof(string) || type.IsEnum;

        internal static string ToText(object value, Type type)
        {
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (type == typeof(string)) return Escape((string)value);
            if (type.IsEnum) return value.ToString();
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal static object FromText(string text, Type type)
        {
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(int)) return int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (type == typeof(float)) return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (type == typeof(string)) return Unescape(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            throw new ArgumentException("Unsupported setting type " + type);
        }

        private static string Escape(string s)
        {
            if (s == null) return "";
            return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
        }

        private static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\' && i + 1 < s.Length)
                {
                    char n = s[++i];
                    switch (n)
                    {
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case '\\': sb.Append('\\'); break;
                        default: sb.Append(c).Append(n); break;
                    }
                }
                else sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
