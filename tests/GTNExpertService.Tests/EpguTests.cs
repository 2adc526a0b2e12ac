/*
 * Drives the EPGU/RPGU jobs of the service's nested Logger through reflection and checks what they
 * leave in the database and in the logged PGU and SMEV calls. Every test starts with NewLogger. It
 * empties the tables these jobs use, points the PGU and SMEV options at local endpoints, saves the
 * EPGU periods, and refreshes the service's static options before building a logger. Tests then
 * seed statements and claims with Statement and Claim, call one Logger method with Run, and read
 * each check's outcome with Result.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using IS.GTNExpert.Core.Data.Consts;
using IS.GTNExpert.DAL.Common;
using Xunit;

namespace GTNExpertService.Tests
{
    /// <summary>
    /// EPGU/RPGU: claims from the PGU service stand-in (stubs/PguService, started by tests/run.sh), the RPGU statuses, and
    /// the checks of a vehicle registration statement against the registers, USMT and FNS.
    /// </summary>
    public class EpguTests
    {
        /// <summary>
        /// Non-public instance members are included because the Logger methods invoked here are
        /// looked up by name.
        /// </summary>
        private const BindingFlags Members = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        /// <summary>
        /// Logger is a non-public nested type found by name. If it were renamed, GetNestedType
        /// would return null and every Run would fail.
        /// </summary>
        private static readonly Type LoggerType = typeof(Service1).GetNestedType("Logger", BindingFlags.NonPublic);
        /// <summary>
        /// These claim type codes are also written to options 193 and 194, and the first test
        /// expects one FindClaim call for each of them.
        /// </summary>
        private const string Registration = "10000001";
        private const string Deregistration = "10000002";

        private static object NewLogger()
        {
            // Region 50 with no computer service. SetRegion also guarantees the code-0
            // inspectorate that notifications and option 201 rely on.
            Database.SetRegion(50, null);
            // Clearing these tables lets assertions such as "exactly one SMEV question" hold
            // regardless of earlier tests.
            foreach (var table in new[] { "PguServiceClaimSet", "PguServiceCallSet", "EPGUCarRegistrationStatementSet", "EPGUCertificateIssueStatementSet",
                         "StealingSet", "StealingSpecialDocumentSet", "CarSet", "NotificationSet", "USMTInformationMessageSet", "SmevServiceAnswerSet", "SmevServiceCallSet", "SMEVQuestionSet" })
            {
                Database.Execute("DELETE FROM " + table);
            }
            // No inspector starts as PGU administrator, so the failing-service test sees only the
            // two it marks.
            Database.Execute("UPDATE InspectorSet SET IsPguAdmin = 0");
            Database.SetOption(107, "http://127.0.0.1:8732/PguSendService50");
            Database.SetOption(68, "http://127.0.0.1:8731/SMEVService");
            Database.SetOption(161, "1");
            Database.SetOption(193, Registration);
            Database.SetOption(194, Deregistration);
            foreach (var id in new[] { 195, 196, 197, 198, 199, 200 })
            {
                Database.SetOption(id, "0");
            }
            // Option 201 gets the lowest inspector Id of the code-0 inspectorate.
            // AMissingAutoInspectorIsReportedByItsId overwrites it with an Id that has no
            // inspector.
            Database.SetOption(201, Convert.ToString(Database.Scalar("SELECT MIN(Id) FROM InspectorSet WHERE Inspectorate_Id = (SELECT Id FROM InspectorateSet WHERE Code = 0)")));
            // Load comes first, so OptionManager holds the options just written before the two
            // EPGU periods are cut to 1 and saved.
            OptionManager.Load();
            OptionManager.PeriodQueryEPGU = OptionManager.PeriodQueryStatusEPGU = 1;
            OptionManager.Save();
            // FillStaticOptions runs on a throwaway Service1 so that the service's static options
            // are refilled after the save.
            typeof(Service1).GetMethod("FillStaticOptions", Members).Invoke(new Service1(), null);
            return Timers.NewLogger();
        }

        private static void Run(object logger, string method, params object[] args)
        {
            // The args must match the method's parameters in count and order. An exception thrown
            // inside arrives wrapped in a TargetInvocationException.
            LoggerType.GetMethod(method, Members).Invoke(logger, args);
        }

        private static long Statement(string pguId, string serviceCode, string columns = "", params object[] values)
        {
            // columns begins with a comma, and values fill those columns in order as @p2, @p3 and
            // so on, after PguId at @p0 and ServiceCode at @p1. For example, ", Grz" with one
            // value gives VALUES (@p0, @p1, @p2). Returns the new statement Id.
            return Database.Insert($"INSERT INTO EPGUCarRegistrationStatementSet (PguId, ServiceCode{columns}) VALUES (@p0, @p1" +
                          string.Concat(values.Select((x, i) => ", @p" + (i + 2))) + ")", new object[] { pguId, serviceCode }.Concat(values).ToArray());
        }

        private static void Claim(string type, long? statementId, string error = null, bool fault = false)
        {
            // A null statementId with an error text gives a claim carrying only that error, and
            // fault marks a service failure, as the tests below use them.
            Database.Execute("INSERT INTO PguServiceClaimSet (Type, Statement_Id, Error, Fault) VALUES (@p0, @p1, @p2, @p3)",
                type, (object)statementId ?? DBNull.Value, (object)error ?? DBNull.Value, fault);
        }

        private static string Result(long statementId, string check)
        {
            // check is the column suffix, such as "Stealing" or "USMT", and the result reads
            // "text|code". A NULL column concatenates as empty text, so an unchecked statement
            // reads "|".
            return Database.Scalar($"SELECT RequestResult{check} FROM EPGUCarRegistrationStatementSet WHERE Id = @p0", statementId) + "|" +
                   Database.Scalar($"SELECT RequestStatusCode{check} FROM EPGUCarRegistrationStatementSet WHERE Id = @p0", statementId);
        }


        [Fact]
        public void ClaimsOfEachTypeAreFetchedCountedAndCheckedAgainstTheRegistersUsmtAndFns()
        {
            var logger = NewLogger();
            // Statement a's engine number, PSM and VIN are put into the stealing, special-document
            // and car registers below, while its SVR is not, so that check should report absence.
            var a = Statement("pgu-a", "CarRegistrationMain", ", JuridicalInn, JuridicalOgrn, EngineNumber, PsmSerie, PsmNumber, PsmIssueDate, SvrSerie, SvrNumber, VIN",
                "5001234567", "1025000000001", "ДВ-100", "АА", "123456", new DateTime(2020, 1, 1), "ВВ", "654321", "X1");
            // b is matched by its plate alone. c is a physical person with no identifiers, so both
            // its checks should find nothing.
            var b = Statement("pgu-b", "CarDeregistration", ", Grz", "1234АВ150");
            var c = Statement("pgu-c", "CarDeregistration", ", IsPhysical, PhysicalPersonGroup", true, 1);
            var stolenCar = Database.Insert("INSERT INTO StealingSet (EngineNumber) VALUES (@p0)", "ДВ-100");
            var stolenPlate = Database.Insert("INSERT INTO StealingSet (GrzSerie, GrzNumber) VALUES (@p0, @p1)", "АВ", 1234);
            var stolenPsm = Database.Insert("INSERT INTO StealingSpecialDocumentSet (Type, Serie, Number) VALUES ('PSM', @p0, @p1)", "АА", 123456);
            var carByVin = Database.Insert("INSERT INTO CarSet (VIN) VALUES (@p0)", "X1");
            // The stored plate has spaces while b's Grz has none, yet the test expects the
            // registration check to match it.
            var carByPlate = Database.Insert("INSERT INTO CarSet (IssuedGrz) VALUES (@p0)", "1234 АВ 150");
            Claim(Registration, a);
            Claim(Deregistration, b);
            Claim(Deregistration, c);
            // A claim with no statement and only an error text; its text is expected as a
            // notification to the code-0 inspectorate.
            Claim(Deregistration, null, "Заявление 555 не принято");

            using (var uow = new UnitOfWork(ConnectionConsts.ConnectionStringServer))
            {
                Run(logger, "QueryEPGU", uow);
            }

            // One FindClaim per configured type, in that order, even though two claims share the
            // deregistration type.
            Assert.Equal(new[] { $"FindClaim|type={Registration}; isTest=False", $"FindClaim|type={Deregistration}; isTest=False" },
                Database.Rows("SELECT Operation, Arguments FROM PguServiceCallSet ORDER BY Id"));
            // Processing goes on after QueryEPGU returns, so the test waits until state 202
            // reports three claims before reading results.
            Timers.WaitFor(() => Convert.ToString(Database.Scalar("SELECT XML FROM WindowsGTNExpertServiceState WHERE Id = 202")).Contains("Получено 3 заявлений."));
            Assert.Contains("<ProceduraOneEPGU>3</ProceduraOneEPGU>", Convert.ToString(Database.Scalar("SELECT XML FROM WindowsGTNExpertServiceState WHERE Id = 202")));
            Assert.Equal(new[] { "Заявление 555 не принято" }, Database.Rows("SELECT Text FROM NotificationSet WHERE Inspectorate_Id = (SELECT Id FROM InspectorateSet WHERE Code = 0)"));

            // Exactly one FNS question is expected, for the juridical statement a. Its Id, and the
            // USMT message's Id, reappear in the results below.
            var fns = Database.Rows("SELECT Id, Type, IsGotResult FROM SMEVQuestionSet").Single().Split('|');
            Assert.Equal(new[] { SMEVQuestionTypeConsts.FNSULQuarySmev3, "False" }, fns.Skip(1));
            var usmt = Database.Rows("SELECT Id, EventType_Id, IsSent FROM USMTInformationMessageSet WHERE PguId = 'pgu-a'").Single().Split('|');
            Assert.Equal(new[] { "12", "False" }, usmt.Skip(1));
            // Codes traced from the seeded rows: 3 with the matching row's Id after '#' where a
            // register matches, 2 where nothing matches, and 1 for the USMT and FNS requests still
            // in processing.
            Assert.Equal(new[]
            {
                "Машина найдена в реестре угона#" + stolenCar + "|3", "ПСМ найден в реестре похищенной спецпродукции#" + stolenPsm + "|3",
                "СВР отсутствует в реестре похищенной спецпродукции|2", "Машина найдена на учете#" + carByVin + "|3",
                "Запрос принят в обработку#" + usmt[0] + "|1", "Запрос принят в обработку#" + fns[0] + "|1"
            }, new[] { "Stealing", "StealingPsm", "StealingSvr", "Registration", "USMT", "FNS" }.Select(x => Result(a, x)));
            Assert.Contains("isJuridical=True; pguId=pgu-a; inn=5001234567; ogrn=1025000000001; kpp=",
                Database.Rows("SELECT Arguments FROM SmevServiceCallSet WHERE Operation = 'FNSRequestSmev3'"));
            Assert.Equal("Машина найдена в реестре угона#" + stolenPlate + "|3", Result(b, "Stealing"));
            // For deregistration the registration outcome is inverted: b, found on the register,
            // gets 2, and c, not found, gets 3 below.
            Assert.Equal("Машина найдена на учете#" + carByPlate + "|2", Result(b, "Registration"));
            Assert.Equal("Машина отсутствует в реестре угона|2", Result(c, "Stealing"));
            Assert.Equal("Машина не найдена на учете|3", Result(c, "Registration"));
        }

        [Fact]
        public void ARepeatedCheckLeavesItsResultNotTheProcessingStatus()
        {
            var logger = NewLogger();
            var a = Statement("pgu-a", "CarRegistrationMain", ", EngineNumber, PsmSerie, PsmNumber, SvrSerie, SvrNumber, VIN", "ДВ-100", "АА", "123456", "ВВ", "654321", "X1");
            Database.Insert("INSERT INTO StealingSpecialDocumentSet (Type, Serie, Number) VALUES ('SVR', @p0, @p1)", "ВВ", 654321);
            Database.Insert("INSERT INTO CarSet (VIN) VALUES (@p0)", "X1");
            Run(logger, "DownloadConfig");

            // Two checks on the same statement; the codes from the first must survive the second
            // rather than be replaced by the processing code.
            Run(logger, "CheckRegistrationEPGU", new List<long> { a });
            Run(logger, "CheckRegistrationEPGU", new List<long> { a });

            // The SVR row and the VIN car are seeded, while the engine number and PSM are not,
            // which gives codes 2, 2, 3, 3.
            Assert.Equal(new[] { "2", "2", "3", "3" },
                new[] { "Stealing", "StealingPsm", "StealingSvr", "Registration" }.Select(x => Result(a, x).Split('|')[1]));
        }

        [Fact]
        public void AFailingPguServiceNotifiesThePguAdministratorsOnceAnHour()
        {
            var logger = NewLogger();
            var admins = new[] { "Первый", "Второй" }.Select(x => Database.Insert(
                "INSERT INTO InspectorSet (Surname, Inspectorate_Id, IsPguAdmin) VALUES (@p0, (SELECT Id FROM InspectorateSet WHERE Code = 0), 1)", x)).ToList();
            // Two failing claims and two QueryEPGU runs. The assertions expect two PGU calls but
            // only one notification per administrator.
            Claim(Registration, null, "Сервис ПГУ недоступен", true);
            Claim(Registration, null, "Сервис ПГУ недоступен", true);

            using (var uow = new UnitOfWork(ConnectionConsts.ConnectionStringServer))
            {
                Run(logger, "QueryEPGU", uow);
                Run(logger, "QueryEPGU", uow);
            }

            Assert.Equal(2, Database.Rows("SELECT Id FROM PguServiceCallSet").Count);
            var notifications = Database.Rows("SELECT Inspector_Id, Text FROM NotificationSet ORDER BY Inspector_Id");
            Assert.Equal(admins.Select(x => x.ToString()), notifications.Select(x => x.Split('|')[0]));
            Assert.All(notifications, x => Assert.Contains("Ошибка при запросе заявлений с ЕПГУ: StartGetResponseEPGU_autoEPGUStatus: Сервис ПГУ недоступен", x));
        }

        [Fact]
        public void RpguStatusesAreAskedForAndOverdueApplicationsNotified()
        {
            var logger = NewLogger();
            // Inspectorate 7 is created only when absent, because NewLogger does not clear
            // InspectorateSet.
            if (Convert.ToInt64(Database.Scalar("SELECT COUNT(*) FROM InspectorateSet WHERE Code = 7")) == 0)
            {
                Database.Execute("INSERT INTO InspectorateSet (Code, Name) VALUES (7, 'Седьмая')");
            }
            // Statuses 4 and the certificate's 41 are expected to produce GetStatus calls. Status
            // 17 from five days ago and 43 changed three days ago are expected to produce
            // notifications; the status 17 from yesterday is not.
            Statement("r-4", null, ", Status", 4);
            Statement("r-17", null, ", Status, StatementDate, Inspectorate, PhysicalSurname, PhysicalFirstname", 17, DateTime.Now.AddDays(-5), 7, "Иванов", "Иван");
            Statement("r-17-new", null, ", Status, StatementDate, Inspectorate", 17, DateTime.Now.AddDays(-1), 7);
            Statement("r-43", null, ", Status, StatusChangeDate, Inspectorate, JuridicalName", 43, DateTime.Now.AddDays(-3), 7, "ООО Ромашка");
            Database.Execute("INSERT INTO EPGUCertificateIssueStatementSet (PguId, Status) VALUES ('c-41', 41)");

            Run(logger, "GetStatusRPGURegionMoscow");

            Assert.Equal(new[] { "GetStatus|r-4", "GetStatus|c-41" }, Database.Rows("SELECT Operation, Arguments FROM PguServiceCallSet ORDER BY Id"));
            var texts = Database.Rows("SELECT Text FROM NotificationSet WHERE Inspectorate_Id = (SELECT Id FROM InspectorateSet WHERE Code = 7) ORDER BY Id");
            Assert.Equal(2, texts.Count);
            Assert.StartsWith("По заявлению с номером №r-17. Заявитель:Иванов Иван . ", texts[0]);
            Assert.Contains("Оплата не поступила в течение 3 дней.", texts[0]);
            Assert.StartsWith("По заявлению с номером №r-43. Заявитель:ООО Ромашка. ", texts[1]);
        }

        [Fact]
        public void AMissingAutoInspectorIsReportedByItsId()
        {
            var logger = NewLogger();
            // Option 201 is pointed at 999, an Id with no inspector. The check is expected to log
            // that Id and leave both Stealing columns NULL.
            Database.SetOption(201, "999");
            var a = Statement("pgu-a", "CarRegistrationMain");
            Run(logger, "DownloadConfig");

            Run(logger, "CheckRegistrationEPGU", new List<long> { a });

            Assert.Contains(new EventLog(EventLogConsts.Log).Entries.Cast<EventLogEntry>(),
                x => x.Message.Contains("Не найден авто-инспектор с ID: 999."));
            Assert.Equal("|", Result(a, "Stealing"));
        }
    }
}
