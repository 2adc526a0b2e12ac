/*
 * Runs three background jobs of the service's Logger: a person query to the USMT system for a
 * single certificate-issue statement, a timer-driven GIS GMP download of payments and quittances
 * over successive time windows, and a timer-driven load of payments for charges. The GIS GMP job
 * keeps its progress in region options. Option 79 holds the end of the last loaded window, 80 the
 * window length in minutes, 103 the running payment count and 104 the time of the last successful
 * window. Each timer callback reports progress by serializing a statistics object into the
 * database. Failures go to the Windows event log and are not rethrown.
 */
using Consts = IS.GTNExpert.Core.Data.Consts;
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Data;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using System.Linq;
using IS.Core.Data;

using IS.GTNExpert.Core.Configuration;
using IS.GTNExpert.Core.Data;
using IS.GTNExpert.DAL.Common;
using IS.GTNExpert.DAL.EPGU;
using IS.GTNExpert.DAL.GISGMP;
using IS.GTNExpert.DAL.SMEV;
using IS.GTNExpert.DAL.AdministrativeViolation;

using IS.GTNExpert.BLL.EPGU;
using IS.GTNExpert.BLL.NSI;

using IS.GTNExpert.Platform.Common;
using IS.GTNExpert.Platform.Core.Data;
using IS.GTNExpert.Platform.DAL.Common;


using IS.GTNExpert.DAL.Attraction;
using SMEV3Data = IS.GTNExpert.Core.Data.SMEV3;
using System.ServiceModel.Channels;
using IS.GTNExpert.DAL.Registration;
using System.IO.Compression;
using System.Net.Http;
using IS.GTNExpert.DAL.Certificate;

namespace GTNExpertService
{
    public partial class Service1 : ServiceBase
    {
        private partial class Logger
        {
            #region ЭПГУ
            /// <summary>
            /// Checks that the applicant fields needed for a USMT person query are filled. If they
            /// are, it registers the query and marks the statement as accepted with status code 1.
            /// If not, it stores the list of missing fields on the statement with status code 3.
            /// Any exception is written to the event log and not rethrown, so the caller gets no
            /// signal of failure.
            /// </summary>
            private void USMTRequest(EPGUCertificateIssueStatement certificate)
            {
                try
                {
                    using (UnitOfWork unitOfWork = new UnitOfWork(ConnectionConsts.ConnectionStringServer))
                    {
                        // Collects one line per missing field; an empty string after the three
                        // checks means the input is complete.
                        string validateResult = "";
                        if (string.IsNullOrWhiteSpace(certificate.PhysicalSurname))
                            validateResult += $@"Не заполнена фамилия{Environment.NewLine}";
                        if (string.IsNullOrWhiteSpace(certificate.PhysicalFirstname))
                            validateResult += $@"Не заполнено имя{Environment.NewLine}";
                        if (certificate.PhysicalBirthDate == null)
                            validateResult += $@"Не заполнена дата рождения{Environment.NewLine}";

                        // The header is prepended only when something is missing, so the
                        // empty/non-empty test below still decides the branch.
                        if (!string.IsNullOrWhiteSpace(validateResult))
                            validateResult = $@"Пожалуйста заполните необходимые поля для запроса к ФГИС УСМТ:{Environment.NewLine}{validateResult}";

                        if (string.IsNullOrWhiteSpace(validateResult))
                        {
                            #region УСМТ
                            USMTInformationMessage informationMessage;
                            // Positional list passed to CreateQueryPerson. Surname, first name and
                            // middle name (null when absent) always come first. For document type
                            // 21 three more slots follow: null, series, number. Other document
                            // types leave the list at three entries.
                            List<string> fioDul = new List<string>() { certificate.PhysicalSurname, certificate.PhysicalFirstname };
                            if (!string.IsNullOrEmpty(certificate.PhysicalMiddlename))
                                fioDul.Add(certificate.PhysicalMiddlename);
                            else
                                fioDul.Add(null);
                            // Set only for type 21 with an issue date; it decides both whether the
                            // issue date is sent and the flag argument of CreateQueryPerson.
                            bool dulWithIssueDate = false;
                            string dulSerial = null;
                            string dulNumber = null;
                            if (certificate.PhysicalIdentityDocumentType != null)
                            {
                                // Only document type 21 gets series and number. With spaces
                                // removed, the first four characters become the series and the
                                // next six the number. For "1234 567890" and "1234567890" that
                                // gives "1234" and "567890"; a shorter number gives what there is.
                                if (certificate.PhysicalIdentityDocumentType == 21)
                                {
                                    if (certificate.PhysicalIdentityDocumentIssueDate != null)
                                    {
                                        dulWithIssueDate = true;
                                    }
                                    if (!string.IsNullOrEmpty(certificate.PhysicalIdentityDocumentNumber))
                                        dulSerial = new string(certificate.PhysicalIdentityDocumentNumber.Replace(" ", "").Take(4).ToArray());
                                    if (!string.IsNullOrEmpty(certificate.PhysicalIdentityDocumentNumber))
                                        dulNumber = new string(certificate.PhysicalIdentityDocumentNumber.Replace(" ", "").Skip(4).Take(6).ToArray());

                                    // This fourth slot is left null, so series and number land in
                                    // the fifth and sixth positions.
                                    fioDul.Add(null);
                                    fioDul.Add(dulSerial);
                                    fioDul.Add(dulNumber);
                                }
                            }

                            // The cast of PhysicalBirthDate cannot fail here because validation
                            // above rejected a null birth date. The returned message's Id is
                            // embedded in the statement's status text below.
                            informationMessage = new USMTInformationMessageDAO(unitOfWork).CreateQueryPerson(fioDul, (DateTime)(certificate.PhysicalBirthDate),
                                (dulWithIssueDate == false) ? null : certificate.PhysicalIdentityDocumentIssueDate,
                                dulWithIssueDate, certificate.PguId, null, null, null, null);
                            #endregion

                            // Without a PguId the query is still created but no statement is
                            // updated. The statement is reloaded through this unit of work so the
                            // change is saved by it, rather than editing the passed-in object.
                            if (certificate.PguId != null)
                            {
                                EPGUCertificateIssueStatement statement = new EPGUCertificateIssueStatementDAO(unitOfWork).GetByPguId(certificate.PguId);
                                // Status text is a fixed phrase, a '#', then the query message Id,
                                // for example ending in "#42" for message 42.
                                statement.RequestResultUSMT = "Запрос принят в обработку#" + informationMessage.Id.ToString();
                                statement.RequestStatusCodeUSMT = 1;

                                unitOfWork.SaveChangesWithoutCheck();
                            }
                        }
                        else
                        {
                            // Validation failures are recorded on the stored statement so the
                            // missing fields are visible there; status 3 marks the rejected
                            // request.
                            EPGUCertificateIssueStatement statement = new EPGUCertificateIssueStatementDAO(unitOfWork).GetByPguId(certificate.PguId);
                            statement.RequestResultUSMT = validateResult;
                            statement.RequestStatusCodeUSMT = 3;

                            unitOfWork.SaveChangesWithoutCheck();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged under the EPGU category and swallowed.
                    this.eventLog1.WriteEntry($@"USMTRequestCertificate: {Helper.GetFullMessage(ex)}", EventLogEntryType.Error, Consts.WindowsGTNExpertServiceStateConst.EPGU);
                }
            }
            #endregion

            #region ГИС ГМП
            /// <summary>
            /// Starts the recurring GIS GMP timer. Each tick rereads the auto-query option and runs
            /// QueryGisGmp only when auto-querying is on and no run is in progress; gisGmp.IsQuery
            /// is the in-progress flag. When auto-querying is off, the statistics are replaced by a
            /// fresh object.
            /// </summary>
            private void GetPaymentDocumentGISGMP()
            {
                // Declared outside the try so the error handler inside the timer callback can
                // report the period the timer was started with.
                int periodTimer = 0;
                try
                {
                    periodTimer = OptionManager.PeriodQueryGISGMP;
                    _autoGISGMPPayment = MyTimer(periodTimer,
                        new MyDelegateForTimer(() =>
                        {
                            try
                            {
                                OptionManager.LoadAutoGisGmp();
                                Helper.CheckStatusQuery(gisGmp, OptionManager.IsStartAutoQueryGisGmp);
                                // IsQuery is set before and cleared after the run, so a tick that
                                // sees it set does not start another run.
                                if (OptionManager.IsStartAutoQueryGisGmp && !gisGmp.IsQuery)
                                {
                                    gisGmp.IsQuery = true;
                                    QueryGisGmp();
                                    gisGmp.IsQuery = false;
                                }
                                else
                                {
                                    // Replacing the object discards counters collected while
                                    // auto-querying was on.
                                    _GISGMPQueryStatistic = new GISGPMStatistica();
                                }
                            }
                            catch (Exception ex)
                            {
                                string error = $@"GetPaymentDocumentGISGMP_autoGISGMPPayment: {Helper.GetFullMessage(ex)}";
                                // The flag is cleared here too, because an exception thrown out of
                                // QueryGisGmp skips the reset in the try block. Without it, later
                                // ticks would never start a run again.
                                _GISGMPQueryStatistic.TotalError++;
                                gisGmp.IsQuery = false;
                                // The status write runs on its own thread so the timer callback
                                // returns without waiting for it.
                                new Thread(() => Helper.WriteStatusToBase("Ошибка!", periodTimer, _GISGMPQueryStatistic, eventLog1, error)).Start();
                            }
                        }));
                }
                catch (Exception ex)
                {
                    // Reached only if creating the timer fails. The state and the truncated error
                    // are stored and written to the database along with an event-log message.
                    _GISGMPQueryStatistic.State = "Ошибка запуска автозапросов ГИС ГМП!";
                    var error = Helper.GetFullMessage(ex);
                    var statisticsErrorToShow = Helper.Serialize(_GISGMPQueryStatistic);
                    // The error text is cut so that the serialized statistics plus the error fit
                    // within maxLength. For example, with a limit of 4000 and 600 characters of
                    // statistics, at most 3400 characters of the error are kept.
                    _GISGMPQueryStatistic.Error = error.Length > maxLength - statisticsErrorToShow.Length ? error.Substring(0, maxLength - statisticsErrorToShow.Length) : error;
                    Helper.WriteTextToBase(Helper.Serialize(_GISGMPQueryStatistic), Consts.WindowsGTNExpertServiceStateConst.GisGmp, eventLog1, $@"GetPaymentDocumentGISGMP: {error}");
                }
            }

            /// <summary>
            /// Downloads GIS GMP payments and quittances from the stored end date (option 79) up to
            /// the time of the call, in windows of option-80 minutes, through the SMEV service
            /// client. Each window is loaded in full before option 79 advances to its end, so a
            /// failed window is requested again on the next loop pass. After the loop, option 79 is
            /// moved back by PeriodQueryBackGISGMP hours and a final status is written on a
            /// separate thread.
            /// </summary>
            public void QueryGisGmp()
            {
                // Clears the previous run's error; the counters in _GISGMPQueryStatistic keep
                // accumulating across runs.
                _GISGMPQueryStatistic.Error = null;
                string state = string.Empty;
                string error = string.Empty;

                UnitOfWork unitOfWork = null;

                try
                {
                    try
                    {
                        // Connection parameters are copied into Current before any unit of work is
                        // opened.
                        Current.ServerName = OptionManager.ServerName;
                        Current.DatabaseName = OptionManager.DatabaseName;
                        Current.DbAdminLogin = OptionManager.AdminLogin;
                        Current.DbAdminPassword = OptionManager.AdminPassword;

                        // This unit of work is shared by the whole loop and holds options 79 and
                        // 104 while they are changed. It is saved once per successful window and
                        // disposed in the finally block.
                        unitOfWork = new UnitOfWork(ConnectionConsts.ConnectionStringServer);

                        var regionOptionLastEndDate = new RegionOptionDAO(unitOfWork).Get(79);
                        // Both settings must parse; otherwise nothing is queried and the run ends
                        // with a settings-error state. Option 80 is read as whole minutes, option
                        // 79 as a date-time string.
                        if (int.TryParse(new RegionOptionDAO(unitOfWork).Get(80).ValueData, out int intervalPeriodQueryMinuteFromOption80) && DateTime.TryParse(regionOptionLastEndDate.ValueData, out DateTime endDateQueryFromOption79))
                        {
                            try
                            {
                                DateTime beginDateQuery = endDateQueryFromOption79;
                                // The end of the range is fixed when the run starts; payments that
                                // arrive while the loop runs are left for the next run.
                                DateTime currentDT = DateTime.Now;
                                List<GISGMPPayment> response = new List<GISGMPPayment>();
                                List<GISGMPQuittance> quittancesResponse = new List<GISGMPQuittance>();

                                SMEVQuestionDAO smevQuestionDAO = new SMEVQuestionDAO(unitOfWork);

                                double windowMinutes = Convert.ToDouble(intervalPeriodQueryMinuteFromOption80);

                                // Null until the first window is computed.
                                DateTime? fromDateQuery = null;
                                DateTime toDateQuery = beginDateQuery;

                                // When true, the next pass reuses the current window instead of
                                // advancing, so the same period is requested again.
                                bool isLastQueryWithError = false;

                                // Running total for this call only, written to option 103 after
                                // every pass.
                                long countGISGMPPayments = 0;

                                // Worked case: option 79 = 10:00, option 80 = 60, run starting at
                                // 12:30. The windows are 10:00–11:00, 11:00–12:00 and 12:00–12:30.
                                // The last one is clamped to the run start, which makes
                                // toDateQuery equal currentDT and ends the loop. A failing window
                                // keeps the loop going until it succeeds.
                                while (toDateQuery < currentDT)
                                {
                                    _GISGMPQueryStatistic.State = "Идёт выполнение запроса...";
                                    _GISGMPQueryStatistic.LastDate = DateTime.Now;
                                    Helper.WriteTextToBase(Helper.Serialize(_GISGMPQueryStatistic), Consts.WindowsGTNExpertServiceStateConst.GisGmp, eventLog1);
                                    // Option 221 is read on every pass; an absent or empty value
                                    // becomes an empty string before the version checks.
                                    var regionOptionGISGMPVersionSMEV = new RegionOptionDAO(unitOfWork).Get(221);
                                    string gisGmpVersionSMEV = regionOptionGISGMPVersionSMEV != null && !string.IsNullOrEmpty(regionOptionGISGMPVersionSMEV.ValueData) ? regionOptionGISGMPVersionSMEV.ValueData : string.Empty;
                                    List<SMEVQuestion> smevQuestions = null;
                                    // For the version matched by the (false, true) check,
                                    // outstanding SMEV questions are loaded so a new window can
                                    // wait until earlier requests have results.
                                    if (GISGMPHelper.CheckVersionGisGmpFromVersionSmev(gisGmpVersionSMEV, false, true))
                                        smevQuestions = smevQuestionDAO.GetListIsNotGotResult();
                                    // A window is requested when the (true, false) check passes.
                                    // It is also requested when the (false, true) check passes and
                                    // no loaded question is still without a result. Otherwise the
                                    // else branch waits.
                                    if (GISGMPHelper.CheckVersionGisGmpFromVersionSmev(gisGmpVersionSMEV, true, false) || (GISGMPHelper.CheckVersionGisGmpFromVersionSmev(gisGmpVersionSMEV, false, true) && (smevQuestions == null || smevQuestions.Where(x => x.IsGotResult == false).ToList().Count == 0)))
                                    {
                                        bool isLoadingPayment = true;
                                        IS.GTNExpert.DAL.Common.SMEVServiceReference.SMEVServiceClient proxyClient = null;
                                        try
                                        {
                                            if (smevQuestions != null && smevQuestions.Count > 0)
                                            {
                                                string errorText = string.Empty;
                                                // Any loaded question whose result text contains
                                                // "ошибк" (compared in lower case) is added to one
                                                // message, newest first. The automatic payment and
                                                // quittance requests are deleted before that message
                                                // is thrown, so the catch block treats the window as
                                                // failed.
                                                if (smevQuestions.Where(x => x.ResultText.ToLower().Contains("ошибк")).ToList().Count > 0)
                                                {
                                                    foreach (var smevQuestion in smevQuestions.Where(x => x.ResultText.ToLower().Contains("ошибк")).OrderByDescending(x => x.QueryDate).ToList())
                                                    {
                                                        errorText += smevQuestion.ResultText;
                                                    }
                                                }
                                                smevQuestionDAO.DeleteAutoGisGmpRequest("ГИС ГМП Квитанции(Авто)", true);
                                                smevQuestionDAO.DeleteAutoGisGmpRequest("ГИС ГМП Платежи(Авто)", true);
                                                if (!string.IsNullOrEmpty(errorText))
                                                    throw new Exception(errorText);
                                            }
                                            // Advances only after a successful pass: the new
                                            // window starts where the last one ended and is
                                            // clamped to currentDT.
                                            if (isLastQueryWithError == false)
                                            {
                                                fromDateQuery = toDateQuery;
                                                toDateQuery = toDateQuery.AddMinutes(windowMinutes);
                                                if (toDateQuery > currentDT)
                                                    toDateQuery = currentDT;
                                            }

                                            var regionOptionSMEV3 = new RegionOptionDAO(unitOfWork).Get(68);
                                            // A new client is created for each window from the
                                            // configured endpoint name and option 68's value. It
                                            // is closed after the quittance request or aborted in
                                            // the catch block.
                                            proxyClient = new IS.GTNExpert.DAL.Common.SMEVServiceReference.SMEVServiceClient($@"{_nameEndPoint}", regionOptionSMEV3.ValueData);

                                            response = proxyClient.RequestPaymentsByPeriod(fromDateQuery, toDateQuery, null, true).ToList();
                                            // Counted as soon as received, so payments from a
                                            // window that later fails are still included in the
                                            // total.
                                            countGISGMPPayments += response.Count;

                                            _GISGMPQueryStatistic.PaymentCountQueries++;
                                            foreach (GISGMPPayment payment in response)
                                            {
                                                // Each payment is saved in its own unit of work, so
                                                // payments already saved stay stored even if a later
                                                // one throws.
                                                using (UnitOfWork unitOfWorkForPayment = new UnitOfWork(false))
                                                {
                                                    GISGMPPayment gisgmpPayment = new GISGMPPaymentDAO(unitOfWorkForPayment).CreateGISGMPPayment(unitOfWorkForPayment, payment);
                                                    unitOfWorkForPayment.SaveChanges();

                                                    // When option 207 is "1", the saved payment is
                                                    // checked against the charge whose UIN equals its
                                                    // PaymentTypeSupplierBillID; payments with no
                                                    // matching charge are not checked.
                                                    if (new RegionOptionDAO(unitOfWorkForPayment).Get(207).ValueData == "1")
                                                    {
                                                        CheckResult checkResult = new CheckResult();
                                                        var gisgmpCharge = new GISGMPChargeDAO(unitOfWorkForPayment).GetByUIN(gisgmpPayment.PaymentTypeSupplierBillID);
                                                        if (gisgmpCharge != null)
                                                        {
                                                            new GISGMPPaymentDAO(unitOfWorkForPayment).CheckLoadPaymentByPeriod(gisgmpCharge, gisgmpPayment, ref checkResult);
                                                        }
                                                    }
                                                }
                                            }
                                            // From here on, a failure is counted against
                                            // quittances instead of payments in the catch block.
                                            isLoadingPayment = false;
                                            quittancesResponse = proxyClient.RequestQuittancesByPeriod(fromDateQuery, toDateQuery, null, true).ToList();
                                            proxyClient.Close();

                                            _GISGMPQueryStatistic.QuitanceCountQueries++;
                                            foreach (GISGMPQuittance quittance in quittancesResponse)
                                            {
                                                using (UnitOfWork unitOfWorkForPayment = new UnitOfWork(false))
                                                {
                                                    new GISGMPQuittanceDAO(unitOfWorkForPayment).CreateGISGMPQuittance(unitOfWorkForPayment, quittance);
                                                    unitOfWorkForPayment.SaveChanges();
                                                }
                                            }

                                            // Options 79 and 104 change only after both the
                                            // payments and the quittances of the window are
                                            // stored. They are persisted by
                                            // SaveChangesWithoutCheck at the end of this block.
                                            isLastQueryWithError = false;
                                            var regionOption79 = new RegionOptionDAO(unitOfWork).Get(79);
                                            regionOption79.ValueData = toDateQuery.ToString();

                                            var regionOption104 = new RegionOptionDAO(unitOfWork).Get(104);
                                            // Time of the last successful window, formatted as
                                            // day.month.year hours:minutes.
                                            regionOption104.ValueData = $"{DateTime.Now:dd.MM.yyyy HH:mm}";

                                            // A failure to write the status is only logged, so it
                                            // does not mark the loaded window as failed.
                                            try
                                            {
                                                _GISGMPQueryStatistic.State = $"Выполнен запрос за период {fromDateQuery:dd.MM.yyyy HH:mm} - {toDateQuery:dd.MM.yyyy HH:mm}";
                                                Helper.WriteTextToBase(Helper.Serialize(_GISGMPQueryStatistic), Consts.WindowsGTNExpertServiceStateConst.GisGmp, eventLog1);
                                            }
                                            catch (Exception ex)
                                            {
                                                eventLog1.WriteEntry($@"GetPaymentDocumentGISGMPTrueFillFormStatistic: {Helper.GetFullMessage(ex)}", EventLogEntryType.Error, Consts.WindowsGTNExpertServiceStateConst.GisGmp);
                                            }

                                            unitOfWork.SaveChangesWithoutCheck();
                                        }
                                        catch (Exception ex)
                                        {
                                            // The period text uses hyphens between hours and
                                            // minutes. fromDateQuery prints empty if the failure
                                            // came before the first window was computed.
                                            string errorResultString = $@"Не удалось загрузить за период с {fromDateQuery:dd.MM.yyyy HH-mm} по {toDateQuery:dd.MM.yyyy HH-mm}.{Environment.NewLine}";
                                            error = $@"GetPaymentDocumentGISGMPwhile: {Helper.GetFullMessage(ex)}";
                                            // Aborting instead of closing releases a channel that
                                            // may be faulted; the null-conditional covers failures
                                            // before the client was created.
                                            proxyClient?.Abort();

                                            eventLog1.WriteEntry(error, EventLogEntryType.Error, Consts.WindowsGTNExpertServiceStateConst.GisGmp);
                                            int periodQueryError = OptionManager.PeriodQueryErrorGISGMP;

                                            // Each failure increments both the error count and the
                                            // total count of the phase that was running.
                                            if (isLoadingPayment)
                                            {
                                                _GISGMPQueryStatistic.ErrorPaymentCountQueries++;
                                                _GISGMPQueryStatistic.PaymentCountQueries++;
                                            }
                                            else
                                            {
                                                _GISGMPQueryStatistic.ErrorQuitanceCountQueries++;
                                                _GISGMPQueryStatistic.QuitanceCountQueries++;
                                            }
                                            isLastQueryWithError = true;
                                            _GISGMPQueryStatistic.State = errorResultString;
                                            _GISGMPQueryStatistic.Error = error;
                                            Helper.WriteTextToBase(Helper.Serialize(_GISGMPQueryStatistic), Consts.WindowsGTNExpertServiceStateConst.GisGmp, eventLog1);
                                            // Waits PeriodQueryErrorGISGMP seconds before the same
                                            // window is tried again.
                                            Thread.Sleep(periodQueryError * 1000);
                                        }
                                    }
                                    else
                                    {
                                        // Reached while earlier SMEV requests still lack results.
                                        // If the newest of them is older than 12 hours, the
                                        // automatic requests are deleted so a later pass can
                                        // proceed. The window is also held so that it does not
                                        // advance.
                                        if (smevQuestions != null && smevQuestions.Count > 0)
                                        {
                                            var lastSmevQuestionDate = smevQuestions.OrderByDescending(x => x.QueryDate).FirstOrDefault().QueryDate;
                                            var lastCheckDate = DateTime.Now.AddHours(-12);
                                            if (lastSmevQuestionDate < lastCheckDate)
                                            {
                                                smevQuestionDAO.DeleteAutoGisGmpRequest("ГИС ГМП Квитанции(Авто)");
                                                smevQuestionDAO.DeleteAutoGisGmpRequest("ГИС ГМП Платежи(Авто)");
                                                isLastQueryWithError = true;
                                            }
                                        }
                                        // Waits before checking again, whether or not stale
                                        // requests were deleted.
                                        Thread.Sleep(OptionManager.PeriodQueryErrorGISGMP * 1000);
                                    }

                                    // Written in a separate unit of work after every pass,
                                    // successful or not, so option 103 shows this run's running
                                    // total.
                                    using (UnitOfWork unitOfWorkForUpdateCountGISGMPPayments = new UnitOfWork(false))
                                    {
                                        var regionOptionCountGISGMPPayments = new RegionOptionDAO(unitOfWorkForUpdateCountGISGMPPayments).Get(103);
                                        regionOptionCountGISGMPPayments.ValueData = countGISGMPPayments.ToString();
                                        unitOfWorkForUpdateCountGISGMPPayments.SaveChanges();
                                    }

                                    // Set after each pass, so the run ends with this state unless
                                    // an exception leaves the loop.
                                    state = "Выполнено!";
                                }
                            }
                            catch (Exception ex)
                            {
                                // Catches failures outside the per-window handler, such as reading
                                // options or writing option 103, and ends the loop.
                                error = $@"GetPaymentDocumentGISGMP_autoGISGMPPaymentTry: {Helper.GetFullMessage(ex)}";
                                eventLog1.WriteEntry(error, EventLogEntryType.Error, Consts.WindowsGTNExpertServiceStateConst.GisGmp);
                                state = "Ошибка запуска!";
                            }
                        }
                        else
                        {
                            // Option 79 or option 80 could not be parsed.
                            state = "Ошибка настроек ГИС ГМП!";
                            error = "Проверьте настройки ГИС ГМП в программе!";
                        }
                    }
                    finally
                    {
                        // Disposes the shared unit of work even when an exception left the block.
                        if (unitOfWork != null)
                            unitOfWork.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    // Catches failures from setting up the connection parameters or the unit of
                    // work.
                    error = $@"GetPaymentDocumentGISGMP_autoGISGMPPayment: {Helper.GetFullMessage(ex)}";
                    eventLog1.WriteEntry(error, EventLogEntryType.Error, Consts.WindowsGTNExpertServiceStateConst.GisGmp);
                    state = "Ошибка при получении парамметров!!";
                }

                try
                {
                    // Runs after every call, whatever the outcome. Example: option 79 = 12:30 and
                    // PeriodQueryBackGISGMP = 2 gives 10:30, so the next run requests the last two
                    // hours again. Nothing changes when option 79 cannot be parsed.
                    using (UnitOfWork unitOfWorkForBeginDate = new UnitOfWork(false))
                    {
                        int periodQueryBack = OptionManager.PeriodQueryBackGISGMP;
                        if (DateTime.TryParse(new RegionOptionDAO(unitOfWorkForBeginDate).Get(79).ValueData, out DateTime beginDateFromBase))
                        {
                            // The option is fetched again to get the entity that is modified and
                            // saved.
                            var regionOptionBeginDate = new RegionOptionDAO(unitOfWorkForBeginDate).Get(79);
                            regionOptionBeginDate.ValueData = beginDateFromBase.AddHours(-1 * periodQueryBack).ToString();
                            unitOfWorkForBeginDate.SaveChangesWithoutCheck();
                        }
                    }
                }
                catch (Exception ex)
                {
                    eventLog1.WriteEntry($@"GetPaymentDocumentGISGMPbeginDateFromBaseBack: {Helper.GetFullMessage(ex)}", EventLogEntryType.Error, Consts.WindowsGTNExpertServiceStateConst.GisGmp);
                }

                try
                {
                    // state and error hold their final values here; an empty error is passed as
                    // null.
                    new Thread(() => Helper.WriteStatusToBase(state, OptionManager.PeriodQueryGISGMP, _GISGMPQueryStatistic, eventLog1, string.IsNullOrEmpty(error) ? null : error)).Start();
                }
                catch (Exception ex)
                {
                    eventLog1.WriteEntry($@"GetPaymentDocumentGISGMPFillFormStatistic: {Helper.GetFullMessage(ex)}", EventLogEntryType.Error, Consts.WindowsGTNExpertServiceStateConst.GisGmp);
                }
            }
            #endregion

            #region ФНС
            /// <summary>
            /// Starts the recurring timer for loading payments against charges. Each tick reads the
            /// enable flag from the DownloadPaymentByCharges region option and, when it is set,
            /// runs QueryPaymentByCharges and writes the outcome as status. When the flag is not
            /// set, the statistics are replaced by a fresh object.
            /// </summary>
            private void GetPaymentByCharges()
            {
                try
                {
                    // A period of 0 falls back to 3600 for the timer; the status writes below
                    // still pass the unadjusted periodLoadPaymentForCharges.
                    _autoGISGMPPayment = MyTimer(periodLoadPaymentForCharges != 0 ? periodLoadPaymentForCharges : 3600,
                        new MyDelegateForTimer(() =>
                        {
                            try
                            {

                                // The unit of work lives for one tick and is handed to
                                // QueryPaymentByCharges.
                                using (UnitOfWork unitOfWork = new UnitOfWork(ConnectionConsts.ConnectionStringServer))
                                {
                                    isLoadPaymentForCharges = Helper.LoadIsStartFromBase((long)Consts.RegionOptionId.DownloadPaymentByCharges);
                                    Helper.CheckStatusQuery(paymentForCharges, isLoadPaymentForCharges);
                                    if (isLoadPaymentForCharges)
                                    {
                                        paymentForCharges.IsQuery = true;
                                        paymentByChargesStatistics.State = "Идёт выполнение запроса...";
                                        paymentByChargesStatistics.LastDate = DateTime.Now;
                                        Helper.WriteTextToBase(Helper.Serialize(paymentByChargesStatistics), Consts.WindowsGTNExpertServiceStateConst.PaymentForCharges, eventLog1);

                                        // TotalCount counts started runs; failures are counted in
                                        // TotalErrorCount by the catch below.
                                        paymentByChargesStatistics.TotalCount+=1;

                                        string result = "";

                                        // A non-empty result becomes the status text instead of
                                        // "Выполнено!".
                                        QueryPaymentByCharges(unitOfWork, out result);

                                        try
                                        {
                                            new Thread(() => Helper.WriteStatusToBase(string.IsNullOrEmpty(result) ? "Выполнено!" : result, periodLoadPaymentForCharges, paymentByChargesStatistics, eventLog1, null)).Start();
                                        }
                                        catch (Exception ex)
                                        {
                                            string error = $@"GetPaymentByChargesBase: {Helper.GetFullMessage(ex)}";
                                            new Thread(() => Helper.WriteStatusToBase("Ошибка!", periodLoadPaymentForCharges, paymentByChargesStatistics, eventLog1, error)).Start();
                                        }
                                    }
                                    else
                                    {
                                        // Replacing the object discards counters from earlier
                                        // runs.
                                        paymentByChargesStatistics = new PaymentByChargesStatistics();
                                    }
                                }

                            }
                            catch (Exception ex)
                            {
                                string error = $@"GetPaymentByChargesBase_autoGISGMPPayment: {Helper.GetFullMessage(ex)}";
                                paymentByChargesStatistics.TotalErrorCount+=1;
                                new Thread(() => Helper.WriteStatusToBase("Ошибка!", periodLoadPaymentForCharges, paymentByChargesStatistics, eventLog1, error)).Start();
                            }
                            finally
                            {
                                // Cleared on every tick, including ticks where the flag was off or
                                // an exception occurred.
                                paymentForCharges.IsQuery = false;
                            }
                        }));
                }
                catch (Exception ex)
                {
                    // Reached only if creating the timer fails. The error is truncated the same
                    // way as for GIS GMP so it fits maxLength together with the serialized
                    // statistics.
                    paymentByChargesStatistics.State = "Ошибка запуска автозапросов СМЭВ3!";
                    var error = Helper.GetFullMessage(ex);
                    var statisticsErrorToShow = Helper.Serialize(paymentByChargesStatistics);
                    paymentByChargesStatistics.Error = error.Length > maxLength - statisticsErrorToShow.Length ? error.Substring(0, maxLength - statisticsErrorToShow.Length) : error;
                    Helper.WriteTextToBase(Helper.Serialize(paymentByChargesStatistics), Consts.WindowsGTNExpertServiceStateConst.PaymentForCharges, eventLog1, $@"GetPaymentByCharges: {error}");
                }
            }
            #endregion

        }
    }
}
