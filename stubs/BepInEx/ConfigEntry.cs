// Stand-in for the BepInEx mod loader: one setting of a ConfigFile.
using System;
using System.Globalization;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        static readonly ManualLogSource log = new ManualLogSource("BepInEx");

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        /// <summary>Sets the value from its text, as written in the file. Text that cannot be read is
        /// logged and the value stays as it was.</summary>
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = Parse(value.Trim(), SettingType); }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
            {
                log.LogWarning("setting '" + Definition.Key + "' in [" + Definition.Section + "]: cannot read '"
                    + value + "' as " + SettingType.Name + ", kept " + GetSerializedValue());
            }
        }

        public string GetSerializedValue() => ToText(BoxedValue);

        protected object Clamp(object value) => Description.AcceptableValues?.Clamp(value) ?? value;

        static object Parse(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(float)) return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (type == typeof(int)) return int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        internal static string ToText(object value) => value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture), // numbers, enums by name
            _ => value?.ToString() ?? ""
        };
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T current;

        /// <summary>Raised after Value has changed (not when set to what it already was).</summary>
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            current = (T)Clamp(defaultValue);
        }

        public T Value
        {
            get => current;
            set
            {
                value = (T)Clamp(value);
                if (Equals(current, value)) return;
                current = value;
                ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }
}
