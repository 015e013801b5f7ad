/*
 * Shows log output in this window. The constructor replaces Log's handler, so every log call is
 * formatted with a timestamp and appended to the text box, and calls from other threads are
 * marshalled to the UI thread. The window becomes visible only when ShowLog is set.
 */
namespace ValvaTec.Updater {
	using System;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Threading;
	using System.Threading;

	/// <summary>
	/// MainWindow.
	/// </summary>
	public partial class MainWindow : Window {
		/// <summary>
		/// Initializes a new instance of the <see cref="T:MainWindow"/> class.
		/// </summary>
		public MainWindow() {
			InitializeComponent();
			// Replaces any handler Log had before, so log lines produced after construction are
			// routed here.
			Log.LogHandler = (level, context, message) =>{
				message = FormatLogMessage(level, context, message);
				AppendToLog(message);
			};

			if(Global.Config.ShowLog) {
				this.Visibility = Visibility.Visible;
			}
		}

		private string FormatLogMessage(Log.Level level, string context, string message) {
			var t = DateTime.Now;
			var fmt = "yy.MM.dd HH:mm:ss";
			// Uses a two-digit year and pads milliseconds to three digits, e.g. 42 becomes "042".
			return string.Format("{0}.{1:D3} {2} {3} {4}", t.ToString(fmt), t.Millisecond, level, context, message);
		}

		private bool InvokeRequired {
			get {
				return Dispatcher.FromThread(Thread.CurrentThread) == null;
			}
		}

		private void AppendToLog(string line) {
			if(InvokeRequired) {
				// Invoke blocks the logging thread until the line has been appended.
				Dispatcher.Invoke(new AppendToLogDelegate(AppendToLog), new object[] { line } );
			} else {
				TextBoxLog.AppendText(line + Environment.NewLine);
				TextBoxLog.ScrollToEnd();
			}
		}

		private delegate void AppendToLogDelegate(string line);
	}
}
