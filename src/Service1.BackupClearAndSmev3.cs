/*
 * Runs the service's periodic jobs: it deletes old database backups, polls the SMEV3 service for
 * responses and request statuses, and fetches appointment slots. Each Start method registers a
 * callback through MyTimer and keeps the returned handle in a field. The callbacks share the
 * locker object, per-job guard objects whose IsQuery flag marks a query in progress, and
 * statistics objects that are serialized and written to the database. Each polling callback
 * reloads its options, checks a start flag, queries only when that flag is on, and otherwise
 * replaces its statistics with a fresh object. After a poll that failed or found nothing, the
 * callback sleeps longer, which stretches the gap before the next poll.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Threading;
using IS.GTNExpert.Core.Data;
using System.Linq;
using IS.GTNExpert.Core.Data.Consts;
using IS.GTNExpert.DAL.Common;
using IS.GTNExpert.DAL.SMEV;
using IS.GTNExpert.DAL.EPGU;
using System.IO.Compression;
using System.ServiceProcess;
using IS.GTNExpert.DAL.GISGMP;
using IS.GTNExpert.DAL.Common.SMEVServiceReference;
using System.Data.SqlClient;
using IS.GTNExpert.DAL.Attraction;
using IS.GTNExpert.BLL.NSI;
using SMEVServiceLicense;
using System.Net.Http;
using IS.GTNExpert.DAL.Certificate;
using Serilog.Events;
using Hangfire.Storage.SQLite;
using Hangfire;
using IS.GTNExpert.Platform.DAL.Common;
using IS.GTNExpert.Platform.Core.Data;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using IS.GTNExpert.Platform.Common;
using IS.GTNExpert.DAL.AdministrativeViolation;

namespace GTNExpertService
{
    public partial class Service1 : ServiceBase
    {
        private partial class Logger
        {
            /// <summary>
            /// Deletes .bak files in Path that are older than OptionManager.BackupClearAge days,
            /// always keeping the newest of them. It then schedules the next run and publishes
            /// backupClearStatistics, whether the run succeeded, failed or was skipped.
            /// </summary>
            private void BackupClear()
            {
                // The lock keeps this method and LoadClearBackup, which both touch
                // backupClearStatistics and OptionManager, from running their bodies at the same
                // time on different threads.
                lock (locker)
                {
                    // A monitor lock can be re-entered by the thread that holds it, so the flag is
                    // what stops a nested call on that thread. A second run leaves early here
                    // without rescheduling anything.
                    if (_backupClearStarted)
                    {
                        return;
                    }

                    _backupClearStarted = true;

                    backupClearStatistics.LastDate = DateTime.Now;

                    // The state is set to success before any work begins. Only the catch block
                    // changes it, so an early return below still reports success.
                    try
                    {
                        backupClearStatistics.State = "Выполнено";

                        // With no backup folder or an age of zero or less, nothing is deleted. The
                        // finally block still runs, so the next clear date is still computed and
                        // saved.
                        if (string.IsNullOrEmpty(Path) ||
                            OptionManager.BackupClearAge <= 0)
                        {
                            return;
                        }

                        // Example: an age of 30 on the 31st sets the cutoff to the 1st of that
                        // month at the same time of day. Only files created before that moment
                        // qualify.
                        var deleteDate = DateTime.Now.AddDays(-OptionManager.BackupClearAge);

                        backupClearStatistics.DeletedBackupsPeriod = deleteDate;

                        var directory = new System.IO.DirectoryInfo(Path);

                        // Only files directly in the folder are listed, not those in subfolders.
                        // They are sorted oldest first, so the last entry is the most recent file
                        // older than the cutoff.
                        var files = directory.GetFiles("*.bak")
                            .Where(x => x.CreationTime < deleteDate)
                            .OrderBy(x => x.CreationTime)
                            .ToList();

                        // The newest expired file is removed from the list, so at least one old
                        // backup survives. Example: files created 40, 35 and 10 days ago with an
                        // age of 30 leave 40 and 35 in the list. Dropping 35 means only the 40-day
                        // file is deleted, and the count is 1.
                        var lastFile = files.LastOrDefault();

                        if (lastFile != null)
                        {
                            files.Remove(lastFile);
                        }

                        // The count is stored before deletion begins. If a delete throws partway
                        // through, the count still equals the number of files that were listed,
                        // while the files already deleted stay deleted.
                        backupClearStatistics.BackupsDeletedCount = files.Count;

                        foreach (var file in files)
                        {
                            System.IO.File.Delete(file.FullName);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Helper.GetFullMessage builds the error text. The same text goes into the
                        // statistics and, with a method prefix, into the Windows event log under
                        // the BackupClear event id.
                        var error = "Ошибка: " + Helper.GetFullMessage(ex);
                        backupClearStatistics.Error = error;
                        backupClearStatistics.State = "Ошибка";

                        eventLog1.WriteEntry("BackupClear " + error, EventLogEntryType.Error, WindowsGTNExpertServiceStateConst.BackupClear);
                    }
                    finally
                    {
                        // The next run date is computed from BackupClearPeriod by SetPeriod and
                        // persisted with OptionManager.Save. This happens on success, failure and
                        // early return alike.
                        OptionManager.NextBackupClearDate = SetPeriod(OptionManager.BackupClearPeriod);

                        OptionManager.Save();

                        backupClearStatistics.NextClearDate = OptionManager.NextBackupClearDate;


                        // The statistics are serialized and written under the BackupClear state
                        // key, so any reader of that key sees the last date, deleted count,
                        // cutoff, next date and state.
                        Helper.Base(WindowsGTNExpertServiceStateConst.BackupClear,
                                            Helper.Serialize(backupClearStatistics), eventLog1);

                        // The flag is cleared in the finally block, so a failed run does not block
                        // later runs.
                        _backupClearStarted = false;
                    }
                }
            }

            /// <summary>
            /// The timer callback for backup clearing. It reloads the clearing options and
            /// republishes the statistics with the current next clear date; it does not delete
            /// anything itself.
            /// </summary>
            private void LoadClearBackup()
            {                
                lock (locker)
                {
                    OptionManager.LoadClearBackup();

                    backupClearStatistics.NextClearDate = OptionManager.NextBackupClearDate;

                    // Before any clear has run, State is empty, and this placeholder is shown
                    // instead.
                    if (string.IsNullOrWhiteSpace(backupClearStatistics.State))
                    {
                        backupClearStatistics.State = "Данные отсутствуют";
                    }

                    Helper.Base(WindowsGTNExpertServiceStateConst.BackupClear, Helper.Serialize(backupClearStatistics), eventLog1);
                }
            }

            /// <summary>
            /// Registers LoadClearBackup with a period argument of 10 and keeps the timer handle in
            /// _autoBackupCleaner.
            /// </summary>
            public void StartClearBackup()
            {                
                _autoBackupCleaner = MyTimer(10, LoadClearBackup);                              
            }

            /// <summary>
            /// Starts response polling for the ISUNP queue. The timer is created only when the
            /// licence check reports that the region uses RNIP or UNP; otherwise this method does
            /// nothing.
            /// </summary>
            public void StartGetResponseISUNPSMEV3()
            {
                try
                {
                    if (SMEVServiceLicense.GISGMPAdapterRegion.GetIsUseRnip(Current.RegionCode) || SMEVServiceLicense.GISGMPAdapterRegion.GetIsUseUnp(Current.RegionCode))
                    {
                        // The callback reloads the SMEV3 options on every tick, so a changed
                        // period or start flag is seen on the next pass.
                        _autoISUNPSMEV3 = MyTimer(OptionManager.PeriodQuerySMEV3, () =>
                        {
                            OptionManager.LoadSmev3();

                            try
                            {
                                // A new unit of work is opened on the server connection string for
                                // each tick and disposed when the tick ends.
                                using (var uow = new UnitOfWork(ConnectionConsts.ConnectionStringServer))
                                {
                                    // The start flag is read from the database on every tick, so
                                    // switching auto-query off takes effect without restarting the
                                    // service.
                                    isStartAutoQuerySMEV3 = Helper.LoadIsStartFromBase((long)RegionOptionId.StartAutoQuerySMEV3);
                                    Helper.CheckStatusQuery(smev3, isStartAutoQuerySMEV3);

                                    // Unlike StartGetResponseSMEV3, this callback skips the query
                                    // while smev3.IsQuery is already set. That matters because
                                    // both callbacks share the smev3 guard object and the
                                    // smev3Statistics object.
                                    if (isStartAutoQuerySMEV3 && !smev3.IsQuery)
                                    {
                                        smev3.IsQuery = true;

                                        QueryISUNPSmev3(uow);

                                        smev3.IsQuery = false;
                                    }
                                    else
                                    {
                                        // The else branch also runs when a query is already in
                                        // progress, so the shared statistics are reset in that
                                        // case as well as when auto-query is off.
                                        smev3Statistics = new SMEV3Statistica();
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                // Each failed tick increments TotalErrorCount on the shared SMEV3
                                // statistics before the status is written.
                                var error = "StartGetResponseSMEV3: " + Helper.GetFullMessage(e);
                                smev3Statistics.TotalErrorCount++;

                                // An error whose message contains "AsyncProcessingStatus" is
                                // reported with the normal period, and no extra wait follows.
                                // Every other error is reported with the error period and is
                                // followed by a sleep.
                                if (e.Message.Contains("AsyncProcessingStatus"))
                                {
                                    new Thread(() => Helper.WriteStatusToBase("Ошибка!", OptionManager.PeriodQuerySMEV3, smev3Statistics, eventLog1, error)).Start();
                                }
                                else
                                {
                                    // The status is written on its own thread, so the callback
                                    // goes on to the sleep without waiting for the database write.
                                    new Thread(() => Helper.WriteStatusToBase("Ошибка.", OptionManager.PeriodQueryErrorSMEV3, smev3Statistics, eventLog1, error)).Start();
                                    // The periods are treated as seconds here. The extra wait is
                                    // the error period minus the normal period plus one second.
                                    // Example: a normal period of 10 and an error period of 60
                                    // give (60 - 10 + 1) * 1000 = 51000 ms. Equal periods give
                                    // 1000 ms. The error period must not fall below the normal
                                    // period minus one, or the sleep argument becomes negative.
                                    Thread.Sleep((OptionManager.PeriodQueryErrorSMEV3 - OptionManager.PeriodQuerySMEV3 + 1) * 1000);
                                }
                            }
                            finally
                            {
                                // IsQuery is cleared on both paths, so an exception never leaves
                                // the guard set for later ticks.
                                smev3.IsQuery = false;
                            }
                        });
                    }
                }
                catch (Exception e)
                {
                    // This catch covers only failures while setting up the timer, such as the
                    // licence check or MyTimer itself. Exceptions thrown later inside the callback
                    // are handled by the inner catch.
                    smev3Statistics.State = "Ошибка запуска автозапросов СМЭВ3!";

                    var error = Helper.GetFullMessage(e);

                    var lenStatistics = Helper.Serialize(smev3Statistics);
                    // The error text is cut so that the serialized statistics plus the error fit
                    // within maxLength. Example: maxLength 4000 with 1000 characters of serialized
                    // statistics leaves room for 3000 characters of error.
                    smev3Statistics.Error = error.Length > maxLength - lenStatistics.Length ? error.Substring(0, maxLength - lenStatistics.Length) : error;

                    // The truncated statistics are written under the SMEV3 state key. The full,
                    // untruncated error text is passed along separately with a method prefix.
                    Helper.WriteTextToBase(Helper.Serialize(smev3Statistics), WindowsGTNExpertServiceStateConst.SMEV3, eventLog1, "StartGetResponseSMEV3: " + error);
                }
            }

            /// <summary>
            /// Asks the SMEV3 service client for the next response, with its last argument set to
            /// true. The returned result and the name written into nameResponse are not used here.
            /// </summary>
            public void QueryISUNPSmev3(UnitOfWork uow)
            {
                var nameResponse = string.Empty;
                var regionOptionDAO = new RegionOptionDAO(uow);
                // The client port comes from the USER_CONNECTION_PORT region option. Its ValueData
                // is passed to the client together with the endpoint name.
                var port = regionOptionDAO.Get(RegionOption.Consts.USER_CONNECTION_PORT);
                var client = new SMEVServiceClient(_nameEndPoint, port.ValueData);
                client.GetResponseSmev3(ref nameResponse, false, null, null, true);
                client.Close();
            }

            /// <summary>
            /// Starts the general SMEV3 response polling. It uses the same options, start flag,
            /// guard object and statistics as StartGetResponseISUNPSMEV3.
            /// </summary>
            public void StartGetResponseSMEV3()
            {
                try
                {
                    _autoSMEV3 = MyTimer(OptionManager.PeriodQuerySMEV3, () =>
                    {
                        OptionManager.LoadSmev3();                        
                        
                        try
                        {
                            using (var uow = new UnitOfWork(ConnectionConsts.ConnectionStringServer))
                            {
                                {
                                    isStartAutoQuerySMEV3 = Helper.LoadIsStartFromBase((long)RegionOptionId.StartAutoQuerySMEV3);
                                    Helper.CheckStatusQuery(smev3, isStartAutoQuerySMEV3);

                                    // No check on smev3.IsQuery is made here, so a tick still
                                    // queries while the ISUNP callback holds the guard.
                                    if (isStartAutoQuerySMEV3)
                                    {
                                        // IsQuery is set before QuerySmev3 runs and cleared in the
                                        // finally block below.
                                        smev3.IsQuery = true;

                                        QuerySmev3(uow);                                       
                                    }
                                    else
                                    {
                                        // When auto-query is off, the statistics start over, so
                                        // counters do not accumulate across disabled periods.
                                        smev3Statistics = new SMEV3Statistica();
                                    }
                                }                                
                            }
                        }
                        catch (Exception e)
                        {
                            var error = "StartGetResponseSMEV3: " + Helper.GetFullMessage(e);
                            smev3Statistics.TotalErrorCount++;

                            // The error handling matches the ISUNP callback.
                            // "AsyncProcessingStatus" errors keep the normal period; all others
                            // use the error period and sleep for the difference plus one second.
                            if (e.Message.Contains("AsyncProcessingStatus"))
                            {
                                new Thread(() => Helper.WriteStatusToBase("Ошибка!", OptionManager.PeriodQuerySMEV3, smev3Statistics, eventLog1, error)).Start();
                            }
                            else
                            {
                                new Thread(() => Helper.WriteStatusToBase("Ошибка.", OptionManager.PeriodQueryErrorSMEV3, smev3Statistics, eventLog1, error)).Start();
                                Thread.Sleep((OptionManager.PeriodQueryErrorSMEV3 - OptionManager.PeriodQuerySMEV3 + 1) * 1000);
                            }
                        }
                        finally
                        {
                            smev3.IsQuery = false;
                        }
                    });
                }
                catch (Exception e)
                {
                    // Only a failure to create the timer reaches this catch. The truncation
                    // follows the same maxLength rule as in StartGetResponseSMEV3.
                    smev3Statistics.State = "Ошибка запуска автозапросов СМЭВ3!";

                    var error = Helper.GetFullMessage(e);
                    var lenStatistics = Helper.Serialize(smev3Statistics);
                    smev3Statistics.Error = error.Length > maxLength - lenStatistics.Length ? error.Substring(0, maxLength - lenStatistics.Length) : error;

                    Helper.WriteTextToBase(Helper.Serialize(smev3Statistics), WindowsGTNExpertServiceStateConst.SMEV3, eventLog1, "StartGetResponseSMEV3: " + error);
                }
            }

            /// <summary>
            /// Asks the SMEV3 service for a response only when something may be waiting for one: an
            /// unanswered question in the recent windows, or a recent EPGU status change with a
            /// package. It then counts the response by type and sets the wait before the next tick.
            /// </summary>
            public void QuerySmev3(UnitOfWork uow)
            {
                var nameResponse = string.Empty;
                var regionOptionDAO = new RegionOptionDAO(uow);
                // Example: at 14:00 on the 15th, startDate falls on the 14th, paymentStartDate on
                // the 13th, statusStartDate on the 8th, and endDate on the 15th. Questions are
                // therefore checked over two days, payments over three, and statuses over eight.
                var startDate = DateTime.Now.Date.AddDays(-1).StartOfDay();                
                var statusStartDate = DateTime.Now.Date.AddDays(-7).StartOfDay();
                var paymentStartDate = DateTime.Now.Date.AddDays(-2).StartOfDay();
                var endDate = DateTime.Now.EndOfDay();

                // The in-progress state is written to the database before the queries, so an
                // observer sees the running state while the database checks and the service call
                // are underway.
                smev3Statistics.State = "Идёт выполнение запроса...";
                smev3Statistics.LastDate = DateTime.Now;
                smev3Statistics.Error = null;
                Helper.WriteTextToBase(Helper.Serialize(smev3Statistics), WindowsGTNExpertServiceStateConst.SMEV3, eventLog1);

                // The first check looks for any question of the listed SMEV3 types that has no
                // result yet and was sent between yesterday and the end of today.
                var any = uow.DbSet<SMEVQuestion>().Any(x => !x.IsGotResult &&
                                                             (
                                                                x.Type == SMEVQuestionTypeConsts.AccreditationCertSmev3 ||
                                                                x.Type == SMEVQuestionTypeConsts.AccreditationDecSmev3 ||
                                                                x.Type == SMEVQuestionTypeConsts.MVDQuarySmev3 ||
                                                                x.Type == SMEVQuestionTypeConsts.RosobrnadzorLicenseSmev3 ||
                                                                x.Type == SMEVQuestionTypeConsts.FNSIPQuarySmev3 ||
                                                                x.Type == SMEVQuestionTypeConsts.FNSULQuarySmev3 ||
                                                                x.Type == SMEVQuestionTypeConsts.GISGMPChargesSmev3 ||
                                                                x.Type == SMEVQuestionTypeConsts.GISGMPPaymentsSmev3 ||
                                                                x.Type == SMEVQuestionTypeConsts.GISGMPReceiptSmev3 ||
                                                                x.Type == SMEVQuestionTypeConsts.GISGMPReceivingSmev3 ||
                                                                x.Type == SMEVQuestionTypeConsts.GISGMPPaymentsAutoSmev3 ||
                                                                x.Type == SMEVQuestionTypeConsts.GISGMPPaymentsPeriodSmev3 ||
                                                                x.Type == SMEVQuestionTypeConsts.GISGMPReceiptAutoSmev3 ||
                                                                x.Type == SMEVQuestionTypeConsts.GISGMPReturn ||
                                                                x.Type == SMEVQuestionTypeConsts.GISGMPERP ||
                                                                x.Type == SMEVQuestionTypeConsts.FnsDivisionPostQuerySmev3 ||
                                                                x.Type == SMEVQuestionTypeConsts.FnsDivisionTakeOffQuerySmev3 ||
                                                                x.Type == SMEVQuestionTypeConsts.GisGmpPaymentsRealizationsSmev3 ||
                                                                x.Type == SMEVQuestionTypeConsts.GisGmpReceiptRealizationsSmev3 ||
                                                                x.Type == SMEVQuestionTypeConsts.GepsQuarySmev3 ||
                                                                x.Type == SMEVQuestionTypeConsts.Rpgu35QuerySmev3
                                                                )
                                                             && (x.QueryDate >= startDate && x.QueryDate <= endDate));

                // The second check runs only when the first finds nothing. It covers payment and
                // receipt types, including the administrative ones the first list lacks, over the
                // wider window that begins the day before yesterday.
                if(!any)
                {
                    any = uow.DbSet<SMEVQuestion>().Any(x => !x.IsGotResult &&
                                                             (
                                                                x.Type == SMEVQuestionTypeConsts.GISGMPReceiptSmev3 ||
                                                                x.Type == SMEVQuestionTypeConsts.GISGMPReceivingSmev3 ||
                                                                x.Type == SMEVQuestionTypeConsts.GISGMPPaymentsAutoSmev3 ||
                                                                x.Type == SMEVQuestionTypeConsts.GISGMPPaymentsPeriodSmev3 ||
                                                                x.Type == SMEVQuestionTypeConsts.GISGMPReceiptAutoSmev3 ||
                                                                x.Type == SMEVQuestionTypeConsts.GISGMPPaymentsAdministrativeSmev3 ||
                                                                x.Type == SMEVQuestionTypeConsts.GISGMPReceiptAdministrativeSmev3 ||
                                                                x.Type == SMEVQuestionTypeConsts.GisGmpPaymentsRealizationsSmev3 ||
                                                                x.Type == SMEVQuestionTypeConsts.GisGmpReceiptRealizationsSmev3 
                                                                                                                        )
                                                             && (x.QueryDate >= paymentStartDate && x.QueryDate <= endDate));
                }

                // EPGU statement statuses count only when they have a PackageId and changed within
                // the last seven days.
                var isEPGUStatuses = uow.DbSet<EPGUStatementStatus>().Any(x => x.PackageId != null && (x.StatusChangeDate >= statusStartDate && x.StatusChangeDate <= endDate));


                // If neither unanswered questions nor recent statuses exist, the service is not
                // called at all. That tick goes to the no-answer branch and waits for the empty
                // period.
                if (any || isEPGUStatuses)
                {
                    var portEntity = regionOptionDAO.Get(RegionOption.Consts.USER_CONNECTION_PORT);
                    var client = new SMEVServiceClient(_nameEndPoint, portEntity.ValueData);

                    // The last argument is false here, where QueryISUNPSmev3 passes true. The
                    // client writes the type of the response it handled into nameResponse.
                    var result = client.GetResponseSmev3(ref nameResponse, false, null, null, false);

                    // Each recognised type increments one counter. Three payment types share
                    // PaymentQueries, three receipt types share QuittancesQueries, and the two FNS
                    // division types share FnsDivisionQueries. A non-empty name that matches none
                    // of the branches changes no counter.
                    if (!string.IsNullOrEmpty(nameResponse))
                    {
                        if (nameResponse == SMEVQuestionTypeConsts.FNSULQuarySmev3)
                        {
                            smev3Statistics.FNSULCountQueries++;
                        }
                        else if (nameResponse == SMEVQuestionTypeConsts.FNSIPQuarySmev3)
                        {
                            smev3Statistics.FNSIPCountQueries++;
                        }
                        else if (nameResponse == SMEVQuestionTypeConsts.MVDQuarySmev3)
                        {
                            smev3Statistics.MVDCountQueries++;
                        }
                        else if (nameResponse == SMEVQuestionTypeConsts.RosobrnadzorLicenseSmev3)
                        {
                            smev3Statistics.FederalLicenseCountQueries++;
                        }
                        else if (nameResponse == SMEVQuestionTypeConsts.AccreditationDecSmev3)
                        {
                            smev3Statistics.AccreditationDerCountQueries++;
                        }
                        else if (nameResponse == SMEVQuestionTypeConsts.AccreditationCertSmev3)
                        {
                            smev3Statistics.AccreditationCerCountQueries++;
                        }
                        else if (nameResponse == SMEVQuestionTypeConsts.Status)
                        {
                            smev3Statistics.StatusQueries++;
                        }
                        else if(nameResponse == SMEVQuestionTypeConsts.Error)
                        {
                            smev3Statistics.TotalErrorCount++;
                        }
                        else if(nameResponse == SMEVQuestionTypeConsts.NotResponse)
                        {
                            smev3Statistics.NoAnswewrSmev3++;
                        }
                        else if(nameResponse == SMEVQuestionTypeConsts.GISGMPChargesSmev3)
                        {
                            smev3Statistics.ChargeQueries++;
                        }
                        else if (nameResponse == SMEVQuestionTypeConsts.GISGMPReturn)
                        {
                            smev3Statistics.RefundQueries++;
                        }
                        else if (nameResponse == SMEVQuestionTypeConsts.GISGMPPaymentsSmev3 ||
                            nameResponse == SMEVQuestionTypeConsts.GISGMPPaymentsAutoSmev3 ||
                            nameResponse == SMEVQuestionTypeConsts.GISGMPPaymentsPeriodSmev3)
                        {
                            smev3Statistics.PaymentQueries++;
                        }
                        else if (nameResponse == SMEVQuestionTypeConsts.GISGMPReceiptSmev3 || 
                            nameResponse == SMEVQuestionTypeConsts.GISGMPReceiptAutoSmev3 || 
                            nameResponse == SMEVQuestionTypeConsts.GISGMPReceivingSmev3)
                        {
                            smev3Statistics.QuittancesQueries++;
                        }
                        else if (nameResponse == SMEVQuestionTypeConsts.FnsDivisionPostQuerySmev3 ||
                            nameResponse == SMEVQuestionTypeConsts.FnsDivisionTakeOffQuerySmev3)
                        {
                            smev3Statistics.FnsDivisionQueries++;
                        }
                    }
                    else
                    {
                        // An empty nameResponse counts as no answer, the same as the NotResponse
                        // type.
                        smev3Statistics.NoAnswewrSmev3++;
                    }

                    // The client is closed before the status is written and before any sleep, so
                    // it is not held open during the wait.
                    client.Close();

                    // Only the exact result text "Нет ответов для обработки" selects the empty
                    // period and the extra sleep. Any other result, including an error response,
                    // is reported with the normal period.
                    if (!result.Equals("Нет ответов для обработки"))
                    {
                        new Thread(() => Helper.WriteStatusToBase("Получен ответ.", OptionManager.PeriodQuerySMEV3, smev3Statistics, eventLog1)).Start();
                    }
                    else
                    {
                        new Thread(() => Helper.WriteStatusToBase("Нет ответа.", OptionManager.PeriodQueryEmptySMEV3, smev3Statistics, eventLog1)).Start();
                        // The extra wait is the empty period minus the normal period plus one
                        // second. Example: periods of 10 and 30 give 21000 ms.
                        Thread.Sleep((OptionManager.PeriodQueryEmptySMEV3 - OptionManager.PeriodQuerySMEV3 + 1) * 1000);
                    }
                }
                else
                {                    
                    // When there is nothing to wait for, the tick is counted as no answer and gets
                    // the same longer delay as an empty service response.
                    smev3Statistics.NoAnswewrSmev3++;
                    new Thread(() => Helper.WriteStatusToBase("Нет ответа.", OptionManager.PeriodQueryEmptySMEV3, smev3Statistics, eventLog1)).Start();
                    Thread.Sleep((OptionManager.PeriodQueryEmptySMEV3 - OptionManager.PeriodQuerySMEV3 + 1) * 1000);
                }
            }                                   

            /// <summary>
            /// Starts polling for SMEV3 request statuses on a timer of its own. It has its own
            /// period options, the statusRequest guard and smev3StatusRequestStatistics, separate
            /// from response polling.
            /// </summary>
            public void StartGetStatusRequestSMEV3()
            {
                try
                {
                    _autoSMEV3StatusRequest = MyTimer(OptionManager.PeriodQuerySMEV3StatusRequest, () =>
                    {
                        OptionManager.LoadSmev3StatusRequest();

                        try
                        {
                            using (var uow = new UnitOfWork(ConnectionConsts.ConnectionStringServer))
                            {
                                {
                                    // This start flag is keyed by the StatusRequest state
                                    // constant, whereas the response pollers use a RegionOptionId
                                    // value.
                                    isStartAutoQuerySMEV3StatusRequest = Helper.LoadIsStartFromBase(WindowsGTNExpertServiceStateConst.StatusRequest);
                                    Helper.CheckStatusQuery(statusRequest, isStartAutoQuerySMEV3StatusRequest);

                                    // As in StartGetResponseSMEV3, no check on IsQuery is made
                                    // before querying.
                                    if (isStartAutoQuerySMEV3StatusRequest)
                                    {
                                        statusRequest.IsQuery = true;

                                        QuerySmev3StatusRequest(uow);
                                    }
                                    else
                                    {
                                        smev3StatusRequestStatistics = new SMEV3StatusRequestStatistics();
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            var error = "StartGetRequestStatusSMEV3: " + Helper.GetFullMessage(e);
                            // Errors use the status-request periods. "AsyncProcessingStatus" keeps
                            // the normal period; any other error adds a sleep of the error period
                            // minus the normal period plus one second.
                            smev3StatusRequestStatistics.TotalErrorCount++;

                            if (e.Message.Contains("AsyncProcessingStatus"))
                            {
                                new Thread(() => Helper.WriteStatusToBase("Ошибка!", OptionManager.PeriodQuerySMEV3StatusRequest, smev3StatusRequestStatistics, eventLog1, error)).Start();
                            }
                            else
                            {
                                new Thread(() => Helper.WriteStatusToBase("Ошибка.", OptionManager.PeriodQueryErrorSMEV3StatusRequest, smev3StatusRequestStatistics, eventLog1, error)).Start();
                                Thread.Sleep((OptionManager.PeriodQueryErrorSMEV3StatusRequest - OptionManager.PeriodQuerySMEV3StatusRequest + 1) * 1000);
                            }
                        }
                        finally
                        {
                            // The guard is cleared on every path, including exceptions, so the
                            // next tick is not blocked.
                            statusRequest.IsQuery = false;
                        }
                    });
                }
                catch (Exception e)
                {
                    smev3StatusRequestStatistics.State = "Ошибка запуска автозапросов статусов СМЭВ3!";

                    var error = Helper.GetFullMessage(e);
                    var lenStatistics = Helper.Serialize(smev3StatusRequestStatistics);
                    smev3StatusRequestStatistics.Error = error.Length > maxLength - lenStatistics.Length ? error.Substring(0, maxLength - lenStatistics.Length) : error;

                    Helper.WriteTextToBase(Helper.Serialize(smev3StatusRequestStatistics), WindowsGTNExpertServiceStateConst.StatusRequest, eventLog1, "StartGetRequestStatusSMEV3: " + error);
                }
            }

            /// <summary>
            /// Calls the service for the next request status on every tick. Unlike QuerySmev3, no
            /// database pre-check decides whether to call.
            /// </summary>
            public void QuerySmev3StatusRequest(UnitOfWork uow)
            {
                var nameResponse = string.Empty;

                smev3StatusRequestStatistics.State = "Идёт выполнение запроса...";
                smev3StatusRequestStatistics.LastDate = DateTime.Now;
                smev3StatusRequestStatistics.Error = null;
                
                Helper.WriteTextToBase(Helper.Serialize(smev3StatusRequestStatistics), WindowsGTNExpertServiceStateConst.StatusRequest, eventLog1);
                
                var regionOptionDAO = new RegionOptionDAO(uow);

                var port = regionOptionDAO.Get(RegionOption.Consts.USER_CONNECTION_PORT);
                var client = new SMEVServiceClient(_nameEndPoint, port.ValueData);
                // nameResponse is used only to tell whether a status was received. The status
                // counter is incremented once per tick whatever the name is, and the name is not
                // otherwise read.
                var result = client.GetStatusRequestSmev3(ref nameResponse, false, null, null);

                // A non-empty name increments CountStatuses; an empty name increments NoAnswer.
                if (!string.IsNullOrEmpty(nameResponse))
                {
                    smev3StatusRequestStatistics.CountStatuses++;                    
                }
                else
                {
                    smev3StatusRequestStatistics.NoAnswer++;
                }

                client.Close();

                // The same result text as in QuerySmev3 selects the empty period and the extra
                // sleep.
                if (!result.Equals("Нет ответов для обработки"))
                {
                    new Thread(() => Helper.WriteStatusToBase("Получен ответ.", OptionManager.PeriodQuerySMEV3StatusRequest, smev3StatusRequestStatistics, eventLog1)).Start();
                }
                else
                {
                    new Thread(() => Helper.WriteStatusToBase("Нет ответа.", OptionManager.PeriodQueryEmptySMEV3StatusRequest, smev3StatusRequestStatistics, eventLog1)).Start();
                    // Example: a normal period of 15 and an empty period of 60 give a wait of (60
                    // - 15 + 1) * 1000 = 46000 ms.
                    Thread.Sleep((OptionManager.PeriodQueryEmptySMEV3StatusRequest - OptionManager.PeriodQuerySMEV3StatusRequest + 1) * 1000);
                }
            }

            /// <summary>
            /// Starts the slot polling timer. On each tick it fetches new appointment slots for
            /// statements while the UseSlots option is on, and reports how many were accepted.
            /// </summary>
            public void StartGetSlots()
            {
                try
                {
                    _autoSlots = MyTimer(OptionManager.PeriodQuerySlots, () =>
                    {
                        try
                        {
                            // The options are loaded inside the try block here, so a failure to
                            // load them is reported through the catch below like any other error.
                            OptionManager.LoadSlots();
                            

                            // Unlike the SMEV3 pollers, the start flag is the UseSlots option just
                            // loaded, not a value read through Helper.LoadIsStartFromBase.
                            Helper.CheckStatusQuery(slots, OptionManager.UseSlots);

                            if (OptionManager.UseSlots)
                            {
                                slots.IsQuery = true;

                                // GetSlotsByStatements returns the number of new slots. That
                                // number picks the message: 0 gives the no-new-records text, and 3
                                // gives the formatted text with 3 in it.
                                int count = GetSlotsByStatements();

                                new Thread(() => Helper.WriteStatusToBase(count == 0
                                                                                ? "Нет новых записей на приём!"
                                                                                : string.Format("Выполнено. Принято Новых записей на приём {0}. ",
                                                                                                    count),
                                                                            OptionManager.PeriodQuerySlots,
                                                                            slotsStatistics, eventLog1)).Start();
                            }
                            else
                            {
                                // When slots are disabled, the statistics are replaced, so earlier
                                // counts are dropped.
                                slotsStatistics = new SlotsStatistics();
                            }
                        }
                        catch (Exception e)
                        {
                            var error = "StartGetSlotsTry: " + Helper.GetFullMessage(e);

                            // Errors are reported with the normal slot period and no extra sleep,
                            // so a failing tick is retried on the usual schedule.
                            new Thread(() => Helper.WriteStatusToBase("Ошибка.", OptionManager.PeriodQuerySlots, slotsStatistics, eventLog1, error))
                                .Start();
                        }
                        finally
                        {
                            // IsQuery is cleared on both paths, including when slots are disabled
                            // and it was never set.
                            slots.IsQuery = false;
                        }
                    });
                }
                catch (Exception e)
                {
                    // Only failures while creating the timer reach here. The error is written
                    // under the Slots state key together with the truncated statistics.
                    slotsStatistics.State = "Ошибка запуска Записи на приём!";

                    var error = Helper.GetFullMessage(e);

                    var lenStatistics = Helper.Serialize(slotsStatistics);
                    // The error is truncated so that the serialized statistics with the error fit
                    // within maxLength.
                    slotsStatistics.Error = error.Length > maxLength - lenStatistics.Length ? error.Substring(0, maxLength - lenStatistics.Length) : error;

                    Helper.WriteTextToBase(Helper.Serialize(slotsStatistics), WindowsGTNExpertServiceStateConst.Slots, eventLog1, "StartGetSlots: " + error);
                }
            }
        }
    }
}
