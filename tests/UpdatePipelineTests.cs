/*
 * Runs the updater pipeline end to end against a LocalServer and checks the result passed to its
 * callback. Each test sets Global.Config, then RunUpdate starts UpdaterModel and blocks until the
 * callback fires. The tests look at the requests the server recorded, the arguments the installer
 * script wrote, and the analytics sends.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using ValvaTec.Updater;
using Xunit;

namespace ValvaTec.Tests
{
    public class UpdatePipelineTests : UpdaterTest
    {
        /// <summary>
        /// Returns the callback's wasUpdated, hasError and message as Item1, Item2 and Item3.
        /// </summary>
        private Tuple<bool, bool, string> RunUpdate()
        {
            // The callback may fire on another thread; Set after writing result and Wait before
            // reading it let this thread see the value.
            var finished = new ManualResetEventSlim();
            Tuple<bool, bool, string> result = null;
            new UpdaterModel().Start((wasUpdated, hasError, message) =>
            {
                result = Tuple.Create(wasUpdated, hasError, message);
                finished.Set();
            });
            // Caps the wait at 20 seconds, so a pipeline that never calls back fails the test
            // instead of hanging it.
            Assert.True(finished.Wait(TimeSpan.FromSeconds(20)), "the update did not finish");
            return result;
        }

        [Fact]
        public void BrabezaChecksDownloadsAndInstallsWhatTheServerOffers()
        {
            var installer = "setup-" + Company + ".sh";
            var argsFile = Path.Combine(Folder, "installer-args");
            var offered = "";
            // Paths starting with /check get JSON offering the installer URL. Any other path gets
            // a shell script that writes its arguments to argsFile.
            using (var server = new LocalServer(url => url.StartsWith("/check")
                ? LocalServer.Answer(200, "{\"url\": \"" + offered + "\"}")
                : LocalServer.Answer(200, "#!/bin/sh\necho \"$@\" > \"" + argsFile + "\"\n")))
            {
                // The lambda reads offered when a request arrives, so it can be set here, once the
                // server's port is known.
                offered = server.Url + "files/" + installer;
                // On Linux a downloaded file cannot run; the download overwrites this executable one.
                var downloaded = Path.Combine(Path.GetTempPath(), installer);
                // Creates the file as empty and executable before the download, so the downloaded
                // script can still run.
                File.WriteAllText(downloaded, "");
                MakeExecutable(downloaded);
                Global.Config.BrandName = "Brabeza";
                Global.Config.Culture = "de-DE";
                Global.Config.ClientId = "client-1";
                Global.Config.CheckUrl = server.Url + "check";

                var result = RunUpdate();
                // The file sits in the shared temp folder and not under Folder, so the base
                // class's Dispose would not remove it.
                File.Delete(downloaded);

                Assert.Equal(Tuple.Create(true, false, "Updated"), result);
                // The first request is the check, with version, lang, brand and clientid in that
                // order.
                Assert.Equal("/check?version=" + ConfigBase.GetAssemblyVersion() + "&lang=de-DE&brand=Brabeza&clientid=client-1", server.Requests[0].Url);
                // The installer got /S, which is also the default in the InstallerPath test below.
                Assert.Equal("/S", File.ReadAllText(argsFile).Trim());
                // Exactly one analytics send is expected, carrying the installing event.
                Assert.Equal("SafeShopping UpdateInstalling", (string)MixPanel.Sends.Single().Json[0]["event"]);
            }
        }

        [Theory]
        [InlineData("Dalrotia", "Dalrotia", typeof(DalrotiaUpdateCheckQueryBuilder), "")]
        [InlineData("_DalrotiaUpdateViaBrabeza", "Dalrotia", typeof(BrabezaUpdateCheckQueryBuilder), "&brand=Dalrotia&clientid=")]
        public void TheBrandChoosesThePipelineAndCheckUrlAndInstallerArgsOverrideItsDefaults(string brand, string brandAfter, Type queryBuilder, string queryEnd)
        {
            // An empty url in the answer makes the pipeline stop after the check, without an
            // error.
            using (var server = new LocalServer(url => LocalServer.Answer(200, "{\"url\": \"\"}")))
            {
                Global.Config.BrandName = brand;
                Global.Config.CheckUrl = server.Url;
                Global.Config.InstallerArgs = "/quiet";

                // Config holds no Culture or ClientId here, so lang and clientid are empty in the
                // query.
                Assert.Equal(Tuple.Create(false, false, "No download URL: done."), RunUpdate());
                // "_DalrotiaUpdateViaBrabeza" ends up as brand Dalrotia, yet it keeps the Brabeza
                // query builder.
                Assert.Equal(brandAfter, Global.Config.BrandName);
                Assert.Equal(server.Url, Global.Config.Updater.UpdateCheckUrl);
                Assert.IsType(queryBuilder, Global.Config.Updater.UpdateCheckQueryBuilder);
                Assert.Equal("/quiet", ((UpdateApplier)Global.Config.Updater.UpdateApplier).InstallerArgs);
                // With the Dalrotia builder the query ends at "&lang=". With the Brabeza builder
                // it also carries brand and clientid.
                Assert.EndsWith("&lang=" + queryEnd, server.Requests.Single().Url);
            }
        }

        [Theory]
        [InlineData(404, "", "HTTP 404")]
        [InlineData(200, "<html>", "Unexpected character")]
        public void AFailedCheckReachesTheCallbackAsAnError(int status, string body, string error)
        {
            // Both answers fail, one by HTTP status and one by a body that is not JSON, and each
            // must reach the callback as hasError with the cause in the message.
            using (var server = new LocalServer(url => LocalServer.Answer(status, body)))
            {
                Global.Config.CheckUrl = server.Url;
                var result = RunUpdate();

                Assert.False(result.Item1);
                Assert.True(result.Item2);
                Assert.Contains(error, result.Item3);
            }
        }

        [Theory]
        [InlineData(0, true, "Updated")]
        [InlineData(3, false, "Installer exit code 3")]
        public void TheInstallerAtInstallerPathRunsWithItsArgumentsAndItsExitCodeDecides(int exitCode, bool updated, string message)
        {
            var argsFile = Path.Combine(Folder, "installer-args");
            // The script records its arguments and exits with the given code. When InstallerPath
            // is set, this script is what the pipeline runs.
            Global.Config.InstallerPath = WriteScript("setup.sh", "echo \"$@\" > \"" + argsFile + "\"; exit " + exitCode);

            // Exit code 0 gives (true, false, "Updated"). Code 3 gives (false, true, "Installer
            // exit code 3").
            Assert.Equal(Tuple.Create(updated, !updated, message), RunUpdate());
            Assert.Equal("/S", File.ReadAllText(argsFile).Trim());
        }
    }
}
