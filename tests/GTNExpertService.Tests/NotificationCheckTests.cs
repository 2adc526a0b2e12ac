/*
 * Tests the periodic checks of Service1's private Logger that write NotificationSet rows: unpaid
 * fines, expiring RPGU applications, new SMEV answers, attraction inspections and the certificate
 * end date. Each test seeds an inspectorate and its data, calls a non-public Start* method through
 * reflection, and polls either for the expected rows or for an in-process flag to drop back to
 * false. Most tests then start the same check again and assert that no second notification
 * appears, so the once-per-day or once-per-window rule is checked. Texts runs parameterised
 * queries and returns notification texts in Id order, which the assertions on texts[0], texts[1]
 * and texts[2] rely on.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using System.Threading;
using IS.GTNExpert.Platform.DAL.Common;
using Xunit;

namespace GTNExpertService.Tests
{
    public class NotificationCheckTests
    {
        /// <summary>
        /// The nested Logger type is not public, so it is only reachable through reflection.
        /// </summary>
        private static readonly Type LoggerType = typeof(Service1).GetNestedType("Logger", BindingFlags.NonPublic);

        private static object NewLogger()
        {
            // The connection settings in Current are set before the logger is created, so it works
            // against the local GTNExpert database.
            Current.ServerName = "(local)";
            Current.DatabaseName = "GTNExpert";
            Current.DbAdminLogin = "sa";
            Current.DbAdminPassword = "111";
            return Timers.NewLogger();
        }

        private static void Run(object logger, string method)
        {
            // The Start* methods are looked up as non-public instance methods and given a single
            // null argument, so each must take exactly one parameter.
            LoggerType.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(logger, new object[] { null });
        }

        private static long NewInspectorate(int code, params string[] inspectors)
        {
            // The region is set before every insert, so inspectorates and inspectors belong to
            // region 50.
            Database.SetRegion(50, null);
            var id = Database.Insert("INSERT INTO InspectorateSet (Code, Name) VALUES (@p0, @p1)", code, "Инспекция " + code);
            foreach (var surname in inspectors)
            {
                Database.Execute("INSERT INTO InspectorSet (Surname, Inspectorate_Id) VALUES (@p0, @p1)", surname, id);
            }
            return id;
        }

        private static string[] Texts(string where, params object[] values)
        {
            // The condition is appended as raw SQL, and its @p0, @p1… placeholders are bound by
            // position from values; only constant conditions are passed here.
            using (var connection = new SqlConnection(Database.ConnectionString))
            using (var command = new SqlCommand("SELECT Text FROM NotificationSet WHERE " + where + " ORDER BY Id", connection))
            {
                for (var i = 0; i < values.Length; i++)
                {
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                }
                connection.Open();
                using (var reader = command.ExecuteReader())
                {
                    var texts = new List<string>();
                    while (reader.Read())
                    {
                        texts.Add(reader.GetString(0));
                    }
                    return texts.ToArray();
                }
            }
        }

        private static void WaitIdle(object logger, string flag)
        {
            // The half-second pause gives a freshly started check time to raise its in-process
            // flag before polling for it to fall; without it the poll could see false before the
            // run begins.
            Thread.Sleep(500);
            Timers.WaitFor(() => !(bool)LoggerType.GetField(flag, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(logger));
        }

        [Fact]
        public void UnpaidViolationsGiveOneNotificationPerInspectorateOncePerDay()
        {
            var inspectorate = NewInspectorate(71);
            var now = DateTime.Now;
            const string insert = "INSERT INTO AdministrativeViolationViewSet (Inspectorate_Id, PersonName, ResolutionSerieNumber, FineSum, MaxPerfomanceDate, IsPaid) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)";
            // Only the first row counts: it is unpaid with a deadline 10 days ago; the second is
            // paid, and the third's deadline lies 400 days back.
            Database.Execute(insert, inspectorate, "Иванов Иван", "АБ 0001", 1500m, now.AddDays(-10).Date, false);
            Database.Execute(insert, inspectorate, "Оплатил Павел", "АБ 0002", 500m, now.AddDays(-10).Date, true);
            Database.Execute(insert, inspectorate, "Давний Дмитрий", "АБ 0003", 500m, now.AddDays(-400).Date, false);
            OptionManager.LastDateCheckNotPaidAdmViolation = null;
            var logger = NewLogger();

            Run(logger, "StartCheckUnpaidViolations");
            // The check is taken as done once LastDateCheckNotPaidAdmViolation is set, since it
            // was cleared beforehand.
            Timers.WaitFor(() => OptionManager.LastDateCheckNotPaidAdmViolation.HasValue);
            var text = Assert.Single(Texts("Inspectorate_Id = @p0", inspectorate));
            Assert.Contains($"Владелец Иванов Иван, постановление АБ 0001, сумма штрафа {1500.00m}, максимальная дата оплаты {now.AddDays(-10):dd.MM.yyyy}", text);
            Assert.DoesNotContain("АБ 0002", text);
            Assert.DoesNotContain("АБ 0003", text);

            // The second run on the same day must add no notification.
            Run(logger, "StartCheckUnpaidViolations");
            WaitIdle(logger, "_checkUnpaidViolationsInProcess");
            Assert.Single(Texts("Inspectorate_Id = @p0", inspectorate));
        }

        [Fact]
        public void ExpiringRpguApplicationsAreSentToEachInspectorOfTheInspectorate()
        {
            var inspectorate = NewInspectorate(72, "Первый", "Второй");
            const string insert = "INSERT INTO EPGUStatementViewSet (PguId, Inspectorate, ServiceGroup, ServiceCodeName, FullName, LeftImplementationPeriod) VALUES (@p0, @p1, 1, @p2, @p3, @p4)";
            // LeftImplementationPeriod 2 puts the due date at today+2 and makes the application
            // expiring; 20 days left keeps the second application out.
            Database.Execute(insert, "7200001", 72, "Регистрация машины", "Кузнецов Кузьма", 2);
            Database.Execute(insert, "7200002", 72, "Регистрация машины", "Кузнецов Кузьма", 20);
            OptionManager.LastDateCheckExpiringRpguApplications = null;
            OptionManager.Save();
            var logger = NewLogger();

            Run(logger, "StartCheckExpiringRpguApplication");
            Timers.WaitFor(() => Texts("Inspectorate_Id = @p0", inspectorate).Length == 2 && OptionManager.LastDateCheckExpiringRpguApplications.HasValue);
            // Two distinct Inspector_Id values show one notification for each inspector of the
            // inspectorate.
            Assert.Equal(2, Convert.ToInt32(Database.Scalar("SELECT COUNT(DISTINCT Inspector_Id) FROM NotificationSet WHERE Inspectorate_Id = @p0", inspectorate)));
            var text = Texts("Inspectorate_Id = @p0", inspectorate)[0];
            Assert.Contains("№ заявления на ПГУ: 7200001. Запрашиваемая услуга: Регистрация машины. Заявитель: Кузнецов Кузьма. Исполнить до: " +
                            DateTime.Now.AddDays(2).ToShortDateString() + ".", text);
            Assert.DoesNotContain("7200002", text);

            // Waiting for the first pass to finish keeps the second call from overlapping it.
            WaitIdle(logger, "_checkExpiringRpguApplicationInProcess");
            Run(logger, "StartCheckExpiringRpguApplication");
            WaitIdle(logger, "_checkExpiringRpguApplicationInProcess");
            Assert.Equal(2, Texts("Inspectorate_Id = @p0", inspectorate).Length);
        }

        [Fact]
        public void NewSmevAnswersAreListedInOneNotificationAndMarkedAsShown()
        {
            var inspectorate = NewInspectorate(73, "Запросов");
            var inspector = Convert.ToInt64(Database.Scalar("SELECT Id FROM InspectorSet WHERE Inspectorate_Id = @p0", inspectorate));
            const string insert = "INSERT INTO SMEVQuestionSet (Type, QueryDate, IsGotResult, ShortResultText, Inspector_Id) VALUES (@p0, @p1, @p2, @p3, @p4)";
            // Listed: the two answers with results from 20 and 10 minutes ago. Not listed: the one
            // without a result, the payment answer and the 5-hour-old answer, which falls outside
            // HoursSMEVGetResult of 1.
            Database.Execute(insert, "MVDQuarySmev3", DateTime.Now.AddMinutes(-20), true, "Сведения о регистрации найдены", inspector);
            Database.Execute(insert, "FNSULQuarySmev3", DateTime.Now.AddMinutes(-10), true, "Сведения о юридическом лице", inspector);
            Database.Execute(insert, "FNSIPQuarySmev3", DateTime.Now.AddMinutes(-5), false, null, inspector);
            Database.Execute(insert, "GISGMPPaymentsAdministrativeSmev3", DateTime.Now.AddMinutes(-5), true, "Платёж найден", inspector);
            Database.Execute(insert, "MVDQuarySmev3", DateTime.Now.AddHours(-5), true, "Давний ответ", inspector);
            OptionManager.HoursSMEVGetResult = 1;
            OptionManager.SMEVIsGetAdmViolation = false;
            OptionManager.Save();
            var logger = NewLogger();

            // With option 161 at "1" a pass writes nothing; switched to "0", the same data gives a
            // notification.
            Database.SetOption(161, "1");
            Run(logger, "StartCheckNewEpguAnswers");
            WaitIdle(logger, "_checkNewEpguAnswersInProcess");
            Assert.Empty(Texts("Inspector_Id = @p0", inspector));

            Database.SetOption(161, "0");
            Run(logger, "StartCheckNewEpguAnswers");
            Timers.WaitFor(() => Texts("Inspector_Id = @p0", inspector).Length == 1);
            // The short results are joined by a bare comma in QueryDate order, oldest first.
            Assert.Equal("Получены 2 новых(ое) ответ(ов) из СМЭВ: Сведения о регистрации найдены,Сведения о юридическом лице.",
                Texts("Inspector_Id = @p0", inspector)[0]);
            // Exactly the two listed answers are marked IsNotified, which is what keeps the third
            // run from repeating them.
            Assert.Equal(2, Convert.ToInt32(Database.Scalar("SELECT COUNT(*) FROM SMEVQuestionSet WHERE Inspector_Id = @p0 AND IsNotified = 1", inspector)));

            WaitIdle(logger, "_checkNewEpguAnswersInProcess");
            Run(logger, "StartCheckNewEpguAnswers");
            WaitIdle(logger, "_checkNewEpguAnswersInProcess");
            Assert.Single(Texts("Inspector_Id = @p0", inspector));
        }

        [Fact]
        public void AttractionCheckNotifiesEachOwnerAndRunsAgainAfterAFailedPass()
        {
            var inspectorate = NewInspectorate(74);
            const string insert = "INSERT INTO AttractionViewSet (Inspectorate_Id, Person_Id, PersonName, AttractionType, AttractionMark, WorkNumber, AttractionGrz, TechnicalEndCheckupDate) VALUES (@p0, @p1, @p2, 'Карусель', @p3, @p4, @p5, @p6)";
            // Expected groups: the first owner's two overdue checks (3 and 30 days ago) in one
            // text, the second owner's check due within a month, and the fourth owner's suspension
            // over a year old; a check 3 months off and a 10-day suspension give nothing.
            Database.Execute(insert, inspectorate, 1, "Петров", "Ромашка", "W-1", "1111 АА 74", DateTime.Today.AddDays(-3));
            Database.Execute(insert, inspectorate, 1, "Петров", "Василёк", "W-2", "2222 АА 74", DateTime.Today.AddDays(-30));
            Database.Execute(insert, inspectorate, 2, "Сидоров", "Лютик", "W-3", "3333 АА 74", DateTime.Today.AddDays(10));
            Database.Execute(insert, inspectorate, 3, "Новиков", "Пион", "W-4", "4444 АА 74", DateTime.Today.AddMonths(3));
            const string suspended = "INSERT INTO AttractionViewSet (Inspectorate_Id, Person_Id, PersonName, AttractionType, AttractionMark, WorkNumber, DateSuspension) VALUES (@p0, @p1, @p2, 'Качели', @p3, @p4, @p5)";
            Database.Execute(suspended, inspectorate, 4, "Козлов", "Ирис", "W-5", DateTime.Today.AddDays(-400));
            Database.Execute(suspended, inspectorate, 5, "Орлов", "Мак", "W-6", DateTime.Today.AddDays(-10));
            Database.SetOption(416, "1");
            // With these options deleted the first pass writes no notification; it is detected
            // only by growth of the CheckAttraction log file, measured against its length before
            // the run.
            foreach (var option in new[] { 320, 354, 355, 356, 357, 391, 392 })
            {
                Database.Execute("DELETE FROM RegionOptionSet WHERE Id = @p0", option);
            }
            var log = OptionManager.LogPath("CheckAttraction_LOGS");
            var logged = File.Exists(log) ? new FileInfo(log).Length : 0;
            var logger = NewLogger();

            Run(logger, "StartCheckAttraction");
            Timers.WaitFor(() => File.Exists(log) && new FileInfo(log).Length > logged);
            WaitIdle(logger, "_checkAttractionInProcess");
            Assert.Empty(Texts("Inspectorate_Id = @p0", inspectorate));

            // Setting the options afterwards lets a second pass on the same logger produce the
            // three notifications, so the failed pass did not block a rerun.
            foreach (var option in new[] { 354, 355, 356, 392 })
            {
                Database.SetOption(option, "0");
            }
            Database.SetOption(320, "1");
            Database.SetOption(391, "1");
            Database.SetOption(357, "1");
            Run(logger, "StartCheckAttraction");
            Timers.WaitFor(() => Texts("Inspectorate_Id = @p0", inspectorate).Length >= 3);
            WaitIdle(logger, "_checkAttractionInProcess");
            var texts = Texts("Inspectorate_Id = @p0", inspectorate);
            Assert.Equal(3, texts.Length);
            Assert.StartsWith("Истёк срок действия ТО аттракционов у владельца Петров:", texts[0]);
            Assert.Contains($"Тип Карусель, название Ромашка, заводской номер W-1, ГРЗ 1111 АА 74, дата следующего ТО {DateTime.Today.AddDays(-3):dd.MM.yyyy}", texts[0]);
            Assert.Contains("заводской номер W-2", texts[0]);
            Assert.StartsWith("Через месяц истекает срок действия ТО аттракционов у владельца Сидоров:", texts[1]);
            Assert.StartsWith("Истёк срок приостановки (приостановление более года) аттракционов у владельца Козлов:", texts[2]);
            // Suspended rows have no GRZ, so the text shows an empty value after "ГРЗ".
            Assert.Contains($"заводской номер W-5, ГРЗ , дата приостановки {DateTime.Today.AddDays(-400):dd.MM.yyyy}", texts[2]);
            Assert.DoesNotContain("W-4", string.Join("", texts));
            Assert.DoesNotContain("W-6", string.Join("", texts));
        }

        [Fact]
        public void CertificateDateFromTheSmevServiceWarnsTheZeroInspectorateOncePerWindow()
        {
            Database.SetRegion(50, null);
            // The inspectorate with Code 0 receives these warnings, one notification per
            // inspector, so the expected count is read after adding one.
            var zero = Convert.ToInt64(Database.Scalar("SELECT Id FROM InspectorateSet WHERE Code = 0"));
            Database.Execute("INSERT INTO InspectorSet (Surname, Inspectorate_Id) VALUES (@p0, @p1)", "Сертификатов", zero);
            var inspectors = Convert.ToInt32(Database.Scalar("SELECT COUNT(*) FROM InspectorSet WHERE Inspectorate_Id = @p0", zero));
            Database.SetOption(68, "http://127.0.0.1:8731/SMEVService");
            // The extra hour keeps the gap above 13 whole days while the test runs, matching the
            // "через 13 дней" expected in the text.
            var certDate = DateTime.Now.AddDays(13).AddHours(1);
            const string answer = "INSERT INTO SmevServiceAnswerSet (Operation, Text) VALUES ('GetGisGmpInfo', @p0)";
            const string calls = "SELECT COUNT(*) FROM SmevServiceCallSet WHERE Operation = 'GetGisGmpInfo'";
            Database.Execute(answer, certDate.ToString("s"));
            // A last check date far in the past makes the check due on the first run.
            OptionManager.LastDateCheckCertDate = new DateTime(1900, 1, 1);
            OptionManager.Save();
            const string where = "Inspectorate_Id = @p0 AND NotificationType_Id = 3 AND Text = @p1";
            var text = $"Истекает срок действия ЭЦП через 13 дней. Дата окончания {certDate.ToShortDateString()}";
            var logger = NewLogger();

            Run(logger, "StartCheckCertDate");
            // Done when every inspector of that inspectorate has the warning and
            // LastDateCheckCertDate is today.
            Timers.WaitFor(() => Texts(where, zero, text).Length == inspectors && OptionManager.LastDateCheckCertDate.Value.Date == DateTime.Today);
            WaitIdle(logger, "checkCertDateInProgress");

            // A second answer is queued and the call count noted, so the test can wait until the
            // service has been called again.
            Database.Execute(answer, certDate.ToString("s"));
            var called = Convert.ToInt32(Database.Scalar(calls));
            Run(logger, "StartCheckCertDate");
            Timers.WaitFor(() => Convert.ToInt32(Database.Scalar(calls)) == called + 1);
            WaitIdle(logger, "checkCertDateInProgress");
            // Although the service was called once more, the notification count is unchanged: no
            // second warning within the window.
            Assert.Equal(inspectors, Texts(where, zero, text).Length);
        }
    }
}
