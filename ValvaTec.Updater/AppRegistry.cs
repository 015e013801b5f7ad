using System;
using System.Globalization;
using System.Linq;
using Microsoft.Win32;

namespace ValvaTec.Updater
{
    /// <summary>
    /// One key of the product under SOFTWARE\company\product\key; empty parts are left out.
    /// </summary>
    public class AppRegistry
    {
        public static readonly RegistryKey LocalMachine = Registry.LocalMachine;
        public static readonly RegistryKey CurrentUser = Registry.CurrentUser;

        public AppRegistry(RegistryKey hive, string company, string product, string key)
        {
            Hive = hive;
            Path = string.Join(@"\", new[] { "SOFTWARE", company, product, key }.Where(part => !string.IsNullOrEmpty(part)));
        }

        public RegistryKey Hive { get; }
        public string Path { get; }

        /// <summary>
        /// Returns the stored value as a string, or defaultValue when the key or value is missing.
        /// </summary>
        public string GetValue(string name, string defaultValue)
        {
            using (var key = Hive.OpenSubKey(Path))
            {
                var value = key?.GetValue(name);
                return value == null ? defaultValue : Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        public void SetValue(string name, string value)
        {
            using (var key = Hive.CreateSubKey(Path))
                key.SetValue(name, value);
        }
    }
}
