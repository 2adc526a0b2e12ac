/*
 * Runs three deprivation checks for a certificate issue statement and stores each outcome as a
 * text and a numeric code on the stored statement. The first check matches a person by normalized
 * name and birth date and looks at their administrative violations. The second looks up
 * GibddDeprivationSet rows. The third sends an SMEV request and reads back the stored question.
 * Each method opens its own UnitOfWork and first checks for surname, first name and birth date. It
 * then marks the statement as accepted with code 1 before searching, and catches and logs any
 * exception instead of rethrowing.
 */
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
            /// Looks for an administrative-practice deprivation of the applicant and writes the
            /// result into RequestResultAdministration and RequestStatusCodeAdministration of the
            /// statement stored under the same PguId. A hit needs three things: a person row with
            /// matching normalized name and birth date, that person flagged IsDeprivation, and a
            /// violation with a confiscated certificate whose return date has not passed.
            /// </summary>
            private void AdministrationRequest(EPGUCertificateIssueStatement certificate)
            {
                // Any exception below ends in the catch. The method then returns normally, and the
                // last saved status stays, for example code 1 if the failure comes after the
                // accepted step.
                try
                {
                    // The unit of work is opened per call on the server connection string and
                    // disposed when the block ends, so every save in this method goes through this
                    // one context.
                    using (UnitOfWork dc = new UnitOfWork(ConnectionConsts.ConnectionStringServer))
                    {
                        // Each error piece except the last ends with a newline, so the joined text
                        // lists one missing field per line. Example: missing surname and birth
                        // date gives the surname line, then the birth date line. When all three
                        // fields are filled, the joined text is empty.
                        var messages = "";
                        var surnameError = "";
                        var firstNameError = "";
                        var birthDateError = "";

                        if (string.IsNullOrWhiteSpace(certificate.PhysicalSurname))
                        {
                            surnameError = "Не заполнена фамилия"+Environment.NewLine;
                        }
                        if (string.IsNullOrWhiteSpace(certificate.PhysicalFirstname))
                        {
                            firstNameError = "Не заполнено имя" + Environment.NewLine;
                        }
                        if (!certificate.PhysicalBirthDate.HasValue)
                        {
                            birthDateError = "Не заполнена дата рождения";
                        }

                        messages = surnameError + firstNameError + birthDateError;
                        // The header is added only when something is missing. An empty messages
                        // value is the sole condition that lets the search branch run.
                        if (!string.IsNullOrWhiteSpace(messages))
                        {
                            messages = "Пожалуйста заполните необходимые поля для запроса на лишение по адм. практике:" + Environment.NewLine + messages;
                        }

                        if (string.IsNullOrWhiteSpace(messages))
                        {
                            // Before searching, the stored statement is marked accepted with code
                            // 1 and saved. Without a PguId nothing is loaded or saved here, and
                            // every later write in this branch is skipped as well.
                            if (certificate.PguId != null)
                            {
                                var certificateStatement = new EPGUCertificateIssueStatementDAO(dc).GetByPguId(certificate.PguId);
                                certificateStatement.RequestResultAdministration = "Запрос принят в обработку";
                                certificateStatement.RequestStatusCodeAdministration = 1;
                                dc.SaveChangesWithoutCheck();
                                // From here certificate is the reloaded entity. The equality
                                // checks below therefore compare against the accepted text and
                                // code 1 just saved, so the final write in either outcome goes
                                // through.
                                certificate = certificateStatement;
                            }

                            // Stays null only when there is no surname. In that case the query
                            // below filters on a null name.
                            string newName = null;

                            // The name parts are joined with spaces, stripped of quotes,
                            // asterisks, parentheses, hyphens, underscores, hashes and spaces,
                            // then upper-cased, so they match NameNew built the same way in SQL.
                            // Example: surname "Ab-c", first name "D" and no middle name give
                            // "Ab-c D " and then "ABCD". A null middle name concatenates as empty.
                            if (certificate.PhysicalSurname != null)
                                newName = (certificate.PhysicalSurname + " " + certificate.PhysicalFirstname + " " + certificate.PhysicalMiddlename)
                                    .Replace("\"", "").Replace("'", "").Replace("*", "").Replace("(", "").Replace(")", "").Replace("-", "").Replace("_", "")
                                    .Replace("#", "").Replace(" ", "").ToUpper();

                            // SQL removes the same characters from vwPersonCommon.Name and filters
                            // on {0}. Null is passed for {1}, so ISNULL falls back to the row's
                            // own Inspectorate_Id and the search is not narrowed to one
                            // inspectorate. Rows are filtered again in memory by name and exact
                            // birth date, and only the first match's Id is taken, so only one
                            // person is checked when several match.
                            long? personId = dc.ExecuteQuery<FoundPerson>(@"Select Id, NameNew, BirthDate from (
                    Select
                    id,UPPER(
                    REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(Name,' ',''),'#',''),'_',''),'-',''),')',''),'(',''),'*',''),'""',''),'''','')) as NameNew,
                    BirthDate
                from vwPersonCommon where Inspectorate_Id=ISNULL({1},Inspectorate_Id)) p
                where p.NameNew={0}", newName, null).ToList().Where(x => x.NameNew == newName && x.BirthDate == certificate.PhysicalBirthDate).Select(x => x.Id).FirstOrDefault();

                            // Both stay at these defaults when no person matches or the person is
                            // not flagged. Only a qualifying violation sets them.
                            bool administrativeViolationExist = false;
                            long? administrativeViolationId = null;

                            if (personId != null)
                            {
                                var p = new PersonViewDAO(dc).GetById(personId.Value);

                                // IsDeprivation is compared with true, so both null and false skip
                                // the violation search.
                                if (p.IsDeprivation == true)
                                {
                                    // A qualifying violation has a confiscated certificate, a
                                    // recorded number and series, and a decision ReturnDate that
                                    // is unset or still after the current time. Example: a return
                                    // date of yesterday excludes the record, while one of tomorrow
                                    // keeps it. The first qualifying record in DAO order supplies
                                    // the Id.
                                    var administrativeViolation = new AdministrativeViolationDAO(dc).AdministrativeViolationViolationByPersonId(p.Id)
                                        .FirstOrDefault(x => x.CertificateIsConfiscation == true && x.CertificateNumber != null && x.CertificateSerie != null &&
                                        (x.AdministrationViolationDecision.ReturnDate == null || x.AdministrationViolationDecision.ReturnDate > DateTime.Now));

                                    if (administrativeViolation != null)
                                    {
                                        administrativeViolationExist = true;
                                        administrativeViolationId = administrativeViolation.Id;
                                    }
                                    else
                                    {
                                        administrativeViolationExist = false;
                                        administrativeViolationId = null;
                                    }
                                }
                            }

                            // With no qualifying violation the outcome is code 2 with the fixed
                            // no-deprivation text. The save is skipped when the statement already
                            // holds exactly that text and code.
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
                                    if (certificate.RequestResultAdministration != "Есть лишение по адм. практике#" + administrativeViolationId || certificate.RequestStatusCodeAdministration != 3)
                                    {
                                        var certificateStatement = new EPGUCertificateIssueStatementDAO(dc).GetByPguId(certificate.PguId);
                                        certificateStatement.RequestResultAdministration = "Есть лишение по адм. практике#" + administrativeViolationId;
                                        certificateStatement.RequestStatusCodeAdministration = 3;
                                        dc.SaveChangesWithoutCheck();
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Missing fields: the message list itself becomes the result text with
                            // code 3, and no search is made.
                            var certificateStatement = new EPGUCertificateIssueStatementDAO(dc).GetByPguId(certificate.PguId);
                            certificateStatement.RequestResultAdministration = messages;
                            certificateStatement.RequestStatusCodeAdministration = 3;
                            dc.SaveChangesWithoutCheck();
                        }
                    }
                    
                }
                catch (Exception ex)
                {
                    // The entry carries the method name as a prefix and the EPGU category
                    // constant. Nothing is rethrown.
                    eventLog1.WriteEntry("AdministrationRequest: " + Helper.GetFullMessage(ex), EventLogEntryType.Error, Consts.WindowsGTNExpertServiceStateConst.EPGU);
                }
            }

            /// <summary>
            /// Has the same shape as AdministrationRequest, but searches GibddDeprivationSet
            /// directly by name and birth date. Results go to RequestResultGibdd and
            /// RequestStatusCodeGibdd.
            /// </summary>
            private void GibddRequest(EPGUCertificateIssueStatement certificate)
            {
                try
                {
                    using (UnitOfWork dc = new UnitOfWork(ConnectionConsts.ConnectionStringServer))
                    {
                        // Validation matches AdministrationRequest; only the header text differs,
                        // naming this check.
                        var messages = "";
                        var surnameError = "";
                        var firstNameError = "";
                        var birthDateError = "";

                        if (string.IsNullOrWhiteSpace(certificate.PhysicalSurname))
                        {
                            surnameError = "Не заполнена фамилия" + Environment.NewLine;
                        }
                        if (string.IsNullOrWhiteSpace(certificate.PhysicalFirstname))
                        {
                            firstNameError = "Не заполнено имя" + Environment.NewLine;
                        }
                        if (!certificate.PhysicalBirthDate.HasValue)
                        {
                            birthDateError = "Не заполнена дата рождения";
                        }

                        messages = surnameError + firstNameError + birthDateError;
                        if (!string.IsNullOrWhiteSpace(messages))
                        {
                            messages = "Пожалуйста заполните необходимые поля для запроса по матер. ГИБДД:" + Environment.NewLine + messages;
                        }

                        if (string.IsNullOrWhiteSpace(messages))
                        {
                            // The accepted mark is saved, and certificate is swapped for the saved
                            // entity, so the later comparisons see the accepted text and code 1.
                            if (certificate.PguId != null)
                            {
                                var certificateStatement = new EPGUCertificateIssueStatementDAO(dc).GetByPguId(certificate.PguId);
                                certificateStatement.RequestResultGibdd = "Запрос принят в обработку";
                                certificateStatement.RequestStatusCodeGibdd = 1;
                                dc.SaveChangesWithoutCheck();
                                certificate = certificateStatement;
                            }

                            var deprivationFound = false;

                            // Surname and first name are compared case-insensitively, with UPPER
                            // on both sides, and the birth date must match exactly. The middle
                            // name clause is added only when the statement has a middle name.
                            // Example: without one, rows match whatever their Middlename holds;
                            // with one, the row's Middlename must match too. All four values are
                            // always passed, so {2} goes unused when its clause is left out.
                            var deprivations = dc.ExecuteQuery<GibddDeprivation>(@"Select p.* from GibddDeprivationSet p
                                where UPPER(p.Surname)=UPPER({0}) AND UPPER(p.Firstname)=UPPER({1})" +
                                (certificate.PhysicalMiddlename != null ? "AND UPPER(p.Middlename)=UPPER({2})" : "")
                                + " AND p.BirthDate={3}",
                                    certificate.PhysicalSurname,
                                    certificate.PhysicalFirstname,
                                    certificate.PhysicalMiddlename,
                                    certificate.PhysicalBirthDate).ToList();

                            if (deprivations != null)
                            {
                                if (deprivations.Count > 0)
                                {
                                    deprivationFound = true;
                                }
                            }

                            // Only the first row's Id is kept. It is appended after '#' in the
                            // found text so the status names that record, and it stays null when
                            // no row matched.
                            var gibddDeprId = deprivationFound ? deprivations.First().Id : (long?)null;

                            // With no rows the outcome is code 2 with the fixed no-deprivation
                            // text. The save is skipped when text and code already match.
                            if (deprivationFound == false)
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
                                    // With a match the outcome is code 3 with the record Id after
                                    // '#'. The write is skipped when the same text and code are
                                    // already stored.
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
                            // Missing fields give code 3 with the message list as the result text.
                            var certificateStatement = new EPGUCertificateIssueStatementDAO(dc).GetByPguId(certificate.PguId);
                            certificateStatement.RequestResultGibdd = messages;
                            certificateStatement.RequestStatusCodeGibdd = 3;
                            dc.SaveChangesWithoutCheck();
                        }
                    }

                }
                catch (Exception ex)
                {
                    // Logged with this method's name as the prefix. The exception is swallowed
                    // like in the other checks.
                    eventLog1.WriteEntry("GibddRequest: " + Helper.GetFullMessage(ex), EventLogEntryType.Error, Consts.WindowsGTNExpertServiceStateConst.EPGU);
                }
            }

            /// <summary>
            /// Sends the applicant's data through SMEVServiceClient.RequestAdministrativeViolation,
            /// then maps the stored question's result text to RequestResultDeprivation and
            /// RequestStatusCodeDeprivation. Unlike the other two checks, the result may still be
            /// pending, in which case code 1 is written again together with the question Id.
            /// </summary>
            private void DeprivationInfoRequest(EPGUCertificateIssueStatement certificate)
            {
                try
                {
                    using (UnitOfWork dc = new UnitOfWork(ConnectionConsts.ConnectionStringServer))
                    {
                        // Validation matches the other checks; only the header text differs.
                        var messages = "";
                        var surnameError = "";
                        var firstNameError = "";
                        var birthDateError = "";

                        if (string.IsNullOrWhiteSpace(certificate.PhysicalSurname))
                        {
                            surnameError = "Не заполнена фамилия" + Environment.NewLine;
                        }
                        if (string.IsNullOrWhiteSpace(certificate.PhysicalFirstname))
                        {
                            firstNameError = "Не заполнено имя" + Environment.NewLine;
                        }
                        if (!certificate.PhysicalBirthDate.HasValue)
                        {
                            birthDateError = "Не заполнена дата рождения";
                        }

                        messages = surnameError + firstNameError + birthDateError;
                        if (!string.IsNullOrWhiteSpace(messages))
                        {
                            messages = "Пожалуйста заполните необходимые поля для запроса МВД:" + Environment.NewLine + messages;
                        }

                        if (string.IsNullOrWhiteSpace(messages))
                        {
                            // The accepted mark is saved, but certificate is not replaced here.
                            // The equality checks below therefore compare against the values on
                            // the statement passed in.
                            if (certificate.PguId != null)
                            {
                                var certificateStatement = new EPGUCertificateIssueStatementDAO(dc).GetByPguId(certificate.PguId);
                                certificateStatement.RequestResultDeprivation = "Запрос принят в обработку";
                                certificateStatement.RequestStatusCodeDeprivation = 1;
                                dc.SaveChangesWithoutCheck();
                            }

                            // The region option with key 68 supplies ValueData, which is passed
                            // together with _nameEndPoint to build the client.
                            var regionOptionSMEV3 = new RegionOptionDAO(dc).Get(68L);
                            // Null license and identity document numbers are sent as empty
                            // strings. The registration number and document type are always empty,
                            // userId and certificateIssueId are null, and the inspector comes from
                            // Current.Inspector_Id.
                            var questionId = new SMEVServiceClient(_nameEndPoint, regionOptionSMEV3.ValueData).
                                        RequestAdministrativeViolation(incoming: false,
                                            inspectorId: Current.Inspector_Id,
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
                            // The returned id is used to read back the stored question at once.
                            // If question is null, no branch runs and the status stays at "accepted"
                            // with code 1.
                            var question = new SMEVQuestionDAO(dc).GetById(questionId);
                            // Once a result is in, the short text is matched by substring, and the
                            // four absence or ended-deprivation phrases are checked first. A text
                            // containing one of them is therefore recorded as code 2 even if it
                            // also holds the in-force phrase. An in-force deprivation gives code
                            // 3, and any other text gives an error status with code 3. Each text
                            // ends with '#' and the question Id.
                            if (question != null && question.IsGotResult)
                            {
                                if (question.ShortResultText.Contains("Лишение отсутствует") || question.ShortResultText.Contains("Лишения отсутствуют") || question.ShortResultText.Contains("Постановления по данному лицу не найдены") || question.ShortResultText.Contains("Оконченное лишение"))
                                {
                                    if (certificate.PguId != null)
                                    {
                                        if (certificate.RequestResultDeprivation != "Лишения отсутствуют#" + question.Id || certificate.RequestStatusCodeDeprivation != 2)
                                        {
                                            var certificateStatement = new EPGUCertificateIssueStatementDAO(dc).GetByPguId(certificate.PguId);
                                            certificateStatement.RequestResultDeprivation = "Лишения отсутствуют#" + question.Id;
                                            certificateStatement.RequestStatusCodeDeprivation = 2;
                                            dc.SaveChangesWithoutCheck();
                                        }
                                    }
                                }
                                else if (question.ShortResultText.Contains("Действующее лишение"))
                                {
                                    if (certificate.PguId != null)
                                    {
                                        if (certificate.RequestResultDeprivation != "Действующее лишение#" + question.Id || certificate.RequestStatusCodeDeprivation != 3)
                                        {
                                            var certificateStatement = new EPGUCertificateIssueStatementDAO(dc).GetByPguId(certificate.PguId);
                                            certificateStatement.RequestResultDeprivation = "Действующее лишение#" + question.Id;
                                            certificateStatement.RequestStatusCodeDeprivation = 3;
                                            dc.SaveChangesWithoutCheck();
                                        }
                                    }
                                }
                                else
                                {
                                    if (certificate.PguId != null)
                                    {
                                        if (certificate.RequestResultDeprivation != "При запросе возникла ошибка#" + question.Id || certificate.RequestStatusCodeDeprivation != 3)
                                        {
                                            var certificateStatement = new EPGUCertificateIssueStatementDAO(dc).GetByPguId(certificate.PguId);
                                            certificateStatement.RequestResultDeprivation = "При запросе возникла ошибка#" + question.Id;
                                            certificateStatement.RequestStatusCodeDeprivation = 3;
                                            dc.SaveChangesWithoutCheck();
                                        }
                                    }
                                }
                            }
                            else if (question != null && !question.IsGotResult)
                            {
                                // While no result has arrived, a short text containing the error
                                // word gives code 3. When question.Id is 0, the text carries ": "
                                // and ResultText instead of '#' and the Id. Example: Id 0 gives
                                // the error word, a colon and the result text, while Id 15 gives
                                // the error word followed by "#15".
                                if (question.ShortResultText.Contains("Ошибка"))
                                {
                                    if (certificate.PguId != null)
                                    {
                                        if (certificate.RequestResultDeprivation != "Ошибка" + (question.Id == 0 ? ": " + question.ResultText : "#" + question.Id) || certificate.RequestStatusCodeDeprivation != 3)
                                        {
                                            var certificateStatement = new EPGUCertificateIssueStatementDAO(dc).GetByPguId(certificate.PguId);
                                            certificateStatement.RequestResultDeprivation = "Ошибка" + (question.Id == 0 ? ": " + question.ResultText : "#" + question.Id);
                                            certificateStatement.RequestStatusCodeDeprivation = 3;
                                            dc.SaveChangesWithoutCheck();
                                        }
                                    }
                                }
                                else
                                {
                                    // Any other pending text keeps code 1. The accepted text now
                                    // ends with '#' and the question Id, so it names the question
                                    // awaiting an answer.
                                    if (certificate.PguId != null)
                                    {
                                        if (certificate.RequestResultDeprivation != "Запрос принят в обработку#" + question.Id || certificate.RequestStatusCodeDeprivation != 1)
                                        {
                                            var certificateStatement = new EPGUCertificateIssueStatementDAO(dc).GetByPguId(certificate.PguId);
                                            certificateStatement.RequestResultDeprivation = "Запрос принят в обработку#" + question.Id;
                                            certificateStatement.RequestStatusCodeDeprivation = 1;
                                            dc.SaveChangesWithoutCheck();
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Missing fields give code 3 with the message list as the result text,
                            // and no SMEV request is sent.
                            var certificateStatement = new EPGUCertificateIssueStatementDAO(dc).GetByPguId(certificate.PguId);
                            certificateStatement.RequestResultDeprivation = messages;
                            certificateStatement.RequestStatusCodeDeprivation = 3;
                            dc.SaveChangesWithoutCheck();
                        }
                    }

                }
                catch (Exception ex)
                {
                    // Logged with this method's name as the prefix. Failures of the service call
                    // or the database both end here.
                    eventLog1.WriteEntry("DeprivationInfoRequest: " + Helper.GetFullMessage(ex), EventLogEntryType.Error, Consts.WindowsGTNExpertServiceStateConst.EPGU);
                }
            }
        }
    }
}
