using System;
using System.Threading.Tasks;

namespace ValvaTec.Updater
{
    /// <summary>
    /// Restarts the client after it stops; each wait gives up after ExecutionLimitSec.
    /// </summary>
    public class Restarter
    {
        public async Task WaitForStopThenRestartAndWaitForStart()
        {
            if (!await WaitUntilRunningIs(false))
            {
                Log.Warning("Client did not stop", "Restarter");
                return;
            }
            ClientProcessUtils.StartClient();
            if (!await WaitUntilRunningIs(true))
                Log.Warning("Client did not start", "Restarter");
        }

        private static async Task<bool> WaitUntilRunningIs(bool running)
        {
            var limit = DateTime.UtcNow.AddSeconds(Global.Config.ExecutionLimitSec);
            while (ClientProcessUtils.IsClientRunning() != running)
            {
                if (DateTime.UtcNow >= limit)
                    return false;
                await Task.Delay(1000);
            }
            return true;
        }
    }
}
