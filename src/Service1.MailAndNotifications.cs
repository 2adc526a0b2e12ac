/*
 * Sends e-mail notices for portal statements and runs periodic checks that turn database findings
 * into notifications for inspectorates and inspectors. SendMailRPGU works in three phases (MFC,
 * machine checkup, exam). Each phase builds a message from a region option or a default text,
 * mails it through Send to every filled address on the statement, and then records an EPGUMail
 * row. The Start methods each skip work while their in-process flag is set, and some also skip it
 * when an OptionManager last-run date is recent. Otherwise they hand the matching Check method to
 * a thread-pool item or a new thread. Errors go to a per-task log file and the Windows event log,
 * and mailStatistics holds the mail run's status.
 */
using System;
using System.Diagnostics;
using IS.GTNExpert.Core.Data;
using IS.GTNExpert.Core.Data.Consts;
using IS.GTNExpert.DAL.Common;
using IS.GTNExpert.DAL.EPGU;
using IS.GTNExpert.Platform.DAL.Common;
using IS.GTNExpert.DAL.SMEV;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using IS.GTNExpert.Platform.Core.Data;
using IS.GTNExpert.Platform.Core.Data.Consts;
using IS.GTNExpert.Platform.BLL;
using System.IO.Compression;
using System.Net.Http;
using SMEVServiceLicense;
using System.ServiceModel;
using System.Web.Script.Serialization;
using System.Net.Http.Headers;
using Serilog;
using IS.GTNExpert.DAL.Exam;
using IS.GTNExpert.Platform.Common;

namespace GTNExpertService
{
    /// <summary>
    /// Частный класс отвечает за сбор диагностической информации о работе сервиса
    /// </summary>
    partial class Service1
    {
        private partial class Logger
        {
            #region Методы

            /// <summary>
            /// Отправка смс по заявлениям
            /// </summary>
            /// <param name="uow"></param>
            public void SendMailRPGU(UnitOfWork uow)
            {
                try
                {
                    // Clears the last error, marks the run as in progress and stamps its start
                    // time, then saves the serialized statistics before any mail is sent, so the
                    // stored status shows the run even if a later phase fails.
                    mailStatistics.Error = "";
                    mailStatistics.State = "Идёт отправка уведомлений...";
                    mailStatistics.LastDate = DateTime.Now;
                    Helper.WriteTextToBase(Helper.Serialize(mailStatistics), WindowsGTNExpertServiceStateConst.SendMailRPGU, eventLog1, null, null);
                    // Gets the PGU ids that need an MFC notice. The option value under key 232 is
                    // the message template for this phase.
                    var listMfc = new EPGUMailDAO(uow).GetPguIdMailMfc();
                    var textMail = new RegionOptionDAO(uow).Get(232)?.ValueData;
                    // Writes a header to the send-mail log: the template text when there is work
                    // to do, or a line saying there are no statements.
                    printLogSendMail("Отправка уведомлений по МФЦ:" + Environment.NewLine +
                                     (listMfc != null && listMfc.Count > 0
                                         ? "Текст письма: " + textMail + Environment.NewLine
                                         : "Заявлений для уведомлений нет!" + Environment.NewLine));
                    // Each id has its own try block, so a failure on one statement is logged and
                    // the loop goes on to the next.
                    foreach (var pguId in listMfc)
                    {
                        try
                        {
                            var statement = new EPGUCarRegistrationStatementDAO(uow).GetByPguId(pguId);
                            // An empty option or the value "0" falls back to the built-in text,
                            // which carries tomorrow's date. For example, a run on the 10th of a
                            // month names the 11th.
                            var text = (!string.IsNullOrEmpty(textMail) && textMail != "0")
                                ? textMail
                                : $"Необходимо представить оригиналы документов в МФЦ до {DateTime.Now.AddDays(1):dd.MM.yyyy}. Подробнее смотрите в личном кабинете на портале.";
                            // A custom template may contain the {ДАТА} placeholder, which is
                            // replaced with tomorrow's date in dd.MM.yyyy form. Without the
                            // placeholder the template is sent unchanged.
                            text = text.Contains("{ДАТА}")
                                ? text.Replace("{ДАТА}", $"{DateTime.Now.AddDays(1):dd.MM.yyyy}")
                                : text;
                            // Up to five address fields are checked, and every non-empty one gets
                            // the same subject and body. If the same address appears in two
                            // fields, it is mailed twice.
                            if (!string.IsNullOrEmpty(statement.EmailContactDetails))
                                Send(statement.EmailContactDetails,
                                    "Уведомление по заявлению " + statement.CustomClaimNumber, text);
                            if (!string.IsNullOrEmpty(statement.EmpoweredEmail))
                                Send(statement.EmpoweredEmail,
                                    "Уведомление по заявлению " + statement.CustomClaimNumber, text);

                            if (!string.IsNullOrEmpty(statement.EmpoweredJuridicalEmail))
                                Send(statement.EmpoweredJuridicalEmail,
                                    "Уведомление по заявлению " + statement.CustomClaimNumber, text);

                            if (!string.IsNullOrEmpty(statement.JuridicalEmail))
                                Send(statement.JuridicalEmail,
                                    "Уведомление по заявлению " + statement.CustomClaimNumber, text);

                            if (!string.IsNullOrEmpty(statement.PhysicalEmail))
                                Send(statement.PhysicalEmail,
                                    "Уведомление по заявлению " + statement.CustomClaimNumber, text);
                            // Reached only when every Send above returned, because Send rethrows
                            // on failure and jumps to the catch below. A new unit of work on the
                            // server connection string saves an MFC row for this statement right
                            // away, separately from uow.
                            using (var unitOfWork = new UnitOfWork(ConnectionConsts.ConnectionStringServer))
                            {
                                var epguMail = new EPGUMail
                                {
                                    PguId = statement.PguId,
                                    Type = "MFC",
                                    SendDate = DateTime.Now
                                };
                                unitOfWork.Add(epguMail);
                                unitOfWork.SaveChangesWithoutCheck();
                            }
                        }
                        catch (Exception exw)
                        {
                            // Logs the failed id with the full exception text to the send-mail
                            // log. No EPGUMail row is written for this statement in that case.
                            printLogSendMail("Ошибка при отправке уведомления по заявлению " + pguId +
                                             "Ошибка: " + ExceptionHelper.GetFullMessage(exw) + Environment.NewLine);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Catches failures outside the per-statement loop, such as loading the id
                    // list. The checkup and exam phases still run because each has its own try
                    // block.
                    eventLog1.WriteEntry("SendMailRPGUMfc: " + Helper.GetFullMessage(ex), EventLogEntryType.Error,
                        WindowsGTNExpertServiceStateConst.SendMailRPGU);
                }

                try
                {
                    // Checkup phase. It follows the MFC flow but uses option key 233 and records
                    // rows of type "Checkup".
                    var listCheckup = new EPGUMailDAO(uow).GetPguIdMailCheckup();
                    var textMail = new RegionOptionDAO(uow).Get(233)?.ValueData;
                    printLogSendMail("Отправка уведомлений по осмотру машины:" + Environment.NewLine +
                                     (listCheckup != null && listCheckup.Count > 0
                                         ? "Текст письма: " + textMail + Environment.NewLine
                                         : "Заявлений для уведомлений нет!" + Environment.NewLine));
                    foreach (var pguId in listCheckup)
                    {
                        try
                        {
                            var statement = new EPGUCarRegistrationStatementDAO(uow).GetByPguId(pguId);
                            // The default text and the {ДАТА} replacement use the statement's
                            // SlotDatetime instead of tomorrow. For example, a slot at 09:05
                            // renders as "в 09 часов 05 минут" after the date.
                            var text = (!string.IsNullOrEmpty(textMail) && textMail != "0")
                                ? textMail
                                : $"Вам назначен осмотр техники на {statement.SlotDatetime:dd.MM.yyyy} в {statement.SlotDatetime:HH} часов {statement.SlotDatetime:mm} минут. Подробнее смотрите в личном кабинете на портале.";
                            text = text.Contains("{ДАТА}")
                                ? text.Replace("{ДАТА}",
                                    $"{statement.SlotDatetime:dd.MM.yyyy} в {statement.SlotDatetime:HH} часов {statement.SlotDatetime:mm} минут")
                                : text;
                            if (!string.IsNullOrEmpty(statement.EmailContactDetails))
                                Send(statement.EmailContactDetails,
                                    "Уведомление по заявлению " + statement.CustomClaimNumber, text);
                            if (!string.IsNullOrEmpty(statement.EmpoweredEmail))
                                Send(statement.EmpoweredEmail,
                                    "Уведомление по заявлению " + statement.CustomClaimNumber, text);

                            if (!string.IsNullOrEmpty(statement.EmpoweredJuridicalEmail))
                                Send(statement.EmpoweredJuridicalEmail,
                                    "Уведомление по заявлению " + statement.CustomClaimNumber, text);

                            if (!string.IsNullOrEmpty(statement.JuridicalEmail))
                                Send(statement.JuridicalEmail,
                                    "Уведомление по заявлению " + statement.CustomClaimNumber, text);

                            if (!string.IsNullOrEmpty(statement.PhysicalEmail))
                                Send(statement.PhysicalEmail,
                                    "Уведомление по заявлению " + statement.CustomClaimNumber, text);
                            // Saves the Checkup row only after all sends for this statement
                            // succeeded.
                            using (var unitOfWork = new UnitOfWork(ConnectionConsts.ConnectionStringServer))
                            {
                                var epguMail = new EPGUMail
                                {
                                    PguId = statement.PguId,
                                    Type = "Checkup",
                                    SendDate = DateTime.Now
                                };
                                unitOfWork.Add(epguMail);
                                unitOfWork.SaveChangesWithoutCheck();
                            }
                        }
                        catch (Exception exw)
                        {
                            printLogSendMail("Ошибка при отправке уведомления по заявлению " + pguId +
                                             "Ошибка: " + ExceptionHelper.GetFullMessage(exw) + Environment.NewLine);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Logged under its own prefix so event-log entries show which phase failed.
                    eventLog1.WriteEntry("SendMailRPGUCheckup: " + Helper.GetFullMessage(ex), EventLogEntryType.Error,
                        WindowsGTNExpertServiceStateConst.SendMailRPGU);
                }

                try
                {
                    // Exam phase. Ids are fetched per exam using the exam id together with its
                    // institution id and guid. The template under key 234 and the log header are
                    // re-read and re-written for each exam.
                    var exams = new ExamDAO(uow).GetListExamMail();
                    foreach (var exam in exams)
                    {
                        var listExam = new EPGUMailDAO(uow).GetPguIdMailExam(exam.Id, exam.Institution_Id,
                            exam.Institution_Guid);
                        var textMail = new RegionOptionDAO(uow).Get(234)?.ValueData;
                        printLogSendMail("Отправка уведомлений по экзаменам:" + Environment.NewLine +
                                         (listExam != null && listExam.Count > 0
                                             ? "Текст письма: " + textMail + Environment.NewLine
                                             : "Заявлений для уведомлений нет!" + Environment.NewLine));
                        foreach (var pguId in listExam)
                        {
                            try
                            {
                                var statement = new EPGUCarRegistrationStatementDAO(uow).GetByPguId(pguId);
                                // slotDateTime is the same value as statement.SlotDatetime, which
                                // the placeholder replacement below reads directly.
                                var slotDateTime = statement.SlotDatetime;
                                var text = (!string.IsNullOrEmpty(textMail) && textMail != "0")
                                    ? textMail
                                    : $"Вам назначен экзамен на {slotDateTime:dd.MM.yyyy} в {slotDateTime:HH} часов {slotDateTime:mm} минут. Подробнее смотрите в личном кабинете на портале.";
                                text = text.Contains("{ДАТА}")
                                    ? text.Replace("{ДАТА}",
                                        $"{statement.SlotDatetime:dd.MM.yyyy} в {statement.SlotDatetime:HH} часов {statement.SlotDatetime:mm} минут")
                                    : text;
                                if (!string.IsNullOrEmpty(statement.EmailContactDetails))
                                    Send(statement.EmailContactDetails,
                                        "Уведомление по заявлению " + statement.CustomClaimNumber, text);
                                if (!string.IsNullOrEmpty(statement.EmpoweredEmail))
                                    Send(statement.EmpoweredEmail,
                                        "Уведомление по заявлению " + statement.CustomClaimNumber, text);

                                if (!string.IsNullOrEmpty(statement.EmpoweredJuridicalEmail))
                                    Send(statement.EmpoweredJuridicalEmail,
                                        "Уведомление по заявлению " + statement.CustomClaimNumber, text);

                                if (!string.IsNullOrEmpty(statement.JuridicalEmail))
                                    Send(statement.JuridicalEmail,
                                        "Уведомление по заявлению " + statement.CustomClaimNumber, text);

                                if (!string.IsNullOrEmpty(statement.PhysicalEmail))
                                    Send(statement.PhysicalEmail,
                                        "Уведомление по заявлению " + statement.CustomClaimNumber, text);
                                // Saves an Exam row once every address for this statement was
                                // mailed without an exception.
                                using (var unitOfWork = new UnitOfWork(ConnectionConsts.ConnectionStringServer))
                                {
                                    var epguMail = new EPGUMail
                                    {
                                        PguId = statement.PguId,
                                        Type = "Exam",
                                        SendDate = DateTime.Now
                                    };
                                    unitOfWork.Add(epguMail);
                                    unitOfWork.SaveChangesWithoutCheck();
                                }
                            }
                            catch (Exception exw)
                            {
                                printLogSendMail("Ошибка при отправке уведомления по заявлению " + pguId +
                                                 "Ошибка: " + ExceptionHelper.GetFullMessage(exw) + Environment.NewLine);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure here stops the remaining exams, but the statistics update below
                    // still runs.
                    eventLog1.WriteEntry("SendMailRPGUExam: " + Helper.GetFullMessage(ex), EventLogEntryType.Error,
                        WindowsGTNExpertServiceStateConst.SendMailRPGU);
                }
                // Counted once per call, whatever the three phases did.
                mailStatistics.TotalCount++;
                // The final status, with the value 10800 passed as it stands, is written on a
                // separate thread so the method returns without waiting for the write.
                new Thread(() =>
                {
                    Helper.WriteStatusToBase("Выполнено.", 10800, mailStatistics, eventLog1, null);
                }).Start();
            }

            /// <summary>
            /// Mails one message through the RPGU SMTP settings held in OptionManager. On any
            /// failure it logs to the send-mail log and the event log, then throws an
            /// ApplicationException, which makes the caller skip the rest of that statement's
            /// addresses and its EPGUMail record.
            /// </summary>
            public void Send(string email, string subject, string body)
            {
                try
                {
                    // The sender is the configured RPGU address and the recipient is the given
                    // one. A malformed recipient address throws here and ends up in the catch
                    // block.
                    var mail = new System.Net.Mail.MailMessage(OptionManager.SMTPEmailRPGU, email);
                    var client = new System.Net.Mail.SmtpClient();
                    client.Port = OptionManager.SMTPPortRPGU;
                    client.DeliveryMethod = System.Net.Mail.SmtpDeliveryMethod.Network;
                    // Default Windows credentials are turned off so the explicit user and password
                    // below are used.
                    client.UseDefaultCredentials = false;
                    client.Host = OptionManager.SMTPHostRPGU;
                    client.Credentials = new System.Net.NetworkCredential(OptionManager.SMTPUserRPGU,
                        OptionManager.SMTPPasswordRPGU);
                    // The timeout is 180000 milliseconds, which is three minutes per message.
                    client.Timeout = 180000;
                    // The connection to the SMTP host uses SSL.
                    client.EnableSsl = true;
                    mail.Subject = subject;
                    mail.Body = body;
                    client.Send(mail);
                    client.Dispose();
                    mail.Dispose();
                    // Updated only after a successful send, so it holds the time of the last
                    // delivered message.
                    mailStatistics.DateMailLast = DateTime.Now;
                }
                catch (Exception exw)
                {
                    // Logs to the file first and then to the event log, so both records exist
                    // before the exception is rethrown.
                    printLogSendMail("Ошибка при отправке: " + Helper.GetFullMessage(exw) + "Почта " + email +
                                     Environment.NewLine);
                    eventLog1.WriteEntry("SendMailRPGU: " + Helper.GetFullMessage(exw), EventLogEntryType.Error,
                        WindowsGTNExpertServiceStateConst.SendMailRPGU);
                    // Rethrowing is what stops the caller from recording the statement as
                    // notified.
                    throw new ApplicationException(Helper.GetFullMessage(exw));
                }
            }


            /// <summary>
            /// Appends a line to the Send_Mail log. If the append throws, the error goes to the
            /// event log under the USMT category and is not rethrown, so logging never breaks a
            /// mail run.
            /// </summary>
            private void printLogSendMail(string text)
            {
                try
                {
                    // Retries with no delay until Helper.TryAppendLine reports the write done, so this
                    // blocks the thread until the log file can be written.
                    while (!Helper.TryAppendLine(OptionManager.LogPath("Send_Mail"), text))
                    {
                    }
                }
                catch (Exception exw)
                {
                    eventLog1.WriteEntry(Helper.GetFullMessage(exw), EventLogEntryType.Error,
                        WindowsGTNExpertServiceStateConst.USMT);
                }
            }

            #region Обработка неоплаченных налоговых штрафов

            /// <summary>
            /// Does nothing while a check is running or when the last check happened today.
            /// Otherwise it queues the check on the thread pool.
            /// </summary>
            private void StartCheckUnpaidViolations(object o)
            {
                if (_checkUnpaidViolationsInProcess)
                    return;
                // Compares calendar dates only. A last check at any time today is later than
                // yesterday's date, so the method returns, while a last check yesterday is not
                // later and the check runs. This allows at most one run per calendar day.
                if (OptionManager.LastDateCheckNotPaidAdmViolation.HasValue &&
                    OptionManager.LastDateCheckNotPaidAdmViolation.HasValue &&
                    OptionManager.LastDateCheckNotPaidAdmViolation.Value.Date >
                    DateTime.Now.AddDays(-1).Date)
                    return;
                ThreadPool.QueueUserWorkItem(CheckUnpaidViolations);
            }

            /// <summary>
            /// For each inspectorate, gathers unpaid administrative violations from the past year
            /// and adds one combined notification listing them.
            /// </summary>
            private void CheckUnpaidViolations(object callback)
            {
                try
                {
                    // The flag is set inside try so the finally block always clears it, even when
                    // the database work throws.
                    _checkUnpaidViolationsInProcess = true;
                    using (var uow = new UnitOfWork(false))
                    {
                        var listAdmViolation = new List<AdministrativeViolationView>();
                        foreach (var inspectorate in new InspectorateDAO(uow).GetAll())
                        {
                            // The list is replaced for each inspectorate. The window runs from one
                            // year before now up to now.
                            listAdmViolation =
                                new IS.GTNExpert.DAL.AdministrativeViolation.AdministrativeViolationViewDAO(uow)
                                    .GetNotPaidAdmViolation(inspectorate.Id, DateTime.Now.AddYears(-1), DateTime.Now);

                            if (listAdmViolation.Any())
                            {
                                // Each violation adds a line with owner, resolution, fine amount
                                // and last payment date. Blank lines separate the entries.
                                var text = string.Empty;
                                foreach (var admViolation in listAdmViolation)
                                    text +=
                                        Environment.NewLine +
                                        $"Владелец {admViolation.PersonName}, постановление {admViolation.ResolutionSerieNumber}, сумма штрафа {admViolation.FineSum}, максимальная дата оплаты {admViolation.MaxPerfomanceDate:dd.MM.yyyy}" +
                                        Environment.NewLine;
                                // One notification goes to the whole inspectorate, not to each
                                // inspector. The trailing arguments true, 0 and false are passed
                                // as they stand.
                                new NotificationDAO(uow).AddNotificationForInspectorate(inspectorate.Id,
                                    $"Имеются неоплаченные штрафы:{text}",
                                    NotificationTypeConst.NotificationInformation,
                                    NotificationTypeForGroupingConst.Other, true, 0, false);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The error is written to the UnpaidViolations_LOGS file, retrying until the
                    // append succeeds, and then to the event log.
                    var text = Helper.GetFullMessage(ex);
                    while (!Helper.TryAppendLine(OptionManager.LogPath("UnpaidViolations_LOGS"), text))
                    {
                    }

                    eventLog1.WriteEntry(text, EventLogEntryType.Error,
                        WindowsGTNExpertServiceStateConst.UnpaidViolationsCheck);
                }
                finally
                {
                    // The last-check date is stamped and saved even after a failure, so a failed
                    // run also counts as today's run and is not retried until the next day.
                    OptionManager.LastDateCheckNotPaidAdmViolation = DateTime.Now;
                    OptionManager.Save();
                    _checkUnpaidViolationsInProcess = false;
                }
            }

            #endregion

            #region Обработка просрочки по заявлениям с РПГУ

            /// <summary>
            /// Reloads the RPGU-related options on every call, before the busy check, so the
            /// last-run date read below is current.
            /// </summary>
            private void StartCheckExpiringRpguApplication(object o)
            {
                OptionManager.LoadRpguApplications();
                if (_checkExpiringRpguApplicationInProcess)
                    return;

                // Uses a rolling 24-hour window instead of calendar days. For example, a check at
                // 15:00 blocks further checks until 15:00 on the next day.
                if (OptionManager.LastDateCheckExpiringRpguApplications != null &&
                    OptionManager.LastDateCheckExpiringRpguApplications >= DateTime.Now.AddDays(-1))
                    return;

                var thread = new Thread(() => CheckExpiringRpguApplication());
                thread.Start();
            }

            /// <summary>
            /// For each inspectorate with RPGU statements, builds one list of PGU id, service,
            /// applicant and due date, and sends it to every inspector of that inspectorate.
            /// </summary>
            private void CheckExpiringRpguApplication()
            {
                try
                {
                    _checkExpiringRpguApplicationInProcess = true;
                    using (var uow = new UnitOfWork(false))
                    {
                        foreach (var inspectorate in new InspectorateDAO(uow).GetAll())
                        {
                            var epguStatements =
                                new EPGUStatementViewDAO(uow).GetAllForInspectorate(inspectorate);

                            // Inspectorates without statements get no notification and do not
                            // update the last-check date.
                            if (epguStatements.Count == 0) continue;
                            var text = new System.Text.StringBuilder("Имеются заявления РПГУ с истекающим сроком оказания:");

                            foreach (var epguStatement in epguStatements)
                            {
                                // The due date is today plus the days left. A missing value counts
                                // as 0, which gives today. For example, 3 days left gives the date
                                // three days from now.
                                var implementationTime = DateTime.Now
                                    .AddDays(epguStatement.LeftImplementationPeriod.GetValueOrDefault());
                                text.Append(Environment.NewLine);
                                text.Append("№ заявления на ПГУ: " + epguStatement.PguId +
                                            ". Запрашиваемая услуга: " + epguStatement.ServiceCodeName +
                                            ". Заявитель: " + epguStatement.FullName +
                                            ". Исполнить до: " + implementationTime.ToShortDateString() + ".");
                            }

                            var notificationDAO = new NotificationDAO(uow);
                            // Each inspector gets a separate copy of the same text.
                            foreach (var inspector in new InspectorDAO(uow).GetByInspectorateId(inspectorate.Id))
                            {
                                notificationDAO.AddNotification(inspectorate.Id, text.ToString(),
                                    NotificationTypeConst.NotificationInformation,
                                    NotificationTypeForGroupingConst.Other, DateTime.Now, inspector.Id);
                            }

                            // Saved after each inspectorate that had statements. If none had any,
                            // the date stays unchanged and the check can run again on the next
                            // call.
                            OptionManager.LastDateCheckExpiringRpguApplications = DateTime.Now;
                            OptionManager.Save();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Logs to the ExpiringRpguApps_LOGS file and the event log. The last-run date
                    // is not touched here, unlike in the unpaid-violations check.
                    var text = Helper.GetFullMessage(ex);
                    while (!Helper.TryAppendLine(OptionManager.LogPath("ExpiringRpguApps_LOGS"), text))
                    {
                    }

                    eventLog1.WriteEntry(text, EventLogEntryType.Error,
                        WindowsGTNExpertServiceStateConst.RpguExpiringApplicationsCheck);
                }
                finally
                {
                    _checkExpiringRpguApplicationInProcess = false;
                }
            }

            #endregion

            #region Обработка ответов по заявлениям с ЕПГУ в СМЭВ

            /// <summary>
            /// Only the busy flag guards this check; there is no last-run date. The check runs on a
            /// new thread.
            /// </summary>
            private void StartCheckNewEpguAnswers(object o)
            {
                if (_checkNewEpguAnswersInProcess)
                    return;

                var thread = new Thread(() => CheckNewEpguAnswers());
                thread.Start();
            }

            /// <summary>
            /// Sends SMEV answer notifications to every inspector of every inspectorate, but only
            /// when region option 161 is not "1".
            /// </summary>
            private void CheckNewEpguAnswers()
            {
                try
                {
                    _checkNewEpguAnswersInProcess = true;
                    using (var uow = new UnitOfWork(false))
                    {
                        
                        // Stores the option's result in the isFnsSMEV3 field as well as using it
                        // for the branch below.
                        isFnsSMEV3 = new RegionOptionDAO(uow).Get(161)?.ValueData == "1";
                        //Если указана настройка то библиотеку СМЭВ 3.6
                        if (!isFnsSMEV3)
                        {
                            var notificationDAO = new NotificationDAO(uow);
                            foreach (var inspectorate in new InspectorateDAO(uow).GetAll())
                            {
                                foreach (var inspector in new InspectorDAO(uow).GetByInspectorateId(inspectorate.Id))
                                {                                
                                    // Errors for one inspector are caught inside
                                    // AddNewEpguNotification, so the loop goes on to the remaining
                                    // inspectors.
                                    AddNewEpguNotification(notificationDAO, inspectorate, inspector);
                                }
                            }
                        }                    
                    }
                }
                catch (Exception ex)
                {
                    // Reached only for failures outside the per-inspector calls, such as reading
                    // options or loading inspectorates.
                    LogRpguNewAnswersCheckError(ex);
                }
                finally
                {
                    _checkNewEpguAnswersInProcess = false;
                }
            }

            /// <summary>
            /// Asks SMEVQuestionDAO for the inspector's new answers and turns them into one short
            /// notification. If RefreshResult returns false, nothing is added.
            /// </summary>
            private void AddNewEpguNotification(NotificationDAO notificationDAO, Inspectorate inspectorate,
                Inspector inspector)
            {
                try
                {
                    // Options are reloaded for every inspector, so the hour window and the
                    // violation flag passed below are read fresh each time.
                    OptionManager.LoadCheckNewEpguAnswers();
                    var listEpguAnswers = new List<string>();
                    var hours = OptionManager.HoursSMEVGetResult;
                    var isAdmViolation = OptionManager.SMEVIsGetAdmViolation;
                    var questionsCounter = 0;
                    // RefreshResult fills listEpguAnswers and questionsCounter through ref
                    // arguments. The number in the message comes from questionsCounter, not from
                    // the list.
                    if (SMEVQuestionDAO.RefreshResult(inspector.Id, ref listEpguAnswers, hours, isAdmViolation,
                        ref questionsCounter) == false)
                        return;
                    //Составление строки с ответами на текущие запросы
                    string stringWithEpguAnswers = string.Empty;
                    // 20 is the per-answer length limit used when there are three or more distinct
                    // answers.
                    int symbolsCounter = 20;
                    // Identical answer strings are merged, so each distinct text appears once in
                    // the message.
                    var groups = listEpguAnswers.GroupBy(x => x, (key, group) => new
                    {
                        Word = key,
                        Count = group.Count()
                    });
                    if (groups.Count() == 1)
                    {
                        symbolsCounter = 100; //Один запрос написано максимум 100 символов с точками
                    }
                    else if (groups.Count() == 2)
                    {
                        symbolsCounter = 50; //Два запроса написано максимум по 50 символов с точками
                    }

                    // Each answer is cut to the limit, with "..." added when it was longer, and
                    // answers are joined with a comma and no space. For example, with two distinct
                    // answers, a 70-character answer becomes its first 50 characters followed by
                    // "...".
                    foreach (var group in groups)
                    {
                        if (string.IsNullOrWhiteSpace(stringWithEpguAnswers))
                        {
                            stringWithEpguAnswers =
                                group.Word.Substring(0, group.Word.Length > symbolsCounter ? symbolsCounter : group.Word.Length) +
                                (group.Word.Length > symbolsCounter ? "..." : String.Empty);
                        }
                        else
                        {
                            stringWithEpguAnswers += ($",{group.Word.Substring(0, group.Word.Length > symbolsCounter ? symbolsCounter : group.Word.Length)}" +
                                                      (group.Word.Length > symbolsCounter ? "..." : String.Empty));
                        }
                    }

                    // Builds the final text from the counter and the joined answers. The
                    // notification is grouped under SMEV and addressed to this inspector.
                    string notificationText = string.Format("Получены {0} новых(ое) ответ(ов) из СМЭВ: {1}.", questionsCounter,
                        stringWithEpguAnswers);
                    notificationDAO.AddNotification(inspectorate.Id, notificationText,
                        NotificationTypeConst.NotificationInformation,
                        NotificationTypeForGroupingConst.SMEV, DateTime.Now, inspector.Id);
                }
                catch (Exception ex)
                {
                    LogRpguNewAnswersCheckError(ex);
                }
            }

            /// <summary>
            /// Writes the full exception text to the RpguNewAnswers_LOGS file, retrying until the
            /// append succeeds, and then to the event log under the new-answers category.
            /// </summary>
            private void LogRpguNewAnswersCheckError(Exception e)
            {
                var errortext = Helper.GetFullMessage(e);
                while (!Helper.TryAppendLine(OptionManager.LogPath("RpguNewAnswers_LOGS"), errortext))
                {
                }

                eventLog1.WriteEntry(errortext, EventLogEntryType.Error,
                    WindowsGTNExpertServiceStateConst.NewEpguAnswersCheck);
            }

            #endregion /Обработка ответов по заявлениям с ЕПГУ в СМЭВ

            #region проверка дат сертификатов в СМЭВ

            /// <summary>
            /// Starts CheckCertDate on a new thread unless checkCertDateInProgress is already set.
            /// </summary>
            private void StartCheckCertDate(object o)
            {
                if (checkCertDateInProgress)
                    return;
                var thread = new Thread(() => CheckCertDate());
                thread.Start();
            }
            #endregion
        }
    }
    #endregion
}
