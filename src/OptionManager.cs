/*
 * Keeps the service's settings in static properties and moves them to and from an XML file that
 * holds one element per setting. The static constructor calls Load, which picks the file from the
 * confingStringPath app setting or the local application data folder and fills every property
 * through the typed TryRead overloads. Built-in defaults apply when the file is absent or an
 * element is missing or cannot be parsed. Save calls CreateConfigFile to write all properties and
 * then copies the same text into a backup file, which Load reads instead when the main file fails
 * to parse. The LoadXxx methods re-read a single group of settings from the main file, and the
 * nested BackupResult class carries the outcome of the last backup through the same file.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Security;
using System.Xml;

using IS.GTNExpert.Core.Configuration;
using IS.GTNExpert.Platform.Common;

namespace GTNExpertService
{
    /// <summary>
    /// Управление настройками приложения
    /// </summary>
    public static class OptionManager
    {
        #region Ключи
        //Ключи для чтения и записи настроек БД сервера (+ AdminLogin, AdminPassword:)
        private const string _backupResults = "BackupResults";
        /// <summary>
        /// Each key is an XML element name. CreateConfigFile writes it, and the loaders find it
        /// with GetElementsByTagName anywhere in the document, taking the first match. Renaming a
        /// key on only one side makes that setting fall back to its default on the next load.
        /// </summary>
        private const string _serverNameKey = "ServerName";
        /// <summary>
        /// AdminLogin is stored as plain escaped text, while AdminPassword under the next key is
        /// passed through Encoder.DESEncrypt on save and Encoder.DESDecrypt on load.
        /// </summary>
        private const string _adminLoginKey = "AdminLogin";
        private const string _adminPasswordKey = "AdminPassword";
        /// <summary>
        /// LoginService and PasswordService follow the same pairing: the login is escaped text and
        /// the password goes through the Encoder methods.
        /// </summary>
        private const string _loginServiceKey = "LoginService";
        private const string _passwordServiceKey = "PasswordService";
        private const string _databaseNameKey = "DatabaseName";
        private const string _serviceIPKey = "ServiceIP";
        /// <summary>
        /// ServiceIP and ServicePort are kept as text and are never parsed in this class, so any
        /// string survives a save and load unchanged.
        /// </summary>
        private const string _servicePortKey = "ServicePort";

        //Ключи для чтения и записи настроек БД USMT-сервера
        private const string _usmtServerNameKey = "UsmtServerName";
        /// <summary>
        /// These USMT connection values, including the password, are written only through
        /// SecurityElement.Escape and read back as raw text by the string TryRead overload.
        /// </summary>
        private const string _usmtDatabaseNameKey = "UsmtDatabaseName";
        private const string _usmtAdminLoginKey = "UsmtAdminLogin";
        private const string _usmtAdminPasswordKey = "UsmtAdminPassword";

        /// <summary>
        /// The remaining USMT keys hold typed values (bool, date, int, string) that LoadUsmt and
        /// Load read with the overload that matches each default.
        /// </summary>
        private const string _usmtInspectorKey = "UsmtInspector";
        private const string _usmtExchangeStarted = "UsmtExchangeStarted";
        private const string _usmtStartDate = "UsmtStartDate";
        private const string _usmtPeriodKey = "UsmtPeriod";
        private const string _usmtPackageSizeKey = "UsmtPackageSize";
        private const string _usmtSelectSizeKey = "UsmtSelectSize";
        private const string _usmtLoggingKey = "UsmtLogging";
        /// <summary>
        /// UsmtSettingsReset is stored as text, with "0" as its default, and is not converted to a
        /// number here.
        /// </summary>
        private const string _usmtSettingsReset = "UsmtSettingsReset";

        //Ключи для чтения и записи настроек планировщика резервирования
        private const string _nextDateBackupKey = "NextDateBackup";
        /// <summary>
        /// NextDateBackup, PeriodBackup and FolderBackup are the only settings that LoadBackup
        /// reads.
        /// </summary>
        private const string _periodBackupKey = "PeriodBackup";
        private const string _folderBackupKey = "FolderBackup";

        //Ключ для чтения и записи настроек автоперестроения индексов
        private const string _isAutoRebuildIndexesKey = "IsAutoRebuildIndexes";

        //Ключ для чтения и записи настроек автоочистки бэкапов
        private const string _isBackupClearEnabled = "IsBackupClearEnabled";
        /// <summary>
        /// The backup clean-up keys form the group that LoadClearBackup reads separately.
        /// </summary>
        private const string _backupClearPeriod = "BackupClearPeriod";
        private const string _backupClearAge = "BackupClearAge";
        private const string _nextBackupClearDate = "NextBackupClearDate";

        //Ключ для чтения и записи настроек GISGMP
        private const string _periodQueryBackGISGMP = "PeriodQueryBackGISGMP";
        /// <summary>
        /// Only LoadAutoGisGmp reads this GISGMP group besides Load. IsStartGisGmpChargeSender sits
        /// in the charges group further down.
        /// </summary>
        private const string _periodQueryErrorGISGMP = "PeriodQueryErrorGISGMP";
        private const string _periodQueryGISGMP = "PeriodQueryGISGMP";
        private const string _isStartAutoQueryGisGmp = "IsStartAutoQueryGisGmp";

        //Ключи для чтения и записи настроек выгрузки запросов
        private const string _nextDateUploadKey = "NextDateUpload";
        private const string _intervalTypeUploadKey = "IntervalTypeUpload";            //Year, Day, Hour...
        private const string _periodUploadKey = "PeriodUpload";                        //x раз в y
        private const string _useUploadKey = "UseUpload";
        private const string _folderUploadKey = "FolderUpload";

        //Ключи для чтения и записи настроек загрузки результатов
        private const string _nextDateDownloadKey = "NextDateDownload";
        private const string _intervalTypeDownloadKey = "IntervalTypeDownload";        //Year, Day, Hour...
        private const string _periodDownloadKey = "PeriodDownload";                    //x раз в y
        private const string _useDownloadKey = "UseDownload";
        private const string _folderDownloadKey = "FolderDownload";
        private const string _optimizeDownloadKey = "OptimizeDownload";

        //Ключи для чтения и записи настроек Загрузки Заявлений инспектора из ЕПГУ
        private const string _ePGUUrlKey = "EPGUUrl";
        private const string _ePGUNextDateUploadKey = "EPGUNextDateUpload";            //Дата, со всеми параметрами
        private const string _ePGUUseGraphicKey = "EPGUUseGraphic";
        private const string _ePGUIntervalTypeUploadKey = "EPGUIntervalTypeUpload";    //Day, Hour, Minute, Second, Millisecond
        private const string _ePGUPeriodUploadKey = "EPGUPeriodUpload";                //x раз в y

        //Ключи для чтения и записи настроек выгрузки в ПАНЕЛЬ
        public const string _panelUseScheduleKey = "PanelUseSchedule";
        /// <summary>
        /// Unlike the private keys, these four panel keys are public, so code outside this class
        /// can refer to the same element names.
        /// </summary>
        public const string _panelNextDateDownloadKey = "PanelNextDateDownload";
        public const string _panelPeriodDownloadKey = "PanelPeriodDownload";
        public const string _panelIntervalTypeDownloadKey = "PanelIntervalTypeDownload";

        //Ключ для чтения и записи настроек запуска сервиса (отправка запланированных отчетов)
        private const string _isScheduledReportsEnabled = "IsScheduledReportsEnabled";

        //Ключи для чтения и записи настроек почтового сервера
        private const string _smtpServer = "SMTPServer";
        /// <summary>
        /// The SMTP settings are written as escaped text or raw values. SMTPPort is nullable in
        /// memory but is read back through the int overload.
        /// </summary>
        private const string _smtpPort = "SMTPPort";
        private const string _smtpEmail = "SMTPEmail";
        private const string _smtpPassword = "SMTPPassword";
        private const string _smtpUseSSL = "SMTPUseSSL";

        //Ключ для чтения и записи настройки: сервис выполняет USMT-интеграцию в тестовом режиме
        private const string _usmtTest = "USMTTest";

        //Ключи для чтения и записи настроек интервала опроса ЕПГУ
        private const string _periodQueryEPGU = "PeriodQueryEPGU";
        /// <summary>
        /// The two ЕПГУ polling periods are read together by LoadEpgu, which falls back to its
        /// defaults instead of throwing.
        /// </summary>
        private const string _periodQueryStatusEPGU = "PeriodQueryStatusEPGU";

        //Ключи для чтения и записи настроек интервала опроса ГИСГМП для начислений
        private const string _periodQueryGisGmpCharges = "PeriodQueryGisGmpCharges";
        /// <summary>
        /// PeriodQueryGisGmpCharges and IsStartGisGmpChargeSender are reloaded by
        /// LoadGisGmpCharges. PeriodQueryErrorGisGmpCharges is read only by the full Load.
        /// </summary>
        private const string _periodQueryErrorGisGmpCharges = "PeriodQueryErrorGisGmpCharges";
        private const string _isStartGisGmpChargeSender = "IsStartGisGmpChargeSender";

        //Ключи для чтения и записи настроек интервала опроса СМЭВ 3.*
        private const string _periodQueryEmptySMEV3 = "PeriodQueryEmptySMEV3";
        /// <summary>
        /// LoadSmev3 reads these three SMEV 3 periods.
        /// </summary>
        private const string _periodQueryErrorSMEV3 = "PeriodQueryErrorSMEV3";
        private const string _periodQuerySMEV3 = "PeriodQuerySMEV3";

        //Ключи для чтения и записи настроек интервала опроса СМЭВ 3.* статуса запроса
        private const string _periodQueryEmptySMEV3StatusRequest = "PeriodQueryEmptySMEV3StatusRequest";
        /// <summary>
        /// LoadSmev3StatusRequest reads the status-request periods.
        /// </summary>
        private const string _periodQueryErrorSMEV3StatusRequest = "PeriodQueryErrorSMEV3StatusRequest";
        private const string _periodQuerySMEV3StatusRequest = "PeriodQuerySMEV3StatusRequest";

        //Ключ для чтения и записи настроек отправки платежей на слотах
        private const string _useSlots = "UseSlots";
        /// <summary>
        /// The slot settings, including PeriodDays, are reloaded as one group by LoadSlots.
        /// </summary>
        private const string _periodQuerySlots = "PeriodQuerySlots";
        private const string _urlSlots = "UrlSlots";
        private const string _loginSlots = "LoginSlots";
        private const string _passwordSlots = "PasswordSlots";
        private const string _departmentSlots = "DepartmentSlots";
        private const string _serviceCodeSlots = "ServiceCodeSlots";
        private const string _periodDays = "PeriodDays";

        //Ключи для чтения и записи чтения СМЭВ 3
        private const string _epguSmev3 = "EpguSmev3";

        //Ключи для чтения и записи настроек отправки почты
        private const string _SMTPServerRPGU = "SMTPServerRPGU";
        /// <summary>
        /// The RPGU mail settings and IsStartSendMail below are the group that LoadSendMail reads.
        /// </summary>
        private const string _SMTPEmailRPGU = "SMTPEmailRPGU";
        private const string _SMTPPasswordRPGU = "SMTPPasswordRPGU";
        private const string _SMTPUserRPGU = "SMTPUserRPGU";
        private const string _SMTPPortRPGU = "SMTPPortRPGU";
        private const string _SMTPHostRPGU = "SMTPHostRPGU";

        private const string _isStartSendMail = "IsStartSendMail";

        //Ключ для автоматической очистки уведомлений
        private const string _isNotificationsAutocleanEnabled = "IsNotificationsAutocleanEnabled";
        /// <summary>
        /// The notification clean-up group is reloaded by LoadNotificationsAutoclean.
        /// </summary>
        private const string _notificationsAutocleanAge = "NotificationsAutocleanAge";
        private const string _nextNotificationsAutocleanDate = "NextNotificationsAutocleanDate";
        private const string _periodNotificationsClean = "PeriodNotificationsClean";

        //Ключ для автоматической очистки СМЭВа
        private const string _isSmevAutocleanEnabled = "IsSmevAutocleanEnabled";
        /// <summary>
        /// The SMEV clean-up group is reloaded by LoadSmevAutoclean.
        /// </summary>
        private const string _smevAutocleanAge = "SmevAutocleanAge";
        private const string _nextSmevAutocleanDate = "NextSmevAutocleanDate";
        private const string _periodSmevClean = "PeriodSmevClean";

        //Ключ для даты, когда была выполнена проверка на неоплату Административных Наказаний
        private const string _lastDateCheckNotPaidAdmViolation = "LastDateCheckNotPaidAdmViolation";

        //Ключ для даты, когда была выполнена проверка на истечения срока действия запроса РПГУ
        private const string _lastDateCheckExpiringRpguApplications = "LastDateCheckExpiringRpguApplications";

        //Ключи для получения результатов запросов по административным наказаниям через СМЭВ
        private const string _hoursSMEVGetResult = "HoursSMEVGetResult";
        /// <summary>
        /// HoursSMEVGetResult, SMEVIsGetAdmViolation and the certificate-check date are reloaded
        /// together by LoadCheckNewEpguAnswers.
        /// </summary>
        private const string _SMEVIsGetAdmViolation = "SMEVIsGetAdmViolation";

        //Ключ для даты, когда выполнялась проверка срока действия сертификата
        public static string _lastDateCheckCertDate = "LastDateCheckCertDate";

        //Ключи для планировщика отправки в ФНС и ФРИ порций технологического времени
        public static string _nextDateSendERP = "NextDateSendERP";
        /// <summary>
        /// These names are public static fields rather than constants. Assigning one changes the
        /// element name used both by CreateConfigFile and by every loader that reads it.
        /// </summary>
        public static string _nextDateSendFNS = "NextDateSendFNS";
        public static string _isTestSendFNS = "IsTestSendFNS";
        public static string _numberTestSendFNS = "NumberTestSendFNS";
        public static string _sendFnsAge = "SendFnsAge";
        #endregion

        #region Поля
        /// <summary>
        /// Holds the text of the last file built by CreateConfigFile. BackUpConfig writes these
        /// same lines to the backup file, so it must run only after CreateConfigFile has filled the
        /// field.
        /// </summary>
        private static string[] lines = null;
        #endregion

        /// <summary>
        /// The static constructor runs once, before the first use of any member of the class, so
        /// every property is filled from the default file before a caller can read it.
        /// </summary>
        static OptionManager()
        {
            // An exception that escapes Load here reaches the first caller wrapped in a
            // TypeInitializationException, and the class is unusable for the rest of the process.
            Load(null);
        }

        #region Методы
        /// <summary>
        /// Combines the per-user local application data folder with a fixed subfolder and creates
        /// the folder if it is missing, so callers can write into it at once. The backup, damaged
        /// and error copies always live under this folder, even when _pathConfig points somewhere
        /// else.
        /// </summary>
        public static string GetAppDataFolder()
        {
            //Папка для конфигурационных файлов должна лежать в папке %AppData%\Local
            string folder = (Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Гостехнадзор Эксперт");

            //Создаем эту папку, если её нет
            if (!Directory.Exists(folder))
            {
                // CreateDirectory does nothing when the folder already exists, so a race between
                // two callers does not fail here.
                Directory.CreateDirectory(folder);
            }

            return folder;
        }

        /// <summary>
        /// Full path of the main settings file. It uses the configured folder when that value is
        /// non-empty; otherwise it uses the application data folder.
        /// </summary>
        private static string _appFile
        {
            get
            {
                try
                {
                    string cfg = _pathConfig;
                    // For example, when _pathConfig is "D:\cfg" the path becomes
                    // "D:\cfg\appConfigServer.xml". When _pathConfig is null or empty, the file
                    // name is appended to GetAppDataFolder().
                    return string.Format(@"{0}\appConfigServer.xml", !string.IsNullOrEmpty(cfg) ? cfg : GetAppDataFolder());
                }
                catch
                {
                    // Reached only if building the path above throws; the file name is then placed
                    // in the application data folder.
                    return string.Format(@"{0}\appConfigServer.xml", GetAppDataFolder());
                }
            }
        }

        /// <summary>
        /// The backup copy sits in a "backup" subfolder of the application data folder. Save writes
        /// it after every successful write of the main file, and Load reads it when the main file
        /// fails.
        /// </summary>
        private static string _appFileBackup
        {
            get
            {
                return string.Format(@"{0}\backup\appConfigServerBackup.xml", GetAppDataFolder());
            }
        }

        /// <summary>
        /// Load copies a main file that failed to load to this path before Save overwrites it, so
        /// the broken content is kept for inspection.
        /// </summary>
        private static string _appFileDamaged
        {
            get
            {
                return string.Format(@"{0}\backup\appConfigServerDamaged.xml", GetAppDataFolder());
            }
        }

        /// <summary>
        /// Save writes the text of any exception it catches to this file instead of rethrowing.
        /// </summary>
        private static string _appFileError
        {
            get
            {
                return string.Format(@"{0}\backup\appConfigServerError.xml", GetAppDataFolder());
            }
        }

        /// <summary>
        /// Reads the folder for the settings file from the application configuration key
        /// "confingStringPath". A missing key yields null, which makes the callers use the
        /// application data folder.
        /// </summary>
        private static string _pathConfig
        {
            get
            {
                try
                {
                    return ConfigurationManager.AppSettings["confingStringPath"];
                }
                catch
                {
                    // The fallback ends with a backslash, so paths built from it by appending
                    // "\name" carry a doubled separator.
                    return GetAppDataFolder() + @"\";
                }
            }
        }

        /// <summary>
        /// Выдает папку, где сейчас хранится конфигурационный файл
        /// </summary>
        public static string PathConfig
        {
            get
            {
                // Exposes the same raw value, which may be null when the key is absent.
                return _pathConfig;
            }
        }

        /// <summary>
        /// Main database connection settings. Load takes them from the file with the explicit
        /// checks below; an element that exists but is empty yields an empty string rather than the
        /// default.
        /// </summary>
        public static string ServerName { get; set; }

        public static string AdminLogin { get; set; }

        /// <summary>
        /// Kept decrypted in memory. CreateConfigFile encrypts it, and Load sets it to an empty
        /// string if decryption throws.
        /// </summary>
        public static string AdminPassword { get; set; }

        public static string LoginService { get; set; }

        public static string PasswordService { get; set; }

        public static string DatabaseName { get; set; }

        public static string ServiceIP { get; set; }

        /// <summary>
        /// Kept as text; no range or format check is made here.
        /// </summary>
        public static string ServicePort { get; set; }

        public static string UsmtDatabaseName { get; set; }

        public static string UsmtAdminLogin { get; set; }

        public static string UsmtAdminPassword { get; set; }

        public static string UsmtServerName { get; set; }

        public static string UsmtInspector { get; set; }

        /// <summary>
        /// Written as the bool's ToString ("True"/"False") and parsed back with Convert.ToBoolean.
        /// </summary>
        public static bool UsmtExchangeStarted { get; set; }

        /// <summary>
        /// Written as "dd/MM/yy HH:mm:ss", or as an empty element when null. An empty element reads
        /// back as tomorrow's midnight rather than null, so null does not survive a save and a
        /// reload.
        /// </summary>
        public static DateTime? UsmtStartDate { get; set; }

        public static int UsmtPeriod { get; set; }

        public static int UsmtPackageSize { get; set; }

        public static int UsmtSelectSize { get; set; }

        /// <summary>
        /// Load reads this with a default of 1. Neither the no-file branch of Load nor LoadUsmt's
        /// no-file branch assigns it, so in those cases it keeps its previous value, which is 0
        /// before any assignment.
        /// </summary>
        public static int UsmtLogging { get; set; }

        /// <summary>
        /// Assigned only in the no-file defaults. CreateConfigFile does not write it and no loader
        /// reads it, so its value lasts only for the current process.
        /// </summary>
        public static string UsmtPeriodType { get; set; }

        public static string UsmtSettingsReset { get; set; }

        /// <summary>
        /// Like UsmtStartDate, an empty element is replaced by the current time plus one day when
        /// the file is read.
        /// </summary>
        public static DateTime? NextDateBackup { get; set; }

        public static int PeriodBackup { get; set; }

        /// <summary>
        /// Defaults to a "backup\" folder with a trailing backslash under the configured path or
        /// the application data folder.
        /// </summary>
        public static string FolderBackup { get; set; }

        /// <summary>
        /// Свойство, перестраивать ли индексы в базе данных
        /// </summary>
        public static bool IsAutoRebuildIndexes { get; set; }

        public static bool IsBackupClearEnabled { get; set; }

        /// <summary>
        /// Declared long but read through the int overload. A stored value above int.MaxValue makes
        /// Convert.ToInt32 throw, and the setting reverts to 1.
        /// </summary>
        public static long BackupClearPeriod { get; set; }

        public static long BackupClearAge { get; set; }

        /// <summary>
        /// Written with the nullable's default ToString, so null becomes an empty element. The
        /// DateTime? overload turns an empty element back into null.
        /// </summary>
        public static DateTime? NextBackupClearDate { get; set; }

        public static int PeriodQueryBackGISGMP { get; set; }

        public static int PeriodQueryErrorGISGMP { get; set; }

        public static int PeriodQueryGISGMP { get; set; }

        public static bool IsStartAutoQueryGisGmp { get; set; }

        public static DateTime? NextDateUpload { get; set; }

        /// <summary>
        /// Together with IntervalTypeUpload this describes a repeat of "x times per y"; neither
        /// value is validated here.
        /// </summary>
        public static int PeriodUpload { get; set; }

        /// <summary>
        /// Free text such as "Day". Any string is stored and returned as it is.
        /// </summary>
        public static string IntervalTypeUpload { get; set; }

        public static bool UseUpload { get; set; }

        public static string FolderUpload { get; set; }

        /// <summary>
        /// The download schedule mirrors the upload group: the date, the period and the interval
        /// type are all read with the same defaults.
        /// </summary>
        public static DateTime? NextDateDownload { get; set; }

        public static int PeriodDownload { get; set; }

        public static string IntervalTypeDownload { get; set; }

        public static bool UseDownload { get; set; }

        public static string FolderDownload { get; set; }

        public static bool OptimizeDownload { get; set; }

        /// <summary>
        /// An empty or missing element is read back as the current time plus one hour.
        /// </summary>
        public static DateTime? EPGUNextDateUpload { get; set; }

        public static int EPGUPeriodUpload { get; set; }

        public static string EPGUIntervalTypeUpload { get; set; }

        public static bool EPGUUseGraphic { get; set; }

        public static string EPGUUrl { get; set; }

        /// <summary>
        /// SMEV 3 polling values are plain ints. Non-numeric text reverts to the defaults 120, 300
        /// and 10 set in Load.
        /// </summary>
        public static int PeriodQueryEmptySMEV3 { get; set; }

        public static int PeriodQueryErrorSMEV3 { get; set; }

        public static int PeriodQuerySMEV3 { get; set; }

        public static int PeriodQueryEmptySMEV3StatusRequest { get; set; }

        public static int PeriodQueryErrorSMEV3StatusRequest { get; set; }

        public static int PeriodQuerySMEV3StatusRequest { get; set; }

        public static int PeriodQueryEPGU { get; set; }

        public static int PeriodQueryStatusEPGU { get; set; }

        public static int PeriodQueryGisGmpCharges { get; set; }

        public static int PeriodQueryErrorGisGmpCharges { get; set; }

        /// <summary>
        /// Read back by both Load and LoadGisGmpCharges.
        /// </summary>
        public static bool IsStartGisGmpChargeSender { get; set; }

        public static bool IsStartSendMail { get; set; }

        public static bool PanelUseSchedule { get; set; }

        /// <summary>
        /// Like EPGUNextDateUpload, this falls back to the current time plus one hour.
        /// </summary>
        public static DateTime? PanelNextDateDownload { get; set; }

        public static int PanelPeriodDownload { get; set; }

        public static string PanelIntervalTypeDownload { get; set; }

        /// <summary>
        /// Nullable in memory. Null is written as an empty element, and the bool overload then
        /// throws on the empty text and returns false, so null becomes false after a reload.
        /// </summary>
        public static bool? IsScheduledReportsEnabled { get; set; }

        public static string SMTPServer { get; set; }

        /// <summary>
        /// Null only in the no-file defaults. Null is written as an empty element, and the int
        /// overload reads that back as 0, so after a save and reload the port is 0 rather than
        /// null.
        /// </summary>
        public static int? SMTPPort { get; set; }

        public static string SMTPEmail { get; set; }

        /// <summary>
        /// Stored as escaped plain text.
        /// </summary>
        public static string SMTPPassword { get; set; }

        public static bool SMTPUseSSL { get; set; }

        public static string SMTPServerRPGU { get; set; }

        public static string SMTPEmailRPGU { get; set; }

        /// <summary>
        /// Like the other RPGU mail values, this is escaped on save and returned raw by the string
        /// overload.
        /// </summary>
        public static string SMTPPasswordRPGU { get; set; }

        public static string SMTPUserRPGU { get; set; }

        /// <summary>
        /// Defaults to 587 both when the file is missing and when the element is absent or not
        /// numeric.
        /// </summary>
        public static int SMTPPortRPGU { get; set; }

        public static string SMTPHostRPGU { get; set; }

        public static bool USMTTest { get; set; }

        public static bool UseSlots { get; set; }

        public static int PeriodQuerySlots { get; set; }

        /// <summary>
        /// The slot connection values are strings; a null value is written as an empty element and
        /// returns as an empty string.
        /// </summary>
        public static string UrlSlots { get; set; }

        public static string LoginSlots { get; set; }

        public static string PasswordSlots { get; set; }

        public static string DepartmentSlots { get; set; }

        public static string ServiceCodeSlots { get; set; }

        /// <summary>
        /// Defaults to 30, both in LoadSlots and in the full Load.
        /// </summary>
        public static int PeriodDays { get; set; }

        public static bool EpguSmev3 { get; set; }

        public static bool IsNotificationsAutocleanEnabled { get; set; }

        /// <summary>
        /// Declared long but read through the int overload, with a default of 1 when the element is
        /// missing or too large for an int. The no-file default is 90.
        /// </summary>
        public static long NotificationsAutocleanAge { get; set; }

        public static DateTime? NextNotificationsAutocleanDate { get; set; }

        /// <summary>
        /// Written by CreateConfigFile ahead of the slot URL but read only by the notification
        /// loaders.
        /// </summary>
        public static int PeriodNotificationsClean { get; set; }

        public static bool IsSmevAutocleanEnabled { get; set; }

        /// <summary>
        /// Like NotificationsAutocleanAge, this is read through the int overload with a default of
        /// 1.
        /// </summary>
        public static long SmevAutocleanAge { get; set; }

        public static int PeriodSmevClean { get; set; }

        /// <summary>
        /// Written with default formatting. Null becomes an empty element and comes back as null.
        /// </summary>
        public static DateTime? LastDateCheckNotPaidAdmViolation { get; set; }

        public static DateTime? LastDateCheckExpiringRpguApplications { get; set; }

        /// <summary>
        /// Read by Load and LoadCheckNewEpguAnswers with a default of 1.
        /// </summary>
        public static int HoursSMEVGetResult { get; set; }

        public static bool SMEVIsGetAdmViolation { get; set; }

        /// <summary>
        /// Falls back to DateHelper.GtnBeginDate, both when the file is missing and when the
        /// element is empty or cannot be parsed.
        /// </summary>
        public static DateTime? LastDateCheckCertDate { get; set; }

        public static bool IsTestSendFNS { get; set; }

        /// <summary>
        /// Declared long and read through the int overload with a default of 10. The no-file branch
        /// of Load does not assign it; LoadDateSendFNS does.
        /// </summary>
        public static long SendFnsAge { get; set; }

        /// <summary>
        /// Read through the long? overload, so values beyond the int range are kept, and an empty
        /// element comes back as null.
        /// </summary>
        public static long? NumberTestSendFNS { get; set; }
        #endregion

        #region Методы

        /// <summary>
        /// ПОСТРОИТЬ ПЕРВОНАЧАЛЬНЫЙ ФАЙЛ КОНФИГУРАЦИИ
        /// </summary>
        /// <param name="appFile"></param>
        public static void CreateConfigFile(string appFile)
        {
            // Builds the nested BackupResult fragment that goes inside the BackupResults element.
            // Only the message is escaped; the flag is written as "True" or "False", and a null
            // date becomes an empty BackupDate element that GetBackupResults reads as null.
            string backupResult = string.Format(@"<BackupResult>
                                            <BackupSuccess>{0}</BackupSuccess>
                                            <BackupMessage>{1}</BackupMessage>
                                     	    <BackupDate>{2}</BackupDate>
                                        </BackupResult>",
                                        OptionManager.BackupResult.BackupSuccess,
                                        SecurityElement.Escape(OptionManager.BackupResult.BackupMessage),
                                        OptionManager.BackupResult.BackupDate.HasValue ? string.Format("{0:dd/MM/yy HH:mm:ss}", OptionManager.BackupResult.BackupDate) : "");
            // Each setting becomes one line in the form <Key>value</Key>. Strings go through
            // SecurityElement.Escape, which returns null for a null input, so a null string is
            // written as an empty element. Numbers and unformatted dates use the current culture's
            // ToString. The array is stored in the static field so that BackUpConfig can write the
            // same text.
            lines =
                new string[]
                    {
                        "<?xml version=\"1.0\" encoding=\"utf-8\" ?>"
                        , "<configuration>"
                        , "<appSettings>"

                        , string.Format("<{0}>{1}</{0}>", _backupResults, backupResult)
                        , string.Format("<{0}>{1}</{0}>", _serverNameKey, SecurityElement.Escape(ServerName))
                        , string.Format("<{0}>{1}</{0}>", _adminLoginKey, SecurityElement.Escape(AdminLogin))
                        , string.Format("<{0}>{1}</{0}>", _adminPasswordKey, IS.GTNExpert.Platform.Common.Encoder.DESEncrypt(AdminPassword))
                        , string.Format("<{0}>{1}</{0}>", _loginServiceKey, SecurityElement.Escape(LoginService))
                        , string.Format("<{0}>{1}</{0}>", _passwordServiceKey, IS.GTNExpert.Platform.Common.Encoder.DESEncrypt(PasswordService))
                        , string.Format("<{0}>{1}</{0}>", _databaseNameKey, SecurityElement.Escape(DatabaseName))
                        , string.Format("<{0}>{1}</{0}>", _serviceIPKey, SecurityElement.Escape(ServiceIP))
                        , string.Format("<{0}>{1}</{0}>", _servicePortKey, SecurityElement.Escape(ServicePort))
                        , string.Format("<{0}>{1}</{0}>", _usmtServerNameKey, SecurityElement.Escape(OptionManager.UsmtServerName))
                        , string.Format("<{0}>{1}</{0}>", _usmtDatabaseNameKey, SecurityElement.Escape(OptionManager.UsmtDatabaseName))
                        , string.Format("<{0}>{1}</{0}>", _usmtAdminLoginKey, SecurityElement.Escape(OptionManager.UsmtAdminLogin))
                        , string.Format("<{0}>{1}</{0}>", _usmtAdminPasswordKey, SecurityElement.Escape(OptionManager.UsmtAdminPassword))
                        , string.Format("<{0}>{1}</{0}>", _usmtInspectorKey, SecurityElement.Escape(OptionManager.UsmtInspector))
                        , string.Format("<{0}>{1}</{0}>", _usmtExchangeStarted, OptionManager.UsmtExchangeStarted)
                        , string.Format("<{0}>{1}</{0}>", _usmtStartDate, OptionManager.UsmtStartDate.HasValue ? string.Format("{0:dd/MM/yy HH:mm:ss}", OptionManager.UsmtStartDate) : "")
                        , string.Format("<{0}>{1}</{0}>", _usmtPeriodKey, OptionManager.UsmtPeriod)
                        , string.Format("<{0}>{1}</{0}>", _usmtPackageSizeKey, OptionManager.UsmtPackageSize)
                        , string.Format("<{0}>{1}</{0}>", _usmtSelectSizeKey, OptionManager.UsmtSelectSize)
                        , string.Format("<{0}>{1}</{0}>", _usmtLoggingKey, OptionManager.UsmtLogging)
                        , string.Format("<{0}>{1}</{0}>", _usmtSettingsReset, SecurityElement.Escape(OptionManager.UsmtSettingsReset))

                        , string.Format("<{0}>{1}</{0}>", _nextDateBackupKey, NextDateBackup.HasValue ? String.Format("{0:dd/MM/yy HH:mm:ss}", NextDateBackup) : "")
                        , string.Format("<{0}>{1}</{0}>", _periodBackupKey, PeriodBackup)
                        , string.Format("<{0}>{1}</{0}>", _folderBackupKey, SecurityElement.Escape(FolderBackup))

                        , String.Format("<{0}>{1}</{0}>", _isAutoRebuildIndexesKey, OptionManager.IsAutoRebuildIndexes)
                         ,string.Format("<{0}>{1}</{0}>", _isBackupClearEnabled, IsBackupClearEnabled)
                        , string.Format("<{0}>{1}</{0}>", _backupClearPeriod, BackupClearPeriod)
                        , string.Format("<{0}>{1}</{0}>", _backupClearAge, BackupClearAge)
                        , string.Format("<{0}>{1}</{0}>", _nextBackupClearDate, NextBackupClearDate)
                        , string.Format("<{0}>{1}</{0}>", _periodQueryBackGISGMP, PeriodQueryBackGISGMP)
                        , string.Format("<{0}>{1}</{0}>", _periodQueryErrorGISGMP, PeriodQueryErrorGISGMP)
                        , string.Format("<{0}>{1}</{0}>", _periodQueryGISGMP, PeriodQueryGISGMP)
                        , string.Format("<{0}>{1}</{0}>", _isStartAutoQueryGisGmp, OptionManager.IsStartAutoQueryGisGmp)
                        , string.Format("<{0}>{1}</{0}>", _isStartGisGmpChargeSender, OptionManager.IsStartGisGmpChargeSender)

                        , String.Format("<{0}>{1}</{0}>", _nextDateUploadKey, NextDateUpload.HasValue ? String.Format("{0:dd/MM/yy HH:mm:ss}", NextDateUpload) : "")
                        , String.Format("<{0}>{1}</{0}>", _periodUploadKey, PeriodUpload)
                        , String.Format("<{0}>{1}</{0}>", _intervalTypeUploadKey, SecurityElement.Escape(IntervalTypeUpload))
                        , String.Format("<{0}>{1}</{0}>", _useUploadKey, UseUpload)
                        , String.Format("<{0}>{1}</{0}>", _folderUploadKey, SecurityElement.Escape(FolderUpload))

                        , String.Format("<{0}>{1}</{0}>", _nextDateDownloadKey, NextDateDownload.HasValue ? String.Format("{0:dd/MM/yy HH:mm:ss}", NextDateDownload) : "")
                        , String.Format("<{0}>{1}</{0}>", _periodDownloadKey, PeriodDownload)
                        , String.Format("<{0}>{1}</{0}>", _intervalTypeDownloadKey, SecurityElement.Escape(IntervalTypeDownload))
                        , String.Format("<{0}>{1}</{0}>", _useDownloadKey, UseDownload)
                        , String.Format("<{0}>{1}</{0}>", _folderDownloadKey, SecurityElement.Escape(FolderDownload))
                        , String.Format("<{0}>{1}</{0}>", _optimizeDownloadKey, OptimizeDownload)

                        , String.Format("<{0}>{1}</{0}>", _ePGUNextDateUploadKey, EPGUNextDateUpload.HasValue ? String.Format("{0:dd/MM/yy HH:mm:ss}", EPGUNextDateUpload) : "")
                        , String.Format("<{0}>{1}</{0}>", _ePGUPeriodUploadKey, EPGUPeriodUpload)
                        , String.Format("<{0}>{1}</{0}>", _ePGUIntervalTypeUploadKey, SecurityElement.Escape(EPGUIntervalTypeUpload))
                        , String.Format("<{0}>{1}</{0}>", _ePGUUseGraphicKey, EPGUUseGraphic)
                        , String.Format("<{0}>{1}</{0}>", _ePGUUrlKey, SecurityElement.Escape(EPGUUrl))

                        , String.Format("<{0}>{1}</{0}>", _panelUseScheduleKey, PanelUseSchedule)
                        , String.Format("<{0}>{1}</{0}>", _panelNextDateDownloadKey, PanelNextDateDownload.HasValue ? String.Format("{0:dd/MM/yy HH:mm:ss}", PanelNextDateDownload) : "")
                        , String.Format("<{0}>{1}</{0}>", _panelPeriodDownloadKey, PanelPeriodDownload)
                        , String.Format("<{0}>{1}</{0}>", _panelIntervalTypeDownloadKey, SecurityElement.Escape(PanelIntervalTypeDownload))

                        , string.Format("<{0}>{1}</{0}>", _isScheduledReportsEnabled, IsScheduledReportsEnabled)

                        , String.Format("<{0}>{1}</{0}>", _smtpServer, SecurityElement.Escape(SMTPServer))
                        , String.Format("<{0}>{1}</{0}>", _smtpPort, SMTPPort)
                        , String.Format("<{0}>{1}</{0}>", _smtpEmail, SecurityElement.Escape(SMTPEmail))
                        , String.Format("<{0}>{1}</{0}>", _smtpPassword, SecurityElement.Escape(SMTPPassword))
                        , String.Format("<{0}>{1}</{0}>", _smtpUseSSL, SMTPUseSSL)

                        , String.Format("<{0}>{1}</{0}>", _usmtTest, OptionManager.USMTTest)
                        ,String.Format("<{0}>{1}</{0}>", _periodQueryEPGU, PeriodQueryEPGU)
                        ,String.Format("<{0}>{1}</{0}>", _periodQueryStatusEPGU, PeriodQueryStatusEPGU)
                        ,String.Format("<{0}>{1}</{0}>", _periodQuerySMEV3, PeriodQuerySMEV3)
                        ,String.Format("<{0}>{1}</{0}>", _periodQueryErrorSMEV3, PeriodQueryErrorSMEV3)
                        ,String.Format("<{0}>{1}</{0}>", _periodQueryEmptySMEV3, PeriodQueryEmptySMEV3)
                        ,String.Format("<{0}>{1}</{0}>", _periodQuerySMEV3StatusRequest, PeriodQuerySMEV3StatusRequest)
                        ,String.Format("<{0}>{1}</{0}>", _periodQueryErrorSMEV3StatusRequest, PeriodQueryErrorSMEV3StatusRequest)
                        ,String.Format("<{0}>{1}</{0}>", _periodQueryEmptySMEV3StatusRequest, PeriodQueryEmptySMEV3StatusRequest)
                        ,String.Format("<{0}>{1}</{0}>", _periodQueryGisGmpCharges, PeriodQueryGisGmpCharges)
                        ,String.Format("<{0}>{1}</{0}>", _periodQueryErrorGisGmpCharges, PeriodQueryErrorGisGmpCharges)
                        ,String.Format("<{0}>{1}</{0}>", _useSlots, UseSlots)
                        ,String.Format("<{0}>{1}</{0}>", _periodQuerySlots, PeriodQuerySlots)
                        , String.Format("<{0}>{1}</{0}>", _periodNotificationsClean, PeriodNotificationsClean)
                        ,String.Format("<{0}>{1}</{0}>", _urlSlots, SecurityElement.Escape(UrlSlots))
                        ,String.Format("<{0}>{1}</{0}>", _loginSlots, SecurityElement.Escape(LoginSlots))
                        ,String.Format("<{0}>{1}</{0}>", _passwordSlots, SecurityElement.Escape(PasswordSlots))
                        ,String.Format("<{0}>{1}</{0}>", _departmentSlots, SecurityElement.Escape(DepartmentSlots))
                        ,String.Format("<{0}>{1}</{0}>", _serviceCodeSlots, SecurityElement.Escape(ServiceCodeSlots))
                        ,String.Format("<{0}>{1}</{0}>", _periodDays, PeriodDays)
                        ,String.Format("<{0}>{1}</{0}>", _epguSmev3, EpguSmev3)

                        ,String.Format("<{0}>{1}</{0}>", _SMTPServerRPGU, SecurityElement.Escape(SMTPServerRPGU))
                        ,String.Format("<{0}>{1}</{0}>", _SMTPEmailRPGU, SecurityElement.Escape(SMTPEmailRPGU))
                        ,String.Format("<{0}>{1}</{0}>", _SMTPPasswordRPGU, SecurityElement.Escape(SMTPPasswordRPGU))
                        ,String.Format("<{0}>{1}</{0}>", _SMTPUserRPGU, SecurityElement.Escape(SMTPUserRPGU))
                        ,String.Format("<{0}>{1}</{0}>", _SMTPPortRPGU, SMTPPortRPGU)
                        ,String.Format("<{0}>{1}</{0}>", _SMTPHostRPGU, SecurityElement.Escape(SMTPHostRPGU))

                        ,String.Format("<{0}>{1}</{0}>", _isStartSendMail, IsStartSendMail)

                        ,String.Format("<{0}>{1}</{0}>", _isNotificationsAutocleanEnabled, IsNotificationsAutocleanEnabled)
                        , string.Format("<{0}>{1}</{0}>", _notificationsAutocleanAge, NotificationsAutocleanAge)
                        , string.Format("<{0}>{1}</{0}>", _nextNotificationsAutocleanDate, NextNotificationsAutocleanDate)

                        , String.Format("<{0}>{1}</{0}>", _isSmevAutocleanEnabled, IsSmevAutocleanEnabled)
                        , String.Format("<{0}>{1}</{0}>", _smevAutocleanAge, SmevAutocleanAge)
                        , String.Format("<{0}>{1}</{0}>", _nextSmevAutocleanDate, NextSmevAutocleanDate)
                        , String.Format("<{0}>{1}</{0}>", _periodSmevClean, PeriodSmevClean)

                        , String.Format("<{0}>{1}</{0}>", _lastDateCheckNotPaidAdmViolation, LastDateCheckNotPaidAdmViolation)

                        , String.Format("<{0}>{1}</{0}>", _lastDateCheckExpiringRpguApplications, OptionManager.LastDateCheckExpiringRpguApplications)

                        , String.Format("<{0}>{1}</{0}>", _hoursSMEVGetResult, HoursSMEVGetResult)
                        , String.Format("<{0}>{1}</{0}>", _SMEVIsGetAdmViolation, SMEVIsGetAdmViolation)
                        , String.Format("<{0}>{1}</{0}>", _lastDateCheckCertDate, LastDateCheckCertDate)

                        , String.Format("<{0}>{1}</{0}>", _nextDateSendERP, OptionManager.NextDateSendERP)
                        , String.Format("<{0}>{1}</{0}>", _nextDateSendFNS, OptionManager.NextDateSendFNS)
                        , String.Format("<{0}>{1}</{0}>", _isTestSendFNS, OptionManager.IsTestSendFNS)
                        , String.Format("<{0}>{1}</{0}>", _numberTestSendFNS, OptionManager.NumberTestSendFNS)
                        , String.Format("<{0}>{1}</{0}>", _sendFnsAge, OptionManager.SendFnsAge)

                        , "</appSettings>"
                        , "</configuration>"
                    };
            // Overwrites the file completely. If this throws, Save skips the backup copy, so the
            // backup keeps its previous content.
            File.WriteAllLines(appFile, lines);
        }

        /// <summary>
        /// Reads every setting from fileName, or from _appFile when fileName is null or empty. A
        /// missing file yields the built-in defaults in memory only, without writing a file. Any
        /// other failure on the main file falls back to the backup file and then saves. A failure
        /// on the backup file itself is rethrown as ApplicationException.
        /// </summary>
        public static void Load(string fileName = null)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                fileName = _appFile;
            }

            try
            {
                ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

                // When the file does not exist, the branch only assigns defaults and returns, so
                // nothing is written to disk until Save is called.
                if (!File.Exists(fileName))
                {
                    //Значения по умолчанию
                    ServerName = @"(local)";
                    AdminLogin = "sa";
                    AdminPassword = "111";
                    LoginService = "admin";
                    PasswordService = "111";
                    DatabaseName = "GTNExpert";
                    ServiceIP = "127.0.0.1";
                    ServicePort = "15000";

                    UsmtServerName = "(local)";
                    UsmtDatabaseName = "USMT";
                    UsmtAdminLogin = "sa";
                    UsmtAdminPassword = "111";
                    UsmtInspector = "";
                    UsmtExchangeStarted = false;
                    // Midnight at the start of tomorrow: at 15:30 today the value is tomorrow
                    // 00:00, whereas NextDateBackup below keeps the time of day and becomes
                    // tomorrow 15:30.
                    UsmtStartDate = (DateTime.Now.AddDays(1)).Date;
                    UsmtPeriodType = "ByDay";
                    UsmtPeriod = 300;   //По рекомендации Минтранса
                    UsmtPackageSize = 100;
                    UsmtSelectSize = 200;
                    UsmtSettingsReset = "0";

                    //Резервирование БД
                    //========================
                    NextDateBackup = DateTime.Now.AddDays(1);   //Следующее резервирование завтра
                    // The full-file branch below reads these same three backup settings with
                    // matching defaults.
                    PeriodBackup = 1;                           //Раз в день
                    // FolderBackup is built from the configured path, or from the application
                    // data folder when none is set. When _pathConfig holds "D:\cfg", the result is
                    // "D:\cfg\backup\".
                    FolderBackup = string.Format(@"{0}\{1}\", !string.IsNullOrEmpty(_pathConfig) ? _pathConfig : GetAppDataFolder(), "backup"); //В папке backup/
                    //========================

                    IsAutoRebuildIndexes = false;

                    IsBackupClearEnabled = false;
                    BackupClearPeriod = 1;
                    BackupClearAge = 30;
                    // A null date is written as an empty element and is read back as null.
                    NextBackupClearDate = null;

                    PeriodQueryBackGISGMP = 6;
                    // These three GISGMP values match the defaults used by LoadAutoGisGmp and by
                    // the file-reading branch.
                    PeriodQueryErrorGISGMP = 600;
                    PeriodQueryGISGMP = 1800;
                    IsStartAutoQueryGisGmp = false;
                    IsStartGisGmpChargeSender = false;

                    //Выгрузка запросов
                    //========================
                    NextDateUpload = DateTime.Now.AddDays(1);   //Следующую выгрузку запросов сделать завтра
                    PeriodUpload = 1;                           //x раз в y
                    IntervalTypeUpload = "Day";                 //(Year, Day, Hour, Minute, Second)
                    UseUpload = false;                          //false - выгрузка выключена
                    FolderUpload = @"C:\";
                    //========================

                    //Загрузка результатов
                    //========================
                    NextDateDownload = DateTime.Now.AddDays(1); //Следующее сканирование сделать завтра
                    PeriodDownload = 1;                         //x раз в y
                    IntervalTypeDownload = "Day";               //(Year, Day, Hour)
                    UseDownload = false;                        //false - загрузка выключена
                    FolderDownload = @"C:\";
                    OptimizeDownload = true;                    //Оптимизированная загрузка
                    //========================

                    //Загрузка Заявлений инспектора из ЕПГУ
                    //========================
                    EPGUNextDateUpload = DateTime.Now.AddHours(1); //Следующая загрузка данных
                    // Combined with EPGUIntervalTypeUpload "Hour", the default is once per hour.
                    EPGUPeriodUpload = 1;                          //x раз в y
                    EPGUIntervalTypeUpload = "Hour";               //(Day, Hour, Minute, Second, Millisecond)
                    EPGUUseGraphic = false;                        //Использовать графическое API
                    EPGUUrl = @"http://localhost/index.php";          //url sad_rpgu
                    //========================

                    //Загрузка в ПАНЕЛЬ
                    //========================
                    PanelUseSchedule = false;                        //Загружать в ПАНЕЛЬ по расписанию
                    PanelNextDateDownload = DateTime.Now.AddHours(1);//Следующая загрузка данных
                    PanelPeriodDownload = 1;                         //x раз в y
                    PanelIntervalTypeDownload = "Hour";              //(Day, Hour, Minute, Second, Millisecond)

                    // Clears the last backup outcome, because GetBackupResults is not reached on
                    // this path.
                    OptionManager.BackupResult.BackupDate = null;
                    OptionManager.BackupResult.BackupMessage = null;
                    OptionManager.BackupResult.BackupSuccess = false;

                    IsScheduledReportsEnabled = false;               //Отправка запланированных отчетов

                    SMTPServer = string.Empty;
                    // Null here, but 0 when a file exists without this element, because the file
                    // branch reads through the int overload.
                    SMTPPort = null;
                    SMTPEmail = string.Empty;
                    SMTPPassword = string.Empty;
                    SMTPUseSSL = false;

                    USMTTest = false;

                    PeriodQueryEmptySMEV3 = 120;
                    PeriodQueryErrorSMEV3 = 300;
                    PeriodQuerySMEV3 = 10;
                    PeriodQueryEmptySMEV3StatusRequest = 120;
                    PeriodQueryErrorSMEV3StatusRequest = 300;
                    PeriodQuerySMEV3StatusRequest = 60;
                    PeriodQueryEPGU = 300;
                    PeriodQueryStatusEPGU = 1800;
                    PeriodQueryGisGmpCharges = 20;

                    UseSlots = false;
                    PeriodQuerySlots = 300;
                    UrlSlots = string.Empty;
                    LoginSlots = string.Empty;
                    PasswordSlots = string.Empty;
                    DepartmentSlots = string.Empty;
                    ServiceCodeSlots = string.Empty;
                    PeriodDays = 30;

                    EpguSmev3 = false;

                    SMTPServerRPGU = string.Empty;
                    SMTPEmailRPGU = string.Empty;
                    SMTPPasswordRPGU = string.Empty;
                    SMTPUserRPGU = string.Empty;
                    SMTPPortRPGU = 587;
                    SMTPHostRPGU = string.Empty;

                    IsStartSendMail = false;

                    IsNotificationsAutocleanEnabled = false;
                    NotificationsAutocleanAge = 90;
                    PeriodNotificationsClean = 1;
                    NextNotificationsAutocleanDate = null;

                    IsSmevAutocleanEnabled = false;
                    SmevAutocleanAge = 90;
                    PeriodSmevClean = 1;
                    NextSmevAutocleanDate = null;

                    LastDateCheckNotPaidAdmViolation = null;

                    LastDateCheckExpiringRpguApplications = null;

                    HoursSMEVGetResult = 1;
                    SMEVIsGetAdmViolation = false;
                    // Uses the date from DateHelper as the starting point for the certificate
                    // check.
                    LastDateCheckCertDate = DateHelper.GtnBeginDate;

                    // Today at 21:00, even when that time has already passed. At 22:15 the value
                    // is 21:00 on the same day, which is already in the past.
                    NextDateSendERP = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 21, 0, 0);
                    NextDateSendFNS = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 21, 0, 0);
                    IsTestSendFNS = false;
                    NumberTestSendFNS = null;
                    // Returning here skips GetBackupResults and the rest of the file-reading code.
                    return;
                }

                XmlDocument doc = new XmlDocument();
                // Malformed XML throws here, and the outer catch then loads the backup file.
                doc.Load(fileName);

                // For an element, InnerText is an empty string rather than null, so the inner
                // check always passes. An empty element therefore sets an empty ServerName; only a
                // missing element gives "(local)".
                if (doc.GetElementsByTagName(_serverNameKey).Count != 0)
                {
                    if (doc.GetElementsByTagName(_serverNameKey).Item(0).InnerText != null)
                    {
                        ServerName = doc.GetElementsByTagName(_serverNameKey).Item(0).InnerText;
                    }
                }
                else
                {
                    //Значение по умолчанию
                    ServerName = @"(local)";
                }

                if (doc.GetElementsByTagName(_adminLoginKey).Count != 0)
                {
                    if (doc.GetElementsByTagName(_adminLoginKey).Item(0).InnerText != null)
                    {
                        AdminLogin = doc.GetElementsByTagName(_adminLoginKey).Item(0).InnerText;
                    }
                }
                else
                {
                    //Значение по умолчанию
                    AdminLogin = "sa";
                }

                // A separate try, so that a value that fails to decrypt sets only this password to
                // an empty string and the rest of the load continues.
                try
                {
                    if (doc.GetElementsByTagName(_adminPasswordKey).Count != 0)
                    {
                        if (doc.GetElementsByTagName(_adminPasswordKey).Item(0).InnerText != null)
                        {
                            AdminPassword = IS.GTNExpert.Platform.Common.Encoder.DESDecrypt(doc.GetElementsByTagName(_adminPasswordKey).Item(0).InnerText);
                        }
                    }
                    else
                    {
                        //Значение по умолчанию (не используется)
                        AdminPassword = "111";
                    }
                }
                catch (Exception)
                {
                    // A decryption failure gives an empty password, not the "111" default used
                    // when the element is missing.
                    AdminPassword = "";
                }

                if (doc.GetElementsByTagName(_loginServiceKey).Count != 0)
                {
                    if (doc.GetElementsByTagName(_loginServiceKey).Item(0).InnerText != null)
                    {
                        LoginService = doc.GetElementsByTagName(_loginServiceKey).Item(0).InnerText;
                    }
                }
                else
                {
                    //Значение по умолчанию
                    LoginService = "sa";
                }

                // Same handling as AdminPassword: a decryption failure gives an empty string and
                // the load goes on.
                try
                {
                    if (doc.GetElementsByTagName(_passwordServiceKey).Count != 0)
                    {
                        if (doc.GetElementsByTagName(_passwordServiceKey).Item(0).InnerText != null)
                        {
                            PasswordService = IS.GTNExpert.Platform.Common.Encoder.DESDecrypt(doc.GetElementsByTagName(_passwordServiceKey).Item(0).InnerText);
                        }
                    }
                    else
                    {
                        //Значение по умолчанию (не используется)
                        PasswordService = "111";
                    }
                }
                catch (Exception)
                {
                    PasswordService = "";
                }

                // DatabaseName, ServiceIP and ServicePort follow the same pattern: a missing
                // element gives the default and an empty element gives an empty string.
                if (doc.GetElementsByTagName(_databaseNameKey).Count != 0)
                {
                    if (doc.GetElementsByTagName(_databaseNameKey).Item(0).InnerText != null)
                    {
                        DatabaseName = doc.GetElementsByTagName(_databaseNameKey).Item(0).InnerText;
                    }
                }
                else
                {
                    //Значение по умолчанию
                    DatabaseName = "GTNExpert";
                }

                if (doc.GetElementsByTagName(_serviceIPKey).Count != 0)
                {
                    if (doc.GetElementsByTagName(_serviceIPKey).Item(0).InnerText != null)
                    {
                        ServiceIP = doc.GetElementsByTagName(_serviceIPKey).Item(0).InnerText;
                    }
                }
                else
                {
                    //Значение по умолчанию
                    ServiceIP = "127.0.0.1";
                }

                if (doc.GetElementsByTagName(_servicePortKey).Count != 0)
                {
                    if (doc.GetElementsByTagName(_servicePortKey).Item(0).InnerText != null)
                    {
                        ServicePort = doc.GetElementsByTagName(_servicePortKey).Item(0).InnerText;
                    }
                }
                else
                {
                    //Значение по умолчанию
                    ServicePort = "15000";
                }

                // From here on, the TryRead overload is chosen by the type of the default
                // argument. For strings, a missing element gives the default, but an empty element
                // gives an empty string.
                UsmtServerName = TryRead(doc, _usmtServerNameKey, @"(local)");
                UsmtDatabaseName = TryRead(doc, _usmtDatabaseNameKey, "USMT");
                UsmtAdminLogin = TryRead(doc, _usmtAdminLoginKey, "sa");
                UsmtAdminPassword = TryRead(doc, _usmtAdminPasswordKey, "111");
                UsmtInspector = TryRead(doc, _usmtInspectorKey, "");
                // The bool overload: a missing element or text that Convert.ToBoolean rejects
                // gives false.
                UsmtExchangeStarted = TryRead(doc, _usmtExchangeStarted, false);
                // A DateTime default converts implicitly to DateTime?, so the nullable overload is
                // used, and an empty element falls back to tomorrow's midnight.
                UsmtStartDate = TryRead(doc, _usmtStartDate, (DateTime.Now.AddDays(1)).Date);
                UsmtPeriod = TryRead(doc, _usmtPeriodKey, 300);
                UsmtPackageSize = TryRead(doc, _usmtPackageSizeKey, 100);
                UsmtSelectSize = TryRead(doc, _usmtSelectSizeKey, 200);
                UsmtLogging = TryRead(doc, _usmtLoggingKey, 1);
                UsmtSettingsReset = TryRead(doc, _usmtSettingsReset, "0");

                NextDateBackup = TryRead(doc, _nextDateBackupKey, DateTime.Now.AddDays(1));
                PeriodBackup = TryRead(doc, _periodBackupKey, 1);
                // The default folder is computed on every load, even when the element is present.
                FolderBackup = TryRead(doc, _folderBackupKey, string.Format(@"{0}\{1}\", !string.IsNullOrEmpty(_pathConfig) ? _pathConfig : GetAppDataFolder(), "backup"));

                IsAutoRebuildIndexes = TryRead(doc, _isAutoRebuildIndexesKey, false);
                IsBackupClearEnabled = TryRead(doc, _isBackupClearEnabled, false);
                // An int default selects the int overload; the result is widened to long on
                // assignment.
                BackupClearPeriod = TryRead(doc, _backupClearPeriod, 1);
                BackupClearAge = TryRead(doc, _backupClearAge, 30);
                // default(DateTime?) selects the nullable overload and makes a missing or empty
                // element read as null.
                NextBackupClearDate = TryRead(doc, _nextBackupClearDate, default(DateTime?));
                PeriodQueryBackGISGMP = TryRead(doc, _periodQueryBackGISGMP, 6);
                PeriodQueryErrorGISGMP = TryRead(doc, _periodQueryErrorGISGMP, 600);
                PeriodQueryGISGMP = TryRead(doc, _periodQueryGISGMP, 1800);
                IsStartAutoQueryGisGmp = TryRead(doc, _isStartAutoQueryGisGmp, false);
                IsStartGisGmpChargeSender = TryRead(doc, _isStartGisGmpChargeSender, false);

                //Выгрузка запросов
                NextDateUpload = TryRead(doc, _nextDateUploadKey, DateTime.Now.AddDays(1));
                PeriodUpload = TryRead(doc, _periodUploadKey, 1);
                IntervalTypeUpload = TryRead(doc, _intervalTypeUploadKey, "Day");
                UseUpload = TryRead(doc, _useUploadKey, false);
                FolderUpload = TryRead(doc, _folderUploadKey, @"C:\");

                //Загрузка результатов
                NextDateDownload = TryRead(doc, _nextDateDownloadKey, DateTime.Now.AddDays(1));
                PeriodDownload = TryRead(doc, _periodDownloadKey, 1);
                IntervalTypeDownload = TryRead(doc, _intervalTypeDownloadKey, "Day");
                UseDownload = TryRead(doc, _useDownloadKey, false);
                FolderDownload = TryRead(doc, _folderDownloadKey, @"C:\");
                // The only download setting whose default is true.
                OptimizeDownload = TryRead(doc, _optimizeDownloadKey, true);

                //Загрузка Запросов из ЕПГУ
                EPGUNextDateUpload = TryRead(doc, _ePGUNextDateUploadKey, DateTime.Now.AddHours(1));
                EPGUPeriodUpload = TryRead(doc, _ePGUPeriodUploadKey, 1);
                EPGUIntervalTypeUpload = TryRead(doc, _ePGUIntervalTypeUploadKey, "Hour");
                EPGUUseGraphic = TryRead(doc, _ePGUUseGraphicKey, false);
                EPGUUrl = TryRead(doc, _ePGUUrlKey, @"http://localhost/index.php");

                //Загрузка в ПАНЕЛЬ
                PanelUseSchedule = TryRead(doc, _panelUseScheduleKey, false);
                PanelNextDateDownload = TryRead(doc, _panelNextDateDownloadKey, DateTime.Now.AddHours(1));
                PanelPeriodDownload = TryRead(doc, _panelPeriodDownloadKey, 1);
                PanelIntervalTypeDownload = TryRead(doc, _panelIntervalTypeDownloadKey, "Hour");

                // The bool overload is used here, so the nullable property never receives null
                // from a file.
                IsScheduledReportsEnabled = TryRead(doc, _isScheduledReportsEnabled, false);

                SMTPServer = TryRead(doc, _smtpServer, string.Empty);
                // The 0 default fills the nullable port when the element is missing, empty or not
                // numeric.
                SMTPPort = TryRead(doc, _smtpPort, 0);
                SMTPEmail = TryRead(doc, _smtpEmail, string.Empty);
                SMTPPassword = TryRead(doc, _smtpPassword, string.Empty);
                SMTPUseSSL = TryRead(doc, _smtpUseSSL, false);

                USMTTest = TryRead(doc, _usmtTest, false);

                PeriodQueryEPGU = TryRead(doc, _periodQueryEPGU, 300);
                PeriodQueryStatusEPGU = TryRead(doc, _periodQueryStatusEPGU, 1800);

                PeriodQueryGisGmpCharges = TryRead(doc, _periodQueryGisGmpCharges, 20);
                // Read with a default of 0 only here; the no-file branch does not assign it.
                PeriodQueryErrorGisGmpCharges = TryRead(doc, _periodQueryErrorGisGmpCharges, 0);

                PeriodQuerySMEV3 = TryRead(doc, _periodQuerySMEV3, 10);
                PeriodQueryErrorSMEV3 = TryRead(doc, _periodQueryErrorSMEV3, 300);
                PeriodQueryEmptySMEV3 = TryRead(doc, _periodQueryEmptySMEV3, 120);

                PeriodQuerySMEV3StatusRequest = TryRead(doc, _periodQuerySMEV3StatusRequest, 60);
                PeriodQueryErrorSMEV3StatusRequest = TryRead(doc, _periodQueryErrorSMEV3StatusRequest, 300);
                PeriodQueryEmptySMEV3StatusRequest = TryRead(doc, _periodQueryEmptySMEV3StatusRequest, 120);

                UseSlots = TryRead(doc, _useSlots, false);
                PeriodQuerySlots = TryRead(doc, _periodQuerySlots, 300);
                UrlSlots = TryRead(doc, _urlSlots, string.Empty);
                LoginSlots = TryRead(doc, _loginSlots, string.Empty);
                PasswordSlots = TryRead(doc, _passwordSlots, string.Empty);
                DepartmentSlots = TryRead(doc, _departmentSlots, string.Empty);
                ServiceCodeSlots = TryRead(doc, _serviceCodeSlots, string.Empty);
                PeriodDays = TryRead(doc, _periodDays, 30);

                EpguSmev3 = TryRead(doc, _epguSmev3, false);

                SMTPServerRPGU = TryRead(doc, _SMTPServerRPGU, string.Empty);
                SMTPEmailRPGU = TryRead(doc, _SMTPEmailRPGU, string.Empty);
                SMTPPasswordRPGU = TryRead(doc, _SMTPPasswordRPGU, string.Empty);
                SMTPUserRPGU = TryRead(doc, _SMTPUserRPGU, string.Empty);
                SMTPPortRPGU = TryRead(doc, _SMTPPortRPGU, 587);
                SMTPHostRPGU = TryRead(doc, _SMTPHostRPGU, string.Empty);

                IsStartSendMail = TryRead(doc, _isStartSendMail, false);

                IsNotificationsAutocleanEnabled = TryRead(doc, _isNotificationsAutocleanEnabled, false);
                // Reads with a default of 1 when the element is missing or invalid.
                NotificationsAutocleanAge = TryRead(doc, _notificationsAutocleanAge, 1);
                PeriodNotificationsClean = TryRead(doc, _periodNotificationsClean, 1);
                NextNotificationsAutocleanDate = TryRead(doc, _nextNotificationsAutocleanDate, default(DateTime?));

                IsSmevAutocleanEnabled = TryRead(doc, _isSmevAutocleanEnabled, false);
                SmevAutocleanAge = TryRead(doc, _smevAutocleanAge, 1);
                PeriodSmevClean = TryRead(doc, _periodSmevClean, 1);
                NextSmevAutocleanDate = TryRead(doc, _nextSmevAutocleanDate, default(DateTime?));

                LastDateCheckNotPaidAdmViolation = TryRead(doc, _lastDateCheckNotPaidAdmViolation, default(DateTime?));

                LastDateCheckExpiringRpguApplications = TryRead(doc, _lastDateCheckExpiringRpguApplications, default(DateTime?));

                HoursSMEVGetResult = TryRead(doc, _hoursSMEVGetResult, 1);
                SMEVIsGetAdmViolation = TryRead(doc, _SMEVIsGetAdmViolation, false);
                LastDateCheckCertDate = TryRead(doc, _lastDateCheckCertDate, DateHelper.GtnBeginDate);

                NextDateSendERP = TryRead(doc, _nextDateSendERP, new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 21, 0, 0));
                NextDateSendFNS = TryRead(doc, _nextDateSendFNS, new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 21, 0, 0));
                IsTestSendFNS = TryRead(doc, _isTestSendFNS, false);
                // default(long?) selects the long? overload, so an empty element keeps the value
                // null.
                NumberTestSendFNS = TryRead(doc, _numberTestSendFNS, default(long?));
                // The int overload is used, so a stored value that does not fit in an int reverts
                // to 10.
                SendFnsAge = TryRead(doc, _sendFnsAge, 10);

                // Runs last, and its own errors are swallowed, so a bad backup fragment never
                // triggers the backup-file fallback.
                GetBackupResults(doc);
            }
            catch (Exception ex)
            {
                // A failure while reading the backup file has no further fallback, so it is
                // reported. When this happens during the static constructor, callers see it as a
                // TypeInitializationException.
                if (fileName.Equals(_appFileBackup))
                {
                    throw new ApplicationException("Ошибка при чтении файла конфигурации.", ex);
                }
                else
                {
                    // The recursive call replaces every property with the backup's values. If the
                    // backup file does not exist, it applies the defaults instead.
                    Load(_appFileBackup);

                    // Keeps a copy of the main file that failed to load before Save overwrites it.
                    // The copy goes into the backup folder, and if it throws, the exception leaves
                    // Load and Save is not reached.
                    File.Copy(_appFile, _appFileDamaged, true);
                    // Rewrites both the main file and the backup from the values just loaded.
                    Save();
                }
            }
        }

        /// <summary>
        /// Returns true when the lower-cased settings path contains "windows" or "systemprofile",
        /// for example a path under "C:\Windows\System32\config\systemprofile\…"; any other path
        /// returns false.
        /// </summary>
        public static bool CheckAppFile()
        {
            if (!_appFile.ToLower().Contains(@"windows")
                && !_appFile.ToLower().Contains(@"systemprofile")
                )
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Refreshes only the USMT settings and USMTTest from _appFile. Unlike Load, it has no
        /// backup fallback and wraps any error in ApplicationException.
        /// </summary>
        public static void LoadUsmt()
        {
            try
            {
                ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

                // Without a file, only this group is reset to defaults; UsmtLogging is left
                // unchanged.
                if (!File.Exists(_appFile))
                {
                    //Значения по умолчанию
                    UsmtServerName = "(local)";
                    UsmtDatabaseName = "USMT";
                    UsmtAdminLogin = "sa";
                    UsmtAdminPassword = "111";
                    UsmtInspector = "";
                    UsmtExchangeStarted = false;
                    UsmtStartDate = (DateTime.Now.AddDays(1)).Date;
                    UsmtPeriodType = "ByDay";
                    UsmtPeriod = 300;   //По рекомендации Минтранса
                    UsmtPackageSize = 100;
                    UsmtSelectSize = 200;
                    UsmtSettingsReset = "0";

                    USMTTest = false;
                    return;
                }

                XmlDocument doc = new XmlDocument();
                // Always reads _appFile, never a file name chosen by the caller.
                doc.Load(_appFile);

                UsmtServerName = TryRead(doc, _usmtServerNameKey, "(local)");
                UsmtDatabaseName = TryRead(doc, _usmtDatabaseNameKey, "USMT");
                UsmtAdminLogin = TryRead(doc, _usmtAdminLoginKey, "sa");
                UsmtAdminPassword = TryRead(doc, _usmtAdminPasswordKey, "111");
                UsmtInspector = TryRead(doc, _usmtInspectorKey, "");
                UsmtExchangeStarted = TryRead(doc, _usmtExchangeStarted, false);
                UsmtStartDate = TryRead(doc, _usmtStartDate, (DateTime.Now.AddDays(1)).Date);
                UsmtPeriod = TryRead(doc, _usmtPeriodKey, 300);
                UsmtPackageSize = TryRead(doc, _usmtPackageSizeKey, 100);
                UsmtSelectSize = TryRead(doc, _usmtSelectSizeKey, 200);
                UsmtLogging = TryRead(doc, _usmtLoggingKey, 1);
                UsmtSettingsReset = TryRead(doc, _usmtSettingsReset, "0");

                USMTTest = TryRead(doc, _usmtTest, false);
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Ошибка при чтении файла конфигурации LoadBackup.", ex);
            }
        }

        /// <summary>
        /// Refreshes the backup schedule from _appFile and reports any failure as
        /// ApplicationException.
        /// </summary>
        public static void LoadBackup()
        {
            try
            {
                ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

                if (!File.Exists(_appFile))
                {
                    //Значения по умолчанию
                    NextDateBackup = DateTime.Now.AddDays(1);
                    PeriodBackup = 1;
                    // The same default folder that Load computes: "backup\" under the configured
                    // path or the application data folder.
                    FolderBackup = string.Format(@"{0}\{1}\", !string.IsNullOrEmpty(_pathConfig) ? _pathConfig : GetAppDataFolder(), "backup");
                    return;
                }

                XmlDocument doc = new XmlDocument();
                doc.Load(_appFile);

                NextDateBackup = TryRead(doc, _nextDateBackupKey, DateTime.Now.AddDays(1));
                PeriodBackup = TryRead(doc, _periodBackupKey, 1);
                FolderBackup = TryRead(doc, _folderBackupKey, string.Format(@"{0}\{1}\", !string.IsNullOrEmpty(_pathConfig) ? _pathConfig : GetAppDataFolder(), "backup"));
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Ошибка при чтении файла конфигурации LoadBackup.", ex);
            }
        }

        /// <summary>
        /// Refreshes the backup clean-up settings only; a missing NextBackupClearDate comes back as
        /// null.
        /// </summary>
        public static void LoadClearBackup()
        {
            try
            {
                ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

                if (!File.Exists(_appFile))
                {
                    //Значения по умолчанию

                    IsBackupClearEnabled = false;
                    BackupClearPeriod = 1;
                    BackupClearAge = 30;
                    NextBackupClearDate = null;
                    return;
                }

                XmlDocument doc = new XmlDocument();
                doc.Load(_appFile);

                IsBackupClearEnabled = TryRead(doc, _isBackupClearEnabled, false);
                BackupClearPeriod = TryRead(doc, _backupClearPeriod, 1);
                BackupClearAge = TryRead(doc, _backupClearAge, 30);
                NextBackupClearDate = TryRead(doc, _nextBackupClearDate, default(DateTime?));
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Ошибка при чтении файла конфигурации LoadClearBackup.", ex);
            }
        }

        /// <summary>
        /// Дата, когда отправлять Технологическое время в СМЭВ-ФНС
        /// </summary>
        public static DateTime? NextDateSendERP { get; set; }

        /// <summary>
        /// Дата, когда отправлять Технологическое время в СМЭВ-ФРИ
        /// </summary>
        public static DateTime? NextDateSendFNS { get; set; }

        /// <summary>
        /// Дата следующей очистки таблиц сообщений СМЭВа
        /// </summary>
        public static DateTime? NextSmevAutocleanDate { get; set; }

        /// <summary>
        /// Refreshes only NextDateSendERP, defaulting to 21:00 today.
        /// </summary>
        public static void LoadDateSendERP()
        {
            try
            {
                ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

                if (!File.Exists(_appFile))
                {
                    //Значения по умолчанию
                    NextDateSendERP = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 21, 0, 0);
                    return;
                }

                XmlDocument doc = new XmlDocument();
                doc.Load(_appFile);

                NextDateSendERP = TryRead(doc, _nextDateSendERP, new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 21, 0, 0));
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Ошибка при чтении файла конфигурации LoadBackup.", ex);
            }
        }

        /// <summary>
        /// Refreshes the FNS sending group. Unlike the no-file branch of Load, it also assigns
        /// SendFnsAge when no file exists.
        /// </summary>
        public static void LoadDateSendFNS()
        {
            try
            {
                ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

                if (!File.Exists(_appFile))
                {
                    //Значения по умолчанию
                    NextDateSendFNS = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 21, 0, 0);
                    IsTestSendFNS = false;
                    NumberTestSendFNS = null;
                    SendFnsAge = 10;
                    return;
                }

                XmlDocument doc = new XmlDocument();
                doc.Load(_appFile);

                NextDateSendFNS = TryRead(doc, _nextDateSendFNS, new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 21, 0, 0));
                IsTestSendFNS = TryRead(doc, _isTestSendFNS, false);
                NumberTestSendFNS = TryRead(doc, _numberTestSendFNS, default(long?));
                SendFnsAge = TryRead(doc, _sendFnsAge, 10);
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Ошибка при чтении файла конфигурации LoadDateSendFNS.", ex);
            }
        }

        /// <summary>
        /// Refreshes the four GISGMP auto-query settings from _appFile.
        /// </summary>
        public static void LoadAutoGisGmp()
        {
            try
            {
                ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

                if (!File.Exists(_appFile))
                {
                    //Значения по умолчанию
                    PeriodQueryBackGISGMP = 6;
                    PeriodQueryErrorGISGMP = 600;
                    PeriodQueryGISGMP = 1800;
                    IsStartAutoQueryGisGmp = false;

                    return;
                }

                XmlDocument doc = new XmlDocument();
                doc.Load(_appFile);

                PeriodQueryBackGISGMP = TryRead(doc, _periodQueryBackGISGMP, 6);
                PeriodQueryErrorGISGMP = TryRead(doc, _periodQueryErrorGISGMP, 600);
                PeriodQueryGISGMP = TryRead(doc, _periodQueryGISGMP, 1800);
                IsStartAutoQueryGisGmp = TryRead(doc, _isStartAutoQueryGisGmp, false);
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Ошибка при чтении файла конфигурации LoadAutoGisGmp.", ex);
            }
        }

        /// <summary>
        /// Refreshes the charge polling period and the sender flag, but not
        /// PeriodQueryErrorGisGmpCharges.
        /// </summary>
        public static void LoadGisGmpCharges()
        {
            try
            {
                ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

                if (!File.Exists(_appFile))
                {
                    //Значения по умолчанию
                    PeriodQueryGisGmpCharges = 20;
                    IsStartGisGmpChargeSender = false;

                    return;
                }

                XmlDocument doc = new XmlDocument();
                doc.Load(_appFile);

                PeriodQueryGisGmpCharges = TryRead(doc, _periodQueryGisGmpCharges, 20);
                IsStartGisGmpChargeSender = TryRead(doc, _isStartGisGmpChargeSender, false);
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Ошибка при чтении файла конфигурации LoadGisGmpCharges.", ex);
            }
        }

        /// <summary>
        /// Загружает настройки для отправки сообщений с сервера
        /// </summary>
        public static void LoadSendMail()
        {
            // Refreshes the RPGU mail group and IsStartSendMail; a missing or non-numeric port
            // falls back to 587.
            try
            {
                ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

                if (!File.Exists(_appFile))
                {
                    //Значения по умолчанию
                    IsStartSendMail = false;

                    SMTPServerRPGU = string.Empty;
                    SMTPEmailRPGU = string.Empty;
                    SMTPPasswordRPGU = string.Empty;
                    SMTPUserRPGU = string.Empty;
                    SMTPPortRPGU = 587;
                    SMTPHostRPGU = string.Empty;

                    return;
                }

                XmlDocument doc = new XmlDocument();
                doc.Load(_appFile);

                SMTPServerRPGU = TryRead(doc, _SMTPServerRPGU, string.Empty);
                SMTPEmailRPGU = TryRead(doc, _SMTPEmailRPGU, string.Empty);
                SMTPPasswordRPGU = TryRead(doc, _SMTPPasswordRPGU, string.Empty);
                SMTPUserRPGU = TryRead(doc, _SMTPUserRPGU, string.Empty);
                SMTPPortRPGU = TryRead(doc, _SMTPPortRPGU, 587);
                SMTPHostRPGU = TryRead(doc, _SMTPHostRPGU, string.Empty);
                IsStartSendMail = TryRead(doc, _isStartSendMail, false);
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Ошибка при чтении файла конфигурации LoadGisGmpCharges.", ex);
            }
        }

        /// <summary>
        /// Refreshes the three SMEV 3 polling periods.
        /// </summary>
        public static void LoadSmev3()
        {
            try
            {
                ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

                if (!File.Exists(_appFile))
                {
                    //Значения по умолчанию
                    PeriodQueryEmptySMEV3 = 120;
                    PeriodQueryErrorSMEV3 = 300;
                    PeriodQuerySMEV3 = 10;

                    return;
                }

                XmlDocument doc = new XmlDocument();
                doc.Load(_appFile);

                PeriodQuerySMEV3 = TryRead(doc, _periodQuerySMEV3, 10);
                PeriodQueryErrorSMEV3 = TryRead(doc, _periodQueryErrorSMEV3, 300);
                PeriodQueryEmptySMEV3 = TryRead(doc, _periodQueryEmptySMEV3, 120);
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Ошибка при чтении файла конфигурации LoadSmev3.", ex);
            }
        }

        /// <summary>
        /// Refreshes the SMEV clean-up group. A missing age reads as 1 here, while the no-file
        /// default is 90.
        /// </summary>
        public static void LoadSmevAutoclean()
        {
            try
            {
                ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

                if (!File.Exists(_appFile))
                {
                    //Значения по умолчанию
                    IsSmevAutocleanEnabled = false;
                    SmevAutocleanAge = 90;
                    PeriodSmevClean = 1;
                    NextSmevAutocleanDate = null;

                    return;
                }

                XmlDocument doc = new XmlDocument();
                doc.Load(_appFile);

                IsSmevAutocleanEnabled = TryRead(doc, _isSmevAutocleanEnabled, false);
                SmevAutocleanAge = TryRead(doc, _smevAutocleanAge, 1);
                PeriodSmevClean = TryRead(doc, _periodSmevClean, 1);
                NextSmevAutocleanDate = TryRead(doc, _nextSmevAutocleanDate, default(DateTime?));

            }
            catch (Exception ex)
            {
                throw new ApplicationException("Ошибка при чтении файла конфигурации LoadSmevAutoclean.", ex);
            }
        }

        /// <summary>
        /// Refreshes the notification clean-up group, with the same pairing of defaults: 90 when no
        /// file exists and 1 when the element is missing.
        /// </summary>
        public static void LoadNotificationsAutoclean()
        {
            try
            {
                ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

                if (!File.Exists(_appFile))
                {
                    //Значения по умолчанию
                    IsNotificationsAutocleanEnabled = false;
                    NotificationsAutocleanAge = 90;
                    PeriodNotificationsClean = 1;
                    NextNotificationsAutocleanDate = null;
                    return;
                }

                XmlDocument doc = new XmlDocument();
                doc.Load(_appFile);

                IsNotificationsAutocleanEnabled = TryRead(doc, _isNotificationsAutocleanEnabled, false);
                NotificationsAutocleanAge = TryRead(doc, _notificationsAutocleanAge, 1);
                PeriodNotificationsClean = TryRead(doc, _periodNotificationsClean, 1);
                NextNotificationsAutocleanDate = TryRead(doc, _nextNotificationsAutocleanDate, default(DateTime?));
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Ошибка при чтении файла конфигурации LoadNotificationsAutoclean.", ex);
            }
        }


        /// <summary>
        /// Refreshes only the date of the last check of expiring RPGU applications; a missing value
        /// is null.
        /// </summary>
        public static void LoadRpguApplications()
        {
            try
            {
                ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

                if (!File.Exists(_appFile))
                {
                    //Значения по умолчанию
                    LastDateCheckExpiringRpguApplications = null;
                    return;
                }

                XmlDocument doc = new XmlDocument();
                doc.Load(_appFile);

                LastDateCheckExpiringRpguApplications = TryRead(doc, _lastDateCheckExpiringRpguApplications, default(DateTime?));
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Ошибка при чтении файла конфигурации LoadRpguApplications.", ex);
            }
        }

        /// <summary>
        /// Выполняет загрузку настроек для получения ответов на запросы по административному наказанию из СМЭВа
        /// </summary>
        public static void LoadCheckNewEpguAnswers()
        {
            // Refreshes the SMEV result-hours setting, the administrative-violation flag and the
            // certificate-check date.
            try
            {
                ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

                if (!File.Exists(_appFile))
                {
                    //Значения по умолчанию
                    HoursSMEVGetResult = 1;
                    SMEVIsGetAdmViolation = false;
                    LastDateCheckCertDate = DateHelper.GtnBeginDate;
                    return;
                }

                XmlDocument doc = new XmlDocument();
                doc.Load(_appFile);

                HoursSMEVGetResult = TryRead(doc, _hoursSMEVGetResult, 1);
                SMEVIsGetAdmViolation = TryRead(doc, _SMEVIsGetAdmViolation, false);
                LastDateCheckCertDate = TryRead(doc, _lastDateCheckCertDate, DateHelper.GtnBeginDate);
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Ошибка при чтении файла конфигурации LoadRpguApplications.", ex);
            }
        }

        /// <summary>
        /// Refreshes the SMEV 3 status-request periods with defaults of 60, 300 and 120.
        /// </summary>
        public static void LoadSmev3StatusRequest()
        {
            try
            {
                ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

                if (!File.Exists(_appFile))
                {
                    //Значения по умолчанию
                    PeriodQueryEmptySMEV3StatusRequest = 120;
                    PeriodQueryErrorSMEV3StatusRequest = 300;
                    PeriodQuerySMEV3StatusRequest = 60;

                    return;
                }

                XmlDocument doc = new XmlDocument();
                doc.Load(_appFile);

                PeriodQuerySMEV3StatusRequest = TryRead(doc, _periodQuerySMEV3StatusRequest, 60);
                PeriodQueryErrorSMEV3StatusRequest = TryRead(doc, _periodQueryErrorSMEV3StatusRequest, 300);
                PeriodQueryEmptySMEV3StatusRequest = TryRead(doc, _periodQueryEmptySMEV3StatusRequest, 120);
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Ошибка при чтении файла конфигурации LoadSmev3StatusRequest.", ex);
            }
        }

        /// <summary>
        /// Unlike the other partial loaders, any error is handled by restoring both ЕПГУ periods to
        /// their defaults instead of throwing.
        /// </summary>
        public static void LoadEpgu()
        {
            try
            {
                ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

                if (!File.Exists(_appFile))
                {
                    //Значения по умолчанию
                    PeriodQueryEPGU = 300;
                    PeriodQueryStatusEPGU = 1800;

                    return;
                }

                XmlDocument doc = new XmlDocument();
                doc.Load(_appFile);

                PeriodQueryEPGU = TryRead(doc, _periodQueryEPGU, 300);
                PeriodQueryStatusEPGU = TryRead(doc, _periodQueryStatusEPGU, 1800);
            }
            catch
            {
                // Reached when the file cannot be read or parsed; both periods get the same values
                // as the no-file branch.
                PeriodQueryEPGU = 300;
                PeriodQueryStatusEPGU = 1800;
            }
        }

        /// <summary>
        /// Refreshes every slot setting, including PeriodDays.
        /// </summary>
        public static void LoadSlots()
        {
            try
            {
                ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

                if (!File.Exists(_appFile))
                {
                    //Значения по умолчанию
                    UseSlots = false;
                    PeriodQuerySlots = 300;
                    UrlSlots = string.Empty;
                    LoginSlots = string.Empty;
                    PasswordSlots = string.Empty;
                    DepartmentSlots = string.Empty;
                    ServiceCodeSlots = string.Empty;
                    PeriodDays = 30;

                    return;
                }

                XmlDocument doc = new XmlDocument();
                doc.Load(_appFile);

                UseSlots = TryRead(doc, _useSlots, false);
                PeriodQuerySlots = TryRead(doc, _periodQuerySlots, 300);
                UrlSlots = TryRead(doc, _urlSlots, string.Empty);
                LoginSlots = TryRead(doc, _loginSlots, string.Empty);
                PasswordSlots = TryRead(doc, _passwordSlots, string.Empty);
                DepartmentSlots = TryRead(doc, _departmentSlots, string.Empty);
                ServiceCodeSlots = TryRead(doc, _serviceCodeSlots, string.Empty);
                PeriodDays = TryRead(doc, _periodDays, 30);
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Ошибка при чтении файла конфигурации LoadAutoGisGmp.", ex);
            }
        }

        /// <summary>
        /// Refreshes only the EpguSmev3 flag.
        /// </summary>
        public static void LoadEpguSmev3()
        {
            try
            {
                ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

                if (!File.Exists(_appFile))
                {
                    //Значения по умолчанию
                    EpguSmev3 = false;

                    return;
                }

                XmlDocument doc = new XmlDocument();
                doc.Load(_appFile);

                EpguSmev3 = TryRead(doc, _epguSmev3, false);
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Ошибка при чтении файла конфигурации LoadAutoGisGmp.", ex);
            }
        }


        /// <summary>
        /// Returns the parsed first element named paramName, or defaultValue when the document is
        /// null, the element is missing or its text is not a valid boolean. No exception leaves
        /// this method.
        /// </summary>
        public static bool TryRead(XmlDocument doc, string paramName, bool defaultValue)
        {
            try
            {
                if (doc != null && doc.GetElementsByTagName(paramName).Count > 0)
                {
                    if (doc.GetElementsByTagName(paramName).Item(0).InnerText != null)
                    {
                        // For an element, InnerText is never null, so empty text still reaches
                        // TryConvert, which returns the default.
                        return TryConvert(paramName, doc.GetElementsByTagName(paramName).Item(0).InnerText, defaultValue);
                    }
                }
            }
            catch
            {
            }

            return defaultValue;
        }

        /// <summary>
        /// Convert.ToBoolean accepts "True" or "False" in any letter case with surrounding white
        /// space; text such as "1", "0" or an empty string throws, and defaultValue is returned.
        /// </summary>
        private static bool TryConvert(string parameter, string value, bool defaultValue)
        {
            try
            {
                return Convert.ToBoolean(value);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Parses the first matching element with Convert.ToInt32 under the current culture. Empty
        /// text, "1.5" or "3000000000" all throw and yield defaultValue.
        /// </summary>
        public static int TryRead(XmlDocument doc, string paramName, int defaultValue)
        {
            try
            {
                if (doc != null && doc.GetElementsByTagName(paramName).Count > 0)
                {
                    if (doc.GetElementsByTagName(paramName).Item(0).InnerText != null)
                    {
                        try
                        {
                            return Convert.ToInt32(doc.GetElementsByTagName(paramName).Item(0).InnerText);
                        }
                        catch (Exception)
                        {
                            return defaultValue;
                        }
                    }
                }
            }
            catch
            {
            }

            return defaultValue;
        }

        public static double TryRead(XmlDocument doc, string paramName, double defaultValue)
        {
            try
            {
                if (doc != null && doc.GetElementsByTagName(paramName).Count > 0)
                {
                    if (doc.GetElementsByTagName(paramName).Item(0).InnerText != null)
                    {
                        try
                        {
                            return Convert.ToDouble(doc.GetElementsByTagName(paramName).Item(0).InnerText);
                        }
                        catch (Exception)
                        {
                            return defaultValue;
                        }
                    }
                }
            }
            catch
            {
            }

            return defaultValue;
        }

        /// <summary>
        /// Returns the element's text exactly, including any white space. Entities escaped on save
        /// are decoded by XmlDocument, so "a&amp;b" round-trips. An empty element returns an empty
        /// string rather than defaultValue.
        /// </summary>
        public static string TryRead(XmlDocument doc, string paramName, string defaultValue)
        {
            try
            {
                if (doc != null && doc.GetElementsByTagName(paramName).Count > 0)
                {
                    if (doc.GetElementsByTagName(paramName).Item(0).InnerText != null)
                    {
                        return doc.GetElementsByTagName(paramName).Item(0).InnerText;
                    }
                }
            }
            catch
            {
            }

            return defaultValue;
        }

        /// <summary>
        /// Возвращает параметр конфигурации как длинное целое или возвращает значение по умолчанию, если такого параметра нет или его значение не может быть преобразовано к целому числу.
        /// </summary>
        /// <param name="doc">Документ конфигурации в формате <see cref="XmlDocument"/></param>
        /// <param name="paramName">Имя параметра конфигурации</param>
        /// <param name="defaultValue">Значение параметра по умолчанию</param>
        /// <returns>Значение параметра конфигурации или значение по умолчанию</returns>
        public static long? TryRead(XmlDocument doc, string paramName, long? defaultValue)
        {
            // Empty text is checked explicitly, so an empty element keeps a null default.
            // long.Parse failures and overflow are swallowed and also give defaultValue.
            try
            {
                if (doc != null && doc.GetElementsByTagName(paramName).Count > 0)
                {
                    var val = doc.GetElementsByTagName(paramName).Item(0).InnerText;

                    if (!string.IsNullOrEmpty(val))
                    {
                        return long.Parse(val);
                    }
                }
            }
            catch (Exception)
            {
            }

            return defaultValue;
        }

        /// <summary>
        /// Empty text gives defaultValue. Otherwise Convert.ToDateTime parses with the current
        /// culture, so the "dd/MM/yy HH:mm:ss" text written by CreateConfigFile is read according
        /// to that culture's day and month order. A parse failure gives defaultValue.
        /// </summary>
        public static DateTime? TryRead(XmlDocument doc, string paramName, DateTime? defaultValue)
        {
            try
            {
                if (doc != null && doc.GetElementsByTagName(paramName).Count > 0)
                {
                    var val = doc.GetElementsByTagName(paramName).Item(0).InnerText;

                    if (!string.IsNullOrEmpty(val))
                    {
                        return Convert.ToDateTime(val);
                    }
                }
            }
            catch (Exception)
            {
            }

            return defaultValue;
        }

        /// <summary>
        /// Adds key with an empty value to the configuration's appSettings when it is absent; an
        /// existing entry is left unchanged.
        /// </summary>
        private static void CheckConfigKey(Configuration config, string key)
        {
            if (config.AppSettings.Settings[key] == null)
            {
                config.AppSettings.Settings.Add(key, string.Empty);
            }
        }

        /// <summary>
        /// Fills BackupResult from the file. The outer BackupResults element only has to exist, and
        /// the BackupResult, BackupDate, BackupMessage and BackupSuccess elements are then matched
        /// by position across the whole document. With several fragments, the last one wins.
        /// </summary>
        private static void GetBackupResults(XmlDocument doc)
        {
            try
            {
                if (doc != null && doc.GetElementsByTagName(_backupResults).Count > 0)
                {
                    // Every error inside the loop is swallowed. Properties assigned before a
                    // failing conversion keep their new values, and the rest keep their old ones.
                    for (int i = 0; i < doc.GetElementsByTagName("BackupResult").Count; i++)
                    {
                        if (doc.GetElementsByTagName("BackupResult").Item(i).InnerText != null)
                        {
                            // An empty BackupDate becomes null; any other text is parsed with
                            // Convert.ToDateTime under the current culture.
                            OptionManager.BackupResult.BackupDate = doc.GetElementsByTagName("BackupDate").Item(i).InnerText == "" ? null : (DateTime?)Convert.ToDateTime(doc.GetElementsByTagName("BackupDate").Item(i).InnerText);
                            OptionManager.BackupResult.BackupMessage = doc.GetElementsByTagName("BackupMessage").Item(i).InnerText;
                            OptionManager.BackupResult.BackupSuccess = Convert.ToBoolean(doc.GetElementsByTagName("BackupSuccess").Item(i).InnerText);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Получает полный путь к файлу текущего лога для компонента folderName
        /// </summary>
        /// <returns></returns>
        public static string LogPath(string folderName)
        {
            // Uses the configured folder unless it is null or white space; otherwise it uses the
            // application data folder. For folderName "Smev" the folder ends in
            // "\Smev\<year>\<month>\<day>\", and it is created if missing.
            string logFolder = (!string.IsNullOrWhiteSpace(_pathConfig) ? _pathConfig : GetAppDataFolder()) +
                $"\\{folderName}\\{DateTime.Now:yyyy}\\{DateTime.Now:MM}\\{DateTime.Now:dd}\\";

            if (!Directory.Exists(logFolder))
            {
                Directory.CreateDirectory(logFolder);
            }

            // Returns a file named Log_<year>_<month>_<day>.txt inside the dated folder; the file
            // itself is not created here.
            return $"{logFolder}Log_{DateTime.Now:yyyy_MM_dd}.txt";
        }

        /// <summary>
        /// Метод, записывающий текущие настройки
        /// </summary>
        public static void Save()
        {
            // Never throws from the main write or the backup copy. Any failure is written to the
            // error file instead, so a caller cannot tell from Save alone whether the settings
            // reached disk.
            try
            {
                CreateConfigFile(_appFile);
                // Must follow CreateConfigFile, because it writes the lines that CreateConfigFile
                // has just stored in the static field.
                BackUpConfig();
            }
            catch (Exception ex)
            {
                // Ensures the backup folder exists before the error file is written there; an
                // exception from this handler itself does leave Save.
                Directory.CreateDirectory(GetAppDataFolder() + @"\backup\");
                File.WriteAllText(_appFileError, ex.ToString());
            }
        }

        /// <summary>
        /// Writes the last generated lines to the backup file in the application data folder,
        /// creating the backup folder first if needed.
        /// </summary>
        private static void BackUpConfig()
        {
            try
            {
                Directory.CreateDirectory(GetAppDataFolder() + @"\backup\");
                // lines is null until CreateConfigFile has run, so calling this first would throw.
                File.WriteAllLines(_appFileBackup, lines);
            }
            catch (Exception ex)
            {
                // Wraps the failure in a plain Exception whose message contains the full text of
                // the original exception.
                throw new Exception(string.Format("Ошибка при записи резервной копии файла конфигурации: {0}", ex));
            }
        }
        #endregion

        #region Вспомогательные классы
        /// <summary>
        /// Результат резервного копирования
        /// </summary>
        public static class BackupResult
        {
            /// <summary>
            /// Успех резервавного копирования
            /// </summary>
            public static bool BackupSuccess { get; set; }
            /// <summary>
            /// Сообщение при резервном копировании
            /// </summary>
            public static string BackupMessage { get; set; }
            /// <summary>
            /// Дата резервного копирования
            /// </summary>
            public static DateTime? BackupDate { get; set; }
        }
        #endregion

    }
}
