/*
 * Tests the FNS, GASU, ERP and SMEV 29 jobs of the service's Logger by invoking them through
 * reflection, then reading rows, option values and Logger fields. NewLogger empties the tables
 * these jobs write, removes admin inspectors and state rows 19 to 22, and refreshes OptionManager
 * and the service's static options before returning a fresh logger. Each test then sets its own
 * options. A job is either run one pass at a time with Tick, or started on its timer and polled
 * with Timers.WaitFor; in the latter case Timers.Stop(logger) sits in a finally block so it runs
 * even when the wait throws.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using IS.GTNExpert.Core.Data;
using IS.GTNExpert.Core.Data.Consts;
using IS.GTNExpert.Platform.DAL.Common;
using Xunit;

namespace GTNExpertService.Tests
{
    /// <summary>
    /// FNS, GASU, ERP and the SMEV 29 queue (stubs/Smev29, which tests/run.sh starts on 127.0.0.1:8429). FNS and GASU sit behind
    /// the licence, so their timers' bodies are run straight from behind it; their periods (60 s, 3000 s) are not waited for.
    /// </summary>
    public class FnsGasuErpSmev29Tests
    {
        private const BindingFlags Members = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        private static readonly Type LoggerType = typeof(Service1).GetNestedType("Logger", BindingFlags.NonPublic);
        /// <summary>
        /// Tests write queue files under this directory and read the stub's requests.txt from it.
        /// SMEV29_DIR overrides the relative default.
        /// </summary>
        private static readonly string Smev29Dir = Environment.GetEnvironmentVariable("SMEV29_DIR") ?? "smev29";

        private static object NewLogger()
        {
            // Region 77 here, which is also the service group the GASU test expects to be
            // published.
            Database.SetRegion(77, null);
            foreach (var table in new[] { "SMEVLogSet", "SendFileImnsSet", "SendItemImnsSet", "CarSet", "NotificationSet", "EPGUServiceTypeSet" })
            {
                Database.Execute("DELETE FROM " + table);
            }
            // Only these four state rows are cleared, so the state assertions read what this run
            // writes.
            Database.Execute("DELETE FROM WindowsGTNExpertServiceState WHERE Id IN (19, 20, 21, 22)");
            // Admin inspectors left by earlier tests are deleted, so the switched-off FNS test
            // notifies only its own admin.
            Database.Execute("DELETE FROM InspectorSet WHERE IsAdmin = 1");
            OptionManager.Load();
            typeof(Service1).GetMethod("FillStaticOptions", Members).Invoke(new Service1(), null);
            return Timers.NewLogger();
        }

        /// <summary>
        /// One pass of the body a job hands to MyTimer.
        /// </summary>
        private static void Tick(object logger, string job)
        {
            // Picks the single parameterless Logger method whose name starts with "<job>b__", e.g.
            // "<SendFNSStart>b__". Single throws when none or several match.
            LoggerType.GetMethods(Members).Single(x => x.Name.StartsWith("<" + job + ">b__") && x.GetParameters().Length == 0).Invoke(logger, null);
        }

        private static object Field(object owner, string name)
        {
            // Reads a private logger field by name; a wrong name makes GetField return null and
            // the GetValue call then throws.
            return owner.GetType().GetField(name, Members).GetValue(owner);
        }


        private static void SetNextDateSendFns(DateTime date)
        {
            // Save persists the date so the job reads it. The first test later reloads it with
            // LoadDateSendFNS to see the date the job wrote back.
            OptionManager.NextDateSendFNS = date;
            OptionManager.Save();
        }

        [Fact]
        public void FnsGetsAFileOfTheCarsRegisteredByTodayAndTheNextDateMovesADay()
        {
            var logger = NewLogger();
            var inspectorate = Database.Insert("INSERT INTO InspectorateSet (Code, Name, INN, KPP, LongPrintName, OGRN) VALUES (29, 'Инспекция', '2901000001', '290101001', 'Инспекция гостехнадзора', '1022900000001')");
            var inspector = Database.Insert("INSERT INTO InspectorSet (Surname, Firstname, Middlename, Inspectorate_Id) VALUES ('Петров', 'Пётр', 'Петрович', @p0)", inspectorate);
            // With DeleteRegistrationPlateSpacesSendingFns at "1" the file shows the plate without
            // spaces. With FillVinSendingFns at "1" and no VIN stored, the assertion expects a
            // fixed text in the VIN attribute.
            var options = new Dictionary<RegionOptionConstEnum, string>
            {
                { RegionOptionConstEnum.IsAutorSmev3StartSendingFns, "1" }, { RegionOptionConstEnum.InspectorateIdSendingFns, inspectorate.ToString() },
                { RegionOptionConstEnum.InspectorIdSendingFns, inspector.ToString() }, { RegionOptionConstEnum.ImnsSubdivisionCodeSendingFns, "2901" },
                { RegionOptionConstEnum.ImnsCodeSendingFns, "2900" }, { RegionOptionConstEnum.ImnsNameSendingFns, "УФНС по Архангельской области" },
                { RegionOptionConstEnum.TrailerDataSendingFnsSMEV3, "0" }, { RegionOptionConstEnum.FillMechanicalDevicesSendingFns, "0" },
                { RegionOptionConstEnum.DeleteRegistrationPlateSpacesSendingFns, "1" }, { RegionOptionConstEnum.FillVinSendingFns, "1" }
            };
            foreach (var option in options)
            {
                // RegionOptionConstEnum values are RegionOptionSet Ids, hence the cast to long.
                Database.SetOption((long)option.Key, option.Value);
            }
            // One car registered ten days ago and one dated tomorrow. Only the first may appear in
            // the file and in SendItemImnsSet, with status 1.
            var registered = Database.Insert("INSERT INTO CarSet (Mark, IssuedGrz, RegistrationDate) VALUES ('Беларус', '29 АВ 1234', @p0)", DateTime.Today.AddDays(-10));
            Database.Execute("INSERT INTO CarSet (Mark, IssuedGrz, RegistrationDate) VALUES ('МТЗ', '29 АВ 5678', @p0)", DateTime.Today.AddDays(1));
            // Due a minute ago, so one pass sends; afterwards the date must lie more than 23 hours
            // ahead.
            SetNextDateSendFns(DateTime.Now.AddMinutes(-1));

            Tick(logger, "SendFNSStart");

            var file = Assert.Single(Database.Rows("SELECT Message FROM SMEVLogSet WHERE Type = 'Imns'"));
            Assert.Contains("ГРЗ=\"29АВ1234\" ИденНом=\"ОТСУТСТВУЕТ\"", file);
            Assert.DoesNotContain("5678", file);
            Assert.Equal(new[] { registered + ":1" }, Database.Rows("SELECT Car_Id || ':' || Status FROM SendItemImnsSet"));
            OptionManager.LoadDateSendFNS();
            Assert.True(OptionManager.NextDateSendFNS > DateTime.Now.AddHours(23));
            Assert.Contains("Выполнено! Передано файлов: 1", Database.State(WindowsGTNExpertServiceStateConst.SendImns));
        }

        [Fact]
        public void FnsSendingSwitchedOffTellsOnlyTheAdminsOnceAWholeDayIsOverdue()
        {
            var logger = NewLogger();
            // With sending off, 23 hours overdue gives no notification. Two days and one hour
            // overdue gives one, to the admin only, with the day count 2 in its text; no file row
            // is written either way.
            Database.SetOption((long)RegionOptionConstEnum.IsAutorSmev3StartSendingFns, "0");
            var admin = Database.Insert("INSERT INTO InspectorSet (Surname, IsAdmin) VALUES ('Администратор', 1)");

            SetNextDateSendFns(DateTime.Now.AddHours(-23));
            Tick(logger, "SendFNSStart");
            Assert.Empty(Database.Rows("SELECT Text FROM NotificationSet"));

            SetNextDateSendFns(DateTime.Now.AddDays(-2).AddHours(-1));
            Tick(logger, "SendFNSStart");
            Assert.Equal(new[] { admin + ": Передача в ФНС СМЭВ 3 выключена. С последней выгрузке прошло: 2 дней" },
                Database.Rows("SELECT Inspector_Id || ': ' || Text FROM NotificationSet"));
            Assert.Empty(Database.Rows("SELECT Id FROM SendFileImnsSet"));
        }

        [Fact]
        public void GasuPublishesTheServiceTypesOnceTheDayIsPastAndMovesToTheNextQuarter()
        {
            var logger = NewLogger();
            // Three service types, of which only the two in ServiceGroup 77 are expected in the
            // log, one message each in Id order.
            Database.Execute("INSERT INTO EPGUServiceTypeSet (Id, Code, Name, ServiceGroup) VALUES (1, '10001', 'Регистрация', 77), (2, '10002', 'Удостоверения', 77), (3, '10003', 'Другая', 1)");
            Database.SetOption((long)RegionOptionConstEnum.IsSendToGASU, "1");
            // With the send date at today the first tick logs nothing. The second uses a fixed
            // earlier date, and the option is then expected at the first day of the following
            // quarter. ToString uses the current culture on both sides of that comparison.
            Database.SetOption((long)RegionOptionConstEnum.DataTimeSendToGASU, DateTime.Today.ToString());

            Tick(logger, "StartGasu");
            Assert.Empty(Database.Rows("SELECT Id FROM SMEVLogSet"));

            Database.SetOption((long)RegionOptionConstEnum.DataTimeSendToGASU, new DateTime(2026, 2, 10).ToString());
            Tick(logger, "StartGasu");

            var sent = Database.Rows("SELECT Message FROM SMEVLogSet WHERE Type = 'Gasu' ORDER BY Id");
            Assert.Equal(2, sent.Count);
            Assert.Contains("Код=\"10001\"", sent[0]);
            Assert.Contains("Код=\"10002\"", sent[1]);
            Assert.Equal(new DateTime(2026, 4, 1).ToString(), Database.Scalar("SELECT ValueData FROM RegionOptionSet WHERE Id = @p0", (long)RegionOptionConstEnum.DataTimeSendToGASU));
            Assert.Contains("<State>Выполнено!</State>", Database.State(WindowsGTNExpertServiceStateConst.Gasu));
        }

        [Fact]
        public void ErpMovesItsDateADayOnOption243AndCountsTheRun()
        {
            var logger = NewLogger();
            // The first tick runs with option 243 absent; it only has to return without throwing.
            Database.Execute("DELETE FROM RegionOptionSet WHERE Id = 243");
            Tick(logger, "ERPSendStart");
            Database.SetOption(243, "1");
            Database.SetOption(68, "http://127.0.0.1:8731/SMEVService");
            // Due a minute ago, then two ticks. The statistics must count one run and the date
            // must move past a day, so the second tick finds nothing due.
            OptionManager.NextDateSendERP = DateTime.Now.AddMinutes(-1);
            OptionManager.Save();
            try
            {
                Tick(logger, "ERPSendStart");
                Tick(logger, "ERPSendStart");
            }
            finally
            {
                // Reset even when a tick throws, so later tests do not start with option 243 on.
                Database.SetOption(243, "0");
            }

            OptionManager.LoadDateSendERP();
            Assert.True(OptionManager.NextDateSendERP > DateTime.Now.AddHours(23));
            Assert.Equal(1, ((ERPStatistica)Field(logger, "erpStatistics")).TotalCount);
        }

        [Fact]
        public void Smev29TakesTheQueuedStatementsOnItsPeriodAndCountsThemUnderItsOwnStatus()
        {
            var logger = NewLogger();
            // Two queue files whose contents are expected back verbatim in SMEVLogSet, in file
            // order.
            Directory.CreateDirectory(Path.Combine(Smev29Dir, "queue"));
            File.WriteAllText(Path.Combine(Smev29Dir, "queue", "1.xml"), "<Заявление Номер=\"29-1\" />");
            File.WriteAllText(Path.Combine(Smev29Dir, "queue", "2.xml"), "<Заявление Номер=\"29-2\" />");
            Database.SetOption((long)RegionOptionConstEnum.IsStartQuerySmev29, "1");
            Database.SetOption((long)RegionOptionConstEnum.PeriodQuerySmev29, "1");
            Database.SetOption((long)RegionOptionConstEnum.UrlQuerySmev29, "http://127.0.0.1:8429/queue");
            try
            {
                // GetMethod without binding flags finds only public members, so StartSmev29 must
                // stay public; it starts the timer, and the state row is then polled for two
                // accepted statements.
                LoggerType.GetMethod("StartSmev29").Invoke(logger, null);
                Timers.WaitFor(() => Database.State(WindowsGTNExpertServiceStateConst.Smev29).Contains("Принято 2 заявлений"));
            }
            finally
            {
                Timers.Stop(logger);
                Database.SetOption((long)RegionOptionConstEnum.IsStartQuerySmev29, "0");
            }

            Assert.Equal(new[] { "<Заявление Номер=\"29-1\" />", "<Заявление Номер=\"29-2\" />" }, Database.Rows("SELECT Message FROM SMEVLogSet WHERE Type = 'Smev29' ORDER BY Id"));
            Assert.Contains("GET /queue", File.ReadAllText(Path.Combine(Smev29Dir, "requests.txt")));
            // Only the smev29 status flag is expected set; gisgmpCharge staying false shows the
            // run was recorded under its own status.
            Assert.True(((StatusQuery)Field(logger, "smev29")).Status);
            Assert.False(((StatusQuery)Field(logger, "gisgmpCharge")).Status);
        }

        [Fact]
        public void Smev29FailuresAreCountedAndItsWaitingStatusIsWritten()
        {
            var logger = NewLogger();
            Database.SetOption((long)RegionOptionConstEnum.IsStartQuerySmev29, "1");
            Database.SetOption((long)RegionOptionConstEnum.PeriodQuerySmev29, "1");
            // The test expects nothing to answer on port 1, so every poll fails and the error
            // count must rise above zero.
            Database.SetOption((long)RegionOptionConstEnum.UrlQuerySmev29, "http://127.0.0.1:1/queue");
            try
            {
                LoggerType.GetMethod("StartSmev29").Invoke(logger, null);
                Timers.WaitFor(() => Database.State(WindowsGTNExpertServiceStateConst.Smev29).Contains("Ошибка при опросе очереди СМЭВ Архангельска"));
            }
            finally
            {
                Timers.Stop(logger);
                Database.SetOption((long)RegionOptionConstEnum.IsStartQuerySmev29, "0");
            }
            Assert.True(((Smev29Statistics)Field(logger, "smev29Statistics")).TotalErrorCount > 0);

            // Called directly: the 10-second retry is expected in the State element and the error
            // text in its own Error element.
            Helper.WriteStatusToBase("Ошибка!", 10, new Smev29Statistics(), (EventLog)Field(logger, "eventLog1"), "StartSmev29: очередь недоступна");
            Assert.Contains("<State>Ошибка! Запрос через 10 сек</State>", Database.State(WindowsGTNExpertServiceStateConst.Smev29));
            Assert.Contains("<Error>StartSmev29: очередь недоступна</Error>", Database.State(WindowsGTNExpertServiceStateConst.Smev29));

            var eventLog = (EventLog)Field(logger, "eventLog1");
            // A 5000-character error is written on a background thread with a one-minute limit.
            // The State from the previous call is expected unchanged, and the Error element now
            // starts with the long text.
            var writer = new Thread(() => Helper.WriteStatusToBase("Ошибка!", 30, new Smev29Statistics(), eventLog, new string('ж', 5000))) { IsBackground = true };
            writer.Start();
            Assert.True(writer.Join(60000));
            Assert.Contains("<State>Ошибка! Запрос через 10 сек</State>", Database.State(WindowsGTNExpertServiceStateConst.Smev29));
            Assert.Contains("<Error>ж", Database.State(WindowsGTNExpertServiceStateConst.Smev29));
            // A 4000-character state text must also return within 30 seconds; what it writes is
            // not checked.
            writer = new Thread(() => Helper.WriteStatusToBase(new string('ж', 4000), 10, new Smev29Statistics(), eventLog, "ошибка")) { IsBackground = true };
            writer.Start();
            Assert.True(writer.Join(30000));
        }
    }
}
