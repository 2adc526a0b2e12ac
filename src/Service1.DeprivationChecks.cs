using Consts = IS.GTNExpert.Core.Data.Consts;
using IS.GTNExpert.BLL.EPGU;
using IS.GTNExpert.Core.Data;
using IS.GTNExpert.DAL.AdministrativeViolation;
using IS.GTNExpert.DAL.Common;
using IS.GTNExpert.DAL.EPGU;
using IS.GTNExpert.DAL.SMEV;
using IS.GTNExpert.Platform.DAL.Common;
using IS.GTNExpert.UI.Stealing;
using Serilog;
using System;
using System.Configuration.Install;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using IS.GTNExpert.DAL.Common.SMEVServiceReference;
using IS.GTNExpert.DAL.Registration;
using Hangfire;
using Hangfire.Storage.SQLite;
using IS.GTNExpert.DAL.GISGMP;
using System.ServiceModel;
using IS.GTNExpert.DAL.Attraction;

namespace GTNExpertService {
    public partial class Service1 : ServiceBase {
        private partial class Logger
        {
            /// <summary>
            /// Checks the applicant against local administrative-violation records. It writes
            /// progress and outcome to RequestResultAdministration and
            /// RequestStatusCodeAdministration. Codes used here: 1 means accepted, 2 means none
            /// found, 3 means found or missing input. Any exception is only logged to the event
            /// log, so a failed check leaves whatever status was last saved.
            /// </summary>
            private void AdministrationRequest(EPGUCertificateIssueStatement certificate)
            {
                try
                {
                    using (UnitOfWork dc = new UnitOfWork(ConnectionConsts.ConnectionStringServer))
                    {
                        var messages = "";
                        var e1 = "";
                        var e2 = "";
                        var e3 = "";

                        // Surname, first name and birth date are all required. Each missing field
                        // adds its own line to the message.
                        if (string.IsNullOrWhiteSpace(certificate.PhysicalSurname))
                        {
                            e1 = "Не заполнена фамилия"+Environment.NewLine;
                        }
                        if (string.IsNullOrWhiteSpace(certificate.PhysicalFirstname))
                        {
                            e2 = "Не заполнено имя" + Environment.NewLine;
                        }
                        if (!certificate.PhysicalBirthDate.HasValue)
                        {
                            e3 = "Не заполнена дата рождения";
                        }

                        messages = e1 + e2 + e3;
                        if (!string.IsNullOrWhiteSpace(messages))
                        {
                            messages = "Пожалуйста заполните необходимые поля для запроса на лишение по адм. практике:" + Environment.NewLine + messages;
                        }

                        // A non-empty message means some field was missing. The search is skipped
                        // and the message is saved with code 3 in the else branch.
                        if (string.IsNullOrWhiteSpace(messages))
                        {
                            var card = new CarView();

                            // The "accepted" status is saved before the search, so the application
                            // shows progress even if a later step throws.
                            if (certificate.PguId != null)
                            {
                                var certificateStatement = new EPGUCertificateIssueStatementDAO(dc).GetByPguId(certificate.PguId);
                                certificateStatement.RequestResultAdministration = "Запрос принят в обработку";
                                certificateStatement.RequestStatusCodeAdministration = 1;
                                dc.SaveChangesWithoutCheck();
                                certificate = certificateStatement;
                            }

                            string newName = null;

                            if (certificate.PhysicalSurname != null)
                                newName = (certificate.PhysicalSurname + " " + certificate.PhysicalFirstname + " " + certificate.PhysicalMiddlename)
                                    .Replace("\"", "").Replace("'", "").Replace("*", "").Replace("(", "").Replace(")", "").Replace("-", "").Replace("_", "")
                                    .Replace("#", "").Replace(" ", "").ToUpper();

                            // The name is compared with every space and the characters " ' * ( ) -
                            // _ # removed and the rest upper-cased, on both sides. For example,
                            // "Ivanov-Petrov  Ivan" becomes "IVANOVPETROVIVAN". This C# chain and
                            // the SQL REPLACE chain must strip the same characters, or no stored
                            // name will match.
                            long? person = dc.ExecuteQuery<FoundPerson>(@"Select Id, NameNew, BirthDate from (
                    Select
                    id,UPPER(
                    REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(Name,' ',''),'#',''),'_',''),'-',''),')',''),'(',''),'*',''),'""',''),'''','')) as NameNew,
                    BirthDate
                from vwPersonCommon where Inspectorate_Id=ISNULL({1},Inspectorate_Id)) p
                where p.NameNew={0}", newName, null).ToList().Where(x => x.NameNew == newName && x.BirthDate == certificate.PhysicalBirthDate).Select(x => x.Id).FirstOrDefault();

                            bool administrativeViolationExist = false;
                            long? lastStealingId = null;

                            if (person != null)
                            {
                                var p = new PersonViewDAO(dc).GetById(person.Value);

                                if (p.IsDeprivation == true)
                                {
                                    // Only a confiscation that has a certificate number and
                                    // series, and is not yet returned (ReturnDate null or in the
                                    // future), counts as an active deprivation. A person flagged
                                    // IsDeprivation with no such record is treated as having none.
                                    var administrativeViolation = new AdministrativeViolationDAO(dc).AdministrativeViolationViolationByPersonId(p.Id)
                                        .FirstOrDefault(x => x.CertificateIsConfiscation == true && x.CertificateNumber != null && x.CertificateSerie != null &&
                                        (x.AdministrationViolationDecision.ReturnDate == null || x.AdministrationViolationDecision.ReturnDate > DateTime.Now));

                                    if (administrativeViolation != null)
                                    {
                                        administrativeViolationExist = true;
                                        lastStealingId = administrativeViolation.Id;
                                    }
                                    else
                                    {
                                        administrativeViolationExist = false;
                                        lastStealingId = null;
                                    }
                                }
                            }

                            if (administrativeViolationExist == false)
                            {
                                if (certificate.PguId != null)
                                {
                                    if (certificate.RequestResultAdministration != "Отсутствуют лишения по адм. практике" || certificate.RequestStatusCodeAdministration != 2)
                                    {
                                        var certificateStatement = new EPGUCertificateIssueStatementDAO(dc).GetByPguId(certificate.PguId);
                                        certificateStatement.RequestResultAdministration = "Отсутствуют лишения по адм. практике";
                                        certificateStatement.RequestStatusCodeAdministration = 2;
                                        dc.SaveChangesWithoutCheck();
                                    }
                                }
                            }
                            else
                            {
                                if (certificate.PguId != null)
                                {
                                    // The found record's Id goes after '#' so the status text
                                    // points at the violation itself. The write is skipped when
                                    // text and code already match.
                                    if (certificate.RequestResultAdministration != "Есть лишение по адм. практике#" + lastStealingId || certificate.RequestStatusCodeAdministration != 3)
                                    {
                                        var certificateStatement = new EPGUCertificateIssueStatementDAO(dc).GetByPguId(certificate.PguId);
                                        certificateStatement.RequestResultAdministration = "Есть лишение по адм. практике#" + lastStealingId;
                                        certificateStatement.RequestStatusCodeAdministration = 3;
                                        dc.SaveChangesWithoutCheck();
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Here the row is loaded by PguId without the null check used in the
                            // other branch.
                            var certificateStatement = new EPGUCertificateIssueStatementDAO(dc).GetByPguId(certificate.PguId);
                            certificateStatement.RequestResultAdministration = messages;
                            certificateStatement.RequestStatusCodeAdministration = 3;
                            dc.SaveChangesWithoutCheck();
                        }
                    }
                    
                }
                catch (Exception ex)
                {
                    // The source name in each log entry tells which of the three checks failed.
                    // All three use the EPGU event id.
                    eventLog1.WriteEntry("AdministrationRequest: " + Helper.GetFullMessage(ex), EventLogEntryType.Error, (int)Consts.WindowsGTNExpertServiceStateConst.EPGU);
                }
            }

            /// <summary>
            /// Checks the applicant against the traffic police deprivation list
            /// (GibddDeprivationSet). It uses the same required fields and status codes as the
            /// administrative check, written to the Gibdd columns.
            /// </summary>
            private void GibddRequest(EPGUCertificateIssueStatement certificate)
            {
                try
                {
                    using (UnitOfWork dc = new UnitOfWork(ConnectionConsts.ConnectionStringServer))
                    {
                        var messages = "";
                        var e1 = "";
                        var e2 = "";
                        var e3 = "";

                        if (string.IsNullOrWhiteSpace(certificate.PhysicalSurname))
                        {
                            e1 = "Не заполнена фамилия" + Environment.NewLine;
                        }
                        if (string.IsNullOrWhiteSpace(certificate.PhysicalFirstname))
                        {
                            e2 = "Не заполнено имя" + Environment.NewLine;
                        }
                        if (!certificate.PhysicalBirthDate.HasValue)
                        {
                            e3 = "Не заполнена дата рождения";
                        }

                        messages = e1 + e2 + e3;
                        if (!string.IsNullOrWhiteSpace(messages))
                        {
                            messages = "Пожалуйста заполните необходимые поля для запроса по матер. ГИБДД:" + Environment.NewLine + messages;
                        }

                        if (string.IsNullOrWhiteSpace(messages))
                        {
                            if (certificate.PguId != null)
                            {
                                var certificateStatement = new EPGUCertificateIssueStatementDAO(dc).GetByPguId(certificate.PguId);
                                certificateStatement.RequestResultGibdd = "Запрос принят в обработку";
                                certificateStatement.RequestStatusCodeGibdd = 1;
                                dc.SaveChangesWithoutCheck();
                                certificate = certificateStatement;
                            }

                            var exUser = false;

                            // The middle name clause is added only when a middle name is given, so
                            // an applicant without one matches records with any middle name.
                            // Comparison is case-insensitive, and the birth date must match
                            // exactly.
                            var users = dc.ExecuteQuery<GibddDeprivation>(@"Select p.* from GibddDeprivationSet p
                                where UPPER(p.Surname)=UPPER({0}) AND UPPER(p.Firstname)=UPPER({1})" +
                                (certificate.PhysicalMiddlename != null ? "AND UPPER(p.Middlename)=UPPER({2})" : "")
                                + " AND p.BirthDate={3}",
                                    certificate.PhysicalSurname,
                                    certificate.PhysicalFirstname,
                                    certificate.PhysicalMiddlename,
                                    certificate.PhysicalBirthDate).ToList();

                            // An empty list means no deprivation was found and gives code 2.
                            if (users != null)
                            {
                                if (users.Count > 0)
                                {
                                    exUser = true;
                                }
                            }

                            // Only the first matching record's Id is recorded when several match.
                            var gibddDeprId = exUser ? users.First().Id : (long?)null;

                            if (exUser == false)
                            {
                                if (certificate.PguId != null)
                                {
                                    if (certificate.RequestResultGibdd != "Отсутствуют лишения по матер. ГИБДД" || certificate.RequestStatusCodeGibdd != 2)
                                    {
                                        var certificateStatement = new EPGUCertificateIssueStatementDAO(dc).GetByPguId(certificate.PguId);
                                        certificateStatement.RequestResultGibdd = "Отсутствуют лишения по матер. ГИБДД";
                                        certificateStatement.RequestStatusCodeGibdd = 2;
                                        dc.SaveChangesWithoutCheck();
                                    }
                                }
                            }
                            else
                            {
                                if (certificate.PguId != null)
                                {
                                    // The Id of the deprivation record follows '#' in the status
                                    // text. The write is skipped when the stored text and code
                                    // already equal the new ones.
                                    if (certificate.RequestResultGibdd != "Есть лишение по матер. ГИБДД#" + gibddDeprId || certificate.RequestStatusCodeGibdd != 3)
                                    {
                                        var certificateStatement = new EPGUCertificateIssueStatementDAO(dc).GetByPguId(certificate.PguId);
                                        certificateStatement.RequestResultGibdd = "Есть лишение по матер. ГИБДД#" + gibddDeprId;
                                        certificateStatement.RequestStatusCodeGibdd = 3;
                                        dc.SaveChangesWithoutCheck();
                                    }
                                }
                            }
                        }
                        else
                        {
                            var certificateStatement = new EPGUCertificateIssueStatementDAO(dc).GetByPguId(certificate.PguId);
                            certificateStatement.RequestResultGibdd = messages;
                            certificateStatement.RequestStatusCodeGibdd = 3;
                            dc.SaveChangesWithoutCheck();
                        }
                    }

                }
                catch (Exception ex)
                {
                    eventLog1.WriteEntry("GibddRequest: " + Helper.GetFullMessage(ex), EventLogEntryType.Error, (int)Consts.WindowsGTNExpertServiceStateConst.EPGU);
                }
            }

            /// <summary>
            /// Sends an interior ministry inquiry through the SMEV client and maps the stored reply
            /// to the Deprivation status columns. Code 1 means pending, 2 means no active
            /// deprivation, 3 means active deprivation, error or missing input.
            /// </summary>
            private void DeprivationInfoRequest(EPGUCertificateIssueStatement certificate)
            {
                try
                {
                    using (UnitOfWork dc = new UnitOfWork(ConnectionConsts.ConnectionStringServer))
                    {
                        var messages = "";
                        var e1 = "";
                        var e2 = "";
                        var e3 = "";

                        if (string.IsNullOrWhiteSpace(certificate.PhysicalSurname))
                        {
                            e1 = "Не заполнена фамилия" + Environment.NewLine;
                        }
                        if (string.IsNullOrWhiteSpace(certificate.PhysicalFirstname))
                        {
                            e2 = "Не заполнено имя" + Environment.NewLine;
                        }
                        if (!certificate.PhysicalBirthDate.HasValue)
                        {
                            e3 = "Не заполнена дата рождения";
                        }

                        messages = e1 + e2 + e3;
                        if (!string.IsNullOrWhiteSpace(messages))
                        {
                            messages = "Пожалуйста заполните необходимые поля для запроса МВД:" + Environment.NewLine + messages;
                        }

                        if (string.IsNullOrWhiteSpace(messages))
                        {
                            if (certificate.PguId != null)
                            {
                                var certificateStatement = new EPGUCertificateIssueStatementDAO(dc).GetByPguId(certificate.PguId);
                                certificateStatement.RequestResultDeprivation = "Запрос принят в обработку";
                                certificateStatement.RequestStatusCodeDeprivation = 1;
                                dc.SaveChangesWithoutCheck();
                            }

                            // The endpoint address comes from region option 68's ValueData.
                            var regionoption = new RegionOptionDAO(dc).Get(68L);
                            // The request goes out with incoming false and no user or
                            // certificate-issue Id. A missing licence number or document number is
                            // sent as an empty string instead of null.
                            var guid = new SMEVServiceClient(_nameEndPoint, regionoption.ValueData).
                                        RequestAdministrativeViolation(incoming: false,
                                            inspectorId: IS.GTNExpert.Platform.DAL.Common.Current.Inspector_Id,
                                            userId: null,
                                            certificateIssueId: null,
                                            pguId: certificate.PguId,
                                            birthDate: certificate.PhysicalBirthDate,
                                            tc: certificate.NumberDriversLicense != null ? certificate.NumberDriversLicense : "",
                                            surName: certificate.PhysicalSurname,
                                            firstName: certificate.PhysicalFirstname,
                                            middleName: certificate.PhysicalMiddlename,
                                            docSeria: certificate.PhysicalIdentityDocumentNumber != null ? certificate.PhysicalIdentityDocumentNumber : "",
                                            regNumber: "",
                                            docType: "");
                            // The returned guid is used to read back the stored question at once.
                            // If q3 is null, no branch runs and the status stays at "accepted"
                            // with code 1.
                            var q3 = new SMEVQuestionDAO(dc).GetById(guid);
                            if (q3 != null && q3.IsGotResult)
                            {
                                // The outcome is chosen by substring matching on the reply's short
                                // text. The first branch wins: "Оконченное лишение" counts as no
                                // deprivation, so these phrases must not overlap with "Действующее
                                // лишение" checked next. Any other text with a result is stored as
                                // an error.
                                if (q3.ShortResultText.Contains("Лишение отсутствует") || q3.ShortResultText.Contains("Лишения отсутствуют") || q3.ShortResultText.Contains("Постановления по данному лицу не найдены") || q3.ShortResultText.Contains("Оконченное лишение"))
                                {
                                    if (certificate.PguId != null)
                                    {
                                        // The question Id is appended so the status can be traced
                                        // to the SMEV question. Rewriting happens only when text
                                        // or code differ.
                                        if (certificate.RequestResultDeprivation != "Лишения отсутствуют#" + q3.Id || certificate.RequestStatusCodeDeprivation != 2)
                                        {
                                            var certificateStatement = new EPGUCertificateIssueStatementDAO(dc).GetByPguId(certificate.PguId);
                                            certificateStatement.RequestResultDeprivation = "Лишения отсутствуют#" + q3.Id;
                                            certificateStatement.RequestStatusCodeDeprivation = 2;
                                            dc.SaveChangesWithoutCheck();
                                        }
                                    }
                                }
                                else if (q3.ShortResultText.Contains("Действующее лишение"))
                                {
                                    if (certificate.PguId != null)
                                    {
                                        if (certificate.RequestResultDeprivation != "Действующее лишение#" + q3.Id || certificate.RequestStatusCodeDeprivation != 3)
                                        {
                                            var certificateStatement = new EPGUCertificateIssueStatementDAO(dc).GetByPguId(certificate.PguId);
                                            certificateStatement.RequestResultDeprivation = "Действующее лишение#" + q3.Id;
                                            certificateStatement.RequestStatusCodeDeprivation = 3;
                                            dc.SaveChangesWithoutCheck();
                                        }
                                    }
                                }
                                else
                                {
                                    if (certificate.PguId != null)
                                    {
                                        if (certificate.RequestResultDeprivation != "При запросе возникла ошибка#" + q3.Id || certificate.RequestStatusCodeDeprivation != 3)
                                        {
                                            var certificateStatement = new EPGUCertificateIssueStatementDAO(dc).GetByPguId(certificate.PguId);
                                            certificateStatement.RequestResultDeprivation = "При запросе возникла ошибка#" + q3.Id;
                                            certificateStatement.RequestStatusCodeDeprivation = 3;
                                            dc.SaveChangesWithoutCheck();
                                        }
                                    }
                                }
                            }
                            else if (q3 != null && !q3.IsGotResult)
                            {
                                if (q3.ShortResultText.Contains("Ошибка"))
                                {
                                    if (certificate.PguId != null)
                                    {
                                        // When the question Id is 0, there is no stored question
                                        // to point at, so the full ResultText goes into the
                                        // status. Otherwise the Id follows '#'. For example, Id 0
                                        // gives "Ошибка: <text>", and Id 57 gives "Ошибка#57".
                                        if (certificate.RequestResultDeprivation != "Ошибка" + (q3.Id == 0 ? ": " + q3.ResultText : "#" + q3.Id) || certificate.RequestStatusCodeDeprivation != 3)
                                        {
                                            var certificateStatement = new EPGUCertificateIssueStatementDAO(dc).GetByPguId(certificate.PguId);
                                            certificateStatement.RequestResultDeprivation = "Ошибка" + (q3.Id == 0 ? ": " + q3.ResultText : "#" + q3.Id);
                                            certificateStatement.RequestStatusCodeDeprivation = 3;
                                            dc.SaveChangesWithoutCheck();
                                        }
                                    }
                                }
                                else
                                {
                                    // The reply has not arrived yet, so the status goes back to
                                    // code 1 with the question Id attached. A later run can then
                                    // pick up the result.
                                    if (certificate.PguId != null)
                                    {
                                        if (certificate.RequestResultDeprivation != "Запрос принят в обработку#" + q3.Id || certificate.RequestStatusCodeDeprivation != 1)
                                        {
                                            var certificateStatement = new EPGUCertificateIssueStatementDAO(dc).GetByPguId(certificate.PguId);
                                            certificateStatement.RequestResultDeprivation = "Запрос принят в обработку#" + q3.Id;
                                            certificateStatement.RequestStatusCodeDeprivation = 1;
                                            dc.SaveChangesWithoutCheck();
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Missing fields stop the request before anything is sent. Only the
                            // message and code 3 are saved.
                            var certificateStatement = new EPGUCertificateIssueStatementDAO(dc).GetByPguId(certificate.PguId);
                            certificateStatement.RequestResultDeprivation = messages;
                            certificateStatement.RequestStatusCodeDeprivation = 3;
                            dc.SaveChangesWithoutCheck();
                        }
                    }

                }
                catch (Exception ex)
                {
                    eventLog1.WriteEntry("DeprivationInfoRequest: " + Helper.GetFullMessage(ex), EventLogEntryType.Error, (int)Consts.WindowsGTNExpertServiceStateConst.EPGU);
                }
            }
        }
    }
}
