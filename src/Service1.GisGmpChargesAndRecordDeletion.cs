/*
 * Runs three pieces of background work for the service and reports progress through statistics
 * objects that are serialized and written to the database. SendGisGmpCharges sends unsent charges
 * through an SMEV agent one at a time. It updates gisgmpChargesStatistics after every charge and
 * then blocks for most of the query period. FormationDeleteRecords loops on a worker thread,
 * collects deleted record views by category and marks them for sending, coordinating with the
 * loader through its isDeleteCertificate, isEndDelete and countCertificateDelete fields.
 * StartSendMailRPGU, for one region code only, starts a repeating timer whose callback reloads
 * mail options, checks them and calls SendMailRPGU.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using Hangfire;
using Hangfire.Logging.LogProviders;
using IS.GTNExpert;
using IS.GTNExpert.Core.Configuration;
using IS.GTNExpert.Core.Data;
using IS.GTNExpert.Core.Data.Consts;
using IS.GTNExpert.DAL.Attraction;
using IS.GTNExpert.DAL.Common;
using IS.GTNExpert.DAL.Common.USMT;
using IS.GTNExpert.DAL.EPGU;
using IS.GTNExpert.DAL.GISGMP;
using IS.GTNExpert.DAL.SMEV;
using IS.GTNExpert.Platform.BLL;
using IS.GTNExpert.Platform.Common;
using IS.GTNExpert.Platform.Common.Delegates;
using IS.GTNExpert.Platform.Core.Data;
using IS.GTNExpert.Platform.Core.Data.Consts;
using IS.GTNExpert.Platform.DAL;
using IS.GTNExpert.Platform.DAL.Common;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using Serilog;

namespace GTNExpertService
{
    public partial class Service1 : ServiceBase
    {
        private partial class Logger
        {
            /// <summary>
            /// Resets the charge statistics, persists the "sending" state, reads the options,
            /// checks the SMEV service version, then sends each charge. Per-charge failures are
            /// collected into resultText, which is also the caller's output. A failed version check
            /// throws before resultText gets any text, and the statistics are left in the "sending"
            /// state written at the start.
            /// </summary>
            public void SendGisGmpCharges(UnitOfWork uow, out string resultText)
            {
                // Clearing Error matters because both the per-charge state text and the final
                // state pick their wording by whether Error is empty. A leftover error from an
                // earlier run would otherwise add "с ошибкой" to a run without failures.
                this.gisgmpChargesStatistics.Error = string.Empty;
                this.gisgmpChargesStatistics.State = "Идёт отправка начислений...";
                this.gisgmpChargesStatistics.LastDate = DateTime.Now;
                Helper.WriteTextToBase(Helper.Serialize(this.gisgmpChargesStatistics), WindowsGTNExpertServiceStateConst.GisGmpCharges, this.eventLog1, null, null);
                RegionOptionDAO dao = new RegionOptionDAO(uow);
                // Option 371 supplies the day count passed to GetFromPguNotSended. A missing
                // option (null through ?.) or text that does not parse as an integer both fall
                // back to 7.
                string valueData = dao.Get(371L)?.ValueData;
                GISGMPChargeDAO chargeDao = new GISGMPChargeDAO(uow);
                int days;
                if (!int.TryParse(valueData, out days))
                {
                    days = 7;
                }
                // Fetched once, so list.Count is the fixed total shown in every progress message,
                // as in "Отправлено 3 из 12".
                List<GISGMPCharge> list = chargeDao.GetFromPguNotSended(days);
                string gisGmpVersionSMEV = dao.Get(221).ValueData;
                resultText = string.Empty;
                // The version check runs once, before the loop, so a failure stops the whole run
                // rather than being counted against each charge.
                SMEVAgent agent = new SMEVAgent(false);
                SMEVQuestion answer = new SMEVQuestion();
                if (!agent.CheckServiceVersion(ref answer))
                {
                    throw new ApplicationException(answer.ResultText);
                }
                if (list.Count > 0)
                {
                    int sentCount = 0;
                    int errorCount = 0;
                    foreach (GISGMPCharge charge in list)
                    {
                        try
                        {
                            // If neither AddCharge branch below runs, isSent stays null. The
                            // charge is then counted as neither sent nor failed, no state is
                            // written, and there is no pause.
                            bool? isSent = null;
                            // A fresh BLL is built for every charge. It finds the EPGU application
                            // by the charge's PguId and checks whether that application is in an
                            // end status for the current region.
                            IS.GTNExpert.BLL.EPGU.EPGUStatementViewBLL statementViewBll = new IS.GTNExpert.BLL.EPGU.EPGUStatementViewBLL(Current.UserRights, uow);
                            EPGUStatementView statementView = statementViewBll.GetByPguId(charge.PguId);
                            bool isEndStatus = statementViewBll.CheckEndStatus(statementView, Current.RegionCode, false);
                            // Which AddCharge path runs depends on the SMEV version string read
                            // from option 221. In the other path a charge whose ChangeStatusText
                            // contains "в обработке" is not sent.
                            if (IS.Core.Data.GISGMPHelper.CheckVersionGisGmpFromVersionSmev(gisGmpVersionSMEV, true, false, false))
                            {
                                // When the application has reached its end status (isEndStatus is
                                // true), no callback is passed, so the application is not moved to
                                // the waiting-for-payment status.
                                isSent = agent.AddCharge(charge, isEndStatus ? null : new CreateEpguStatus8WithSend(GISGMPChargeDAO.SetStatusWaitForPayment));
                            }
                            else if (!charge.ChangeStatusText.Contains("в обработке"))
                            {
                                isSent = agent.AddCharge(charge, isEndStatus ? null : new CreateEpguStatus8WithSend(GISGMPChargeDAO.SetStatusWaitForPayment));
                            }
                            // Counters and the progress state are updated only when isSent holds
                            // true.
                            if ((isSent.HasValue && isSent.Value))
                            {
                                sentCount++;
                                // A null IsFromPgu is counted like false. Only an explicit true
                                // goes to the EPGU counter, and TotalCount rises in every case.
                                if (charge.IsFromPgu.HasValue)
                                {
                                    if (charge.IsFromPgu.Value)
                                    {
                                        this.gisgmpChargesStatistics.CountChargeFromEPGU++;
                                    }
                                    else
                                    {
                                        this.gisgmpChargesStatistics.CountCharge++;
                                    }
                                }
                                else
                                {
                                    this.gisgmpChargesStatistics.CountCharge++;
                                }
                                this.gisgmpChargesStatistics.TotalCount++;
                                // The error count is shown only once Error holds text, which in
                                // this run happens after the first failed charge.
                                if (!string.IsNullOrWhiteSpace(this.gisgmpChargesStatistics.Error))
                                {
                                    this.gisgmpChargesStatistics.State = string.Format("Идёт отправка начислений. Отправлено {0} из {1}. {2} с ошибкой", sentCount, list.Count, errorCount);
                                }
                                else
                                {
                                    this.gisgmpChargesStatistics.State = string.Format("Идёт отправка начислений. Отправлено {0} из {1}.", sentCount, list.Count);
                                }
                                Helper.WriteTextToBase(Helper.Serialize(this.gisgmpChargesStatistics), WindowsGTNExpertServiceStateConst.GisGmpCharges, this.eventLog1, null, null);
                                // Every charge that is sent or fails is followed by a 5-second
                                // pause, so a run in which 10 charges are sent or fail takes at
                                // least 50 seconds.
                                Thread.Sleep(5000);
                            }
                        }
                        catch (Exception exception)
                        {
                            // An exception from one charge is counted, logged and recorded, and
                            // the loop moves on to the next charge. One bad charge never stops the
                            // rest.
                            errorCount++;
                            if (charge.IsFromPgu.HasValue)
                            {
                                if (charge.IsFromPgu.Value)
                                {
                                    this.gisgmpChargesStatistics.ErrorCountChargeFromEPGU++;
                                }
                                else
                                {
                                    this.gisgmpChargesStatistics.ErrorCountCharge++;
                                }
                            }
                            else
                            {
                                this.gisgmpChargesStatistics.ErrorCountCharge++;
                            }
                            this.gisgmpChargesStatistics.TotalErrorCount++;
                            // Adds one line per failed charge, holding its BillSupplierBillID and
                            // the full exception message. The accumulated text becomes both the
                            // out value and, possibly shortened, the statistics' Error.
                            resultText = string.Concat(new object[] { resultText, "Ошибка при отправке начисления ", charge.BillSupplierBillID, ": ", Helper.GetFullMessage(exception), "." }) + Environment.NewLine;
                            this.eventLog1.WriteEntry("StatisticGisGmpCharges: " + Helper.GetFullMessage(exception) + " charge.BillSupplierBillID :" + charge.BillSupplierBillID, EventLogEntryType.Error, WindowsGTNExpertServiceStateConst.GisGmpCharges);
                            if (!string.IsNullOrWhiteSpace(this.gisgmpChargesStatistics.Error))
                            {
                                this.gisgmpChargesStatistics.State = string.Format("Идёт отправка начислений. Отправлено {0} из {1}. {2} с ошибкой", sentCount, list.Count, errorCount);
                            }
                            else
                            {
                                this.gisgmpChargesStatistics.State = string.Format("Идёт отправка начислений. Отправлено {0} из {1}.", sentCount, list.Count);
                            }
                            string serializedStatistics = Helper.Serialize(this.gisgmpChargesStatistics);
                            // Error is cut so that the serialized statistics, measured here before
                            // the new error text is added, stay within maxLength. For example,
                            // with maxLength 4000 and 900 characters of serialized state, at most
                            // 3100 characters of resultText are kept. The serialized state already
                            // holds the previous Error, so the room shrinks as errors pile up.
                            this.gisgmpChargesStatistics.Error = (resultText.Length > (this.maxLength - serializedStatistics.Length)) ? resultText.Substring(0, this.maxLength - serializedStatistics.Length) : resultText;
                            Helper.WriteTextToBase(Helper.Serialize(this.gisgmpChargesStatistics), WindowsGTNExpertServiceStateConst.GisGmpCharges, this.eventLog1, null, null);
                            Thread.Sleep(5000);
                        }
                    }
                    // The final state is "Выполнено." when no charge failed; otherwise it appends
                    // the count, for example "Выполнено. 2 с ошибками."
                    string state = string.IsNullOrWhiteSpace(this.gisgmpChargesStatistics.Error) ? "Выполнено." : ("Выполнено. " + errorCount.ToString() + " с ошибками.");
                    // The final status is written on a separate thread, so writing it does not
                    // delay the sleep that follows.
                    new Thread(delegate () {
                        Helper.WriteStatusToBase(state, OptionManager.PeriodQueryGisGmpCharges * 60, this.gisgmpChargesStatistics, this.eventLog1, null);
                    }).Start();
                    // Blocks for (P·60 − P) seconds, where P is PeriodQueryGisGmpCharges. For
                    // example, with P = 5 this is (300 − 5) · 1000 = 295000 ms, so the call
                    // returns P seconds short of P·60 seconds.
                    Thread.Sleep(((OptionManager.PeriodQueryGisGmpCharges * 60) - OptionManager.PeriodQueryGisGmpCharges) * 1000);
                }
                else
                {
                    new Thread(delegate () {
                        Helper.WriteStatusToBase("Нет начислений для отправки.", OptionManager.PeriodQueryGisGmpCharges * 60, this.gisgmpChargesStatistics, this.eventLog1, null);
                    }).Start();
                    // The empty-list path sleeps for the same time, so the method blocks for about
                    // the same time whether or not any charges were found.
                    Thread.Sleep(((OptionManager.PeriodQueryGisGmpCharges * 60) - OptionManager.PeriodQueryGisGmpCharges) * 1000);
                }
            }

            /// <summary>
            /// Loops while checkUsmtStart holds. Each pass waits until UsmtStartDate has passed or
            /// the loader asks for certificate deletion, then forms the deletion records in one
            /// unit of work. It then waits until the loader clears isEndDelete. Cancelling the
            /// worker ends the method at either wait.
            /// </summary>
            public void FormationDeleteRecords(USMTLoader loader, System.ComponentModel.BackgroundWorker worker)
            {
                try
                {
                    while (checkUsmtStart)
                    {
                        // Polls once a second. Breaking on cancellation only leaves this wait; the
                        // check right after it is what returns.
                        while (DateTime.Now < OptionManager.UsmtStartDate && !loader.isDeleteCertificate)
                        {
                            if (worker.CancellationPending)
                            {
                                break;
                            }
                            Thread.Sleep(1000);
                        }
                        if (worker.CancellationPending)
                        {
                            return;
                        }
                        using (UnitOfWork uow = new UnitOfWork(ConnectionConsts.ConnectionStringServer))
                        {
                            try
                            {
                                // Option 229's ValueData works as a marker: once it equals
                                // USMTNameLastUploadConst.DeleteRecords, later full passes skip
                                // the certificate categories.
                                RegionOption lastDate = new RegionOptionDAO(uow).Get(229L);

                                USMTDeletedRecordsViewDAO dao = new USMTDeletedRecordsViewDAO(uow);
                                string reasonRemoval = "Удаление ошибочной записи(автоматически)";
                                // The flag is reset first, so one request from the loader produces
                                // a single certificate pass. This path leaves isEndDelete as it
                                // is.
                                if (loader.isDeleteCertificate)
                                {
                                    loader.isDeleteCertificate = false;
                                    Helper.PrintLog(string.Format("{0:dd.MM.yyyy в HH:mm:ss} Поиск удаленных записей УДОСТОВЕРЕНИЯ: ", DateTime.Now), this.eventLog1);
                                    // Each GetWithFilter call sets a single category flag among
                                    // its positional booleans. The log line before each call names
                                    // the category being read.
                                    List<USMTDeletedRecordsView> deletedCertificates = dao.GetWithFilter(null, false, false, false, true, false, false, false, false, false, false, null, true);
                                    Helper.PrintLog(string.Format("{0:dd.MM.yyyy в HH:mm:ss} Поиск удаленных записей ВРЕМЕН. УДОСТОВЕРЕНИЯ: ", DateTime.Now), this.eventLog1);
                                    List<USMTDeletedRecordsView> deletedTempCertificates = dao.GetWithFilter(null, false, false, false, false, true, false, false, false, false, false, null, true);

                                    // The marker is saved before any records are marked. Later
                                    // full passes therefore skip certificates even if
                                    // MarkForSending throws here.
                                    lastDate.ValueData = USMTNameLastUploadConst.DeleteRecords;
                                    uow.SaveChanges();
                                    if(deletedCertificates != null && deletedCertificates.Count > 0)
                                    {
                                        dao.MarkForSending(deletedCertificates, reasonRemoval, worker, true);
                                    }
                                    if (deletedTempCertificates != null && deletedTempCertificates.Count > 0)
                                    {
                                        dao.MarkForSending(deletedTempCertificates, reasonRemoval, worker, true);
                                    }
                                }
                                else if (!loader.isEndDelete)
                                {
                                    // The full pass runs only while isEndDelete is false. It sets
                                    // the flag at its end, and the error handler sets it too, so
                                    // only one full pass runs until the loader clears it.
                                    Helper.PrintLog(string.Format("{0:dd.MM.yyyy в HH:mm:ss} Поиск удаленных записей: ", DateTime.Now), this.eventLog1);
                                    Helper.PrintLog(string.Format("{0:dd.MM.yyyy в HH:mm:ss} Поиск удаленных записей МАШИНЫ: ", DateTime.Now), this.eventLog1);
                                    List<USMTDeletedRecordsView> deletedCars = dao.GetWithFilter(null, true, false, false, false, false, false, false, false, false, false, null, true);
                                    Helper.PrintLog(string.Format("{0:dd.MM.yyyy в HH:mm:ss} Поиск удаленных записей ВРЕМЕН. РЕГИСТРАЦИЯ: ", DateTime.Now), this.eventLog1);
                                    List<USMTDeletedRecordsView> deletedTempRegistrations = dao.GetWithFilter(null, false, true, false, false, false, false, false, false, false, false, null, true);
                                    Helper.PrintLog(string.Format("{0:dd.MM.yyyy в HH:mm:ss} Поиск удаленных записей АДМ. ПРАКТИКА: ", DateTime.Now), this.eventLog1);
                                    List<USMTDeletedRecordsView> deletedAdmPractice = dao.GetWithFilter(null, false, false, true, false, false, false, false, false, false, false, null, true);
                                    Helper.PrintLog(string.Format("{0:dd.MM.yyyy в HH:mm:ss} Поиск удаленных записей СПЕЦПРОДУКЦИЯ: ", DateTime.Now), this.eventLog1);
                                    List<USMTDeletedRecordsView> deletedSpecialDocuments = dao.GetWithFilter(null, false, false, false, false, false, true, false, false, false, false, null, true);
                                    
                                    // Every category is checked for null and for being empty
                                    // before MarkForSending. All of them share the same removal
                                    // reason and the worker, which MarkForSending receives.
                                    if (deletedCars != null && deletedCars.Count > 0)
                                    {
                                        dao.MarkForSending(deletedCars, reasonRemoval, worker, true);
                                    }
                                    if (deletedTempRegistrations != null && deletedTempRegistrations.Count > 0)
                                    {
                                        dao.MarkForSending(deletedTempRegistrations, reasonRemoval, worker, true);
                                    }
                                    if (deletedAdmPractice != null && deletedAdmPractice.Count > 0)
                                    {
                                        dao.MarkForSending(deletedAdmPractice, reasonRemoval, worker, true);
                                    }
                                    if (deletedSpecialDocuments != null && deletedSpecialDocuments.Count > 0)
                                    {
                                        dao.MarkForSending(deletedSpecialDocuments, reasonRemoval, worker, true);
                                    }
                                    // Certificates are handled here only when the marker has not
                                    // been set yet, either here or by an earlier certificate
                                    // request.
                                    if (lastDate.ValueData != USMTNameLastUploadConst.DeleteRecords)
                                    {
                                        Helper.PrintLog(string.Format("{0:dd.MM.yyyy в HH:mm:ss} Поиск удаленных записей УДОСТОВЕРЕНИЯ: ", DateTime.Now), this.eventLog1);
                                        List<USMTDeletedRecordsView> deletedCertificates = dao.GetWithFilter(null, false, false, false, true, false, false, false, false, false, false, null, true);
                                        Helper.PrintLog(string.Format("{0:dd.MM.yyyy в HH:mm:ss} Поиск удаленных записей ВРЕМЕН. УДОСТОВЕРЕНИЯ: ", DateTime.Now), this.eventLog1);
                                        List<USMTDeletedRecordsView> deletedTempCertificates = dao.GetWithFilter(null, false, false, false, false, true, false, false, false, false, false, null, true);
                                        if ((deletedCertificates != null && deletedCertificates.Count > 0) || (deletedTempCertificates != null && deletedTempCertificates.Count > 0))
                                        {
                                            USMTCertificateDAO certificateDao = new USMTCertificateDAO(uow);
                                            USMTTempCertificateDAO tempCertificateDao = new USMTTempCertificateDAO(uow);
                                            // Certificates are marked only when neither
                                            // certificate DAO reports records without
                                            // confirmation. Otherwise the marker stays unset, so
                                            // the next full pass checks again.
                                            if (certificateDao.RecordsWithoutConfirmation() == 0 && tempCertificateDao.RecordsWithoutConfirmation() == 0)
                                            {
                                                lastDate.ValueData = USMTNameLastUploadConst.DeleteRecords;
                                                uow.SaveChanges();
                                                if (deletedCertificates != null && deletedCertificates.Count > 0)
                                                {
                                                    dao.MarkForSending(deletedCertificates, reasonRemoval, worker, true);
                                                }
                                                if (deletedTempCertificates != null && deletedTempCertificates.Count > 0)
                                                {
                                                    dao.MarkForSending(deletedTempCertificates, reasonRemoval, worker, true);
                                                }
                                            }
                                            else
                                            {
                                                // The counts add up across passes instead of
                                                // replacing the earlier value. For example, 3
                                                // certificates and 2 temporary certificates held
                                                // back raise countCertificateDelete by 5 on each
                                                // such pass.
                                                loader.countCertificateDelete += (deletedCertificates != null && deletedCertificates.Count > 0) ? deletedCertificates.Count : 0;
                                                loader.countCertificateDelete += (deletedTempCertificates != null && deletedTempCertificates.Count > 0) ? deletedTempCertificates.Count : 0;
                                            }
                                        }
                                    }
                                    loader.isEndDelete = true;
                                }
                            }
                            catch(Exception exc)
                            {
                                // Setting isEndDelete on failure sends the loop into the wait
                                // below, instead of starting another full pass right away.
                                loader.isEndDelete = true;
                                this.eventLog1.WriteEntry("Ошибка при формирование записей на удаление: " + ExceptionHelper.GetFullMessage(exc), EventLogEntryType.Error, WindowsGTNExpertServiceStateConst.DeleteRecords);
                            }
                        }
                        // Stays here, polling once a second, until the loader sets isEndDelete
                        // back to false or the worker is cancelled.
                        while(loader.isEndDelete)
                        {
                            if (worker.CancellationPending)
                            {
                                return;
                            }
                            Thread.Sleep(1000);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Catches exceptions outside the per-pass handler, such as one from creating
                    // the unit of work. After logging, the method returns and the loop does not
                    // restart.
                    this.eventLog1.WriteEntry("FormationDeleteRecords: " + ExceptionHelper.GetFullMessage(ex), EventLogEntryType.Error, WindowsGTNExpertServiceStateConst.DeleteRecords);
                }
            }

            /// <summary>
            /// Builds the mail timer only when Current.RegionCode is 50 and keeps it in
            /// _autoSendMail; for any other region the method does nothing. Each tick of the
            /// callback handles its own exceptions and writes its own status.
            /// </summary>
            public void StartSendMailRPGU()
            {
                try
                {
                    if (Current.RegionCode == 50)
                    {
                        this._autoSendMail = MyTimer(10800, () =>
                        {
                            try
                            {

                                // The mail options are reloaded on every tick, so the enabled flag
                                // and SMTP settings changed between ticks take effect on the next
                                // one.
                                OptionManager.LoadSendMail();
                                // The settings are checked only when sending is enabled. If any
                                // one of the five SMTP values is null or empty, the tick throws
                                // and is recorded by the catch below.
                                if (OptionManager.IsStartSendMail && 
                                    (string.IsNullOrEmpty(OptionManager.SMTPServerRPGU) || 
                                     string.IsNullOrEmpty(OptionManager.SMTPEmailRPGU) || 
                                     string.IsNullOrEmpty(OptionManager.SMTPPasswordRPGU) || 
                                     string.IsNullOrEmpty(OptionManager.SMTPUserRPGU) || 
                                     string.IsNullOrEmpty(OptionManager.SMTPHostRPGU)))
                                {
                                    throw new Exception("Не заполнены настройки");
                                }
                                   
                                using (var uow = new UnitOfWork(ConnectionConsts.ConnectionStringServer))
                                {

                                    Helper.CheckStatusQuery(this.sendMail, OptionManager.IsStartSendMail);
                                    if (OptionManager.IsStartSendMail)
                                    {
                                        // IsQuery stays true while SendMailRPGU runs. The finally
                                        // block clears it on every path, including the settings
                                        // exception thrown before this point.
                                        this.sendMail.IsQuery = true;
                                        SendMailRPGU(uow);
                                    }
                                    else
                                    {
                                        // When sending is disabled, the statistics are replaced
                                        // with a fresh object, so earlier counts and errors are
                                        // dropped.
                                        this.mailStatistics = new SendMailStatistics();
                                    }

                                }
                            }
                            catch(Exception ex)
                            { 
                                var error = "StartSendMailRPGU: " + Helper.GetFullMessage(ex);
                                // Each failed tick adds to TotalErrorCount. The status "Ошибка!"
                                // and the error text are written on a separate thread so the tick
                                // can finish.
                                this.mailStatistics.TotalErrorCount++;
                                new Thread(() =>
                                {
                                    Helper.WriteStatusToBase("Ошибка!", 10800, this.mailStatistics, this.eventLog1, error);
                                }).Start();
                            }
                            finally
                            {
                                this.sendMail.IsQuery = false;
                            }
                        });
                    }
                }
                catch (Exception ex)
                {
                    // Covers failures while creating the timer. Exceptions raised inside a tick
                    // are caught within the callback and never reach here.
                    this.mailStatistics.State = "Ошибка при запуске отправки уведомлений РПГУ!";
                    string resultText = Helper.GetFullMessage(ex);
                    string errorResult = Helper.Serialize(mailStatistics);
                    // The same truncation rule as for the charge errors applies: Error is cut so
                    // the serialized statistics fit within maxLength.
                    this.mailStatistics.Error = (resultText.Length > (this.maxLength - errorResult.Length)) ? resultText.Substring(0, maxLength - errorResult.Length) : resultText;
                    // The unshortened message, prefixed with the method name, is passed separately
                    // from the serialized statistics, whose Error may have been cut.
                    Helper.WriteTextToBase(Helper.Serialize(this.mailStatistics), WindowsGTNExpertServiceStateConst.SendMailRPGU, this.eventLog1, "StartSendMailRPGU: " + resultText, null);
                }
            }
        }
    }
}
