using System;
using System.IO;
using ValvaTec.Updater;
using Xunit;

namespace ValvaTec.Tests
{
    /// <summary>
    /// Runs with the schtasks stand-in on PATH; it keeps the tasks under SCHTASKS_STUB_DIR.
    /// </summary>
    public class TaskSchedulerTests : UpdaterTest
    {
        /// <summary>
        /// Set up under Folder, so the base class's Dispose deletes the tasks along with the test's
        /// other files.
        /// </summary>
        private readonly string _tasks;

        public TaskSchedulerTests()
        {
            _tasks = Path.Combine(Folder, "tasks");
            Environment.SetEnvironmentVariable("SCHTASKS_STUB_DIR", _tasks);
        }

        /// <summary>
        /// DelaySec is 90 here, which the launch task's schedule shows as /DELAY 0001:30, that is 1
        /// minute 30 seconds.
        /// </summary>
        private TaskScheduler Scheduler() => new TaskScheduler
        {
            InstallCompanyFolder = Company,
            InstallProgramFolder = "Safe Shopping",
            TargetExePath = "/opt/client/client.exe",
            CommandlineArguments = "--tray",
            DelaySec = 90
        };

        private string Task(string name) => File.ReadAllText(Path.Combine(_tasks, Company, "Safe Shopping", name));

        /// <summary>
        /// Searches all subfolders, so an empty result means every task file is gone, whatever
        /// folder it was in.
        /// </summary>
        private string[] Tasks() => Directory.GetFiles(_tasks, "*", SearchOption.AllDirectories);

        [Fact]
        public void EachTaskIsCreatedWithItsScheduleAndCommandAndDeletedAgain()
        {
            var scheduler = Scheduler();
            // The check and update tasks run this test's updater assembly, with its path quoted.
            var updater = "\"" + typeof(TaskScheduler).Assembly.Location + "\"";
            scheduler.CreateLaunchTask();
            scheduler.CreateCheckTask();
            scheduler.CreateUpdateTask();
            // A second create of the same task must not fail, and the later empty Tasks() shows it
            // left just one Update file.
            scheduler.CreateUpdateTask();

            Assert.Equal("Name=\\" + Company + "\\Safe Shopping\\Launch\nSchedule=/SC ONLOGON /DELAY 0001:30\nRun=\"/opt/client/client.exe\" --tray\n", Task("Launch"));
            Assert.Contains("Schedule=/SC MINUTE /MO 10 /RU SYSTEM\nRun=" + updater + " DoCheck=true \"Target=/opt/client/client.exe\"\n", Task("Check"));
            Assert.Contains("Schedule=/SC DAILY /RU SYSTEM\nRun=" + updater + " DoUpdate=true\n", Task("Update"));

            scheduler.DeleteLaunchTask();
            scheduler.DeleteCheckTask();
            scheduler.DeleteUpdateTask();
            Assert.Empty(Tasks());
            // Deleting a task that is no longer there throws, with "cannot find" in its message.
            Assert.Contains("cannot find", Assert.Throws<Exception>(() => scheduler.DeleteCheckTask()).Message);
        }

        [Fact]
        public void CleanupRemovesTheTasksThatAreThereAndPassesOverMissingOnes()
        {
            var scheduler = Scheduler();
            scheduler.CreateCheckTask();
            // Only the check task exists, so cleanup must remove it and pass over the missing
            // launch and update tasks without throwing.
            scheduler.CleanupTaskScheduler();

            Assert.Empty(Tasks());
        }
    }
}
