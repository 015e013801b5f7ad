namespace ValvaTec.Updater {
	using System;
	using System.IO;
	using Microsoft.Win32;
	using System.Diagnostics;

	/// <summary>
	/// ClientProcessUtils.
	/// </summary>
	public static class ClientProcessUtils {
		/// <summary>
		/// Determines whether or not the client is running.
		/// </summary>
		/// <returns><c>true</c> if the client is running.</returns>
		public static bool IsClientRunning() {
			bool b = false;
			try {
				// The match is by process name, which is the Target file name without its
				// extension, so any process with that name counts as the client.
				b = System.Diagnostics.Process.GetProcessesByName(
						System.IO.Path.GetFileNameWithoutExtension(Global.Config.Target)
					).Length > 0
				;
			} catch(Exception m) {
				Log.Error(m, "IsClientRunning");
				// Logged here and rethrown so the caller decides how to report it.
				throw;
			}
			Log.Info(string.Format("{0}", b), "IsClientRunning");
			return b;
		}

		/// <summary>
		/// Starts the client.
		/// </summary>
		/// <returns><c>true</c>, if client was started, <c>false</c> otherwise.</returns>
		public static bool StartClient() {
			Log.Info("", "StartClient");
			bool b = false;
			try {
				// A missing file and a refused start both become exceptions, so the method returns
				// true or throws and never returns false.
				if(!System.IO.File.Exists(Global.Config.Target)) {
					throw new Exception("No such file=" + Global.Config.Target);
				}
				b = RunAs.StartProcess(Global.Config.Target, Global.Config.Cmdline);
				if(!b) {
					throw new Exception("Failed to start target=" + Global.Config.Target);
				}
			} catch(Exception m) {
				Log.Error(m, "StartClient");
				throw;
			}
			return b;
		}

		/// <summary>
		/// Determines whether someone is logged on.
		/// </summary>
		/// <returns>Someone logged on.</returns>
		public static bool HasLoggedOnUser() {
			try {
				var b = ProcessExtensions.HasActiveSession();
				Log.Info(string.Format("{0}", b), "HasLoggedOnUser");
				return b;
			} catch(Exception m) {
				Log.Error(m, "HasLoggedOnUser");
				throw;
			}
		}
	}
}
