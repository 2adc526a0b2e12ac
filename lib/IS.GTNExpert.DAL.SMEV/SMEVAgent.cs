/*
 * Sends database records to SMEV-based services and reads their answers, most public methods
 * opening their own UnitOfWork(false). Outgoing messages are built as XML and written by WriteLog
 * as SMEVLogSet rows tagged with a type. The sent records are then marked (OdopmSendDate,
 * PackageId, GEPSMessage rows, IsSended) so the next run's query leaves them out. The GEPS methods
 * only pick a message type and a notice builder and funnel into SendGEPS; SmsRequestStatus later
 * gives the resulting GEPSMessage rows a status through their linked SMEVQuestion. With
 * _isEmulation, the counting methods still query and return their counts but write nothing,
 * SendGasu writes nothing, and AddCharge returns false at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using IS.GTNExpert.Core.Data;
using IS.GTNExpert.Core.Data.Consts;
using IS.GTNExpert.DAL.Common;
using IS.GTNExpert.DAL.Common.SMEVServiceReference;
using IS.GTNExpert.Platform.Common.Delegates;

namespace IS.GTNExpert.DAL.SMEV
{
    public class SMEVAgent
    {
        private readonly bool _isEmulation;

        public SMEVAgent(bool isEmulation)
        {
            _isEmulation = isEmulation;
        }

        /// <summary>
        /// Sends to ODOPM the cars registered or deregistered since they were last sent, one message
        /// a car; returns how many.
        /// </summary>
        public int SendOdopmData()
        {
            using (var unitOfWork = new UnitOfWork(false))
            {
                // Taken once before the loop so every car sent in this run gets the same
                // OdopmSendDate.
                var sendDate = DateTime.Now;
                // A car sent on 01.02 and deregistered on 01.03 is selected again; a NULL
                // DeregistrationDate makes that comparison false, so it selects nothing.
                var cars = unitOfWork.ExecuteQuery<CarView>(
                    "SELECT v.* FROM [dbo].[CarViewSet] v JOIN [dbo].[CarSet] c ON c.[Id] = v.[Car_Id] WHERE v.[RegistrationDate] IS NOT NULL " +
                    "AND (c.[OdopmSendDate] IS NULL OR c.[OdopmSendDate] < v.[RegistrationDate] OR c.[OdopmSendDate] < v.[DeregistrationDate]) " +
                    "ORDER BY v.[Car_Id]").ToList();
                if (!_isEmulation)
                {
                    foreach (var car in cars)
                    {
                        WriteLog(unitOfWork, "Odopm", new XElement("OdopmData",
                            new XElement("Car_Id", car.Car_Id), new XElement("Mark", car.Mark), new XElement("CarName", car.CarName),
                            new XElement("WorkNumber", car.WorkNumber), new XElement("Grz", car.IssuedGrz), new XElement("Owner", car.PersonName),
                            new XElement("RegistrationDate", car.RegistrationDate), new XElement("DeregistrationDate", car.DeregistrationDate)));
                        // Each car is stamped right after its log row, so cars already logged are
                        // not resent if a later car fails.
                        unitOfWork.ExecuteCommand("UPDATE [dbo].[CarSet] SET [OdopmSendDate] = {0} WHERE [Id] = {1}", sendDate, car.Car_Id);
                    }
                }
                // In emulation this count covers cars that would have been sent.
                return cars.Count;
            }
        }

        /// <summary>
        /// Sends to the ELK the statuses of statements changed since lastSendDate and not yet sent,
        /// each in its own package, and keeps the time of this sending in option 387; returns how
        /// many.
        /// </summary>
        public int SmevSendStatements(DateTime lastSendDate)
        {
            using (var unitOfWork = new UnitOfWork(false))
            {
                // Taken before the query and stored as the next lastSendDate, so statuses changed
                // while this run works still fall inside the next run's window.
                var sendDate = DateTime.Now;
                // A status needs a PguId and no PackageId; the inclusive bound lets one changed
                // exactly at lastSendDate through if it is still unsent.
                var statuses = unitOfWork.ExecuteQuery<EPGUStatementStatus>(
                    "SELECT * FROM [dbo].[EPGUStatementStatusSet] WHERE [PackageId] IS NULL AND [PguId] IS NOT NULL AND [StatusChangeDate] >= {0} " +
                    "ORDER BY [StatusChangeDate]", lastSendDate).ToList();
                if (!_isEmulation)
                {
                    foreach (var status in statuses)
                    {
                        // A fresh GUID per status acts as its package id; storing it removes the
                        // status from later selections.
                        status.PackageId = Guid.NewGuid().ToString();
                        WriteLog(unitOfWork, "Statement", new XElement("Statement",
                            new XElement("PguId", status.PguId), new XElement("Status", status.Status),
                            new XElement("StatusChangeDate", status.StatusChangeDate), new XElement("PackageId", status.PackageId)));
                        unitOfWork.ExecuteCommand("UPDATE [dbo].[EPGUStatementStatusSet] SET [PackageId] = {0} WHERE [Id] = {1}", status.PackageId, status.Id);
                    }
                    // The option is rewritten even when no status was found, as text in yyyy-MM-dd
                    // HH:mm:ss form.
                    unitOfWork.ExecuteCommand("UPDATE [dbo].[RegionOptionSet] SET [ValueData] = {0} WHERE [Id] = {1}",
                        sendDate.ToString("yyyy-MM-dd HH:mm:ss"), RegionOptionConst.LastSendStatementsDate);
                }
                return statuses.Count;
            }
        }

        /// <summary>
        /// The three checkup methods share CheckupNotice and differ only in the message type
        /// recorded.
        /// </summary>
        public int GEPSSendCheckupMessage(IEnumerable<CarView> cars)
        {
            return SendGEPS(GEPSMessageTypeConsts.Checkup, cars, CheckupNotice);
        }

        public int GEPSSendCheckupMessageNotification1(IEnumerable<CarView> cars)
        {
            return SendGEPS(GEPSMessageTypeConsts.CheckupNotification1, cars, CheckupNotice);
        }

        public int GEPSSendCheckupMessageNotification2(IEnumerable<CarView> cars)
        {
            return SendGEPS(GEPSMessageTypeConsts.CheckupNotification2, cars, CheckupNotice);
        }

        /// <summary>
        /// Unlike CheckupNotice, the text states that the checkup period has already ended and asks
        /// for nothing.
        /// </summary>
        public int GEPSSendCheckupExpiredMessage(IEnumerable<CarView> cars)
        {
            return SendGEPS(GEPSMessageTypeConsts.CheckupExpired, cars, car => new GEPSNotice(car.Car_Id.Value, car.Person_Id, car.TechnicalEndCheckupDate,
                "Технический осмотр", $"Уважаемый(ая) {car.PersonName}! {car.TechnicalEndCheckupDate:dd.MM.yyyy} истек срок технического осмотра " +
                $"самоходной машины {car.Mark} {car.CarName}, заводской номер {car.WorkNumber}, гос. рег. знак {car.IssuedGrz}."));
        }

        /// <summary>
        /// The three certificate methods share CertificateNotice and differ only in the message
        /// type recorded.
        /// </summary>
        public int GEPSSendCertificateMessageNotification1(IEnumerable<RegisterCertificateView> certificates)
        {
            return SendGEPS(GEPSMessageTypeConsts.CertificateNotification1, certificates, CertificateNotice);
        }

        public int GEPSSendCertificateMessageNotification2(IEnumerable<RegisterCertificateView> certificates)
        {
            return SendGEPS(GEPSMessageTypeConsts.CertificateNotification2, certificates, CertificateNotice);
        }

        public int GEPSSendCertificateBeforeExpireMessage(IEnumerable<RegisterCertificateView> certificates)
        {
            return SendGEPS(GEPSMessageTypeConsts.CertificateBeforeExpire, certificates, CertificateNotice);
        }

        public int GEPSSendCertificateExpiredMessage(IEnumerable<RegisterCertificateView> certificates)
        {
            return SendGEPS(GEPSMessageTypeConsts.CertificateExpired, certificates, certificate => new GEPSNotice(certificate.Id, certificate.Person_Id,
                certificate.EndDate, "Удостоверение тракториста-машиниста", $"Уважаемый(ая) {certificate.Fullname}! {certificate.EndDate:dd.MM.yyyy} истек " +
                $"срок действия удостоверения тракториста-машиниста (тракториста) {certificate.Serie} {certificate.Number}."));
        }

        public int GEPSSendPenaltyNotPaidMessage(IEnumerable<AdministrativeViolationView> violations)
        {
            // FineSum is written with two decimals, so 500 appears as 500.00 (separator from the
            // current culture); the event date is the payment deadline.
            return SendGEPS(GEPSMessageTypeConsts.PenaltyNotPaid, violations, violation => new GEPSNotice(violation.Id, violation.Person_Id,
                violation.MaxPerfomanceDate, "Административный штраф", $"Уважаемый(ая) {violation.PersonName}! По постановлению " +
                $"{violation.ResolutionSerieNumber} Вам назначен административный штраф в размере {violation.FineSum:0.00} руб. " +
                $"Штраф необходимо оплатить до {violation.MaxPerfomanceDate:dd.MM.yyyy}."));
        }

        public int GEPSSendPenaltyPaidMessage(IEnumerable<AdministrativeViolationView> violations)
        {
            // Reuses the payment deadline as the event date; the text carries no sum.
            return SendGEPS(GEPSMessageTypeConsts.PenaltyPaid, violations, violation => new GEPSNotice(violation.Id, violation.Person_Id,
                violation.MaxPerfomanceDate, "Административный штраф", $"Уважаемый(ая) {violation.PersonName}! Административный штраф по " +
                $"постановлению {violation.ResolutionSerieNumber} оплачен."));
        }

        /// <summary>
        /// Takes the delivery statuses of the GEPS notices from the answers to their requests;
        /// returns how many came.
        /// </summary>
        public int SmsRequestStatus()
        {
            using (var unitOfWork = new UnitOfWork(false))
            {
                // Status takes ShortResultText, else ResultText, else a fixed text; only messages
                // without a status whose question has a result are taken.
                var answered = unitOfWork.ExecuteQuery<GEPSMessage>(
                    "SELECT m.[Id], ISNULL(q.[ShortResultText], ISNULL(q.[ResultText], N'Ответ получен')) AS [Status] FROM [dbo].[GEPSMessageSet] m " +
                    "JOIN [dbo].[SMEVQuestionSet] q ON q.[Id] = m.[SMEVQuestion_Id] WHERE m.[Status] IS NULL AND q.[IsGotResult] = 1").ToList();
                if (!_isEmulation)
                {
                    foreach (var message in answered)
                    {
                        // Once a status is written, the message no longer matches the query, so
                        // each answer is applied at most once.
                        unitOfWork.ExecuteCommand("UPDATE [dbo].[GEPSMessageSet] SET [Status] = {0} WHERE [Id] = {1}", message.Status, message.Id);
                    }
                }
                return answered.Count;
            }
        }

        /// <summary>
        /// Carries one notice from a builder to SendGEPS: ObjectId and EventDate go into the
        /// GEPSMessage row, and PersonId is used to find the SNILS.
        /// </summary>
        private class GEPSNotice
        {
            public GEPSNotice(long objectId, long? personId, DateTime? eventDate, string subject, string text)
            {
                ObjectId = objectId;
                PersonId = personId;
                EventDate = eventDate;
                Subject = subject;
                Text = text;
            }

            public long ObjectId { get; }
            public long? PersonId { get; }
            public DateTime? EventDate { get; }
            public string Subject { get; }
            public string Text { get; }
        }

        private static GEPSNotice CheckupNotice(CarView car)
        {
            // Car_Id must have a value; TechnicalEndCheckupDate is both the event date and the
            // date in the text.
            return new GEPSNotice(car.Car_Id.Value, car.Person_Id, car.TechnicalEndCheckupDate, "Технический осмотр",
                $"Уважаемый(ая) {car.PersonName}! {car.TechnicalEndCheckupDate:dd.MM.yyyy} истекает срок технического осмотра самоходной " +
                $"машины {car.Mark} {car.CarName}, заводской номер {car.WorkNumber}, гос. рег. знак {car.IssuedGrz}. Просим пройти " +
                "технический осмотр в органах гостехнадзора.");
        }

        private static GEPSNotice CertificateNotice(RegisterCertificateView certificate)
        {
            // EndDate is both the event date and the date in the text.
            return new GEPSNotice(certificate.Id, certificate.Person_Id, certificate.EndDate, "Удостоверение тракториста-машиниста",
                $"Уважаемый(ая) {certificate.Fullname}! {certificate.EndDate:dd.MM.yyyy} истекает срок действия удостоверения " +
                $"тракториста-машиниста (тракториста) {certificate.Serie} {certificate.Number}.");
        }

        /// <summary>
        /// Hands each notice to SMEV as a GEPS request awaiting its delivery status, addressed by the
        /// SNILS of the person, and marks it sent; persons without a SNILS are passed over. Returns
        /// how many went.
        /// </summary>
        private int SendGEPS<T>(string messageType, IEnumerable<T> items, Func<T, GEPSNotice> notice)
        {
            using (var unitOfWork = new UnitOfWork(false))
            {
                var count = 0;
                foreach (var item in items)
                {
                    var message = notice(item);
                    // A notice without PersonId, or whose person row is not found, leaves person
                    // null.
                    var person = message.PersonId.HasValue
                        ? unitOfWork.ExecuteQuery<Person>("SELECT * FROM [dbo].[PersonSet] WHERE [Id] = {0}", message.PersonId.Value).FirstOrDefault()
                        : null;
                    // The null-conditional turns a missing person into a null SNILS, so that case
                    // is skipped along with blank SNILS values.
                    if (string.IsNullOrWhiteSpace(person?.Snils))
                    {
                        continue;
                    }
                    if (!_isEmulation)
                    {
                        // The question is saved first so that its Id can go into the logged XML
                        // and the GEPSMessage row.
                        var question = new SMEVQuestion { Type = SMEVQuestionTypeConsts.GepsQuarySmev3, QueryDate = DateTime.Now };
                        unitOfWork.Add(question);
                        unitOfWork.SaveChanges();
                        WriteLog(unitOfWork, "GEPS", new XElement("GEPSMessage",
                            new XElement("Type", messageType), new XElement("Snils", person.Snils), new XElement("Subject", message.Subject),
                            new XElement("Text", message.Text), new XElement("SMEVQuestion_Id", question.Id)));
                        // Status is left unset, which is what SmsRequestStatus looks for once the
                        // linked question gets its result.
                        unitOfWork.Add(new GEPSMessage
                        {
                            Type = messageType,
                            Object_Id = message.ObjectId,
                            EventDate = message.EventDate,
                            SMEVQuestion_Id = question.Id,
                            SendDate = question.QueryDate
                        });
                        unitOfWork.SaveChanges();
                    }
                    // Counted in emulation too, so the result is the number of addressable
                    // persons.
                    count++;
                }
                return count;
            }
        }

        /// <summary>
        /// Shared by every sender here and by ImnsLoader.Send; the Type value tells the kinds of
        /// rows apart.
        /// </summary>
        internal static void WriteLog(UnitOfWork unitOfWork, string type, XElement message)
        {
            // The XML is stored unformatted, on one line, stamped with the current time.
            unitOfWork.ExecuteCommand("INSERT INTO [dbo].[SMEVLogSet] ([Date], [Type], [Message]) VALUES ({0}, {1}, {2})",
                DateTime.Now, type, message.ToString(SaveOptions.DisableFormatting));
        }

        /// <summary>
        /// Takes the statements waiting in the regional SMEV queue at url and keeps each in the SMEV log; returns how many.
        /// </summary>
        public int Smev29Request(string url)
        {
            // The HTTP request runs even in emulation; only the logging depends on _isEmulation.
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            XDocument queue;
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var stream = response.GetResponseStream())
            {
                queue = XDocument.Load(stream);
            }
            // Each direct child of the root counts as one statement; an empty root gives 0.
            var statements = queue.Root.Elements().ToList();
            if (!_isEmulation)
            {
                using (var unitOfWork = new UnitOfWork(false))
                {
                    foreach (var statement in statements)
                    {
                        WriteLog(unitOfWork, "Smev29", statement);
                    }
                }
            }
            return statements.Count;
        }

        /// <summary>
        /// Hands the publication of the service type's indicators for the last quarter to the SMEV traffic for GAS
        /// "Upravlenie".
        /// </summary>
        public void SendGasu(long serviceTypeId)
        {
            using (var unitOfWork = new UnitOfWork(false))
            {
                // An unknown id throws before anything is logged, in emulation too.
                var serviceType = unitOfWork.ExecuteQuery<EPGUServiceType>("SELECT * FROM [dbo].[EPGUServiceTypeSet] WHERE [Id] = {0}", serviceTypeId)
                    .FirstOrDefault() ?? throw new Exception($"Не найден вид услуги {serviceTypeId}");
                // The first day of the current quarter: on 17.05.2024 it is 01.04.2024, so the
                // period logged runs 01.01.2024–31.03.2024; in January it gives the previous
                // year's fourth quarter.
                var periodEnd = new DateTime(DateTime.Today.Year, (DateTime.Today.Month - 1) / 3 * 3 + 1, 1);
                if (!_isEmulation)
                {
                    WriteLog(unitOfWork, "Gasu", new XElement("ПубликацияПоказателей",
                        new XElement("Услуга", new XAttribute("Ид", serviceType.Id), new XAttribute("Код", serviceType.Code ?? ""),
                            new XAttribute("Наименование", serviceType.Name ?? "")),
                        new XElement("Период", new XAttribute("Начало", periodEnd.AddMonths(-3).ToString("dd.MM.yyyy")),
                            new XAttribute("Конец", periodEnd.AddDays(-1).ToString("dd.MM.yyyy")))));
                }
            }
        }

        /// <summary>
        /// Asks the SMEV service (option 68) for its version: false, with the reason in answer.ResultText, when it does not
        /// answer with one.
        /// </summary>
        public bool CheckServiceVersion(ref SMEVQuestion answer)
        {
            try
            {
                using (var unitOfWork = new UnitOfWork(false))
                {
                    // The endpoint address is the region option's ValueData.
                    var client = new SMEVServiceClient("BasicHttpBinding_ISMEVService", new RegionOptionDAO(unitOfWork).Get(68).ValueData);
                    var version = client.GetVersion();
                    client.Close();
                    // answer must not be null; on success ResultText holds the version string
                    // itself.
                    answer.ResultText = string.IsNullOrWhiteSpace(version) ? "Сервис СМЭВ не сообщил свою версию." : version;
                    return !string.IsNullOrWhiteSpace(version);
                }
            }
            catch (Exception ex)
            {
                answer.ResultText = "Сервис СМЭВ недоступен: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Sends the charge to GIS GMP through the SMEV service and marks it sent with the service's answer; then the
        /// application of the charge gets its status through setStatusWaitForPayment, when given. A refusal of the service
        /// comes as an exception.
        /// </summary>
        public bool AddCharge(GISGMPCharge charge, CreateEpguStatus8WithSend setStatusWaitForPayment)
        {
            // In emulation the charge is neither sent nor marked, and the callback is not invoked.
            if (_isEmulation)
            {
                return false;
            }
            using (var unitOfWork = new UnitOfWork(false))
            {
                var client = new SMEVServiceClient("BasicHttpBinding_ISMEVService", new RegionOptionDAO(unitOfWork).Get(68).ValueData);
                string result;
                try
                {
                    result = client.SendCharge(charge.Id, charge.BillSupplierBillID, charge.PguId, charge.TotalAmount, null);
                    client.Close();
                }
                catch
                {
                    // On failure the client is aborted and the exception rethrown, so the charge
                    // stays unmarked and the callback is not called.
                    client.Abort();
                    throw;
                }
                // The in-memory charge and its row are both updated; a null answer is stored as an
                // empty text.
                charge.IsSended = true;
                charge.SendDate = DateTime.Now;
                charge.ChangeStatusText = result ?? string.Empty;
                unitOfWork.ExecuteCommand("UPDATE [dbo].[GISGMPChargeSet] SET [IsSended] = 1, [SendDate] = {0}, [ChangeStatusText] = {1} WHERE [Id] = {2}",
                    charge.SendDate, charge.ChangeStatusText, charge.Id);
            }
            // Invoked after the unit of work is disposed; a null callback is skipped.
            setStatusWaitForPayment?.Invoke(charge.PguId);
            return true;
        }
    }
}
