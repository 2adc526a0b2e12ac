/*
 * Starts the service code in-process and checks its start-up contract. OnStart refuses without a
 * region code; otherwise it registers this machine, schedules enabled tasks as Hangfire recurring
 * jobs, keeps them in step with the options, and OnStop ends the logger's threads. Other tests
 * check that registration yields to a machine already recorded, and that the task list can grow
 * while CheckRunningStatus walks it. Private members are reached by reflection.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Threading;
using GTNExpertService.Tasks;
using Hangfire;
using Hangfire.Storage;
using Xunit;

namespace GTNExpertService.Tests
{
    public class ServiceStartTests
    {
        /// <summary>
        /// readlink comes from libc and resolves the links in /proc/self/fd, so this check runs
        /// only on Linux.
        /// </summary>
        [DllImport("libc")]
        private static extern int readlink(string path, byte[] buffer, int size);

        // The open files of this process on the scheduler's database.
        private static int HangfireFiles()
        {
            var buffer = new byte[4096];
            // readlink returns the byte count, or -1 on failure, which Math.Max turns into an
            // empty string. The buffer is not null-terminated, so only that many bytes are
            // decoded.
            return System.IO.Directory.GetFiles("/proc/self/fd").Count(x => System.Text.Encoding.UTF8.GetString(buffer, 0, Math.Max(0, readlink(x, buffer, buffer.Length))).Contains("Hangfire.db"));
        }

        [Fact]
        public void OnStartFailsWithoutTheRegionElseRegistersThisMachineAndSchedulesTheEnabledTasksWhoseThreadsOnStopEnds()
        {
            var onStart = typeof(Service1).GetMethod("OnStart", BindingFlags.NonPublic | BindingFlags.Instance);
            Database.Execute("UPDATE DbVersionSet SET RegionCode = NULL");
            // Reflection wraps the exception OnStart throws in TargetInvocationException.
            Assert.Throws<TargetInvocationException>(() => onStart.Invoke(new Service1(), new object[] { new string[0] }));
            Database.SetRegion(50, null);
            Database.SetOption(137, "0");
            Database.SetOption(390, "1");
            Database.SetOption(398, "0");
            // RSmevRequest, ahead of CarRegistrationEndCheck in the list, is on without its period, so its start fails at each check.
            Database.SetOption(396, "0");
            Database.SetOption(397, "1");
            // With the state rows cleared, the wait on row 28 below sees only what this start
            // writes.
            Database.Execute("DELETE FROM WindowsGTNExpertServiceState");

            var service = new Service1();
            onStart.Invoke(service, new object[] { new string[0] });
            try
            {
                // Registration writes this machine's name to DbVersionSet and adds a NetMachineSet
                // row with NetNumber 100. Both are polled because the service's own threads write
                // them.
                Timers.WaitFor(() => Environment.MachineName.Equals(Database.Scalar("SELECT ComputerService FROM DbVersionSet")));
                Timers.WaitFor(() => Convert.ToInt64(Database.Scalar("SELECT COUNT(*) FROM NetMachineSet WHERE NetNumber = 100 AND MachineName = @p0", Environment.MachineName)) == 1);
                Timers.WaitFor(() => JobStorage.Current.GetConnection().GetRecurringJobs().Any(x => x.Id == "CarRegistrationEndCheck"));
                var jobs = JobStorage.Current.GetConnection().GetRecurringJobs();
                Assert.Equal(Cron.Daily(), jobs.Single(x => x.Id == "CarRegistrationEndCheck").Cron);
                // With these options, neither GoldenRecordUnloading nor RSmevRequest may become a
                // recurring job.
                Assert.DoesNotContain(jobs, x => x.Id == "GoldenRecordUnloading" || x.Id == "RSmevRequest");
                Timers.WaitFor(() => Convert.ToString(Database.Scalar("SELECT XML FROM WindowsGTNExpertServiceState WHERE Id = 28")).Contains("<CarRegistrationEndCheckStatistics>"));
                // The state update that the check makes every ten seconds leaves no connection to the scheduler's database open.
                var files = HangfireFiles();
                var task = TaskManager.taskList.Single(x => x.TaskName == "CarRegistrationEndCheck");
                for (var i = 0; i < 200; i++)
                {
                    task.UpdateExecutingState();
                }
                // Two hundred calls may leave at most ten more open handles on Hangfire.db than
                // before.
                Assert.InRange(HangfireFiles(), 0, files + 10);

                // Turning option 390 off while the service runs must remove the job, so the
                // running check rereads options.
                Database.SetOption(390, "0");
                Timers.WaitFor(() => !JobStorage.Current.GetConnection().GetRecurringJobs().Any(x => x.Id == "CarRegistrationEndCheck"));

                var logger = typeof(Service1).GetField("logger", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service);
                // The threads are copied to a new list so they can still be checked after OnStop.
                var threads = ((System.Collections.Generic.List<Thread>)logger.GetType().GetField("threadList", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(logger)).ToList();
                Assert.NotEmpty(threads);
                typeof(Service1).GetMethod("OnStop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, null);
                Timers.WaitFor(() => threads.All(x => !x.IsAlive), 15);
            }
            finally
            {
                // Runs OnStop again so that a failed assertion still stops the service; on the
                // success path this is the second call.
                typeof(Service1).GetMethod("OnStop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, null);
                Timers.Stop(typeof(Service1).GetField("logger", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service));
            }
        }

        [Fact]
        public void RegistrationRefusesWhenAnotherMachineHoldsTheDatabase()
        {
            // The database is already claimed by another machine name; registration must report
            // false and leave that name in place.
            Database.SetRegion(50, "OTHER-MACHINE");
            var loggerType = typeof(Service1).GetNestedType("Logger", BindingFlags.NonPublic);
            var logger = Timers.NewLogger();

            Assert.False((bool)loggerType.GetMethod("RegistrationInTheDatabase").Invoke(logger, null));
            Assert.Equal("OTHER-MACHINE", Database.Scalar("SELECT ComputerService FROM DbVersionSet"));
        }

        private class ListTask : ITask
        {
            public string TaskName { get; set; }
            public bool IsInScheduler { get; set; }
            /// <summary>
            /// Check is called from UpdateExecutingState, letting a test act in the middle of a
            /// status check.
            /// </summary>
            public Action Check = () => { };
            public void Execute() { }
            public string GetCronInterval() { return Cron.Daily(); }
            public bool UpdateExecutingState() { Check(); return false; }
        }

        [Fact]
        public void CheckStatusGoesThroughTheWholeListWhileATaskIsAdded()
        {
            // As OnStart's AddTasks may while the recurring CheckStatus runs: a task is added from another thread during the check.
            var manager = (TaskManager)FormatterServices.GetUninitializedObject(typeof(TaskManager));
            var adding = new Thread(() => manager.AddTask(new ListTask { TaskName = "Added" }));
            var lastChecked = false;
            // The first task's check starts the adding thread and waits up to 500 ms, so the add
            // happens mid-walk. If the add must wait for the walk to end, the join times out and
            // the walk goes on.
            manager.AddTask(new ListTask { TaskName = "Adding", Check = () => { adding.Start(); adding.Join(500); } });
            manager.AddTask(new ListTask { TaskName = "Last", Check = () => lastChecked = true });
            try
            {
                TaskManager.CheckRunningStatus();
                adding.Join();
                // The task after the one whose check added must still be checked, and the added
                // task must end up in the list.
                Assert.True(lastChecked);
                Assert.Contains(TaskManager.taskList, x => x.TaskName == "Added");
            }
            finally
            {
                // Removes every test task from the shared static list.
                TaskManager.taskList.RemoveAll(x => x is ListTask);
            }
        }
    }
}
