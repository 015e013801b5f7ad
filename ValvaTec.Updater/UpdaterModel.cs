/*
 * Runs one update cycle under a time limit. Start can force TLS 1.2 and arms a one-shot timer that
 * publishes a close-program request. It then copies the Dalrotia or Brabeza pipeline objects from
 * Global.Config into Global.Config.Updater and passes that to AutoUpdate, which reports to the
 * caller's updateComplete. All settings are written into the shared Global.Config, so later
 * readers see the overrides.
 */
using System;
using System.Net;
using System.Threading;

namespace ValvaTec.Updater
{
    public class UpdaterModel
    {
        private AutoUpdate _updater;
        /// <summary>
        /// Keeps the System.Threading.Timer referenced, because a timer with no reference can be
        /// collected before it fires.
        /// </summary>
        private Timer _executionLimit;

        /// <summary>
        /// The SecurityProtocol assignment replaces the enabled protocol set instead of adding to
        /// it. The timer's due time is ExecutionLimitSec times 1000, so 300 becomes 300000 ms. A
        /// value of 0 fires at once, and values above 2147483 overflow the int argument.
        /// </summary>
        public void Start(Action<bool, bool, string> updateComplete)
        {
            // if TLS 1.2 is requested by config, set it globally for .NET.
            if (Global.Config.UseTls12)
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // due time is in millisecs; Timeout.Infinite = no periodic signalling
            _executionLimit = new Timer(ExecutionLimitTick, null,
                Global.Config.ExecutionLimitSec*1000, Timeout.Infinite);
            // Brand selects the pipeline; any unknown name falls through to the Brabeza set.
            switch (Global.Config.BrandName)
            {
                // Both names use the Dalrotia objects; unlike the default branch, this branch does
                // not pass the brand name or client id to the query builder.
                case "Dalrotia":
                case "DalrotiaNext":
                    // A non-empty CheckUrl or InstallerArgs overrides the brand default, while
                    // null or empty keeps the default.
                    if (!string.IsNullOrEmpty(Global.Config.CheckUrl)) Global.Config.DalrotiaCheckUrl = Global.Config.CheckUrl;
                    if (!string.IsNullOrEmpty(Global.Config.InstallerArgs)) Global.Config.DalrotiaUpdateApplier.InstallerArgs = Global.Config.InstallerArgs;
                    Global.Config.DalrotiaUpdateCheckQueryBuilder.ProductLanguage = Global.Config.Culture;
                    Global.Config.Updater.UpdateCheckUrl = Global.Config.DalrotiaCheckUrl;
                    Global.Config.Updater.UpdateCheckQueryBuilder = Global.Config.DalrotiaUpdateCheckQueryBuilder;
                    Global.Config.Updater.UpdateCheckResponseParser = Global.Config.DalrotiaUpdateCheckResponseParser;
                    Global.Config.Updater.UpdateCheckDataProvider = Global.Config.DalrotiaUpdateCheckDataProvider;
                    Global.Config.Updater.UpdateDownloadFileProvider = Global.Config.DalrotiaUpdateDownloadFileProvider;
                    Global.Config.Updater.UpdateApplier = Global.Config.DalrotiaUpdateApplier;
                    break;
                default:
                    // These names get Dalrotia products through the Brabeza pipeline. The name is
                    // rewritten before the query builder gets it, so the query carries the real brand.
                    if (Global.Config.BrandName == "_DalrotiaUpdateViaBrabeza") Global.Config.BrandName = "Dalrotia";
                    if (Global.Config.BrandName == "_DalrotiaUpdateViaBrabezaNext") Global.Config.BrandName = "DalrotiaNext";
                    if (!string.IsNullOrEmpty(Global.Config.CheckUrl)) Global.Config.BrabezaCheckUrl = Global.Config.CheckUrl;
                    if (!string.IsNullOrEmpty(Global.Config.InstallerArgs)) Global.Config.BrabezaUpdateApplier.InstallerArgs = Global.Config.InstallerArgs;
                    Global.Config.BrabezaUpdateCheckQueryBuilder.ProductLanguage = Global.Config.Culture;
                    Global.Config.BrabezaUpdateCheckQueryBuilder.BrandName = Global.Config.BrandName;
                    Global.Config.BrabezaUpdateCheckQueryBuilder.ClientId = Global.Config.ClientId;
                    Global.Config.Updater.UpdateCheckUrl = Global.Config.BrabezaCheckUrl;
                    Global.Config.Updater.UpdateCheckQueryBuilder = Global.Config.BrabezaUpdateCheckQueryBuilder;
                    Global.Config.Updater.UpdateCheckResponseParser = Global.Config.BrabezaUpdateCheckResponseParser;
                    Global.Config.Updater.UpdateCheckDataProvider = Global.Config.BrabezaUpdateCheckDataProvider;
                    Global.Config.Updater.UpdateDownloadFileProvider = Global.Config.BrabezaUpdateDownloadFileProvider;
                    Global.Config.Updater.UpdateApplier = Global.Config.BrabezaUpdateApplier;
                    break;
            }
            // Built only after every pipeline member on Global.Config.Updater has been assigned.
            _updater = new AutoUpdate(Global.Config.Updater);
            _updater.CheckAndRunUpdate(updateComplete);
        }

        private void ExecutionLimitTick(object state)
        {
            // Runs on a thread-pool thread, not the caller's, and checks no update state before it
            // publishes the request.
            Global.Hub.CloseProgram.Publish(new CloseProgramRequest());
        }
    }
}
