using System;
using System.Globalization;
using Microsoft.Win32;

namespace ValvaTec.Updater
{
    /// <summary>
    /// Reads the checkpoint dates that the client stores as round-trip ISO 8601 strings.
    /// </summary>
    public class CheckpointRegistryStorage : AppRegistry
    {
        public CheckpointRegistryStorage(RegistryKey hive, string company, string product, string key)
            : base(hive, company, product, key)
        {
        }

        public DateTime GetTime()
        {
            return DateTime.UtcNow;
        }

        /// <summary>
        /// Returns the stored date in UTC, or defaultValue when it is missing or unreadable.
        /// </summary>
        public DateTime Get(string name, DateTime defaultValue)
        {
            return DateTime.TryParse(GetValue(name, ""), CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var date) ? date : defaultValue;
        }
    }
}
