namespace ValvaTec.Updater
{
    /// <summary>
    /// The program's shared state: its configuration, message hub and error reports.
    /// </summary>
    public static class Global
    {
        /// <summary>
        /// Settable, so that a test can start from a fresh configuration.
        /// </summary>
        public static UpdaterConfig Config { get; set; } = new UpdaterConfig();
        public static Hub Hub { get; } = new Hub();
        public static SentryClient Sentry { get; } = new SentryClient();
    }
}
