/*
 * Sets up the service's recurring background jobs on the nested Logger class. CheckUsmt stores
 * Current.RegionCode and then starts or cancels a USMT exchange worker whenever a region option is
 * switched on or off. StartGetEpguSmev3 polls SMEV3 for EPGU responses on its own period and,
 * after an empty or failed round, sleeps longer before returning. CheckStatusQuery runs one
 * callback that, in turn, starts several queries (SMEV3, slots, EPGU, GIS GMP, payments by
 * charges, EPGU SMEV3), each only when it is enabled and not already running.
 * StartSendGisGmpCharges resends GIS GMP charges. The jobs share status objects (Status/IsQuery),
 * statistics objects serialized to the database through Helper, and flags such as checkUsmtStart
 * and begin.
 */
using Hangfire;
using IS.GTNExpert.BLL.EPGU;
using IS.GTNExpert.BLL.NSI;
using IS.GTNExpert.Core.Configuration;
using IS.GTNExpert.Core.Data;
using IS.GTNExpert.Core.Data.Consts;
using IS.GTNExpert.DAL.Certificate;
using IS.GTNExpert.DAL.Common;
using IS.GTNExpert.DAL.Common.SMEVServiceReference;
using IS.GTNExpert.DAL.Common.USMT;
using IS.GTNExpert.DAL.EPGU;
using IS.GTNExpert.DAL.Exam;
using IS.GTNExpert.DAL.GISGMP;
using IS.GTNExpert.DAL.Registration;
using IS.GTNExpert.DAL.SMEV;
using IS.GTNExpert.Platform.Core.Data;
using IS.GTNExpert.Platform.DAL.Common;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using Serilog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Configuration.Install;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using System.Timers;
using System.Xml.Serialization;

namespace GTNExpertService
{
    public partial class Service1 : ServiceBase
    {
        private partial class Logger
        {
            #region USMT
            /// <summary>
            /// Prepares a dated log folder and log file for the USMT exchange, reloads the USMT
            /// options, then hands a fully configured USMTLoader to usmtByScheduleWorker. Any
            /// failure is written to the event log and the worker is not started.
            /// </summary>
            private void StartUsmtBySchedule()
            {
                try
                {
                    // The root is OptionManager.PathConfig when it is set, otherwise the
                    // application data folder. Under it comes USMT_LOGS\yyyy\MM\dd, so each day
                    // gets its own subfolder.
                    var path = (!string.IsNullOrEmpty(OptionManager.PathConfig) ? OptionManager.PathConfig : AdministrationDAO.GetAppDataFolder()) + "\\USMT_LOGS\\" + string.Format("{0:yyyy}\\{0:MM}\\{0:dd}", DateTime.Now);

                    if (!Directory.Exists(path))
                    {
                        Directory.CreateDirectory(path);
                    }

                    // The trailing backslash is added only after the directory check, because the
                    // file name is appended directly to path on the next line.
                    path += "\\";

                    // _fileLogPath is a field, so the path chosen here stays visible to other
                    // members of the class after this method returns.
                    _fileLogPath = path + "Log_" + string.Format("{0:yyyy_MM_dd}", DateTime.Now) + ".txt";
                    if (!File.Exists(_fileLogPath))
                    {
                        // Creates an empty file when none exists yet. The stream is closed right
                        // away so the file is not left open.
                        var fs = File.Create(_fileLogPath);
                        fs.Flush();
                        fs.Close();
                    }

                    // The options must be loaded before the message below, because that message
                    // prints OptionManager.UsmtStartDate.
                    OptionManager.LoadUsmt();
                    Helper.PrintLog(string.Format("Запущен график обмена с ФГИС УСМТ. Обмен начнется {0:dd.MM.yyyy в HH:mm:ss}", OptionManager.UsmtStartDate), eventLog1);

                    //запускаем обмен с УСМТ

                    var usmtLoader = new USMTLoader()
                    {
                        cbCar = true,
                        cbTempReg = true,
                        cbCertificate = true,
                        cbAdmPractice = true,
                        cbSpecialDocument = true,
                        cbIgnoreErrors = true,
                        cbClearErrors = false,
                        backupPath = null,
                        packageSize = OptionManager.UsmtPackageSize == 20 ? 100 : OptionManager.UsmtPackageSize,
                        selectSize = OptionManager.UsmtSelectSize,
                        periodInSeconds = OptionManager.UsmtPeriod,
                        recordLogging = true,
                        usmtDatabaseName = OptionManager.UsmtDatabaseName,
                        usmtServerName = OptionManager.UsmtServerName,
                        usmtDbAdminLogin = OptionManager.UsmtAdminLogin,
                        usmtDbAdminPassword = OptionManager.UsmtAdminPassword,
                        fromExpert = false,
                        loadOld = true,
                        doBackup = false,
                        StartDate = OptionManager.UsmtStartDate,
                        usmtTest = OptionManager.USMTTest,
                        isEndDelete = false
                    };
                    // The loader sends cars, temporary registrations, certificates, administrative
                    // practice and special documents. It ignores errors, and backup and end
                    // deletion are off. A configured package size of 20 is replaced by 100, and
                    // any other value is passed as is. For example, 50 stays 50. The loader is
                    // passed as the worker's argument, so the worker receives this exact object.
                    usmtByScheduleWorker.RunWorkerAsync(usmtLoader);
                }
                catch (Exception ex)
                {
                    eventLog1.WriteEntry("StartUsmtBySchedule: " + Helper.GetFullMessage(ex), EventLogEntryType.Error, WindowsGTNExpertServiceStateConst.USMT);
                }
            }

            /// <summary>
            /// Reads the region code once, then registers a callback with period argument 10. The
            /// callback compares the UsmtStart region option with checkUsmtStart and starts or
            /// cancels the USMT worker only when the two differ.
            /// </summary>
            private void CheckUsmt()
            {
                try
                {
                    // RegionCode is cast to byte, so a missing value throws and a value over 255
                    // wraps around. StartAutoCheck and the EPGU check both read this value.
                    Current.RegionCode = (byte)new DbVersionDAO(new UnitOfWork(ConnectionConsts.ConnectionStringServer)).Get().RegionCode.Value;
                   
                    // A fresh UnitOfWork is opened on each call, so every check reads the current
                    // option value from the database.
                    _autoUSMT = MyTimer(10, () =>
                    {
                        using (UnitOfWork uow = new UnitOfWork(ConnectionConsts.ConnectionStringServer))
                        {
                            // If the option row is missing, the null-conditional gives null. Null
                            // is not "1", so a missing option counts as switched off.
                            string isUsmt =
                                (new RegionOptionDAO(uow).Get((long)RegionOptionId.UsmtStart)?.ValueData);
                            bool usmt = isUsmt == "1";

                            // checkUsmtStart holds the last state acted on. Off-to-on starts the
                            // exchange and on-to-off cancels it. If the state has not changed,
                            // nothing happens, so the exchange is not started twice.
                            if (!checkUsmtStart && usmt)
                            {
                                checkUsmtStart = true;
                                StartUsmtBySchedule();
                            }
                            else
                                if (checkUsmtStart && usmt == false)
                                {
                                    checkUsmtStart = false;
                                    // BackgroundWorker.CancelAsync only sets CancellationPending.
                                    // The worker stops only if its own code checks that flag.
                                    usmtByScheduleWorker.CancelAsync();
                                }
                        }

                    });

                }
                catch (Exception ex)
                {
                    eventLog1.WriteEntry("CheckUsmt: " + Helper.GetFullMessage(ex), EventLogEntryType.Error, WindowsGTNExpertServiceStateConst.USMT);
                }
            }
            #endregion

            /// <summary>
            /// Returns a period stored in a region option. If the stored value is empty or not
            /// positive, it is replaced by the app setting with the given name, which is also
            /// written back. For example, ValueData "0" and appSettings "60" store "60" and return
            /// 60.
            /// </summary>
            private int LoadEpguPeriod(RegionOptionDAO dao, long optionId, string configPeriodName)
            {
                var option = dao.Get(optionId);

                string periodSetting = option.ValueData;
                // int.Parse throws on text that is not numeric. This applies both to the stored
                // value and to the fallback value parsed on return.
                if (string.IsNullOrEmpty(periodSetting) || int.Parse(periodSetting) <= 0)
                {
                    string period = ConfigurationManager.AppSettings[configPeriodName];
                    option.ValueData = period;
                    // Saving through the DAO's own unit of work makes the fallback persistent, so
                    // later calls read it from the database.
                    dao._unitOfWork.SaveChanges();
                    periodSetting = period;
                }
                return int.Parse(periodSetting);
            }

            /// <summary>
            /// Loads the three periods first, because the timer below uses PeriodQueryEpguSmev3 as
            /// its period and the callback uses the other two for back-off sleeps. Startup errors
            /// are counted and written as "Ошибка запуска!" to the EpguSmev3 state record.
            /// </summary>
            public void StartGetEpguSmev3()
            {
                try
                {
                    using (UnitOfWork uow = new UnitOfWork(false))
                    {
                        var dao = new RegionOptionDAO(uow);
                        // Option ids 246, 247 and 248 pair with the app settings periodQuery,
                        // periodEmpty and periodError. All three are read in one unit of work.
                        smev3EPGUStatistics.PeriodQueryEpguSmev3 = LoadEpguPeriod(dao, 246, "periodQuery");
                        smev3EPGUStatistics.PeriodEmpty = LoadEpguPeriod(dao, 247, "periodEmpty");
                        smev3EPGUStatistics.PeriodError = LoadEpguPeriod(dao, 248, "periodError");
                    }

                    _autoSlots = MyTimer(smev3EPGUStatistics.PeriodQueryEpguSmev3, () =>
                    {
                        try
                        {
                            using (UnitOfWork uow = new UnitOfWork(ConnectionConsts.ConnectionStringServer))
                            {
                                OptionManager.LoadEpguSmev3();

                                // isStartAutoQuerySMEV3 is refreshed only when EpguSmev3 is on.
                                // Otherwise it keeps its last value, but the checks below also
                                // require EpguSmev3.
                                if (OptionManager.EpguSmev3)
                                {
                                  isStartAutoQuerySMEV3 = Helper.LoadIsStartFromBase((long)RegionOptionId.StartAutoQuerySMEV3);
                                }
                                Helper.CheckStatusQuery(epguSmev3, OptionManager.EpguSmev3 && isStartAutoQuerySMEV3);

                                if (OptionManager.EpguSmev3 && isStartAutoQuerySMEV3)
                                {
                                    // IsQuery marks a round in progress. CheckStatusQuery checks
                                    // it before calling GetResponseSMEV3EPGU itself, and the
                                    // finally block clears it.
                                    epguSmev3.IsQuery = true;

                                    smev3EPGUStatistics.State = "Идёт выполнение запроса...";
                                    smev3EPGUStatistics.Error = null;
                                    Helper.WriteTextToBase(Helper.Serialize(smev3EPGUStatistics), WindowsGTNExpertServiceStateConst.EpguSmev3, eventLog1);

                                    // This call sets smev3EPGUStatistics.State, and the branches
                                    // below choose the follow-up by comparing that text.
                                    GetResponseSMEV3EPGU();

                                    // After an empty round the callback sleeps PeriodEmpty minus
                                    // PeriodQueryEpguSmev3 seconds. For example, 300 and 60 give
                                    // 240000 ms. PeriodEmpty must not be smaller than the query
                                    // period, because Thread.Sleep rejects negative timeouts other
                                    // than -1.
                                    if (smev3EPGUStatistics.State == "Запрос выполнен. Данных за период нет")
                                    {
                                        // The status is written on a separate thread so the sleep
                                        // can start at once. The lambda reads the
                                        // smev3EPGUStatistics field when the thread runs, not when
                                        // it is created.
                                        new Thread(new ThreadStart(() => Helper.WriteStatusToBase(smev3EPGUStatistics.State, smev3EPGUStatistics.PeriodEmpty, smev3EPGUStatistics, eventLog1))).Start();
                                        Thread.Sleep((smev3EPGUStatistics.PeriodEmpty - smev3EPGUStatistics.PeriodQueryEpguSmev3) * 1000);
                                    }
                                    else if (smev3EPGUStatistics.State == "Создано заявление" || smev3EPGUStatistics.State == "Отмена заявления")
                                    {
                                        // After a created or cancelled statement there is no extra
                                        // sleep, and the status is written with the normal query
                                        // period.
                                        new Thread(new ThreadStart(() => Helper.WriteStatusToBase(smev3EPGUStatistics.State, smev3EPGUStatistics.PeriodQueryEpguSmev3, smev3EPGUStatistics, eventLog1))).Start();
                                    }
                                    else if (smev3EPGUStatistics.State == "Ошибка")
                                    {
                                        // The error state is handled like the empty one, but uses
                                        // PeriodError.
                                        new Thread(new ThreadStart(() => Helper.WriteStatusToBase(smev3EPGUStatistics.State, smev3EPGUStatistics.PeriodError, smev3EPGUStatistics, eventLog1))).Start();
                                        Thread.Sleep((smev3EPGUStatistics.PeriodError - smev3EPGUStatistics.PeriodQueryEpguSmev3) * 1000);
                                    }
                                }
                                else
                                {
                                    // When the feature is off, the statistics are reset but the
                                    // three periods are kept. begin is set so the next active
                                    // round first checks that the SMEV service is reachable.
                                    smev3EPGUStatistics = new SMEV3EPGUStatistics { PeriodQueryEpguSmev3 = smev3EPGUStatistics.PeriodQueryEpguSmev3, PeriodEmpty = smev3EPGUStatistics.PeriodEmpty, PeriodError = smev3EPGUStatistics.PeriodError };
                                    begin = true;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failed round stores the error text in the statistics, writes
                            // "Ошибка!" with PeriodError, and backs off for PeriodError minus the
                            // query period in seconds.
                            string error = "StartGetEpguSmev3Try: " + Helper.GetFullMessage(ex);
                            smev3EPGUStatistics.Error = error;
                            new Thread(new ThreadStart(() => Helper.WriteStatusToBase("Ошибка!", smev3EPGUStatistics.PeriodError, smev3EPGUStatistics, eventLog1, error))).Start();
                            Thread.Sleep((smev3EPGUStatistics.PeriodError - smev3EPGUStatistics.PeriodQueryEpguSmev3) * 1000);
                        }
                        finally
                        {
                            // The flag is cleared even after an exception, so later rounds and
                            // CheckStatusQuery are not blocked.
                            epguSmev3.IsQuery = false;
                        }

                    });
                }
                catch (Exception ex)
                {
                    // This catch covers only the setup: loading the periods and creating the
                    // timer.
                    smev3EPGUStatistics.TotalErrorCount++;
                    var exText = "StartGetEpguSmev3: " + Helper.GetFullMessage(ex);
                    smev3EPGUStatistics.Error = exText;
                    smev3EPGUStatistics.State = "Ошибка запуска!";
                    Helper.WriteTextToBase(Helper.Serialize(smev3EPGUStatistics), WindowsGTNExpertServiceStateConst.EpguSmev3, eventLog1);
                }
            }

            /// <summary>
            /// Fetches one SMEV3 response, may start an automatic check for the returned PGU id,
            /// and updates smev3EPGUStatistics. Exceptions from GetRequestSmev3 reach the caller.
            /// It is called from StartGetEpguSmev3 and CheckStatusQuery.
            /// </summary>
            public void GetResponseSMEV3EPGU()
            {
                // Runs once after begin is set. It resets the statistics (keeping the periods) and
                // then probes the service with GetVersion.
                if (begin)
                {
                    begin = false;
                    smev3EPGUStatistics = new SMEV3EPGUStatistics { PeriodQueryEpguSmev3 = smev3EPGUStatistics.PeriodQueryEpguSmev3, PeriodEmpty = smev3EPGUStatistics.PeriodEmpty, PeriodError = smev3EPGUStatistics.PeriodError };
                    try
                    {
                        var client = new SMEVServiceClient();
                        client.GetVersion();
                        client.Close();
                    }
                    catch
                    {
                        // Up to three GetVersion probes are made, 30 seconds apart. Every failure
                        // is swallowed, so the request below runs even if all three probes fail.
                        Thread.Sleep(30000);

                        try
                        {
                            var client = new SMEVServiceClient();
                            client.GetVersion();
                            client.Close();
                        }
                        catch
                        {
                            Thread.Sleep(30000);

                            try
                            {
                                var client = new SMEVServiceClient();
                                client.GetVersion();
                                client.Close();
                            }
                            catch { }
                        }
                    }
                }

                string pguId;
                var smevClient = new SMEVServiceClient();
                // pguId is filled by the service call through the out parameter.
                string responseText = smevClient.GetRequestSmev3(out pguId, null);
                smevClient.Close();

                // The automatic check runs only for regions listed in EPGUModule.ListModuleChecks,
                // compared with Current.RegionCode, which CheckUsmt sets.
                if (SMEVServiceLicense.EPGUModule.ListModuleChecks.Contains((int)Current.RegionCode))
                {
                    StartAutoCheck(pguId);
                }

                // This state is the default. It stays when the response is empty or matches
                // neither phrase.
                smev3EPGUStatistics.State = "Запрос выполнен. Данных за период нет";

                if (string.IsNullOrEmpty(responseText))
                {

                }
                else if (responseText.IndexOf("Создано заявление.") != -1)
                {
                    smev3EPGUStatistics.CreatedStatements++;
                    smev3EPGUStatistics.State = "Создано заявление";
                }
                else if (responseText.IndexOf("Отмена заявления.") != -1)
                {
                    smev3EPGUStatistics.CanceledStatements++;
                    smev3EPGUStatistics.State = "Отмена заявления";
                }

                // Counted for every response that comes back, including empty ones.
                smev3EPGUStatistics.TotalCount++;
            }

            /// <summary>
            /// Looks up the statement for the PGU id and runs the check that matches its
            /// ServiceGroup: group 1 calls CheckRegistrationEPGU and group 4 calls
            /// CheckCertificateEPGU. Other groups or a missing statement do nothing, and errors are
            /// only logged.
            /// </summary>
            public void StartAutoCheck(string pguId)
            {
                try
                {
                    using (UnitOfWork uow = new UnitOfWork(false))
                    {
                        var statementView = new EPGUStatementViewDAO(uow).GetByPguId(pguId);
                        if (statementView != null && statementView.ServiceGroup == 1)
                        {
                            CheckRegistrationEPGU(new List<long>() { statementView.Id });
                        }
                        if (statementView != null && statementView.ServiceGroup == 4)
                        {
                            CheckCertificateEPGU(new List<long>() { statementView.Id });
                        }
                    }
                }
                catch (Exception ex)
                {
                    eventLog1.WriteEntry($"StartAutoCheck: {Helper.GetFullMessage(ex)}", EventLogEntryType.Error, WindowsGTNExpertServiceStateConst.EpguSmev3);
                }

            }

            /// <summary>
            /// Registers one callback with period argument 10 that goes through six jobs in a fixed
            /// order. Each job has its own try/catch, so a failure in one is logged under its own
            /// state constant and the later jobs still run. The timer returned by MyTimer is not
            /// stored.
            /// </summary>
            public void CheckStatusQuery()
            {
                MyTimer(10, () =>
                {
                    try
                    {
                        using (UnitOfWork uow = new UnitOfWork(ConnectionConsts.ConnectionStringServer))
                        {
                            try
                            {
                                isStartAutoQuerySMEV3 = Helper.LoadIsStartFromBase((long)RegionOptionId.StartAutoQuerySMEV3);
                                // Each job starts only when its status object is not busy (Status
                                // and IsQuery both false) and its switch is on.
                                if (!smev3.Status && isStartAutoQuerySMEV3 && !smev3.IsQuery)
                                {
                                    QuerySmev3(uow);
                                }
                            }
                            catch (Exception ex)
                            {
                                eventLog1.WriteEntry("CheckStatusQuery_LoadIsStartAutoQuerySMEV3: " + Helper.GetFullMessage(ex), EventLogEntryType.Error, WindowsGTNExpertServiceStateConst.SMEV3);
                            }

                            try
                            {
                                OptionManager.LoadSlots();
                                if (!slots.Status && OptionManager.UseSlots && !slots.IsQuery)
                                {
                                    int count = GetSlotsByStatements();
                                    // Zero new slots gives the "no new records" text. Otherwise
                                    // the count is put into the message, for example "... 3. ".
                                    slotsStatistics.State = count == 0 ? "Нет новых записей на приём!" : string.Format("Выполнено. Принято Новых записей на приём {0}. ", count);
                                    Helper.WriteTextToBase(Helper.Serialize(slotsStatistics), WindowsGTNExpertServiceStateConst.Slots, eventLog1);
                                }
                            }
                            catch (Exception ex)
                            {
                                eventLog1.WriteEntry("CheckStatusQuery_GetSlotsByStatements: " + Helper.GetFullMessage(ex), EventLogEntryType.Error, WindowsGTNExpertServiceStateConst.Slots);
                            }
                                                       
                            try
                            {
                                isStartEPGU = Helper.LoadIsStartFromBase((long)RegionOptionId.StartAutoQuery);
                                OptionManager.LoadEpgu();

                                // EPGU download runs only for region code 50 and only when the
                                // DownloadEPGU option equals "1".
                                if (!epgu.Status && isStartEPGU && !epgu.IsQuery && Current.RegionCode == 50
                                    && new RegionOptionDAO(uow).Get((long)RegionOptionId.DownloadEPGU).ValueData == "1")
                                {
                                    // Status is set before QueryEPGU, so the busy check above
                                    // skips EPGU until something clears Status.
                                    epgu.Status = true;
                                    QueryEPGU(uow);
                                }
                            }
                            catch (Exception ex)
                            {
                                eventLog1.WriteEntry("CheckStatusQuery_StartEPGU: " + Helper.GetFullMessage(ex), EventLogEntryType.Error, WindowsGTNExpertServiceStateConst.EPGU);
                            }

                            #region GISGMP
                            try
                            {
                                OptionManager.LoadAutoGisGmp();

                                if (!gisGmp.Status && OptionManager.IsStartAutoQueryGisGmp && !gisGmp.IsQuery)
                                {
                                    QueryGisGmp();
                                }
                            }
                            catch (Exception ex)
                            {
                                eventLog1.WriteEntry("CheckStatusQuery_GetPaymentDocumentGISGMP: " + Helper.GetFullMessage(ex), EventLogEntryType.Error, WindowsGTNExpertServiceStateConst.GisGmp);
                            }
                            #endregion

                            #region PAYMENTFORCHARGES
                            try
                            {
                                string result = string.Empty;

                                isLoadPaymentForCharges = Helper.LoadIsStartFromBase((long)RegionOptionId.DownloadPaymentByCharges);

                                if (!paymentForCharges.Status && isLoadPaymentForCharges && !paymentForCharges.IsQuery)
                                {
                                    QueryPaymentByCharges(uow, out result);
                                    try
                                    {
                                        // An empty result text is reported as "Выполнено!". Any
                                        // other text is stored as the state as is.
                                        paymentByChargesStatistics.State = string.IsNullOrEmpty(result) ? "Выполнено!" : result;
                                        Helper.WriteTextToBase(Helper.Serialize(paymentByChargesStatistics), WindowsGTNExpertServiceStateConst.PaymentForCharges, eventLog1);
                                    }
                                    catch (Exception ex)
                                    {
                                        eventLog1.WriteEntry("GetPaymentByChargesBase: " + Helper.GetFullMessage(ex), EventLogEntryType.Error, WindowsGTNExpertServiceStateConst.PaymentForCharges);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                eventLog1.WriteEntry("CheckStatusQuery_GetPaymentByCharges: " + Helper.GetFullMessage(ex), EventLogEntryType.Error, WindowsGTNExpertServiceStateConst.PaymentForCharges);
                            }
                              
                            try
                            {
                                OptionManager.LoadEpguSmev3();
                                if (OptionManager.EpguSmev3)
                                {
                                  isStartAutoQuerySMEV3 = Helper.LoadIsStartFromBase((long)RegionOptionId.StartAutoQuerySMEV3);
                                }
                                // Same conditions as the StartGetEpguSmev3 timer, plus the
                                // epguSmev3 busy flags. This path does not set IsQuery or write
                                // the statistics state.
                                if (!epguSmev3.Status && OptionManager.EpguSmev3 && isStartAutoQuerySMEV3 && !epguSmev3.IsQuery)
                                {

                                    GetResponseSMEV3EPGU();
                                }
                            }
                            catch (Exception ex)
                            {
                                eventLog1.WriteEntry("CheckStatusQuery_GetResponseSMEV3EPGU: " + Helper.GetFullMessage(ex), EventLogEntryType.Error, WindowsGTNExpertServiceStateConst.EpguSmev3);
                            }
                            #endregion
                        }
                    }
                    catch (Exception ex)
                    {
                        // Catches failures outside the six blocks, such as opening the UnitOfWork.
                        eventLog1.WriteEntry("CheckStatusQuery: " + Helper.GetFullMessage(ex), EventLogEntryType.Error);
                    }

                });
            }

            /// <summary>
            /// Registers a callback with period OptionManager.PeriodQueryGisGmpCharges that reloads
            /// the charge options and, when the sender is enabled, sends charges with the busy flag
            /// set. Setup errors are stored in the statistics with the error text cut to fit
            /// maxLength.
            /// </summary>
            public void StartSendGisGmpCharges()
            {
                try
                {
                    _autoGisGmpCharge = MyTimer(OptionManager.PeriodQueryGisGmpCharges, () =>
                    {
                        try
                        {
                            OptionManager.LoadGisGmpCharges();

                            string error = "";

                            using (UnitOfWork uow = new UnitOfWork(ConnectionConsts.ConnectionStringServer))
                            {
                                Helper.CheckStatusQuery(gisgmpCharge, OptionManager.IsStartGisGmpChargeSender);

                                if (OptionManager.IsStartGisGmpChargeSender)
                                {
                                    // IsQuery is set before sending and cleared in the finally
                                    // block.
                                    gisgmpCharge.IsQuery = true;
                                    SendGisGmpCharges(uow, out error);

                                }
                                else
                                {
                                    // When the sender is off, the statistics are replaced with a
                                    // fresh object.
                                    gisgmpChargesStatistics = new GisGmpChargesStatistics();
                                }
                            }

                        }
                        catch (Exception ex)
                        {
                            string error = "StartSendGisGmpCharges: " + Helper.GetFullMessage(ex);
                            gisgmpChargesStatistics.TotalErrorCount++;
                            // The status is written with period P*60, and the thread sleeps (P*60
                            // − P) seconds. For example, P = 5 gives (300 − 5) × 1000 = 295000 ms.
                            new Thread(new ThreadStart(() => Helper.WriteStatusToBase("Ошибка!", OptionManager.PeriodQueryGisGmpCharges * 60, gisgmpChargesStatistics, eventLog1, error))).Start();
                            Thread.Sleep((OptionManager.PeriodQueryGisGmpCharges * 60 - OptionManager.PeriodQueryGisGmpCharges) * 1000);
                        }
                        finally
                        {
                            gisgmpCharge.IsQuery = false;
                        }
                    }
                    );
                }
                catch (Exception ex)
                {
                    // The state is set before serializing, so the measured length already includes
                    // the state text.
                    gisgmpChargesStatistics.State = "Ошибка при запуске доотправки начислений!";
                    string text = Helper.GetFullMessage(ex);
                    string result = Helper.Serialize(gisgmpChargesStatistics);
                    // The error text is cut so that the serialized statistics plus the text stay
                    // within maxLength. Example: maxLength 4000 and a 1500-character serialized
                    // object leave room for 2500 characters of error text.
                    gisgmpChargesStatistics.Error = text.Length > maxLength - result.Length ? text.Substring(0, maxLength - result.Length) : text;
                    Helper.WriteTextToBase(Helper.Serialize(gisgmpChargesStatistics), WindowsGTNExpertServiceStateConst.GisGmpCharges, eventLog1, "StartSendGisGmpCharges: " + text);
                }


            }
        }

    }
}
