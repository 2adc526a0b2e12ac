/*
 * Polls the EPGU service on a timer for new claims and runs the per-claim checks against the
 * stealing registries, writing each check's outcome back to the claim record. StartGetResponseEPGU
 * creates a timer callback through MyTimer. On each tick the callback rereads the start flag and
 * options, and calls QueryEPGU only for region 50 with the ConfigEnableEPGU option set to "1".
 * QueryEPGU asks the SOAP service for claims of each enabled claim type, gathers the claim ids in
 * one list, and passes that list to the certificate check or the registration check. The
 * registration check loads each claim, sets Current.Inspector and Current.Inspectorate from the
 * auto-inspector option, then runs the stealing and other checks in a fixed order. The shared
 * epguStatistics object holds the counters and state text, which Helper serializes into the EPGU
 * service state row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using IS.GTNExpert.DAL.Common;
using System.Diagnostics;
using IS.GTNExpert.DAL.EPGU;
using IS.GTNExpert.DAL.EPGU.PguServiceReference;
using IS.GTNExpert.Core.Data;
using IS.GTNExpert.Platform.Core.Data;
using IS.GTNExpert.Platform.DAL.Common;
using IS.GTNExpert.BLL.NSI;
using IS.GTNExpert.BLL.EPGU;

namespace GTNExpertService
{
    public partial class Service1
    {
        /// <summary>
        /// Вложенный класс для записи результата в лог
        /// </summary>
        partial class Logger
        {
            /// <summary>
            /// Запуск автозапросов ЕПГУ
            /// </summary>
            public void StartGetResponseEPGU()
            {
                // The outer try covers only creating the timer, because failures inside each tick
                // are caught by the callback's own try. This catch therefore records a start-up
                // failure in the EPGU state row.
                try
                {
                    #region Автозапрос ЕПГУ

                    // The callback is created by MyTimer with OptionManager.PeriodQueryEPGU. It
                    // rereads the start flag and the EPGU options from the database on every call,
                    // so changes to them take effect without creating a new timer.
                    _autoEPGU = MyTimer(OptionManager.PeriodQueryEPGU, delegate ()
                    {
                        try
                        {
                            using (UnitOfWork uow = new UnitOfWork(ConnectionConsts.ConnectionStringServer))
                            {
                                // The start flag is kept in the field isStartEPGU and then passed
                                // with the shared epgu object to CheckStatusQuery.
                                isStartEPGU = Helper.LoadIsStartFromBase((long)IS.GTNExpert.Core.Data.Consts.RegionOptionId.StartAutoQuery);
                                OptionManager.LoadEpgu();
                                Helper.CheckStatusQuery(epgu, isStartEPGU);
                                // All three conditions must hold: the start flag, region code 50,
                                // and a ConfigEnableEPGU value of exactly "1". Any other value,
                                // such as "0" or "true", takes the else branch.
                                if (isStartEPGU && Current.RegionCode == 50 &&
                                    new RegionOptionDAO(uow).Get(IS.GTNExpert.Core.Data.Consts.RegionOptionConst.ConfigEnableEPGU).ValueData == "1")
                                {
                                    // IsQuery is raised only for the duration of QueryEPGU and is
                                    // lowered again in the finally below.
                                    epgu.IsQuery = true;
                                    QueryEPGU(uow);
                                }
                                else
                                {
                                    // When polling is off, the statistics object is replaced by a
                                    // fresh one with an empty State, which drops the counters
                                    // gathered by earlier runs.
                                    epguStatistics = new EPGUStatistics() {State = string.Empty};
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // The status is written on a separate thread so that the timer
                            // callback ends without waiting for the database. The full exception
                            // text is passed along as the detail.
                            new Thread(() => Helper.WriteStatusToBase("Ошибка!", OptionManager.PeriodQueryEPGU,
                                epguStatistics, eventLog1, $"StartGetResponseEPGUTry: {Helper.GetFullMessage(ex)}")).Start();
                        }
                        finally
                        {
                            // Runs after a query, after the disabled branch and after a failure,
                            // so IsQuery is false whenever a tick has ended.
                            epgu.IsQuery = false;
                        }
                    });

                    #endregion

                }

                catch (Exception e)
                {
                    const string message = "Ошибка запуска автозапросов РПГУ!";
                    // State is set before serializing, so the serialized length used for the cut
                    // below already includes the state text.
                    epguStatistics.State = message;
                    string error = Helper.GetFullMessage(e);
                    string serialized = Helper.Serialize(epguStatistics);
                    // The error text is cut so that it fits in maxLength together with the rest of
                    // the serialized statistics. For example, with maxLength 4000 and 1000
                    // characters already serialized, at most 3000 characters of the error are
                    // kept.
                    epguStatistics.Error = (error.Length > maxLength-serialized.Length) ? error.Substring(0, maxLength - serialized.Length) : error;
                    // The statistics are serialized again, now with Error filled in, and stored
                    // under the EPGU state key. The event log entry gets the untrimmed message.
                    Helper.WriteTextToBase(Helper.Serialize(epguStatistics), IS.GTNExpert.Core.Data.Consts.WindowsGTNExpertServiceStateConst.EPGU, eventLog1, $"StartGetResponseEPGU: {Helper.GetFullMessage(e)}");
                }
            }

            /// <summary>
            /// Запросы с РПГУ
            /// </summary>
            /// <param name="uow">UnitOfWork</param>
            public void QueryEPGU(UnitOfWork uow)
            {
                // These are the totals for this run. count adds up the values returned by
                // FindClaim. countError is passed by reference, and its final value goes into the
                // status text.
                int countError = 0;
                int count = 0;
                try
                {
                    // DownloadConfig runs before the endpoint address and the claim-type options
                    // are read.
                    DownloadConfig();
                    RegionOption option = new RegionOptionDAO(uow).Get(IS.GTNExpert.Core.Data.Consts.RegionOptionConst.UrlConnectEPGU);
                    // The client takes its binding from the endpoint configuration named by
                    // _nameEndPointEPGU but its address from the UrlConnectEPGU region option, so
                    // the address can be changed in the database.
                    var serviceSoap = new PguSendService50Client(_nameEndPointEPGU, option.ValueData);

                    // The previous run's error is cleared, and the "in progress" state and start
                    // time are stored before any network call. A request that hangs therefore
                    // shows up as still running.
                    epguStatistics.Error = null;
                    epguStatistics.State = "Идёт выполнение запроса...";
                    epguStatistics.LastDate = DateTime.Now;

                    Helper.WriteTextToBase(Helper.Serialize(epguStatistics), IS.GTNExpert.Core.Data.Consts.WindowsGTNExpertServiceStateConst.EPGU, eventLog1);

                    // TotalCount counts runs: it grows by one per call, however many claim types
                    // are queried.
                    epguStatistics.TotalCount += 1;
                    // Claim ids returned by the service collect in this list, which is passed by
                    // reference to every FindClaim call.
                    List<long> list = new List<long>();

                    RegionOption configCarRegistrationMain = CarRegistrationMain;
                    RegionOption configCarRegistrationEdit = CarRegistrationEdit;
                    RegionOption configCarDeregistration = CarDeregistration;
                    RegionOption configCarDeregistrationWithWriteOff = CarDeregistrationWithWriteOff;
                    RegionOption configCarTransit = CarTransit;
                    RegionOption configCarRegistrationUsedDuplicate = CarRegistrationUsedDuplicate;
                    RegionOption configCertificateIssue = CertificateIssue;
                    RegionOption configCertificateIssueChange = CertificateIssueChange;

                    // Each option value is itself the claim-type code sent to FindClaim, and "0"
                    // switches that type off. For example, if only the main registration and
                    // certificate issue options differ from "0", types holds those two codes and
                    // FindClaim is called twice. Equal values in two options lead to two calls
                    // with the same code.
                    List<string> types = new List<string>();

                    if (configCarRegistrationMain.ValueData != "0")
                    {
                        types.Add(configCarRegistrationMain.ValueData);
                    }
                    if (configCarRegistrationEdit.ValueData != "0")
                    {
                        types.Add(configCarRegistrationEdit.ValueData);
                    }
                    if (configCarDeregistration.ValueData != "0")
                    {
                        types.Add(configCarDeregistration.ValueData);
                    }
                    if (configCarDeregistrationWithWriteOff.ValueData != "0")
                    {
                        types.Add(configCarDeregistrationWithWriteOff.ValueData);
                    }
                    if (configCarTransit.ValueData != "0")
                    {
                        types.Add(configCarTransit.ValueData);
                    }
                    if (configCarRegistrationUsedDuplicate.ValueData != "0")
                    {
                        types.Add(configCarRegistrationUsedDuplicate.ValueData);
                    }
                    if (configCertificateIssue.ValueData != "0")
                    {
                        types.Add(configCertificateIssue.ValueData);
                    }
                    if (configCertificateIssueChange.ValueData != "0")
                    {
                        types.Add(configCertificateIssueChange.ValueData);
                    }

                    // error, countError and list are declared once and passed by reference to
                    // every FindClaim call. Each pass therefore starts with whatever the previous
                    // call left in them, and nothing in this loop clears them between types.
                    string error = null;
                    foreach (var type in types)
                    {
                        count += serviceSoap.FindClaim(ref countError, ref error, ref list, type, false);

                        // A non-blank error text from the service becomes a notification for the
                        // inspectorate with Code 0. The notification is written through a fresh
                        // unit of work on the server connection.
                        if (!string.IsNullOrWhiteSpace(error))
                        {
                            using (UnitOfWork unitOfWork = new UnitOfWork(ConnectionConsts.ConnectionStringServer))
                            {
                                // If no inspectorate has Code 0, FirstOrDefault yields null,
                                // reading Id throws, and the whole run ends in the catch below.
                                long inspectionAutoId = unitOfWork.DbSet<Inspectorate>().Where(x => x.Code == 0).FirstOrDefault().Id;

                                new NotificationDAO(unitOfWork).AddNotificationForInspectorate(inspectionAutoId, error,
                                    IS.GTNExpert.Platform.Core.Data.Consts.NotificationTypeConst.NotificationImportant,
                                    IS.GTNExpert.Platform.Core.Data.Consts.NotificationTypeForGroupingConst.EPGU, true,
                                    1, true);
                            }
                        }

                        // countError is added to EPGUError after every claim type, not once per
                        // run.
                        epguStatistics.EPGUError += countError;

                        // && binds tighter than ||, so the test is (certificate issue option set
                        // and equal) or (certificate change option set and equal). Every other
                        // type goes to the registration check.
                        if (configCertificateIssue != null && type == configCertificateIssue.ValueData
                            || (configCertificateIssueChange != null && type == configCertificateIssueChange.ValueData))
                        {
                            CheckCertificateEPGU(list);
                        }
                        else
                        {
                            CheckRegistrationEPGU(list);
                        }
                    }

                    // The figure added is the sum of the FindClaim results for all types queried
                    // in this run.
                    epguStatistics.ProceduraOneEPGU += count;

                    // For count 5 and countError 2, the status reads "Получено 5 заявлений.
                    // Непринятых заявлений 2.". With countError 0, the second sentence is left
                    // out.
                    new Thread(delegate ()
                    {
                        Helper.WriteStatusToBase(
                            $"Получено {count} заявлений." + (countError != 0 ? $" Непринятых заявлений {countError}." : ""), OptionManager.PeriodQueryEPGU, epguStatistics, eventLog1);
                    }).Start();


                    // The client is closed here, after all types and checks have finished without
                    // an exception.
                    serviceSoap.Close();
                }

                catch (Exception e)
                {
                    const string message = "Ошибка.";
                    string error = "StartGetResponseEPGU_autoEPGUStatus: " + Helper.GetFullMessage(e);
                    // TotalErrorCount counts failed runs, alongside TotalCount's count of started
                    // runs.
                    epguStatistics.TotalErrorCount += 1;
                    // The failure is classified by substrings of the message text: a 404 text and
                    // a timeout text each get their own hint, and anything else gets the generic
                    // message. In every case the full text is passed as the detail.
                    if (error.Contains("ошибку: (404) Не найден"))
                    {
                        new Thread(delegate ()
                        {
                            Helper.WriteStatusToBase("Ошибка сервер не найден. Проверьте адрес сервера.", OptionManager.PeriodQueryEPGU, epguStatistics, eventLog1, error);
                        }).Start();
                    }
                    else if (error.Contains("Время ожидания операции истекло"))
                    {
                        new Thread(delegate ()
                        {
                            Helper.WriteStatusToBase("Ошибка. Проверьте доступность сервера.", OptionManager.PeriodQueryEPGU, epguStatistics, eventLog1, error);
                        }).Start();
                    }
                    else
                    {
                        new Thread(delegate ()
                        {
                            Helper.WriteStatusToBase(message, OptionManager.PeriodQueryEPGU, epguStatistics, eventLog1, error);
                        }).Start();
                    }

                    string messageText = $"Ошибка при запросе заявлений с ЕПГУ: {error}";
                    // Notifications are limited to one per identical text per hour. For example,
                    // an error at 10:00 notifies the admins; the same text at 10:30 finds that
                    // notification and is skipped; at 11:05 it notifies again. The whole text is
                    // compared, so any change in the exception message counts as new.
                    var date = DateTime.Now.AddHours(-1);

                    if (uow.DbSet<Notification>().Where(x => x.CreationDate >= date && x.Text == messageText).ToList()
                        .Count == 0)
                    {
                        // Each inspector returned by GetPguAdmin gets a separate notification in
                        // their own inspectorate, through the caller's unit of work.
                        var list = new InspectorDAO(uow).GetPguAdmin();
                        foreach (var inspector in list)
                        {
                            new NotificationDAO(uow)
                                .AddNotification(inspector.Inspectorate_Id, messageText, IS.GTNExpert.Platform.Core.Data.Consts.NotificationTypeConst.NotificationImportant, IS.GTNExpert.Platform.Core.Data.Consts.NotificationTypeForGroupingConst.EPGU, DateTime.Now, inspector.Id);
                        }
                    }
                }
            }


            /// <summary>
            /// Проверка зарегистрированных ТС с ЕПГУ по числу ТС
            /// </summary>
            /// <param name="listClaim"></param>
            public void CheckRegistrationEPGU(List<long> listClaim)
            {
                // The try wraps the whole loop, so an exception for one claim stops all remaining
                // ids and writes a single event log entry.
                try
                {
                    foreach (long claim in listClaim)
                    {
                        // Each claim gets its own unit of work on the server connection. The
                        // stealing checks below open separate units of work of their own.
                        using (UnitOfWork unitOfWork = new UnitOfWork(ConnectionConsts.ConnectionStringServer))
                        {
                            var item = new EPGUCarRegistrationStatementDAO(unitOfWork).GetById(claim);
                            // The auto-inspector is resolved again for every claim from the
                            // InspectorateAutoId option, and "0" means none. Current.Inspector and
                            // Current.Inspectorate are set before any check is called.
                            if (InspectorateAutoId.ValueData != "0")
                            {
                                Current.Inspector = new InspectorDAO(unitOfWork).GetById(Convert.ToInt64(InspectorateAutoId.ValueData));
                            }
                            else
                            {
                                Current.Inspector = null;
                            }

                            // A null inspector, whether from "0" or from the lookup, stops the
                            // loop with an ApplicationException that names the option value.
                            if (Current.Inspector == null)
                            {
                                throw new ApplicationException($"Не найден авто-инспектор с ID: {InspectorateAutoId.ValueData}.");
                            }
                            Current.Inspectorate = Current.Inspector.Inspectorate;
                            if (Current.Inspectorate == null)
                            {
                                throw new ApplicationException($"Не найдена авто-инспекция с ID: {InspectorateAutoId.ValueData}.");
                            }
                            // The checks run in this order for every claim. StealingRequest and
                            // StealingPsmRequest log their own failures instead of throwing.
                            StealingRequest(item);
                            StealingPsmRequest(item);
                            StealingSvrRequest(item);
                            RegistrationRequest(item);
                            USMTRequest(item);
                            bool fieldsMissing = false;
                            // Because && binds tighter than ||, this has two alternatives. One is
                            // a physical person of group 2 with a 12-character INN and a
                            // 15-character OGRN. The other is a legal entity with a 10-character
                            // INN and a 13-character OGRN. The lengths count characters, not
                            // digits.
                            if (item.IsPhysical && item.PhysicalPersonGroup == 2 &&
                                item.PhysicalInn != null && item.PhysicalInn.Length == 12 &&
                                item.PhysicalOgrn != null && item.PhysicalOgrn.Length == 15 ||
                                !item.IsPhysical && item.JuridicalInn != null && item.JuridicalInn.Length == 10 &&
                                item.JuridicalOgrn != null && item.JuridicalOgrn.Length == 13)
                            {
                                FNSRequest(item);
                            }
                            else if (!item.IsPhysical || item.PhysicalPersonGroup == 2)
                            {
                                fieldsMissing = true;
                            }
                            if (fieldsMissing)
                            {
                                // Each problem adds one line. For example, a legal entity with INN
                                // "1234567890" and a null OGRN gets only "Не заполнен ОГРН,".
                                string otv = "";
                                if (item.IsPhysical)
                                {
                                    if (item.PhysicalInn == null)
                                        otv += "Не заполнен ИНН," + Environment.NewLine;
                                    if (item.PhysicalInn != null && item.PhysicalInn.Length != 12)
                                        otv += "ИНН должен иметь длину 12 цифр," + Environment.NewLine;
                                    if (item.PhysicalOgrn == null)
                                        otv += "Не заполнен ОГРН," + Environment.NewLine;
                                    if (item.PhysicalOgrn != null && item.PhysicalOgrn.Length != 15)
                                        otv += "ОГРН должен иметь длину 15 цифр," + Environment.NewLine;
                                }
                                else
                                {
                                    if (item.JuridicalInn == null)
                                        otv += "Не заполнен ИНН," + Environment.NewLine;
                                    if (item.JuridicalInn != null && item.JuridicalInn.Length != 10)
                                        otv += "ИНН должен иметь длину 10 цифр," + Environment.NewLine;
                                    if (item.JuridicalOgrn == null)
                                        otv += "Не заполнен ОГРН," + Environment.NewLine;
                                    if (item.JuridicalOgrn != null && item.JuridicalOgrn.Length != 13)
                                        otv += "ОГРН должен иметь длину 13 цифр," + Environment.NewLine;
                                }

                                // The header and the problem lines are wrapped in line breaks. The
                                // stored text is "Ошибка" followed directly by this, with no
                                // separator.
                                otv = "Пожалуйста заполните необходимые поля для запроса ЕГРЮЛ/ЕГРИП: " + Environment.NewLine +
                                      otv + Environment.NewLine;
                                // Without a PguId the message is built but not stored.
                                if (item.PguId != null)
                                {
                                    EPGUCarRegistrationStatement recordCarRegistration =
                                        new EPGUCarRegistrationStatementDAO(unitOfWork).GetByPguId(item.PguId);
                                    recordCarRegistration.RequestResultFNS = "Ошибка" + otv;
                                    // Code 3 together with the message marks the FNS request as
                                    // not made.
                                    recordCarRegistration.RequestStatusCodeFNS = 3;
                                    unitOfWork.SaveChangesWithoutCheck();
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // All failures in the loop end here with the CheckRegistrationEPGU prefix,
                    // under the EPGU event category.
                    eventLog1.WriteEntry("CheckRegistrationEPGU: " + Helper.GetFullMessage(ex), EventLogEntryType.Error, IS.GTNExpert.Core.Data.Consts.WindowsGTNExpertServiceStateConst.EPGU);
                }
            }

            #region Проверка автомобиля на угон

            /// <summary>
            /// Проверка автомобиля на угон
            /// </summary>
            /// <param name="car">Заявление</param>
            private void StealingRequest(EPGUCarRegistrationStatement car)
            {
                // The outer catch covers building the search view and running the checker. The
                // inner try below covers only saving the result, and each logs with its own
                // prefix.
                try
                {
                    CarView wrapper = new CarView();
                    wrapper.EngineNumber = car.EngineNumber;
                    wrapper.MainAxleNumber = car.MainAxleNumber;
                    wrapper.OtherAxleNumbers = car.OtherAxleNumbers;
                    wrapper.WorkNumber = car.WorkNumber;
                    wrapper.TransmissionNumber = car.TransmissionNumber;
                    wrapper.DiscardPsmSerie = car.PsmSerie;
                    // A PSM number that is not an Int32 leaves DiscardPsmNumber unset while the
                    // series is still copied. The SVR number below is handled the same way.
                    if (Int32.TryParse(car.PsmNumber, out int psmNumber)) wrapper.DiscardPsmNumber = psmNumber;
                    wrapper.DiscardSvrSerie = car.SvrSerie;
                    if (Int32.TryParse(car.SvrNumber, out int svrNumber)) wrapper.DiscardSvrNumber = svrNumber;

                    string grz = car.Grz;

                    // Only a plate written without spaces is split here, and only when it is 8 or 9
                    // characters long: characters 0–3 as the number and 4–5 as the series; the
                    // region code after them is not searched.
                    if (grz != null && grz.IndexOf(" ") == -1)
                    {
                        ///Если все-таки регистрационный знак записан вместе
                        if (grz.Length == 8 ||
                            grz.Length == 9)
                        {
                            // For "0123AB77", "0123" gives 123 and the series is "AB". If the
                            // first four characters are not a number, GrzNumber stays unset but
                            // GrzSerie is still set. Lengths 8 and 9 keep Substring(4, 2) in
                            // range.
                            if (Int32.TryParse(grz.Substring(0, 4), out int grzNumber)) wrapper.GrzNumber = grzNumber;
                            wrapper.GrzSerie = grz.Substring(4, 2);
                        }
                    }


                    using (UnitOfWork unitOfWork = new UnitOfWork(ConnectionConsts.ConnectionStringServer))
                    {
                        // Before the search, the record found by PguId is marked with code 1 and
                        // saved at once. car is then replaced by that record, so the comparisons
                        // below read the saved values rather than those of the object passed in.
                        if (car.PguId != null)
                        {
                            EPGUCarRegistrationStatement recordCarRegistration =
                                new EPGUCarRegistrationStatementDAO(unitOfWork).GetByPguId(car.PguId);
                            recordCarRegistration.RequestResultStealing = "Запрос принят в обработку";
                            recordCarRegistration.RequestStatusCodeStealing = 1;
                            unitOfWork.SaveChangesWithoutCheck();
                            car = recordCarRegistration;
                        }

                        bool? isFound = null;
                        long? stealingId = null;

                        IS.GTNExpert.UI.Stealing.Infrastructure.StealingCarChecker stealingCarChecker =
                            new IS.GTNExpert.UI.Stealing.Infrastructure.StealingCarChecker();
                        // Only the first result and its first stealing entry supply the id. With
                        // no entry, stealingId stays null.
                        stealingCarChecker.CheckCar(wrapper);
                        isFound = stealingCarChecker.ShowStealingIfFound(false);
                        var carInfo = stealingCarChecker.resultList.FirstOrDefault();
                        Stealing stealingOne = null;
                        if (carInfo != null)
                            stealingOne = carInfo.StealingList.FirstOrDefault();

                        if (stealingOne != null) stealingId = stealingOne.Id;

                        try
                        {
                            // When stealingId is null, its ToString gives an empty string, so the
                            // stored text then ends with "#".
                            if (isFound == false)
                            {
                                // The record is written only when the row as saved above holds
                                // another text or code.
                                if (car.PguId != null && (car.RequestResultStealing !=
                                                          "Машина найдена в реестре угона#" + stealingId.ToString() ||
                                                          car.RequestStatusCodeStealing != 3))
                                {
                                    EPGUCarRegistrationStatement recordCarRegistration =
                                        new EPGUCarRegistrationStatementDAO(unitOfWork).GetByPguId(car.PguId);
                                    recordCarRegistration.RequestResultStealing =
                                        "Машина найдена в реестре угона#" + stealingId.ToString();
                                    recordCarRegistration.RequestStatusCodeStealing = 3;
                                    unitOfWork.SaveChangesWithoutCheck();
                                }
                            }
                            else
                            {
                                // The record is reloaded by PguId in the same unit of work and
                                // rewritten only when its text or code differs from the code 2
                                // outcome.
                                if (car.PguId != null && (car.RequestResultStealing != "Машина отсутствует в реестре угона" ||
                                                          car.RequestStatusCodeStealing != 2))
                                {
                                    EPGUCarRegistrationStatement recordCarRegistration =
                                        new EPGUCarRegistrationStatementDAO(unitOfWork).GetByPguId(car.PguId);
                                    recordCarRegistration.RequestResultStealing = "Машина отсутствует в реестре угона";
                                    recordCarRegistration.RequestStatusCodeStealing = 2;
                                    unitOfWork.SaveChangesWithoutCheck();
                                }

                            }
                        }
                        catch (Exception es)
                        {
                            // A failure to save the outcome is logged with its own prefix, so it
                            // can be told apart from a failure of the search itself.
                            eventLog1.WriteEntry("StealingRequestTry: " + Helper.GetFullMessage(es),
                                EventLogEntryType.Error, IS.GTNExpert.Core.Data.Consts.WindowsGTNExpertServiceStateConst.EPGU);
                        }
                    }
                }
                catch (Exception ex)
                {
                    eventLog1.WriteEntry("StealingRequest: " + Helper.GetFullMessage(ex), EventLogEntryType.Error, IS.GTNExpert.Core.Data.Consts.WindowsGTNExpertServiceStateConst.EPGU);
                }
            }

            #endregion


            #region Проверка ПСМ на угон

            /// <summary>
            /// Проверка ПСМ на угон
            /// </summary>
            /// <param name="car">Заявление</param>
            private void StealingPsmRequest(EPGUCarRegistrationStatement car)
            {
                // Follows the same pattern as StealingRequest: mark code 1, run the check, then
                // store code 2 or 3. Only the PSM series and number are searched, through the
                // special-document checker.
                try
                {

                    CarView view = new CarView();
                    // A number that does not parse as an Int32 leaves DiscardPsmNumber unset, but
                    // the series is still set.
                    if (Int32.TryParse(car.PsmNumber, out int psmNumber))
                        view.DiscardPsmNumber = psmNumber;
                    view.DiscardPsmSerie = car.PsmSerie;

                    using (UnitOfWork unitOfWork = new UnitOfWork(ConnectionConsts.ConnectionStringServer))
                    {
                        // Marking code 1 and reloading the record means the later comparisons use
                        // the values saved here.
                        if (car.PguId != null)
                        {
                            EPGUCarRegistrationStatement recordCarRegistration =
                                new EPGUCarRegistrationStatementDAO(unitOfWork).GetByPguId(car.PguId);
                            recordCarRegistration.RequestResultStealingPsm = "Запрос принят в обработку";
                            recordCarRegistration.RequestStatusCodeStealingPsm = 1;
                            unitOfWork.SaveChangesWithoutCheck();
                            car = recordCarRegistration;
                        }

                        bool? isFound = null;
                        long? stealingId = null;

                        IS.GTNExpert.UI.Stealing.Infrastructure.StealingSpecialDocumentChecker stealingSpecialDocumentChecker = new IS.GTNExpert.UI.Stealing.Infrastructure.StealingSpecialDocumentChecker();
                        isFound = stealingSpecialDocumentChecker
                            .CheckDocuments(view, false);

                        // The first special-document entry supplies the id; with none, stealingId
                        // stays null.
                        var stealingOnePsm = stealingSpecialDocumentChecker.StealingSpecialDocumentList.FirstOrDefault();

                        if (stealingOnePsm != null) stealingId = stealingOnePsm.Id;

                        try
                        {
                            if (isFound == false)
                            {
                                // A null stealingId makes the stored text end with "#", because
                                // the null's ToString is an empty string.
                                if (car.PguId != null && (car.RequestResultStealingPsm !=
                                                          "ПСМ найден в реестре похищенной спецпродукции#" + stealingId.ToString() ||
                                                          car.RequestStatusCodeStealingPsm != 3))
                                {
                                    EPGUCarRegistrationStatement recordCarRegistration =
                                        new EPGUCarRegistrationStatementDAO(unitOfWork).GetByPguId(car.PguId);
                                    recordCarRegistration.RequestResultStealingPsm =
                                        "ПСМ найден в реестре похищенной спецпродукции#" + stealingId.ToString();
                                    recordCarRegistration.RequestStatusCodeStealingPsm = 3;
                                    unitOfWork.SaveChangesWithoutCheck();
                                }
                            }
                            else
                            {
                                // The record is rewritten only when its PSM text or code differs
                                // from the code 2 outcome.
                                if (car.PguId != null && (car.RequestResultStealingPsm != "ПСМ отсутствует в реестре похищенной спецпродукции" ||
                                                          car.RequestStatusCodeStealingPsm != 2))
                                {
                                    EPGUCarRegistrationStatement recordCarRegistration =
                                        new EPGUCarRegistrationStatementDAO(unitOfWork).GetByPguId(car.PguId);
                                    recordCarRegistration.RequestResultStealingPsm = "ПСМ отсутствует в реестре похищенной спецпродукции";
                                    recordCarRegistration.RequestStatusCodeStealingPsm = 2;
                                    unitOfWork.SaveChangesWithoutCheck();
                                }

                            }
                        }
                        catch (Exception es)
                        {
                            // Save failures are logged under this prefix; search failures fall
                            // through to the outer catch.
                            eventLog1.WriteEntry("StealingPsmRequestTry: " + Helper.GetFullMessage(es),
                                EventLogEntryType.Error, IS.GTNExpert.Core.Data.Consts.WindowsGTNExpertServiceStateConst.EPGU);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // This catches failures in building the view or running the checker, so the
                    // registration loop in CheckRegistrationEPGU goes on.
                    eventLog1.WriteEntry("StealingPsmRequest: " + Helper.GetFullMessage(ex), EventLogEntryType.Error, IS.GTNExpert.Core.Data.Consts.WindowsGTNExpertServiceStateConst.EPGU);
                }
            }

            #endregion
        }

    }
}
