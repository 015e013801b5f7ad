/*
 * Tests UpdaterConfig's command-line parsing and its setting lookups, the Log level filter and
 * file output, and the client id that PersistentClientId keeps in the registry. Each test uses the
 * fresh Global.Config and log handler from UpdaterTest. It checks results through the config's
 * properties, the Logged lines and the registry keys under the test's own company name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using ValvaTec.Updater;
using Xunit;

namespace ValvaTec.Tests
{
    public class UpdaterConfigTests : UpdaterTest
    {
        [Fact]
        public void TheCommandLineSetsSettingsOfEachTypeAndTheFlagsAndSkipsWhatItCannotUse()
        {
            var config = Global.Config;
            // Each item is Name=value, a -- flag, or neither. Target's value holds "=", so only
            // the first "=" splits name from value.
            config.ParseCommandline(new List<string>
            {
                "DoCheck=true", "Target=/opt/a=b/client", "DoUpdate=true", "ExecutionLimitSec=30", "DelaySec=2.5",
                "--dev", "--skip_clientid", "--help", "NoSuchSetting=1", "ExecutionLimitSec=soon", "stray"
            });

            // DoCheck=true is the first item, the place the later calls fill with a program name,
            // and the test expects DoCheck to stay false.
            Assert.False(config.DoCheck);
            Assert.Equal("/opt/a=b/client", config.Target);
            Assert.True(config.DoUpdate);
            Assert.Equal(30, config.ExecutionLimitSec);
            Assert.Equal(2.5, config.DelaySec);
            Assert.Equal("dev", config.Mode);
            // The --dev flag is expected to give Mode "dev" and also turn on Debug and ShowLog.
            Assert.True(config.Debug && config.ShowLog && config.SkipClientId && config.DoShowHelp);
            // Three warnings, one for each unusable item: an unknown setting name, "soon" for a
            // number, and "stray" with neither "=" nor "--".
            Assert.Equal(3, Logged.Count(line => line.StartsWith("Warning")));

            // --prod switches the mode back and turns Debug off again.
            config.ParseCommandline(new List<string> { "program", "--prod" });
            Assert.Equal("prod", config.Mode);
            Assert.False(config.Debug);
        }

        [Fact]
        public void GetAllListsEverySimpleSettingAndGetAsStringGivesTheValuesHelpPrints()
        {
            var config = Global.Config;
            config.ParseCommandline(new List<string> { "program", "DelaySec=0.5" });
            var all = config.GetAll();

            Assert.Contains("Debug", all.Keys);
            Assert.Contains("Mode", all.Keys);
            Assert.Contains("Target", all.Keys);
            Assert.DoesNotContain("MixPanelConfig", all.Keys);
            Assert.DoesNotContain("Updater", all.Keys);
            Assert.Equal("0.5", config.GetAsString("DelaySec"));
            Assert.Equal("600", config.GetAsString("ExecutionLimitSec"));
            // LogLevels has a value of its own, so the given default "" is not used.
            Assert.Equal("Error,Warning,Info", config.Get("LogLevels", ""));
            // Variants has no value here, so Get returns the default it is given.
            Assert.Equal("none", config.Get("Variants", "none"));
            // The default Target is built from Dalrotia folder and file names, although
            // InstallCompanyFolder is the test company.
            Assert.EndsWith(Path.Combine("Dalrotia", "Safe Shopping", "Dalrotia Safe Shopping.exe"), config.Target);
        }

        [Fact]
        public void TheLogKeepsOnlyTheChosenLevelsAndAppendsThemToTheFile()
        {
            Log.LogFile = Path.Combine(Folder, "updater.log");
            // Spaces around names are accepted, and "Unknown" adds no level and leaves no line in
            // Logged.
            Log.LogLevel = Log.LevelFromString("Error, Warning,Unknown");
            Log.Info("not kept", "Test");
            Log.Warning("kept", "Test");
            Log.Error(new InvalidOperationException("failed"), "Test");

            // Each entry is level, context and message joined by spaces. For the exception, the
            // message starts with its type name and text.
            Assert.Equal(new[] { "Warning Test kept", "Error Test System.InvalidOperationException: failed" }, Logged);
            var lines = File.ReadAllLines(Log.LogFile);
            Assert.Equal(2, lines.Length);
            // Lines in the file only end with the handler's text, because the file form adds
            // something in front.
            Assert.EndsWith("Warning Test kept", lines[0]);
        }

        [Fact]
        public void TheClientIdIsMadeOnceAndKeptUnderTheCompanyOrTheProductKey()
        {
            // One id goes under the company key and the other under the product's Config key. Each
            // is made once, and later Get calls read it back.
            var companyId = new PersistentClientId { ReadFromDalrotiaRegistry = true }.Get();
            var productId = new PersistentClientId { ReadFromDalrotiaRegistry = false }.Get();

            Assert.True(Guid.TryParse(companyId, out _));
            Assert.NotEqual(companyId, productId);
            Assert.Equal(companyId, new PersistentClientId { ReadFromDalrotiaRegistry = true }.Get());
            Assert.Equal(productId, new PersistentClientId { ReadFromDalrotiaRegistry = false }.Get());
            Assert.Equal(companyId, Registry.LocalMachine.OpenSubKey(@"SOFTWARE\" + Company).GetValue("ClientId"));
            Assert.Equal(productId, Registry.LocalMachine.OpenSubKey(@"SOFTWARE\" + Company + @"\Safe Shopping\Config").GetValue("ClientId"));
        }
    }
}
