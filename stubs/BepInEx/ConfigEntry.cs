// Stand-in for BepInEx (the plugin loader): one bound setting of a ConfigFile. Values are written
// as invariant-culture text on one line; setting Value writes the file.
using System;
using System.ComponentModel;
using System.Globalization;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile file, string section, string key, string description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            Description = description;
        }

        public ConfigFile ConfigFile { get; private set; }

        public string Section { get; private set; }

        public string Key { get; private set; }

        public string Description { get; private set; }

        public abstract Type SettingType { get; }

        internal abstract void SetFromText(string text);

        internal abstract string ValueText();

        internal abstract string DefaultText();
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(file, section, key, description)
        {
            DefaultValue = defaultValue;
            _value = defaultValue;
        }

        public T DefaultValue { get; private set; }

        public override Type SettingType
        {
            get { return typeof(T); }
        }

        public T Value
        {
            get { return _value; }
            set
            {
                if (Equals(_value, value)) return;
                _value = value;
                // Unlike BepInEx, no SettingChanged event is raised here; the file is only saved.
                ConfigFile.EntryChanged();
            }
        }

        internal override void SetFromText(string text)
        {
            // Unlike BepInEx, which logs a warning and keeps the current value when text cannot be
            // parsed, this stub falls back to the default without logging.
            try
            {
                Type t = typeof(T);
                object v;
                if (t == typeof(string)) v = text;
                else if (t.IsEnum) v = Enum.Parse(t, text, true);
                else if (t == typeof(bool)) v = bool.Parse(text);
                else v = TypeDescriptor.GetConverter(t).ConvertFromString(null, CultureInfo.InvariantCulture, text);
                _value = (T)v;
            }
            catch (Exception)
            {
                _value = DefaultValue;   // unreadable text: the default stands
            }
        }

        internal override string ValueText()
        {
            return ToText(_value);
        }

        internal override string DefaultText()
        {
            return ToText(DefaultValue);
        }

        private static string ToText(T v)
        {
            if (v == null) return "";
            if (v is bool) return (bool)(object)v ? "true" : "false";
            IFormattable f = v as IFormattable;
            string s = f != null && !(v is Enum) ? f.ToString(null, CultureInfo.InvariantCulture) : v.ToString();
            return s.Replace("\r", " ").Replace("\n", " ");
        }
    }
}
