using System;
using System.IO;

namespace ValvaTec.Updater
{
    /// <summary>
    /// Removes what the product leaves on the machine. A missing folder or key is skipped; a
    /// failure is logged and the rest still go.
    /// </summary>
    public static class SystemCleanup
    {
        public static void DeleteAllFilesAndFolders()
        {
            var folders = new[]
            {
                Environment.SpecialFolder.ProgramFiles,
                Environment.SpecialFolder.CommonApplicationData,
                Environment.SpecialFolder.LocalApplicationData
            };
            foreach (var folder in folders)
            {
                var root = Environment.GetFolderPath(folder);
                if (string.IsNullOrEmpty(root))
                    continue;
                var path = Path.Combine(root, Global.Config.InstallCompanyFolder, Global.Config.InstallProgramFolder);
                Run(() =>
                {
                    if (Directory.Exists(path))
                        Directory.Delete(path, true);
                }, path);
            }
        }

        public static void DeleteAllRegistryEntries()
        {
            foreach (var hive in new[] { AppRegistry.LocalMachine, AppRegistry.CurrentUser })
            {
                var registry = new AppRegistry(hive, Global.Config.RegistryCompanyName, Global.Config.RegistryProductName, "");
                Run(() => hive.DeleteSubKeyTree(registry.Path, false), hive.Name + @"\" + registry.Path);
            }
        }

        private static void Run(Action delete, string what)
        {
            try
            {
                delete();
                Log.Info(what, "SystemCleanup");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "SystemCleanup " + what);
            }
        }
    }
}
