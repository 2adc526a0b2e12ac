using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using GTNExpertService.Tasks;
using IS.GTNExpert.Core.Data;
using IS.GTNExpert.Core.Data.Consts;
using IS.GTNExpert.DAL.Common;
using IS.GTNExpert.Platform.Core.Data;
using Xunit;

namespace GTNExpertService.Tests
{
    /// <summary>
    /// The SMEV3 jobs against the SMEV service stand-in (stubs/SmevService), which tests/run.sh starts on the address below.
    /// </summary>
    public class SmevServiceTests
    {
        /// <summary>
        /// Reaches the Logger's private and public instance members alike.
        /// </summary>
        private const BindingFlags Members = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        private static readonly Type LoggerType = typeof(Service1).GetNestedType("Logger", BindingFlags.NonPublic);

        private static object NewLogger()
        {
            // Region 77 and emptied answer, call, question and statement tables keep earlier
            // tests' rows out of the call lists and counts.
            Database.SetRegion(77, null);
            foreach (var table in new[] { "SmevServiceAnswerSet", "SmevServiceCallSet", "SMEVQuestionSet", "EPGUStatementStatusSet", "EPGUStatementViewSet" })
            {
                Database.Execute("DELETE FROM " + table);
            }
            Database.Execute("DELETE FROM WindowsGTNExpertServiceState WHERE Id IN (0, 6, 16, 192)");
            Database.SetOption(68, "http://127.0.0.1:8731/SMEVService");
            // The SMEV3 and StatusRequest state ids also serve as option ids, set to 0 here; tests
            // turn them on where needed.
            Database.SetOption(WindowsGTNExpertServiceStateConst.SMEV3, "0");
            Database.SetOption(WindowsGTNExpertServiceStateConst.StatusRequest, "0");
            Database.SetOption((long)RegionOptionId.DownloadPaymentByCharges, "0");
            OptionManager.Load();
            // All query periods become 1 and the EPGU, slots and automatic GIS GMP switches go
            // off. Save persists them before the static options are refilled and the Logger is
            // built.
            OptionManager.PeriodQuerySMEV3 = OptionManager.PeriodQueryEmptySMEV3 = OptionManager.PeriodQueryErrorSMEV3 = 1;
            OptionManager.PeriodQuerySMEV3StatusRequest = OptionManager.PeriodQueryEmptySMEV3StatusRequest = OptionManager.PeriodQueryErrorSMEV3StatusRequest = 1;
            OptionManager.EpguSmev3 = OptionManager.UseSlots = OptionManager.IsStartAutoQueryGisGmp = false;
            OptionManager.Save();
            typeof(Service1).GetMethod("FillStaticOptions", Members).Invoke(new Service1(), null);
            return Timers.NewLogger();
        }

        private static object Run(object logger, string method, params object[] args)
        {
            return LoggerType.GetMethod(method, Members).Invoke(logger, args);
        }

        private static object Field(object owner, string name)
        {
            return owner.GetType().GetField(name, Members).GetValue(owner);
        }

        private static UnitOfWork Uow()
        {
            // Each query method is given its own unit of work on the server connection string.
            return new UnitOfWork(ConnectionConsts.ConnectionStringServer);
        }

        private static long Question(string type, DateTime queryDate)
        {
            // Questions start unanswered; the query date decides whether they fall in the window a
            // query looks at.
            return Database.Insert("INSERT INTO SMEVQuestionSet (Type, QueryDate, IsGotResult) VALUES (@p0, @p1, 0)", type, queryDate);
        }

        private static bool IsGotResult(long questionId)
        {
            return Convert.ToBoolean(Database.Scalar("SELECT IsGotResult FROM SMEVQuestionSet WHERE Id = @p0", questionId));
        }

        private static void Feed(string operation, string name, string text, long? questionId = null, bool fault = false)
        {
            // Each row is one answer served for the operation, with name and question id optional.
            // With fault set, the text is expected back as an error, as the fault tests check.
            Database.Execute("INSERT INTO SmevServiceAnswerSet (Operation, Name, Text, Question_Id, Fault) VALUES (@p0, @p1, @p2, @p3, @p4)",
                operation, (object)name ?? DBNull.Value, text, (object)questionId ?? DBNull.Value, fault);
        }

        /// <summary>
        /// What the stand-in was asked, one "Operation(arguments)" a call.
        /// </summary>
        private static List<string> Calls()
        {
            var calls = new List<string>();
            using (var connection = new SqlConnection(Database.ConnectionString))
            using (var command = new SqlCommand("SELECT Operation, Arguments FROM SmevServiceCallSet ORDER BY Id", connection))
            {
                connection.Open();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // A null argument list still shows as empty parentheses, e.g.
                        // "GetVersion()".
                        calls.Add(reader.GetString(0) + "(" + (reader.IsDBNull(1) ? "" : reader.GetString(1)) + ")");
                    }
                }
            }
            return calls;
        }

        private static List<string> EventLogMessages()
        {
            // Reads every entry of the service's event log; tests take the count first and skip
            // that many to see only new messages.
            return new EventLog(EventLogConsts.Log).Entries.Cast<EventLogEntry>().Select(x => x.Message).ToList();
        }

        [Fact]
        public void Smev3AnswerForAPendingQuestionIsFetchedAndCountedByItsName()
        {
            var logger = NewLogger();
            // The hour-old question falls inside the window, and the fed answer carries its id.
            var question = Question(SMEVQuestionTypeConsts.MVDQuarySmev3, DateTime.Now.AddHours(-1));
            Feed("GetResponseSmev3", null, "Обработан ответ МВД", question);

            Run(logger, "QuerySmev3", Uow());

            // isISUNP=False marks the ordinary path, against True in the RNIP test.
            Assert.Equal(new[] { "GetResponseSmev3(incoming=False; inspectorId=; userId=; isISUNP=False)" }, Calls());
            Assert.True(IsGotResult(question));
            // Polled rather than read at once, as the test does not rely on the state being
            // written before QuerySmev3 returns.
            Timers.WaitFor(() => Database.State(WindowsGTNExpertServiceStateConst.SMEV3).Contains("Получен ответ."));
            // The answer is counted under the MVD question type, and the no-answer counter stays
            // 0.
            Assert.Contains("<MVDCountQueries>1</MVDCountQueries>", Database.State(WindowsGTNExpertServiceStateConst.SMEV3));
            Assert.Contains("<NoAnswewrSmev3>0</NoAnswewrSmev3>", Database.State(WindowsGTNExpertServiceStateConst.SMEV3));
        }

        [Fact]
        public void Smev3IsAskedOnlyForQuestionsOfItsWindowOrRecentEpguPackagesAndBacksOffWhenNothingComes()
        {
            var logger = NewLogger();
            // The three-day-old questions and the eight-day-old EPGU package are all outside the
            // window, so no call is made and the empty run counts as no answer.
            Question(SMEVQuestionTypeConsts.MVDQuarySmev3, DateTime.Now.AddDays(-3));
            Question(SMEVQuestionTypeConsts.GISGMPPaymentsAdministrativeSmev3, DateTime.Now.AddDays(-3));
            Database.Execute("INSERT INTO EPGUStatementStatusSet (PackageId, StatusChangeDate) VALUES (@p0, @p1)", "package-old", DateTime.Now.AddDays(-8));

            Run(logger, "QuerySmev3", Uow());
            Assert.Empty(Calls());
            Timers.WaitFor(() => Database.State(WindowsGTNExpertServiceStateConst.SMEV3).Contains("Нет ответа."));
            Assert.Contains("<NoAnswewrSmev3>1</NoAnswewrSmev3>", Database.State(WindowsGTNExpertServiceStateConst.SMEV3));

            // The two-day-old question brings one call; after every question is marked answered,
            // the six-day-old package brings the second.
            Question(SMEVQuestionTypeConsts.GISGMPPaymentsAdministrativeSmev3, DateTime.Now.AddDays(-2));
            Run(logger, "QuerySmev3", Uow());
            Database.Execute("UPDATE SMEVQuestionSet SET IsGotResult = 1");
            Database.Execute("INSERT INTO EPGUStatementStatusSet (PackageId, StatusChangeDate) VALUES (@p0, @p1)", "package-new", DateTime.Now.AddDays(-6));
            Run(logger, "QuerySmev3", Uow());

            Assert.Equal(2, Calls().Count);
            // Nothing was fed, so each of the three runs adds one no-answer, taking the counter
            // from 1 to 3.
            Timers.WaitFor(() => Database.State(WindowsGTNExpertServiceStateConst.SMEV3).Contains("<NoAnswewrSmev3>3</NoAnswewrSmev3>"));
        }

        [Fact]
        public void RnipAndUnpAnswersAreFetchedFromBehindTheLicence()
        {
            var logger = NewLogger();
            var question = Question(SMEVQuestionTypeConsts.GISGMPChargesSmev3, DateTime.Now);
            Feed("GetResponseSmev3", null, "Начисление принято", question);

            // Makes the same call with isISUNP=True and marks the charge question answered.
            Run(logger, "QueryISUNPSmev3", Uow());

            Assert.Equal(new[] { "GetResponseSmev3(incoming=False; inspectorId=; userId=; isISUNP=True)" }, Calls());
            Assert.True(IsGotResult(question));
        }

        [Fact]
        public void StatusRequestsRunOnTheirOwnFlagAndAreCountedInTheirOwnStateRow()
        {
            var logger = NewLogger();
            // Only the status-request switch is on, and the fed answer carries the Status name.
            Database.SetOption(WindowsGTNExpertServiceStateConst.StatusRequest, "1");
            Feed("GetStatusRequestSmev3", SMEVQuestionTypeConsts.Status, "Получен статус запроса");
            try
            {
                Run(logger, "StartGetStatusRequestSMEV3");
                Timers.WaitFor(() => Database.State(WindowsGTNExpertServiceStateConst.StatusRequest).Contains("Получен ответ."));
            }
            finally
            {
                // Stopping the logger's timers here keeps them from running into later tests.
                Timers.Stop(logger);
            }

            // Status requests pass no isISUNP argument.
            Assert.Equal("GetStatusRequestSmev3(incoming=False; inspectorId=; userId=)", Calls()[0]);
            Assert.Contains("<CountStatuses>1</CountStatuses>", Database.State(WindowsGTNExpertServiceStateConst.StatusRequest));
            // The SMEV3 row stays empty and only the statusRequest StatusQuery reports a status,
            // so status requests leave SMEV3 alone.
            Assert.Equal("", Database.State(WindowsGTNExpertServiceStateConst.SMEV3));
            Assert.True(((StatusQuery)Field(logger, "statusRequest")).Status);
            Assert.False(((StatusQuery)Field(logger, "smev3")).Status);
        }

        [Fact]
        public void EpguApplicationsThroughSmev3KeepTheirPeriodsAndAreCheckedByServiceGroupFromBehindTheLicence()
        {
            var logger = NewLogger();
            // Options 246, 247 and 248 are 1, 2 and 3, and show up in the EPGU state as the query,
            // empty and error periods.
            Database.SetOption(246, "1");
            Database.SetOption(247, "2");
            Database.SetOption(248, "3");
            Database.SetOption((long)RegionOptionId.StartAutoQuerySMEV3, "1");
            OptionManager.EpguSmev3 = true;
            OptionManager.Save();
            Feed("GetRequestSmev3", "pgu-1", "Создано заявление. Номер pgu-1");
            try
            {
                Run(logger, "StartGetEpguSmev3");
                Timers.WaitFor(() => Database.State(WindowsGTNExpertServiceStateConst.EpguSmev3).Contains("<CreatedStatements>1</CreatedStatements>"));
            }
            finally
            {
                Timers.Stop(logger);
                Database.SetOption((long)RegionOptionId.StartAutoQuerySMEV3, "0");
            }

            // GetVersion is asked before the first GetRequestSmev3.
            Assert.Equal(new[] { "GetVersion()", "GetRequestSmev3(inspectorId=)" }, Calls().Take(2));
            var state = Database.State(WindowsGTNExpertServiceStateConst.EpguSmev3);
            Assert.Contains("<PeriodQueryEpguSmev3>1</PeriodQueryEpguSmev3><PeriodEmpty>2</PeriodEmpty><PeriodError>3</PeriodError>", state);

            // The inspectorate option is set to 0, matching the inspectorate of the two view rows
            // inserted next.
            LoggerType.GetProperty("InspectorateAutoId").SetValue(logger, new RegionOption { ValueData = "0" });
            Database.Execute("INSERT INTO EPGUStatementViewSet (PguId, Inspectorate, ServiceGroup) VALUES ('pgu-1', 0, 1), ('pgu-4', 0, 4)");
            var logged = EventLogMessages().Count;
            // Each StartAutoCheck finds its statement by PGU id. Across the two service groups,
            // one registration check and one certificate check are logged.
            Run(logger, "StartAutoCheck", "pgu-1");
            Run(logger, "StartAutoCheck", "pgu-4");
            var messages = EventLogMessages().Skip(logged).ToList();
            Assert.Single(messages, x => x.StartsWith("CheckRegistrationEPGU: "));
            Assert.Single(messages, x => x.StartsWith("CheckCertificateEPGU: "));
        }

        [Fact]
        public void SmevServiceStateAsksForBothStatusesEvenWhenTheFirstFails()
        {
            var logger = NewLogger();
            // The first status call faults, yet the second must still be made.
            Feed("GetStatusMQ", null, "Очередь MQ недоступна", fault: true);

            var logged = EventLogMessages().Count;

            Run(logger, "GetStatusSmevService");

            Assert.Equal(new[] { "GetStatusMQ()", "SetRegisteredStatus()" }, Calls());
            // Exactly one GetStatusSmevService entry is logged, and it carries the fault text.
            var message = Assert.Single(EventLogMessages().Skip(logged), x => x.StartsWith("GetStatusSmevService: "));
            Assert.Contains("Очередь MQ недоступна", message);
        }

        [Fact]
        public void RSmevRequestTaskAsksForTheRequestAndKeepsItsError()
        {
            // The returned logger is unused; only the resets and options NewLogger writes matter
            // to the task.
            NewLogger();
            Feed("GetRequestRSmev3", "transaction-1", "Получен запрос R-СМЭВ");
            Feed("GetRequestRSmev3", null, "Сервис R-СМЭВ недоступен", fault: true);
            var task = new RSmevRequestTask("BasicHttpBinding_ISMEVService");

            task.Execute();
            Assert.Equal(new[] { "GetRequestRSmev3(inspectorId=)" }, Calls());

            // The second Execute receives the fed fault, and its error text is kept in state row
            // 0.
            task.Execute();
            Assert.Equal(2, Calls().Count);
            Assert.Contains("Ошибка в задаче RSmevRequest!", Database.State(0));
            Assert.Contains("Сервис R-СМЭВ недоступен", Database.State(0));
        }

        [Fact]
        public void CatchUpLoopRunsSmev3AndEpguSmev3WhileTheirTimersHaveNot()
        {
            var logger = NewLogger();
            Database.SetOption((long)RegionOptionId.StartAutoQuerySMEV3, "1");
            OptionManager.EpguSmev3 = true;
            OptionManager.Save();
            var question = Question(SMEVQuestionTypeConsts.FNSULQuarySmev3, DateTime.Now);
            Feed("GetResponseSmev3", null, "Выписка ЕГРЮЛ получена", question);
            Feed("GetRequestSmev3", "pgu-2", "Отмена заявления. Номер pgu-2");
            try
            {
                // CheckStatusQuery runs SMEV3 and EPGU SMEV3 itself; the wait on
                // CanceledStatements shows the pgu-2 cancellation was handled.
                Run(logger, "CheckStatusQuery");
                Timers.WaitFor(() => ((SMEV3EPGUStatistics)Field(logger, "smev3EPGUStatistics")).CanceledStatements == 1);
            }
            finally
            {
                Timers.Stop(logger);
                Database.SetOption((long)RegionOptionId.StartAutoQuerySMEV3, "0");
            }

            // The FNS question's answer is fetched in the same pass and counted under its type.
            Assert.True(IsGotResult(question));
            Timers.WaitFor(() => Database.State(WindowsGTNExpertServiceStateConst.SMEV3).Contains("<FNSULCountQueries>1</FNSULCountQueries>"));
            Assert.Contains("GetRequestSmev3(inspectorId=)", Calls());
        }
    }
}
