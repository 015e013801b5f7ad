/*
 * Holds every updater setting with its default: brand values, registry names, action switches,
 * timings, check URLs, and one set of check, parse, download and apply helpers per update backend.
 * The constructor derives the client's install path and the analytics config from the
 * already-initialised defaults. ParseCommandline then overwrites settings from the arguments in
 * order, so a later argument wins over an earlier one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ValvaTec.Common;

namespace ValvaTec.Updater
{
    /// <summary>
    /// Every setting of the updater, with its default; the command line sets them by name.
    /// </summary>
    public class UpdaterConfig : ConfigBase, ICallbackConfig
    {
        /// <summary>
        /// Property initialisers run before this body, so Target is built from the Brand folder and
        /// exe defaults. Setting those folders afterwards, from the command line for instance,
        /// leaves Target as it is unless Target is set too.
        /// </summary>
        public UpdaterConfig()
        {
            Target = GetAppTargetPath();
            // DistinctId and Language are not filled here; the reporting test sets DistinctId
            // itself before tracking.
            MixPanelConfig = new MixPanelClient.ConfigSet
            {
                Token = Brand.MixPanelToken,
                Version = GetAssemblyVersion(),
                Os = GetDottedOsVersion()
            };
        }

        public string RegistryCompanyName { get; set; } = Brand.RegistryCompanyName;
        public string RegistryProductName { get; set; } = Brand.RegistryProductName;
        public string RegistryConfigKey { get; set; } = "Config";
        public string RegistryRuntimeKey { get; set; } = "Runtime";
        public bool InitializeFromRegistry { get; set; } = true;
        public bool UseDalrotiaRegistryId { get; set; } = Brand.UseDalrotiaRegistryId;
        public string BrandName { get; set; } = Brand.BrandName;
        public string InstallCompanyFolder { get; set; } = Brand.InstallCompanyFolder;
        public string InstallProgramFolder { get; set; } = Brand.InstallProgramFolder;
        public string ProgramExe { get; set; } = Brand.ProgramExe;
        public string Culture { get; set; } = "";
        public string ClientId { get; set; } = "";
        public bool SkipClientId { get; set; }
        /// <summary>
        /// For an assembly named Updater the default is &lt;temp&gt;/Updater.log.
        /// </summary>
        public string LogFile { get; set; } = Path.Combine(Path.GetTempPath(), GetAssemblyName() + ".log");
        public string LogLevels { get; set; } = "Error,Warning,Info";
        public bool ShowLog { get; set; }
        public bool SentryEnabled { get; set; }
        public string SentryDsn { get; set; } = "";
        public bool MixPanelReportRegularEvents { get; set; }

        public bool DoShowHelp { get; set; }
        public bool DoCrash { get; set; }
        public bool DoUpdate { get; set; }
        public bool DoCreateLaunchTask { get; set; }
        public bool DoDeleteLaunchTask { get; set; }
        public bool DoCreateCheckTask { get; set; }
        public bool DoDeleteCheckTask { get; set; }
        public bool DoCreateUpdateTask { get; set; }
        public bool DoDeleteUpdateTask { get; set; }
        public bool DoCleanupTaskScheduler { get; set; }
        public bool DoLaunch { get; set; }
        public bool DoRestart { get; set; }
        public bool DoCheck { get; set; }
        public bool DoUninstallNavigate { get; set; }
        public bool DoUninstallSignal { get; set; }
        public bool DoFileCleanup { get; set; }
        public bool DoRegistryCleanup { get; set; }

        public string Target { get; set; }
        public string Cmdline { get; set; } = "";
        public double DelaySec { get; set; }
        public int ExecutionLimitSec { get; set; } = 600;
        public int RestartValidationDelaySec { get; set; } = 10;
        public int MinuteTimerSec { get; set; } = 60;
        public int CheckpointValidationTolerance { get; set; } = 3;

        public string CheckUrl { get; set; } = "";
        public string DalrotiaCheckUrl { get; set; } = Brand.DalrotiaCheckUrl;
        public string BrabezaCheckUrl { get; set; } = Brand.BrabezaCheckUrl;
        public string InstallerArgs { get; set; } = "";
        public string InstallerPath { get; set; } = "";
        public string DownloadUrl { get; set; } = "";
        public bool UseTls12 { get; set; }

        /// <summary>
        /// Each backend gets its own builder, parser, data provider, downloader and applier
        /// instance, so configuring one side leaves the other untouched; only the two query
        /// builders differ in type.
        /// </summary>
        public DalrotiaUpdateCheckQueryBuilder DalrotiaUpdateCheckQueryBuilder { get; set; } = new DalrotiaUpdateCheckQueryBuilder();
        public BrabezaUpdateCheckQueryBuilder BrabezaUpdateCheckQueryBuilder { get; set; } = new BrabezaUpdateCheckQueryBuilder();
        public UpdateCheckResponseParser DalrotiaUpdateCheckResponseParser { get; set; } = new UpdateCheckResponseParser();
        public UpdateCheckResponseParser BrabezaUpdateCheckResponseParser { get; set; } = new UpdateCheckResponseParser();
        public UpdateCheckDataProvider DalrotiaUpdateCheckDataProvider { get; set; } = new UpdateCheckDataProvider();
        public UpdateCheckDataProvider BrabezaUpdateCheckDataProvider { get; set; } = new UpdateCheckDataProvider();
        public UpdateDownloadFileProvider DalrotiaUpdateDownloadFileProvider { get; set; } = new UpdateDownloadFileProvider();
        public UpdateDownloadFileProvider BrabezaUpdateDownloadFileProvider { get; set; } = new UpdateDownloadFileProvider();
        public UpdateApplier DalrotiaUpdateApplier { get; set; } = new UpdateApplier();
        public UpdateApplier BrabezaUpdateApplier { get; set; } = new UpdateApplier();
        public AutoUpdate.Settings Updater { get; set; } = new AutoUpdate.Settings();

        public MixPanelClient.ConfigSet MixPanelConfig { get; set; }

        /// <summary>
        /// The first argument is the program's path and is skipped.
        /// </summary>
        public void ParseCommandline(List<string> args)
        {
            // Skip(1) drops the program path, so an empty or one-element list changes nothing.
            foreach (var arg in args.Skip(1))
            {
                // Flags match exactly and case-sensitively: "--Help" falls through to the
                // name=value case and, having no '=', is logged as unknown.
                switch (arg)
                {
                    case "--help":
                        DoShowHelp = true;
                        break;
                    case "--dev":
                        Mode = "dev";
                        Debug = true;
                        ShowLog = true;
                        break;
                    // --prod leaves ShowLog alone, so "--dev --prod" ends with Mode prod and Debug
                    // false but ShowLog still true.
                    case "--prod":
                        Mode = "prod";
                        Debug = false;
                        break;
                    case "--skip_clientid":
                        SkipClientId = true;
                        break;
                    default:
                        // The first '=' splits name from value, so "Cmdline=a=b" gives name
                        // Cmdline and value "a=b", and "Culture=" gives an empty value. An index
                        // of 0, as in "=x", leaves no name and is logged as unknown.
                        var split = arg.IndexOf('=');
                        if (split > 0)
                            Set(arg.Substring(0, split), arg.Substring(split + 1));
                        else
                            Log.Warning("Unknown argument: " + arg, "ParseCommandline");
                        break;
                }
            }
        }

        /// <summary>
        /// Uses the Program Files folder as the current process reports it, then the company
        /// folder, program folder and exe name in that order.
        /// </summary>
        public string GetAppTargetPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), InstallCompanyFolder, InstallProgramFolder, ProgramExe);
        }

        /// <summary>
        /// Version.ToString joins the defined parts with dots, e.g. 10.0.19045.0.
        /// </summary>
        public static string GetDottedOsVersion()
        {
            return Environment.OSVersion.Version.ToString();
        }

        /// <summary>
        /// Returns the PlatformID name, e.g. Win32NT or Unix, not a product name.
        /// </summary>
        public static string GetOsName()
        {
            return Environment.OSVersion.Platform.ToString();
        }
    }
}
