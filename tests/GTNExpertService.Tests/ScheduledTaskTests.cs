/*
 * Runs each scheduled task once against the test database and checks what it leaves behind: state
 * rows, SMEV log messages, changed rows, notifications and uploaded archives. Each test first
 * writes the region options the task reads, then calls Run. Run refills the service's static
 * options and executes the task through TaskManager by name, as the recurring job would.
 * Statistics objects are static on each task type, so tests replace them before running to start
 * the counters from zero. The golden-record tests share a folder of received uploads and an
 * archives folder.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using GTNExpertService.Tasks;
using IS.GTNExpert.Core.Data;
using Xunit;

namespace GTNExpertService.Tests
{
    public class ScheduledTaskTests
    {
        /// <summary>
        /// Folder where the upload endpoint writes received archives; GOLDENRECORD_DIR overrides
        /// the relative default.
        /// </summary>
        private static readonly string GoldenRecordDir = Environment.GetEnvironmentVariable("GOLDENRECORD_DIR") ?? "goldenrecord";
        private static readonly string Received = Path.Combine(GoldenRecordDir, "received");
        private static readonly string Archives = OptionManager.GetAppDataFolder() + @"\GoldenRecordArchives";

        /// <summary>
        /// Sets region 50, then runs Service1's private FillStaticOptions on a throwaway instance
        /// so the static options match what the test just wrote. It must therefore come after every
        /// SetOption of a test.
        /// </summary>
        private static void FillStaticOptions()
        {
            Database.SetRegion(50, null);
            typeof(Service1).GetMethod("FillStaticOptions", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new Service1(), null);
        }

        // As OnStart does, then as the task's recurring job: TaskManager.ExecuteTask finds it in the task list and runs it.
        private static void Run(ITask task)
        {
            FillStaticOptions();
            // ExecuteTask finds a task only through the shared static list; the finally removes it
            // so later tests do not find it again.
            TaskManager.taskList.Add(task);
            try
            {
                TaskManager.ExecuteTask(task.TaskName);
            }
            finally
            {
                TaskManager.taskList.Remove(task);
            }
        }

        private static long Count(string sql, params object[] values)
        {
            // Converting to long lets tests compare counts with 1L.
            return Convert.ToInt64(Database.Scalar(sql, values));
        }

        private static string State(int id)
        {
            // A missing row becomes null through as string, which the statements test relies on
            // for row 27.
            return Database.Scalar("SELECT XML FROM WindowsGTNExpertServiceState WHERE Id = @p0", id) as string;
        }

        private static long Person(string name, string snils = null)
        {
            // A null SNILS is stored as DBNull; Insert returns the new row's id.
            return Database.Insert("INSERT INTO PersonSet (Name, Snils) VALUES (@p0, @p1)", name, (object)snils ?? DBNull.Value);
        }

        [Fact]
        public void GEPSHandsTheDueNoticesToSMEVOnceAndTakesTheirDeliveryStatuses()
        {
            foreach (var option in new[] { 302, 304, 305, 306, 307, 309, 345, 347, 381, 383 })
            {
                // Options 302, 305, 307 and 381 are set to 1 and the other six listed ones to 0;
                // option 380 is then set to 10.
                Database.SetOption(option, option == 302 || option == 305 || option == 307 || option == 381 ? "1" : "0");
            }
            Database.SetOption(380, "10");
            var person = Person("Петров Пётр Петрович", "112-233-445 95");
            // The car's technical checkup is due in 10 days, the first certificate ended 5 days
            // ago, the second ends in 7 days, and the violation is paid. Each gives one message in
            // the counts below; with no unpaid violation, that count is 0.
            var car = Database.Insert("INSERT INTO CarSet (Mark, Person_Id, RegistrationDate, TechnicalEndCheckupDate) VALUES (@p0, @p1, @p2, @p3)",
                "Беларус", person, DateTime.Today.AddYears(-1), DateTime.Today.AddDays(10));
            Database.Execute("INSERT INTO CertificateIssueOperationSet (Person_Id, Number, EndDate) VALUES (@p0, @p1, @p2)", person, "GEPS-1", DateTime.Today.AddDays(-5));
            Database.Execute("INSERT INTO CertificateIssueOperationSet (Person_Id, Number, EndDate) VALUES (@p0, @p1, @p2)", person, "GEPS-2", DateTime.Today.AddDays(7));
            Database.Execute("INSERT INTO AdministrativeViolationViewSet (Person_Id, ResolutionSerieNumber, IsPaid) VALUES (@p0, @p1, 1)", person, "18810 1");
            // Fresh statistics so the asserted counts reflect only this run.
            GEPSMessageTask.statistics = new GEPSStatistics();

            Run(new GEPSMessageTask());

            var state = State(10);
            Assert.Contains("<CheckupMessageCount>1</CheckupMessageCount>", state);
            Assert.Contains("<CertificateBeforeExpireMessageCount>1</CertificateBeforeExpireMessageCount>", state);
            Assert.Contains("<CertificateExpiredMessageCount>1</CertificateExpiredMessageCount>", state);
            Assert.Contains("<PenaltyNotPaidMessageCount>0</PenaltyNotPaidMessageCount>", state);
            Assert.Contains("<PenaltyPaidMessageCount>1</PenaltyPaidMessageCount>", state);
            // The checkup message is tied to a SMEV question of type GepsQuarySmev3 still awaiting
            // its result, and the GEPS log entry naming that question carries the owner's SNILS.
            var question = Convert.ToInt64(Database.Scalar("SELECT SMEVQuestion_Id FROM GEPSMessageSet WHERE Type = 'Checkup' AND Object_Id = @p0", car));
            Assert.Equal("GepsQuarySmev3", Database.Scalar("SELECT Type FROM SMEVQuestionSet WHERE Id = @p0 AND IsGotResult = 0", question));
            Assert.Contains("<Snils>112-233-445 95</Snils>", (string)Database.Scalar("SELECT Message FROM SMEVLogSet WHERE Type = 'GEPS' AND Message LIKE @p0",
                "%<SMEVQuestion_Id>" + question + "</SMEVQuestion_Id>%"));

            // Marking the question answered lets the second run take its status text. The message
            // count taken before that run must not change, so due notices are not sent twice.
            Database.Execute("UPDATE SMEVQuestionSet SET IsGotResult = 1, ShortResultText = @p0 WHERE Id = @p1", "Доставлено", question);
            var sent = Count("SELECT COUNT(*) FROM GEPSMessageSet");
            Run(new GEPSMessageTask());

            Assert.Equal(sent, Count("SELECT COUNT(*) FROM GEPSMessageSet"));
            Assert.Equal("Доставлено", Database.Scalar("SELECT Status FROM GEPSMessageSet WHERE SMEVQuestion_Id = @p0", question));
            Assert.Contains("Получено 1 статусов.", State(10));
        }

        [Fact]
        public void GEPSIsScheduledEveryOption299Hours()
        {
            // With option 299 at 3, the six-field cron, which begins with seconds, fires at second
            // 0, minute 0 of every third hour.
            Database.SetOption(299, "3");
            Database.SetOption(361, "0");
            FillStaticOptions();

            Assert.Equal("0 0 */3 * * *", new GEPSMessageTask().GetCronInterval());
        }

        [Fact]
        public void OdopmSendsTheCarsRegisteredOrDeregisteredSinceTheyWereLastSent()
        {
            // Stamping every existing car as sent leaves the new car as the only one registered
            // after its last send.
            Database.Execute("UPDATE CarSet SET OdopmSendDate = @p0", DateTime.Now);
            var car = Database.Insert("INSERT INTO CarSet (Mark, WorkNumber, RegistrationDate) VALUES (@p0, @p1, @p2)", "Кировец", "ODOPM-1", DateTime.Now);
            OdopmTask.statistics = new OdopmStatistics();

            Run(new OdopmTask());
            // The second run finds nothing new, so only one message names the car and the state
            // says no sending is needed.
            Run(new OdopmTask());
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM SMEVLogSet WHERE Type = 'Odopm' AND Message LIKE '%<WorkNumber>ODOPM-1</WorkNumber>%'"));
            Assert.Contains("<TotalCount>1</TotalCount>", State(27));
            Assert.Contains("Отправка не требуется.", State(27));

            // The deregistration date is one second past now, later than the send date stamped by
            // the earlier runs, so the car counts as changed again.
            Database.Execute("UPDATE CarSet SET DeregistrationDate = @p0 WHERE Id = @p1", DateTime.Now.AddSeconds(1), car);
            Run(new OdopmTask());
            // The pattern matches a DeregistrationDate value beginning with 2, the first digit of
            // the year.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM SMEVLogSet WHERE Type = 'Odopm' AND Message LIKE '%ODOPM-1%<DeregistrationDate>2%'"));
            Assert.Contains("Отправлено 1 сообщений.", State(27));
        }

        [Fact]
        public void SendStatementsSendsTheStatusesWithinTheDepthUnderItsOwnStateRow()
        {
            // Option 387 is set 100 days back in the format the task later writes, and option 389
            // is 30. The status from an hour ago is expected to be sent and the one from 40 days
            // ago not.
            Database.SetOption(387, DateTime.Now.AddDays(-100).ToString("yyyy-MM-dd HH:mm:ss"));
            Database.SetOption(389, "30");
            var recent = Database.Insert("INSERT INTO EPGUStatementStatusSet (PguId, Status, StatusChangeDate) VALUES (@p0, 2, @p1)", "ELK-1", DateTime.Now.AddHours(-1));
            var old = Database.Insert("INSERT INTO EPGUStatementStatusSet (PguId, Status, StatusChangeDate) VALUES (@p0, 2, @p1)", "ELK-2", DateTime.Now.AddDays(-40));
            // With rows 27 and 30 gone, the asserts show that the task writes row 30 and leaves
            // row 27 absent.
            Database.Execute("DELETE FROM WindowsGTNExpertServiceState WHERE Id IN (27, 30)");

            Run(new SendStatementsTask());

            // The package id given to the recent status links it to the Statement message in the
            // SMEV log.
            var package = (string)Database.Scalar("SELECT PackageId FROM EPGUStatementStatusSet WHERE Id = @p0", recent);
            Assert.Contains("<PguId>ELK-1</PguId>", (string)Database.Scalar("SELECT Message FROM SMEVLogSet WHERE Type = 'Statement' AND Message LIKE @p0", "%" + package + "%"));
            Assert.Equal(DBNull.Value, Database.Scalar("SELECT PackageId FROM EPGUStatementStatusSet WHERE Id = @p0", old));
            // The task moves option 387 forward to about the time of the run.
            Assert.True(DateTime.Parse((string)Database.Scalar("SELECT ValueData FROM RegionOptionSet WHERE Id = 387")) > DateTime.Now.AddMinutes(-5));
            Assert.Contains("<State>Отправлено ", State(30));
            Assert.Null(State(27));
        }

        [Fact]
        public void RegistrationEndCheckDeregistersTheEndedCarsAndWarnsOfTheEndingOnes()
        {
            Database.SetOption(390, "1");
            // Deleting before inserting avoids a duplicate key when reason 1 already exists, and
            // fixes its name for the notification text.
            Database.Execute("DELETE FROM DeregistrationReasonSet WHERE Id = 1");
            Database.Execute("INSERT INTO DeregistrationReasonSet (Id, Name) VALUES (1, @p0)", "Окончание срока регистрации");
            var inspectorate = Database.Insert("INSERT INTO InspectorateSet (Code, Name) VALUES (13, @p0)", "Инспекция 13");
            var inspector = Database.Insert("INSERT INTO InspectorSet (Surname, Inspectorate_Id) VALUES (@p0, @p1)", "Сидоров", inspectorate);
            var person = Person("Смирнов Семён");
            // The day offset is written into the plate number, so car(-1) gets "13 ОК -1" and the
            // notification texts below can be matched to a car.
            Func<int, long> car = days => Database.Insert("INSERT INTO CarSet (Mark, IssuedGrz, Person_Id, Inspectorate_Id, RegistrationDate, RegistrationEndDate) " +
                "VALUES (@p0, @p1, @p2, @p3, @p4, @p5)", "ДТ-75", "13 ОК " + days, person, inspectorate, DateTime.Today.AddYears(-1), DateTime.Today.AddDays(days));
            // Registration ended yesterday, ends in 3 days, and ends in 30 days. Only the first is
            // deregistered, and only the first two give messages, hence the count of 2.
            long ended = car(-1), ending = car(3), later = car(30);
            CarRegistrationEndCheckTask.statistics = new CarRegistrationEndCheckStatistics();

            Run(new CarRegistrationEndCheckTask());

            Assert.Equal(1L, Count("SELECT COUNT(*) FROM CarSet WHERE Id IN (@p0, @p1, @p2) AND DeregistrationDate IS NOT NULL", ended, ending, later));
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM CarSet WHERE Id = @p0 AND DeregistrationDate IS NOT NULL", ended));
            // The operation must carry reason 1, the inspector of the car's inspectorate, the
            // owner and operation type 14.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM CarDeregistrationOperationSet WHERE Car_Id = @p0 AND DeregistrationReason_Id = 1 AND Inspector_Id = @p1 " +
                "AND Person_Id = @p2 AND OperationType_Id = 14", ended, inspector, person));
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM NotificationSet WHERE Inspectorate_Id = @p0 AND Text LIKE @p1", inspectorate,
                "%автоматического снятия с регистрации ТС у владельца Смирнов Семён.%ГРЗ: 13 ОК -1%"));
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM NotificationSet WHERE Inspectorate_Id = @p0 AND Text LIKE @p1", inspectorate,
                "Окончание срока регистрации ТС!%ГРЗ: 13 ОК 3%"));
            var state = State(28);
            Assert.Contains("<RegistrationEndMessageCount>2</RegistrationEndMessageCount>", state);
            Assert.Contains("<DeregisteredCarCount>1</DeregisteredCarCount>", state);
            Assert.Contains("Проверка регистраций ТС завершена", state);
        }

        private static void SetUpUpload(string password)
        {
            // accounts.txt holds the login and password pair the upload endpoint accepts.
            Directory.CreateDirectory(Received);
            File.WriteAllText(Path.Combine(GoldenRecordDir, "accounts.txt"), "gtn:пароль-1\n");
            Database.SetOption(399, "http://127.0.0.1:8399/registry");
            Database.SetOption(400, "gtn");
            // Options 399, 400 and 401 give the upload address, login and DES-encrypted password;
            // the refused test passes a password that does not match accounts.txt.
            Database.SetOption(401, IS.GTNExpert.Platform.Common.Encoder.DESEncrypt(password));
            // Deleting today's dated archive makes its presence afterwards a result of this run.
            File.Delete(Archives + $@"\registry_{DateTime.Now:yyyyMMdd}.zip");
        }

        [Fact]
        public void GoldenRecordUploadsTheFourFilesAndRenamesTheArchive()
        {
            SetUpUpload("пароль-1");
            var owner = Person("Кузнецов Кирилл", "200-300-400 50");
            var holder = Person("Орлов Олег");
            var car = Database.Insert("INSERT INTO CarSet (Mark, WorkNumber, Person_Id, RegistrationDate) VALUES (@p0, @p1, @p2, @p3)", "К-700", "GR-1", owner, DateTime.Today);
            Database.Execute("INSERT INTO CertificateIssueOperationSet (Person_Id, Serie, Number, Categories) VALUES (@p0, @p1, @p2, @p3)", holder, "СА", "GR-100", "B, C");
            // Counting zips before the run lets the test pick out the one new upload.
            var before = Directory.GetFiles(Received, "*.zip").Length;

            Run(new GoldenRecordUnloadingTask());

            // Ordering by name lets the last file stand for the newest upload.
            var received = Directory.GetFiles(Received, "*.zip").OrderBy(x => x).ToList();
            Assert.Equal(before + 1, received.Count);
            using (var archive = new ZipArchive(File.OpenRead(received.Last())))
            {
                // Each expected row starts with a newline, so it must begin a line after the
                // header; empty fields appear as adjacent semicolons.
                Func<string, string> read = name => new StreamReader(archive.GetEntry(name).Open()).ReadToEnd();
                Assert.Equal(new[] { "license.csv", "persons.csv", "relations.csv", "vehicles.csv" }, archive.Entries.Select(x => x.FullName).OrderBy(x => x));
                Assert.Contains($"\n{owner};{car};{DateTime.Today:yyyy-MM-dd};", read("relations.csv"));
                Assert.Contains($"\n{car};К-700;;GR-1;;{DateTime.Today:yyyy-MM-dd};{owner}", read("vehicles.csv"));
                Assert.Contains($";СА;GR-100;B, C;;;{holder}", read("license.csv"));
                var persons = read("persons.csv");
                Assert.Contains($"\n{owner};Кузнецов Кирилл;;200-300-400 50", persons);
                Assert.Contains($"\n{holder};Орлов Олег;;", persons);
            }
            // A .txt file with the same name beside the upload states today's data relevance date.
            Assert.Contains($"DataRelevance: {DateTime.Now:yyyy-MM-dd}", File.ReadAllText(Path.ChangeExtension(received.Last(), ".txt")));
            // After a successful upload the archive is renamed from registry.zip to a name
            // carrying today's date.
            Assert.True(File.Exists(Archives + $@"\registry_{DateTime.Now:yyyyMMdd}.zip"));
            Assert.False(File.Exists(Archives + @"\registry.zip"));
            Assert.Contains("Выгрузка завершена.", State(29));
        }

        [Fact]
        public void GoldenRecordRefusedUploadIsAnErrorAndTheArchiveIsNotRenamed()
        {
            // The mismatched password is refused, so the task records an authorization error and
            // leaves registry.zip under its old name.
            SetUpUpload("неверный");

            Run(new GoldenRecordUnloadingTask());

            var state = State(29);
            Assert.Contains("Ошибка авторизации", state);
            Assert.DoesNotContain("Выгрузка завершена", state);
            Assert.True(File.Exists(Archives + @"\registry.zip"));
            Assert.False(File.Exists(Archives + $@"\registry_{DateTime.Now:yyyyMMdd}.zip"));
        }
    }
}
