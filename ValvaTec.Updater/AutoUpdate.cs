namespace ValvaTec.Updater {
	using System;
	using RestSharp;
	using Common;

	/// <summary>
	/// AutoUpdate.
	/// </summary>
	public class AutoUpdate {

		/// <summary>
		/// Settings.
		/// </summary>
		public class Settings {
			/// <summary>
			/// Gets or sets the update check URL.
			/// </summary>
			public string UpdateCheckUrl { get; set; }
			/// <summary>
			/// Gets or sets the update check query builder.
			/// </summary>
			public IUpdateCheckQueryBuilder UpdateCheckQueryBuilder { get; set; }
			/// <summary>
			/// Gets or sets the update check data provider.
			/// </summary>
			public IUpdateCheckDataProvider UpdateCheckDataProvider { get; set; }
			/// <summary>
			/// Gets or sets the update check response parser.
			/// </summary>
			public IUpdateCheckResponseParser UpdateCheckResponseParser { get; set; }
			/// <summary>
			/// Gets or sets the update download file provider;
			/// </summary>
			public IUpdateDownloadFileProvider UpdateDownloadFileProvider { get; set; }
			/// <summary>
			/// Gets or sets the update applier.
			/// </summary>
			public IUpdateApplier UpdateApplier { get; set; }
		}

		/// <summary>
		/// Gets or sets the config.
		/// </summary>
		public Settings Config { get; set; }
		/// <summary>
		/// Gets or sets the done action.
		/// </summary>
		public Action<bool, bool, string> Done { get; set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="T:ValvaTec.Updater.AutoUpdate"/> class.
		/// </summary>
		/// <param name="config">The settings.</param>
		public AutoUpdate(Settings config) {
			Config = config;
		}

		/// <summary>
		/// Check and run update.
		/// </summary>
		public void CheckAndRunUpdate(Action<bool, bool, string> done) {
			Done = done;
			try {
				// Will not work if there's no installation
				if(Global.Config.MixPanelReportRegularEvents) {
					// The event is sent without a completion callback, so it does not hold back
					// the update flow.
					new UpdaterMixPanelClient(Global.Config.MixPanelConfig).UpdateCheckEvent();
				}
				// An explicit installer path takes priority over a download URL, and both skip the
				// server check.
				if(!string.IsNullOrEmpty(Global.Config.InstallerPath)) {
					// If the applier or provider is null, the null-conditional call does nothing
					// and Done is never invoked, so completion then depends on the caller's
					// shutdown timer.
					Config.UpdateApplier?.ApplyUpdate(Global.Config.InstallerPath, this.ApplyUpdateComplete, this.ApplyUpdateError);
				} else
				if(!string.IsNullOrEmpty(Global.Config.DownloadUrl)) {
					Config.UpdateDownloadFileProvider?.GetDownloadedFile(Global.Config.DownloadUrl, GetDownloadedFileComplete, GetDownloadedFileError);
				} else {
					// This builder is not null-checked; a missing builder throws, and the catch
					// reports it as an error.
					var query = Config.UpdateCheckQueryBuilder.GetUpdateCheckQuery();
					Config.UpdateCheckDataProvider?.GetUpdateCheckData(Config.UpdateCheckUrl, query, GetUpdateCheckDataComplete, GetUpdateCheckDataError);
				}
			} catch(Exception m) {
				Log.Error(m.Message ?? "", "CheckAndRunUpdate");
				Done?.Invoke(false, true, m.Message);
			}
		}

		private void GetUpdateCheckDataError(string errorMessage) {
			Done?.Invoke(false, true, errorMessage);
		}

		private void GetUpdateCheckDataComplete(string data) {
			try {
				var url = Config.UpdateCheckResponseParser.GetDownloadUrl(data);
				// An empty URL means no update is offered, which counts as success without an
				// update.
				if(string.IsNullOrEmpty(url)) {
					Log.Info("No download URL: done.", "GetUpdateCheckDataComplete");
					Done?.Invoke(false, false, "No download URL: done.");
				} else {
					Config.UpdateDownloadFileProvider?.GetDownloadedFile(url, GetDownloadedFileComplete, GetDownloadedFileError);
				}
			} catch(Exception m) {
				Log.Error(m.Message ?? "", "GetUpdateCheckDataComplete");
				Done?.Invoke(false, true, m.Message);
			}
		}

		private void GetDownloadedFileError(string errorMessage) {
			Done?.Invoke(false, true, errorMessage);
		}

		private void GetDownloadedFileComplete(string filePath) {
			try {
				new UpdaterMixPanelClient(Global.Config.MixPanelConfig).UpdateInstallingEvent();
				Config.UpdateApplier?.ApplyUpdate(filePath, ApplyUpdateComplete, ApplyUpdateError);
			} catch(Exception m) {
				Log.Error(m, "GetDownloadedFileComplete");
				Done?.Invoke(false, true, m.Message);
			}
		}

		private void ApplyUpdateError(string errorMessage) {
			Done?.Invoke(false, true, errorMessage);
		}

		private void ApplyUpdateComplete() {
			// Only this path reports wasUpdated as true.
			Done?.Invoke(true, false, "Updated");
		}
	}
}
