/*
 * Runs the checks the service makes for EPGU statements and records each outcome on the stored
 * statement as a result text plus a numeric status code. FNSRequest checks the applicant's INN and
 * OGRN lengths on a car registration statement. If they pass, it sends an FNS request through the
 * SMEV service client; otherwise it writes an error or a not-applicable status.
 * CheckCertificateEPGU loads each certificate-issue claim, sets the shared Current.Inspector and
 * Current.Inspectorate from the auto-inspector option, and then calls five requests in a fixed
 * order, starting with CertificateRequest. CertificateRequest searches registered certificates by
 * normalized full name and birth date and reports whether any requested category is already held.
 * Across these methods the codes are 1 on acceptance, 2 when nothing is found, 3 for a field error
 * or a found certificate, and 4 when the check does not apply; each method catches its own
 * exceptions and writes them to eventLog1.
 */
using Consts = IS.GTNExpert.Core.Data.Consts;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceProcess;
using System.Web;
using System.Web.Script.Serialization;
using Hangfire;
using IS.GTNExpert.BLL.EPGU;
using IS.GTNExpert.Core.Configuration;
using IS.GTNExpert.Core.Data;
using IS.GTNExpert.DAL.AdministrativeViolation;
using IS.GTNExpert.DAL.Attraction;
using IS.GTNExpert.DAL.Certificate;
using IS.GTNExpert.DAL.Common;
using IS.GTNExpert.DAL.EPGU;
using IS.GTNExpert.DAL.Exam;
using IS.GTNExpert.DAL.GISGMP;
using IS.GTNExpert.DAL.SMEV;
using IS.GTNExpert.Platform.BLL;
using IS.GTNExpert.Platform.Common;
using IS.GTNExpert.Platform.Core.Data;
using IS.GTNExpert.Platform.DAL.Common;
using IS.GTNExpert.UI.Stealing;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.VisualBasic;
using Person = IS.GTNExpert.Core.Data.Person;

namespace GTNExpertService
{
    public partial class Service1 : ServiceBase
    {
        private partial class Logger
        {
            /// <summary>
            /// Physical applicants get an FNS request only when PhysicalPersonGroup is 2; juridical
            /// applicants always qualify. Both depend on string length only, since the characters
            /// themselves are never checked for digits.
            /// </summary>
            private void FNSRequest(EPGUCarRegistrationStatement car)
            {
                try
                {
                    // INN and OGRN are picked once from the physical or juridical pair, so both
                    // request branches below send the same values that were validated.
                    string inn = (car.IsPhysical ? car.PhysicalInn : car.JuridicalInn);
                    string ogrn = (car.IsPhysical ? car.PhysicalOgrn : car.JuridicalOgrn);
                    // Each status write reloads the statement by PguId through this unit of work
                    // and saves it there; the car object that was passed in is never modified.
                    using (var uow = new UnitOfWork(ConnectionConsts.ConnectionStringServer))
                    {
                        if (car.IsPhysical)
                        {
                            // Physical rule: a 12-character INN and a 15-character OGRN. For
                            // example, an INN of 12 characters with a null OGRN falls through to
                            // the error branch below.
                            if (car.PhysicalPersonGroup == 2 && car.PhysicalInn != null &&
                                car.PhysicalInn.Length == 12 && car.PhysicalOgrn != null && car.PhysicalOgrn.Length == 15)
                            {
                                // The ValueData of region option 68 is passed to the SMEV client
                                // as its second constructor argument, next to the configured
                                // endpoint name.
                                var regionOptionSMEV3 = new RegionOptionDAO(uow).Get(68);
                                var ws = new IS.GTNExpert.DAL.Common.SMEVServiceReference.SMEVServiceClient(_nameEndPoint, regionOptionSMEV3.ValueData);
                                long? id = null;

                                    // When region option 161 holds exactly "1", FNSRequestSmev3 is
                                    // used with null as its last argument. Any other value uses
                                    // FNSRequest, which here receives the OGRN again as its last
                                    // argument; the juridical branch passes "" there instead. The
                                    // first argument is false for physical applicants and true for
                                    // juridical ones.
                                    if (new RegionOptionDAO(uow).Get(161).ValueData == "1")
                                        id = ws.FNSRequestSmev3(false, Current.Inspector_Id, null, car.PguId, inn, ogrn, null);
                                    else
                                        id = ws.FNSRequest(false, Current.Inspector_Id, null, car.PguId, inn, ogrn, ogrn);
                                // The client is closed only after a call returns; if the call
                                // throws, control jumps to the outer catch and no status is
                                // written.
                                ws.Close();

                                // A failure while recording status 1 is logged; the request has
                                // already been sent even if the status was never saved.
                                try
                                {
                                    if (car.PguId != null)
                                    {
                                        // If no statement matches PguId, the resulting exception
                                        // is caught by the inner catch just below, so it is logged
                                        // but does not reach the outer handler.
                                        var statement = new EPGUCarRegistrationStatementDAO(uow).GetByPguId(car.PguId);
                                        // The returned id is appended after "#"; for example id
                                        // 123 gives "...#123", while a null id leaves nothing
                                        // after the "#".
                                        statement.RequestResultFNS = $"Запрос принят в обработку#{id}";
                                        statement.RequestStatusCodeFNS = 1;
                                        uow.SaveChangesWithoutCheck();
                                    }
                                }
                                catch (Exception ex)
                                {
                                    eventLog1.WriteEntry($"FNSRequest: {ex.GetFullMessage()}", EventLogEntryType.Error,
                                        Consts.WindowsGTNExpertServiceStateConst.EPGU);
                                }
                            }
                            else
                            {
                                // Any group other than 2 makes the FNS check not applicable:
                                // status 4 is written and no request is sent.
                                if (car.PhysicalPersonGroup != 2)
                                {
                                    if (car.PguId != null)
                                    {
                                        var statement = new EPGUCarRegistrationStatementDAO(uow).GetByPguId(car.PguId);
                                        statement.RequestResultFNS = "Не предусмотрен";
                                        statement.RequestStatusCodeFNS = 4;
                                        uow.SaveChangesWithoutCheck();
                                    }
                                }
                                else
                                {
                                    // The INN and OGRN are checked independently, so the message
                                    // can list one or both problems. Each line ends with a comma
                                    // and a newline, and a closing request to fill in the fields
                                    // always follows.
                                    string s = "";
                                    // A null value and a wrong length are mutually exclusive here,
                                    // so a field contributes at most one line.
                                    if (car.PhysicalInn == null)
                                    {
                                        s +="Не заполнен ИНН,"+Environment.NewLine;
                                    }
                                    else if (car.PhysicalInn.Length != 12)
                                    {
                                        s +="ИНН должен иметь длину 12 цифр,"+Environment.NewLine;
                                    }

                                    if (car.PhysicalOgrn == null)
                                    {
                                        s +="Не заполнен ОГРН,"+Environment.NewLine;
                                    }else if (car.PhysicalOgrn.Length != 15)
                                    {
                                        s +=  "ОГРН должен иметь длину 15 цифр,"+Environment.NewLine;
                                    }
                                    s += "пожалуйста заполните необходимые поля для запроса из ФНС.";
                                    if (car.PguId != null)
                                    {
                                        var statement = new EPGUCarRegistrationStatementDAO(uow).GetByPguId(car.PguId);
                                        // The message is appended straight after the "Ошибка"
                                        // prefix with no separator, and status 3 marks the
                                        // validation failure.
                                        statement.RequestResultFNS = string.Format("Ошибка{0}",
                                                s
                                            );
                                        statement.RequestStatusCodeFNS = 3;
                                        uow.SaveChangesWithoutCheck();
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Juridical rule: a 10-character INN and a 13-character OGRN, with no
                            // person-group condition.
                            if (car.JuridicalInn != null && car.JuridicalInn.Length == 10 && car.JuridicalOgrn != null && car.JuridicalOgrn.Length == 13)
                            {
                                var regionOptionSMEV3 = new RegionOptionDAO(uow).Get(68);
                                var ws = new IS.GTNExpert.DAL.Common.SMEVServiceReference.SMEVServiceClient(_nameEndPoint, regionOptionSMEV3.ValueData);
                               long? id = null;

                                    // This is the same option-161 switch as in the physical
                                    // branch. Here FNSRequest receives "" as its last argument
                                    // where the physical branch passes the OGRN.
                                    if (new RegionOptionDAO(uow).Get(161).ValueData == "1")
                                        id = ws.FNSRequestSmev3(true, Current.Inspector_Id, null, car.PguId, inn, ogrn, null);
                                    else
                                        id = ws.FNSRequest(true, Current.Inspector_Id, null, car.PguId, inn, ogrn, "");
                                ws.Close();

                                try
                                {
                                    if (car.PguId != null)
                                    {
                                        var statement = new EPGUCarRegistrationStatementDAO(uow).GetByPguId(car.PguId);
                                        statement.RequestResultFNS = $"Запрос принят в обработку#{id}";
                                        statement.RequestStatusCodeFNS = 1;
                                        uow.SaveChangesWithoutCheck();
                                    }
                                }
                                catch (Exception ex)
                                {
                                    eventLog1.WriteEntry($"FNSRequest: {ex.GetFullMessage()}", EventLogEntryType.Error,
                                        Consts.WindowsGTNExpertServiceStateConst.EPGU);
                                }
                            }
                            else
                            {
                                // The message is built the same way as in the physical branch,
                                // using the 10 and 13 character limits and a shorter closing
                                // sentence.
                                string s = "";
                                if (car.JuridicalInn == null)
                                {
                                    s +="Не заполнен ИНН,"+Environment.NewLine;
                                }else if (car.JuridicalInn.Length != 10)
                                {
                                    s +="ИНН должен иметь длину 10 цифр,"+Environment.NewLine;
                                }

                                if (car.JuridicalOgrn == null)
                                {
                                    s +="Не заполнен ОГРН,"+Environment.NewLine;
                                }else if (car.JuridicalOgrn.Length != 13)
                                {
                                    s +=  "ОГРН должен иметь длину 13 цифр,"+Environment.NewLine;
                                }
                                s += "пожалуйста заполните необходимые поля для запроса.";
                                
                                if (car.PguId != null)
                                {
                                    var statement = new EPGUCarRegistrationStatementDAO(uow).GetByPguId(car.PguId);
                                    // Status 3 with the "Ошибка" prefix mirrors the physical
                                    // validation failure above.
                                    statement.RequestResultFNS = string.Format("Ошибка{0}",
                                            s
                                       );
                                    statement.RequestStatusCodeFNS = 3;
                                    uow.SaveChangesWithoutCheck();
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure not caught by the inner handlers, including a failed SMEV call
                    // or a failed option lookup, ends up here and is written with the EPGU
                    // constant as the event id.
                    eventLog1.WriteEntry($"FNSRequest: {ex.GetFullMessage()}", EventLogEntryType.Error,
                        Consts.WindowsGTNExpertServiceStateConst.EPGU);
                }
            }

            /// <summary>
            /// Processes the claims in list order. The single try wraps the whole loop, so an
            /// exception thrown here, such as a missing inspector, stops every remaining claim, not
            /// just the current one.
            /// </summary>
            public void CheckCertificateEPGU(List<long> listClaim)
            {
                try
                {
                    // An empty list does nothing. A duplicate id is processed again in full.
                    foreach (var claimId in listClaim)
                    {
                        // Each claim gets its own unit of work. CertificateRequest opens a
                        // separate one and reloads the statement by PguId.
                        using (var uow = new UnitOfWork(ConnectionConsts.ConnectionStringServer))
                        {
                            var statement = new EPGUCertificateIssueStatementDAO(uow).GetById(claimId);
                            // An option value of "0" means no inspector is configured. Any other
                            // value must convert to a long, or Convert.ToInt64 throws and the loop
                            // ends.
                            if (InspectorateAutoId.ValueData != "0")
                            {
                                Current.Inspector =
                                    new InspectorDAO(uow).GetById(Convert.ToInt64(InspectorateAutoId.ValueData));
                            }
                            else
                            {
                                Current.Inspector = null;
                            }
                            
                            // Current.Inspector and Current.Inspectorate are shared state that is
                            // overwritten for every claim, and both must be set before the five
                            // requests below run.
                            if (Current.Inspector == null)
                                throw new ApplicationException(
                                    $"Не найден авто-инспектор с ID: {InspectorateAutoId.ValueData}.");
                            Current.Inspectorate = Current.Inspector.Inspectorate;
                            if (Current.Inspectorate == null)
                                throw new ApplicationException(
                                    $"Не найдена авто-инспекция с ID: {InspectorateAutoId.ValueData}.");

                            // The five requests run in this order on the same statement object.
                            // CertificateRequest catches its own errors, so its failure does not
                            // stop the calls that follow.
                            CertificateRequest(statement);
                            AdministrationRequest(statement);
                            GibddRequest(statement);
                            DeprivationInfoRequest(statement);
                            USMTRequest(statement);

                        }

                    }
                }
                catch (Exception ex)
                {
                    eventLog1.WriteEntry($"CheckCertificateEPGU: {ex.GetFullMessage()}", EventLogEntryType.Error,
                    Consts.WindowsGTNExpertServiceStateConst.EPGU);
                }
            }
            
            /// <summary>
            /// Outcomes: "CertificateIssueChange" is not applicable (status 4); a missing surname,
            /// first name or birth date gives status 3 with the list of gaps; otherwise status 1 is
            /// written first and then replaced by 2 (no matching category) or 3 (a category is
            /// already held).
            /// </summary>
            private void CertificateRequest(EPGUCertificateIssueStatement certificate)
            {
                try
                {
                    using (var uow = new UnitOfWork(ConnectionConsts.ConnectionStringServer))
                    {
                        // Only the change service is excluded; every other ServiceCode, including
                        // null, goes through the certificate check.
                        if (certificate.ServiceCode != "CertificateIssueChange")
                        {
                            string s = "";
                            // The surname and first name count as missing when they are empty or
                            // whitespace. The middle name is optional and is not checked.
                            if (string.IsNullOrWhiteSpace(certificate.PhysicalSurname))
                            {
                                s += "Не заполнена фамилия" + Environment.NewLine;
                            }
                            if (string.IsNullOrWhiteSpace(certificate.PhysicalFirstname))
                            {
                                s += "Не заполнено имя" + Environment.NewLine;
                            }
                            if (!certificate.PhysicalBirthDate.HasValue)
                            {
                                s += "Не заполнена дата рождения";
                            }

                            // The header is added only when at least one field is missing, so an
                            // empty s still means all required fields are present.
                            if (!string.IsNullOrWhiteSpace(s))
                            {
                                s = "Пожалуйста заполните необходимые поля для запроса на наличие категорий:" + Environment.NewLine + s;
                            }

                            // Note that status 3 is also used below for a found certificate, so
                            // only the result text tells a field error apart from a match.
                            if (string.IsNullOrWhiteSpace(s))
                            {
                                if (certificate.PguId != null)
                                {
                                    // The row is marked as accepted before the search. Reassigning
                                    // certificate makes the code below read the reloaded row,
                                    // including its new status.
                                    var statement = new EPGUCertificateIssueStatementDAO(uow).GetByPguId(certificate.PguId);
                                    statement.RequestResultCertificate = "Запрос принят в обработку";
                                    statement.RequestStatusCodeCertificate = 1;
                                    uow.SaveChangesWithoutCheck();
                                    // Without a PguId the original object is kept and no status is
                                    // ever written, although the search still runs.
                                    certificate = statement;
                                }

                                    string foundCategories = "";
                                    bool find = false;
                                    // The full name is normalized by joining surname, first name
                                    // and middle name, stripping quotes, apostrophes, * ( ) - _ #
                                    // and spaces, and upper-casing the result. For example,
                                    // "Ivanov-Petrov", "Ivan" and a null middle name give
                                    // "IVANOVPETROVIVAN".
                                    string newName = certificate.PhysicalSurname==null?null:(certificate.PhysicalSurname+" "+certificate.PhysicalFirstname+" "+certificate.PhysicalMiddlename).Replace(@"""","").Replace(@"'","").Replace(@"*","").Replace(@"(","").Replace(@")","").Replace(@"-","").Replace(@"_","").Replace(@"#","").Replace(@" ","").ToUpper();
                                    // The SQL applies the same stripping and UPPER to Fullname in
                                    // vwRegisterCertificate, so both sides are comparable. Because
                                    // the second argument is null, ISNULL falls back to each row's
                                    // own Inspectorate_Id, which means the search is not limited
                                    // to one inspectorate.
                                    var foundCertificates =
                                        uow.ExecuteQuery<FoundPersonCert>(@"Select id, Categories, NameNew, BirthDate from (
                                Select id, Categories,UPPER(
                                REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(Fullname,' ',''),'#',''),'_',''),'-',''),')',''),'(',''),'*',''),'""',''),'''','')) as NameNew,
                                BirthDate
                            from vwRegisterCertificate where Inspectorate_Id=ISNULL({1},Inspectorate_Id)) p
                            where p.NameNew={0}"
                                            , newName,
                                            null).ToList().Where(x =>
                                            {
                                                // The name is compared again in C# with ordinal
                                                // equality, which is stricter than the SQL
                                                // comparison can be under its collation.
                                                if (x.NameNew == newName)
                                                {
                                                    // Birth dates match only when both are missing or
                                                    // both are present and equal. Equality here is on
                                                    // the full DateTime, so a differing time part
                                                    // rejects the row.
                                                    if (x.BirthDate.HasValue != certificate.PhysicalBirthDate.HasValue)
                                                        return false;
                                                    if (x.BirthDate.HasValue==false)
                                                        return true;
                                                    if (x.BirthDate.GetValueOrDefault()==certificate.PhysicalBirthDate.GetValueOrDefault())
                                                        return true;
                                                }

                                                return false;
                                            }).ToList();

                                    // Each row's Categories text is followed by a comma. For
                                    // example, rows "B,C" and "AI" give "B,C,AI,", so "item," can
                                    // be searched for as a token.
                                    if (foundCertificates.Count>0)
                                    {
                                        foreach (var item in foundCertificates)
                                        {
                                            foundCategories += item.Categories;
                                            foundCategories += ",";
                                        }
                                    }
                                    // Both theory and practice flags add the same code, so a
                                    // category can appear more than once. The order is AI to AIV,
                                    // then B to F, ПДД and Эл.пр., and that order decides which
                                    // match is reported.
                                    List<string> requestedCategories = new List<string>();
                                    if (certificate.TheoryAI == true) requestedCategories.Add("AI");
                                    if (certificate.PracticeAI == true) requestedCategories.Add("AI");
                                    if (certificate.TheoryAII == true) requestedCategories.Add("AII");
                                    if (certificate.PracticeAII == true) requestedCategories.Add("AII");
                                    if (certificate.TheoryAIII == true) requestedCategories.Add("AIII");
                                    if (certificate.PracticeAIII == true) requestedCategories.Add("AIII");
                                    if (certificate.TheoryAIV == true) requestedCategories.Add("AIV");
                                    if (certificate.PracticeAIV == true) requestedCategories.Add("AIV");
                                    if (certificate.TheoryBOperationOfCar == true) requestedCategories.Add("B");
                                    if (certificate.TheoryBSafeExploitation == true) requestedCategories.Add("B");
                                    if (certificate.PracticeB == true) requestedCategories.Add("B");
                                    if (certificate.TheoryCOperationOfCar == true) requestedCategories.Add("C");
                                    if (certificate.TheoryCSafeExploitation == true) requestedCategories.Add("C");
                                    if (certificate.PracticeC == true) requestedCategories.Add("C");
                                    if (certificate.TheoryDOperationOfCar == true) requestedCategories.Add("D");
                                    if (certificate.TheoryDSafeExploitation == true) requestedCategories.Add("D");
                                    if (certificate.PracticeD == true) requestedCategories.Add("D");
                                    if (certificate.TheoryEOperationOfCar == true) requestedCategories.Add("E");
                                    if (certificate.TheoryESafeExploitation == true) requestedCategories.Add("E");
                                    if (certificate.PracticeE == true) requestedCategories.Add("E");
                                    if (certificate.TheoryFOperationOfCar == true) requestedCategories.Add("F");
                                    if (certificate.TheoryFSafeExploitation == true) requestedCategories.Add("F");
                                    if (certificate.PracticeF == true) requestedCategories.Add("F");
                                    if (certificate.TheoryPDD == true) requestedCategories.Add("ПДД");
                                    if (certificate.TheoryElectricDrive == true) requestedCategories.Add("Эл.пр.");
                                    if (certificate.PracticeElectricDrive == true) requestedCategories.Add("Эл.пр.");
                                    string matchedCategory = null;
                                    // The first requested code found wins. For example, requesting
                                    // B and C against "C," picks C and sets find.
                                    foreach (var item in requestedCategories)
                                    {
                                        // This is a substring test, so a requested code matches
                                        // wherever "code," appears inside the joined text.
                                        if (!string.IsNullOrEmpty(foundCategories) && foundCategories.Contains(item + ","))
                                        {
                                            find = true;
                                            matchedCategory = item;
                                            break;
                                        }
                                    }

                                    // The id is taken from the last matching row, not the first.
                                    // When matchedCategory is null, matchedCategory + "," is just
                                    // ",", so any row gives an id even though find stays false.
                                    long? id = null;
                                    foreach (var item in foundCertificates)
                                    {
                                        if ((item.Categories + ",").Contains(matchedCategory + ","))
                                        {
                                            id = item.Id;
                                        }
                                    }


                                    // With no match, status 2 is recorded. With a match, status 3
                                    // is recorded together with the id from the loop above.
                                    if (find == false)
                                    {
                                        if (certificate.PguId != null)
                                        {
                                            // The status is written only when it differs from
                                            // the row as saved above.
                                            if (!(certificate.RequestResultCertificate == "Удостоверений с данными категориями не найдено" &&
                                                  certificate.RequestStatusCodeCertificate ==2))
                                            {
                                                var statement = new EPGUCertificateIssueStatementDAO(uow).GetByPguId(certificate.PguId);
                                                statement.RequestResultCertificate = "Удостоверений с данными категориями не найдено";
                                                statement.RequestStatusCodeCertificate = 2;
                                                uow.SaveChangesWithoutCheck();
                                            }
                                        }
                                    }
                                    else
                                    {
                                        if (certificate.PguId != null)
                                        {
                                            // The result text embeds the certificate id. A null id
                                            // leaves the text ending in "#".
                                            if (!(certificate.RequestResultCertificate == "Найдено удостоверение с данной категорией#" + id &&
                                                  certificate.RequestStatusCodeCertificate ==3))
                                            {
                                                var statement = new EPGUCertificateIssueStatementDAO(uow).GetByPguId(certificate.PguId);
                                                statement.RequestResultCertificate = "Найдено удостоверение с данной категорией#" + id;
                                                statement.RequestStatusCodeCertificate = 3;
                                                uow.SaveChangesWithoutCheck();
                                            }
                                        }


                                    }

}
                            else
                            {
                                // The missing-field list is stored as the whole result text with
                                // status 3; unlike the other writes, this one does not first check
                                // PguId.
                                var statement = new EPGUCertificateIssueStatementDAO(uow).GetByPguId(certificate.PguId);
                                statement.RequestResultCertificate = s;
                                statement.RequestStatusCodeCertificate = 3;
                                uow.SaveChangesWithoutCheck();
                            }
                        }
                        else
                        {
                            // Change statements skip the search entirely and are only marked not
                            // applicable.
                            if (certificate.PguId != null)
                            {
                                var statement = new EPGUCertificateIssueStatementDAO(uow).GetByPguId(certificate.PguId);
                                statement.RequestResultCertificate = "Не предусмотрен";
                                statement.RequestStatusCodeCertificate = 4;
                                uow.SaveChangesWithoutCheck();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Lookup, query and save failures all end here and are logged; the statement
                    // keeps whatever status was last saved, which may be the status 1 written
                    // before the search.
                    eventLog1.WriteEntry($"CertificateRequest: {ex.GetFullMessage()}", EventLogEntryType.Error,
                        Consts.WindowsGTNExpertServiceStateConst.EPGU);
                }
            }
        }
    }
}
