using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using Hangfire;
using Hangfire.Storage;
using Xunit;

namespace GTNExpertService.Tests
{
    public class ServiceStartTests
    {

        [Fact]
        public void OnStartFailsWithoutTheRegionElseRegistersThisMachineAndSchedulesTheEnabledTasksWhoseThreadsOnStopEnds()
        {
            var onStart = typeof(Service1).GetMethod("OnStart", BindingFlags.NonPublic | BindingFlags.Instance);
            Database.Execute("UPDATE DbVersionSet SET RegionCode = NULL");
            Assert.Throws<TargetInvocationException>(() => onStart.Invoke(new Service1(), new object[] { new string[0] }));
            Database.SetRegion(50, null);
            Database.SetOption(137, "0");
            Database.SetOption(390, "1");
            Database.SetOption(398, "0");
            Database.Execute("DELETE FROM WindowsGTNExpertServiceState");

            var service = new Service1();
            onStart.Invoke(service, new object[] { new string[0] });
            try
            {
                Timers.WaitFor(() => Environment.MachineName.Equals(Database.Scalar("SELECT ComputerService FROM DbVersionSet")));
                Timers.WaitFor(() => Convert.ToInt64(Database.Scalar("SELECT COUNT(*) FROM NetMachineSet WHERE NetNumber = 100 AND MachineName = @p0", Environment.MachineName)) == 1);
                Timers.WaitFor(() => JobStorage.Current.GetConnection().GetRecurringJobs().Any(x => x.Id == "CarRegistrationEndCheck"));
                var jobs = JobStorage.Current.GetConnection().GetRecurringJobs();
                Assert.Equal(Cron.Daily(), jobs.Single(x => x.Id == "CarRegistrationEndCheck").Cron);
                Assert.DoesNotContain(jobs, x => x.Id == "GoldenRecordUnloading");
                Timers.WaitFor(() => Convert.ToString(Database.Scalar("SELECT XML FROM WindowsGTNExpertServiceState WHERE Id = 28")).Contains("<CarRegistrationEndCheckStatistics>"));

                Database.SetOption(390, "0");
                Timers.WaitFor(() => !JobStorage.Current.GetConnection().GetRecurringJobs().Any(x => x.Id == "CarRegistrationEndCheck"));

                var logger = typeof(Service1).GetField("logger", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service);
                var threads = ((System.Collections.Generic.List<Thread>)logger.GetType().GetField("threadList", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(logger)).ToList();
                Assert.NotEmpty(threads);
                typeof(Service1).GetMethod("OnStop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, null);
                Timers.WaitFor(() => threads.All(x => !x.IsAlive), 15);
            }
            finally
            {
                typeof(Service1).GetMethod("OnStop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, null);
                Timers.Stop(typeof(Service1).GetField("logger", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service));
            }
        }

        [Fact]
        public void RegistrationRefusesWhenAnotherMachineHoldsTheDatabase()
        {
            Database.SetRegion(50, "OTHER-MACHINE");
            var loggerType = typeof(Service1).GetNestedType("Logger", BindingFlags.NonPublic);
            var logger = Timers.NewLogger();

            Assert.False((bool)loggerType.GetMethod("RegistrationInTheDatabase").Invoke(logger, null));
            Assert.Equal("OTHER-MACHINE", Database.Scalar("SELECT ComputerService FROM DbVersionSet"));
        }
    }
}
