/*
 * Records the service's runtime state in several places: rows of the WindowsGTNExpertServiceState
 * table keyed by a state id, the Windows event log, Serilog, and dated text files.
 * WriteStatusToBase blocks its caller while a thread-pool timer calls StatusChecker.CheckStatus
 * every 10 seconds. Each tick builds a countdown text, stores it in whichever statistics object
 * was passed, serializes that object and hands it to WriteTextToBase, which logs any error and
 * upserts the row through Base. When the countdown reaches its limit, the checker signals an
 * AutoResetEvent and the timer is disposed. OutdatedEntitiesCleaner wraps a cleanable DAO so that
 * count and delete failures come back as zero.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using IS.GTNExpert.Core.Data;
using IS.GTNExpert.Core.Data.Consts;
using IS.GTNExpert.DAL.Common;
using IS.GTNExpert.Platform.Core.Data;
using IS.GTNExpert.Platform.DAL.Common;
using System.Threading;
using Serilog;
using IS.GTNExpert.Platform.Common;
using IS.Platform.Smev.Common;

namespace GTNExpertService
{
    public static class Helper
    {
        /// <summary>
        /// Kept just under the roughly 32K-character limit Windows places on one event log entry;
        /// PrepareEventLogMessage cuts longer text to this many characters.
        /// </summary>
        private const int maxEventLogLength = 32700;

        public static string GetFullMessage(Exception e)
        {
            return ExceptionHelper.GetFullMessage(e);
        }

        /// <summary>
        /// Null and short messages come back unchanged, while a 40000-character message comes back
        /// as its first 32700 characters. Any failure surfaces as an ApplicationException with a
        /// fixed text, not as the original exception.
        /// </summary>
        public static string PrepareEventLogMessage(string message)
        {
            try
            {
                return (message != null && message.Length > maxEventLogLength)
                    ? message.Substring(0, maxEventLogLength)
                    : message;
            }
            catch
            {
                throw new ApplicationException("Ошибка в методе PrepareEventLogMessage!");
            }
        }

        /// <summary>
        /// Upserts the state row for typeId: it first reads whether a row with that Id exists, then
        /// either updates its XML column or inserts a new (id, xml) row. Any error goes to
        /// eventLog1 with event id 112 and is not rethrown, so callers never see a failed write.
        /// </summary>
        public static void Base(long typeId, string text, EventLog eventLog1)
        {
            SqlConnection con = new SqlConnection(ConnectionConsts.ConnectionStringServer);
            SqlCommand command;
            try
            {
                // Opened inside the try so that a failed connect is also reported to the event
                // log; finally closes the connection on every path.
                con.Open();

                command =
                    new SqlCommand(
                        string.Format("SELECT Id FROM [dbo].[WindowsGTNExpertServiceState] WHERE Id = {0}", typeId), con);
                var dt = new DataTable();
                // The reader is closed by using before the next command runs on the same
                // connection, because a SqlConnection allows only one open reader by default; the
                // rows are loaded only so they can be counted.
                using (SqlDataReader myReader = command.ExecuteReader())
                {
                    dt.Load(myReader);
                }

                // An existing row for the id has its XML replaced; otherwise a new row is created,
                // so repeated calls for the same id overwrite the stored text.
                if (dt.Rows.Count > 0)
                {
                    command =
                        new SqlCommand(
                            "Update [dbo].[WindowsGTNExpertServiceState] SET XML = @xml WHERE Id = @id", con);
                    // Single quotes become double quotes in the stored text, on both the update
                    // and the insert path.
                    command.Parameters.AddWithValue("@xml", text.Replace("'", "\""));
                    command.Parameters.AddWithValue("@id", typeId);
                    command.ExecuteNonQuery();
                }
                else
                {
                    command =
                        new SqlCommand(
                            "INSERT INTO [dbo].[WindowsGTNExpertServiceState] VALUES (@id ,@xml)", con);
                    command.Parameters.AddWithValue("@id", typeId);
                    command.Parameters.AddWithValue("@xml", text.Replace("'", "\""));
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                eventLog1.WriteEntry(PrepareEventLogMessage(GetFullMessage(e)), EventLogEntryType.Error, 112);
            }
            finally
            {
                con.Close();
            }
        }

        /// <summary>
        /// Загрузка признака запуска из таблицы RegionOption по id
        /// </summary>
        public static bool LoadIsStartFromBase(long optionTypeId)
        {
            bool result = false;

            // The unit of work is disposed as soon as the lookup ends, so the DAO is used only
            // inside this block.
            using (var unitOfWork = new UnitOfWork(ConnectionConsts.ConnectionStringServer))
            {
                RegionOption regionOption = new RegionOptionDAO(unitOfWork).Get(optionTypeId);
                // Only the exact string "1" counts as started; a missing option, a null value or
                // any other text gives false.
                result = regionOption != null && regionOption.ValueData == "1";
            }
            return result;
        }

        /// <summary>
        /// Logs first and then always persists text. A non-empty error goes to Serilog and to the
        /// event log with serviceStateConst as the event id; otherwise a non-null state is logged
        /// as information only. An empty-string error counts as no error. Base runs in every case,
        /// so the row is updated even when an error is reported.
        /// </summary>
        public static void WriteTextToBase(string text, int serviceStateConst, EventLog eventLog1, string error = null,
            string state = null)
        {
            if (!String.IsNullOrEmpty(error))
            {
                Log.Error(error);
                eventLog1.WriteEntry(PrepareEventLogMessage(error), EventLogEntryType.Error, serviceStateConst);
            }
            else if (state != null)
            {
                Log.Information(state);
            }

            Base(serviceStateConst, text, eventLog1);
        }

        /// <summary>
        /// Blocks the caller until the countdown ends. For a period above 10 the limit is period
        /// minus 10. For example, period 60 gives a limit of 50: ticks at 0, 10, 20, 30 and 40
        /// seconds store texts ending 50, 40, 30, 20 and 10 seconds, and the fifth tick signals. A
        /// period of 10 or less is used as is, so it yields a single tick before the signal.
        /// </summary>
        public static void WriteStatusToBase(string status, int period, object statistics, EventLog eventLog1,
            string error = null)
        {
            try
            {
                var autoEvent = new AutoResetEvent(false);

                var statusChecker = new StatusChecker(period <= 10 ? period : period - 10, status, statistics,
                    eventLog1, error);

                // Создать timer-task, и начать сразу с вызова метода CheckStatus объекта statusChecker
                // Передать так же ссылку на AutoResetEvent, в нужный момент оповещающий от timer
                var stateTimer = new Timer(statusChecker.CheckStatus, autoEvent, 0, 10000);

                // Когда поступает сигнал от AutoResetEvent, 
                // остановить timer обеспечивающий мониторинг состояния
                autoEvent.WaitOne();
                // Disposing stops further timer callbacks; a callback that is already running may
                // still complete after this.
                stateTimer.Dispose();
            }
            catch (Exception e)
            {
                // Only setup failures land here; exceptions inside timer callbacks occur on
                // thread-pool threads, and CheckStatus handles those itself.
                eventLog1.WriteEntry(
                    PrepareEventLogMessage("WriteStatusToBase: " + GetFullMessage(e)), EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Leaves Status equal to isStart; the comparison only skips assigning an equal value.
        /// </summary>
        public static void CheckStatusQuery(StatusQuery statusQuery, bool isStart)
        {
            if (statusQuery.Status != isStart)
            {
                statusQuery.Status = isStart;
            }
        }

        /// <summary>
        /// StatusChecker uses this both to measure a statistics object's serialized length and to
        /// produce the text that Base stores.
        /// </summary>
        public static string Serialize(object o)
        {
            return SmevSerializer.Serialize(o);
        }

        /// <summary>
        /// Appends one time-stamped line to a per-day file at
        /// base\USMT_LOGS\yyyy\MM\dd\Log_yyyy_MM_dd.txt. The base is OptionManager.PathConfig or,
        /// when that is empty, the application data folder from AdministrationDAO. The folder is
        /// created on demand. Any failure goes to the event log with the USMT state id as the event
        /// id.
        /// </summary>
        public static void PrintLog(string text, EventLog eventLog1)
        {
            try
            {
                string path = (!string.IsNullOrEmpty(OptionManager.PathConfig)
                    ? OptionManager.PathConfig
                    : AdministrationDAO.GetAppDataFolder()) + "\\USMT_LOGS\\" +
                              string.Format("{0:yyyy}\\{0:MM}\\{0:dd}\\", DateTime.Now);

                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);

                string filePath = path + "Log_" + string.Format("{0:yyyy_MM_dd}", DateTime.Now) + ".txt";

                // Retries with no delay while the file is locked; TryAppendLine returns false only
                // for that case, so any other outcome ends the loop.
                while (TryAppendLine(filePath, text) == false)
                {
                }
            }
            catch (Exception ex)
            {
                eventLog1.WriteEntry(PrepareEventLogMessage(GetFullMessage(ex)), EventLogEntryType.Error,
                    WindowsGTNExpertServiceStateConst.USMT);
            }
        }


        /// <summary>
        /// Opens the file for append, creating it if absent, with FileShare.Read so that others can
        /// read it meanwhile. Returns false only when the exception message, lowercased and
        /// stripped of spaces, contains the Russian text for a file used by another process, so the
        /// check depends on Russian-language runtime messages. Any other exception returns true
        /// without writing.
        /// </summary>
        public static bool TryAppendLine(string fileName, string text)
        {
            try
            {
                using (
                    FileStream fs = File.Open(fileName, FileMode.Append, FileAccess.Write,
                        FileShare.Read))
                {
                    StreamWriter sw = new StreamWriter(fs);
                    // Each line is prefixed with the local time in day.month.year
                    // hours:minutes:seconds form.
                    sw.Write(string.Format("[{0:dd.MM.yyyy HH:mm:ss}]: ", DateTime.Now) + text + Environment.NewLine);
                    // Flushing pushes the line into the file before disposal; disposing the writer
                    // also closes fs, so the Close calls that follow have no further effect.
                    sw.Flush();

                    sw.Dispose();
                    sw.Close();
                    fs.Close();

                    return true;
                }
            }
            catch (Exception e)
            {
                if (e.Message.ToLower().Replace(" ", "").Contains("файлиспользуетсядругимпроцессом"))
                {
                    return false;
                }
            }

            return true;
        }
    }

    /// <summary>
    /// Timer state for one WriteStatusToBase countdown. The constructor sets at most one statistics
    /// field, chosen by the runtime type of the statistics argument, and CheckStatus dispatches on
    /// the first non-null field in the same order. If the argument matches none of the listed
    /// types, every field stays null and ticks only advance the countdown.
    /// </summary>
    public class StatusChecker
    {
        /// <summary>
        /// Seconds elapsed in the countdown; it advances by 10 per tick and resets to 0 when it
        /// reaches maxCount.
        /// </summary>
        private int invokeCount;
        private int maxCount;
        private string status;

        /// <summary>
        /// Statistics objects are held by reference and changed on each tick, so the caller's
        /// object ends up holding the last countdown text in State.
        /// </summary>
        private SMEV3Statistica smev3Statistics;
        private SMEV3StatusRequestStatistics smev3StatusRequestStatistics;
        private EPGUStatistics epguStatistics;
        private GISGPMStatistica gisGmpStatistics;
        private PaymentByChargesStatistics paymentByChargesStatistics;
        private SMEV3EPGUStatistics smev3EPGUStatistics;
        private SlotsStatistics slotsStatistics;
        private USMTInformationStatistics usmtInformationStatistics;
        private GisGmpChargesStatistics gisgmpChargesStatistics;
        private SendMailStatistics mailStatistics;
        private NotificationsCleanStatistics notificationsCleanStatistics;
        private SmevLogsCleanStatistics smevCleanStatistics;
        private GEPSStatistics gepsStatistics;
        private Smev29Statistics smev29Statistics;

        /// <summary>
        /// Character budget for the serialized statistics; the Status methods trim the error text
        /// so that it fits into whatever the rest of the object leaves.
        /// </summary>
        private int maxLength = 3890;
        private EventLog eventLog1;

        private string error = string.Empty;

        /// <summary>
        /// count becomes the countdown limit in seconds. statusText gets a fixed Russian suffix
        /// meaning "request in", to which CheckStatus appends the remaining time. The same error
        /// text is reused on every tick.
        /// </summary>
        public StatusChecker(int count, string statusText, object statistics, EventLog eventLog, string error = null)
        {
            invokeCount = 0;
            maxCount = count;

            if (statistics is SMEV3Statistica)
            {
                smev3Statistics = statistics as SMEV3Statistica;
            }
            else if (statistics is SMEV3StatusRequestStatistics)
            {
                smev3StatusRequestStatistics = statistics as SMEV3StatusRequestStatistics;
            }
            else if (statistics is EPGUStatistics)
            {
                epguStatistics = statistics as EPGUStatistics;
            }
            else if (statistics is GISGPMStatistica)
            {
                gisGmpStatistics = statistics as GISGPMStatistica;
            }
            else if (statistics is PaymentByChargesStatistics)
            {
                paymentByChargesStatistics = statistics as PaymentByChargesStatistics;
            }
            else if (statistics is SMEV3EPGUStatistics)
            {
                smev3EPGUStatistics = statistics as SMEV3EPGUStatistics;
            }
            else if (statistics is SlotsStatistics)
            {
                slotsStatistics = statistics as SlotsStatistics;
            }
            else if (statistics is USMTInformationStatistics)
            {
                usmtInformationStatistics = statistics as USMTInformationStatistics;
            }
            else if (statistics is GisGmpChargesStatistics)
            {
                gisgmpChargesStatistics = statistics as GisGmpChargesStatistics;
            }
            else if (statistics is SendMailStatistics)
            {
                mailStatistics = statistics as SendMailStatistics;
            }
            else if (statistics is NotificationsCleanStatistics)
            {
                notificationsCleanStatistics = statistics as NotificationsCleanStatistics;
            }
            else if (statistics is SmevLogsCleanStatistics)
            {
                smevCleanStatistics = statistics as SmevLogsCleanStatistics;
            }
            else if(statistics is GEPSStatistics)
            {
                gepsStatistics = statistics as GEPSStatistics;
            }
            else if (statistics is Smev29Statistics)
            {
                smev29Statistics = statistics as Smev29Statistics;
            }

            status = statusText + " Запрос через ";
            eventLog1 = eventLog;
            this.error = error;
        }

        public void CheckStatus(Object stateInfo)
        {
            var autoEvent = (AutoResetEvent) stateInfo;
            try
            {
                // Splits the remaining seconds into minutes and seconds. With maxCount 130 and
                // invokeCount 20 it gives 110 s, which is 1 min 50 s and shows as "1 мин 50 сек".
                // A zero part is omitted, so exactly 120 s shows only "2 мин ".
                int sec = maxCount - invokeCount;
                int min = sec / 60;
                sec -= min * 60;

                string str = (status + (min > 0 ? min + " мин " : "") + (sec > 0 ? sec + " сек" : ""));

                // Only the single non-null statistics field is written on each tick.
                if (smev3Statistics != null)
                {
                    StatusSmev3(str, error);
                }
                else if (smev3StatusRequestStatistics != null)
                {
                    StatusSmev3StatusRequest(str, error);
                }
                else if (epguStatistics != null)
                {
                    StatusEPGU(str, error);
                }
                else if (gisGmpStatistics != null)
                {
                    StatusGisGmp(str, error);
                }
                else if (paymentByChargesStatistics != null)
                {
                    StatusPaymentByCharges(str, error);
                }
                else if (smev3EPGUStatistics != null)
                {
                    StatusEpguSmev3(str, error);
                }
                else if (slotsStatistics != null)
                {
                    StatusSlots(str, error);
                }
                else if (usmtInformationStatistics != null)
                {
                    InformationMessageStatus(str, error);
                }
                else if (gisgmpChargesStatistics != null)
                {
                    StatusGisGmpCharges(str, error);

                }
                else if (mailStatistics != null)
                {
                    StatusMailSend(str, error);

                }
                else if (notificationsCleanStatistics != null)
                {
                    NotificationsClean(str, error);

                }
                else if (smevCleanStatistics != null)
                {
                    SmevClean(str, error);

                }
                else if (gepsStatistics != null)
                {
                    StatusGEPS(str, error);

                }
                else if (smev29Statistics != null)
                {
                    StatusSmev29(str, error);
                }
            }
            catch (Exception e)
            {
                eventLog1.WriteEntry(Helper.PrepareEventLogMessage("CheckStatus: " + Helper.GetFullMessage(e)),
                    EventLogEntryType.Error);
            }

            // Advances by the 10-second timer interval, also after a failed write.
            invokeCount += 10;

            // Reaching the limit resets the counter and releases the WriteStatusToBase call
            // waiting on the event.
            if (invokeCount >= maxCount)
            {
                invokeCount = 0;
                autoEvent.Set();
            }
        }

        #region StatusSmev3

        /// <summary>
        /// Stores the countdown text as State and then sizes the error. Error is cleared and the
        /// object serialized to measure its length without the error, and the error is cut to
        /// maxLength minus that length; for example, a 1000-character serialization leaves room for
        /// 2890 error characters. The result is written under the SMEV3 state id, and
        /// WriteTextToBase logs the uncut error. With no error, any Error already on the object is
        /// kept.
        /// </summary>
        public void StatusSmev3(string statusSMEV3, string error)
        {
            smev3Statistics.State = statusSMEV3;
            if (!string.IsNullOrEmpty(error))
                smev3Statistics.Error = null;
            string str = Helper.Serialize(smev3Statistics);
            if (!string.IsNullOrEmpty(error))
                smev3Statistics.Error = error.Length > maxLength - str.Length
                    ? error.Substring(0, maxLength - str.Length)
                    : error;
            Helper.WriteTextToBase(Helper.Serialize(smev3Statistics),
                WindowsGTNExpertServiceStateConst.SMEV3, eventLog1, error);
        }

        #endregion //StatusSmev3

        #region StatusSmev3StatusRequest

        /// <summary>
        /// Same sizing and write as StatusSmev3, stored under the StatusRequest state id.
        /// </summary>
        public void StatusSmev3StatusRequest(string statusRequest, string error)
        {
            smev3StatusRequestStatistics.State = statusRequest;
            if (!string.IsNullOrEmpty(error))
                smev3StatusRequestStatistics.Error = null;
            string str = Helper.Serialize(smev3StatusRequestStatistics);
            if (!string.IsNullOrEmpty(error))
                smev3StatusRequestStatistics.Error = error.Length > maxLength - str.Length
                    ? error.Substring(0, maxLength - str.Length)
                    : error;
            Helper.WriteTextToBase(Helper.Serialize(smev3StatusRequestStatistics),
                WindowsGTNExpertServiceStateConst.StatusRequest, eventLog1, error);
        }

        #endregion //StatusSmev3StatusRequest

        #region StatusEPGU

        /// <summary>
        /// Same sizing and write as StatusSmev3, stored under the EPGU state id.
        /// </summary>
        public void StatusEPGU(string statusEPGUStatement, string error)
        {
            epguStatistics.State = statusEPGUStatement;
            if (!string.IsNullOrEmpty(error))
                epguStatistics.Error = null;
            string str = Helper.Serialize(epguStatistics);
            if (!string.IsNullOrEmpty(error))
                epguStatistics.Error = error.Length > maxLength - str.Length
                    ? error.Substring(0, maxLength - str.Length)
                    : error;
            Helper.WriteTextToBase(Helper.Serialize(epguStatistics),
                WindowsGTNExpertServiceStateConst.EPGU, eventLog1, error);
        }

        #endregion //StatusEpgu

        #region StatuGisGmp

        /// <summary>
        /// Same sizing and write as StatusSmev3, stored under the GisGmp state id.
        /// </summary>
        public void StatusGisGmp(string statusGisGmp, string error)
        {
            gisGmpStatistics.State = statusGisGmp;
            if (!string.IsNullOrEmpty(error))
                gisGmpStatistics.Error = null;
            string str = Helper.Serialize(gisGmpStatistics);
            if (!string.IsNullOrEmpty(error))
                gisGmpStatistics.Error = error.Length > maxLength - str.Length
                    ? error.Substring(0, maxLength - str.Length)
                    : error;
            Helper.WriteTextToBase(Helper.Serialize(gisGmpStatistics),
                WindowsGTNExpertServiceStateConst.GisGmp, eventLog1, error);
        }

        #endregion //StatusGisGmp

        #region StatusPaymentByCharges

        /// <summary>
        /// Same sizing and write as StatusSmev3, stored under the PaymentForCharges state id.
        /// </summary>
        public void StatusPaymentByCharges(string statusPaymentByCharges, string error)
        {
            paymentByChargesStatistics.State = statusPaymentByCharges;
            if (!string.IsNullOrEmpty(error))
                paymentByChargesStatistics.Error = null;
            string str = Helper.Serialize(paymentByChargesStatistics);
            if (!string.IsNullOrEmpty(error))
                paymentByChargesStatistics.Error = error.Length > maxLength - str.Length
                    ? error.Substring(0, maxLength - str.Length)
                    : error;
            Helper.WriteTextToBase(Helper.Serialize(paymentByChargesStatistics),
                WindowsGTNExpertServiceStateConst.PaymentForCharges, eventLog1, error);
        }

        #endregion //StatusPaymentByCharges

        #region StatusEPGUSmev3

        /// <summary>
        /// Same sizing and write as StatusSmev3, stored under the EpguSmev3 state id.
        /// </summary>
        public void StatusEpguSmev3(string statusEpguSmev3, string error)
        {
            smev3EPGUStatistics.State = statusEpguSmev3;
            if (!string.IsNullOrEmpty(error))
                smev3EPGUStatistics.Error = null;
            string str = Helper.Serialize(smev3EPGUStatistics);
            if (!string.IsNullOrEmpty(error))
                smev3EPGUStatistics.Error = error.Length > maxLength - str.Length
                    ? error.Substring(0, maxLength - str.Length)
                    : error;
            Helper.WriteTextToBase(Helper.Serialize(smev3EPGUStatistics),
                WindowsGTNExpertServiceStateConst.EpguSmev3, eventLog1, error);
        }

        #endregion //StatusEPGUSmev3

        #region StatusSlots

        /// <summary>
        /// Same sizing and write as StatusSmev3, stored under the Slots state id.
        /// </summary>
        public void StatusSlots(string statusSlots, string error)
        {
            slotsStatistics.State = statusSlots;
            if (!string.IsNullOrEmpty(error))
                slotsStatistics.Error = null;
            string str = Helper.Serialize(slotsStatistics);
            if (!string.IsNullOrEmpty(error))
                slotsStatistics.Error = error.Length > maxLength - str.Length
                    ? error.Substring(0, maxLength - str.Length)
                    : error;
            Helper.WriteTextToBase(Helper.Serialize(slotsStatistics),
                WindowsGTNExpertServiceStateConst.Slots, eventLog1, error);
        }

        #endregion //StatusSlots

        #region NotificationsClean

        /// <summary>
        /// Same sizing and write as StatusSmev3, stored under the NotificationsClean state id.
        /// </summary>
        public void NotificationsClean(string notificationsClean, string error)
        {
            notificationsCleanStatistics.State = notificationsClean;
            if (!string.IsNullOrEmpty(error))
                notificationsCleanStatistics.Error = null;
            string str = Helper.Serialize(notificationsCleanStatistics);
            if (!string.IsNullOrEmpty(error))
                notificationsCleanStatistics.Error = error.Length > maxLength - str.Length
                    ? error.Substring(0, maxLength - str.Length)
                    : error;
            Helper.WriteTextToBase(Helper.Serialize(notificationsCleanStatistics),
                WindowsGTNExpertServiceStateConst.NotificationsClean, eventLog1, error);
        }

        #endregion //NotificationsClean

        #region SmevClean

        /// <summary>
        /// Same sizing and write as StatusSmev3, stored under the SmevClean state id.
        /// </summary>
        public void SmevClean(string smevClean, string error)
        {
            smevCleanStatistics.State = smevClean;
            if (!string.IsNullOrEmpty(error))
                smevCleanStatistics.Error = null;
            string str = Helper.Serialize(smevCleanStatistics);
            if (!string.IsNullOrEmpty(error))
                smevCleanStatistics.Error = error.Length > maxLength - str.Length
                    ? error.Substring(0, maxLength - str.Length)
                    : error;
            Helper.WriteTextToBase(Helper.Serialize(smevCleanStatistics),
                WindowsGTNExpertServiceStateConst.SmevClean, eventLog1, error);
        }

        #endregion //SmevClean

        #region StatusGEPS

        /// <summary>
        /// Same sizing and write as StatusSmev3, stored under the GEPS state id.
        /// </summary>
        public void StatusGEPS(string statusGEPS, string error)
        {
            gepsStatistics.State = statusGEPS;
            if (!string.IsNullOrEmpty(error))
                gepsStatistics.Error = null;
            string str = Helper.Serialize(gepsStatistics);
            if (!string.IsNullOrEmpty(error))
                gepsStatistics.Error = error.Length > maxLength - str.Length
                    ? error.Substring(0, maxLength - str.Length)
                    : error;
            Helper.WriteTextToBase(Helper.Serialize(gepsStatistics),
                WindowsGTNExpertServiceStateConst.GEPS, eventLog1, error);
        }

        #endregion //StatusGEPS

        #region StatusSmev29

        /// <summary>
        /// Same sizing and write as StatusSmev3, stored under the Smev29 state id.
        /// </summary>
        public void StatusSmev29(string statusSmev29, string error)
        {
            smev29Statistics.State = statusSmev29;
            if (!string.IsNullOrEmpty(error))
                smev29Statistics.Error = null;
            string str = Helper.Serialize(smev29Statistics);
            if (!string.IsNullOrEmpty(error))
                smev29Statistics.Error = error.Length > maxLength - str.Length
                    ? error.Substring(0, maxLength - str.Length)
                    : error;
            Helper.WriteTextToBase(Helper.Serialize(smev29Statistics),
                WindowsGTNExpertServiceStateConst.Smev29, eventLog1, error);
        }

        #endregion //StatusSmev29

        #region StatusInformationMessage

        /// <summary>
        /// Same sizing and write as StatusSmev3, stored under the ReadInformationMessage state id.
        /// </summary>
        public void InformationMessageStatus(string statusInformationMessage, string error)
        {
            usmtInformationStatistics.State = statusInformationMessage;
            if (!string.IsNullOrEmpty(error))
                usmtInformationStatistics.Error = null;
            string str = Helper.Serialize(usmtInformationStatistics);
            if (!string.IsNullOrEmpty(error))
                usmtInformationStatistics.Error = error.Length > maxLength - str.Length
                    ? error.Substring(0, maxLength - str.Length)
                    : error;
            Helper.WriteTextToBase(Helper.Serialize(usmtInformationStatistics),
                WindowsGTNExpertServiceStateConst.ReadInformationMessage, eventLog1, error);
        }

        #endregion //StatusInformationMessage

        #region StatusGisGmpCharges

        /// <summary>
        /// Same sizing and write as StatusSmev3, stored under the GisGmpCharges state id.
        /// </summary>
        public void StatusGisGmpCharges(string statusGisGmpCharges, string error)
        {
            gisgmpChargesStatistics.State = statusGisGmpCharges;
            if (!string.IsNullOrEmpty(error))
                gisgmpChargesStatistics.Error = null;
            string str = Helper.Serialize(gisgmpChargesStatistics);
            if (!string.IsNullOrEmpty(error))
                gisgmpChargesStatistics.Error = error.Length > maxLength - str.Length
                    ? error.Substring(0, maxLength - str.Length)
                    : error;
            Helper.WriteTextToBase(Helper.Serialize(gisgmpChargesStatistics),
                WindowsGTNExpertServiceStateConst.GisGmpCharges, eventLog1, error);
        }

        #endregion //StatusGisGmpCharges

        #region StatusMailSend

        /// <summary>
        /// Same sizing and write as StatusSmev3, stored under the SendMailRPGU state id.
        /// </summary>
        public void StatusMailSend(string statusMail, string error)
        {
            mailStatistics.State = statusMail;
            if (!string.IsNullOrEmpty(error))
                mailStatistics.Error = null;
            string str = Helper.Serialize(mailStatistics);
            if (!string.IsNullOrEmpty(error))
                mailStatistics.Error = error.Length > maxLength - str.Length
                    ? error.Substring(0, maxLength - str.Length)
                    : error;
            Helper.WriteTextToBase(Helper.Serialize(mailStatistics),
                WindowsGTNExpertServiceStateConst.SendMailRPGU, eventLog1, error);
        }

        #endregion //StatusMailSend
    }

    public class StatusQuery
    {
        /// <summary>
        /// Set to the start flag by CheckStatusQuery.
        /// </summary>
        public bool Status { get; set; }

        public bool IsQuery { get; set; }

        public StatusQuery()
        {
        }
    }

    /// <summary>
    /// Wraps an ICleanableDAO so that callers get 0 instead of an exception. GetEntitiesCount
    /// returns 0 when the DAO is null or fails. Dispose only drops the reference and does not
    /// dispose the DAO.
    /// </summary>
    public class OutdatedEntitiesCleaner : IDisposable
    {
        private ICleanableDAO _dao;

        public OutdatedEntitiesCleaner(ICleanableDAO dao)
        {
            try
            {
                _dao = dao;
            }
            catch
            {
                Dispose();
            }
        }

        public long GetEntitiesCount()
        {
            try
            {
                if (_dao == null) return 0;

                return _dao.GetCount();
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// age is passed through unchanged, and its unit is defined by the DAO. A result of 0 can
        /// mean that nothing was deleted or that deletion threw, which also happens after Dispose
        /// has cleared the DAO.
        /// </summary>
        public long ClearOutdatedEntities(long age)
        {
            try
            {
                return _dao.DeleteOutdatedEntities(age);
            }
            catch
            {
                return 0;
            }
        }

        public void Dispose()
        {
            _dao = null;
        }
    }
}
