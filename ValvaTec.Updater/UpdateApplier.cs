using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace ValvaTec.Updater
{
    /// <summary>
    /// Runs the installer with InstallerArgs and waits for it away from the calling thread: exit
    /// code 0 completes, any other is an error.
    /// </summary>
    public class UpdateApplier : IUpdateApplier
    {
        public string InstallerArgs { get; set; } = "/S";

        public void ApplyUpdate(string filePath, Action complete, Action<string> error)
        {
            Log.Info(filePath + " " + InstallerArgs, "ApplyUpdate");
            Process installer;
            try
            {
                installer = Process.Start(new ProcessStartInfo(filePath, InstallerArgs) { UseShellExecute = false });
            }
            catch (Exception ex)
            {
                error(ex.Message);
                return;
            }
            Task.Run(() =>
            {
                installer.WaitForExit();
                if (installer.ExitCode == 0)
                    complete();
                else
                    error("Installer exit code " + installer.ExitCode);
            });
        }
    }
}
