/*
 * Tests reporting and cleanup on top of UpdaterTest. An updater analytics event is sent straight
 * away and completes on the reply. An error report reaches a local server posing as the error
 * store the DSN names. The product's folders and registry values are removed while another
 * product's are kept.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using ValvaTec.Updater;
using Xunit;

namespace ValvaTec.Tests
{
    public class ReportingTests : UpdaterTest
    {
        [Fact]
        public void AnUpdaterEventIsSentAtOnceAndTheCallbackRunsAfterTheReply()
        {
            // UpdaterConfig's constructor does not set DistinctId, and events lacking one are not
            // queued, so the test sets it.
            Global.Config.MixPanelConfig.DistinctId = "client-1";
            var done = 0;
            new UpdaterMixPanelClient(Global.Config.MixPanelConfig) { WhenAllIsSaidAndDone = () => done++ }
                .ClientCheckEvent(true, false, "NotSet", 0, true, false, "No such file");

            // A single send right after the event shows it went out at once, with no clock change
            // or explicit flush.
            var send = MixPanel.Sends.Single();
            var sent = send.Json.Single();
            Assert.Equal("SafeShopping ClientCheck", (string)sent["event"]);
            Assert.Equal("client-1", (string)sent["properties"]["distinct_id"]);
            Assert.Equal(Brand.MixPanelToken, (string)sent["properties"]["token"]);
            Assert.Equal(ConfigBase.GetAssemblyVersion(), (string)sent["properties"]["version"]);
            Assert.Equal("NotSet", (string)sent["properties"]["checkpointState"]);
            Assert.False((bool)sent["properties"]["clientRunning"]);
            // WhenAllIsSaidAndDone waits for the reply "1" before it runs.
            Assert.Equal(0, done);
            send.Reply("1");
            Assert.Equal(1, done);
        }

        [Fact]
        public void AnErrorReportIsPostedToTheStoreThatTheDsnNames()
        {
            using (var server = new LocalServer(url => LocalServer.Answer(200, "{}")))
            {
                // The DSN puts publickey as the user part of the server URL and 42 as the project
                // id. The assertions show these become the /api/42/store/ path and the sentry_key
                // in X-Sentry-Auth.
                Global.Sentry.Dsn = server.Url.Replace("http://", "http://publickey@") + "42";
                Global.Sentry.ClientId = "client-1";
                Global.Sentry.Send(new InvalidOperationException("boom"), "Terminating", "Test");

                var request = server.Requests.Single();
                Assert.Equal("/api/42/store/", request.Url);
                Assert.Contains("sentry_key=publickey", request.Headers["X-Sentry-Auth"]);
                var report = JObject.Parse(request.Body);
                Assert.Equal("System.InvalidOperationException", (string)report["exception"]["values"][0]["type"]);
                Assert.Equal("boom", (string)report["exception"]["values"][0]["value"]);
                Assert.Equal("Terminating", (string)report["message"]);
                Assert.Equal("Test", (string)report["extra"]["context"]);
                Assert.Equal("client-1", (string)report["user"]["id"]);
            }

            // An empty DSN leaves a warning from Sentry.Send in the log and does not throw.
            Global.Sentry.Dsn = "";
            Global.Sentry.Send(new InvalidOperationException("boom"), "Terminating", "Test");
            Assert.Contains(Logged, line => line.StartsWith("Warning Sentry.Send"));
        }

        [Fact]
        public void CleanupRemovesTheProductsFoldersAndKeysAndSkipsMissingOnes()
        {
            var folders = new[] { Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.CommonApplicationData }
                .Select(folder => Path.Combine(Environment.GetFolderPath(folder), Company, "Safe Shopping")).ToList();
            foreach (var folder in folders)
            {
                Directory.CreateDirectory(Path.Combine(folder, "data"));
                File.WriteAllText(Path.Combine(folder, "data", "settings.json"), "{}");
            }
            new AppRegistry(AppRegistry.LocalMachine, Company, "Safe Shopping", "Config").SetValue("Culture", "de");
            new AppRegistry(AppRegistry.CurrentUser, Company, "Safe Shopping", "Runtime").SetValue("StopMarker", "1");
            new AppRegistry(AppRegistry.CurrentUser, Company, "Other Product", "").SetValue("Keep", "1");

            // Each cleanup runs twice; the second pass finds nothing to delete, and
            // Assert.Empty(Logged) shows missing items are skipped without a logged line.
            SystemCleanup.DeleteAllFilesAndFolders();
            SystemCleanup.DeleteAllRegistryEntries();
            SystemCleanup.DeleteAllFilesAndFolders();
            SystemCleanup.DeleteAllRegistryEntries();

            Assert.All(folders, folder => Assert.False(Directory.Exists(folder)));
            Assert.Equal("", new AppRegistry(AppRegistry.LocalMachine, Company, "Safe Shopping", "Config").GetValue("Culture", ""));
            Assert.False(PersistentStopMarker.IsSet());
            // The value under another product of the same company survives.
            Assert.Equal("1", new AppRegistry(AppRegistry.CurrentUser, Company, "Other Product", "").GetValue("Keep", ""));
            Assert.Empty(Logged);
            // Only the product folders are removed, so the test deletes the emptied company
            // folders itself; the non-recursive Delete throws if anything is left in them.
            foreach (var folder in folders)
                Directory.Delete(Path.GetDirectoryName(folder));
        }
    }
}
