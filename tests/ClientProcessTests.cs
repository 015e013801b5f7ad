/*
 * Tests that the checker starts a missing client and judges a running one by its checkpoint age,
 * that the restarter waits for a stop before starting again, and that RunAs keeps quoted arguments
 * intact. Each test runs a copy of /bin/sleep, pointed to by Global.Config with argument 60, which
 * Dispose finds by file name and kills.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using ValvaTec.Updater;
using Xunit;

namespace ValvaTec.Tests
{
    /// <summary>
    /// The client is a copy of sleep under a name of its own; the Win32 stand-in starts it.
    /// </summary>
    public class ClientProcessTests : UpdaterTest
    {
        private readonly string _client;

        public ClientProcessTests()
        {
            _client = Path.Combine(Folder, "vt" + Company.Substring(6));
            File.Copy("/bin/sleep", _client);
            MakeExecutable(_client);
            Global.Config.Target = _client;
            Global.Config.Cmdline = "60";
            Global.Config.RestartValidationDelaySec = 1;
        }

        /// <summary>
        /// Killing every copy keeps a sleeping process from outliving the test; the variable that
        /// one theory case sets is cleared too.
        /// </summary>
        public override void Dispose()
        {
            KillClient();
            Environment.SetEnvironmentVariable("VALVATEC_NOBODY_LOGGED_ON", null);
            base.Dispose();
        }

        private void KillClient()
        {
            foreach (var client in Process.GetProcessesByName(Path.GetFileName(_client)))
            {
                client.Kill();
                client.WaitForExit();
            }
        }

        private void StartClient() => Process.Start(_client, "60");

        /// <summary>
        /// Runs the check with a dispatcher for pumpSeconds at most and returns every report.
        /// </summary>
        private string[] Check(double pumpSeconds = 0)
        {
            var reports = new System.Collections.Generic.List<string>();
            var frame = new DispatcherFrame();
            // With pumpSeconds 0 the timer never starts and no frame is pushed, so only reports
            // made during the call itself come back.
            var stop = new DispatcherTimer { Interval = TimeSpan.FromSeconds(pumpSeconds) };
            stop.Tick += (sender, e) => frame.Continue = false;
            // Each report joins the seven values with spaces, booleans printing as True or False;
            // an empty state or message leaves an empty field, hence the double and trailing
            // spaces expected below.
            new Checker().CheckRunningAndRestartIfNot((doCheck, running, state, age, startRequested, startVerified, message) =>
                reports.Add(string.Join(" ", doCheck, running, state, age, startRequested, startVerified, message)));
            if (pumpSeconds > 0)
            {
                stop.Start();
                // Runs dispatcher work here until the timer's tick sets Continue to false, so
                // reports raised later by queued work still arrive.
                Dispatcher.PushFrame(frame);
                stop.Stop();
            }
            return reports.ToArray();
        }

        [Fact]
        public void TheCheckerStartsAClientThatIsNotRunningAndReportsItRunningOnce()
        {
            Assert.Equal(new[] { "True False NotSet 0 True True " }, Check(3.5));
            Assert.True(ClientProcessUtils.IsClientRunning());
        }

        /// <summary>
        /// The age is seconds since the checkpoint: 170 s ago is Valid, 190 s ago NotValid, and a
        /// checkpoint 100 s ahead gives -100 and is still Valid. With no value written, the state
        /// is NotSet with age 0.
        /// </summary>
        [Theory]
        [InlineData(null, "True True NotSet 0 False False ")]
        [InlineData(-170, "True True Valid 170 False False ")]
        [InlineData(-190, "True True NotValid 190 False False ")]
        [InlineData(100, "True True Valid -100 False False ")]
        public void TheCheckpointOfARunningClientIsValidWithinTheTolerance(int? checkpointSeconds, string report)
        {
            StartClient();
            if (checkpointSeconds.HasValue)
                new AppRegistry(AppRegistry.CurrentUser, Company, "Safe Shopping", "Runtime")
                    .SetValue("CheckpointDate", DateTime.UtcNow.AddSeconds(checkpointSeconds.Value).ToString("o"));

            Assert.Equal(new[] { report }, Check());
        }

        [Theory]
        [InlineData("VALVATEC_NOBODY_LOGGED_ON", "False False  0 False False Not logged on")]
        [InlineData("ShutdownMarker", "False False  0 False False Intentionally not running")]
        public void NothingIsCheckedOrStartedWhenNobodyIsLoggedOnOrTheClientWasShutDown(string cause, string report)
        {
            if (cause == "ShutdownMarker")
                new AppRegistry(AppRegistry.CurrentUser, Company, "Safe Shopping", "Runtime").SetValue(cause, "1");
            else
                Environment.SetEnvironmentVariable(cause, "1");

            Assert.Equal(new[] { report }, Check());
            Assert.False(ClientProcessUtils.IsClientRunning());
        }

        [Fact]
        public async Task TheRestarterStartsTheClientAgainOnceItHasStopped()
        {
            StartClient();
            var restart = new Restarter().WaitForStopThenRestartAndWaitForStart();
            await Task.Delay(1500);
            Assert.False(restart.IsCompleted);
            KillClient();

            // Racing the restart against a 10 s delay bounds the wait; Assert.Same fails if the
            // delay wins.
            Assert.Same(restart, await Task.WhenAny(restart, Task.Delay(10000)));
            await restart;
            Assert.True(ClientProcessUtils.IsClientRunning());
        }

        [Fact]
        public void RunAsPassesTheCommandLinesArgumentsToTheProgram()
        {
            var argsFile = Path.Combine(Folder, "args");
            // The script writes each argument in brackets to a .part file and renames it only when
            // done, so the polling below never reads a half-written list.
            var program = WriteScript("program.sh", "for a in \"$@\"; do echo \"[$a]\"; done > \"" + argsFile + ".part\"; mv \"" + argsFile + ".part\" \"" + argsFile + "\"");

            // The expected lines show the quoting rules: a quoted span is one argument, \" is a
            // literal quote, and a backslash not before a quote stays as it is.
            Assert.True(RunAs.StartProcess(program, @"one ""two three"" ""say \""hi\"""" C:\dir\"));
            for (var i = 0; i < 50 && !File.Exists(argsFile); i++)
                Thread.Sleep(100);
            Assert.Equal(new[] { "[one]", "[two three]", "[say \"hi\"]", @"[C:\dir\]" }, File.ReadAllLines(argsFile));
            Assert.False(RunAs.StartProcess(Path.Combine(Folder, "missing"), ""));
        }
    }
}
