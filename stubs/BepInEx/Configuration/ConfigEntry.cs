// Stand-in for BepInEx's Configuration.ConfigEntryBase and ConfigEntry<T> (namespace BepInEx.Configuration). Plain working replacement written from src/'s use; not BepInEx's code.
using System;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        /// <summary>
        /// This is a plain string here, whereas in BepInEx it is a ConfigDescription.
        /// </summary>
        public string Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, string description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, T value, string description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _value = value;
        }

        public T Value
        {
            get { return _value; }
            set
            {
                // There is no acceptable-value clamping and no ConfigFile-level SettingChanged
                // event here, and BepInEx applies both on set.
                if (Equals(_value, value)) return;
                _value = value;
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
                var h = SettingChanged;
                if (h != null) h(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get { return _value; }
            set { Value = (T)value; }
        }
    }
}
