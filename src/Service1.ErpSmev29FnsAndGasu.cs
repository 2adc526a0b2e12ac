/*
 * Runs the service's periodic background jobs: a signing-certificate expiry check, a once-a-day
 * ERP send gate, polling of a regional SMEV queue, sending to the FNS over SMEV3, quarterly
 * publication to GAS Upravlenie, and a guarded launch of the attraction check. Each Start method
 * passes a period and a delegate to MyTimer. Each delegate opens a UnitOfWork, reads region
 * options to decide whether to act, and records progress in a shared statistics object that is
 * serialized and written to the database through Helper.WriteTextToBase. Failures raise that
 * object's error counter, store a trimmed message, and go to the event log. Due dates are kept in
 * OptionManager, and in-progress flags sit in fields of the enclosing class.
 */
using Hangfire;
using Hangfire.Common;
using Hangfire.States;
using IS.GTNExpert.BLL.EPGU;
using IS.GTNExpert.BLL.NSI;
using IS.GTNExpert.Core.Configuration;
using IS.GTNExpert.Core.Data;
using IS.GTNExpert.Core.Data.Consts;
using IS.GTNExpert.DAL.AdministrativeViolation;
using IS.GTNExpert.DAL.Attraction;
using IS.GTNExpert.DAL.Certificate;
using IS.GTNExpert.DAL.Common;
using IS.GTNExpert.DAL.Common.SMEVServiceReference;
using IS.GTNExpert.DAL.EPGU;
using IS.GTNExpert.DAL.Exam;
using IS.GTNExpert.DAL.GISGMP;
using IS.GTNExpert.DAL.Registration;
using IS.GTNExpert.DAL.SMEV;
using IS.GTNExpert.Platform.BLL;
using IS.GTNExpert.Platform.Common;
using IS.GTNExpert.Platform.Core.Data;
using IS.GTNExpert.Platform.Core.Data.Consts;
using IS.GTNExpert.Platform.DAL.Common;
using IS.GTNExpert.UI.Stealing;
using Serilog;
using Serilog.Sinks.RollingFile;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;

namespace GTNExpertService
{
    public partial class Service1 : ServiceBase
    {
        private partial class Logger
        {
            /// <summary>
            /// Проверка срока действия сертификата
            /// </summary>
            private void CheckCertDate()
            {
                // Every exit from the block, including the early returns below, reaches the
                // finally that clears checkCertDateInProgress.
                try
                {
                    // Raised for the whole check so other code can see that it is running. The
                    // finally below clears it again.
                    checkCertDateInProgress = true;
                    using (var uow = new UnitOfWork(false))
                    {
                        InspectorateDAO inspectorateDAO = new InspectorateDAO(uow);
                        Inspectorate zeroInspectorate = inspectorateDAO.GetZeroInspectorate();

                        // Notifications go only to inspectors of the zero inspectorate, so without
                        // one there is no one to notify.
                        if (zeroInspectorate == null)
                            return;

                        #region Получение сертификата

                        // Region option 68 holds the SMEV3 address used to ask for the certificate
                        // data. A lookup failure here ends in the catch block.
                        string addressSmev3 = new RegionOptionDAO(uow).Get(68).ValueData;

                        var gisGmpInfo = new SMEVServiceClient(_nameEndPoint, addressSmev3).GetGisGmpInfo();

                        // The expiry date arrives as text. If it can't be parsed, the check stops
                        // quietly and no notification is made.
                        if (!DateTime.TryParse(gisGmpInfo.CertDate, out var certDateEnd))
                            return;

                        #endregion Получение сертификата

                        string description = string.Empty;

                        // Whole days since the last notification. It needs LastDateCheckCertDate
                        // to hold a value, and it is saved below each time a notification goes
                        // out.
                        int deltaNow = (DateTime.Now - OptionManager.LastDateCheckCertDate).Value.Days;

                        // Whole days left, truncated toward zero. For example, 6 days 20 hours
                        // left gives 6, and an expiry 3 hours ago gives 0.
                        int deltaDays = (certDateEnd - DateTime.Now).Days;
                        // The length of the month before expiry. AddMonths(-1) steps back one
                        // calendar month, so after a 31-day month this is 31, and after a 30-day
                        // month it is 30 or 31 depending on the end day.
                        int deltaMonth = (certDateEnd - certDateEnd.AddMonths(-1)).Days;
                        // Warning thresholds in days: three, two and one week before expiry, and
                        // one month before expiry.
                        List<int> daysDeltaNotificationCertificateList = new List<int>() { 7, 14, 21, deltaMonth };

                        foreach (int day in daysDeltaNotificationCertificateList)
                        {
                            // There are two windows. The first fires when deltaDays is in [day-2,
                            // day] and more than 2 days have passed since the last notice. For
                            // example, deltaDays=13 with day=14 fires only if deltaNow is 3 or
                            // more. The second fires on every run during the final week (0 <
                            // deltaDays <= 7) whatever deltaNow is. The text depends only on
                            // deltaDays, so later thresholds overwrite it with the same message.
                            if (deltaDays <= day && deltaDays + 2 >= day && deltaNow > 2 || (deltaDays <= day && day <= 7 && deltaDays > 0))
                                description = string.Format("Истекает срок действия ЭЦП через {0} {1}. Дата окончания {2}",
                                                            deltaDays,
                                                            DateHelper.GetStringCountDay(deltaDays),
                                                            certDateEnd.ToShortDateString());
                            else if (deltaDays <= 0)
                                description = string.Format("Cрок действия ЭЦП истек {0}", certDateEnd.ToShortDateString());
                        }

                        // An empty description means no window matched, so nothing is sent and the
                        // last-check date stays as it is.
                        if (!string.IsNullOrEmpty(description))
                        {
                            NotificationDAO notificationDAO = new NotificationDAO(uow);

                            // Each inspector of the zero inspectorate gets their own
                            // very-important notification with the same text.
                            foreach (Inspector inspector in new InspectorDAO(uow).GetByInspectorateId(zeroInspectorate.Id))
                            {
                                notificationDAO.AddNotification(zeroInspectorate.Id,
                                description,
                                NotificationTypeConst.NotificationVeryImportant,
                                NotificationTypeForGroupingConst.Other,
                                DateTime.Now,
                                inspector.Id);
                            }

                            // Stored and saved after the notifications are added. This date drives
                            // deltaNow and so limits only the first window in the loop above.
                            OptionManager.LastDateCheckCertDate = DateTime.Now;
                            OptionManager.Save();
                        }

                    }
                }
                catch (Exception ex)
                {
                    string message = Helper.GetFullMessage(ex);
                    // Keeps retrying with no pause until the line is appended to the log file, so
                    // the catch block blocks while the file can't be written.
                    while (!Helper.TryAppendLine(OptionManager.LogPath("CheckCertDate_LOGS"), message)) { }
                    // The same full message also goes to the Windows event log under the
                    // certificate-check category.
                    eventLog1.WriteEntry(message, EventLogEntryType.Error, WindowsGTNExpertServiceStateConst.CertificateExpiringCheck);
                }
                finally
                {
                    // Cleared on every path, including errors and early returns, so a later check
                    // can start.
                    checkCertDateInProgress = false;
                }
            }
            /// <summary>
            /// Запуск сервиса. Отправка запросов в ЕРП
            /// </summary>
            public void ERPSendStart()
            {
                // This try wraps the MyTimer call that registers the delegate.
                try
                {
                    //2880 - 2дня
                    //1440 - 1день
                    //60 - 1час
                    //1 - 1мин
                    //1/4 15с
                    //1/15 - 4с
                    _autoERP = MyTimer(60, delegate ()
                    {
                        using (UnitOfWork uow = new UnitOfWork(ConnectionConsts.ConnectionStringServer))
                        {
                            // Region option 243 switches ERP sending on with "1". The
                            // null-conditional turns a missing option into "no sending" instead of
                            // an exception.
                            string isERP = new RegionOptionDAO(uow).Get(243)?.ValueData;

                            if (isERP == "1")
                            {
                                // The stored next-send date is reloaded before each comparison, so
                                // a value saved elsewhere is taken into account.
                                OptionManager.LoadDateSendERP();
                                // The block runs when no date has been stored yet or when the
                                // stored date has passed.
                                if (OptionManager.NextDateSendERP == null || OptionManager.NextDateSendERP < DateTime.Now)
                                {
                                    erpStatistics.LastDate = DateTime.Now;

                                    // The next allowed run is pushed one day ahead and saved
                                    // before the send work. This keeps the gate to at most one
                                    // pass a day, even across restarts.
                                    OptionManager.NextDateSendERP = DateTime.Now.AddDays(1);
                                    OptionManager.Save();

                                    string addressSmev3 = new RegionOptionDAO(uow).Get(68).ValueData;
                                    SMEVServiceClient smev3Client = new SMEVServiceClient(_nameEndPoint, addressSmev3);

                                    // TotalCount counts the ticks that passed the daily gate.
                                    erpStatistics.TotalCount++;
                                }
                            }
                        }
                    });
                }
                catch (Exception ex)
                {
                    // Counted against the ERP statistics. The state text that follows marks a
                    // failure to start automatic SMEV3 requests.
                    erpStatistics.TotalErrorCount++;

                    erpStatistics.State = "Ошибка запуска автозапросов СМЭВ3!";
                    var fullMessage = Helper.GetFullMessage(ex);
                    var serialize = Helper.Serialize(erpStatistics);
                    // Error text is cut so the serialized statistics stay within maxLength; the
                    // serialized length is taken before Error is set, so the old Error value is
                    // included in that measure.
                    erpStatistics.Error = fullMessage.Length > maxLength - serialize.Length
                        ? fullMessage.Substring(0, maxLength - serialize.Length)
                        : fullMessage;

                    // The trimmed statistics go to the database, and the untrimmed message,
                    // prefixed with the method name, goes to the event log.
                    Helper.WriteTextToBase(Helper.Serialize(erpStatistics), WindowsGTNExpertServiceStateConst.ERP,
                        eventLog1, "ERPSendStart: " + fullMessage);
                }
            }


            /// <summary>
            /// Получение очереди СМЭВ Архангельска
            /// </summary>
            public void StartSmev29()
            {
                // This try covers reading the options and registering the timer. The delegate has
                // its own try.
                try
                {
                    // Declared outside the using block so the timer delegate can capture them and
                    // read their values after this unit of work is disposed.
                    RegionOption isStartQuerySmev29 = null;
                    RegionOption periodQuerySmev29 = null;
                    RegionOption urlQuerySmev29 = null;

                    using (UnitOfWork uow = new UnitOfWork(ConnectionConsts.ConnectionStringServer))
                    {
                        RegionOptionDAO regionOptionDAO = new RegionOptionDAO(uow);
                        isStartQuerySmev29 = regionOptionDAO.Get((long)RegionOptionConstEnum.IsStartQuerySmev29);
                        periodQuerySmev29 = regionOptionDAO.Get((long)RegionOptionConstEnum.PeriodQuerySmev29);
                        urlQuerySmev29 = regionOptionDAO.Get((long)RegionOptionConstEnum.UrlQuerySmev29);
                    }

                    // The timer is registered only when all three options exist, the start flag is
                    // "1" and a URL is set. Otherwise the method returns without starting polling
                    // and without recording any state.
                    if (isStartQuerySmev29 != null && periodQuerySmev29 != null && urlQuerySmev29 != null
                && isStartQuerySmev29.ValueData == "1"
                && urlQuerySmev29.ValueData != null)
                        _autoSmev29 = MyTimer(Convert.ToInt32(periodQuerySmev29.ValueData), delegate ()
                        {
                            try
                            {
                                string resultText = "";

                                using (UnitOfWork uow = new UnitOfWork(ConnectionConsts.ConnectionStringServer))
                                {
                                    // The start flag was read once when polling began, so this
                                    // argument reflects that snapshot, not the current database
                                    // value.
                                    Helper.CheckStatusQuery(smev29, isStartQuerySmev29.ValueData == "1");

                                    // Marks the query as running for the duration of the request.
                                    // The finally resets it even when the request throws.
                                    smev29.IsQuery = true;
                                    // Errors from the queue request itself are caught inside
                                    // RequestSmev29. The text it returns in resultText is not used
                                    // here.
                                    RequestSmev29(uow, urlQuerySmev29.ValueData, out resultText);
                                }
                            }
                            catch (Exception ex)
                            {
                                var error = "StartSmev29: " + Helper.GetFullMessage(ex);
                                smev29Statistics.TotalErrorCount++;
                                // The status write runs on a separate thread, so the sleep below
                                // is not held up by it.
                                new Thread(() => Helper.WriteStatusToBase("Ошибка!", Convert.ToInt32(periodQuerySmev29.ValueData) * 60, smev29Statistics, eventLog1, error)).Start();
                                // Blocks the timer delegate after an error for (p*60 - p)*1000 ms.
                                // For example, a period of 5 gives (300 - 5) * 1000 = 295000 ms.
                                Thread.Sleep((Convert.ToInt32(periodQuerySmev29.ValueData) * 60 - Convert.ToInt32(periodQuerySmev29.ValueData)) * 1000);
                            }
                            finally
                            {
                                // Runs after the error pause as well, so IsQuery stays true
                                // through that wait.
                                smev29.IsQuery = false;
                            }
                        });
                }
                catch (Exception ex)
                {
                    // Here polling could not be set up at all, for example because of an option
                    // read or period conversion failure. The state records that before the error
                    // is written.
                    smev29Statistics.State = "Ошибка при запуске опроса очереди СМЭВ Архангельска!";
                    var fullMessage = Helper.GetFullMessage(ex);
                    var serialize = Helper.Serialize(smev29Statistics);
                    smev29Statistics.Error = fullMessage.Length > maxLength - serialize.Length
                        ? fullMessage.Substring(0, maxLength - serialize.Length)
                        : fullMessage;

                    Helper.WriteTextToBase(Helper.Serialize(smev29Statistics), WindowsGTNExpertServiceStateConst.Smev29, eventLog1, "StartSmev29: " + fullMessage);
                }
            }
            /// <summary>
            /// Получение очереди СМЭВ Архангельска
            /// </summary>
            public void RequestSmev29(UnitOfWork uow, string url, out string resultText)
            {
                // The previous error is cleared, and the "polling" state and time are written
                // first, so the stored status shows a poll in progress before the remote call
                // starts.
                smev29Statistics.Error = string.Empty;

                smev29Statistics.State = "Идёт опрос очереди СМЭВ Архангельска...";
                smev29Statistics.LastDate = DateTime.Now;
                Helper.WriteTextToBase(Helper.Serialize(smev29Statistics), WindowsGTNExpertServiceStateConst.Smev29, eventLog1);

                resultText = string.Empty;
                SMEVAgent smevAgent = new SMEVAgent(false);
                try
                {
                    // Smev29Request returns the number of requests accepted in this poll. It is
                    // added to a running total that lasts across polls.
                    int result = smevAgent.Smev29Request(url);
                    smev29Statistics.TotalCount = smev29Statistics.TotalCount + result;

                    // The message shows the running total of accepted requests, not only this
                    // poll's count.
                    smev29Statistics.State = "Идет опрос очереди СМЭВ Архангельска. Принято " + smev29Statistics.TotalCount.ToString() + " заявлений";
                    Helper.WriteTextToBase(Helper.Serialize(smev29Statistics), WindowsGTNExpertServiceStateConst.Smev29, eventLog1);
                }
                catch (Exception ex)
                {
                    // Failures are absorbed here and not rethrown, so StartSmev29's catch, with
                    // its long pause, does not run for request errors.
                    smev29Statistics.TotalErrorCount++;
                    // The same text is returned to the caller through resultText and, after
                    // trimming, stored as the statistics error.
                    resultText = resultText + "Ошибка при опросе очереди СМЭВ Архангельска " + Helper.GetFullMessage(ex) + "." + Environment.NewLine;
                    eventLog1.WriteEntry("Smev29Statistics: " + Helper.GetFullMessage(ex), EventLogEntryType.Error, WindowsGTNExpertServiceStateConst.Smev29);

                    var serialize = Helper.Serialize(smev29Statistics);
                    // Same truncation as elsewhere, applied to resultText so the statistics fit
                    // within maxLength.
                    smev29Statistics.Error = resultText.Length > maxLength - serialize.Length
                        ? resultText.Substring(0, maxLength - serialize.Length)
                        : resultText;

                    Helper.WriteTextToBase(Helper.Serialize(smev29Statistics), WindowsGTNExpertServiceStateConst.Smev29, eventLog1);
                }
            }
            /// <summary>
            /// Получить данные для работы с iMNS
            /// </summary>
            /// <returns>Данные для работы с iMNS</returns>
            public ImnsLoader GetImnsLoader(out long? inspectorId)
            {

                try
                {
                    // Set first so the out parameter has a value on the normal return path. It
                    // receives the real id only after the inspector is loaded.
                    inspectorId = null;
                    using (UnitOfWork uow = new UnitOfWork(false))
                    {
                        RegionOptionDAO regionOptionDAO = new RegionOptionDAO(uow);
                        // Both ids are stored as text in region options. They are parsed below,
                        // and either failing to parse aborts the build.
                        string sInspectorateId = regionOptionDAO.Get((long)RegionOptionConstEnum.InspectorateIdSendingFns).ValueData;
                        string sInspectorId = regionOptionDAO.Get((long)RegionOptionConstEnum.InspectorIdSendingFns).ValueData;

                        string imnsSubdivisionCode = regionOptionDAO.Get((long)RegionOptionConstEnum.ImnsSubdivisionCodeSendingFns).ValueData;
                        string imnsCode = regionOptionDAO.Get((long)RegionOptionConstEnum.ImnsCodeSendingFns).ValueData;
                        string imnsName = regionOptionDAO.Get((long)RegionOptionConstEnum.ImnsNameSendingFns).ValueData;

                        // Options that switch behaviour are compared with "1", so any other value,
                        // including empty, means off. The report period ends today, and the loader
                        // is marked automatic and set to write a text log.
                        ImnsLoader imnsLoader =
                            new ImnsLoader
                            {
                                trailers = regionOptionDAO.Get((long)RegionOptionConstEnum.TrailerDataSendingFnsSMEV3).ValueData == "1",
                                imns = new Imns() { ImnsCode = imnsCode, ImnsName = imnsName, ImnsSubdivisionCode = imnsSubdivisionCode },
                                informationType = ФайлТипИнф.Весь.ToString(),
                                isLogTxt = true,
                                isAuto = true,
                                endDate = DateTime.Today,
                                IsCorrectingPower = regionOptionDAO.Get((long)RegionOptionConstEnum.FillMechanicalDevicesSendingFns).ValueData == "1",
                                deleteSpaceGRZ = regionOptionDAO.Get((long)RegionOptionConstEnum.DeleteRegistrationPlateSpacesSendingFns).ValueData == "1",
                                fillIdenNomWithDefaultValue = regionOptionDAO.Get((long)RegionOptionConstEnum.FillVinSendingFns).ValueData == "1"
                            };
                        // The inspectorate's tax and registration details fill the sender part of
                        // the loader. An id that can't be parsed throws, and the catch wraps it.
                        if (Int64.TryParse(sInspectorateId, out long inspectorateId))
                        {
                            Inspectorate inspectorate = new InspectorateDAO(uow).GetById(inspectorateId);
                            imnsLoader.inspectorateINN = inspectorate.INN;
                            imnsLoader.inspectorateKPP = inspectorate.KPP;
                            imnsLoader.inspectorateLongPrintName = inspectorate.LongPrintName;
                            imnsLoader.inspectorateOGRN = inspectorate.OGRN;
                        }
                        else
                            throw new Exception($"Ошибка при получении инспекции для отправки в ФНС СМЭВ 3");

                        if (Int64.TryParse(sInspectorId, out long parsedInspectorId))
                        {
                            Inspector inspector = new InspectorDAO(uow).GetById(parsedInspectorId);
                            imnsLoader.inspectorFirstname = inspector.Firstname;
                            imnsLoader.inspectorMiddlename = inspector.Middlename;
                            imnsLoader.inspectorSurname = inspector.Surname;
                            // The full name is built in surname, first name, middle name order,
                            // separated by single spaces.
                            imnsLoader.inspectorFullName = inspector.Surname + " " + inspector.Firstname + " " + inspector.Middlename;
                            // The out value is set only after the inspector record has been read,
                            // so a caller sees an id only alongside a complete loader.
                            inspectorId = parsedInspectorId;
                        }
                        else
                            throw new Exception($"Ошибка при получении инспектора для отправки в ФНС СМЭВ 3");

                        return imnsLoader;
                    }
                }
                catch (Exception ex)
                {
                    // Every failure is rethrown with the method name and the full message text.
                    // The original exception is not attached as an inner exception.
                    throw new Exception($"{nameof(GetImnsLoader)}: {ExceptionHelper.GetFullMessage(ex)}");
                }
            }
            /// <summary>
            /// Запись статуса передачи в ФНС СМЭВ
            /// </summary>
            /// <param name="state">Статус передачи</param>
            public void WriteStateFns(string state)
            {
                // Only the state changes. The counters and the error already held by fnsStatistics
                // are serialized with it.
                fnsStatistics.State = state;
                Helper.WriteTextToBase(Helper.Serialize(fnsStatistics),
                                            WindowsGTNExpertServiceStateConst.SendImns,
                                            eventLog1);
            }

            /// <summary>
            /// Finds the sent-file record by its file name and sets the given status on its items.
            /// Any failure is rethrown with a status-update message that carries the full original
            /// text.
            /// </summary>
            public void UpdateAfterSend(string fileName, int status, UnitOfWork uow)
            {
                try
                {
                    SendFileImns sendFileImns = new SendFileImnsDAO(uow).GetByFileName(fileName);
                    new SendItemImnsDAO(uow).UpdateStatusSendItemImnsByFileName(sendFileImns.Id, status, fileName);
                }
                catch (Exception e)
                {
                    throw new Exception($"Ошибка при обновление статуса: {ExceptionHelper.GetFullMessage(e)}");
                }
            }

            /// <summary>
            /// Запуск сервиса. Отправка запросов в СМЭВ3
            /// </summary>
            public void SendFNSStart()
            {
                try
                {
                    // Each tick decides on its own whether sending to the FNS is due. Errors
                    // inside the tick are caught below, so they don't reach this outer try.
                    _autoFNS = MyTimer(60, delegate ()
                    {
                        try
                        {
                            using (UnitOfWork uow = new UnitOfWork(ConnectionConsts.ConnectionStringServer))
                            {
                                // The auto-send switch is re-read on every tick, so turning it off
                                // takes effect from the next tick.
                                bool isAutorSmevStart = new RegionOptionDAO(uow).Get((long)RegionOptionConstEnum.IsAutorSmev3StartSendingFns).ValueData == "1";
                                OptionManager.LoadDateSendFNS();
                                // && binds tighter than ||. So the block runs when no date is
                                // stored and auto-send is on, or when a stored date has passed.
                                // With no date and auto-send off, nothing happens.
                                if (OptionManager.NextDateSendFNS == null && isAutorSmevStart ||
                                    OptionManager.NextDateSendFNS != null && OptionManager.NextDateSendFNS.Value < DateTime.Now)
                                {
                                    if (isAutorSmevStart)
                                    {
                                        fnsStatistics.LastDate = DateTime.Now;
                                        WriteStateFns("Идет передача в ФНС СМЭВ3!");
                                        SendFns();
                                    }
                                    else
                                    {
                                        // This branch runs only with auto-send off and a stored
                                        // date that has passed. Whole days overdue are counted, so
                                        // 3 days 5 hours gives 3, and less than one day gives 0
                                        // with no notice.
                                        int deltaDays = (DateTime.Now - OptionManager.NextDateSendFNS.Value).Days;
                                        if (deltaDays > 0)
                                        {
                                            // Nothing in this branch moves NextDateSendFNS, so the
                                            // admin notification is requested again on each tick
                                            // while the send stays overdue.
                                            new NotificationDAO(uow).AddNotificationForAdmins
                                                ($"Передача в ФНС СМЭВ 3 выключена. С последней выгрузке прошло: {deltaDays} дней",
                                                 NotificationTypeForGroupingConst.FNSSMEV3, true, 1,
                                                 NotificationTypeConst.NotificationVeryImportant);
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // The same trimming to maxLength applies as in the other catch blocks
                            // before the FNS state is written.
                            fnsStatistics.TotalErrorCount++;

                            fnsStatistics.State = "Ошибка передачи в ФНС СМЭВ3!";
                            var fullMessage = Helper.GetFullMessage(ex);
                            var serialize = Helper.Serialize(fnsStatistics);
                            fnsStatistics.Error = fullMessage.Length > maxLength - serialize.Length
                                ? fullMessage.Substring(0, maxLength - serialize.Length)
                                : fullMessage;

                            Helper.WriteTextToBase(Helper.Serialize(fnsStatistics), WindowsGTNExpertServiceStateConst.SendImns,
                                eventLog1, "SendFNSStart: " + fullMessage);
                        }
                    });
                }
                catch (Exception ex)
                {
                    // Here the FNS timer could not be registered. The state text records a failure
                    // to start, not a failed send.
                    fnsStatistics.TotalErrorCount++;

                    fnsStatistics.State = "Ошибка запуска отправки передачи в ФНС СМЭВ3!";
                    var fullMessage = Helper.GetFullMessage(ex);
                    var serialize = Helper.Serialize(fnsStatistics);
                    fnsStatistics.Error = fullMessage.Length > maxLength - serialize.Length
                        ? fullMessage.Substring(0, maxLength - serialize.Length)
                        : fullMessage;

                    Helper.WriteTextToBase(Helper.Serialize(fnsStatistics), WindowsGTNExpertServiceStateConst.SendImns,
                        eventLog1, "SendFNSStart: " + fullMessage);
                }
            }

            public void PublishGasu(UnitOfWork uow)
            {
                try
                {
                    // The service types to publish are chosen by the current region code.
                    var serviceTypeIds = new EPGUServiceTypeDAO(uow).GetByServiceGroup(Current.RegionCode);
                    // For region 54, types 8 and 7 are added when the lookup did not return them.
                    // Contains keeps them from being listed twice.
                    if (Current.RegionCode == 54)
                    {
                        if (!serviceTypeIds.Contains(8))
                            serviceTypeIds.Add(8);
                        if (!serviceTypeIds.Contains(7))
                            serviceTypeIds.Add(7);
                    }

                    var smevAgent = new SMEVAgent(false);

                    // The types are sent one at a time. The first failure stops the rest and is
                    // rethrown with a GAS Upravlenie message.
                    foreach (var id in serviceTypeIds)
                    {
                        smevAgent.SendGasu(id);
                    }
                }
                catch (Exception e)
                {
                    throw new Exception($"Ошибка при запросе Публикации показателей в ГАС Управление: {ExceptionHelper.GetFullMessage(e)}. ");
                }
            }

            /// <summary>
            /// Запись статуса передачи в ГАСУ
            /// </summary>
            /// <param name="state">Статус передачи</param>
            public void WriteStateGasu(string state)
            {
                // Only the state text changes before the serialized statistics are written under
                // the Gasu category.
                gasuStatistica.State = state;
                Helper.WriteTextToBase(Helper.Serialize(gasuStatistica),
                    WindowsGTNExpertServiceStateConst.Gasu,
                    eventLog1);
            }

            public void StartGasu()
            {
                try
                {
                    // Each tick checks the send switch and the stored send date. The work runs
                    // only once the stored day has passed.
                    _autoGasu = MyTimer(3000, delegate ()
                     {
                         try
                         {
                             using (UnitOfWork uow = new UnitOfWork(ConnectionConsts.ConnectionStringServer))
                             {
                                 RegionOptionDAO regionOptionDao = new RegionOptionDAO(uow);
                                 bool isSend = (regionOptionDao.Get((long)RegionOptionConstEnum.IsSendToGASU).ValueData == "1");
                                 if (isSend)
                                 {
                                     // The stored due date is text. An empty or unreadable value
                                     // falls back to the current time.
                                     if (!DateTime.TryParse(regionOptionDao.Get((int)RegionOptionConstEnum.DataTimeSendToGASU).ValueData, out DateTime timeToSendDt))
                                         timeToSendDt = DateTime.Now;
                                     // Publication is due once the end of the stored day is
                                     // earlier than the current time.
                                     if (DateHelper.EndOfDay(timeToSendDt) < DateTime.Now)
                                     {
                                         gasuStatistica.LastDate = DateTime.Now;
                                         WriteStateGasu("Идет передача в ГАС Управление!");
                                         // If publication throws, the due date below is not
                                         // advanced, so the next tick tries again.
                                         PublishGasu(uow);
                                         WriteStateGasu("Выполнено!");

                                         // The next due date is the start of the next quarter from
                                         // DateHelper, or three months after the old date when
                                         // that helper returns null.
                                         DateTime? nextDate = DateHelper.GetStartDateNextQuarterly(timeToSendDt);
                                         // Written back as default DateTime text, which the next
                                         // tick reads again with DateTime.TryParse, so the two
                                         // must agree on format.
                                         regionOptionDao.Get((int)RegionOptionConstEnum.DataTimeSendToGASU).ValueData =
                                             nextDate?.ToString() ?? timeToSendDt.AddMonths(3).ToString();
                                         // The new due date is saved in this tick's unit of work.
                                         uow.SaveChangesWithoutCheck();
                                     }
                                 }
                             }
                         }
                         catch (Exception ex)
                         {
                             // Tick failures are counted and recorded here. The timer remains
                             // registered for later ticks.
                             gasuStatistica.TotalErrorCount++;

                             gasuStatistica.State = "Ошибка отправки показателей в ГАС Управление!";
                             var fullMessage = Helper.GetFullMessage(ex);
                             var serialize = Helper.Serialize(gasuStatistica);
                             gasuStatistica.Error = fullMessage.Length > maxLength - serialize.Length
                                 ? fullMessage.Substring(0, maxLength - serialize.Length)
                                 : fullMessage;

                             Helper.WriteTextToBase(Helper.Serialize(gasuStatistica), WindowsGTNExpertServiceStateConst.Gasu,
                                 eventLog1, "StartGasu: " + fullMessage);
                         }
                     });
                }
                catch (Exception ex)
                {
                    // Here the GASU timer could not be registered. The state text records a
                    // failure to start, not a failed send.
                    gasuStatistica.TotalErrorCount++;

                    gasuStatistica.State = "Ошибка запуска отправки показателей в ГАС Управление!";
                    var fullMessage = Helper.GetFullMessage(ex);
                    var serialize = Helper.Serialize(gasuStatistica);
                    gasuStatistica.Error = fullMessage.Length > maxLength - serialize.Length
                        ? fullMessage.Substring(0, maxLength - serialize.Length)
                        : fullMessage;

                    Helper.WriteTextToBase(Helper.Serialize(gasuStatistica), WindowsGTNExpertServiceStateConst.Gasu,
                        eventLog1, "StartGasu: " + fullMessage);
                }
            }

            /// <summary>
            /// The object parameter makes this method usable as a thread-pool or timer callback. It
            /// returns at once when the CheckAttraction option is off.
            /// </summary>
            private void StartCheckAttraction(object o)
            {
                if (Helper.LoadIsStartFromBase((long)RegionOptionConstEnum.CheckAttraction))
                {
                    // This method only reads the flag. While a check is in progress, the request
                    // is skipped, so checks don't overlap.
                    if (_checkAttractionInProcess)
                        return;

                    // The check runs on a thread-pool thread, so the caller is not blocked by it.
                    ThreadPool.QueueUserWorkItem(CheckAttraction);
                }
            }
        }
    }
}
