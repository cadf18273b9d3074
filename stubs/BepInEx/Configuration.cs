// Stand-in for BepInEx's configuration (BepInEx.Configuration), which cannot be had here: a .cfg file of
// [Section] headers, "## description" comments and "Key = value" lines, bound to typed entries.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private bool _loading;

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
        }

        public string ConfigFilePath { get; }

        /// <summary>
        /// When on, setting an entry's value saves the file.
        /// </summary>
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>
        /// The entry takes the value that the file already holds, clamped to its acceptable values.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Binding a section and key that is already bound adds a second entry here; BepInEx
            // returns the existing entry instead. BepInEx also saves the file after binding a new
            // entry when SaveOnConfigSet is on, which this stub does not do.
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            Load(new[] { entry });
            _entries.Add(entry);
            return entry;
        }

        /// <summary>
        /// Throws, changing nothing, when a line is none of a section header, a comment, a blank line
        /// or a setting.
        /// </summary>
        public void Reload() => Load(_entries);

        public void Save()
        {
            var text = new StringBuilder();
            foreach (var section in _entries.GroupBy(entry => entry.Definition.Section))
            {
                // Only the description comment is written for each entry; BepInEx also writes a
                // file header and comment lines with each setting's type and default value.
                text.AppendLine("[" + section.Key + "]").AppendLine();
                foreach (var entry in section)
                {
                    text.AppendLine("## " + entry.Description.Description);
                    text.AppendLine(entry.Definition.Key + " = " + entry.GetSerializedValue()).AppendLine();
                }
            }
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet && !_loading)
                Save();
        }

        private void Load(IEnumerable<ConfigEntryBase> entries)
        {
            var values = ReadFile();
            _loading = true;
            try
            {
                foreach (var entry in entries)
                {
                    if (values.TryGetValue(entry.Definition, out var text))
                        entry.SetSerializedValue(text);
                }
            }
            finally
            {
                _loading = false;
            }
        }

        private Dictionary<ConfigDefinition, string> ReadFile()
        {
            var values = new Dictionary<ConfigDefinition, string>();
            if (!File.Exists(ConfigFilePath))
                return values;

            var section = string.Empty;
            var lines = File.ReadAllLines(ConfigFilePath);
            for (var index = 0; index < lines.Length; index++)
            {
                var line = lines[index].Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                    continue;
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }

                var equals = line.IndexOf('=');
                // A line that is not a header, a comment, a blank line or a setting throws here;
                // BepInEx skips such lines instead.
                if (equals <= 0)
                    throw new FormatException($"Line {index + 1} is not a section, a comment or a setting: {line}");
                values[new ConfigDefinition(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
            return values;
        }
    }

    public sealed record ConfigDefinition(string Section, string Key);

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
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            // A minimum greater than the maximum is accepted here; BepInEx throws for it.
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
                return MinValue;
            if (MaxValue.CompareTo(value) < 0)
                return MaxValue;
            return value;
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        /// <summary>
        /// Text that does not convert to the setting's type leaves the value as it was.
        /// </summary>
        public void SetSerializedValue(string value)
        {
            object converted;
            try
            {
                converted = TomlTypeConverter.ConvertToValue(value, SettingType);
            }
            catch (Exception exception) when (exception is FormatException || exception is ArgumentException || exception is OverflowException)
            {
                return;
            }
            BoxedValue = converted;
        }

        protected object ClampValue(object value) => Description.AcceptableValues?.Clamp(value) ?? value;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _typedValue = defaultValue;
        }

        /// <summary>
        /// A set value is clamped to the acceptable values.
        /// </summary>
        public T Value
        {
            get => _typedValue;
            set
            {
                var clamped = (T)ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(_typedValue, clamped))
                    return;
                _typedValue = clamped;
                // No SettingChanged event is raised here, unlike BepInEx, which raises it for
                // every change.
                ConfigFile.OnSettingChanged();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public static class TomlTypeConverter
    {
        /// <summary>
        /// Booleans as true/false, numbers in the invariant culture's shortest form, enums by name.
        /// </summary>
        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(bool))
                return (bool)value ? "true" : "false";
            if (valueType.IsEnum)
                return value.ToString();
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType.IsEnum)
                return Enum.Parse(valueType, value, true);
            return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
        }
    }
}
