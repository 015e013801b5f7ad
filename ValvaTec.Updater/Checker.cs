/*
 * Decides whether the client process should be running, starts it when it is not, and reports the
 * outcome through one CheckStatusComplete callback. No check is made when no user is logged on or
 * the persisted shutdown marker is set. Otherwise the current running state and the registry
 * checkpoint are recorded. When a start was requested, the callback waits for a DispatcherTimer
 * tick after RestartValidationDelaySec, which samples IsClientRunning again; otherwise it fires
 * before CheckRunningAndRestartIfNot returns. The private fields carry the result across that
 * delay.
 */
using System;
using System.Windows.Threading;
using ValvaTec.Common;

namespace ValvaTec.Updater
{
    /// <summary>
    ///     FLOW
    ///     1. If not logged on, skip
    ///     2. If the client was shut down intentionally, skip
    ///     3. Start if not running
    ///     4. Could start too fast before client closes, so check again after a delay.
    /// </summary>
    public class Checker
    {
        /// <summary>
        /// Holds a CheckpointState name as text, and stays empty when the checkpoint was never
        /// read.
        /// </summary>
        private string _checkpointState = "";
        private bool _doCheck;
        private int _checkpointAge;
        private string _message = "";
        private bool _startRequested;
        private bool _startVerified;
        private bool _wasRunning;
        /// <summary>
        /// Stored so the deferred timer tick can report to the same callback.
        /// </summary>
        private CheckStatusComplete _complete;

        public delegate void CheckStatusComplete(bool doCheck, bool wasRunning, string checkpointState, int checkpointAge,
            bool startRequested, bool startVerified, string message);

        /// <summary>
        /// Reported by name through ToString, not as the enum value.
        /// </summary>
        public enum CheckpointState
        {
            NotChecked,
            NotSet,
            Valid,
            NotValid
        }

        /// <summary>
        /// Exceptions inside the try block do not escape; their message goes into _message and the
        /// callback still runs.
        /// </summary>
        public void CheckRunningAndRestartIfNot(CheckStatusComplete complete)
        {
            Log.Info("", "CheckRunningAndRestartIfNot");
            _complete = complete;
            try
            {
                if (!ClientProcessUtils.HasLoggedOnUser())
                {
                    // No logged on user, so don't check. If client was running, we can't tell - fail open.
                    _doCheck = false;
                    _message = "Not logged on";
                }
                else if (PersistentShutdownMarker.IsSet())
                {
                    // Client persists the reason for explicit shutdown, so don't start if set.
                    _doCheck = false;
                    _message = "Intentionally not running";
                }
                else
                {
                    _doCheck = true;
                    _wasRunning = ClientProcessUtils.IsClientRunning();

                    // If this throws, StartClient is never reached and the catch below records the
                    // message with _doCheck already true.
                    var checkpoint = CheckCheckpoint();
                    _checkpointState = checkpoint.Item1;
                    _checkpointAge = checkpoint.Item2;

                    if (!_wasRunning)
                    {
                        // Not checking for checkpoint any more. If client isn't running, handle it.
                        _startRequested = ClientProcessUtils.StartClient();
                    }
                }
            }
            catch (Exception ex)
            {
                _message = ex.Message;
            }
            // DispatcherTimer raises Tick on the dispatcher of the thread that created it, so that
            // thread needs a running dispatcher loop for the callback to arrive.
            if (_startRequested)
            {
                var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(Global.Config.RestartValidationDelaySec) };
                // DeferredRestartValidation stops the timer, so the validation and the callback run
                // once.
                timer.Tick += DeferredRestartValidation;
                timer.Start();
            }
            else
                _complete?.Invoke(_doCheck, _wasRunning, _checkpointState, _checkpointAge, _startRequested, _startVerified, _message);
        }

        private void DeferredRestartValidation(object sender, EventArgs e)
        {
            Log.Info("", "DeferredRestartValidation");
            (sender as DispatcherTimer)?.Stop();
            // Only set here, so it stays false whenever no start was requested.
            _startVerified = ClientProcessUtils.IsClientRunning();
            _complete?.Invoke(_doCheck, _wasRunning, _checkpointState, _checkpointAge, _startRequested, _startVerified, _message);
        }

        private Tuple<string, int> CheckCheckpoint()
        {
            Log.Info("", "CheckCheckpoint");
            try
            {
                var sCheckpointState = CheckpointState.NotChecked.ToString();
                var iCheckpointAge = 0;
                var registry = new CheckpointRegistryStorage(AppRegistry.CurrentUser, Global.Config.RegistryCompanyName, Global.Config.RegistryProductName,
                    Global.Config.RegistryRuntimeKey);
                var serverDate = registry.GetTime();
                // DateTime.MinValue is the default for a missing CheckpointDate and marks the
                // checkpoint NotSet.
                var checkpointDate = registry.Get("CheckpointDate", DateTime.MinValue);
                if (checkpointDate == DateTime.MinValue)
                    sCheckpointState = CheckpointState.NotSet.ToString();
                else
                {
                    // Example: MinuteTimerSec 60 and tolerance 3 give 180 seconds; age 150 is
                    // Valid, while age -200 gives Abs 200 and is NotValid. Age is positive when
                    // the checkpoint is older than the time GetTime returned.
                    var tolerance = Global.Config.MinuteTimerSec * Global.Config.CheckpointValidationTolerance;
                    var age = Math.Round((serverDate - checkpointDate).TotalSeconds);
                    if (Math.Abs(age) <= tolerance)
                        sCheckpointState = CheckpointState.Valid.ToString();
                    else
                        sCheckpointState = CheckpointState.NotValid.ToString();
                    // Age is kept even when NotValid, rounded to whole seconds and then cast to
                    // int.
                    iCheckpointAge = (int)age;
                }
                return Tuple.Create(sCheckpointState, iCheckpointAge);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "CheckCheckpoint");
                // throw; keeps the original stack, so the catch in CheckRunningAndRestartIfNot
                // gets the same exception.
                throw;
            }
        }
    }
}
