using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace ValvaTec.Updater
{
    /// <summary>
    /// Settings are the public properties of a simple type (string, bool, int, double) of the
    /// derived class, read and set by name.
    /// </summary>
    public abstract class ConfigBase
    {
        private static readonly Type[] SimpleTypes = { typeof(string), typeof(bool), typeof(int), typeof(double) };

        public bool Debug { get; set; }
        public string Mode { get; set; } = "";

        public static string GetAssemblyName()
        {
            return typeof(ConfigBase).Assembly.GetName().Name;
        }

        public static string GetAssemblyVersion()
        {
            return typeof(ConfigBase).Assembly.GetName().Version.ToString();
        }

        public Dictionary<string, object> GetAll()
        {
            return Settings().ToDictionary(p => p.Name, p => p.GetValue(this));
        }

        public string GetAsString(string name)
        {
            return Convert.ToString(GetAll()[name], CultureInfo.InvariantCulture);
        }

        public object Get(string name, object defaultValue)
        {
            return GetAll().TryGetValue(name, out var value) ? value : defaultValue;
        }

        /// <summary>
        /// Converts value to the setting's type; an unknown name or a value that does not convert is
        /// logged as a warning and skipped.
        /// </summary>
        protected void Set(string name, string value)
        {
            var setting = Settings().FirstOrDefault(p => p.Name == name);
            if (setting == null)
            {
                Log.Warning("Unknown setting: " + name, "Set");
                return;
            }
            try
            {
                setting.SetValue(this, Convert.ChangeType(value, setting.PropertyType, CultureInfo.InvariantCulture));
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException)
            {
                Log.Warning(name + ": " + ex.Message, "Set");
            }
        }

        private IEnumerable<PropertyInfo> Settings()
        {
            return GetType().GetProperties().Where(p => p.CanWrite && SimpleTypes.Contains(p.PropertyType));
        }
    }
}
