/*
 * Polls an appointment web service for slots booked on statements, runs scheduled cleanups of SMEV
 * logs and notifications, and starts and drives EPGU status polling. The slot poll logs in and
 * queries the service once per pending statement, and stores a slot start only when the slot's
 * department matches the inspectorate's option. Each cleanup has a Start method that reloads its
 * options and queues the worker on the thread pool when cleanup is enabled, idle and due. The
 * worker deletes aged records, writes statistics, then moves the next due date forward by the
 * period. StartEPGU checks two start flags and the region code, then creates a timer that polls
 * either a PGU client or an SMEV client and raises notifications for statements that are overdue.
 */
using System;
using System.Data.Common;
using System.Threading;
using System.IO;
using System.Collections.Generic;
using System.ServiceModel;
using System.Text.RegularExpressions;
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.ServiceProcess;
using System.Diagnostics;
using IS.GTNExpert.DAL.Common;
using IS.GTNExpert.Core.Data;
using IS.GTNExpert.Core.Data.Consts;
using IS.GTNExpert.BLL.NSI;
using IS.GTNExpert.DAL.Registration;
using IS.GTNExpert.Platform.Core.Data;
using IS.GTNExpert.Platform.DAL.Common;
using IS.GTNExpert.Platform.Common;
using SMEVServiceLicense;
using IS.GTNExpert.Core.Configuration;
using IS.GTNExpert.Platform.BLL;
using Microsoft.VisualBasic;
using IS.GTNExpert.DAL.AdministrativeViolation;
using IS.GTNExpert.DAL.SMEV;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Common;
using System.Data.SqlClient;
using Hangfire;
using Hangfire.Storage.SQLite;
using IS.GTNExpert.Platform.Core.Data.Consts;

namespace GTNExpertService
{
    public partial class Service1 : ServiceBase
    {
        private partial class Logger
        {
            #region Запись на прием
            /// <summary>
            /// проверяет сотсояние заявления, при наличии записи на прием записывает в базу
            /// </summary>
            /// <returns>количество слотов найденных по заявкам</returns>
            public int GetSlotsByStatements()
            {
                // Holds the number of slots actually saved. It is added to CountRecordSlots and
                // returned even when a later statement throws, so slots saved before the failure
                // are still counted.
                int count = 0;

                try
                {
                    // Each run counts as an attempt and resets Error before any work. A failure
                    // later in this run therefore sets a fresh error rather than keeping the one
                    // from the previous run.
                    slotsStatistics.TotalCount++;
                    slotsStatistics.LastDate = DateTime.Now;
                    slotsStatistics.Error = null;

                    // The only use of this connection is to test that the server can be reached.
                    // All reads and writes go through the UnitOfWork below, which uses the same
                    // connection string.
                    using (SqlConnection sqlConnection = new SqlConnection(ConnectionConsts.ConnectionStringServer))
                    {
                        bool isNotError = true;
                        try
                        {
                            sqlConnection.Open();
                        }
                        catch (Exception ex)
                        {
                            string error = "GetSlotsByStatementsSqlConnection: " + Helper.GetFullMessage(ex);
                            // When the open fails, the query block is skipped and the method
                            // returns 0 without throwing. The failure shows up only in the error
                            // counter and the status record.
                            isNotError = false;
                            slotsStatistics.TotalErrorCount++;
                            // The status write runs on its own thread, so this method returns
                            // without waiting for the database write.
                            new Thread(() => Helper.WriteStatusToBase("Запись на прием (Отсутствует подключение к БД!)", OptionManager.PeriodQuerySlots, slotsStatistics, eventLog1, error)).Start();
                        }

                        try
                        {
                            if (isNotError)
                                using (UnitOfWork unitOfWork = new UnitOfWork(ConnectionConsts.ConnectionStringServer))
                                {
                                    // Statements come from GetForRequestSlots, limited by
                                    // PeriodDays. Any exception inside this loop ends it for all
                                    // remaining statements, but slots already saved stay saved and
                                    // counted.
                                    foreach (EPGUStatementView statementView in new IS.GTNExpert.DAL.EPGU.EPGUStatementViewDAO(unitOfWork).GetForRequestSlots(OptionManager.PeriodDays))
                                    {
                                        #region CookieWebRequest

                                        // A new login is made for each statement. Its only output
                                        // used later is the Set-Cookie header, which carries the
                                        // session to the appointments request.
                                        HttpWebRequest loginRequest = (HttpWebRequest)WebRequest.Create(OptionManager.UrlSlots + "/login?username=" + OptionManager.LoginSlots + "&password=" + OptionManager.PasswordSlots);
                                        loginRequest.Method = "GET";
                                        loginRequest.Accept = "application/json";
                                        HttpWebResponse loginResponse = (HttpWebResponse)loginRequest.GetResponse();
                                        StreamReader loginReader = new StreamReader(loginResponse.GetResponseStream());
                                        // The header is read before the response is closed,
                                        // because it cannot be read from the response after Close.
                                        string cookiesresponse = loginResponse.GetResponseHeader("Set-Cookie");
                                        StringBuilder strAnswerCookie = new StringBuilder();
                                        strAnswerCookie.Append(loginReader.ReadToEnd());
                                        loginResponse.Close();

                                        // Appointments are requested by the statement's PguId. The
                                        // same URL is used again as the cookie scope for
                                        // SetCookies.
                                        HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(OptionManager.UrlSlots + "/equeue/appointments?orderid=" + statementView.PguId);
                                        httpWebRequest.Method = "GET";
                                        httpWebRequest.Accept = "application/json";

                                        // A freshly created HttpWebRequest has no cookie
                                        // container, so one must exist before SetCookies can add
                                        // the login cookies.
                                        if (httpWebRequest.CookieContainer == null)
                                        {
                                            httpWebRequest.CookieContainer = new CookieContainer();
                                        }

                                        // The cookies that the login call set are sent back under
                                        // their own names and values. A null header would make
                                        // SetCookies throw, and the catch below then aborts the
                                        // remaining statements.
                                        httpWebRequest.CookieContainer.SetCookies(new Uri(OptionManager.UrlSlots + "/equeue/appointments?orderid=" + statementView.PguId),
                                                                                  cookiesresponse);

                                        #endregion

                                        // GetResponse throws WebException for a non-success HTTP
                                        // status. That exception reaches the catch below and stops
                                        // the loop.
                                        HttpWebResponse response = (HttpWebResponse)httpWebRequest.GetResponse();
                                        StreamReader streamReader = new StreamReader(response.GetResponseStream());

                                        StringBuilder strAnswer = new StringBuilder();
                                        strAnswer.Append(streamReader.ReadToEnd());

                                        var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                                        // The body is expected to be a JSON array of OccupiedSlot.
                                        // Each element supplies slot.department for the filter and
                                        // slot.start for the stored value.
                                        List<OccupiedSlot> occupiedSlots = serializer.Deserialize<List<OccupiedSlot>>(strAnswer.ToString());
                                        response.Close();

                                        foreach (OccupiedSlot data in occupiedSlots)
                                        {
                                            // The department option is looked up again for every
                                            // slot, from the statement's inspectorate code and
                                            // option 218.
                                            Option departmentOption = new OptionDAO(unitOfWork).Get(
                                                new InspectorateDAO(unitOfWork).GetByCode(statementView.Inspectorate).Id,
                                                218);
                                            // Only slots whose department equals the option value
                                            // are stored, and count grows only when SetSlotByPguId
                                            // reports success. For example, 3 slots with 2
                                            // matching departments, both saved, add 2.
                                            if (data.slot.department == departmentOption.ValueData)
                                                if (new IS.GTNExpert.DAL.EPGU.EPGUStatementViewDAO(unitOfWork).SetSlotByPguId(statementView.PguId, data.slot.start))
                                                    count++;
                                        }
                                    }
                                }
                        }
                        catch (Exception ex)
                        {
                            // Errors from the login, query, JSON parsing or database writes all
                            // arrive here with this prefix. The error counter goes up, and count
                            // keeps whatever was saved before the failure.
                            string error = "GetSlotsByStatementsExistsBD: " + Helper.GetFullMessage(ex);
                            slotsStatistics.TotalErrorCount++;
                            new Thread(() => Helper.WriteStatusToBase("Ошибка при запросе записей на приём!)", OptionManager.PeriodQuerySlots, slotsStatistics, eventLog1, error)).Start();
                        }

                        sqlConnection.Close();
                    }
                }
                catch (Exception ex)
                {
                    // The outer catch covers the statistics updates and the construction of the
                    // connection, which run outside the inner handlers.
                    string error = "GetSlotsByStatements: " + Helper.GetFullMessage(ex);

                    slotsStatistics.TotalErrorCount++;
                    new Thread(() => Helper.WriteStatusToBase("Ошибка при проверке доступности!)", OptionManager.PeriodQuerySlots, slotsStatistics, eventLog1, error)).Start();
                }

                // The running total grows across runs. For example, a total of 10 and a run that
                // saves 3 give 13.
                slotsStatistics.CountRecordSlots = slotsStatistics.CountRecordSlots + count;
                return count;
            }
            #endregion

            #region Очистка журнала СМЭВ
            /// <summary>
            /// Запуск процесса очистки СМЭВ журнала
            /// </summary>
            public void StartSmevAutoclean(object o)
            {
                try
                {
                    // The options are reloaded on every call, so changes to the enable flag, age,
                    // period or next date take effect without a restart.
                    OptionManager.LoadSmevAutoclean();

                    // Cleanup is queued only when it is enabled, not already running, and has no
                    // due date or a due date that has passed. A null date, as on a first run,
                    // queues it at once.
                    if (OptionManager.IsSmevAutocleanEnabled && !_smevLogsCleanStarted && (OptionManager.NextSmevAutocleanDate == null || OptionManager.NextSmevAutocleanDate <= DateTime.Now))
                    {
                        // The work runs on a pool thread, so this method returns right after
                        // queuing it.
                        ThreadPool.QueueUserWorkItem(CleanOutdatedSmevLogs);
                    }
                }
                catch (Exception ex)
                {
                    // State is set before serializing, so the serialized text used for the length
                    // limit already includes the error state.
                    smevCleanStatistics.State = "Ошибка!";
                    string error = Helper.GetFullMessage(ex);
                    string serialized = Helper.Serialize(smevCleanStatistics);
                    // The error text is cut so that the serialized statistics plus the error fit
                    // within maxLength. The serialized length is measured before Error is
                    // assigned, so the limit is measured against the other fields only. For
                    // example, with maxLength 4000 and 600 characters of other fields, the error
                    // is cut to 3400 characters.
                    smevCleanStatistics.Error = error.Length > maxLength - serialized.Length ? error.Substring(0, maxLength - serialized.Length) : error;
                    Helper.WriteTextToBase(Helper.Serialize(smevCleanStatistics), WindowsGTNExpertServiceStateConst.SmevClean, eventLog1, "StartSmevAutoclean: " + error);
                    // Clearing the flag lets a later call queue cleanup again after a failed
                    // start.
                    _smevLogsCleanStarted = false;
                }
            }
            /// <summary>
            /// Очистка устаревших записей журнала СМЭВ.
            /// </summary>
            /// <param name="callback">Необходим, чтобы метод можно было запускать в потоке c помощью ThreadPool.QueueUserWork.</param>
            private void CleanOutdatedSmevLogs(object callback)
            {
                // This check and the assignment below are not atomic. Two pool threads entering
                // together could both pass the check. The guard in StartSmevAutoclean only narrows
                // that window.
                if (_smevLogsCleanStarted)
                    return;
                
                // The flag is raised before any database work, and the finally block below lowers
                // it on both success and failure.
                _smevLogsCleanStarted = true;

                // The SqlConnection is opened inside the try, so a server that cannot be reached
                // goes to the catch. The finally block still reschedules the next run.
                using (SqlConnection sqlConnection = new SqlConnection(ConnectionConsts.ConnectionStringServer))
                {
                    using (UnitOfWork unitOfWork = new UnitOfWork(ConnectionConsts.ConnectionStringServer))
                    {
                        SMEVLogDAO smevLogDAO = new SMEVLogDAO(unitOfWork);

                        try
                        {
                            sqlConnection.Open();
                            smevCleaner = new OutdatedEntitiesCleaner(smevLogDAO);
                            smevCleanStatistics.LastDate = DateTime.Now;
                            // The cleaner deletes SMEV log records older than SmevAutocleanAge and
                            // returns how many it removed. That number is stored in the statistics
                            // and used to pick the status message.
                            long deletedSmevCount = smevCleaner.ClearOutdatedEntities(OptionManager.SmevAutocleanAge);
                            smevCleanStatistics.CountSmevLogsDeleted = deletedSmevCount;
                            // The period is multiplied by 86400, the number of seconds in a day. A
                            // PeriodSmevClean of 7 gives 604800.
                            int periodClean = 86400 * OptionManager.PeriodSmevClean;
                            // A result of zero picks the "no outdated logs" message, and any other
                            // result puts the deleted count into the message.
                            new Thread(() => Helper.WriteStatusToBase(deletedSmevCount == 0 ? "Нет устаревших логов!" : string.Format("Выполнено. Удалено устаревших логов: {0}", deletedSmevCount), periodClean, smevCleanStatistics, eventLog1)).Start();
                        }
                        catch (Exception ex)
                        {
                            string error = "Ошибка: " + Helper.GetFullMessage(ex);
                            smevCleanStatistics.Error = error;
                            smevCleanStatistics.State = "Ошибка";
                            eventLog1.WriteEntry("SmevClean " + error, EventLogEntryType.Error, WindowsGTNExpertServiceStateConst.SmevClean);
                            // The error goes to two places: the Windows event log under the
                            // SmevClean category, and the state record through Helper.Base.
                            Helper.Base(WindowsGTNExpertServiceStateConst.SmevClean, Helper.Serialize(smevCleanStatistics), eventLog1);
                        }
                        finally
                        {
                            if (smevCleaner != null)
                                smevCleaner.Dispose();

                            // Rescheduling happens in finally, so after a failed run the next
                            // attempt also waits a full period. The new date is saved through
                            // OptionManager and copied into the statistics for display.
                            OptionManager.NextSmevAutocleanDate = SetPeriod(OptionManager.PeriodSmevClean);
                            OptionManager.Save();
                            smevCleanStatistics.NextDate = OptionManager.NextSmevAutocleanDate;
                            _smevLogsCleanStarted = false;
                        }
                    }
                }
            }
            #endregion

            #region Очитска уведомлений
            /// <summary>
            /// Запуск процесса очистки уведомлений
            /// </summary>
            public void StartNotificationsAutoclean(object o)
            {
                try
                {
                    // This method mirrors StartSmevAutoclean but reads the notification options
                    // and uses its own flag and statistics.
                    OptionManager.LoadNotificationsAutoclean();

                    // The due check works as in the SMEV branch: the cleanup must be enabled and
                    // idle, and its date must be null or already past.
                    if (OptionManager.IsNotificationsAutocleanEnabled && !_notificationsCleanStarted && (OptionManager.NextNotificationsAutocleanDate == null || OptionManager.NextNotificationsAutocleanDate <= DateTime.Now))
                    {
                        ThreadPool.QueueUserWorkItem(CleanOutdatedNotifications);
                    }
                }
                
                catch (Exception ex)
                {
                    notificationsCleanStatistics.State = "Ошибка!";
                    string error = Helper.GetFullMessage(ex);
                    string serialized = Helper.Serialize(notificationsCleanStatistics);
                    // The error is cut the same way as in the SMEV branch. The cut length is
                    // maxLength minus the length of the statistics serialized before Error is set.
                    notificationsCleanStatistics.Error = error.Length > maxLength - serialized.Length ? error.Substring(0, maxLength - serialized.Length) : error;
                    Helper.WriteTextToBase(Helper.Serialize(notificationsCleanStatistics), WindowsGTNExpertServiceStateConst.NotificationsClean, eventLog1, "StartNotificationsAutoclean: " + error);
                    _notificationsCleanStarted = false;
                }
            }

            /// <summary>
            /// Очистка устаревших уведомлений.
            /// </summary>
            /// <param name="callback">Необходим, чтобы метод можно было запускать в потоке c помощью ThreadPool.QueueUserWork.</param>
            private void CleanOutdatedNotifications(object callback)
            {
                // The flag guards against a second run in the same way as _smevLogsCleanStarted
                // does in the SMEV worker.
                if (_notificationsCleanStarted)
                    return;
                
                _notificationsCleanStarted = true;
                
                // As in the SMEV worker, this connection only tests that the server is reachable.
                // The deletions go through the NotificationDAO built on the UnitOfWork.
                using (SqlConnection sqlConnection = new SqlConnection(ConnectionConsts.ConnectionStringServer))
                {
                    using (UnitOfWork unitOfWork = new UnitOfWork(ConnectionConsts.ConnectionStringServer))
                    {
                        NotificationDAO notificationDAO = new NotificationDAO(unitOfWork);
                        

                        try
                        {
                            sqlConnection.Open();
                            notificationsCleaner = new OutdatedEntitiesCleaner(notificationDAO);
                            notificationsCleanStatistics.LastDate = DateTime.Now;
                            // The cleaner deletes notifications older than
                            // NotificationsAutocleanAge and returns the count, which is used for
                            // the statistics and the status text.
                            long deletedNotificationsCount = notificationsCleaner.ClearOutdatedEntities(OptionManager.NotificationsAutocleanAge);
                            notificationsCleanStatistics.CountNotificationsDeleted = deletedNotificationsCount;
                            // The period in days becomes seconds, so 3 days gives 259200.
                            int periodClean = 86400 * OptionManager.PeriodNotificationsClean;
                            new Thread(() => Helper.WriteStatusToBase(deletedNotificationsCount == 0 ? "Нет устаревших уведомлений!" : string.Format("Выполнено. Удалено устаревших уведомлений: {0}", deletedNotificationsCount), periodClean, notificationsCleanStatistics, eventLog1)).Start();
                        }
                        catch (Exception ex)
                        {
                            string error = "Ошибка: " + Helper.GetFullMessage(ex);
                            notificationsCleanStatistics.Error = error;
                            notificationsCleanStatistics.State = "Ошибка";
                            // Failures are logged under the NotificationsClean category and then
                            // written to the state record through Helper.Base.
                            eventLog1.WriteEntry("NotificationsClean " + error, EventLogEntryType.Error, WindowsGTNExpertServiceStateConst.NotificationsClean);
                            Helper.Base(WindowsGTNExpertServiceStateConst.NotificationsClean, Helper.Serialize(notificationsCleanStatistics), eventLog1);
                        }
                        finally
                        {
                            if (notificationsCleaner != null)
                                notificationsCleaner.Dispose();
                            // The next due date moves forward whether the run succeeded or failed,
                            // and it is saved before the running flag is cleared.
                            OptionManager.NextNotificationsAutocleanDate = SetPeriod(OptionManager.PeriodNotificationsClean);
                            OptionManager.Save();
                            notificationsCleanStatistics.NextDate = OptionManager.NextNotificationsAutocleanDate;
                            _notificationsCleanStarted = false;
                        }
                    }
                }
            }
            #endregion

            #region Настройки
            /// <summary>
            /// DownloadConfig fills these nine properties from region options 193 to 201, in the
            /// order declared here. Until it runs, they keep their default value of null.
            /// </summary>
            public RegionOption CarRegistrationMain { get; set; }

            public RegionOption CarRegistrationEdit { get; set; }

            public RegionOption CarDeregistration { get; set; }

            public RegionOption CarDeregistrationWithWriteOff { get; set; }

            public RegionOption CarTransit { get; set; }

            public RegionOption CarRegistrationUsedDuplicate { get; set; }

            public RegionOption CertificateIssue { get; set; }

            public RegionOption CertificateIssueChange { get; set; }

            public RegionOption InspectorateAutoId { get; set; }
            #endregion

            #region Обработка заявлений РПГУ


            /// <summary>
            /// Производит начальную проверку настроек для обработки заявлений по РПГУ
            /// </summary>
            public void StartEPGU()
            {
                try
                {
                    // The UnitOfWork opened here is used only to read the region code. Every other
                    // step opens its own.
                    using (UnitOfWork unitOfWork = new UnitOfWork(ConnectionConsts.ConnectionStringServer))
                    {
                        // The start flag stored under option 202 is read again on every timer tick
                        // in StartGetStatusEPGU. This allows polling to be switched off without a restart,
                        // while the timer itself keeps running.
                        isStartEPGU = Helper.LoadIsStartFromBase((long)RegionOptionId.StartAutoQuery);

                        // With the start flag off, no configuration is loaded and no polling timer
                        // is created in this method.
                        if (isStartEPGU)
                        {
                            DownloadConfig();

                            // The region code from the database version record is cast to a byte
                            // and stored in Current. Later DAO queries filter by it, and the
                            // branch below chooses a polling mode from it.
                            Current.RegionCode = (byte)new DbVersionDAO(unitOfWork)
                                .Get().RegionCode;

                            // A second flag, ConfigEnableEPGU, must also be set before any polling
                            // is started.
                            if (Helper.LoadIsStartFromBase(RegionOptionConst.ConfigEnableEPGU))
                            {
                                // Code 50 starts the response handling and timer polling through
                                // the PGU client. Code 77 starts timer polling through the SMEV
                                // client only. Any other code starts nothing.
                                if (Current.RegionCode == 50)
                                {
                                    StartGetResponseEPGU();
                                    StartGetStatusEPGU(true);
                                }
                                else if (Current.RegionCode == 77)
                                {
                                    StartGetStatusEPGU(false);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    epguStatistics.State = "Ошибка запуска запросов заявлений РПГУ!";
                    string error = Helper.GetFullMessage(ex);
                    string serialized = Helper.Serialize(epguStatistics);
                    // The error is cut to fit within maxLength together with the statistics
                    // serialized beforehand, the same way as in the cleanup branches.
                    epguStatistics.Error = error.Length > maxLength - serialized.Length ? error.Substring(0, maxLength - serialized.Length) : error;
                    Helper.WriteTextToBase(Helper.Serialize(epguStatistics), WindowsGTNExpertServiceStateConst.EPGU, eventLog1, "StartEPGU: " + error);
                }
            }

            /// <summary>
            /// Загружает настройки для обработки заявлений РПГУ
            /// </summary>
            public void DownloadConfig()
            {
                using (UnitOfWork unitOfWork = new UnitOfWork(ConnectionConsts.ConnectionStringServer))
                {
                    // The options are read by fixed numeric ids. Each value is kept as a
                    // RegionOption object, as returned by Get.
                    RegionOptionDAO regionOptionDAO = new RegionOptionDAO(unitOfWork);

                    CarRegistrationMain = regionOptionDAO.Get(193);

                    CarRegistrationEdit = regionOptionDAO.Get(194);

                    CarDeregistration = regionOptionDAO.Get(195);

                    CarDeregistrationWithWriteOff = regionOptionDAO.Get(196);

                    CarTransit = regionOptionDAO.Get(197);

                    CarRegistrationUsedDuplicate = regionOptionDAO.Get(198);

                    CertificateIssue = regionOptionDAO.Get(199);

                    CertificateIssueChange = regionOptionDAO.Get(200);

                    InspectorateAutoId = regionOptionDAO.Get(201);
                }
            }

            public void StartGetStatusEPGU(bool isPguService)
            {
                try
                {
                    // The timer handle is kept in _autoEPGUStatus and ticks every
                    // PeriodQueryStatusEPGU. isPguService is captured when the timer is created,
                    // so the client choice cannot change later without creating a new timer.
                    _autoEPGUStatus = MyTimer(OptionManager.PeriodQueryStatusEPGU, () =>
                    {
                        try
                        {
                            isStartEPGU = Helper.LoadIsStartFromBase((long)RegionOptionId.StartAutoQuery);

                            // The EPGU options are reloaded on every tick, even when the start
                            // flag is off.
                            OptionManager.LoadEpgu();
                            if (isStartEPGU)
                            {
                                // This inner catch logs a polling failure and swallows it, so the
                                // timer keeps running and the next tick tries again.
                                try
                                {
                                    if (isPguService)
                                    {
                                        GetStatusRPGURegionMoscow();
                                    }
                                    else
                                    {
                                        GetStatusSmevService();
                                    }
                                    
                                }
                                catch (Exception exception)
                                {
                                    eventLog1.WriteEntry("StartGetStatusEPGU_autoEPGUStatus: " + Helper.GetFullMessage(exception), EventLogEntryType.Error, WindowsGTNExpertServiceStateConst.EPGU);
                                }
                            }
                        }
                        catch (Exception exception)
                        {
                            // The outer catch in the callback covers the flag read and LoadEpgu,
                            // which run outside the inner handler.
                            eventLog1.WriteEntry("StartGetStatusEPGU_Exception: " + Helper.GetFullMessage(exception), EventLogEntryType.Error, WindowsGTNExpertServiceStateConst.EPGU);
                        }
                    });
                }
                catch (Exception e)
                {
                    // This catch covers only failures while creating the timer. Errors raised
                    // during ticks are handled inside the callback.
                    eventLog1.WriteEntry("StartGetStatusEPGU: " + Helper.GetFullMessage(e), EventLogEntryType.Error, WindowsGTNExpertServiceStateConst.EPGU);
                }
            }

            /// <summary>
            /// Получить статусы РПГУ заявлений регистрации ТС в письменной форме
            /// </summary>
            private void GetStatusSmevService()
            {
                try
                {
                    using (UnitOfWork unitOfWork = new UnitOfWork(ConnectionConsts.ConnectionStringServer))
                    {
                        // Region option 68 supplies the endpoint address for the SMEV client.
                        RegionOption regionOptionServiceUrl = new RegionOptionDAO(unitOfWork).Get(68);
                    
                        // The service address comes from region option 68. If that option is
                        // missing, ValueData throws and the failure is logged by the catch at the
                        // end of this method.
                        IS.GTNExpert.DAL.Common.SMEVServiceReference.SMEVServiceClient client = new IS.GTNExpert.DAL.Common.SMEVServiceReference.SMEVServiceClient(_nameEndPoint, regionOptionServiceUrl.ValueData);
                        // Errors from the two calls are collected separately, so
                        // SetRegisteredStatus is still tried when GetStatusMQ fails. If both fail,
                        // the message holds two lines.
                        string messageError = string.Empty;
                        try
                        {
                            client.GetStatusMQ();
                        }
                        catch (Exception e)
                        {
                            messageError = messageError + Helper.GetFullMessage(e) + Environment.NewLine;
                        }

                        try
                        {
                            client.SetRegisteredStatus();
                        }
                        catch (Exception e)
                        {
                            messageError = messageError + Helper.GetFullMessage(e) + Environment.NewLine;
                        }

                        // The collected text is thrown as a single exception, which the outer
                        // catch writes to the event log as one entry.
                        if (!string.IsNullOrEmpty(messageError))
                        {
                            throw new Exception(messageError);
                        }
                        client.Close();
                    }
                }
                catch (Exception e)
                {
                    eventLog1.WriteEntry("GetStatusSmevService: " + Helper.GetFullMessage(e), EventLogEntryType.Error, WindowsGTNExpertServiceStateConst.EPGU);
                }
            }

            /// <summary>
            /// Получить статусы РПГУ заявлений регистрации ТС в форме электронного документа
            /// </summary>
            private void GetStatusRPGURegionMoscow()
            {
                try
                {
                    using (UnitOfWork unitOfWork = new UnitOfWork(ConnectionConsts.ConnectionStringServer))
                    {
                        // The PGU client's address comes from the UrlConnectEPGU region option,
                        // and the endpoint configuration comes from _nameEndPointEPGU.
                        RegionOption regionOptionServiceUrl = new RegionOptionDAO(unitOfWork).Get(RegionOptionConst.UrlConnectEPGU);
                    
                        IS.GTNExpert.DAL.EPGU.PguServiceReference.PguSendService50Client client = new IS.GTNExpert.DAL.EPGU.PguServiceReference.PguSendService50Client(_nameEndPointEPGU, regionOptionServiceUrl.ValueData);
                        // The statuses are passed to the DAO as a comma-separated string together
                        // with the region code. All matching claim ids are sent in one GetStatus
                        // call.
                        string statusString = "4,3,24,42,60";
                        List<string> claimIds = new IS.GTNExpert.DAL.EPGU.EPGUCarRegistrationStatementViewDAO(unitOfWork).GetByStatus(statusString, Current.RegionCode);

                        // Each batch has its own handler, so a failed registration batch does not
                        // stop the certificate batch from being requested.
                        try
                        {
                            client.GetStatus(claimIds);
                        }
                        catch (Exception e)
                        {
                            eventLog1.WriteEntry("StartGetStatusEPGU_ClaimRegistration: " + Helper.GetFullMessage(e), EventLogEntryType.Error, WindowsGTNExpertServiceStateConst.EPGU);
                        }

                        // The certificate statements are selected by their own status list and
                        // sent in a second GetStatus call.
                        string certificateStatusString = "41,42,77";
                        List<string> certificateClaimIds = new IS.GTNExpert.DAL.EPGU.EPGUCertificateIssueStatementViewDAO(unitOfWork).GetByStatus(certificateStatusString, Current.RegionCode);

                        try
                        {
                            client.GetStatus(certificateClaimIds);
                        }
                        catch (Exception e)
                        {
                            eventLog1.WriteEntry("StartGetStatusEPGU_ClaimRegistration: " + Helper.GetFullMessage(e), EventLogEntryType.Error, WindowsGTNExpertServiceStateConst.EPGU);
                        }

                        // The client is closed before the notification steps, which use only DAOs.
                        client.Close();

                        /*
                         * Уведомления лицам, которые не оплатили госуслугу своевременно
                         */
                        statusString = "17,18,57";
                        // Statements in these payment statuses are checked against a 3-day limit
                        // counted from StatementDate.
                        List<EPGUCarRegistrationStatementView> epguPaymentNotPaidView =
                           new IS.GTNExpert.DAL.EPGU.EPGUCarRegistrationStatementViewDAO(unitOfWork).GetEPGUCarRegistrationStatementByStatus(statusString);

                        string errorText = "Оплата не поступила в течение 3 дней. Установите статус \"Оплата НЕ подтверждена. Отказ в оказании услуги\"";
                        
                        foreach (EPGUCarRegistrationStatementView epgu in epguPaymentNotPaidView)
                        {
                            // Statements with no StatementDate are skipped.
                            if (epgu.StatementDate != null)
                            {
                                // Example: a statement dated day 0 at 10:00 qualifies from day 3
                                // at 10:00 onward.
                                if (((DateTime)epgu.StatementDate).AddDays(3) < DateTime.Now)
                                {
                                    // The applicant is shown as JuridicalName when PhysicalSurname
                                    // is empty. Otherwise the surname, first name and middle name
                                    // are joined with spaces.
                                    string textError = string.Format("По заявлению с номером №{0}. Заявитель:{1}. " + Environment.NewLine + errorText, 
                                                                      epgu.PguId, 
                                                                      string.IsNullOrEmpty(epgu.PhysicalSurname) ? epgu.JuridicalName : string.Format("{0} {1} {2}", epgu.PhysicalSurname, epgu.PhysicalFirstname, epgu.PhysicalMiddlename));
                                    // If the inspectorate code is not found, the exception below
                                    // goes to the outer catch. All remaining statements in this
                                    // loop and in the next one are then skipped until the next
                                    // tick.
                                    Inspectorate inspectorate = new InspectorateDAO(unitOfWork).GetByCode((int)epgu.Inspectorate);

                                    if (inspectorate == null)
                                    {
                                        throw new ApplicationException(string.Format("Ошибка при создании уведомлений по заявлению РПГУ. Не найдена инспекция по коду: {0}", epgu.Inspectorate));
                                    }

                                    // The notification is addressed to the statement's
                                    // inspectorate, marked important and grouped under EPGU.
                                    new NotificationDAO(unitOfWork).AddNotificationForInspectorate(inspectorate.Id, textError, NotificationTypeConst.NotificationImportant, NotificationTypeForGroupingConst.EPGU);
                                }
                            }
                        }

                        /*
                         * Уведомления лицам, которые не отправили госуслугу на отметку о завершении оказания госуслуги в МФЦ
                         */
                        statusString = "43";
                        // Statements in status 43 are checked against a 2-day limit counted from
                        // StatusChangeDate instead of StatementDate.
                        List<EPGUCarRegistrationStatementView> epguNotInformedMFCView =
                           new IS.GTNExpert.DAL.EPGU.EPGUCarRegistrationStatementViewDAO(unitOfWork).GetEPGUCarRegistrationStatementByStatus(statusString);
                        errorText = "В течение 2 дней не получен статус из МФЦ ЕИСОУ: \"Оригиналы приняты от Заявителя\". Установите статус \"Отказ в оказании услуги\"";
                        foreach (EPGUCarRegistrationStatementView epgu in epguNotInformedMFCView)
                        {
                            if (epgu.StatusChangeDate != null)
                            {
                                // Example: a status change at day 0 at 09:00 qualifies from day 2
                                // at 09:00 onward, and a null StatusChangeDate is skipped.
                                if (((DateTime)epgu.StatusChangeDate).AddDays(2) < DateTime.Now)
                                {
                                    string textError = string.Format("По заявлению с номером №{0}. Заявитель:{1}. " + Environment.NewLine + errorText,
                                                                      epgu.PguId,
                                                                      string.IsNullOrEmpty(epgu.PhysicalSurname) ? epgu.JuridicalName : string.Format("{0} {1} {2}", epgu.PhysicalSurname, epgu.PhysicalFirstname, epgu.PhysicalMiddlename));
                                    // A missing inspectorate stops this loop in the same way as in
                                    // the payment loop above.
                                    Inspectorate inspectorate = new InspectorateDAO(unitOfWork).GetByCode((int)epgu.Inspectorate);

                                    if (inspectorate == null)
                                    {
                                        throw new ApplicationException(string.Format("Ошибка при создании уведомлений по заявлению РПГУ. Не найдена инспекция по коду: {0}", epgu.Inspectorate));
                                    }

                                    new NotificationDAO(unitOfWork).AddNotificationForInspectorate(inspectorate.Id, textError, NotificationTypeConst.NotificationImportant, NotificationTypeForGroupingConst.EPGU);
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // The outer catch also covers failures while creating the client and loading
                    // the claim lists.
                    eventLog1.WriteEntry("GetStatusRPGURegionMoscow: " + Helper.GetFullMessage(e), EventLogEntryType.Error, WindowsGTNExpertServiceStateConst.EPGU);
                }
            }
            #endregion
        }
    }
}
