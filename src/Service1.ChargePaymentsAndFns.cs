/*
 * Two periodic jobs of the service's Logger. QueryPaymentByCharges asks the SMEV service for all
 * payments in a recent period and keeps those whose supplier bill ID belongs to an unpaid charge.
 * It saves each in a UnitOfWork of its own and checks it against its charge, reporting through the
 * result text and, on failure, also through paymentByChargesStatistics and the event log. SendFns
 * loads files through ImnsLoader, sends and records them one by one, then moves the next FNS send
 * date a day ahead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using IS.GTNExpert.Core.Data;
using IS.GTNExpert.Core.Data.Consts;
using IS.GTNExpert.DAL.Common;
using IS.GTNExpert.DAL.Common.SMEVServiceReference;
using IS.GTNExpert.DAL.GISGMP;
using IS.GTNExpert.DAL.SMEV;

namespace GTNExpertService
{
    public partial class Service1 : ServiceBase
    {
        private partial class Logger
        {
            /// <summary>
            /// Запрашивает платежи по отправленным и не оплаченным начислениям за последние periodQueryLoadPaymentForCharges дней,
            /// сохраняет их и привязывает к начислениям.
            /// </summary>
            private void QueryPaymentByCharges(UnitOfWork unitOfWork, out string result)
            {
                // Cleared first so Error reflects only this run, while TotalErrorCount keeps
                // counting.
                paymentByChargesStatistics.Error = null;
                try
                {
                    List<GISGMPCharge> charges = new GISGMPChargeDAO(unitOfWork).GetNotPaid();
                    if (charges.Count == 0)
                    {
                        result = "Нет неоплаченных начислений.";
                        return;
                    }

                    DateTime toDateQuery = DateTime.Now;
                    // E.g. with periodQueryLoadPaymentForCharges 10 the window runs from 10 days
                    // before now up to now.
                    DateTime fromDateQuery = toDateQuery.AddDays(-periodQueryLoadPaymentForCharges);
                    // Region option 68's ValueData goes to the SMEV client; a missing option
                    // throws, which the catch below reports.
                    var regionOptionSMEV3 = new RegionOptionDAO(unitOfWork).Get(68);
                    SMEVServiceClient proxyClient = new SMEVServiceClient($@"{_nameEndPoint}", regionOptionSMEV3.ValueData);
                    List<GISGMPPayment> response = proxyClient.RequestPaymentsByPeriod(fromDateQuery, toDateQuery, null, false).ToList();
                    proxyClient.Close();

                    // Payments for bills outside the unpaid set are ignored.
                    HashSet<string> uins = new HashSet<string>(charges.Select(x => x.BillSupplierBillID));
                    int countPayments = 0;
                    foreach (GISGMPPayment payment in response.Where(x => uins.Contains(x.PaymentTypeSupplierBillID)))
                    {
                        // Each payment is saved in its own unit before the check, so payments
                        // saved earlier stay even if a later one throws and ends the loop.
                        using (UnitOfWork unitOfWorkForPayment = new UnitOfWork(false))
                        {
                            GISGMPPayment gisgmpPayment = new GISGMPPaymentDAO(unitOfWorkForPayment).CreateGISGMPPayment(unitOfWorkForPayment, payment);
                            unitOfWorkForPayment.SaveChanges();

                            CheckResult checkResult = new CheckResult();
                            // The charge is looked up again by the saved payment's bill ID within
                            // the same unit as the payment.
                            var gisgmpCharge = new GISGMPChargeDAO(unitOfWorkForPayment).GetByUIN(gisgmpPayment.PaymentTypeSupplierBillID);
                            new GISGMPPaymentDAO(unitOfWorkForPayment).CheckLoadPaymentByPeriod(gisgmpCharge, gisgmpPayment, ref checkResult);
                            countPayments++;
                        }
                    }
                    result = $"Выполнен запрос платежей по {charges.Count} начислениям за {periodQueryLoadPaymentForCharges} дн. Получено платежей: {countPayments}.";
                }
                catch (Exception ex)
                {
                    string error = $@"QueryPaymentByCharges: {Helper.GetFullMessage(ex)}";
                    paymentByChargesStatistics.TotalErrorCount += 1;
                    paymentByChargesStatistics.Error = error;
                    eventLog1.WriteEntry(error, EventLogEntryType.Error, WindowsGTNExpertServiceStateConst.PaymentForCharges);
                    result = "Ошибка при запросе платежей по начислениям!";
                }
            }

            /// <summary>
            /// Передача сведений в ФНС СМЭВ 3
            /// </summary>
            private void SendFns()
            {
                ImnsLoader imnsLoader = GetImnsLoader(out long? inspectorId);
                using (UnitOfWork uow = new UnitOfWork(ConnectionConsts.ConnectionStringServer))
                {
                    List<string> fileNames = imnsLoader.Load(uow, inspectorId);
                    foreach (string fileName in fileNames)
                        UpdateAfterSend(fileName, imnsLoader.Send(fileName, uow), uow);

                    // Reached only when loading and sending finish without an exception, since
                    // SendFns catches nothing.
                    OptionManager.NextDateSendFNS = DateTime.Now.AddDays(1);
                    OptionManager.Save();
                    WriteStateFns($"Выполнено! Передано файлов: {fileNames.Count}");
                }
            }
        }
    }
}
