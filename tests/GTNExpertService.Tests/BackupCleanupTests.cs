/*
 * Tests the nested Service1.Logger jobs for database backup, backup-folder cleanup and the
 * notification and SMEV log autocleans. Each test writes the options through OptionManager and
 * then invokes one job method by reflection. It then polls until the job's row in
 * WindowsGTNExpertServiceState or its value in appConfigServer.xml changes. Next-run dates are
 * read back from the XML file on disk, not from OptionManager's memory, so the test only sees a
 * date once the job has saved it.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml;
using Xunit;

namespace GTNExpertService.Tests
{
    public class BackupCleanupTests
    {
        /// <summary>
        /// Looks up the non-public nested type and calls the named instance method on a fresh
        /// logger. A parameterless method gets no arguments; any other gets a single null, so a
        /// method with two or more parameters would make Invoke throw a parameter-count error.
        /// </summary>
        private static void Run(string method)
        {
            var loggerType = typeof(Service1).GetNestedType("Logger", BindingFlags.NonPublic);
            var logger = Timers.NewLogger();
            var job = loggerType.GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            job.Invoke(logger, job.GetParameters().Length == 0 ? null : new object[] { null });
        }

        /// <summary>
        /// Runs a job while the shared static connection string is swapped for another server
        /// address. The finally block puts the original back even when Invoke throws, so later
        /// tests in the same process see the real database.
        /// </summary>
        private static void RunWithoutDatabase(string method)
        {
            var connection = ConnectionConsts.ConnectionStringServer;
            ConnectionConsts.ConnectionStringServer = "Data Source=127.0.0.1,1;Initial Catalog=GTNExpert;User Id=sa;Password=111";
            try
            {
                Run(method);
            }
            finally
            {
                ConnectionConsts.ConnectionStringServer = connection;
            }
        }

        /// <summary>
        /// Reads the value back from the file the service persists, not from OptionManager's
        /// fields. That way a test only passes once the job has written the value. A missing,
        /// locked or malformed file gives null, so WaitFor keeps polling instead of failing.
        /// </summary>
        private static DateTime? Saved(string key)
        {
            var doc = new XmlDocument();
            try
            {
                doc.Load(Path.Combine(OptionManager.GetAppDataFolder(), "appConfigServer.xml"));
            }
            catch (Exception)
            {
                return null;
            }
            return OptionManager.TryRead(doc, key, default(DateTime?));
        }

        private static void AssertDaysAhead(int days, DateTime? date)
        {
            // The accepted window is the two minutes before now plus the given days. With days = 3
            // at 10:00, the date must fall between 09:58 and 10:00 three days later. A null date
            // throws at .Value.
            Assert.InRange(date.Value, DateTime.Now.AddDays(days).AddMinutes(-2), DateTime.Now.AddDays(days));
        }

        private static void SetBackup(string folder)
        {
            // The backup is due a minute ago. Clearing BackupDate before saving makes
            // ReloadBackupResult wait until the job itself writes a fresh date to the file.
            Database.SetOption(251, "1");
            OptionManager.Load();
            OptionManager.FolderBackup = folder;
            OptionManager.PeriodBackup = 3;
            OptionManager.NextDateBackup = DateTime.Now.AddMinutes(-1);
            OptionManager.BackupResult.BackupDate = null;
            OptionManager.Save();
        }

        /// <summary>
        /// First waits for the job to save a BackupDate. It then inverts BackupSuccess and clears
        /// the message and date in memory, so whatever the following Load yields must come from the
        /// file and not from leftover fields.
        /// </summary>
        private static void ReloadBackupResult()
        {
            Timers.WaitFor(() => Saved("BackupDate") != null);
            OptionManager.BackupResult.BackupSuccess = !OptionManager.BackupResult.BackupSuccess;
            OptionManager.BackupResult.BackupMessage = null;
            OptionManager.BackupResult.BackupDate = null;
            OptionManager.Load();
            Assert.InRange(OptionManager.BackupResult.BackupDate.Value, DateTime.Now.AddMinutes(-2), DateTime.Now);
        }

        [Fact]
        public void BackupStartPutsABackupOfTheDatabaseIntoTheFolderAndSchedulesTheNext()
        {
            var folder = Path.Combine(OptionManager.GetAppDataFolder(), "backups-" + Guid.NewGuid().ToString("N"));
            SetBackup(folder);
            // The server's default backup folder is read up front so the test can check that no
            // .bak file is left behind there.
            var serverFolder = Convert.ToString(Database.Scalar("SELECT SERVERPROPERTY('InstanceDefaultBackupPath')"));

            Run("BackupStart");

            Timers.WaitFor(() => Database.State(14).Contains("<Состояние>Резервирование успешно выполнено</Состояние>"));
            // Single() also asserts that exactly one archive matching the pattern was written.
            var backup = Directory.GetFiles(folder, "Archive_GTNExpert_date_*.bak").Single();
            Assert.True(new FileInfo(backup).Length > 0);
            Assert.Empty(Directory.GetFiles(serverFolder, "*.bak"));
            AssertDaysAhead(3, Saved("NextDateBackup"));
            ReloadBackupResult();
            Assert.True(OptionManager.BackupResult.BackupSuccess);
        }

        [Fact]
        public void BackupWithoutAFolderKeepsItsMessageInTheSavedResult()
        {
            SetBackup("");

            Run("BackupStart");

            ReloadBackupResult();
            Assert.False(OptionManager.BackupResult.BackupSuccess);
            Assert.Equal("Не выбрана папка.", OptionManager.BackupResult.BackupMessage);
            Assert.Contains("<Состояние>Не выбрана папка</Состояние>", Database.State(14));
        }

        [Fact]
        public void BackupClearStartDeletesBackupsOlderThanTheAgeButTheNewestOfThem()
        {
            // The files are 40, 35 and 1 days old, plus a 50-day .txt, checked against an age of
            // 30. Both a.bak and b.bak are past the age, but b.bak is the newer of them and stays.
            // The .txt does not match .bak and is never touched, so the deleted count is 1.
            var folder = Directory.CreateDirectory(Path.Combine(OptionManager.GetAppDataFolder(), "old-backups-" + Guid.NewGuid().ToString("N"))).FullName;
            Func<string, int, string> file = (name, days) =>
            {
                var path = Path.Combine(folder, name);
                File.WriteAllText(path, name);
                File.SetLastWriteTime(path, DateTime.Now.AddDays(-days));
                return path;
            };
            var oldest = file("a.bak", 40);
            var kept = new[] { file("b.bak", 35), file("c.bak", 1), file("d.txt", 50) };
            OptionManager.Load();
            OptionManager.FolderBackup = folder;
            OptionManager.IsBackupClearEnabled = true;
            OptionManager.BackupClearAge = 30;
            OptionManager.BackupClearPeriod = 2;
            OptionManager.NextBackupClearDate = null;
            OptionManager.Save();
            // The old state row is removed so the poll cannot match a result left by an earlier
            // run.
            Database.Execute("DELETE FROM WindowsGTNExpertServiceState WHERE Id = 15");

            Run("BackupClearStart");

            string state = null;
            // The lambda keeps the last polled row in state, so the assertions below check the
            // same text that satisfied the wait.
            Timers.WaitFor(() => (state = Database.State(15)).Contains("<BackupsDeletedCount>1</BackupsDeletedCount>"));
            Assert.Contains("<State>Выполнено</State>", state);
            Assert.False(File.Exists(oldest));
            Assert.All(kept, x => Assert.True(File.Exists(x)));
            AssertDaysAhead(2, Saved("NextBackupClearDate"));
        }

        [Fact]
        public void ClearBackupTimerShowsTheNextClearDateInTheStateRow()
        {
            OptionManager.Load();
            // A fixed timestamp that must reappear in state row 15 in ISO form with seconds, after
            // LoadClearBackup runs with no clear done yet.
            OptionManager.NextBackupClearDate = new DateTime(2031, 1, 2, 3, 4, 5);
            OptionManager.Save();
            Database.Execute("DELETE FROM WindowsGTNExpertServiceState WHERE Id = 15");

            Run("LoadClearBackup");

            Assert.Contains("<State>Данные отсутствуют</State>", Database.State(15));
            Assert.Contains("<NextClearDate>2031-01-02T03:04:05</NextClearDate>", Database.State(15));
        }

        [Fact]
        public void NotificationsAutocleanDeletesNotificationsOlderThanTheAgeAlsoAfterARunWithoutTheDatabase()
        {
            Database.Execute("DELETE FROM NotificationSet");
            // The rows are 100, 31 and 29 days old against an age of 30, so the first two go and
            // exactly one tagged row remains, the 29-day one.
            foreach (var days in new[] { 100, 31, 29 })
            {
                Database.Execute("INSERT INTO NotificationSet (Text, NotificationType_Id, NotificationTypeForGrouping_Id, CreationDate) VALUES (@p0, 1, 1, @p1)",
                    "Уведомление " + days, DateTime.Now.AddDays(-days));
            }
            // The cleanup is first run against the swapped connection string. The later real run
            // must still delete both old rows.
            RunWithoutDatabase("CleanOutdatedNotifications");
            OptionManager.Load();
            OptionManager.IsNotificationsAutocleanEnabled = true;
            OptionManager.NotificationsAutocleanAge = 30;
            OptionManager.PeriodNotificationsClean = 2;
            OptionManager.NextNotificationsAutocleanDate = null;
            OptionManager.Save();
            Database.Execute("DELETE FROM WindowsGTNExpertServiceState WHERE Id = 8");

            Run("StartNotificationsAutoclean");

            string state = null;
            Timers.WaitFor(() => (state = Database.State(8)).Contains("<CountNotificationsDeleted>2</CountNotificationsDeleted>"));
            Assert.Contains("Удалено устаревших уведомлений: 2", state);
            Assert.Equal(1L, Convert.ToInt64(Database.Scalar("SELECT COUNT(*) FROM NotificationSet WHERE Text LIKE @p0", "Уведомление %")));
            Assert.Equal("Уведомление 29", Database.Scalar("SELECT Text FROM NotificationSet WHERE Text LIKE @p0", "Уведомление %"));
            // The next date is saved separately from the state row, so it gets its own wait before
            // the two-day check.
            Timers.WaitFor(() => Saved("NextNotificationsAutocleanDate") != null);
            AssertDaysAhead(2, Saved("NextNotificationsAutocleanDate"));
        }

        [Fact]
        public void SmevAutocleanDeletesSmevLogRecordsOlderThanTheAgeAlsoAfterARunWithoutTheDatabase()
        {
            Database.Execute("DELETE FROM SMEVLogSet");
            // The records are 100, 11 and 9 days old against an age of 10, so two are deleted and
            // the 9-day record remains. The next run is due three days ahead.
            foreach (var days in new[] { 100, 11, 9 })
            {
                Database.Execute("INSERT INTO SMEVLogSet ([Date], Type) VALUES (@p0, @p1)", DateTime.Now.AddDays(-days), "Журнал " + days);
            }
            RunWithoutDatabase("CleanOutdatedSmevLogs");
            OptionManager.Load();
            OptionManager.IsSmevAutocleanEnabled = true;
            OptionManager.SmevAutocleanAge = 10;
            OptionManager.PeriodSmevClean = 3;
            OptionManager.NextSmevAutocleanDate = null;
            OptionManager.Save();
            Database.Execute("DELETE FROM WindowsGTNExpertServiceState WHERE Id = 9");

            Run("StartSmevAutoclean");

            string state = null;
            Timers.WaitFor(() => (state = Database.State(9)).Contains("<CountSmevLogsDeleted>2</CountSmevLogsDeleted>"));
            Assert.Contains("Удалено устаревших логов: 2", state);
            Assert.Equal(1L, Convert.ToInt64(Database.Scalar("SELECT COUNT(*) FROM SMEVLogSet WHERE Type LIKE @p0", "Журнал %")));
            Assert.Equal("Журнал 9", Database.Scalar("SELECT Type FROM SMEVLogSet WHERE Type LIKE @p0", "Журнал %"));
            Timers.WaitFor(() => Saved("NextSmevAutocleanDate") != null);
            AssertDaysAhead(3, Saved("NextSmevAutocleanDate"));
        }
    }
}
