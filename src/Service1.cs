/*
 * Nested logger class for the service that runs two periodic jobs: exchanging information messages
 * through USMTFunction, and backing up the SQL Server database through SMO.
 * StartInformationMessage resets the per-run counters and error strings, then calls
 * SendInformationMessage and ReadInformationMessage in that order; the read step's finally block
 * adds the counters to the running totals and publishes usmtInformationStatistics. BackupStart
 * checks the schedule and runs Backup on a new thread, which calls BackupDatabase; SMO progress
 * events go to SetProgress. BackupClearStart checks its own schedule under a lock before starting
 * BackupClear on a thread. The flags flagSend, flagReadMessage, isBackupRunning and
 * _backupClearStarted keep runs of the same job from overlapping.
 */
using IS.GTNExpert.Core.Data;
using IS.GTNExpert.Core.Data.Consts;
using IS.GTNExpert.DAL.Common;
using IS.GTNExpert.DAL.Common.USMT;
using IS.GTNExpert.DAL.EPGU.Helper;
using IS.GTNExpert.Platform.Core.Data;
using IS.GTNExpert.Platform.DAL.Common;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;

namespace GTNExpertService
{
    public partial class Service1 : ServiceBase
    {
        private partial class Logger
        {
            /// <summary>
            /// Picks the inspectorate from the zero-inspectorate lookup for the current region,
            /// resolves its user through the USMT query, and stores that user in the static
            /// Service1.AutoInspectorForCheckSmev. It then registers this machine's net number
            /// against that inspectorate and user.
            /// </summary>
            private void LoadInspectorForSmev()
            {
                using (UnitOfWork unitOfWork = new UnitOfWork(ConnectionConsts.ConnectionStringServer))
                {
                    // If no inspectorate is returned, reading its Code on the next line throws,
                    // and nothing is caught in this method.
                    Inspectorate zeroInspectorate = new InspectorateDAO(unitOfWork).GetZeroInspectorate(Current.RegionCode);
                    Service1.AutoInspectorForCheckSmev = new PlatformUSMTQueryInfo().GetUser(zeroInspectorate.Code);
                    // The static user must already be set here, because CheckMachineName receives
                    // it as its last argument.
                    new NetMachineDAO(unitOfWork).CheckMachineName(Current.NetNumber, zeroInspectorate.Id, true, Service1.AutoInspectorForCheckSmev);
                }
            }

            /// <summary>
            /// When OptionManager.CheckAppFile returns true, logs a warning that the service may be
            /// running under a system account. The warning suggests running it as a user or adding
            /// the settings path to the service configuration file.
            /// </summary>
            public void CheckAppConfig()
            {
                if (OptionManager.CheckAppFile())
                {
                    eventLog1.WriteEntry("Возможно служба запущена с системной учетной записью! Запустите от пользователя или добавьте путь к настройкам в конфигурационный файл службы. Подробнее см. в инструкции.", EventLogEntryType.Warning);
                }
            }

            /// <summary>
            /// Entry point for one information-message cycle. The object argument is never read, so
            /// the method fits a thread or timer callback signature.
            /// </summary>
            public void StartInformationMessage(object o)
            {
                try
                {
                    // The counters and error strings reset here are read later by
                    // ReadInformationMessage to build its summary and fill Error, so they must be
                    // cleared before either step runs.
                    usmtInformationStatistics.TotalCount++;
                    usmtInformationStatistics.Error = null;
                    errorReadInformation = (errorSendInformation = string.Empty);
                    countRead = (countSend = (countDeleteSend = 0));
                    usmtInformationStatistics.State = "Идёт выполнение запроса...";
                    usmtInformationStatistics.LastDate = DateTime.Now;
                    // Publishes a "request in progress" state before any network work starts.
                    Helper.WriteTextToBase(Helper.Serialize(usmtInformationStatistics), WindowsGTNExpertServiceStateConst.ReadInformationMessage, eventLog1);
                    // Send runs before read, so the summary built during the read step can report
                    // counts from both steps.
                    SendInformationMessage();
                    ReadInformationMessage();
                }
                catch (Exception e)
                {
                    // Both called methods catch their own exceptions, so this handler mostly sees
                    // failures from the setup lines above. The status is written on a separate
                    // thread so the cycle does not wait on it.
                    usmtInformationStatistics.TotalErrorCount++;
                    string error = "SendInformationMessage: " + Helper.GetFullMessage(e);
                    new Thread((ThreadStart)delegate
                    {
                        // periodQueryInformationMessage is divided by 1000 with integer division,
                        // so 60000 becomes 60 and 1500 becomes 1.
                        Helper.WriteStatusToBase("Ошибка!", periodQueryInformationMessage / 1000, usmtInformationStatistics, eventLog1, error);
                    }).Start();
                }
            }

            /// <summary>
            /// Sends every unsent information message. After each successful send it marks the
            /// message sent, sets Status to 1 on the linked record, and saves that message's
            /// changes on its own. Failures for single messages are collected and raised as one
            /// exception once the loop ends.
            /// </summary>
            public void SendInformationMessage()
            {
                try
                {
                    // If a previous send is still running, the call returns at once and does
                    // nothing. The flag is cleared on both the normal path and the error path
                    // below.
                    if (!flagSend)
                    {
                        flagSend = true;
                        USMTFunction usmtFunction = new USMTFunction
                        {
                            usmtDatabaseName = OptionManager.UsmtDatabaseName,
                            usmtServerName = OptionManager.UsmtServerName,
                            usmtDbAdminLogin = OptionManager.UsmtAdminLogin,
                            usmtDbAdminPassword = OptionManager.UsmtAdminPassword
                        };
                        using (UnitOfWork unitOfWork = new UnitOfWork(ConnectionConsts.ConnectionStringServer))
                        {
                            string errorMessage = string.Empty;
                            // From hour 0 through hour 6 all unsent messages are loaded. Later in
                            // the day GetAllNotSent is called with 11.
                            List<USMTInformationMessage> allNotSent = ((DateTime.Now.Hour <= 6) ? new USMTInformationMessageDAO(unitOfWork).GetAllNotSent() : new USMTInformationMessageDAO(unitOfWork).GetAllNotSent(11L));
                            // These DAOs start as null and are created through ?? only the first
                            // time a message of the matching event type needs one. Later messages
                            // in the same run reuse them.
                            USMTDeletedRecordsDAO usmtDeletedRecordsDAO = null;
                            USMTCarRestrictionAboutRegistrationDAO usmtCarRestrictionAboutRegistrationDAO = null;
                            USMTWrittenOrStealingSpecialDocumentDAO usmtWrittenOrStealingSpecialDocumentDAO = null;
                            USMTUnavailableDocumentsDAO usmtUnavailableDocumentsDAO = null;
                            USMTExcludeDateFromTheRegistryDAO usmtExcludeDateFromTheRegistryDAO = null;
                            if (allNotSent.Count != 0)
                            {
                                foreach (USMTInformationMessage usmtinf in allNotSent)
                                {
                                    try
                                    {
                                        // EventType_Id.Value throws if the id is null. The catch
                                        // below handles that like any other failure for a single
                                        // message.
                                        usmtFunction.SendMessage(usmtinf.EventType_Id.Value, usmtinf.Content, usmtinf.Id);
                                        usmtinf.IsSent = true;
                                        long? eventType_Id = usmtinf.EventType_Id;
                                        // eventType_Id is a nullable long, so a null id matches
                                        // none of these branches. Event types outside 11 and 19
                                        // through 24 are marked sent but change no linked record.
                                        if (eventType_Id == 11)
                                        {
                                            (usmtDeletedRecordsDAO ?? (usmtDeletedRecordsDAO = new USMTDeletedRecordsDAO(unitOfWork))).GetById(usmtinf.USMTDeletedRecords_Id.Value).Status = 1;
                                        }
                                        else
                                        {
                                            if (eventType_Id == 19)
                                            {
                                                (usmtCarRestrictionAboutRegistrationDAO ?? (usmtCarRestrictionAboutRegistrationDAO = new USMTCarRestrictionAboutRegistrationDAO(unitOfWork))).GetById(usmtinf.USMTObject_Id.Value).Status = 1;
                                            }
                                            else
                                            {
                                                if (eventType_Id == 20)
                                                {
                                                    (usmtWrittenOrStealingSpecialDocumentDAO ?? (usmtWrittenOrStealingSpecialDocumentDAO = new USMTWrittenOrStealingSpecialDocumentDAO(unitOfWork))).GetById(usmtinf.USMTObject_Id.Value).Status = 1;
                                                }
                                                else
                                                {
                                                    if (eventType_Id == 21)
                                                    {
                                                        (usmtUnavailableDocumentsDAO ?? (usmtUnavailableDocumentsDAO = new USMTUnavailableDocumentsDAO(unitOfWork))).GetById(usmtinf.USMTObject_Id.Value).Status = 1;
                                                    }
                                                    else
                                                    {
                                                        if (eventType_Id == 22 || eventType_Id == 24 || eventType_Id == 23)
                                                        {
                                                            (usmtExcludeDateFromTheRegistryDAO ?? (usmtExcludeDateFromTheRegistryDAO = new USMTExcludeDateFromTheRegistryDAO(unitOfWork))).GetById(usmtinf.USMTObject_Id.Value).Status = 1;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        // Saving after each message means earlier successes stay
                                        // stored even when a later message fails.
                                        unitOfWork.SaveChanges();
                                        // Event type 11 is counted separately in countDeleteSend.
                                        // Every other type, including those with no linked-record
                                        // update, adds to countSend.
                                        if (eventType_Id == 11)
                                        {
                                            countDeleteSend++;
                                        }
                                        else
                                        {
                                            countSend++;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // Also reached when the send succeeded but the status
                                        // update or the save failed. In that case the message is
                                        // flagged unsent again after it was already sent.
                                        usmtinf.IsSent = false;
                                        errorMessage = errorMessage + Helper.GetFullMessage(ex) + Environment.NewLine;
                                    }
                                }
                            }
                            // Each failed message added one line, so three failures raise a single
                            // exception with three lines. The outer catch turns it into one error
                            // count and one event-log entry.
                            if (!string.IsNullOrWhiteSpace(errorMessage))
                            {
                                throw new Exception(errorMessage);
                            }
                        }
                        // Only reached when there were no errors. Any other path clears the flag
                        // in the catch.
                        flagSend = false;
                    }
                }
                catch (Exception e)
                {
                    flagSend = false;
                    usmtInformationStatistics.TotalErrorCount++;
                    // Appends rather than replaces. ReadInformationMessage later copies this text
                    // into the statistics' Error field.
                    errorSendInformation = errorSendInformation + "SendInformationMessage: " + Helper.GetFullMessage(e);
                    eventLog1.WriteEntry(Helper.PrepareEventLogMessage("SendInformationMessage: " + Helper.GetFullMessage(e)), EventLogEntryType.Error, WindowsGTNExpertServiceStateConst.ReadInformationMessage);
                }
            }

            /// <summary>
            /// Reads replies through ReadMessagge and passes each returned statement to EPGUHelper.
            /// It then builds the combined state text from the send and read counters and publishes
            /// the statistics.
            /// </summary>
            public void ReadInformationMessage()
            {
                // State is cleared before the guard check, so it is emptied even when an earlier
                // read is still running and this call does nothing else.
                usmtInformationStatistics.State = string.Empty;
                List<USMTInformationMessage> listUSMTStatement;
                List<Guid> list;
                try
                {
                    if (!flagReadMessage)
                    {
                        flagReadMessage = true;
                        try
                        {
                            USMTFunction usmtFunction = new USMTFunction
                            {
                                usmtDatabaseName = OptionManager.UsmtDatabaseName,
                                usmtServerName = OptionManager.UsmtServerName,
                                usmtDbAdminLogin = OptionManager.UsmtAdminLogin,
                                usmtDbAdminPassword = OptionManager.UsmtAdminPassword
                            };
                            // The returned list sets countRead, and the out list supplies the
                            // statements that are forwarded below.
                            list = usmtFunction.ReadMessagge(out listUSMTStatement);
                            countRead = list.Count;
                            // Example: countSend 2, countDeleteSend 1 and countRead 0 give "3
                            // запрос(ов). Нет ответов.". With zero on both sides, both parts use
                            // their "none" text.
                            usmtInformationStatistics.State = string.Concat((countSend + countDeleteSend > 0) ? string.Format("{0} запрос(ов). ", countSend + countDeleteSend) : "Нет запросов. ", (countRead > 0) ? string.Format("{0} ответ(ов).", countRead) : "Нет ответов.");
                            if (listUSMTStatement.Any())
                            {
                                foreach (USMTInformationMessage item in listUSMTStatement)
                                {
                                    EPGUHelper.SetUSMTEPGUStatement(null, item);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // errorReadInformation is replaced rather than appended. "Ошибка!" is
                            // added to whatever summary was already built before the failure.
                            usmtInformationStatistics.TotalErrorCount++;
                            errorReadInformation = "ReadInformationMessage: " + Helper.GetFullMessage(ex);
                            usmtInformationStatistics.State += "Ошибка!";
                            eventLog1.WriteEntry(errorReadInformation, EventLogEntryType.Error, WindowsGTNExpertServiceStateConst.ReadInformationMessage);
                        }
                        finally
                        {
                            // Runs whether or not the read succeeded, so counts from the send step
                            // are always added to the totals. Error is set only when one of the
                            // error strings is non-empty; otherwise it keeps the null set at the
                            // start of the cycle.
                            usmtInformationStatistics.SendMessage += countSend;
                            usmtInformationStatistics.ReaddMessage += countRead;
                            usmtInformationStatistics.SendDeleteMessage += countDeleteSend;
                            if (!string.IsNullOrEmpty(errorReadInformation) || !string.IsNullOrEmpty(errorSendInformation))
                            {
                                usmtInformationStatistics.Error = errorSendInformation + Environment.NewLine + errorReadInformation;
                            }
                            // The flag is cleared before the status write starts, so the next read
                            // does not wait on that write.
                            flagReadMessage = false;
                            // The status write runs on a new thread and is never joined.
                            new Thread((ThreadStart)delegate
                            {
                                Helper.WriteStatusToBase(usmtInformationStatistics.State, periodQueryInformationMessage / 1000, usmtInformationStatistics, eventLog1, usmtInformationStatistics.Error);
                            }).Start();
                        }
                    }
                }
                catch (Exception e)
                {
                    // Only exceptions thrown outside the inner try reach here, for example from
                    // the finally block itself.
                    usmtInformationStatistics.TotalErrorCount++;
                    new Thread((ThreadStart)delegate
                    {
                        Helper.WriteStatusToBase("Ошибка!", periodQueryInformationMessage / 1000, usmtInformationStatistics, eventLog1, "ReadInformationMessage: " + Helper.GetFullMessage(e));
                    }).Start();
                }
            }

            /// <summary>
            /// Returns the given date, or the current time when none is given, moved forward by a
            /// number of days clamped to 1 through 365. For example, 7 adds seven days, 0 or -3
            /// adds one day, and 400 adds 365.
            /// </summary>
            private DateTime SetPeriod(long period, DateTime? date = null)
            {
                if (!date.HasValue)
                {
                    date = DateTime.Now;
                }
                if (period <= 0)
                {
                    period = 1L;
                }
                if (period > 365)
                {
                    period = 365L;
                }
                return date.Value.AddDays(period);
            }

            /// <summary>
            /// Reloads the backup settings. When backups are on and the next backup date is missing
            /// or already past, it moves that date forward by PeriodBackup days, saves it, and
            /// starts Backup on a new thread. The object argument is not read.
            /// </summary>
            public void BackupStart(object o)
            {
                try
                {
                    OptionManager.LoadBackup();
                    if (UseBackup && (!OptionManager.NextDateBackup.HasValue || OptionManager.NextDateBackup < DateTime.Now))
                    {
                        // The next date is saved before the backup thread starts, so a later call
                        // inside the same period does not start a second backup while this one is
                        // running.
                        OptionManager.NextDateBackup = SetPeriod(OptionManager.PeriodBackup);
                        OptionManager.Save();
                        Thread thread = new Thread((ThreadStart)delegate
                        {
                            Backup();
                        });
                        thread.Start();
                    }
                }
                catch (Exception ex)
                {
                    eventLog1.WriteEntry("BackupStart " + Helper.GetFullMessage(ex), EventLogEntryType.Error, WindowsGTNExpertServiceStateConst.Backup);
                    // The error state is written in the same XML shape used by Backup, with
                    // "Ошибка!" as the state and BackupSuccess set to false.
                    string objectstr = "<Backup><Состояние>Ошибка!</Состояние><BackupDate>" + $"{DateTime.Now:dd.MM.yyyy HH:mm}" + "</BackupDate><BackupSuccess>false</BackupSuccess><NextDateBackup>" + $"{OptionManager.NextDateBackup:dd.MM.yyyy HH:mm}" + "</NextDateBackup></Backup>";
                    Helper.Base(WindowsGTNExpertServiceStateConst.Backup, objectstr, eventLog1);
                }
            }

            public string Path => OptionManager.FolderBackup;

            /// <summary>
            /// Returns the configured backup folder and creates the directory when it does not
            /// exist yet. Path reads the same FolderBackup setting.
            /// </summary>
            private string BackupPath
            {
                get
                {
                    string text = (string.IsNullOrEmpty(OptionManager.FolderBackup) ? Path : OptionManager.FolderBackup);
                    if (!Directory.Exists(text))
                    {
                        Directory.CreateDirectory(text);
                    }
                    return text;
                }
            }

            private void Backup()
            {
                try
                {
                    string text = "";
                    // isBackupRunning stops overlapping backups. It is set only around
                    // BackupDatabase and cleared on both the normal path and the error path.
                    if (!isBackupRunning)
                    {
                        string objectstr = "";
                        // With no folder configured, only a failure status is recorded and
                        // BackupDatabase is not called.
                        if (string.IsNullOrEmpty(Path))
                        {
                            OptionManager.BackupResult.BackupSuccess = false;
                            text = "Не выбрана папка.";
                            OptionManager.BackupResult.BackupDate = DateTime.Now;
                            objectstr = "<Backup><Состояние>Не выбрана папка</Состояние><BackupDate>" + $"{DateTime.Now:dd.MM.yyyy HH:mm}" + "</BackupDate><BackupSuccess>false</BackupSuccess><NextDateBackup>" + $"{OptionManager.NextDateBackup:dd.MM.yyyy HH:mm}" + "</NextDateBackup></Backup>";
                        }
                        else
                        {
                            isBackupRunning = true;
                            // BackupDatabase reports failure through its return value and the out
                            // text, not through an exception. Its text becomes both the XML state
                            // and BackupMessage.
                            if (BackupDatabase(OptionManager.DatabaseName, OptionManager.AdminLogin, OptionManager.AdminPassword, OptionManager.ServerName, BackupPath, out text))
                            {
                                objectstr = "<Backup><Состояние>Резервирование успешно выполнено</Состояние><BackupDate>" + $"{DateTime.Now:dd.MM.yyyy HH:mm}" + "</BackupDate><BackupSuccess>true</BackupSuccess><NextDateBackup>" + $"{OptionManager.NextDateBackup:dd.MM.yyyy HH:mm}" + "</NextDateBackup></Backup>";
                                OptionManager.BackupResult.BackupSuccess = true;
                            }
                            else
                            {
                                objectstr = "<Backup><Состояние>Резервирование не выполнено: " + text + "</Состояние><BackupDate>" + $"{DateTime.Now:dd.MM.yyyy HH:mm}" + "</BackupDate><BackupSuccess>false</BackupSuccess><NextDateBackup>" + $"{OptionManager.NextDateBackup:dd.MM.yyyy HH:mm}" + "</NextDateBackup></Backup>";
                                OptionManager.BackupResult.BackupSuccess = false;
                            }
                            isBackupRunning = false;
                        }
                        // Every completed path writes its XML status, then stores the message and
                        // date in BackupResult and saves the options.
                        Helper.Base(WindowsGTNExpertServiceStateConst.Backup, objectstr, eventLog1);
                        OptionManager.BackupResult.BackupMessage = text;
                        OptionManager.BackupResult.BackupDate = DateTime.Now;
                        OptionManager.Save();
                    }
                }
                catch (Exception ex)
                {
                    isBackupRunning = false;
                    eventLog1.WriteEntry("Backup " + Helper.GetFullMessage(ex), EventLogEntryType.Error, WindowsGTNExpertServiceStateConst.Backup);
                    string objectstr = "<Backup><Состояние>Ошибка!" + Helper.GetFullMessage(ex) + "</Состояние><BackupDate>" + $"{DateTime.Now:dd.MM.yyyy HH:mm}" + "</BackupDate><BackupSuccess>false</BackupSuccess><NextDateBackup>" + $"{OptionManager.NextDateBackup:dd.MM.yyyy HH:mm}" + "</NextDateBackup></Backup>";
                    Helper.Base(WindowsGTNExpertServiceStateConst.Backup, objectstr, eventLog1);
                    OptionManager.BackupResult.BackupMessage = Helper.GetFullMessage(ex);
                    OptionManager.BackupResult.BackupDate = DateTime.Now;
                    OptionManager.Save();
                }
            }

            /// <summary>
            /// Handles SMO progress events. It publishes a "backup in progress" XML status that
            /// carries the current percentage along with the next scheduled date.
            /// </summary>
            private void SetProgress(object sender, PercentCompleteEventArgs e)
            {
                string objectstr = string.Format("<Backup><Состояние>Резервирование...</Состояние><BackupDate>" + $"{DateTime.Now:dd.MM.yyyy HH:mm}" + "</BackupDate><Percent>" + e.Percent.ToString() + "</Percent><NextDateBackup>" + $"{OptionManager.NextDateBackup:dd.MM.yyyy HH:mm}" + "</NextDateBackup></Backup>");
                Helper.Base(WindowsGTNExpertServiceStateConst.Backup, objectstr, eventLog1);
            }

            /// <summary>
            /// Backs up the whole database into the SQL Server's own backup directory, then copies
            /// the file into destinationPath and deletes the original. Any failure returns false
            /// with a message in errorMessage and an event-log entry; errorMessage is assigned on
            /// both paths.
            /// </summary>
            public bool BackupDatabase(string databaseName, string userName, string password, string serverName, string destinationPath, out string errorMessage)
            {
                bool result = true;
                try
                {
                    Server server = new Server(new ServerConnection(serverName, userName, password));
                    errorMessage = "";
                    // The file name includes the time down to the second, for example
                    // Archive_Main_date_05_03_2024_14_30_00.bak for a database named Main. Spaces,
                    // such as those in the database name, are replaced with underscores.
                    string str = $"Archive_{databaseName}_date_{DateTime.Now:dd_MM_yyyy_HH_mm_ss}.bak";
                    str = str.Replace(' ', '_');
                    // The path is built from the server's BackupDirectory because SqlBackup writes
                    // the file on the server side.
                    string text = server.BackupDirectory + "\\" + str;
                    Backup backup = new Backup
                    {
                        Action = BackupActionType.Database,
                        BackupSetDescription = "ArchiveDataBase:" + DateTime.Now.ToShortDateString(),
                        BackupSetName = "Archive",
                        Database = databaseName
                    };
                    BackupDeviceItem backupDeviceItem = new BackupDeviceItem(text, DeviceType.File);
                    Database database = server.Databases[databaseName];
                    // Initialize overwrites existing backup sets on the device, and Checksum asks
                    // SQL Server to verify page checksums. ContinueAfterError lets the backup go
                    // on past checksum errors.
                    backup.Initialize = true;
                    backup.Checksum = true;
                    backup.ContinueAfterError = true;
                    backup.Devices.Add(backupDeviceItem);
                    backup.Incremental = false;
                    // RetainDays 1 means the backup set can be overwritten after one day.
                    // Incremental false makes this a full backup, not a differential one.
                    backup.RetainDays = 1;
                    backup.LogTruncation = BackupTruncateLogType.TruncateOnly;
                    backup.FormatMedia = false;
                    // Asks SMO to raise PercentComplete about every 10 percent, which calls
                    // SetProgress.
                    backup.PercentCompleteNotification = 10;
                    backup.PercentComplete += SetProgress;
                    ServerActiveDirectory activeDirectory = server.ActiveDirectory;
                    // Runs synchronously and blocks this thread until the backup ends.
                    backup.SqlBackup(server);
                    // File.Copy throws if the target file already exists. The original is deleted
                    // only after the copy succeeds.
                    File.Copy(text, destinationPath + "\\" + str);
                    File.Delete(text);
                }
                catch (Exception ex)
                {
                    // Apostrophes are removed from the message, and a hint about checking access
                    // rights to the backup is appended.
                    errorMessage = Helper.GetFullMessage(ex).Replace("'", "");
                    errorMessage = errorMessage + Environment.NewLine + "Возможно у вас не хватает прав на доступ к резервной копии. Для проверки прав нажмите кнопку \"Проверка прав доступа\".";
                    result = false;
                    eventLog1.WriteEntry("BackupDatabase " + errorMessage, EventLogEntryType.Error, WindowsGTNExpertServiceStateConst.Backup);
                }
                return result;
            }

            /// <summary>
            /// Under the locker lock, reloads the cleanup settings. When cleanup is enabled, not
            /// already started, and its next date is missing or due, it starts BackupClear on a new
            /// thread. The object argument is not read.
            /// </summary>
            public void BackupClearStart(object o)
            {
                lock (locker)
                {
                    try
                    {
                        OptionManager.LoadClearBackup();
                        // The lock covers only this check and the thread start; BackupClear itself
                        // runs outside it. _backupClearStarted is read here but not set.
                        if (OptionManager.IsBackupClearEnabled && !_backupClearStarted && (!OptionManager.NextBackupClearDate.HasValue || OptionManager.NextBackupClearDate <= DateTime.Now))
                        {
                            Thread thread = new Thread((ThreadStart)delegate
                            {
                                BackupClear();
                            });
                            thread.Start();
                        }
                    }
                    catch (Exception ex)
                    {
                        eventLog1.WriteEntry("BackupClearStart " + Helper.GetFullMessage(ex), EventLogEntryType.Error, WindowsGTNExpertServiceStateConst.BackupClear);
                        string objectstr = "<BackupClear><Состояние>Ошибка!</Состояние><BackupClearDate>" + $"{DateTime.Now:dd.MM.yyyy HH:mm}" + "</BackupClearDate><BackupClearSuccess>false</BackupClearSuccess><NextBackupClearDate>" + $"{OptionManager.NextBackupClearDate:dd.MM.yyyy HH:mm}" + "</NextBackupClearDate></BackupClear>";
                        Helper.Base(WindowsGTNExpertServiceStateConst.BackupClear, objectstr, eventLog1);
                        // A failed start clears the started flag, so the next call can try again.
                        _backupClearStarted = false;
                    }
                }
            }
        }
    }
}
