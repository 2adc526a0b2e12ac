/*
 * Tests the GIS GMP jobs of the service's Logger: payments and quittances by period, the wait on
 * pending SMEV 3 auto requests, payments for open charges, and sending charges. NewLogger takes
 * the SMEV version for option 221 and empties the charge, payment, quittance, question, call and
 * answer tables. It also resets the window and switch options, sets every GIS GMP period to 1 with
 * the auto switches off, and saves. Tests seed payment, quittance and answer rows for the SMEV
 * stub and assert on the calls logged in SmevServiceCallSet.
 */
using System;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using IS.GTNExpert.Core.Data;
using IS.GTNExpert.Core.Data.Consts;
using Xunit;

namespace GTNExpertService.Tests
{
    /// <summary>
    /// The GIS GMP jobs against the SMEV service stand-in (stubs/SmevService): payments and quittances by period, payments by
    /// charges, sending charges.
    /// </summary>
    public class GisGmpTests
    {
        private const BindingFlags Members = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        private static readonly Type LoggerType = typeof(Service1).GetNestedType("Logger", BindingFlags.NonPublic);

        private static object NewLogger(string version)
        {
            Database.SetRegion(77, null);
            foreach (var table in new[] { "SmevServiceAnswerSet", "SmevServiceCallSet", "SmevServicePaymentSet", "SmevServiceQuittanceSet", "SMEVQuestionSet",
                         "GISGMPChargeSet", "GISGMPPaymentSet", "GISGMPQuittanceSet", "EPGUStatementStatusSet", "EPGUStatementViewSet" })
            {
                Database.Execute("DELETE FROM " + table);
            }
            Database.Execute("DELETE FROM WindowsGTNExpertServiceState WHERE Id IN (4, 5, 12)");
            Database.SetOption(68, "http://127.0.0.1:8731/SMEVService");
            // The tests pass "1.16" or "2.0"; the SMEV 3 waiting test uses "2.0".
            Database.SetOption(221, version);
            Database.SetOption(207, "1");
            // Options 103 and 104 start empty, and the first test waits until the run fills 104.
            Database.SetOption(103, "");
            Database.SetOption(104, "");
            foreach (var id in new long[] { 161, 192, 202, 203, 284, WindowsGTNExpertServiceStateConst.SMEV3 })
            {
                Database.SetOption(id, "0");
            }
            OptionManager.Load();
            // Periods of 1 keep the timers short enough for WaitFor. The auto switches start off,
            // and the tests that need them set them and reset them in finally.
            OptionManager.PeriodQueryGISGMP = OptionManager.PeriodQueryErrorGISGMP = OptionManager.PeriodQueryBackGISGMP = 1;
            OptionManager.PeriodQueryGisGmpCharges = 1;
            OptionManager.IsStartAutoQueryGisGmp = OptionManager.IsStartGisGmpChargeSender = false;
            OptionManager.EpguSmev3 = OptionManager.UseSlots = false;
            OptionManager.Save();
            typeof(Service1).GetMethod("FillStaticOptions", Members).Invoke(new Service1(), null);
            return Timers.NewLogger();
        }

        private static long Charge(string uin, string pguId, bool? isFromPgu, DateTime billDate, bool isSended = false, string changeStatusText = "")
        {
            // Every charge has amount 500. A null isFromPgu is stored as SQL NULL, and the tests
            // vary isSended and changeStatusText to decide which charges are picked up.
            return Database.Insert("INSERT INTO GISGMPChargeSet (PguId, BillSupplierBillID, BillDate, TotalAmount, ChangeStatusText, IsFromPgu, IsSended) VALUES (@p0, @p1, @p2, 500, @p3, @p4, @p5)",
                pguId, uin, billDate, changeStatusText, (object)isFromPgu ?? DBNull.Value, isSended);
        }

        private static void Payment(string paymentId, string uin, decimal amount, DateTime date)
        {
            // The UIN in PaymentTypeSupplierBillID links the payment to the charge with the same
            // BillSupplierBillID in the assertions below.
            Database.Execute("INSERT INTO SmevServicePaymentSet (PaymentId, PaymentTypeSupplierBillID, Amount, PaymentDate) VALUES (@p0, @p1, @p2, @p3)", paymentId, uin, amount, date);
        }

        private static List<string> Calls(string operation)
        {
            // Arguments text of each logged call of one operation, in call order, as "name=value;
            // ..." pairs.
            return Database.Rows("SELECT Arguments FROM SmevServiceCallSet WHERE Operation = @p0 ORDER BY Id", operation);
        }

        private static string Option(long id)
        {
            // A missing option row gives an empty string.
            return Convert.ToString(Database.Scalar("SELECT ValueData FROM RegionOptionSet WHERE Id = @p0", id));
        }

        [Fact]
        public void PaymentsAndQuittancesOfEachWindowAreStoredAndLinkedAndTheWindowMovesOn()
        {
            var logger = NewLogger("1.16");
            var now = DateTime.Now;
            // Option 79 is the window start, 90 minutes ago, and option 80 its length, 60 minutes.
            // So the first request covers -90 to -30 minutes and the next starts at -30, as
            // payments[0] and payments[1] assert.
            Database.SetOption(79, now.AddMinutes(-90).ToString());
            Database.SetOption(80, "60");
            var charge = Charge("UIN-1", "pgu-1", true, now.AddDays(-1), true);
            // P-1 falls in the first window and fully pays UIN-1. P-2 falls in the second and
            // matches no charge. P-0 lies before the window, so only P-1 and P-2 are stored, with
            // only P-1 linked.
            Payment("P-1", "UIN-1", 500, now.AddMinutes(-80));
            Payment("P-2", "UIN-X", 100, now.AddMinutes(-20));
            Payment("P-0", "UIN-1", 100, now.AddMinutes(-120));
            Database.Execute("INSERT INTO SmevServiceQuittanceSet (SupplierBillID, PaymentId, Status, CreationDate) VALUES ('UIN-1', 'P-1', '1', @p0)", now.AddMinutes(-70));
            OptionManager.IsStartAutoQueryGisGmp = true;
            OptionManager.Save();
            try
            {
                LoggerType.GetMethod("GetPaymentDocumentGISGMP", Members).Invoke(logger, null);
                // Two quittance requests and a filled option 104 mark two processed windows.
                Timers.WaitFor(() => Calls("RequestQuittancesByPeriod").Count >= 2 && Option(104) != "");
            }
            finally
            {
                Timers.Stop(logger);
                OptionManager.IsStartAutoQueryGisGmp = false;
                OptionManager.Save();
            }

            var payments = Calls("RequestPaymentsByPeriod");
            Assert.Equal($"dateFrom={now.AddMinutes(-90):s}; dateTo={now.AddMinutes(-30):s}; isAuto=True", payments[0]);
            Assert.StartsWith($"dateFrom={now.AddMinutes(-30):s}; ", payments[1]);
            Assert.Equal(new[] { "P-1|" + charge, "P-2|" }, Database.Rows("SELECT PaymentId, GISGMPCharge_Id FROM GISGMPPaymentSet ORDER BY PaymentId"));
            Assert.Equal(new[] { "True" }, Database.Rows("SELECT IsPaid FROM GISGMPChargeSet"));
            Assert.Equal(new[] { "UIN-1|P-1|1" }, Database.Rows("SELECT SupplierBillID, PaymentId, Status FROM GISGMPQuittanceSet"));
            // The window start is expected about an hour back, between an hour before the test
            // began and an hour before this check.
            Assert.InRange(DateTime.Parse(Option(79)), now.AddHours(-1).AddSeconds(-1), DateTime.Now.AddHours(-1));
            Assert.Contains("<PaymentCountQueries>", Database.State(WindowsGTNExpertServiceStateConst.GisGmp));
        }

        [Fact]
        public void SmevThreeVersionWaitsWithoutSpinningForThePendingAutoRequestsThenDropsThemAndAsks()
        {
            var logger = NewLogger("2.0");
            Database.SetOption(79, DateTime.Now.AddMinutes(-30).ToString());
            Database.SetOption(80, "60");
            Database.SetOption(103, "");
            // A pending auto SMEV 3 payments question holds the run. LastDate is sampled 15 times
            // over about 1.5 s while it waits.
            var question = Database.Insert("INSERT INTO SMEVQuestionSet (Type, QueryDate, IsGotResult) VALUES (@p0, @p1, 0)", SMEVQuestionTypeConsts.GISGMPPaymentsAutoSmev3, DateTime.Now);
            var statistics = (GISGPMStatistica)LoggerType.GetField("_GISGMPQueryStatistic", Members).GetValue(logger);
            var run = new Thread(() => LoggerType.GetMethod("QueryGisGmp").Invoke(logger, null));
            run.Start();

            var passes = new HashSet<DateTime?>();
            for (var i = 0; i < 15; i++)
            {
                passes.Add(statistics.LastDate);
                Thread.Sleep(100);
            }
            // At most four distinct LastDate values in that time shows the run is not looping
            // quickly while waiting, and no payments request goes out.
            Assert.InRange(passes.Count, 1, 4);
            Assert.Empty(Calls("RequestPaymentsByPeriod"));

            // Marking the question answered lets the run finish within 20 s; it then makes one
            // request and deletes the question row.
            Database.Execute("UPDATE SMEVQuestionSet SET IsGotResult = 1, ResultText = 'Платежи получены' WHERE Id = @p0", question);
            Assert.True(run.Join(20000));
            Assert.Single(Calls("RequestPaymentsByPeriod"));
            Assert.Empty(Database.Rows("SELECT Id FROM SMEVQuestionSet"));
        }

        [Fact]
        public void PaymentsOfTheOpenChargesOfTheLastDaysAreStoredOnTheirTimer()
        {
            var logger = NewLogger("1.16");
            Database.SetOption(203, "1");
            Database.SetOption(204, "5");
            Database.SetOption(205, "10");
            // P-3 pays the sent charge UIN-2 two days ago, P-4 pays the unsent UIN-3, and P-5 pays
            // UIN-2 eleven days ago. Only P-3 is expected stored and linked, and only UIN-2 marked
            // paid.
            var charge = Charge("UIN-2", "pgu-2", true, DateTime.Now.AddDays(-3), true);
            Charge("UIN-3", "pgu-3", true, DateTime.Now.AddDays(-3));
            Payment("P-3", "UIN-2", 500, DateTime.Now.AddDays(-2));
            Payment("P-4", "UIN-3", 500, DateTime.Now.AddDays(-2));
            Payment("P-5", "UIN-2", 500, DateTime.Now.AddDays(-11));
            try
            {
                // LoadSettingBase is public and starts this timer; the state row must report
                // exactly one payment.
                LoggerType.GetMethod("LoadSettingBase").Invoke(logger, null);
                Timers.WaitFor(() => Database.State(WindowsGTNExpertServiceStateConst.PaymentForCharges).Contains("Получено платежей: 1."));
            }
            finally
            {
                Timers.Stop(logger);
            }

            // This timer's requests carry isAuto=False, unlike the period job's isAuto=True.
            Assert.Contains("isAuto=False", Calls("RequestPaymentsByPeriod")[0]);
            Assert.Equal(new[] { "P-3|" + charge }, Database.Rows("SELECT PaymentId, GISGMPCharge_Id FROM GISGMPPaymentSet"));
            Assert.Equal(new[] { "UIN-2|True", "UIN-3|False" }, Database.Rows("SELECT BillSupplierBillID, IsPaid FROM GISGMPChargeSet ORDER BY Id"));
        }

        [Fact]
        public void CatchUpLoopQueriesPaymentsByChargesAndAsksNothingWithoutOpenCharges()
        {
            var logger = NewLogger("1.16");
            // Option 203 is on and no charges are seeded, so the state must report no unpaid
            // charges and no payments request may be made.
            Database.SetOption(203, "1");
            try
            {
                LoggerType.GetMethod("CheckStatusQuery", Members).Invoke(logger, null);
                Timers.WaitFor(() => Database.State(WindowsGTNExpertServiceStateConst.PaymentForCharges).Contains("Нет неоплаченных начислений."));
            }
            finally
            {
                Timers.Stop(logger);
            }
            Assert.Empty(Calls("RequestPaymentsByPeriod"));
        }

        [Fact]
        public void UnsentChargesOfTheLastDaysAreSentCountedAndTheirOpenApplicationsWaitForPayment()
        {
            var logger = NewLogger("2.0");
            // With option 371 at 7, UIN-OLD from eight days ago stays unsent while the two recent
            // charges are sent.
            Database.SetOption(371, "7");
            Database.Execute("INSERT INTO EPGUStatementViewSet (PguId, Inspectorate, ServiceGroup) VALUES ('pgu-a', 0, 1), ('pgu-b', 0, 1)");
            // Both applications are open. After the charges are accepted, only pgu-a is expected
            // at status 8; pgu-b, at status 3, is not.
            Database.Execute("INSERT INTO EPGUStatementStatusSet (PguId, Status, StatusChangeDate) VALUES ('pgu-a', 2, @p0), ('pgu-b', 3, @p0)", DateTime.Now.AddDays(-1));
            var a = Charge("UIN-A", "pgu-a", true, DateTime.Now.AddDays(-1));
            Charge("UIN-B", "pgu-b", false, DateTime.Now);
            Charge("UIN-OLD", "pgu-a", true, DateTime.Now.AddDays(-8));
            OptionManager.IsStartGisGmpChargeSender = true;
            OptionManager.Save();
            string state;
            try
            {
                LoggerType.GetMethod("StartSendGisGmpCharges").Invoke(logger, null);
                // The period drops to 0 after the timer starts, and the test waits until the state
                // shows both charges sent.
                OptionManager.PeriodQueryGisGmpCharges = 0;
                OptionManager.Save();
                Timers.WaitFor(() => Database.State(WindowsGTNExpertServiceStateConst.GisGmpCharges).Contains("Отправлено 2 из 2."));
                state = Database.State(WindowsGTNExpertServiceStateConst.GisGmpCharges);
            }
            finally
            {
                Timers.Stop(logger);
                OptionManager.IsStartGisGmpChargeSender = false;
                OptionManager.Save();
            }

            Assert.Equal($"chargeId={a}; supplierBillId=UIN-A; pguId=pgu-a; totalAmount=500.00", Calls("SendCharge")[0]);
            Assert.Equal(new[] { "UIN-A|True|Начисление принято", "UIN-B|True|Начисление принято", "UIN-OLD|False|" },
                Database.Rows("SELECT BillSupplierBillID, IsSended, ChangeStatusText FROM GISGMPChargeSet ORDER BY Id"));
            Assert.Equal(new[] { "pgu-a|8" }, Database.Rows("SELECT PguId, Status FROM EPGUStatementStatusSet WHERE Status = 8"));
            // Traced counts: two sent, none failed, one from EPGU (UIN-A, IsFromPgu true) and one
            // other (UIN-B).
            Assert.Contains("<TotalCount>2</TotalCount><TotalErrorCount>0</TotalErrorCount><CountCharge>1</CountCharge><CountChargeFromEPGU>1</CountChargeFromEPGU>", state);
        }

        [Fact]
        public void ARefusedChargeIsCountedAsAnErrorAndAChargeInProcessingIsNotSent()
        {
            var logger = NewLogger("2.0");
            Database.Execute("DELETE FROM RegionOptionSet WHERE Id = 371");
            Charge("UIN-E", "pgu-e", false, DateTime.Now);
            // UIN-P has a change in processing and must not be sent. The queued fault answer makes
            // the one SendCharge, for UIN-E, fail.
            Charge("UIN-P", "pgu-p", true, DateTime.Now, false, "Изменение в обработке");
            Database.Execute("INSERT INTO SmevServiceAnswerSet (Operation, Text, Fault) VALUES ('SendCharge', 'Начисление с таким УИН уже есть', 1)");
            OptionManager.PeriodQueryGisGmpCharges = 0;
            // The second parameter is by-reference, so Invoke writes the error text back into
            // args[1]; that is why the array is kept in a variable.
            var args = new object[] { new IS.GTNExpert.DAL.Common.UnitOfWork(ConnectionConsts.ConnectionStringServer), null };

            LoggerType.GetMethod("SendGisGmpCharges").Invoke(logger, args);

            Assert.StartsWith("Ошибка при отправке начисления UIN-E: ", (string)args[1]);
            var state = Database.State(WindowsGTNExpertServiceStateConst.GisGmpCharges);
            Assert.Single(Calls("SendCharge"));
            Assert.Contains("<TotalCount>0</TotalCount><TotalErrorCount>1</TotalErrorCount><CountCharge>0</CountCharge><CountChargeFromEPGU>0</CountChargeFromEPGU><ErrorCountCharge>1</ErrorCountCharge>", state);
            Assert.Contains("Начисление с таким УИН уже есть", state);
            // Neither charge is marked sent: the refused one stays False, as does the one in
            // processing.
            Assert.Equal(new[] { "False", "False" }, Database.Rows("SELECT IsSended FROM GISGMPChargeSet"));
        }
    }
}
