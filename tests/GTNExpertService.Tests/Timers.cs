using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace GTNExpertService.Tests
{
    /// <summary>
    /// Ends the MyTimer threads and the timers of a Logger, so that none of its jobs runs on into the next test. A thread is
    /// aborted only while it sleeps or waits: aborted in the middle of loading the configuration, it leaves System.Configuration
    /// broken for the rest of the run (seen under Mono).
    /// </summary>
    public static class Timers
    {
        /// <summary>
        /// A Logger as OnStart builds it, with its own event log and worker.
        /// </summary>
        public static object NewLogger()
        {
            return Activator.CreateInstance(typeof(Service1).GetNestedType("Logger", BindingFlags.NonPublic), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null,
                new object[] { new System.Diagnostics.EventLog { Source = EventLogConsts.Source, Log = EventLogConsts.Log }, new BackgroundWorker() }, null);
        }

        public static void WaitFor(Func<bool> condition, int seconds = 60)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < until)
            {
                Thread.Sleep(200);
            }
            Xunit.Assert.True(condition());
        }

        public static void Stop(object logger)
        {
            if (logger == null)
            {
                return;
            }
            foreach (var field in logger.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance))
            {
                (field.GetValue(logger) as Timer)?.Dispose();
            }
            var threads = ((List<Thread>)logger.GetType().GetField("threadList", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(logger)).ToList();
            var until = DateTime.Now.AddSeconds(30);
            while (threads.Count > 0 && DateTime.Now < until)
            {
                foreach (var thread in threads.Where(x => (x.ThreadState & ThreadState.WaitSleepJoin) != 0).ToList())
                {
                    thread.Abort();
                    thread.Join(10000);
                }
                threads.RemoveAll(x => !x.IsAlive);
                Thread.Sleep(20);
            }
        }
    }
}
