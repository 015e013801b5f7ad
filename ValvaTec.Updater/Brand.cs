/*
 * Compile-time brand constants: registry company and product names, the brand name, two update
 * check URLs, an event name prefix and token, and install folder and executable names. Being
 * const, their values are copied into referencing code at compile time, so changing one requires
 * recompiling its users.
 */
using ValvaTec.Common;

namespace ValvaTec.Updater
{
    public static class Brand
    {
        public const string RegistryCompanyName = "Dalrotia";
        public const string RegistryProductName = "Safe Shopping";
        public const bool UseDalrotiaRegistryId = true;
        public const string BrandName = "Dalrotia";
        public const string DalrotiaCheckUrl = "https://update.dalrotia.example/";
        public const string BrabezaCheckUrl = "https://update.example/";
        public const string MixPanelToken = "YOUR_MIXPANEL_TOKEN";
        public const string MixPanelEventNamePrefix = "SafeShopping ";
        public const string InstallCompanyFolder = "Dalrotia";
        public const string InstallProgramFolder = "Safe Shopping";
        public const string ProgramExe = "Dalrotia Safe Shopping.exe";
    }
}
