/*
 * Runs the Windows service that hosts the scheduled jobs. The constructor sets up the Windows
 * Event Log source and two Serilog rolling files. OnStart fills the static Current and
 * ConnectionConsts settings from OptionManager and the database, builds a TaskManager, adds tasks
 * chosen by region code, and then starts the nested Logger on its own thread. Logger checks that
 * the database belongs to this machine, loads region options, and starts timers and periodic
 * threads. A shared ManualResetEvent stops those threads, and OnStop disposes them. The
 * BackgroundWorker handlers turn USMT exchange progress into saved options, log entries and XML
 * state messages.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;
using System.Data.OleDb;
using System.Xml.XPath;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using IS.GTNExpert.Core.Data.Consts.Logs;
using IS.GTNExpert.DAL.Common;
using IS.GTNExpert.DAL.Common.USMT;
using IS.GTNExpert.Platform.DAL.Common;
using IS.GTNExpert.Core.Data;
using IS.GTNExpert.Core.Data.Consts;
using IS.GTNExpert.DAL.EPGU;
using IS.GTNExpert.DAL.SMEV;
using IS.GTNExpert.BLL.NSI;
using IS.GTNExpert.Platform.BLL;
using IS.GTNExpert.DAL.Attraction;
using IS.GTNExpert.DAL.Registration;
using IS.GTNExpert.Platform.Common;
using IS.GTNExpert.UI.Stealing;
using System.ComponentModel;
using IS.GTNExpert.Core.Configuration.SMEVService;
using Serilog;
using SMEVServiceLicense;
using static SMEVServiceLicense.AllowUseSMEV;
using GTNExpertService.Tasks;

namespace GTNExpertService
{
    public partial class Service1 : ServiceBase
    {
        /// <summary>
        /// Created in OnStart only after FillStaticOptions succeeds. It stays null when start fails
        /// earlier, which is why OnStop calls it through the null-conditional operator.
        /// </summary>
        private TaskManager taskManager;
        /// <summary>
        /// Assigned in OnStart before its Start method is launched on a separate thread. The USMT
        /// DoWork handler also uses it, so the worker must not run before OnStart has set it.
        /// </summary>
        private Logger logger;
        private static long AutoInspectorForCheckSmev;
        private IContainer components;
        /// <summary>
        /// Shared with the Logger instance, so the service and its jobs write to the same Event Log
        /// source and log.
        /// </summary>
        private EventLog eventLog1;
        /// <summary>
        /// The handlers are wired in InitializeComponent. The same instance is handed to Logger in
        /// OnStart, and the ProgressChanged handler cancels it through CancelAsync.
        /// </summary>
        private BackgroundWorker usmtByScheduleWorker;

        public Service1()
        {
            // Must come first because it creates eventLog1 and the worker that the following lines
            // and OnStart configure.
            InitializeComponent();

            // Creates the source only on the first run on a machine. Later constructions find it
            // and go straight to assigning Source and Log.
            if (!EventLog.SourceExists(EventLogConsts.Source))
            {
                EventLog.CreateEventSource(EventLogConsts.Source, EventLogConsts.Log);
            }

            eventLog1.Source = EventLogConsts.Source;
            eventLog1.Log = EventLogConsts.Log;

            // Both log files go into a "logService" subfolder of the application data folder
            // returned by AdministrationDAO.
            var logDirPath = Path.Combine(AdministrationDAO.GetAppDataFolder(), "logService");

            // Replaces the static Serilog logger used by Log.Error throughout the service. Every
            // event goes to the main file, and Error or higher also goes to the errors file, so an
            // error appears in both. The {Date} token makes RollingFile start a new file per day,
            // and size and retention limits come from LogConsts.
            Log.Logger = new LoggerConfiguration()
                .WriteTo.RollingFile(
                    Path.Combine(logDirPath, "GTNExpertService-{Date}.log"),
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level}] {Message}{NewLine}{Exception}",
                    fileSizeLimitBytes: LogConsts.FileSizeLimitBytes,
                    retainedFileCountLimit: LogConsts.RetainedFileCountLimit)
                .WriteTo.RollingFile(
                    Path.Combine(logDirPath, "GTNExpertServiceErrors-{Date}.log"),
                    Serilog.Events.LogEventLevel.Error,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level}] {Message}{NewLine}{Exception}",
                    fileSizeLimitBytes: LogConsts.FileSizeLimitBytes,
                    retainedFileCountLimit: LogConsts.RetainedFileCountLimit)
                .CreateLogger();
        }

        /// <summary>
        /// Startup order matters: options and region code first, then the task manager and its
        /// region-dependent tasks, then the Logger thread. Any exception in these steps is logged
        /// and rethrown, so the Service Control Manager reports the start as failed.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            eventLog1.WriteEntry("GTNExpertService starting");

            try
            {
                // Must precede AddTasks and the TaskManager, because it sets Current.RegionCode
                // and the connection parameters that they read.
                FillStaticOptions();

                // The handler only writes the exception to Serilog. It does not keep the process
                // alive when the runtime terminates it.
                AppDomain.CurrentDomain.UnhandledException += unhandledExceptionHandler;

                // A missing, empty or whitespace-only setting falls back to the application data
                // folder. For example, taskDbPath set to "  " makes the TaskManager use
                // GetAppDataFolder().
                var taskDbPath = !string.IsNullOrWhiteSpace(TaskDbPath) ? TaskDbPath : AdministrationDAO.GetAppDataFolder();

                taskManager = new TaskManager(taskDbPath);

                AddTasks();

                logger = new Logger(eventLog1, usmtByScheduleWorker);

                // Logger.Start runs the database registration check and sets up all timers.
                // Running it on its own thread lets OnStart return without waiting for it.
                // Failures inside it do not reach the catch below and do not fail the start.
                Thread thread = new Thread(logger.Start);
                thread.Start();
            }
            catch (Exception ex)
            {
                // Combines the message with the full exception text and stack trace. This goes to
                // both Serilog and the Event Log before the rethrow ends the start.
                var message = "Ошибка при запуске службы!" + Environment.NewLine + ExceptionHelper.GetFullMessageWithStackTrace(ex);
                Log.Error(ex, message);
                eventLog1.WriteEntry(message, EventLogEntryType.Error);
                throw;
            }

            // Reached only when every step in the try block completed.
            eventLog1.WriteEntry("GTNExpertService successfully started");
        }

        /// <summary>
        /// Each task is added only when its region code or configuration condition holds, except
        /// the last two, which are always added. For example, a region in ListGEPS with no portal
        /// entry gets GEPSMessageTask, CarRegistrationEndCheckTask and GoldenRecordUnloadingTask,
        /// plus OdopmTask or RSmevRequestTask only if their own checks pass.
        /// </summary>
        private void AddTasks()
        {
            if (AllowUseSMEV.ListGEPS.Contains(Current.RegionCode))
                taskManager.AddTask(new GEPSMessageTask());

            if (SMEVServiceLicense.AdditionalFunctionsForRegion.GetIsUseOdomp(Current.RegionCode))
                taskManager.AddTask(new OdopmTask());

            // The ContainsKey check comes first because indexing a dictionary with a missing key
            // throws KeyNotFoundException. A region that is listed with SendStatementType.None
            // also gets no SendStatementsTask.
            if (AllowUseSMEV.ListAllowPortal.ContainsKey(Current.RegionCode) &&
                AllowUseSMEV.ListAllowPortal[Current.RegionCode].SendStatementType !=
                AllowUseSMEV.SendStatementType.None)
                taskManager.AddTask(new SendStatementsTask());

            // Builds the SMEV service configuration for the current region. The RSmevRequestTask
            // is added only when the car-by-owner query type is marked as used, and it gets the
            // same endpoint name as Logger._nameEndPoint.
            if (new SMEVServiceConfigurationFactory(Current.RegionCode).GetDisplayFormSettings()
                .QueryCarByOwnerServiceType.IsUsed)
                taskManager.AddTask(new RSmevRequestTask("BasicHttpBinding_ISMEVService"));

            taskManager.AddTask(new CarRegistrationEndCheckTask());
            taskManager.AddTask(new GoldenRecordUnloadingTask());
        }

        /// <summary>
        /// Stops the scheduled tasks first, then signals the Logger threads and disposes its
        /// timers. Both calls are null-conditional because a failed or unfinished OnStart can leave
        /// either field null.
        /// </summary>
        protected override void OnStop()
        {
            taskManager?.Dispose();
            logger?.Stop();
            // The fixed 10-second pause after stopping gives the jobs' threads time to end their
            // current run before stop is reported.
            Thread.Sleep(10000);
            // Written only after the pause, so the entry marks the point where the service
            // finished stopping.
            eventLog1.WriteEntry("GTNExpertService stopped");
        }

        /// <summary>
        /// A missing key yields null from AppSettings, and OnStart treats that like a blank value.
        /// The catch covers errors raised while reading the configuration and substitutes the
        /// application data folder.
        /// </summary>
        private static string TaskDbPath
        {
            get
            {
                try
                {
                    return ConfigurationManager.AppSettings["taskDbPath"];
                }
                catch
                {
                    return AdministrationDAO.GetAppDataFolder();
                }
            }
        }

        /// <summary>
        /// Holds only a cached failure result. It stays null after a successful read and becomes
        /// true when the read throws.
        /// </summary>
        private static bool? _useBackup;
        /// <summary>
        /// Reads region option 251 through a new UnitOfWork on each call while no failure has been
        /// cached. Only "1" gives true. A successful read is returned directly and not stored, so
        /// later calls read again. Once a read throws, including when the option is missing and
        /// ValueData dereferences null, the property returns true from then on without touching the
        /// database.
        /// </summary>
        private static bool UseBackup
        {
            get
            {
                if (!_useBackup.HasValue)
                {
                    try
                    {
                        // Uses the admin credentials from OptionManager, so OptionManager must
                        // already be loaded.
                        using (UnitOfWork db = new UnitOfWork(OptionManager.ServerName, OptionManager.DatabaseName, OptionManager.AdminLogin, OptionManager.AdminPassword))
                        {
                            IS.GTNExpert.Platform.Core.Data.RegionOption option = new RegionOptionDAO(db).Get(251);
                            return option.ValueData == "1";
                        }

                    }
                    catch (Exception )
                    {
                        _useBackup = true;
                    }
                }

                return (bool)_useBackup;
            }


        }

        /// <summary>
        /// Subscribed in OnStart. It only records the exception through Serilog and takes no other
        /// action.
        /// </summary>
        private void unhandledExceptionHandler(object sender, UnhandledExceptionEventArgs args)
        {
            Log.Error((Exception)args.ExceptionObject, "Необработанное исключение!");
        }

        /// <summary>
        /// Loads the options file and copies server, database, credentials and the USMT inspector
        /// surname into the static Current. It reads the region code from the database. Then it
        /// builds connection parameters for the scheduler database and the main database.
        /// Everything else in the service reads these statics, so this must run before any task or
        /// Logger work.
        /// </summary>
        private void FillStaticOptions()
        {
            OptionManager.Load();
            Current.ServerName = OptionManager.ServerName;
            Current.DatabaseName = OptionManager.DatabaseName;
            Current.DbAdminLogin = OptionManager.AdminLogin;
            Current.DbAdminPassword = OptionManager.AdminPassword;
            Current.Inspector = new IS.GTNExpert.Platform.Core.Data.Inspector { Surname = OptionManager.UsmtInspector };
            Current.NetNumber = 100;
            // Opened with the server-level connection string rather than the Current values set
            // above.
            using (UnitOfWork db = new UnitOfWork(ConnectionConsts.ConnectionStringServer))
            {
                DbVersionDAO dbVersionDAO = new DbVersionDAO(db);
                // Throws when RegionCode is NULL. OnStart then logs the failure and the start
                // fails.
                Current.RegionCode = (byte)dbVersionDAO.Get().RegionCode.Value;
            }
            // The scheduler connection reuses the configured server and admin credentials, but its
            // database name is fixed.
            ConnectionConsts.SchedulerConnectionParams = new SqlConnectionParameters
            {
                ServerName = OptionManager.ServerName,
                DatabaseName = "GTNExpertSheduler",
                DbAdminLogin = OptionManager.AdminLogin,
                DbAdminPassword = OptionManager.AdminPassword
            };
            // Main database parameters, mirroring the values just copied into Current.
            ConnectionConsts.ConnectionParams = new SqlConnectionParameters
            {
                ServerName = OptionManager.ServerName,
                DatabaseName = OptionManager.DatabaseName,
                DbAdminLogin = OptionManager.AdminLogin,
                DbAdminPassword = OptionManager.AdminPassword
            };
        }

        #region Выполнение работы в отдельном потоке для sendReceive

        /// <summary>
        /// ProgressPercentage is used as a message code. ProgressEnum values select special
        /// actions, and every other value is shown as a real percentage in the USMT state XML.
        /// UserState must be a USMTLoaderState. A wrong type fails the cast, and the outer catch
        /// writes the error to the Event Log.
        /// </summary>
        private void usmtByScheduleWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            try
            {
                AbstractUSMTLoader.USMTLoaderState state = (AbstractUSMTLoader.USMTLoaderState)e.UserState;

                // Load comes before the new date is set and saved, so options stored since the
                // last load are kept and only UsmtStartDate changes.
                if (e.ProgressPercentage == (int)ProgressEnum.UpdatedSubscrTime)
                {
                    // A null next date leaves the stored start date unchanged.
                    if (state.NextExchangeDate.HasValue)
                    {
                        OptionManager.Load();
                        OptionManager.UsmtStartDate = state.NextExchangeDate;
                        OptionManager.Save();
                    }
                }
                else if (e.ProgressPercentage == (int)ProgressEnum.EndOnError)
                {
                    // On a loader error this logs the loader text, requests cancellation,
                    // refreshes Current from the options file, and marks the exchange as stopped
                    // both in the database and in OptionManager. CancelAsync only sets
                    // CancellationPending, so the loader stops only when it checks that flag.
                    Helper.PrintLog("!!!ПРОИЗОШЛА ОШИБКА. ОБМЕН С ФГИС УСМТ ОСТАНОВЛЕН. " + Environment.NewLine + state.log, eventLog1);
                    usmtByScheduleWorker.CancelAsync();

                    OptionManager.Load();
                    Current.ServerName = OptionManager.ServerName;
                    Current.DatabaseName = OptionManager.DatabaseName;
                    Current.DbAdminLogin = OptionManager.AdminLogin;
                    Current.DbAdminPassword = OptionManager.AdminPassword;
                    Current.Inspector = new IS.GTNExpert.Platform.Core.Data.Inspector { Surname = OptionManager.UsmtInspector };

                    using (UnitOfWork db = new UnitOfWork(false))
                    {
                        // Writes "0" to the UsmtStart region option. The OptionManager flag is
                        // cleared only after SaveChangesWithoutCheck returns, so if the database
                        // save throws, the saved flag keeps its old value and the outer catch logs
                        // the error.
                        IS.GTNExpert.Platform.Core.Data.RegionOption option = new RegionOptionDAO(db).Get((long)RegionOptionId.UsmtStart);
                        option.ValueData = "0";
                        db.SaveChangesWithoutCheck();

                        OptionManager.UsmtExchangeStarted = false;
                        OptionManager.Save();
                    }
                }
                else if (e.ProgressPercentage == (int)ProgressEnum.Added)
                {
                    // Added reports only pass the loader's accumulated log text on to
                    // Helper.PrintLog.
                    Helper.PrintLog(state.log, eventLog1);
                }
                else
                {
                    // The inner catch keeps a failed state message separate in the Event Log with
                    // its own prefix, so it is not reported as a general handler failure.
                    try
                    {
                        // Builds the state XML by string concatenation. For example,
                        // ProgressPercentage 40 with caption "Step" gives
                        // <lbProgress>Step</lbProgress><progressBar>40</progressBar><lbUsmtError>False</lbUsmtError>,
                        // because bool.ToString() yields "False". LastDate uses day.month.year
                        // hours:minutes.
                        var usmtInfo = "<USMT>" +
                                            "<lbProgress>" + state.caption + "</lbProgress>" +
                                            "<progressBar>" + e.ProgressPercentage + "</progressBar>" +
                                            "<lbUsmtError>" + false + "</lbUsmtError>" +
                                            "<LastDate>" + string.Format("{0:dd.MM.yyyy HH:mm}", DateTime.Now) + "</LastDate>" +
                                            "</USMT>";

                        // Sends the XML under the USMT state key, the same key the completion
                        // handler uses, so the two messages describe the same exchange.
                        Helper.Base(WindowsGTNExpertServiceStateConst.USMT, usmtInfo, eventLog1);
                    }
                    catch (Exception ex)
                    {
                        eventLog1.WriteEntry("usmtByScheduleWorker_ProgressChangedBase: "
                            + Helper.GetFullMessage(ex), EventLogEntryType.Error, WindowsGTNExpertServiceStateConst.USMT);
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches cast failures, option save errors and database errors from every branch
                // above.
                eventLog1.WriteEntry("usmtByScheduleWorker_ProgressChanged: " + Helper.GetFullMessage(ex), EventLogEntryType.Error, WindowsGTNExpertServiceStateConst.USMT);
            }

        }

        /// <summary>
        /// Runs on the worker thread. The argument must be a USMTLoader. It starts a separate
        /// thread that runs logger.FormationDeleteRecords with the same loader and worker, then
        /// runs loader.Start synchronously. DoWork, and with it RunWorkerCompleted, finishes when
        /// loader.Start returns. The extra thread is not waited for.
        /// </summary>
        private void usmtByScheduleWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = (BackgroundWorker)sender;
            USMTLoader loader = (USMTLoader)e.Argument;

            Thread thread = new Thread(() =>
            {
                logger.FormationDeleteRecords(loader, worker);
            });
            thread.Start();

            loader.Start(worker, e);
        }

        /// <summary>
        /// e.Error is set when DoWork threw. That branch builds an error XML without a progressBar
        /// element and with lbUsmtError True. A run that ended through CancelAsync without an
        /// exception takes the success branch. Both outcomes are logged and sent under the USMT
        /// state key.
        /// </summary>
        private void usmtByScheduleWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                string message, websocket;
                if (e.Error != null)
                {
                    message = "ОШИБКА ПРИ ПЕРЕДАЧЕ ДАННЫХ В БАЗУ УСМТ!\r\n" + Helper.GetFullMessage(e.Error);
                    websocket = "<USMT>" +
                            "<lbProgress>Ошибка!</lbProgress>" +
                            "<lbUsmtError>" + true + "</lbUsmtError>" +
                            "<LastDate>" + string.Format("{0:dd.MM.yyyy HH:mm}", DateTime.Now) + "</LastDate>" +
                            "</USMT>";
                }
                else
                {
                    message = "Передача данных в базу УСМТ завершено";
                    websocket = "<USMT>" +
                            "<lbProgress>" + message + "</lbProgress>" +
                            "<lbUsmtError>" + false + "</lbUsmtError>" +
                            "<LastDate>" + string.Format("{0:dd.MM.yyyy HH:mm}", DateTime.Now) + "</LastDate>" +
                            "</USMT>";
                }
                // The same message goes to the service log and, embedded in XML, to the state
                // channel.
                Helper.PrintLog(message, eventLog1);
                Helper.Base(WindowsGTNExpertServiceStateConst.USMT, websocket, eventLog1);
            }
            catch (Exception ex)
            {
                eventLog1.WriteEntry(Helper.GetFullMessage(ex), EventLogEntryType.Error, WindowsGTNExpertServiceStateConst.USMT);
            }
        }

        #endregion Выполнение работы в отдельном потоке для sendReceive

        protected override void Dispose(bool disposing)
        {
            // Only designer components are released here. Timers and threads are released through
            // taskManager and the logger in OnStop.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// WorkerReportsProgress and WorkerSupportsCancellation must be true, or ReportProgress and
        /// CancelAsync throw InvalidOperationException. BeginInit and EndInit bracket the EventLog
        /// setup.
        /// </summary>
        private void InitializeComponent()
        {
            eventLog1 = new EventLog();
            usmtByScheduleWorker = new BackgroundWorker();
            ((ISupportInitialize)eventLog1).BeginInit();
            usmtByScheduleWorker.WorkerReportsProgress = true;
            usmtByScheduleWorker.WorkerSupportsCancellation = true;
            usmtByScheduleWorker.DoWork += usmtByScheduleWorker_DoWork;
            usmtByScheduleWorker.ProgressChanged += usmtByScheduleWorker_ProgressChanged;
            usmtByScheduleWorker.RunWorkerCompleted += usmtByScheduleWorker_RunWorkerCompleted;
            ServiceName = "GTNExpertService";
            ((ISupportInitialize)eventLog1).EndInit();
        }

        private partial class Logger
        {
            #region private fields

            EventLog eventLog1;
            BackgroundWorker usmtByScheduleWorker;
            /// <summary>
            /// A System.Threading.Timer created in Load and disposed in Stop with the other timer
            /// fields.
            /// </summary>
            private Timer _timerInformationMessage;
            private Thread _autoSlots;
            private Thread _autoGISGMPPayment;
            private Thread _autoUSMT;
            private Thread _autoSMEV3;
            private Thread _autoISUNPSMEV3;
            private Thread _autoEPGU;
            private Thread _autoEPGUStatus;
            private Thread _autoBackupCleaner;
            private Thread _autoSMEV3StatusRequest;
            /// <summary>
            /// Collects every thread that MyTimer starts. Stop does not join them. Each exits at
            /// its next wait after the stopped event is set.
            /// </summary>
            private List<Thread> threadList = new List<Thread>();
            /// <summary>
            /// Starts unsignaled. Once Stop sets it, it stays signaled, so every MyTimer loop's
            /// WaitOne returns true at once and the loop ends.
            /// </summary>
            private ManualResetEvent stopped = new ManualResetEvent(false);
            private Thread _autoGisGmpCharge;
            private Thread _autoSendMail;
            private Thread _autoERP;
            private Thread _autoFNS;
            private Thread _autoSmev29;
            private Thread _autoGasu;

            private int countRead;
            private int countSend;
            private int countDeleteSend;
            private bool flagSend;
            private bool flagReadMessage;
            private bool isBackupRunning;
            /// <summary>
            /// Static, so the value is shared by all Logger instances instead of kept per instance.
            /// </summary>
            private static bool _backupClearStarted;
            private static bool _smevLogsCleanStarted;
            private OutdatedEntitiesCleaner smevCleaner;
            private static bool _notificationsCleanStarted;
            private OutdatedEntitiesCleaner notificationsCleaner;
            private string _fileLogPath;
            private bool checkUsmtStart;
            private bool _checkUnpaidViolationsInProcess;
            private bool _checkExpiringRpguApplicationInProcess;
            private bool _checkNewEpguAnswersInProcess;
            private bool checkCertDateInProgress;
            private bool _checkAttractionInProcess;

            #endregion private fields

            /// <summary>
            /// Stores the service's Event Log and USMT worker. No timer or thread starts until
            /// Start and Load run.
            /// </summary>
            public Logger(EventLog eventLog, BackgroundWorker worker)
            {
                this.eventLog1 = eventLog;
                this.usmtByScheduleWorker = worker;
            }
            StatusQuery smev3 = new StatusQuery();
            StatusQuery gisGmp = new StatusQuery();
            StatusQuery epgu = new StatusQuery();
            StatusQuery slots = new StatusQuery();
            StatusQuery paymentForCharges = new StatusQuery();
            private Timer _timerBackup;
            private Timer _timerBackupClear;
            private Timer _notificationsClean;
            private Timer _smevLogClean;
            private Timer _unpaidViolationsCheck;
            private Timer _expiredEpguApplicationsCheck;
            private Timer _newEpguAnswersCheck;
            private Timer _certDateCheck;
            private Timer _attractionCheck;
            StatusQuery epguSmev3 = new StatusQuery();
            StatusQuery gisgmpCharge = new StatusQuery();
            StatusQuery sendMail = new StatusQuery();
            /// <summary>
            /// Проверка наличия задания на запрос cтатуса запроса
            /// </summary>
            StatusQuery statusRequest = new StatusQuery();
            StatusQuery geps = new StatusQuery();
            StatusQuery smev29 = new StatusQuery();






            /// <summary>
            /// максимальный размер передаваемого блоки данных
            /// </summary>
            public int maxLength = 3890;
            /// <summary>
            /// период запроса информационных сообщений
            /// в миллисекундах 1 минута
            /// </summary>
            int periodQueryInformationMessage = Intervals.OneMinute;

            #region Статистика по обмену информационными сообщениями USMT

            /// <summary>
            /// Статистика обмена информационними сообщениями c USMT
            /// </summary>
            USMTInformationStatistics usmtInformationStatistics = new USMTInformationStatistics();

            /// <summary>
            /// Код ошибки на отправке
            /// </summary>
            string errorSendInformation = string.Empty;

            /// <summary>
            /// Код ошибки запроса
            /// </summary>
            string errorReadInformation = string.Empty;

            /// <summary>
            /// Локер для доступа к счетчикам
            /// при передаче информационных сообщений
            /// </summary>
            object locker = new object();

            #endregion Статистика по обмену информационными сообщениями USMT

            #region Статистика бэкапа

            /// <summary>
            /// Статистика Бэкапа
            /// </summary>
            BackupClearStatistics backupClearStatistics = new BackupClearStatistics();

            #endregion Статистика бэкапа

            private string _nameEndPoint = "BasicHttpBinding_ISMEVService";
            private string _nameEndPointEPGU = "BasicHttpBinding_IPguSendService50";

            #region Статистика по обмену информационными сообщениями SMEV3

            /// <summary>
            /// Статистика обмена информационними сообщениями SMEV3
            /// </summary>
            SMEV3Statistica smev3Statistics = new SMEV3Statistica();

            /// <summary>
            /// Статистика запроса статуса запросов СМЭВ3
            /// </summary>
            SMEV3StatusRequestStatistics smev3StatusRequestStatistics = new SMEV3StatusRequestStatistics();

            #endregion Статистика по обмену информационными сообщениями SMEV3
            #region Статистика по обмену информационными сообщениями SMEV3

            /// <summary>
            /// Статистика обмена информационними сообщениями РИТУАЛ
            /// </summary>
            SlotsStatistics slotsStatistics = new SlotsStatistics();

            #endregion Статистика по обмену информационными сообщениями РИТУАЛ
            #region Статистика по удалению записей из таблиц для записи СМЭВа

            /// <summary>
            /// Время запуска последнего удаления записей
            /// </summary>
            SmevLogsCleanStatistics smevCleanStatistics = new SmevLogsCleanStatistics();

            #endregion Статистика по удалению записей из таблиц для записи СМЭВа

            #region Статистика по удалению неактуальных сообщений

            /// <summary>
            /// Время запуска последнего удаления записей
            /// </summary>
            NotificationsCleanStatistics notificationsCleanStatistics =
                new NotificationsCleanStatistics();

            #endregion Статистика по удалению неактуальных сообщений
            #region Статистика по EPGU

            /// <summary>
            /// Статистика по EPGU
            /// </summary>
            EPGUStatistics epguStatistics = new EPGUStatistics();

            #endregion Статистика по EPGU

            #region Статистика по ГИС ГМП

            /// <summary>
            /// Статистика обмена информационними сообщениями с ГИС ГМП
            /// </summary>
            GISGPMStatistica _GISGMPQueryStatistic = new GISGPMStatistica();

            #endregion Статистика по ГИС ГМП

            #region Статистика выгрузки квитанций на уплату госпошлины (взносов) в ГИС ГМП

            /// <summary>
            /// Статистика выгрузки квитанций на уплату госпошлины (взносов) в ГИС ГМП
            /// </summary>
            PaymentByChargesStatistics paymentByChargesStatistics = new PaymentByChargesStatistics();

            #endregion Статистика выгрузки квитанций на уплату госпошлины (взносов) в ГИС ГМП

            #region Статистика по отправки и деактивации услуг РПГУ через SMEV3

            /// <summary>
            /// Статистика обмена информационними сообщениями SMEV3 EPGU
            /// </summary>
            SMEV3EPGUStatistics smev3EPGUStatistics = new SMEV3EPGUStatistics();

            #endregion Статистика по отправки и деактивации услуг РПГУ через SMEV3

            private bool begin = true;

            #region Статистика отправки сообщений в ГИС ГМП об изменении статуса начислений

            /// <summary>
            /// Статистика отправки сообщений в ГИС ГМП об изменении статуса начислений ITR-414
            /// </summary>
            GisGmpChargesStatistics gisgmpChargesStatistics = new GisGmpChargesStatistics();

            #endregion Статистика отправки сообщений в ГИС ГМП об изменении статуса начислений

            #region Статистика отправки писем для заявителей

            /// <summary>
            /// Статистика отправки писем для заявителей
            /// </summary>
            SendMailStatistics mailStatistics = new SendMailStatistics();

            #endregion Статистика отправки писем для заявителей

            #region Статистика по отправки типа услуг в ЕРП/ВЗФ

            /// <summary>
            /// Статистика обмена информационними сообщениями SMEV3 ERP
            /// </summary>
            ERPStatistica erpStatistics = new ERPStatistica();

            #endregion Статистика по отправки типа услуг в ЕРП/ВЗФ

            #region Статистика по отправки и деактивации услуг РПГУ через SMEV29

            /// <summary>
            /// Статистика обмена информационними сообщениями SMEV3 SMEV29
            /// </summary>
            Smev29Statistics smev29Statistics = new Smev29Statistics();

            #endregion Статистика по отправки и деактивации услуг РПГУ через SMEV29

            #region Статистика по отправки сообщений от ФНС в КПТ

            /// <summary>
            /// Статистика обмена информационними сообщениями SMEV3 ФНС
            /// </summary>
            SendFNSStatistics fnsStatistics = new SendFNSStatistics();

            #endregion Статистика по отправки сообщений от ФНС в КПТ

            #region Статистика по отправки сообщений от ГАСУ в КПТ

            /// <summary>
            /// Статистика обмена информационними сообщениями SMEV3 ГАСУ
            /// </summary>
            GasuStatistica gasuStatistica = new GasuStatistica();

            #endregion Статистика по отправки сообщений от ГАСУ в КПТ


            /// <summary>
            /// Запускает задачу
            /// </summary>
            public void Start()
            {
                // Runs on the thread started in OnStart. Configuration and options are loaded
                // before the registration check because the check connects with
                // ConnectionConsts.ConnectionStringServer. When registration fails, no timers are
                // created and the service asks itself to stop.
                CheckAppConfig();
                OptionManager.Load();
                if (RegistrationInTheDatabase())
                {
                    Load();
                }
                else
                {
                    //остановка службы
                    ServiceController sc = new ServiceController("GTNExpertService");
                    // Sends a stop request to the Service Control Manager, which then calls
                    // OnStop. At that point every timer field is still null, and Stop skips them.
                    sc.Stop();
                }
            }

            /// <summary>
            /// Регистрация в БД
            /// </summary>
            /// <returns> Если регистрация прошла то возвращает true, в противном случае false</returns>
            public bool RegistrationInTheDatabase()
            {
                bool result = false;

                using (SqlConnection connection = new SqlConnection(ConnectionConsts.ConnectionStringServer))
                {
                    // TOP 1 limits the result to at most one row, so the loop below runs once or
                    // not at all.
                    String sql = "Select TOP 1 ComputerService from [dbo].[DbVersionSet]";
                    SqlCommand command = new SqlCommand(sql, connection);

                    try
                    {
                        connection.Open();
                        DataTable dataTable = new DataTable();
                        using (SqlDataReader reader = command.ExecuteReader())
                        {
                            dataTable.Load(reader);
                        }

                        if (dataTable.Rows.Count > 0)
                        {
                            //получили имя в базе данных
                            foreach (DataRow dataRow in dataTable.Rows)
                            {
                                // A database NULL is turned into null so the empty check below
                                // treats it the same as an empty string.
                                string nameComputer = dataRow.IsNull("ComputerService") ? null : (string)dataRow["ComputerService"];

                                //Если есть имя, проверяем с именем компьютера
                                if (!string.IsNullOrEmpty(nameComputer))
                                {
                                    if (Environment.MachineName == nameComputer)
                                    {
                                        result = true;
                                    }
                                    else
                                    {
                                        throw new ApplicationException("Имя компьютера не соответствует имени в базе данных.");
                                    }
                                }
                                else
                                {//Если нет имени, добавлем
                                    // Parameterized update that stores this machine's name in the
                                    // row with Id 1.
                                    string sqlAdd = "UPDATE [dbo].[DbVersionSet] SET [ComputerService] = @ComputerService WHERE Id = 1";
                                    SqlCommand sqlCommandAdd = new SqlCommand(sqlAdd, connection);
                                    sqlCommandAdd.Parameters.AddWithValue("@ComputerService", Environment.MachineName);
                                    sqlCommandAdd.ExecuteNonQuery();
                                    result = true;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Every failure lands here, including the machine name mismatch and
                        // connection errors. It is recorded only in the Event Log, and result
                        // stays false.
                        eventLog1.WriteEntry(Helper.GetFullMessage(ex), EventLogEntryType.Error);
                    }
                    finally
                    {
                        connection.Close();
                    }
                }

                return result;
            }

            /// <summary>
            /// Признак необходимости выполнения запросов к полному жкх. (Выполняется ли автоматический запрос к полному жкх?)
            /// </summary>
            private bool isLoadPaymentForCharges { get; set; }
            /// <summary>
            /// Период выполнения запросов к ПЖХ
            /// </summary>
            private int periodLoadPaymentForCharges { get; set; }
            /// <summary>
            /// Период выполнения запросов к ПЖХ в днях для последующего вывода в логи.
            /// periodQueryLoadPaymentForCharges в БД
            /// </summary>
            private int periodQueryLoadPaymentForCharges { get; set; }
            /// <summary>
            /// Признак необходимости выполнения притока данных.
            /// </summary>
            public bool isStartAutoQuerySMEV3 { get; set; }
            /// <summary>
            /// Запускать ли автоматическое обновление статусов запросов
            /// </summary>
            public bool isStartAutoQuerySMEV3StatusRequest { get; set; }

            /// <summary>
            /// Признак необходимости выполнения запросов в ЕПГУ.
            /// </summary>
            public bool isStartEPGU { get; set; }

            /// <summary>
            /// Set from region option 161 in LoadSettingBase. When true, Load does not create the
            /// new EPGU answers timer.
            /// </summary>
            public bool isFnsSMEV3 { get; set; }
            
            public bool optionSendImnsSmev3 { get; set; }
            
            /// <summary>
            /// Set from the IsAutorSmev3StartSendingFns option. The catch in LoadSettingBase does
            /// not reset it, so after a failed read it keeps its previous value.
            /// </summary>
            public bool isSendImnsSmev3 { get; set; }
            /// <summary>
            /// Each call starts a foreground thread that loops until Stop: it waits first and then
            /// runs the method, so the first run comes one period after start. For example, seconds
            /// = 30 gives runs at 30 s, 60 s, 90 s and so on.
            /// </summary>
            private Thread MyTimer(int seconds, MyDelegateForTimer method)
            {
                // If creating or starting the thread throws, the caller gets null and no loop
                // runs.
                try
                {
                    var thread = new Thread(() =>
                    {
                        // WaitOne with a timeout returns false when the period elapses, which
                        // triggers a run, and true once stopped is set, which ends the loop. The
                        // next wait starts only after method returns, so runs never overlap. For
                        // example, with seconds = 30 and a 5-second run, the second run starts at
                        // about 65 s.
                        while (!stopped.WaitOne(1000 * seconds))
                        {
                            method();
                        }
                    });
                    threadList.Add(thread);
                    thread.Start();
                    return thread;
                }
                catch
                {
                    return null;
                }
            }

            /// <summary>
            /// The stop event is set first so the MyTimer loops end at their next wait. Then each
            /// timer is disposed. Timer.Dispose() does not wait for a callback already running.
            /// Null timers are skipped, such as _newEpguAnswersCheck when isFnsSMEV3 is true, or
            /// all timers when Load never ran.
            /// </summary>
            public void Stop()
            {
                stopped.Set();
                foreach (var timer in new[] { _timerInformationMessage, _timerBackup, _timerBackupClear, _notificationsClean, _smevLogClean,
                             _unpaidViolationsCheck, _expiredEpguApplicationsCheck, _newEpguAnswersCheck, _certDateCheck, _attractionCheck })
                    timer?.Dispose();
            }

            /// <summary>
            /// LoadSettingBase must run first because it sets Current.RegionCode and isFnsSMEV3,
            /// which decide below which jobs start. Each timer with due time 0 fires at once on a
            /// thread-pool thread and then once per period. The backup timer waits one minute
            /// first. Then the other start methods run in order, and finally status checking starts
            /// on its own thread.
            /// </summary>
            public void Load()
            {
                LoadSettingBase();
                Current.ServerName = OptionManager.ServerName;
                Current.DatabaseName = OptionManager.DatabaseName;
                Current.DbAdminLogin = OptionManager.AdminLogin;
                Current.DbAdminPassword = OptionManager.AdminPassword;
                Current.Inspector = new IS.GTNExpert.Platform.Core.Data.Inspector { Surname = OptionManager.UsmtInspector };
                Current.NetNumber = 100;
                LoadInspectorForSmev();

                #region Бэкап

                //запуск бэкапа
                _timerBackup = new Timer(BackupStart);
                // Unlike the other timers, the first backup callback comes one minute after Load
                // rather than immediately.
                _timerBackup.Change(Intervals.OneMinute, Intervals.OneMinute);

                //запуск очищения бэкапа
                _timerBackupClear = new Timer(BackupClearStart);
                _timerBackupClear.Change(0, Intervals.FiveHours);

                #endregion Бэкап

                #region Очищение входящих сообщений такси и смэв3 таблиц

                //запуск очисточения
                _notificationsClean = new Timer(StartNotificationsAutoclean);
                _notificationsClean.Change(0, Intervals.FiveHours);

                //запуск очисточения
                _smevLogClean = new Timer(StartSmevAutoclean);
                _smevLogClean.Change(0, Intervals.FiveHours);

                #endregion Очищение входящих сообщений такси и смэв3 таблиц

                #region Проверка заявлений на оплату

                // неоплаченные заявления
                _unpaidViolationsCheck = new Timer(StartCheckUnpaidViolations);
                _unpaidViolationsCheck.Change(0, Intervals.OneHour);

                #endregion Проверка заявлений на оплату

                #region Проверка истечения срока предоставления услуги заявителю

                // получение отказов и переходим к проверке срока оказания услуги
                _expiredEpguApplicationsCheck = new Timer(StartCheckExpiringRpguApplication);
                _expiredEpguApplicationsCheck.Change(0, Intervals.OneHour);

                #endregion Проверка истечения срока предоставления услуги заявителю
                
                #region Проверка достопримечательностей

                _attractionCheck = new Timer(StartCheckAttraction);
                _attractionCheck.Change(0, Intervals.OneDay);

                #endregion
                
                #region Получение новых сообщений от ГИС ГМП и ЕПГУ

                // Decided by isFnsSMEV3 from LoadSettingBase. When the option is on or the
                // settings read failed, the behaviour follows the value set there.
                if (!isFnsSMEV3)
                {
                    _newEpguAnswersCheck = new Timer(StartCheckNewEpguAnswers);
                    _newEpguAnswersCheck.Change(0, Intervals.FiveMinutes);
                }

                #endregion

                #region Проверка даты сертификата

                _certDateCheck = new Timer(StartCheckCertDate);
                _certDateCheck.Change(0, Intervals.FiveHours);

                #endregion

                #region Информационные сообщения

                //Формируем информационное сообщение
                _timerInformationMessage = new Timer(StartInformationMessage);
                // The period comes from periodQueryInformationMessage, which is one minute.
                _timerInformationMessage.Change(0, this.periodQueryInformationMessage);

                #endregion Информационные сообщения

                #region Старый запрос в полный жкх
                GetPaymentDocumentGISGMP();
                #endregion
                StartGetSlots();
                CheckUsmt();
                StartEPGU();
                StartGetEpguSmev3();
                StartSendGisGmpCharges();
                StartSendMailRPGU();
                StartGetResponseISUNPSMEV3();
                StartGetStatusRequestSMEV3();
                StartClearBackup();

                // FNS sending and GASU start only for regions in their allow lists, checked
                // against the region code just set by LoadSettingBase.
                if (AllowUseSMEV.ListAllowFNS.Contains(Current.RegionCode))
                    SendFNSStart();
                if (AllowUseSMEV.ListGASU.Contains(Current.RegionCode))
                    StartGasu();

                ERPSendStart();
                StartSmev29();

                // Runs on its own thread so Load, and with it Start, ends without waiting for the
                // status checks.
                new Thread(() =>
                    {
                        CheckStatusQuery(); //проверка статус запросов
                    })
                    .Start();
            }

            /// <summary>
            /// Загружает все настройки
            /// </summary>
            public void LoadSettingBase()
            {
                // Every read shares one try block. Any failure, such as a NULL region code, a
                // missing option whose ValueData is dereferenced, or a non-numeric period, jumps
                // to the catch, which applies fixed defaults. Values assigned before the failure
                // are overwritten only where the catch sets them.
                try
                {
                    using (UnitOfWork db = new UnitOfWork(ConnectionConsts.ConnectionStringServer))
                    {
                        DbVersionDAO dbVersionDAO = new DbVersionDAO(db);
                        // Refreshes Current.RegionCode from the same source FillStaticOptions
                        // used, this time on the Logger thread.
                        Current.RegionCode = (byte)dbVersionDAO.Get().RegionCode.Value;

                        //регионные настройки для выполнения запросов к полному жкх
                        var regionOptionDAO = new RegionOptionDAO(db);
                        var loadPaymentOption = regionOptionDAO.Get((long)RegionOptionId.DownloadPaymentByCharges);
                        // Only the exact string "1" enables loading. Any other value, including
                        // null ValueData, disables it.
                        isLoadPaymentForCharges = loadPaymentOption.ValueData == "1" ? true : false;
                        var periodLoadPaymentOption = regionOptionDAO.Get(204);
                        // Convert.ToInt32 returns 0 for a null string and throws FormatException
                        // for non-numeric text, which sends control to the catch.
                        periodLoadPaymentForCharges = Convert.ToInt32(periodLoadPaymentOption.ValueData);

                        var periodQueryLoadPaymentOption = regionOptionDAO.Get(205);
                        periodQueryLoadPaymentForCharges = Convert.ToInt32(periodQueryLoadPaymentOption.ValueData);

                        #region SMEV3 настройки

                        var autoQuerySmev3Option = regionOptionDAO.Get((long)RegionOptionId.StartAutoQuerySMEV3);
                        // Null-checked, so a missing option gives false instead of an exception,
                        // and the same holds for option 161 below.
                        this.isStartAutoQuerySMEV3 = autoQuerySmev3Option != null && autoQuerySmev3Option.ValueData == "1";

                        var fnsSmev3Option = regionOptionDAO.Get(161);
                        this.isFnsSMEV3 = fnsSmev3Option != null && fnsSmev3Option.ValueData == "1";

                        var sendImnsSmev3Option = regionOptionDAO.Get((long)RegionOptionConstEnum.IsAutorSmev3StartSendingFns);

                        // Not null-checked: a missing option throws here and the catch defaults
                        // apply.
                        this.isSendImnsSmev3 = sendImnsSmev3Option.ValueData == "1";

                        #endregion
                    }
                }
                catch
                {
                    // Fallback values used when any setting above cannot be read: payment loading
                    // off, a 60-minute period, a 14-day query period, and both SMEV3 flags off.
                    isLoadPaymentForCharges = false;
                    periodLoadPaymentForCharges = 60;//каждые 60 минут
                    periodQueryLoadPaymentForCharges = 14;//14 дней
                    isStartAutoQuerySMEV3 = false;
                    isFnsSMEV3 = false;
                    
                }

                // Both calls sit outside the try, so they run whether or not the settings were
                // read, using whatever the flags hold after the try or catch.
                StartGetResponseSMEV3();
                //Запуск авто запроса к ПЖХ
                GetPaymentByCharges();
            }
        }
    }
}
