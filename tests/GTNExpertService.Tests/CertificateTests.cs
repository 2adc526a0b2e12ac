/*
 * Seeds driver-certificate applications and related registers, runs the Logger's StartAutoCheck on
 * each application by reflection, and reads back the per-check status code and result columns.
 * NewLogger must run first in every test. It clears the shared tables, sets the SMEV endpoint and
 * inspector options, loads static options through a new Service1, and runs DownloadConfig on the
 * logger it returns. Results read as "code text", and the record id that the check found or
 * created is appended after '#'.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Xunit;

namespace GTNExpertService.Tests
{
    /// <summary>
    /// The checks of driver certificate applications, started as StartAutoCheck starts them for service group 4.
    /// </summary>
    public class CertificateTests
    {
        private const BindingFlags Members = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        /// <summary>
        /// The type is resolved once and shared by every test through Run.
        /// </summary>
        private static readonly Type LoggerType = typeof(Service1).GetNestedType("Logger", BindingFlags.NonPublic);
        private static readonly DateTime Birth = new DateTime(1980, 5, 1);
        /// <summary>
        /// Written into the Snils column of every person created here, so cleanup deletes only
        /// these persons and their certificates.
        /// </summary>
        private const string Marker = "CertificateTests";

        private static object NewLogger()
        {
            Database.SetRegion(77, null);
            foreach (var table in new[] { "EPGUCertificateIssueStatementSet", "EPGUStatementViewSet", "AdministrationViolationSet", "AdministrationViolationDecisionSet",
                         "GibddDeprivationSet", "SmevServiceAnswerSet", "SmevServiceCallSet", "USMTInformationMessageSet" })
            {
                Database.Execute("DELETE FROM " + table);
            }
            // Certificates are deleted before persons because they point at them through
            // Person_Id.
            Database.Execute("DELETE FROM CertificateIssueOperationSet WHERE Person_Id IN (SELECT Id FROM PersonSet WHERE Snils = @p0)", Marker);
            Database.Execute("DELETE FROM PersonSet WHERE Snils = @p0", Marker);
            Database.SetOption(68, "http://127.0.0.1:8731/SMEVService");
            // Uses the lowest inspector id from the inspectorate with Code 0. The deprivation test
            // expects this same value as inspectorId in the recorded SMEV call.
            Database.SetOption(201, Convert.ToString(Database.Scalar("SELECT MIN(Id) FROM InspectorSet WHERE Inspectorate_Id = (SELECT Id FROM InspectorateSet WHERE Code = 0)")));
            // Static options are filled on a fresh Service1 before the logger is built, and the
            // config is then downloaded into that logger.
            typeof(Service1).GetMethod("FillStaticOptions", Members).Invoke(new Service1(), null);
            var logger = Timers.NewLogger();
            Run(logger, "DownloadConfig");
            return logger;
        }

        private static void Run(object logger, string method, params object[] args)
        {
            // Arguments pass to Invoke as given; an empty params array suits the parameterless
            // methods.
            LoggerType.GetMethod(method, Members).Invoke(logger, args);
        }

        private static void Application(string pguId, string surname, string firstname, string middlename, DateTime? birthDate, string set = null)
        {
            // The surname, middle name and birth date may be null and are stored as DBNull.Value.
            // This lets tests build applications with missing fields.
            var id = Database.Insert("INSERT INTO EPGUCertificateIssueStatementSet (PguId, ServiceCode, PhysicalSurname, PhysicalFirstname, " +
                "PhysicalMiddlename, PhysicalBirthDate) VALUES (@p0, 'CertificateIssue', @p1, @p2, @p3, @p4)",
                pguId, (object)surname ?? DBNull.Value, firstname, (object)middlename ?? DBNull.Value, (object)birthDate ?? DBNull.Value);
            if (set != null)
            {
                // The set text is raw SQL spliced into the UPDATE. It is used for practice flags,
                // the service code, the licence number and identity-document fields.
                Database.Execute("UPDATE EPGUCertificateIssueStatementSet SET " + set + " WHERE Id = @p0", id);
            }
            // The view row reuses the statement's Id and PguId with inspectorate 0.
            Database.Execute("INSERT INTO EPGUStatementViewSet (Id, PguId, Inspectorate, ServiceGroup) VALUES (@p0, @p1, 0, 4)", id, pguId);
        }

        private static long Person(string name, DateTime birthDate, bool isDeprivation = false)
        {
            return Database.Insert("INSERT INTO PersonSet (Name, BirthDate, Snils, Inspectorate_Id, IsDeprivation) VALUES (@p0, @p1, @p2, 1, @p3)",
                name, birthDate, Marker, isDeprivation);
        }

        private static void Feed(string text, bool fault = false)
        {
            Database.Execute("INSERT INTO SmevServiceAnswerSet (Operation, Text, Fault) VALUES ('RequestAdministrativeViolation', @p0, @p1)", text, fault);
        }

        /// <summary>
        /// Joins the status code and the result text of one check with a space. The check name
        /// picks the column suffix, for example RequestStatusCodeGibdd and RequestResultGibdd. A
        /// null column contributes an empty string.
        /// </summary>
        private static string Result(string pguId, string check)
        {
            return Database.Scalar("SELECT RequestStatusCode" + check + " FROM EPGUCertificateIssueStatementSet WHERE PguId = @p0", pguId) + " " +
                   Database.Scalar("SELECT RequestResult" + check + " FROM EPGUCertificateIssueStatementSet WHERE PguId = @p0", pguId);
        }

        private static long LastQuestion()
        {
            return Convert.ToInt64(Database.Scalar("SELECT MAX(Id) FROM SMEVQuestionSet"));
        }

        [Fact]
        public void CertificateCheckLooksForAnIssuedCertificateOfAnAppliedCategory()
        {
            var logger = NewLogger();
            var person = Person("Иванов Иван Иванович", Birth);
            var certificate = Database.Insert("INSERT INTO CertificateIssueOperationSet (Person_Id, Inspectorate_Id, Categories) VALUES (@p0, 1, 'C,D')", person);
            Application("c-1", "ИВАНОВ", "Иван", "Иванович", Birth, "TheoryBOperationOfCar = 1, PracticeC = 1");
            Application("c-2", "Иванов", "Иван", "Иванович", Birth, "PracticeE = 1");
            Application("c-3", "Иванов", "Иван", "Иванович", Birth.AddDays(1), "PracticeC = 1");
            Application("c-4", "Иванов", "Иван", "Иванович", Birth, "PracticeC = 1, ServiceCode = 'CertificateIssueChange'");

            foreach (var pguId in new[] { "c-1", "c-2", "c-3", "c-4" })
            {
                Run(logger, "StartAutoCheck", pguId);
            }

            Assert.Equal("3 Найдено удостоверение с данной категорией#" + certificate, Result("c-1", "Certificate"));
            Assert.Equal("2 Удостоверений с данными категориями не найдено", Result("c-2", "Certificate"));
            Assert.Equal("2 Удостоверений с данными категориями не найдено", Result("c-3", "Certificate"));
            Assert.Equal("4 Не предусмотрен", Result("c-4", "Certificate"));
        }

        [Fact]
        public void AdministrationCheckFindsAConfiscationNotYetReturned()
        {
            // Both persons had their licence confiscated. Only Sidorov's violation is linked to a
            // decision with a return date of yesterday, so only a-1 is reported as deprived.
            var logger = NewLogger();
            var deprived = Person("Петров Пётр Петрович", Birth, true);
            var returned = Person("Сидоров Сидор", Birth, true);
            var violation = Database.Insert("INSERT INTO AdministrationViolationSet (Person_Id, CertificateIsConfiscation, CertificateSerie, CertificateNumber) VALUES (@p0, 1, '77', '123456')", deprived);
            var decision = Database.Insert("INSERT INTO AdministrationViolationDecisionSet (ReturnDate) VALUES (@p0)", DateTime.Today.AddDays(-1));
            Database.Execute("INSERT INTO AdministrationViolationSet (Person_Id, CertificateIsConfiscation, CertificateSerie, CertificateNumber, AdministrationViolationDecision_Id) " +
                             "VALUES (@p0, 1, '77', '654321', @p1)", returned, decision);
            Application("a-1", "Петров", "Пётр", "Петрович", Birth);
            Application("a-2", "Сидоров", "Сидор", null, Birth);

            Run(logger, "StartAutoCheck", "a-1");
            Run(logger, "StartAutoCheck", "a-2");

            Assert.Equal("3 Есть лишение по адм. практике#" + violation, Result("a-1", "Administration"));
            Assert.Equal("2 Отсутствуют лишения по адм. практике", Result("a-2", "Administration"));
        }

        [Fact]
        public void GibddCheckFindsADeprivationByNameAndBirthDate()
        {
            // g-1 still matches with a differently cased surname and first name and no middle
            // name, while g-2 misses because its birth year is off by one.
            var logger = NewLogger();
            var deprivation = Database.Insert("INSERT INTO GibddDeprivationSet (Surname, Firstname, Middlename, BirthDate) VALUES ('Козлов', 'Андрей', 'Сергеевич', @p0)", Birth);
            Application("g-1", "КОЗЛОВ", "андрей", null, Birth);
            Application("g-2", "Козлов", "Андрей", "Сергеевич", Birth.AddYears(1));

            Run(logger, "StartAutoCheck", "g-1");
            Run(logger, "StartAutoCheck", "g-2");

            Assert.Equal("3 Есть лишение по матер. ГИБДД#" + deprivation, Result("g-1", "Gibdd"));
            Assert.Equal("2 Отсутствуют лишения по матер. ГИБДД", Result("g-2", "Gibdd"));
        }

        [Fact]
        public void DeprivationCheckAsksTheSmevServiceAndMapsItsAnswer()
        {
            // Each Feed queues one answer before its own run: an active deprivation gives code 3,
            // its absence gives code 2, and a fault gives code 3 with an error text. d-4 runs with
            // nothing fed and stays at code 1 (accepted), and each result carries the newest
            // SMEVQuestionSet id.
            var logger = NewLogger();
            Application("d-1", "Орлов", "Олег", "Олегович", Birth, "NumberDriversLicense = '77 АА 123456'");
            Application("d-2", "Орлов", "Олег", null, Birth);
            Application("d-3", "Орлов", "Олег", null, Birth);
            Application("d-4", "Орлов", "Олег", null, Birth);

            Feed("Действующее лишение права управления");
            Run(logger, "StartAutoCheck", "d-1");
            Assert.Equal("3 Действующее лишение#" + LastQuestion(), Result("d-1", "Deprivation"));
            Feed("Лишение отсутствует");
            Run(logger, "StartAutoCheck", "d-2");
            Assert.Equal("2 Лишения отсутствуют#" + LastQuestion(), Result("d-2", "Deprivation"));
            Feed("Сервис МВД недоступен", fault: true);
            Run(logger, "StartAutoCheck", "d-3");
            Assert.Equal("3 Ошибка#" + LastQuestion(), Result("d-3", "Deprivation"));
            Run(logger, "StartAutoCheck", "d-4");
            Assert.Equal("1 Запрос принят в обработку#" + LastQuestion(), Result("d-4", "Deprivation"));

            // ORDER BY Id with Scalar takes the first call, which belongs to d-1, the only
            // application with a licence number and a middle name.
            var call = Convert.ToString(Database.Scalar("SELECT Arguments FROM SmevServiceCallSet WHERE Operation = 'RequestAdministrativeViolation' ORDER BY Id"));
            Assert.Equal("inspectorId=" + Database.Scalar("SELECT ValueData FROM RegionOptionSet WHERE Id = 201") +
                         "; pguId=d-1; birthDate=1980-05-01; tc=77 АА 123456; surName=Орлов; firstName=Олег; middleName=Олегович; docSeria=", call);
        }

        [Fact]
        public void UsmtCheckQueuesAPersonQueryWithThePassport()
        {
            var logger = NewLogger();
            // The passport number is split into series and number. '4506 123456' and '4506123456'
            // both give 4506 and 123456, and '4506 12345' gives 4506 and 12345. The issue date is
            // written without its time.
            Application("u-1", "Смирнов", "Савва", null, Birth,
                "PhysicalIdentityDocumentType = 21, PhysicalIdentityDocumentNumber = '4506 123456', PhysicalIdentityDocumentIssueDate = '2005-06-07 00:00:00.000'");
            Application("u-2", "Смирнов", "Савва", null, Birth, "PhysicalIdentityDocumentType = 21, PhysicalIdentityDocumentNumber = '4506123456'");
            Application("u-3", "Смирнов", "Савва", null, Birth, "PhysicalIdentityDocumentType = 21, PhysicalIdentityDocumentNumber = '4506 12345'");

            Run(logger, "StartAutoCheck", "u-1");
            Run(logger, "StartAutoCheck", "u-2");
            Run(logger, "StartAutoCheck", "u-3");

            // The result id must match the unsent message queued for u-1.
            var message = Convert.ToInt64(Database.Scalar("SELECT Id FROM USMTInformationMessageSet WHERE PguId = 'u-1' AND IsSent = 0"));
            Assert.Equal("1 Запрос принят в обработку#" + message, Result("u-1", "USMT"));
            Assert.Equal("<QueryPerson><Surname>Смирнов</Surname><Firstname>Савва</Firstname><DocumentSerie>4506</DocumentSerie><DocumentNumber>123456</DocumentNumber>" +
                         "<BirthDate>1980-05-01</BirthDate><DocumentIssueDate>2005-06-07</DocumentIssueDate></QueryPerson>",
                Database.Scalar("SELECT Content FROM USMTInformationMessageSet WHERE Id = @p0", message));
            Assert.Contains("<DocumentSerie>4506</DocumentSerie><DocumentNumber>123456</DocumentNumber>", (string)Database.Scalar("SELECT Content FROM USMTInformationMessageSet WHERE PguId = 'u-2'"));
            Assert.Contains("<DocumentSerie>4506</DocumentSerie><DocumentNumber>12345</DocumentNumber>", (string)Database.Scalar("SELECT Content FROM USMTInformationMessageSet WHERE PguId = 'u-3'"));
        }

        [Fact]
        public void AnApplicationMissingFieldsGetsTheirListFromEveryCheckAndNothingIsAsked()
        {
            // Without a surname and birth date, every check reports the same list of missing
            // fields, and the USMT check ends with one more newline. Neither a SMEV call nor a
            // USMT message may be queued.
            var logger = NewLogger();
            Application("m-1", null, "Михаил", null, null, "PracticeC = 1");

            Run(logger, "StartAutoCheck", "m-1");

            var missing = ":" + Environment.NewLine + "Не заполнена фамилия" + Environment.NewLine + "Не заполнена дата рождения";
            Assert.Equal("3 Пожалуйста заполните необходимые поля для запроса на наличие категорий" + missing, Result("m-1", "Certificate"));
            Assert.Equal("3 Пожалуйста заполните необходимые поля для запроса на лишение по адм. практике" + missing, Result("m-1", "Administration"));
            Assert.Equal("3 Пожалуйста заполните необходимые поля для запроса по матер. ГИБДД" + missing, Result("m-1", "Gibdd"));
            Assert.Equal("3 Пожалуйста заполните необходимые поля для запроса МВД" + missing, Result("m-1", "Deprivation"));
            Assert.Equal("3 Пожалуйста заполните необходимые поля для запроса к ФГИС УСМТ" + missing + Environment.NewLine, Result("m-1", "USMT"));
            Assert.Equal(0L, Convert.ToInt64(Database.Scalar("SELECT COUNT(*) FROM SmevServiceCallSet")));
            Assert.Equal(0L, Convert.ToInt64(Database.Scalar("SELECT COUNT(*) FROM USMTInformationMessageSet")));
        }

        [Fact]
        public void NamesWithAnApostropheAreFoundAsTheDatabaseWritesThem()
        {
            // The apostrophe in the surname must still match the stored person in both the
            // certificate lookup and the administration lookup.
            var logger = NewLogger();
            var person = Person("О'Нил Шон", Birth, true);
            var certificate = Database.Insert("INSERT INTO CertificateIssueOperationSet (Person_Id, Inspectorate_Id, Categories) VALUES (@p0, 1, 'B')", person);
            var violation = Database.Insert("INSERT INTO AdministrationViolationSet (Person_Id, CertificateIsConfiscation, CertificateSerie, CertificateNumber) VALUES (@p0, 1, '77', '1')", person);
            Application("o-1", "О'Нил", "Шон", null, Birth, "PracticeB = 1");

            Run(logger, "StartAutoCheck", "o-1");

            Assert.Equal("3 Найдено удостоверение с данной категорией#" + certificate, Result("o-1", "Certificate"));
            Assert.Equal("3 Есть лишение по адм. практике#" + violation, Result("o-1", "Administration"));
        }

        [Fact]
        public void ACheckedApplicationCheckedAgainEndsWithItsResultsNotAtAccepted()
        {
            // Each application is checked twice. The second pass must still end with the final
            // codes 2 or 3 rather than code 1 (accepted), both for a miss (r-1) and for a found
            // certificate (r-2).
            var logger = NewLogger();
            Person("Волков Ваня", Birth);
            Application("r-1", "Волков", "Ваня", null, Birth, "PracticeB = 1");
            var found = Database.Insert("INSERT INTO CertificateIssueOperationSet (Person_Id, Inspectorate_Id, Categories) VALUES (@p0, 1, 'B')", Person("Зайцев Захар", Birth));
            Application("r-2", "Зайцев", "Захар", null, Birth, "PracticeB = 1");

            Run(logger, "StartAutoCheck", "r-1");
            Run(logger, "StartAutoCheck", "r-1");
            Run(logger, "StartAutoCheck", "r-2");
            Run(logger, "StartAutoCheck", "r-2");

            Assert.Equal("2 Удостоверений с данными категориями не найдено", Result("r-1", "Certificate"));
            Assert.Equal("2 Отсутствуют лишения по адм. практике", Result("r-1", "Administration"));
            Assert.Equal("2 Отсутствуют лишения по матер. ГИБДД", Result("r-1", "Gibdd"));
            Assert.Equal("3 Найдено удостоверение с данной категорией#" + found, Result("r-2", "Certificate"));
        }

        [Fact]
        public void AFailingCheckIsLoggedUnderItsOwnNameAndTheOthersStillRun()
        {
            var logger = NewLogger();
            Application("f-1", "Фомин", "Фёдор", null, Birth);
            // The entry count is taken before the run, so only entries written during it are
            // examined afterwards.
            var logged = new EventLog(EventLogConsts.Log).Entries.Count;
            // Dropping the view makes the administration lookup fail. The finally block recreates
            // it with the same four columns so later tests still work even if the run throws.
            Database.Execute("DROP VIEW vwPersonCommon");
            try
            {
                Run(logger, "StartAutoCheck", "f-1");
            }
            finally
            {
                Database.Execute("CREATE VIEW [dbo].[vwPersonCommon] AS SELECT [Id], [Name], [BirthDate], [Inspectorate_Id] FROM [dbo].[PersonSet]");
            }

            var messages = new EventLog(EventLogConsts.Log).Entries.Cast<EventLogEntry>().Skip(logged).Select(x => x.Message).ToList();
            // Exactly one entry names the failing check and the view, and no certificate entry
            // appears. The administration result stays at code 1 (accepted), while the GIBDD and
            // USMT checks still finish.
            Assert.Single(messages, x => x.StartsWith("AdministrationRequest: ") && x.Contains("vwPersonCommon"));
            Assert.DoesNotContain(messages, x => x.StartsWith("CertificateRequest: "));
            Assert.Equal("1 Запрос принят в обработку", Result("f-1", "Administration"));
            Assert.Equal("2 Отсутствуют лишения по матер. ГИБДД", Result("f-1", "Gibdd"));
            Assert.StartsWith("1 Запрос принят в обработку#", Result("f-1", "USMT"));
        }
    }
}
