/*
 * Drives the Logger's exchange with the second database from the tests: each test resets the
 * shared options and tables through NewService, builds a Logger by reflection around the service's
 * own event log and worker, starts one of its jobs, then reads both databases, the state records
 * and the log file to check the outcome. The Usmt helper runs SQL on the second database, while
 * Long and Database read the main one. The last two tests leave a thread behind, so they stop it
 * in a finally block through StopCheckUsmt.
 */
using System;
using System.ComponentModel;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

namespace GTNExpertService.Tests
{
    public class UsmtExchangeTests
    {
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        private static readonly Type LoggerType = typeof(Service1).GetNestedType("Logger", BindingFlags.NonPublic);

        private static object Usmt(string sql, params object[] values)
        {
            // The connection string is the main one with every "GTNExpert" replaced by "USMT", so
            // the second database is reached on the same server with the same credentials.
            using (var connection = new SqlConnection(Database.ConnectionString.Replace("GTNExpert", "USMT")))
            using (var command = new SqlCommand(sql, connection))
            {
                for (var i = 0; i < values.Length; i++)
                {
                    // Values are bound in order as @p0, @p1 and so on, which is how the SQL texts
                    // in this class refer to them.
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                }
                connection.Open();
                // ExecuteScalar yields the first column of the first row, so a COUNT comes back as
                // a number and a SELECT of Content returns only the first matching row.
                return command.ExecuteScalar();
            }
        }

        private static long Long(string sql, params object[] values)
        {
            return Convert.ToInt64(Database.Scalar(sql, values));
        }

        private static Service1 NewService()
        {
            // Region 50 is the RegionCode that the assertions below filter on in the second
            // database.
            Database.SetRegion(50, null);
            var service = new Service1();
            typeof(Service1).GetMethod("FillStaticOptions", Any).Invoke(service, null);
            // Any message left pending by an earlier test is marked sent, so only the rows a test
            // inserts are picked up and counted.
            Database.Execute("UPDATE USMTInformationMessageSet SET IsSent = 1 WHERE IsSent = 0");
            // Empties the three tables of the second database, so counts there start at zero.
            Usmt("DELETE FROM InformationMessage; DELETE FROM InformationMessageAnswer; DELETE FROM UploadedRecord");
            return service;
        }

        private static object NewLogger(Service1 service)
        {
            // The Logger gets the service's own event log and usmtByScheduleWorker, so the worker
            // that the upload test waits on is the one this Logger uses.
            return Activator.CreateInstance(LoggerType, Any, null,
                new[] { typeof(Service1).GetField("eventLog1", Any).GetValue(service), typeof(Service1).GetField("usmtByScheduleWorker", Any).GetValue(service) }, null);
        }

        private static string UsmtLog
        {
            // For the current day the path is AppData folder, USMT_LOGS, then year, month and day
            // folders, ending in a file named Log_ followed by the same three parts joined by
            // underscores.
            get { return Path.Combine(OptionManager.GetAppDataFolder(), "USMT_LOGS", DateTime.Now.ToString("yyyy"), DateTime.Now.ToString("MM"), DateTime.Now.ToString("dd"), DateTime.Now.ToString("'Log_'yyyy_MM_dd'.txt'")); }
        }

        // CheckUsmt of the service's Logger, then option 137 to "1", with the exchange due at once.
        private static object StartCheckUsmt(Service1 service, string usmtServer)
        {
            // Zero rows updated means the option row is absent, as after the DELETE in the upload
            // test, so it is created through SetOption instead.
            if (Database.Execute("UPDATE RegionOptionSet SET ValueData = '0' WHERE Id = 137") == 0)
            {
                Database.SetOption(137, "0");
            }
            Database.SetOption(229, "");
            OptionManager.Load();
            OptionManager.UsmtServerName = usmtServer;
            OptionManager.UsmtStartDate = new DateTime(2020, 1, 1);
            OptionManager.UsmtPackageSize = 1;
            OptionManager.Save();
            var logger = NewLogger(service);
            // The Logger is also stored in the service's logger field, so service code that
            // reaches for it finds this instance.
            typeof(Service1).GetField("logger", Any).SetValue(service, logger);
            // CheckUsmt starts while option 137 is still "0", and the option is switched on only
            // after the server, start date and package size are saved.
            LoggerType.GetMethod("CheckUsmt", Any).Invoke(logger, null);
            Database.Execute("UPDATE RegionOptionSet SET ValueData = '1' WHERE Id = 137");
            return logger;
        }

        private static void StopCheckUsmt(object logger)
        {
            ((Thread)LoggerType.GetField("_autoUSMT", Any).GetValue(logger)).Abort();
            // Puts back the local server, so the unreachable address from the last test does not
            // stay in the saved options.
            OptionManager.UsmtServerName = "(local)";
            OptionManager.Save();
        }

        [Fact]
        public void InformationMessagesGoToUsmtAndAnswersReachTheStatement()
        {
            var logger = NewLogger(NewService());
            var restriction = Database.Insert("INSERT INTO USMTCarRestrictionAboutRegistrationSet (Status) VALUES (0)");
            var deleted = Database.Insert("INSERT INTO USMTDeletedRecordsSet (ObjectType, Object_Id, IsAutomatic, CreateDate, Status) VALUES ('Car', 7, 1, @p0, 0)", DateTime.Now);
            var restrictionMessage = Database.Insert("INSERT INTO USMTInformationMessageSet (EventType_Id, Content, IsSent, USMTObject_Id) VALUES (19, '<Restriction/>', 0, @p0)", restriction);
            var deleteMessage = Database.Insert("INSERT INTO USMTInformationMessageSet (EventType_Id, Content, IsSent, USMTDeletedRecords_Id) VALUES (11, '<DeletedRecord/>', 0, @p0)", deleted);
            var pguId = "PGU-" + Guid.NewGuid();
            var query = Database.Insert("INSERT INTO USMTInformationMessageSet (EventType_Id, Content, IsSent, PguId) VALUES (1, '<QueryPSM/>', 0, @p0)", pguId);
            Database.Execute("INSERT INTO EPGUCarRegistrationStatementSet (PguId, RequestResultUSMT, RequestStatusCodeUSMT) VALUES (@p0, @p1, 1)", pguId, "Запрос принят в обработку#" + query);
            Usmt("INSERT INTO InformationMessageAnswer (Id, RegionCode, RegionMessage_Id, Content, IsFound, IsRead) VALUES (@p0, 50, @p1, 'ПСМ найден', 1, 0)", Guid.NewGuid(), query);
            // The assertions expect deletion messages to be sent only when the hour is 6 or
            // earlier, so at night three messages go out instead of two.
            var night = DateTime.Now.Hour <= 6;

            // Runs one pass of sending with a null argument, synchronously, so the tables can be
            // checked right after it returns.
            LoggerType.GetMethod("StartInformationMessage").Invoke(logger, new object[] { null });

            Assert.Equal(night ? 3L : 2L, Convert.ToInt64(Usmt("SELECT COUNT(*) FROM InformationMessage WHERE RegionCode = 50")));
            Assert.Equal("<Restriction/>", Usmt("SELECT Content FROM InformationMessage WHERE RegionMessage_Id = @p0", restrictionMessage));
            Assert.Equal(1L, Long("SELECT IsSent FROM USMTInformationMessageSet WHERE Id = @p0", restrictionMessage));
            Assert.Equal(1L, Long("SELECT Status FROM USMTCarRestrictionAboutRegistrationSet WHERE Id = @p0", restriction));
            Assert.Equal(night ? 1L : 0L, Long("SELECT IsSent FROM USMTInformationMessageSet WHERE Id = @p0", deleteMessage));
            Assert.Equal(night ? 1L : 0L, Long("SELECT Status FROM USMTDeletedRecordsSet WHERE Id = @p0", deleted));
            // The answer in the second database refers to the query message id, so the statement's
            // result becomes the answer content followed by "#" and that id, and its status code
            // goes from 1 to 3.
            Assert.Equal("ПСМ найден#" + query, Database.Scalar("SELECT RequestResultUSMT FROM EPGUCarRegistrationStatementSet WHERE PguId = @p0", pguId));
            Assert.Equal(3L, Long("SELECT RequestStatusCodeUSMT FROM EPGUCarRegistrationStatementSet WHERE PguId = @p0", pguId));
            Assert.Equal(0L, Convert.ToInt64(Usmt("SELECT COUNT(*) FROM InformationMessageAnswer WHERE IsRead = 0")));
            Timers.WaitFor(() => Database.State(11).Contains(string.Format("<State>{0} запрос(ов). 1 ответ(ов).", night ? 3 : 2)));
            Assert.Contains(string.Format("<SendMessage>2</SendMessage><ReaddMessage>1</ReaddMessage><SendDeleteMessage>{0}</SendDeleteMessage>", night ? 1 : 0), Database.State(11));
        }

        [Fact]
        public void AMessageThatFailsAfterSendingStaysQueuedWhenALaterOneIsSaved()
        {
            var logger = NewLogger(NewService());
            var document = Database.Insert("INSERT INTO USMTWrittenOrStealingSpecialDocumentSet (Status) VALUES (0)");
            // USMTObject_Id 987654 belongs to no inserted restriction row, and the test expects
            // this message to stay unsent while the later one is still marked sent.
            var broken = Database.Insert("INSERT INTO USMTInformationMessageSet (EventType_Id, Content, IsSent, USMTObject_Id) VALUES (19, '<Restriction/>', 0, 987654)");
            var good = Database.Insert("INSERT INTO USMTInformationMessageSet (EventType_Id, Content, IsSent, USMTObject_Id) VALUES (20, '<Document/>', 0, @p0)", document);

            LoggerType.GetMethod("StartInformationMessage").Invoke(logger, new object[] { null });

            Assert.Equal(0L, Long("SELECT IsSent FROM USMTInformationMessageSet WHERE Id = @p0", broken));
            Assert.Equal(1L, Long("SELECT IsSent FROM USMTInformationMessageSet WHERE Id = @p0", good));
            Assert.Equal(1L, Long("SELECT Status FROM USMTWrittenOrStealingSpecialDocumentSet WHERE Id = @p0", document));
            Timers.WaitFor(() => Database.State(11).Contains("<Error>SendInformationMessage: "));
        }

        [Fact]
        public void UsmtStartUploadsTheRecordsMarksDeletionsAndStopsWhenTheOptionGoesBack()
        {
            var service = NewService();
            Database.Execute("DELETE FROM USMTUploadSet");
            foreach (var source in new[] { "Car CarSet", "TempRegistration TemporaryRegistrationSet", "AdmPractice AdministrativeViolationViewSet",
                "Certificate CertificateIssueOperationSet", "TempCertificate TempCertificateSet", "SpecialDocument SpecialDocumentSet" })
            {
                // Every row already present in the six source tables is recorded as uploaded and
                // confirmed, so only the rows inserted next are new.
                Database.Execute("INSERT INTO USMTUploadSet (ObjectType, Object_Id, UploadDate, IsConfirmed) SELECT @p0, Id, @p1, 1 FROM " + source.Split(' ')[1], source.Split(' ')[0], DateTime.Now);
            }
            // Two cars and one certificate make the three distinct records that the wait below
            // expects in UploadedRecord.
            Database.Execute("INSERT INTO CarSet (WorkNumber) VALUES ('ЗН-1'); INSERT INTO CarSet (WorkNumber) VALUES ('ЗН-2'); INSERT INTO CertificateIssueOperationSet (Serie, Number) VALUES ('АА', '123456')");
            // An upload record dated yesterday for car 999999, which the test expects to come back
            // as a deletion message of type 11.
            Database.Execute("INSERT INTO USMTUploadSet (ObjectType, Object_Id, UploadDate, IsConfirmed) VALUES ('Car', 999999, @p0, 1)", DateTime.Now.AddDays(-1));
            // With the option row deleted, the method invoked next runs without it, and
            // StartCheckUsmt then has to create the row again.
            Database.Execute("DELETE FROM RegionOptionSet WHERE Id = 137");
            LoggerType.GetMethods(Any).Single(x => x.Name.StartsWith("<CheckUsmt>b__")).Invoke(NewLogger(service), null);
            var logger = StartCheckUsmt(service, "(local)");
            var worker = (BackgroundWorker)typeof(Service1).GetField("usmtByScheduleWorker", Any).GetValue(service);
            try
            {
                Timers.WaitFor(() => Convert.ToInt64(Usmt("SELECT COUNT(DISTINCT Data) FROM UploadedRecord WHERE RegionCode = 50")) == 3);
                Assert.Contains("Запущен график обмена с ФГИС УСМТ", File.ReadAllText(UsmtLog));
                // ExecuteScalar returns the car row with the lowest Object_Id, which is the first
                // car inserted above.
                Assert.Contains("<WorkNumber>ЗН-1</WorkNumber>", Convert.ToString(Usmt("SELECT Data FROM UploadedRecord WHERE ObjectType = 'Car' ORDER BY Object_Id")));
                // After the exchange the start date is expected to move past the present.
                Timers.WaitFor(() => OptionManager.UsmtStartDate > DateTime.Now);
                Assert.Equal(0L, Long("SELECT COUNT(*) FROM USMTUploadSet WHERE IsConfirmed = 0"));
                Timers.WaitFor(() => Database.State(1).Contains("<progressBar>100</progressBar>"));
                Timers.WaitFor(() => Long("SELECT COUNT(*) FROM USMTInformationMessageSet m JOIN USMTDeletedRecordsSet d ON d.Id = m.USMTDeletedRecords_Id WHERE m.EventType_Id = 11 AND d.ObjectType = 'Car' AND d.Object_Id = 999999") > 0);

                // Switching option 137 back to "0" is what should end the run, so the worker must
                // go idle and the completion text must reach both the state and the log file.
                Database.Execute("UPDATE RegionOptionSet SET ValueData = '0' WHERE Id = 137");
                Timers.WaitFor(() => !worker.IsBusy);
                Timers.WaitFor(() => Database.State(1).Contains("<lbProgress>Передача данных в базу УСМТ завершено</lbProgress>"));
                Assert.Contains("Передача данных в базу УСМТ завершено", File.ReadAllText(UsmtLog));
            }
            finally
            {
                // Runs even when an assertion fails, so the polling thread never outlives the
                // test.
                StopCheckUsmt(logger);
            }
        }

        [Fact]
        public void AnExchangeThatCannotReachUsmtStopsAsAnErrorAndTurnsTheOptionOff()
        {
            var service = NewService();
            var logger = StartCheckUsmt(service, "127.0.0.1,1");
            try
            {
                Timers.WaitFor(() => Database.State(1).Contains("<lbProgress>Ошибка!</lbProgress><lbUsmtError>True</lbUsmtError>"));
                // After the failure the exchange is expected to set option 137 back to "0" on its
                // own.
                Timers.WaitFor(() => "0".Equals(Database.Scalar("SELECT ValueData FROM RegionOptionSet WHERE Id = 137")));
            }
            finally
            {
                StopCheckUsmt(logger);
            }
        }
    }
}
