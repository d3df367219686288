// Stand-in for BepInEx.Configuration's ConfigEntryBase / ConfigEntry<T>: a bound setting whose Value setter, on a
// change, saves the file (SaveOnConfigSet) and raises SettingChanged.
using System;
using System.Collections.Generic;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected internal ConfigEntryBase(Type settingType, ConfigFile configFile, ConfigDefinition definition, ConfigDescription description, object defaultValue)
        {
            SettingType = settingType;
            ConfigFile = configFile;
            Definition = definition;
            Description = description ?? ConfigDescription.Empty;
            DefaultValue = defaultValue;
        }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        /// <summary>Sets the value from its config-file text; text that doesn't parse is logged and ignored.</summary>
        public void SetSerializedValue(string value)
        {
            if (TryParse(value, out object parsed)) BoxedValue = parsed;
        }

        internal abstract void LoadSerializedValue(string value);

        protected bool TryParse(string value, out object parsed)
        {
            try
            {
                parsed = TomlTypeConverter.ConvertToValue(value, SettingType);
                if (parsed == null && SettingType.IsValueType) throw new FormatException("no value");
                return true;
            }
            catch (Exception e)
            {
                ConfigFile.Log.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}");
                parsed = null;
                return false;
            }
        }

        internal void WriteDescription(StringBuilder sb)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                foreach (string line in Description.Description.Replace("\r", "").Split('\n')) sb.Append("## ").Append(line).AppendLine();
            sb.Append("# Setting type: ").Append(SettingType.Name).AppendLine();
            sb.Append("# Default value: ").Append(TomlTypeConverter.ConvertToString(DefaultValue, SettingType)).AppendLine();
            if (SettingType.IsEnum)
                sb.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(SettingType))).AppendLine();
        }

        protected void OnSettingChanged() => ConfigFile.OnSettingChanged(this);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(typeof(T), configFile, definition, description, defaultValue)
        {
            _value = defaultValue;
        }

        public T Value
        {
            get => _value;
            set
            {
                // The setter compares and raises the events but never clamps the value, since
                // ConfigDescription here carries no acceptable values; BepInEx first clamps the
                // value to the description's acceptable range or list.
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                OnSettingChanged();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        internal override void LoadSerializedValue(string value)
        {
            if (TryParse(value, out object parsed)) _value = (T)parsed;
        }
    }
}
