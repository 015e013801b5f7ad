namespace ValvaTec.Updater
{
    /// <summary>
    /// Markers that the client writes under CurrentUser
    /// SOFTWARE\RegistryCompanyName\RegistryProductName\RegistryRuntimeKey: the value "StopMarker"
    /// when the user stopped it, the value "ShutdownMarker" when it shut down on purpose. A marker
    /// is set when its value is there and is not empty or "0".
    /// </summary>
    internal static class PersistentMarker
    {
        internal static bool IsSet(string name)
        {
            var value = new AppRegistry(AppRegistry.CurrentUser, Global.Config.RegistryCompanyName,
                Global.Config.RegistryProductName, Global.Config.RegistryRuntimeKey).GetValue(name, "");
            return value != "" && value != "0";
        }
    }

    public static class PersistentStopMarker
    {
        public static bool IsSet()
        {
            return PersistentMarker.IsSet("StopMarker");
        }
    }

    public static class PersistentShutdownMarker
    {
        public static bool IsSet()
        {
            return PersistentMarker.IsSet("ShutdownMarker");
        }
    }
}
