/*
 * Runs the updater as a command-line driven WPF program that performs whichever actions its flags
 * request and then exits. Startup configures logging, optionally reads a culture from the machine
 * registry, parses the command line, sets the thread cultures and fills in analytics defaults,
 * then checks each action flag in a fixed order. Each action ends by publishing a close request on
 * the shared hub: at once, after an asynchronous step calls back, or from a timer that acts as a
 * fallback while analytics are sent. HandleCloseProgram, subscribed during startup, turns that
 * request into an application shutdown on the dispatcher thread.
 */
namespace ValvaTec.Updater {
	using System;
	using System.Diagnostics;
	using System.IO;
	using System.Linq;
	using System.Threading;
	using System.Threading.Tasks;
	using System.Windows;
	using System.Timers;
	using System.Globalization;
	using System.Windows.Threading;
	using System.Security.AccessControl;
	using System.Security.Principal;
	using Microsoft.Win32;
	using Common;

	/// <summary>
	/// Application.
	/// </summary>
	public partial class App : Application {
		/// <summary>
		/// Shared by every TerminateIn call, which sets its interval and attaches the Elapsed
		/// handler.
		/// </summary>
		private System.Timers.Timer _shutdownTimer = new System.Timers.Timer();

		/// <summary>
		/// Main.
		/// </summary>
		[STAThread]
		public static void Main() {
			// Registered before the App is constructed, so exceptions thrown while building or
			// running it are still logged.
			AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

			// Otherwise "Resource:StartupUri" raises System.NullReferenceException.
			var app = new App();
			app.InitializeComponent();
			app.Run();
		}

		/// <summary>
		/// TerminateImmediately only publishes a close request. This method keeps checking the
		/// remaining flags after it, so the order of the blocks below decides which actions are
		/// attempted.
		/// </summary>
		private void Application_Startup(object sender, StartupEventArgs e) {
			// Logging is set from the initial config so that the raw command line is recorded
			// before ParseCommandline can change the log file or levels. The settings are applied
			// again once parsing is done.
			Log.LogFile = Global.Config.LogFile;
			Log.LogLevel = Log.LevelFromString(Global.Config.LogLevels);
			Log.Info("-----------------------------------------------", "Application_Startup");
			// Wraps each argument in brackets, e.g. "[--dev]", so empty arguments or arguments
			// containing spaces stay visible in the log.
			Log.Info(string.Join(" ", Environment.GetCommandLineArgs().Select(x => "[" + x + "]" )), "Application_Startup");

			// Tell the aggregated library also to use our logging system
			Common.Log.LogLevel = Common.Log.LevelFromString(Global.Config.LogLevels);
			// Converts the level by its name, so it relies on LevelFromString recognising the
			// names that Common.Log uses.
			Common.Log.LogHandler = (level, context, message) =>{
				Log._Log(Log.LevelFromString(level.ToString()), context, message);
			};

			// Read from registry
			if(Global.Config.InitializeFromRegistry) {
				var registry = new AppRegistry(
					AppRegistry.LocalMachine,
					Global.Config.RegistryCompanyName,
					Global.Config.RegistryProductName,
					Global.Config.RegistryConfigKey);
				// The empty default means a missing value leaves Culture unchanged. The registry
				// is read before the command line is parsed, so any value set by parsing replaces
				// it.
				var lang = registry.GetValue("Culture", "");
				if(!string.IsNullOrEmpty(lang)) {
					Global.Config.Culture = lang;
				}
			}

			// Get commandline
			Global.Config.ParseCommandline(Environment.GetCommandLineArgs().ToList());

			// Leave here, after parsing argument --skip_clientid
			if(!Global.Config.SkipClientId) {
				// Needs the parsed flags: --skip_clientid and UseDalrotiaRegistryId only take
				// effect once ParseCommandline has run.
				Global.Config.ClientId = new PersistentClientId {
					ReadFromDalrotiaRegistry = Global.Config.UseDalrotiaRegistryId
				}.Get();
			}

			// Output happens after parsing, so that mode messages can be printed
			Log.LogFile = Global.Config.LogFile;
			// Applied again because ParseCommandline may have changed the log file or levels.
			Log.LogLevel = Log.LevelFromString(Global.Config.LogLevels);
			Common.Log.LogLevel = Common.Log.LevelFromString(Global.Config.LogLevels);

			// Set language
			var language = CultureInfo.InvariantCulture;
			// An unknown culture name throws here. The exception is swallowed and the invariant
			// culture stays in effect.
			try {
				if(!string.IsNullOrEmpty(Global.Config.Culture)) {
					language = new CultureInfo(Global.Config.Culture);
				}
			} catch(Exception) {
				// Not the end of the world if it doesn't exist...
			}
			// Sets both the current thread and the process-wide defaults, so threads created
			// later, such as timer callbacks, also use this culture.
			Thread.CurrentThread.CurrentCulture = language;
			Thread.CurrentThread.CurrentUICulture = language;
			CultureInfo.DefaultThreadCurrentCulture = language;
			CultureInfo.DefaultThreadCurrentUICulture = language;

			// Show some system info
			Log.Info(
				"Language=" + Thread.CurrentThread.CurrentUICulture.Name +
				" Name=" + ConfigBase.GetAssemblyName() +
				" Version=" + ConfigBase.GetAssemblyVersion() +
				" OS=" + UpdaterConfig.GetDottedOsVersion()
				, "Application_Startup"
			);

			// Sentry is not async, so set its params on startup
			if(Global.Config.SentryEnabled) {
				// Set only when Sentry is enabled. The unhandled-exception handlers check the same
				// flag before sending.
				Global.Sentry.Dsn = Global.Config.SentryDsn;
				Global.Sentry.ClientId = Global.Config.ClientId;
			}

			// Mixpanel properties start empty in the config
			// Only copy over if empty
			if(string.IsNullOrEmpty(Global.Config.MixPanelConfig.Language)) {
				// Only empty analytics fields are filled, so values already in MixPanelConfig are
				// kept. When SkipClientId is set, ClientId was not fetched above and may still be
				// empty here.
				Global.Config.MixPanelConfig.Language = Global.Config.Culture;
			}
			if(string.IsNullOrEmpty(Global.Config.MixPanelConfig.DistinctId)) {
				Global.Config.MixPanelConfig.DistinctId = Global.Config.ClientId;
			}

			// Gives the analytics config a reference to the live configuration object.
			Global.Config.MixPanelConfig.LiveConfig = Global.Config;

			// Must be subscribed before any action below publishes a close request, otherwise that
			// request would never reach HandleCloseProgram.
			Global.Hub.CloseProgram.Subscribe(HandleCloseProgram);

			// Deal with help as early as possible
			if(Global.Config.DoShowHelp) {
				// Disable other flags
				Global.Config.DoShowHelp = false;
				// MainWindow reads ShowLog to make the window visible, so the usage lines logged
				// below can be read there. Clearing DoUpdate prevents an update from starting.
				Global.Config.ShowLog = true; // Force mainwindow when usage has to be shown!
				Global.Config.DoUpdate = false;

				Log.Info("Commandline arguments:", "Application_Startup");
				Log.Info("--help | Show commandline arguments", "Application_Startup");
				Log.Info("--dev | Run in development mode", "Application_Startup");
				Log.Info("--prod | Run in production mode", "Application_Startup");
				Log.Info("<name=value> | Set config option:", "Application_Startup");
				// Lists every config key except Debug and Mode together with its current value.
				foreach(var n in Global.Config.GetAll().Keys.Except(new string[] { "Debug", "Mode" })) {
					Log.Info("  " + n + "=" + Global.Config.GetAsString(n), "Application_Startup");
				}
			}

			if(Global.Config.DoCrash) {
				// For testing error handling
				ThisIsATestCrash();
			}

			// Update only starts the work; the program ends later through UpdateComplete.
			if(Global.Config.DoUpdate) {
				Update();
			}

			// Each task-scheduler block performs its action and then requests a close. A failure
			// is reported inside the helper and does not stop the close request.
			if(Global.Config.DoCreateLaunchTask) {
				CreateLaunchTask();
				TerminateImmediately();
			}

			if(Global.Config.DoDeleteLaunchTask) {
				DeleteLaunchTask();
				TerminateImmediately();
			}

			if(Global.Config.DoCreateCheckTask) {
				CreateCheckTask();
				TerminateImmediately();
			}

			if(Global.Config.DoDeleteCheckTask) {
				DeleteCheckTask();
				TerminateImmediately();
			}

			if(Global.Config.DoCreateUpdateTask) {
				CreateUpdateTask();
				TerminateImmediately();
			}

			if(Global.Config.DoDeleteUpdateTask) {
				DeleteUpdateTask();
				TerminateImmediately();
			}

			if(Global.Config.DoCleanupTaskScheduler) {
				CleanupTaskScheduler();
				TerminateImmediately();
			}

			// Launch, Restart and Check each end the program themselves, either at once or from a
			// later callback.
			if(Global.Config.DoLaunch) {
				Launch();
			}

			if(Global.Config.DoRestart) {
				Restart();
			}

			if(Global.Config.DoCheck) {
				Check();
			}

			if(Global.Config.DoUninstallNavigate) {
				UninstallNavigate();
			}

			if(Global.Config.DoUninstallSignal) {
				UninstallSignal();
			}

			if(Global.Config.DoFileCleanup) {
				FileCleanup();
			}

			if(Global.Config.DoRegistryCleanup) {
				RegistryCleanup();
			}
		}

		private void Update() {
			var autoUpdate = new UpdaterModel();
			autoUpdate.Start(UpdateComplete);
		}

		// Tasks have completed
		private void UpdateComplete(bool wasUpdated, bool hasError, string errorMessage) {
			// Error only sends the error event, and success only sends the updated event. When
			// both are true, both events are sent and whichever finishes first requests the close.
			// When neither is true, the program closes at once.
			bool nothingHappened = true;
			if(hasError) {
				new UpdaterMixPanelClient(Global.Config.MixPanelConfig) {
					WhenAllIsSaidAndDone = TerminateImmediately
				}.UpdateErrorEvent(errorMessage);
				nothingHappened = false;
			}
			if(wasUpdated) {
				new UpdaterMixPanelClient(Global.Config.MixPanelConfig) {
					WhenAllIsSaidAndDone = TerminateImmediately
				}.UpdatedEvent();
				nothingHappened = false;
			}

			if(nothingHappened) {
				TerminateImmediately();
			} else {
				// The timer ends the program if the analytics send stalls
				TerminateIn(Global.Config.MixPanelConfig.ShutdownMaxAsyncWaitSec);
			}
		}

		/// <summary>
		/// async void, so the close request is published only after the restart wait completes.
		/// </summary>
		private async void Restart() {
			await (new Restarter()).WaitForStopThenRestartAndWaitForStart();
			TerminateImmediately();
		}

		private void Check() {
			Log.Info("Target=" + Global.Config.Target, "Check");
			// With no Target nothing is checked and the program ends at once, as Launch does.
			if(!string.IsNullOrEmpty(Global.Config.Target)) {	// Have no client to check on?
				(new Checker()).CheckRunningAndRestartIfNot(CheckComplete);
			} else {
				TerminateImmediately();
			}
		}

		/// <summary>
		/// Reports a problem when the client is expected to run but is not, when a start was
		/// intended but did not happen, or when a check ran and the checkpoint state is anything
		/// other than Valid, including empty. Example: doCheck=true, clientRunning=true,
		/// checkpointState empty gives a problem, so the event is sent and the program closes when
		/// the send finishes or the timer fires.
		/// </summary>
		private void CheckComplete(bool doCheck, bool clientRunning, string checkpointState, int checkpointAge, bool startIntended, bool clientStarted, string message) {
			// Checker done -> Report message if some problem

			bool hasProblem = false;

			// Client should be running?
			if(doCheck && !clientRunning) {	// Desired state not achieved?
				hasProblem = true;
			}

			// Client should have been started?
			if(startIntended && !clientStarted) {	// Desired state not achieved?
				hasProblem = true;
			}

			// Client running status may be registered to stale?
			if(doCheck) {
				if(string.IsNullOrEmpty(checkpointState) || checkpointState != Checker.CheckpointState.Valid.ToString()) {
					hasProblem = true;
				}
			}

			if(hasProblem || Global.Config.MixPanelReportRegularEvents) { // Nothing to do?
				new UpdaterMixPanelClient(Global.Config.MixPanelConfig) {
					WhenAllIsSaidAndDone = TerminateImmediately
				}.ClientCheckEvent(doCheck, clientRunning, checkpointState, checkpointAge, startIntended, clientStarted, message);

				// The timer ends the program if the analytics send stalls
				TerminateIn(Global.Config.MixPanelConfig.ShutdownMaxAsyncWaitSec);
			} else {
				TerminateImmediately();
			}
		}

		/// <summary>
		/// Built fresh on each call from the current config values.
		/// </summary>
		private TaskScheduler MakeTaskScheduler() {
			return new TaskScheduler {
				InstallCompanyFolder = Global.Config.InstallCompanyFolder,
				InstallProgramFolder = Global.Config.InstallProgramFolder,
				TargetExePath = Global.Config.Target,
				CommandlineArguments = Global.Config.Cmdline,
				DelaySec = Global.Config.DelaySec,
			};
		}

		private void CreateLaunchTask() {
			// Each scheduler helper reports failures to Sentry and swallows them, so the caller
			// still reaches TerminateImmediately.
			try {
				MakeTaskScheduler().CreateLaunchTask();
			} catch(Exception ex) {
				Global.Sentry.Log(ex, "CreateLaunchTask");
			}
		}

		private void DeleteLaunchTask() {
			try {
				MakeTaskScheduler().DeleteLaunchTask();
			} catch(Exception ex) {
				Global.Sentry.Log(ex, "DeleteLaunchTask");
			}
		}

		private void CreateCheckTask() {
			try {
				MakeTaskScheduler().CreateCheckTask();
			} catch(Exception ex) {
				Global.Sentry.Log(ex, "CreateCheckTask");
			}
		}

		private void DeleteCheckTask() {
			try {
				MakeTaskScheduler().DeleteCheckTask();
			} catch(Exception ex) {
				Global.Sentry.Log(ex, "DeleteCheckTask");
			}
		}

		private void CreateUpdateTask() {
			try {
				MakeTaskScheduler().CreateUpdateTask();
			} catch(Exception ex) {
				Global.Sentry.Log(ex, "CreateUpdateTask");
			}
		}

		private void DeleteUpdateTask() {
			try {
				MakeTaskScheduler().DeleteUpdateTask();
			} catch(Exception ex) {
				Global.Sentry.Log(ex, "DeleteUpdateTask");
			}
		}

		private void CleanupTaskScheduler() {
			try {
				MakeTaskScheduler().CleanupTaskScheduler();
			} catch(Exception ex) {
				Global.Sentry.Log(ex, "CleanupTaskScheduler");
			}
		}

		private void Launch() {
			Log.Info("Target=" + Global.Config.Target, "Launch");

			var doLaunch = true;
			var doDefer = false;

			// Marker only applies to expected primary target...
			var launchExpectedPrimaryTarget = false;
			// Uses an exact string comparison, so a path that differs in case or form counts as
			// not primary and the stop marker is ignored.
			if(Global.Config.Target == Global.Config.GetAppTargetPath()) {
				launchExpectedPrimaryTarget = true;
			}
			if(launchExpectedPrimaryTarget && PersistentStopMarker.IsSet()) {
				Log.Info("Target explicitly stopped: no launch", "Launch");
				doLaunch = false;
			}

			if(doLaunch && !string.IsNullOrEmpty(Global.Config.Target)) {	// Have no client to restart?
				if(!File.Exists(Global.Config.Target)) {
					Log.Warning("No such file: Target=" + Global.Config.Target, "Launch");
				} else {
					var secs = Global.Config.DelaySec;
					// Clamps the delay to at least 10 ms. A zero or negative DelaySec therefore
					// launches after 0.01 s.
					if(secs < 0.01) {
						secs = 0.01;
					}
					// The DispatcherTimer ticks on the UI thread. No close request is made until
					// DeferredLaunch runs, which keeps the program alive for the delay.
					DispatcherTimer launchTimer = new DispatcherTimer {
						Interval = TimeSpan.FromSeconds(secs)
					};
					launchTimer.Tick += DeferredLaunch;
					doDefer = true;
					launchTimer.Start();
				}
			}

			// No target, an explicit stop, or a missing file means nothing was scheduled, so the
			// program closes now.
			if(!doDefer) {
				TerminateImmediately();
			}
		}

		private void DeferredLaunch(object sender, EventArgs e) {
			try {
				// Singleton
				var launchTimer = sender as DispatcherTimer;
				// Stopped first so the launch happens on a single tick only.
				launchTimer?.Stop();

				if(!ClientProcessUtils.HasLoggedOnUser()){
					Log.Info("Skipped: not logged on", "DeferredLaunch");
				} else {
					RunAs.StartProcess(Global.Config.Target, Global.Config.Cmdline); // Relies on impersonation of 1st running process in session
				}
			} catch(Exception m) {
				Global.Sentry.Log(m, "DeferredLaunch");
			}
			// Also reached after a failure, so the program always ends after the tick.
			TerminateImmediately();
		}

		private void UninstallNavigate() {
			Log.Info("", "UninstallNavigate");
			var url = ValvaTec.Updater.Properties.Resources.Program_GoodbyeUrl;
			// Placeholders are replaced only when the resource URL is not empty. With no URL,
			// nothing is opened.
			if(!I18nHelper.IsEmpty(url)) {
				url = url.Replace("[ProductVersion_value]", ConfigBase.GetAssemblyVersion());
				url = url.Replace("[PlatformType_value]", UpdaterConfig.GetOsName());
				url = url.Replace("[PlatformVersion_value]", UpdaterConfig.GetDottedOsVersion());

				Log.Info("url=" + url, "UninstallNavigate");
				Process.Start(url);
			}

			TerminateImmediately();
		}

		private void UninstallSignal() {
			Log.Info("", "UninstallSignal");
			new UpdaterMixPanelClient(Global.Config.MixPanelConfig) {
				WhenAllIsSaidAndDone = TerminateImmediately
			}.UninstallEvent();

			// The timer ends the program if the analytics send stalls
			TerminateIn(Global.Config.MixPanelConfig.ShutdownMaxAsyncWaitSec);
		}

		private void FileCleanup() {
			SystemCleanup.DeleteAllFilesAndFolders();
			TerminateImmediately();
		}

		private void RegistryCleanup() {
			SystemCleanup.DeleteAllRegistryEntries();
			TerminateImmediately();
		}

		/// <summary>
		/// Terminate immediately.
		/// </summary>
		private void TerminateImmediately() {
			// Only publishes the request; the actual shutdown happens in HandleCloseProgram.
			Global.Hub.CloseProgram.Publish(new CloseProgramRequest());
		}

		/// <summary>
		/// Terminate in specified interval.
		/// </summary>
		private void TerminateIn(double secs) {
			// Zero or negative closes at once. A positive value is converted to milliseconds, e.g.
			// 5 becomes 5000. System.Timers.Timer raises Elapsed on a thread-pool thread, and
			// HandleCloseProgram marshals that back to the UI thread.
			if(secs <= 0) {
				TerminateImmediately();
			} else {
				_shutdownTimer.Interval = secs * 1000;
				// Disabling the timer inside the handler makes it fire only once.
				_shutdownTimer.Elapsed += (sender, e) => {
					_shutdownTimer.Enabled = false;
					Global.Hub.CloseProgram.Publish(new CloseProgramRequest());
				};
				_shutdownTimer.Enabled = true;
			}
		}

		private static void ThisIsATestCrash() {
			// Make sure error notifications work
			int n = 0;
			// Integer division by a zero read from a variable throws DivideByZeroException at run
			// time.
			var startHere = 1 / n;
		}

		/// <summary>
		/// Handled is left unset, so WPF's default handling of the exception continues after it is
		/// reported.
		/// </summary>
		private void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e) {
			// Report environment details besides the standard crash handling
			if(e.Exception != null) {
				if(Global.Config.SentryEnabled){
					Global.Sentry.Send(e.Exception, "Terminating", "Application_DispatcherUnhandledException");
				}
				Log.Error(e.Exception, "Application_DispatcherUnhandledException");
			}
		}

		/// <summary>
		/// Static because Main registers it before any App instance exists.
		/// </summary>
		private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e) {
			// Report environment details
			var exception = e.ExceptionObject as Exception;
			if(exception != null) {
				if(Global.Config.SentryEnabled){
					Global.Sentry.Send(exception, "Terminating", "CurrentDomain_UnhandledException");
				}
				Log.Error(exception, "CurrentDomain_UnhandledException");
			}
		}

		private void Application_Exit(object sender, ExitEventArgs e) {
			// Notifies hub subscribers that the program is closing.
			Global.Hub.ClosingProgram.Publish(new ClosingProgramNotification());

			Log.Info("", "Application_Exit");
		}

		private bool InvokeRequired {
			get {
				// True on threads with no dispatcher, such as the timer's thread-pool thread.
				return Dispatcher.FromThread(Thread.CurrentThread) == null;
			}
		}

		private void HandleCloseProgram(CloseProgramRequest m) {
			if(InvokeRequired) {
				// Uses the App's own dispatcher and blocks until the UI thread has run the
				// shutdown.
				Dispatcher.Invoke(new HandleCloseProgramDelegate(HandleCloseProgram), new object[] { m } );
			} else {
				Application.Current.Shutdown();
			}
		}

		private delegate void HandleCloseProgramDelegate(CloseProgramRequest m);
	}
}
