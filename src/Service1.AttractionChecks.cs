/*
 * Scans every inspectorate for attractions whose checkup, registration, placement or certificate
 * dates have passed or are near, or whose suspension has lasted long, and posts one notification
 * per owner. CheckAttraction reads seven region options once per pass. For each inspectorate it
 * calls SendAttractionCheckNotificationForInspectorate once per enabled option, passing the option
 * id as the check kind. That method queries the attraction view by the matching date, groups the
 * rows by owner and adds a notification listing each attraction. It then writes a per-inspectorate
 * summary to a log file and the Windows event log. The file also holds three status-writing
 * helpers, a matching delegate type and data classes that describe booked appointment slots.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Collections;
using System.ServiceProcess;
using System.Diagnostics;
using IS.GTNExpert.DAL.Common;
using IS.GTNExpert.DAL.Attraction;
using IS.GTNExpert.BLL.EPGU;
using IS.GTNExpert.Core.Data;
using IS.GTNExpert.Core.Data.Consts;
using IS.GTNExpert.Platform.Common;
using IS.GTNExpert.Platform.Core.Data;
using IS.GTNExpert.Platform.Core.Data.Consts;
using IS.GTNExpert.Platform.DAL.Common;
using Hangfire;
using Hangfire.Storage.SQLite;

namespace GTNExpertService
{
    public partial class Service1 : ServiceBase
    {
        private partial class Logger
        {
            /// <summary>
            /// Runs one full pass over every inspectorate; the flag is raised for the pass and
            /// cleared at the end, also after an error.
            /// </summary>
            private void CheckAttraction(object state)
            {
                _checkAttractionInProcess = true;
                try
                {
                // This unit of work only loads the inspectorates and the options; each check below
                // opens its own.
                using (UnitOfWork unitOfWork = new UnitOfWork(false))
                {
                    var inspectorates = new InspectorateDAO(unitOfWork).GetAll();
                    var regionOptionDao = new RegionOptionDAO(unitOfWork);
                    // An option counts as enabled only when its ValueData equals "1". The same ids
                    // are passed on as the check kind, so they must match the cases in both
                    // switches of SendAttractionCheckNotificationForInspectorate.
                    var checkCheckupExpired = regionOptionDao.Get(320).ValueData == "1";
                    var checkRegistrationExpired = regionOptionDao.Get(354).ValueData == "1";
                    var checkPlacementExpired = regionOptionDao.Get(355).ValueData == "1";
                    var checkCertificateExpired = regionOptionDao.Get(356).ValueData == "1";
                    var checkLongSuspension = regionOptionDao.Get(357).ValueData == "1";
                    var checkCheckupExpiring = regionOptionDao.Get(391).ValueData == "1";
                    var checkRegistrationExpiring = regionOptionDao.Get(392).ValueData == "1";
                    // The options are read once before the loop, so every inspectorate in a pass
                    // uses the same settings, while DateTime.Now is taken fresh for each call.
                    foreach (Inspectorate inspectorate in inspectorates)
                    {
                        if (checkCheckupExpired)
                        {
                            SendAttractionCheckNotificationForInspectorate(320, DateTime.Now, "Истёк срок", "с просроченным сроком", inspectorate);
                        }
                        // The two expiring kinds, 391 and 392, pass text saying the term ends in a
                        // month. The expired kinds pass text saying the term has passed. This text
                        // feeds both the notification header and the summary.
                        if (checkCheckupExpiring)
                        {
                            SendAttractionCheckNotificationForInspectorate(391, DateTime.Now, "Через месяц истекает срок", "с истекающим сроком", inspectorate);
                        }
                        if (checkRegistrationExpired)
                        {
                            SendAttractionCheckNotificationForInspectorate(354, DateTime.Now, "Истёк срок", "с просроченным сроком", inspectorate);
                        }
                        if (checkRegistrationExpiring)
                        {
                            SendAttractionCheckNotificationForInspectorate(392, DateTime.Now, "Через месяц истекает срок", "с истекающим сроком", inspectorate);
                        }
                        if (checkPlacementExpired)
                        {
                            SendAttractionCheckNotificationForInspectorate(355, DateTime.Now, "Истёк срок", "с просроченным сроком", inspectorate);
                        }
                        if (checkCertificateExpired)
                        {
                            SendAttractionCheckNotificationForInspectorate(356, DateTime.Now, "Истёк срок", "с просроченным сроком", inspectorate);
                        }
                        if (checkLongSuspension)
                        {
                            SendAttractionCheckNotificationForInspectorate(357, DateTime.Now, "Истёк срок", "с просроченным сроком", inspectorate);
                        }
                    }
                }
                }
                catch (Exception ex)
                {
                    // Reached only for failures outside a check's own handler, such as loading
                    // inspectorates or options, or an error thrown from inside that handler. The
                    // remaining inspectorates are skipped for this pass. The log append is retried
                    // until TryAppendLine reports success, and then the same text goes to the
                    // event log with the AttractionTO event id.
                    string text = Helper.GetFullMessage(ex);
                    while (!Helper.TryAppendLine(OptionManager.LogPath("CheckAttraction_LOGS"), text));
                    eventLog1.WriteEntry(text, EventLogEntryType.Error, WindowsGTNExpertServiceStateConst.AttractionTO);
                }
                finally
                {
                    _checkAttractionInProcess = false;
                }
            }

            /// <summary>
            /// Runs one check kind for one inspectorate. optionType selects both the query and the
            /// date printed for each attraction, checkDate is the reference date, eventStr starts
            /// each notification header and eventInfoStr goes into the summary.
            /// </summary>
            private void SendAttractionCheckNotificationForInspectorate(long optionType, DateTime checkDate, string eventStr, string eventInfoStr, Inspectorate inspectorate)
            {
                // The try covers the whole check, so an error ends only this kind for this
                // inspectorate, and the remaining kinds and inspectorates still run.
                try
                {
                    using (UnitOfWork unitOfWork = new UnitOfWork(false))
                    {
                        IEnumerable<IGrouping<Tuple<object, object>, AttractionView>> data = null;
                        string name = null;
                        var dao = new AttractionViewDAO(unitOfWork);
                        switch (optionType)
                        {
                            case 320:
                                // Rows are grouped by owner id and name. Tuple compares its items
                                // with Equals, so rows with equal boxed ids and equal names fall
                                // into one group, and the same id under a different name forms a
                                // separate group.
                                data = dao.GetByTechnicalEndCheckupDate(inspectorate.Id, checkDate).GroupBy(x => new Tuple<object, object>(x.Person_Id, x.PersonName));
                                name = "действия ТО";
                                break;
                            case 391:
                                // The expiring check passes the date one month ahead together with
                                // the current date, matching its text that the term ends in a
                                // month.
                                data = dao.GetByTechnicalEndCheckupDate(inspectorate.Id, checkDate.AddMonths(1), checkDate).GroupBy(x => new Tuple<object, object>(x.Person_Id, x.PersonName));
                                name = "действия ТО";
                                break;
                            case 354:
                                data = dao.GetByDateEndRegistration(inspectorate.Id, checkDate).GroupBy(x => new Tuple<object, object>(x.Person_Id, x.PersonName));
                                name = "права пользования";
                                break;
                            case 392:
                                data = dao.GetByDateEndRegistration(inspectorate.Id, checkDate.AddMonths(1), checkDate).GroupBy(x => new Tuple<object, object>(x.Person_Id, x.PersonName));
                                name = "права пользования";
                                break;
                            case 355:
                                data = dao.GetByDateEndPlacement(inspectorate.Id, checkDate).GroupBy(x => new Tuple<object, object>(x.Person_Id, x.PersonName));
                                name = "размещения";
                                break;
                            case 356:
                                data = dao.GetByDateEndCurrentCertificate(inspectorate.Id, checkDate).GroupBy(x => new Tuple<object, object>(x.Person_Id, x.PersonName));
                                name = "действия сертификата";
                                break;
                            case 357:
                                // The cutoff is a year back, so only suspensions that have
                                // lasted more than a year are selected, as the message text says.
                                data = dao.GetByDateSuspension(inspectorate.Id, checkDate.AddYears(-1)).GroupBy(x => new Tuple<object, object>(x.Person_Id, x.PersonName));
                                name = "приостановки (приостановление более года)";
                                break;
                        }

                        // Each group yields one notification for the inspectorate, so an owner
                        // with five matching attractions gets a single message with five
                        // attraction lines.
                        foreach (var ownerAttractions in data)
                        {
                            // Example: for option 320 with eventStr "Истёк срок" and owner name N,
                            // the header reads "Истёк срок действия ТО аттракционов у владельца
                            // N:" followed by a line break.
                            string text = string.Format("{2} {1} аттракционов у владельца {0}:" + Environment.NewLine, ownerAttractions.Key.Item2, name, eventStr);
                            foreach (var attraction in ownerAttractions)
                            {

                                // Each attraction starts a new line with its type, mark, work
                                // number and AttractionGrz. One date follows, chosen by optionType
                                // and printed as dd.MM.yyyy. The expiring kinds print the same
                                // date field as the matching expired kinds.
                                text += Environment.NewLine + (string.Format("Тип {0}, название {1}, заводской номер {2}, ГРЗ {3}, ", attraction.AttractionType, attraction.AttractionMark, attraction.WorkNumber, attraction.AttractionGrz));
                                switch (optionType)
                                {
                                    case 320:
                                    case 391:
                                        text += string.Format("дата следующего ТО {0:dd.MM.yyyy}", attraction.TechnicalEndCheckupDate);
                                        break;
                                    case 354:
                                    case 392:
                                        text += string.Format("дата окончания права пользования {0:dd.MM.yyyy}", attraction.DateEndRegistration);
                                        break;
                                    case 355:
                                        text += string.Format("дата окончания размещения {0:dd.MM.yyyy}", attraction.DateEndPlacement);
                                        break;
                                    case 356:
                                        text += string.Format("дата окончания действия сертификата {0:dd.MM.yyyy}", attraction.CurrentCertificateEndDate);
                                        break;
                                    case 357:
                                        text += string.Format("дата приостановки {0:dd.MM.yyyy}", attraction.DateSuspension);
                                        break;
                                }
                            }

                            // The notification is written through the same unit of work as the
                            // query, once per owner and before the summary is logged.
                            new NotificationDAO(unitOfWork).AddNotificationForInspectorate(inspectorate.Id, text, NotificationTypeConst.NotificationInformation, 
                                NotificationTypeForGroupingConst.Other, true);
                        }

                        // The summary counts owners, not attractions, because data.Count() is the
                        // number of groups. For example, three owners found with eventInfoStr "с
                        // просроченным сроком" give a count of 3. It is written even when nothing
                        // matched, with a count of 0.
                        string summary =
                            string.Format("Для инспекции {0} найдено {1} владельцев аттракционов {3} {2}", inspectorate.Name,
                                data.Count(), name, eventInfoStr);
                        while (!Helper.TryAppendLine(OptionManager.LogPath("CheckAttraction_LOGS"), summary));
                        eventLog1.WriteEntry(summary, EventLogEntryType.Information, WindowsGTNExpertServiceStateConst.AttractionTO);
                    }
                }
                catch (Exception allExc)
                {
                    string errorText;
                    // A fresh unit of work looks up the option type's name for the error text. If
                    // that lookup throws, the exception leaves this method and reaches the handler
                    // in CheckAttraction.
                    using (UnitOfWork unitOfWork = new UnitOfWork(false))
                        errorText = $"ОШИБКА {new OptionTypeDAO(unitOfWork).GetById(optionType).Name}: {Helper.GetFullMessage(allExc)}";
                    while (!Helper.TryAppendLine(OptionManager.LogPath("CheckAttraction_LOGS"), errorText));
                    eventLog1.WriteEntry(errorText, EventLogEntryType.Error, WindowsGTNExpertServiceStateConst.AttractionTO);
                }
            }

            /// <summary>
            /// A void, parameterless delegate whose signature matches the three status methods
            /// below.
            /// </summary>
            private delegate void MyDelegateForTimer();

            /// <summary>
            /// Records the received-answer text with the SMEV3 status request period and its
            /// statistics object through Helper.WriteStatusToBase.
            /// </summary>
            private void SendStatusRequestDelegate()
            {
                Helper.WriteStatusToBase("Получен ответ.", OptionManager.PeriodQuerySMEV3StatusRequest, smev3StatusRequestStatistics, eventLog1);
            }

            /// <summary>
            /// Same as the method above, but with the no-answer text and the period for empty SMEV3
            /// status requests.
            /// </summary>
            private void NoSendStatusRequestDelegate()
            {
                Helper.WriteStatusToBase("Нет ответа.", OptionManager.PeriodQueryEmptySMEV3StatusRequest, smev3StatusRequestStatistics, eventLog1);
            }

            private void GisGmpChargesDelegate()
            {
                // Unlike the two SMEV3 methods, this one multiplies its period option by 60 before
                // passing it.
                Helper.WriteStatusToBase("Нет начислений для отправки.", OptionManager.PeriodQueryGisGmpCharges * 60, gisgmpChargesStatistics,
                    eventLog1);
            }

            /// <summary>
            /// Holds the occupied slots as a non-generic Array, so its elements are not typed as
            /// OccupiedSlot and a reader has to cast them.
            /// </summary>
            public class OccupiedSlots
            {
                /// <summary>
                /// Занятые слоты
                /// </summary>
                public Array OccupiedSlot { get; set; }
            }

            /// <summary>
            /// One booking record. createdAt is kept as a string, unlike Slot.start, which is a
            /// long, so these classes do no date parsing.
            /// </summary>
            public class OccupiedSlot
            {
                /// <summary>
                /// Идентификатор записи слота на прием
                /// </summary>
                public Guid id { get; set; }

                /// <summary>
                /// Статус записи слота на прием
                /// booked | confirmed | reserved | sent | success | error
                /// </summary>
                public string status { get; set; }

                /// <summary>
                /// Дата и время создания записи слота на прием
                /// </summary>
                public string createdAt { get; set; }

                /// <summary>
                /// Идентификатор заявки
                /// </summary>
                public string orderId { get; set; }

                /// <summary>
                /// Слот на прием
                /// </summary>
                public Slot slot { get; set; }
            }


            /// <summary>
            /// Plain property bag: start is a long and duration and capacity are ints, so turning
            /// start into a DateTime is left to whoever reads it.
            /// </summary>
            public class Slot
            {
                /// <summary>
                /// Идентификатор слота
                /// </summary>
                public Guid id { get; set; }

                /// <summary>
                /// Идентификатор участника взаимодействия (поставщика сервиса) - подразделения территориального органа, в котором создается слот
                /// </summary>
                public string department { get; set; }

                /// <summary>
                /// Идентификатор участника взаимодействия - ОИВ субъекта Российской Федерации, в котором создается слот
                /// </summary>
                public string region { get; set; }

                /// <summary>
                /// Код вида сведений - идентификатор услуги, по которой производится бронирование
                /// </summary>
                public string serviceCode { get; set; }

                /// <summary>
                /// Дата и время начала слота - дата-время в формате UnixTime (общепринятой в ОС Linux), передается в поле только в UTC, т.е. со смещением от Гринвича
                /// </summary>
                public long start { get; set; }

                /// <summary>
                /// Продолжительность слота в минутах - обязательно
                /// </summary>
                public int duration { get; set; }

                /// <summary>
                /// Количество свободных мест для бронирования в слоте - обязательно
                /// </summary>
                public int capacity { get; set; }
            }

        }
    }
}
