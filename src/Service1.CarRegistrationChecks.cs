/*
 * Three handlers on the nested Logger class each take an EPGUCarRegistrationStatement, open their
 * own UnitOfWork on the server connection, and store a result text and a numeric status code in
 * one pair of request fields on the stored statement found by PguId. USMTRequest validates the PSM
 * fields and then either files a PSM query or stores the validation errors. StealingSvrRequest
 * checks the SVR serie and number with StealingSpecialDocumentChecker. RegistrationRequest looks
 * for a car that is still registered, either by unit numbers, VIN and PSM or by plate. Code 1 goes
 * with the "accepted for processing" text, the other codes hold results, and a matched or created
 * record's Id follows a '#'. Statements without a PguId get no stored result, and exceptions are
 * caught and written to eventLog1 under the EPGU category.
 */
using Consts = IS.GTNExpert.Core.Data.Consts;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using IS.GTNExpert.Core.Data;
using IS.GTNExpert.DAL.Common;
using IS.GTNExpert.DAL.EPGU;
using IS.GTNExpert.DAL.Registration;
using IS.GTNExpert.Platform.DAL.Common;
using IS.GTNExpert.Platform.Core.Data;
using IS.GTNExpert.UI.Stealing.Infrastructure;

namespace GTNExpertService
{
    public partial class Service1 : ServiceBase
    {

        private partial class Logger
        {
            /// <summary>
            /// Collects every validation problem into one text before any database work, so a
            /// single stored message can list all missing or malformed PSM fields at once.
            /// </summary>
            private void USMTRequest(EPGUCarRegistrationStatement car)
            {
                try
                {
                    var errors = "";

                    if (string.IsNullOrWhiteSpace(car.PsmSerie))
                    {
                        errors += "Не заполнена серия ПСМ" + Environment.NewLine;
                    }

                    // A null serie is reported only by the blank check above. "  " (length 2) gets
                    // only the blank message, "abc" only the length message, and "   " (length 3,
                    // blank) gets both.
                    if (car.PsmSerie != null && car.PsmSerie.Length != 5 && car.PsmSerie.Length != 2)
                    {
                        errors += "Серия ПСМ должна иметь 2 или 5 символов" + Environment.NewLine;
                    }

                    if (string.IsNullOrWhiteSpace(car.PsmNumber))
                    {
                        errors += "Не заполнен номер ПСМ" + Environment.NewLine;
                    }

                    // Only the length is checked here, not whether the characters are digits.
                    if (car.PsmNumber != null && car.PsmNumber.Length != 6)
                    {
                        errors += "Номер ПСМ должен иметь 6 символов" + Environment.NewLine;
                    }

                    if (!car.PsmIssueDate.HasValue)
                    {
                        // This message has no trailing newline because it is the last one
                        // appended.
                        errors +=  "Не заполнена дата выдачи ПСМ";
                    }

                    // The prefix is added only when something failed, so an empty errors string
                    // still means success at the check below.
                    if (!string.IsNullOrWhiteSpace(errors))
                    {
                        errors = "Пожалуйста заполните необходимые поля для запроса к ФГИС УСМТ:" + Environment.NewLine + errors;
                    }

                    // One unit of work serves both outcomes. It is opened even when validation
                    // failed, because the error text is also stored on the statement.
                    using (var uow = new UnitOfWork(ConnectionConsts.ConnectionStringServer))
                    {
                        if (string.IsNullOrWhiteSpace(errors))
                        {

                            // Validation guarantees at this point that PsmSerie is non-blank with
                            // 2 or 5 characters, PsmNumber has 6 characters and PsmIssueDate has a
                            // value. A five-character serie is split: for "12 AB", serie becomes
                            // "AB" (characters 3–4) and series becomes "12" (characters 0–1), and
                            // the middle character is dropped. A two-character serie is used
                            // whole, and series stays null.
                            string serie = string.Empty;
                            string series = null;
                            if (car.PsmSerie.Length == 5)
                            {
                                serie = car.PsmSerie.Substring(3, 2);
                                series = car.PsmSerie.Substring(0, 2);
                            }
                            else
                            {
                                serie = car.PsmSerie;
                            }


                            // The list holds, in this order, the short serie, the number, and then
                            // the leading serie part or null.
                            List<string> docNumber = new List<string>()
                            {
                                serie,
                                car.PsmNumber,
                                series
                            };
                            // CreateQueryPSM comes from the PlatformUSMTInformationMessageDAO base
                            // type. The query's Id is stored after '#' in the result text below.
                            var usmtView = new USMTInformationMessageDAO(uow).
                                CreateQueryPSM(docNumber,
                                    car.PsmIssueDate.Value, null, car.PguId);

                            // Without a PguId the query is still created, but nothing is recorded
                            // on a statement.
                            if (car.PguId != null)
                            {
                                var s = new EPGUCarRegistrationStatementDAO(uow).GetByPguId(car.PguId);
                                s.RequestResultUSMT = "Запрос принят в обработку#" + usmtView.Id.ToString();
                                // Code 1 here pairs the "accepted" text with the new query's Id.
                                // The other two handlers write code 1 only as their first step,
                                // without an Id.
                                s.RequestStatusCodeUSMT = 1;
                                uow.SaveChangesWithoutCheck();

                            }
                        }
                        else
                        {
                            if (car.PguId != null)
                            {
                                var s = new EPGUCarRegistrationStatementDAO(uow).GetByPguId(car.PguId);
                                // The error text already begins with the prompt line, so the
                                // stored value is "Ошибка" followed directly by it with no
                                // separator. Status 3 marks the failed validation.
                                s.RequestResultUSMT = "Ошибка" + errors;
                                s.RequestStatusCodeUSMT = 3;
                                uow.SaveChangesWithoutCheck();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {

                    // A failure in validation, query creation or saving is logged with the
                    // "USMTRequestCar" prefix, and no status is written from this path.
                    eventLog1.WriteEntry("USMTRequestCar: " + Helper.GetFullMessage(ex), EventLogEntryType.Error, Consts.WindowsGTNExpertServiceStateConst.EPGU);

                }
            }

            /// <summary>
            /// Marks the statement as accepted first, then runs the stolen-document check and
            /// records its outcome. A failure inside the check is caught by the outer handler, so
            /// the stored status stays at 1.
            /// </summary>
            private void StealingSvrRequest(EPGUCarRegistrationStatement car)
            {
                try
                {
                    var carView = new CarView();
                    int svrNumber;
                    // A number that does not parse as int, including null or blank, leaves
                    // DiscardSvrNumber unset, while the serie is copied as-is.
                    if (int.TryParse(car.SvrNumber, out svrNumber))
                    {
                        carView.DiscardSvrNumber = svrNumber;
                    }

                    carView.DiscardSvrSerie = car.SvrSerie;

                    using (var uow = new UnitOfWork(ConnectionConsts.ConnectionStringServer))
                    {

                        if (car.PguId != null)
                        {

                            var s = new EPGUCarRegistrationStatementDAO(uow).GetByPguId(car.PguId);
                            s.RequestResultStealingSvr = "Запрос принят в обработку";
                            s.RequestStatusCodeStealingSvr = 1;
                            uow.SaveChangesWithoutCheck();
                            // From here car refers to the stored row just updated, so the later
                            // comparisons read its saved fields rather than those passed in.
                            car = s;
                        }

                        bool? isStealing = null;
                        long? id = null;
                        var stealingChecker = new StealingSpecialDocumentChecker();
                        // The second argument is passed as false. id is taken from the first item
                        // of the checker's StealingSpecialDocumentList and stays null when that
                        // list is empty.
                        isStealing = stealingChecker.CheckDocuments(carView, false);
                        var carFromList = stealingChecker.StealingSpecialDocumentList.FirstOrDefault();
                        if (carFromList != null)
                        {
                            id = carFromList.Id;
                        }

                        // A separate try gives failures in the outcome writes their own
                        // "StealingSvrRequestTry" log prefix, distinct from failures in setup or
                        // in the check itself.
                        try
                        {
                            // Only an explicit false takes this branch; true and null both go to
                            // the else branch below.
                            if (isStealing == false)
                            {
                                if (car.PguId != null)
                                {
                                    // The write is skipped when the row as saved above already
                                    // holds the same text and code.
                                    if (car.RequestResultStealingSvr != "СВР найден в реестре похищенной спецпродукции#" +
                                        id.ToString() || (car.RequestStatusCodeStealingSvr != 3))
                                    {
                                        var s = new EPGUCarRegistrationStatementDAO(uow).GetByPguId(car.PguId);
                                        // When id is null, Nullable ToString yields an empty
                                        // string, so the stored text ends at '#'.
                                        s.RequestResultStealingSvr = "СВР найден в реестре похищенной спецпродукции#" +
                                                                     id.ToString();
                                        s.RequestStatusCodeStealingSvr = 3;
                                        uow.SaveChangesWithoutCheck();
                                    }
                                }
                            }
                            else
                            {
                                if (car.PguId != null)
                                {
                                    // Same skip test as in the branch above, this time against the
                                    // absent text and code 2.
                                    if (car.RequestResultStealingSvr !=
                                        "СВР отсутствует в реестре похищенной спецпродукции" || (car.RequestStatusCodeStealingSvr != 2))
                                    {
                                        var s = new EPGUCarRegistrationStatementDAO(uow).GetByPguId(car.PguId);
                                        s.RequestResultStealingSvr = "СВР отсутствует в реестре похищенной спецпродукции";
                                        s.RequestStatusCodeStealingSvr = 2;
                                        uow.SaveChangesWithoutCheck();
                                    }
                                }
                            }
                        }
                        catch (Exception exception)
                        {
                            eventLog1.WriteEntry("StealingSvrRequestTry: " + Helper.GetFullMessage(exception),
                                EventLogEntryType.Error, Consts.WindowsGTNExpertServiceStateConst.EPGU);
                        }
                    }
                }
                catch (Exception ex)
                {
                    eventLog1.WriteEntry("StealingSvrRequest: " + Helper.GetFullMessage(ex), EventLogEntryType.Error,
                        Consts.WindowsGTNExpertServiceStateConst.EPGU);
                }
            }

            /// <summary>
            /// After marking the statement accepted, decides whether a matching car is still
            /// registered. Statements with one of the listed service codes are checked by unit
            /// numbers, VIN and PSM, and all others by plate. The found or not-found result is
            /// stored with a code whose meaning depends on which path was taken.
            /// </summary>
            private void RegistrationRequest(EPGUCarRegistrationStatement car)
            {
                // Out targets for the CheckNumbers calls on the special path.
                string workNumber, engineNumber, transmissionNumber, mainAxleNumber, otherAxleNumber, vinNumber, psmSerieDb, psmNumberDb;
                // Set when the service code is in the list below. It chooses both the lookup
                // method and the code mapping at the end.
                bool special = false;
                try
                {
                    using (var uow = new UnitOfWork(ConnectionConsts.ConnectionStringServer))
                    {
                        if (car.PguId != null)
                        {
                            var s = new EPGUCarRegistrationStatementDAO(uow).GetByPguId(car.PguId);
                            s.RequestResultRegistration = "Запрос принят в обработку";
                            s.RequestStatusCodeRegistration = 1;
                            uow.SaveChangesWithoutCheck();
                            // From here car is the stored row carrying the accepted status, and
                            // the outcome comparisons below read its fields.
                            car = s;
                        }

                        // Exact, case-sensitive comparison. Any other service code, including
                        // null, takes the plate lookup path.
                        if (car.ServiceCode == "CarRegistrationMain" ||
                            car.ServiceCode == "CarRegistrationLeasing" ||
                            car.ServiceCode == "TempCarRegistration" ||
                            car.ServiceCode == "CarRegistrationArmy" ||
                            car.ServiceCode == "CarRegistrationUsed" ||
                            car.ServiceCode == "CarRegistrationNew" ||
                            car.ServiceCode == "CarRegistrationJudgement" ||
                            car.ServiceCode == "CarRegistrationDuplicateGRZ" ||
                            car.ServiceCode == "CarRegistrationHistory" ||
                            car.ServiceCode == "CarReferenceDeregistration" ||
                            car.ServiceCode == "CarRegistrationMainWithInspection")
                        {
                            special = true;
                        }

                        // Both paths set isRegistration to false before searching, so only true or
                        // false reach the outcome step. id stays null unless a match without a
                        // DeregistrationDate is found.
                        bool? isRegistration = null;
                        long? id = null;
                        if (special)
                        {
                            // A fresh statement carrying only the five unit numbers is passed to
                            // CheckNumbers, so no other field of the incoming statement takes part
                            // in those lookups.
                            var checkCar = new EPGUCarRegistrationStatement();
                            checkCar.WorkNumber = car.WorkNumber;
                            checkCar.EngineNumber = car.EngineNumber;
                            checkCar.TransmissionNumber = car.TransmissionNumber;
                            checkCar.MainAxleNumber = car.MainAxleNumber;
                            checkCar.OtherAxleNumbers = car.OtherAxleNumbers;

                            // Each call names the field to look up, and all five pass the same
                            // final true argument.
                            CarView carCheckWorkNumber =
                                new CarOperationDAO(uow).CheckNumbers(checkCar, "WorkNumber", out workNumber, true);

                            CarView carCheckEngineNumber =
                                new CarOperationDAO(uow).CheckNumbers(checkCar, "EngineNumber", out engineNumber, true);

                            CarView carCheckTransmissionNumber = new CarOperationDAO(uow).CheckNumbers(checkCar,
                                "TransmissionNumber", out transmissionNumber, true);

                            CarView carCheckMainAxleNumber = new CarOperationDAO(uow).CheckNumbers(checkCar,
                                "MainAxleNumber", out mainAxleNumber, true);

                            CarView carCheckOtherAxleNumber = new CarOperationDAO(uow).CheckNumbers(checkCar,
                                "OtherAxleNumbers", out otherAxleNumber, true);


                            var vinAndPsmCar = new Car();
                            vinAndPsmCar.VIN = car.VIN;
                            vinAndPsmCar.DiscardPsmSerie = car.PsmSerie;
                            // A null PsmNumber becomes a null int. A non-numeric, empty or
                            // out-of-range number makes Convert.ToInt32 throw, which the outer
                            // catch logs while the statement keeps status 1.
                            vinAndPsmCar.DiscardPsmNumber = car.PsmNumber == null ? (int?)null : Convert.ToInt32(car.PsmNumber);

                            var carCheckVinNumber = new CarDAO(uow).CheckNumbers(vinAndPsmCar, "VIN", out vinNumber);

                            var carCheckPsmSerie = new CarDAO(uow).CheckNumbers(vinAndPsmCar, "DiscardPsmSerie", out psmSerieDb);

                            var carCheckPsmNumber = new CarDAO(uow).CheckNumbers(vinAndPsmCar, "DiscardPsmNumber", out psmNumberDb);

                            // Each of the eight checks below can only raise isRegistration to
                            // true, and a match that has a DeregistrationDate counts as not
                            // registered. Later matches overwrite id, so id ends as the last
                            // active match in this order: work, engine, transmission, main axle,
                            // other axles, VIN, PSM serie, PSM number. If both the engine number
                            // and the VIN hit active cars, the VIN match's Id is stored.
                            isRegistration = false;
                            if (carCheckWorkNumber != null)
                            {
                                if (carCheckWorkNumber.DeregistrationDate == null)
                                {
                                    isRegistration = true;
                                    id = carCheckWorkNumber.Id;
                                }
                            }

                            if (carCheckEngineNumber != null)
                            {
                                if (carCheckEngineNumber.DeregistrationDate == null)
                                {
                                    isRegistration = true;
                                    id = carCheckEngineNumber.Id;
                                }
                            }

                            if (carCheckTransmissionNumber != null)
                            {
                                if (carCheckTransmissionNumber.DeregistrationDate == null)
                                {
                                    isRegistration = true;
                                    id = carCheckTransmissionNumber.Id;
                                }
                            }

                            if (carCheckMainAxleNumber != null)
                            {
                                if (carCheckMainAxleNumber.DeregistrationDate == null)
                                {
                                    isRegistration = true;
                                    id = carCheckMainAxleNumber.Id;
                                }
                            }

                            if (carCheckOtherAxleNumber != null)
                            {
                                if (carCheckOtherAxleNumber.DeregistrationDate == null)
                                {
                                    isRegistration = true;
                                    id = carCheckOtherAxleNumber.Id;
                                }
                            }

                            if (carCheckVinNumber != null)
                            {
                                if (carCheckVinNumber.DeregistrationDate == null)
                                {
                                    isRegistration = true;
                                    id = carCheckVinNumber.Id;
                                }
                            }

                            if (carCheckPsmSerie != null)
                            {
                                if (carCheckPsmSerie.DeregistrationDate == null)
                                {
                                    isRegistration = true;
                                    id = carCheckPsmSerie.Id;
                                }
                            }

                            if (carCheckPsmNumber != null)
                            {
                                if (carCheckPsmNumber.DeregistrationDate == null)
                                {
                                    isRegistration = true;
                                    id = carCheckPsmNumber.Id;
                                }
                            }
                        }
                        else
                        {
                            isRegistration = false;

                            // A plate given without spaces and with 8 or 9 characters is split
                            // after its 4th and 6th characters: "A123BC77" becomes "A123 BC 77"
                            // and "A123BC777" becomes "A123 BC 777". Other plates, and plates
                            // already containing a space, pass unchanged alongside the raw value.
                            var grz = car.Grz;
                            if (!string.IsNullOrEmpty(grz))
                            {
                                if (grz.IndexOf(" ") == -1)
                                {
                                    if ((grz.Length == 8) || (grz.Length == 9))
                                    {
                                        grz = grz.Substring(0, 4) + " " + grz.Substring(4, 2) + " " + grz.Substring(6);
                                    }
                                }
                            }

                            var carGrz =
                                new CarOperationDAO(uow).GetCarIdByGrzAllInspectorate(grz,
                                    car.Grz);
                            // Only the single car returned is considered, and it counts as
                            // registered only while it has no DeregistrationDate.
                            if (carGrz != null)
                            {
                                if (carGrz.DeregistrationDate == null)
                                {
                                    isRegistration = true;
                                    id = carGrz.Id;
                                }
                            }
                        }

                        // As in StealingSvrRequest, the outcome writes sit in their own try so
                        // their failures carry the "RegistrationRequestTry" prefix.
                        try
                        {
                            // Codes depend on the path. For the listed service codes, not found is
                            // stored as 2 and found as 3. For plate lookups the mapping is
                            // reversed: not found is 3 and found is 2. The found text carries the
                            // matched Id after '#'.
                            if (special)
                            {
                                if (isRegistration == false)
                                {
                                    if (car.PguId != null)
                                    {
                                        // The write is skipped when the row as saved above
                                        // already holds this exact text and code.
                                        if (car.RequestResultRegistration != "Машина не найдена на учете" ||
                                            (car.RequestStatusCodeRegistration != 2))
                                        {
                                            var s = new EPGUCarRegistrationStatementDAO(uow).GetByPguId(car.PguId);
                                            s.RequestResultRegistration = "Машина не найдена на учете";
                                            s.RequestStatusCodeRegistration = 2;
                                            uow.SaveChangesWithoutCheck();
                                        }
                                    }
                                }
                                else
                                {
                                    if (car.PguId != null)
                                    {
                                        if (car.RequestResultRegistration != "Машина найдена на учете#" + id.ToString() ||
                                            (car.RequestStatusCodeRegistration != 3))
                                        {
                                            var s = new EPGUCarRegistrationStatementDAO(uow).GetByPguId(car.PguId);
                                            s.RequestResultRegistration = "Машина найдена на учете#" + id.ToString();
                                            s.RequestStatusCodeRegistration = 3;
                                            uow.SaveChangesWithoutCheck();
                                        }
                                    }
                                }
                            }
                            else
                            {
                                if (isRegistration == false)
                                {
                                    if (car.PguId != null)
                                    {
                                        // Same text as on the special path, paired with code 3.
                                        if (car.RequestResultRegistration != "Машина не найдена на учете" ||
                                            (car.RequestStatusCodeRegistration != 3))
                                        {
                                            var s = new EPGUCarRegistrationStatementDAO(uow).GetByPguId(car.PguId);
                                            s.RequestResultRegistration = "Машина не найдена на учете";
                                            s.RequestStatusCodeRegistration = 3;
                                            uow.SaveChangesWithoutCheck();
                                        }
                                    }
                                }
                                else
                                {
                                    if (car.PguId != null)
                                    {
                                        if (car.RequestResultRegistration != "Машина найдена на учете#" + id.ToString() ||
                                            (car.RequestStatusCodeRegistration != 2))
                                        {
                                            var s = new EPGUCarRegistrationStatementDAO(uow).GetByPguId(car.PguId);
                                            s.RequestResultRegistration = "Машина найдена на учете#" + id.ToString();
                                            s.RequestStatusCodeRegistration = 2;
                                            uow.SaveChangesWithoutCheck();
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception exception)
                        {
                            eventLog1.WriteEntry("RegistrationRequestTry: " + Helper.GetFullMessage(exception),
                                EventLogEntryType.Error, Consts.WindowsGTNExpertServiceStateConst.EPGU);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Unlike the inner log entry, this message includes the PguId. car is the
                    // stored row here if the accepted status was already saved.
                    eventLog1.WriteEntry("RegistrationRequest: " + car.PguId + " " + Helper.GetFullMessage(ex), EventLogEntryType.Error,
                        Consts.WindowsGTNExpertServiceStateConst.EPGU);
                }
            }
        }
    }
}
