/*
 * Sends the updater's analytics events through the MixPanel client it extends. Each public event
 * method hands a name and its own properties to Track. Track builds one event carrying the
 * config's id, token, language, version and OS, queues it, and asks for WhenAllIsSaidAndDone to
 * run once no messages remain.
 */
using System.Collections.Generic;
using ValvaTec.Common;

namespace ValvaTec.Updater
{
    /// <summary>
    /// The updater's analytics events. Each is sent at once; WhenAllIsSaidAndDone runs when the
    /// queue is empty.
    /// </summary>
    public class UpdaterMixPanelClient : MixPanelClient
    {
        public UpdaterMixPanelClient(ConfigSet config) : base(config)
        {
        }

        public void UpdateCheckEvent()
        {
            Track("UpdateCheck", new Dictionary<string, object>());
        }

        public void UpdateInstallingEvent()
        {
            Track("UpdateInstalling", new Dictionary<string, object>());
        }

        public void UpdatedEvent()
        {
            Track("Updated", new Dictionary<string, object>());
        }

        public void UpdateErrorEvent(string message)
        {
            Track("UpdateError", new Dictionary<string, object> { { "message", message } });
        }

        public void ClientCheckEvent(bool doCheck, bool clientRunning, string checkpointState, int checkpointAge,
            bool startIntended, bool clientStarted, string message)
        {
            Track("ClientCheck", new Dictionary<string, object>
            {
                { "doCheck", doCheck },
                { "clientRunning", clientRunning },
                { "checkpointState", checkpointState },
                { "checkpointAge", checkpointAge },
                { "startIntended", startIntended },
                { "clientStarted", clientStarted },
                { "message", message }
            });
        }

        public void UninstallEvent()
        {
            Track("Uninstall", new Dictionary<string, object>());
        }

        private void Track(string name, Dictionary<string, object> properties)
        {
            // The event name is Brand.MixPanelEventNamePrefix followed directly by the name; the
            // reporting test expects "SafeShopping ClientCheck" for ClientCheck. Every event takes
            // the config's default lifetime.
            var trackEvent = new TrackEvent(Brand.MixPanelEventNamePrefix + name) { Lifetime = Config.DefaultMessageLifetime };
            trackEvent.Properties["distinct_id"] = Config.DistinctId;
            trackEvent.Properties["token"] = Config.Token;
            trackEvent.Properties["language"] = Config.Language;
            trackEvent.Properties["version"] = Config.Version;
            trackEvent.Properties["os"] = Config.Os;
            // Event-specific properties are copied after the common ones, so a key such as
            // "version" among them would replace the config value.
            foreach (var property in properties)
                trackEvent.Properties[property.Key] = property.Value;
            AddMessage(trackEvent);
            WhenNoMessages(WhenAllIsSaidAndDone);
        }
    }
}
