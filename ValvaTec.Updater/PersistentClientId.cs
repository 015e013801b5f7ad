using System;

namespace ValvaTec.Updater
{
    /// <summary>
    /// This machine's client id: made once and stored, so every later run returns the same id.
    /// </summary>
    public class PersistentClientId
    {
        private const string ValueName = "ClientId";

        /// <summary>
        /// When true the id is kept under the company key SOFTWARE\RegistryCompanyName, shared by
        /// the company's products; otherwise under the product's config key.
        /// </summary>
        public bool ReadFromDalrotiaRegistry { get; set; }

        public string Get()
        {
            var config = Global.Config;
            var registry = ReadFromDalrotiaRegistry
                ? new AppRegistry(AppRegistry.LocalMachine, config.RegistryCompanyName, "", "")
                : new AppRegistry(AppRegistry.LocalMachine, config.RegistryCompanyName, config.RegistryProductName, config.RegistryConfigKey);
            var id = registry.GetValue(ValueName, "");
            if (string.IsNullOrEmpty(id))
            {
                id = Guid.NewGuid().ToString();
                try
                {
                    registry.SetValue(ValueName, id);
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
                {
                    // Without the right to write the machine's key the id holds for this run only.
                    Log.Warning(ex.Message, "PersistentClientId");
                }
            }
            return id;
        }
    }
}
