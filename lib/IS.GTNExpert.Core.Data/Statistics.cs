/*
 * Statistics holders for the service's background jobs, each a set of counters with State and
 * Error text. Five classes derive from Statistica and share its State, Error, IsExecuting and
 * totals. The rest repeat State and Error themselves and add their own counters and dates. Code
 * that handles them together therefore cannot rely on a shared base type.
 */
using System;

namespace IS.GTNExpert.Core.Data
{
    // The statistics of the jobs. Each is written as XML (SmevSerializer) into the job's row of
    // [dbo].[WindowsGTNExpertServiceState], so every member is a public read-write property.

    /// <summary>
    /// Statistics of a Hangfire task (src/Tasks); the base of the task statistics.
    /// </summary>
    public class Statistica
    {
        public string State { get; set; }
        public string Error { get; set; }
        /// <summary>
        /// IsExecuting lets a reader of the stored row tell a running job from an idle one. The
        /// base holds no LastDate, unlike most of the standalone classes below.
        /// </summary>
        public bool IsExecuting { get; set; }
        public int TotalCount { get; set; }
        public int TotalErrorCount { get; set; }
    }

    /// <summary>
    /// The GEPS counters are kept per kind of notice, one property each, on top of the base totals.
    /// </summary>
    public class GEPSStatistics : Statistica
    {
        public int CheckupMessageCount { get; set; }
        public int CheckupExpiredMessageCount { get; set; }
        public int CertificateBeforeExpireMessageCount { get; set; }
        public int CertificateExpiredMessageCount { get; set; }
        public int PenaltyNotPaidMessageCount { get; set; }
        public int PenaltyPaidMessageCount { get; set; }
    }

    /// <summary>
    /// Like SendStatementsStatistics and GoldenRecordUnloadingStatistics, this adds no members to
    /// Statistica. Its stored XML therefore carries only the base fields.
    /// </summary>
    public class OdopmStatistics : Statistica
    {
    }

    public class SendStatementsStatistics : Statistica
    {
    }

    public class CarRegistrationEndCheckStatistics : Statistica
    {
        public int RegistrationEndMessageCount { get; set; }
        public int DeregisteredCarCount { get; set; }
    }

    public class GoldenRecordUnloadingStatistics : Statistica
    {
    }

    /// <summary>
    /// From here on no class derives from Statistica. Each repeats State and Error itself, and a
    /// nullable LastDate stays null on a new object until a job sets it.
    /// </summary>
    public class USMTInformationStatistics
    {
        public string State { get; set; }
        public string Error { get; set; }
        public DateTime? LastDate { get; set; }
        public int TotalCount { get; set; }
        public int TotalErrorCount { get; set; }
        public int SendMessage { get; set; }
        public int ReaddMessage { get; set; }
        public int SendDeleteMessage { get; set; }
    }

    public class BackupClearStatistics
    {
        public string State { get; set; }
        public string Error { get; set; }
        public DateTime? LastDate { get; set; }
        /// <summary>
        /// DeletedBackupsPeriod is a non-nullable DateTime, unlike the other dates here. A new
        /// object therefore holds DateTime.MinValue in it rather than null.
        /// </summary>
        public DateTime DeletedBackupsPeriod { get; set; }
        public int BackupsDeletedCount { get; set; }
        public DateTime? NextClearDate { get; set; }
    }

    /// <summary>
    /// This class has no TotalCount, so a total would have to be summed from the per-request
    /// counters.
    /// </summary>
    public class SMEV3Statistica
    {
        public string State { get; set; }
        public string Error { get; set; }
        public DateTime? LastDate { get; set; }
        public int TotalErrorCount { get; set; }
        public int FNSULCountQueries { get; set; }
        public int FNSIPCountQueries { get; set; }
        public int MVDCountQueries { get; set; }
        public int FederalLicenseCountQueries { get; set; }
        public int AccreditationDerCountQueries { get; set; }
        public int AccreditationCerCountQueries { get; set; }
        public int StatusQueries { get; set; }
        public int NoAnswewrSmev3 { get; set; }
        public int ChargeQueries { get; set; }
        public int RefundQueries { get; set; }
        public int PaymentQueries { get; set; }
        public int QuittancesQueries { get; set; }
        public int FnsDivisionQueries { get; set; }
    }

    /// <summary>
    /// Like SMEV3Statistica, this has an error total but no TotalCount.
    /// </summary>
    public class SMEV3StatusRequestStatistics
    {
        public string State { get; set; }
        public string Error { get; set; }
        public DateTime? LastDate { get; set; }
        public int TotalErrorCount { get; set; }
        public int CountStatuses { get; set; }
        public int NoAnswer { get; set; }
    }

    public class SlotsStatistics
    {
        public string State { get; set; }
        public string Error { get; set; }
        public DateTime? LastDate { get; set; }
        public int TotalCount { get; set; }
        public int TotalErrorCount { get; set; }
        public int CountRecordSlots { get; set; }
    }

    public class SmevLogsCleanStatistics
    {
        public string State { get; set; }
        public string Error { get; set; }
        public DateTime? LastDate { get; set; }
        /// <summary>
        /// The deletion counters of the two clean-up classes are long, unlike the int counters
        /// elsewhere in this file.
        /// </summary>
        public long CountSmevLogsDeleted { get; set; }
        public DateTime? NextDate { get; set; }
    }

    public class NotificationsCleanStatistics
    {
        public string State { get; set; }
        public string Error { get; set; }
        public DateTime? LastDate { get; set; }
        public long CountNotificationsDeleted { get; set; }
        public DateTime? NextDate { get; set; }
    }

    public class EPGUStatistics
    {
        public string State { get; set; }
        public string Error { get; set; }
        public DateTime? LastDate { get; set; }
        public int TotalCount { get; set; }
        public int TotalErrorCount { get; set; }
        public int ProceduraOneEPGU { get; set; }
        public int EPGUError { get; set; }
    }

    public class GISGPMStatistica
    {
        public string State { get; set; }
        public string Error { get; set; }
        public DateTime? LastDate { get; set; }
        /// <summary>
        /// Here the error total is named TotalError, not TotalErrorCount. Failed payment and
        /// quittance queries are also counted apart from their query totals.
        /// </summary>
        public int TotalError { get; set; }
        public int PaymentCountQueries { get; set; }
        public int QuitanceCountQueries { get; set; }
        public int ErrorPaymentCountQueries { get; set; }
        public int ErrorQuitanceCountQueries { get; set; }
    }

    public class PaymentByChargesStatistics
    {
        public string State { get; set; }
        public string Error { get; set; }
        public DateTime? LastDate { get; set; }
        public int TotalCount { get; set; }
        public int TotalErrorCount { get; set; }
    }

    /// <summary>
    /// Of the classes that do not derive from Statistica, this is the only one with no LastDate.
    /// </summary>
    public class SMEV3EPGUStatistics
    {
        public string State { get; set; }
        public string Error { get; set; }
        public int TotalCount { get; set; }
        public int TotalErrorCount { get; set; }
        public int CreatedStatements { get; set; }
        public int CanceledStatements { get; set; }
        public int PeriodQueryEpguSmev3 { get; set; }
        public int PeriodEmpty { get; set; }
        public int PeriodError { get; set; }
    }

    public class GisGmpChargesStatistics
    {
        public string State { get; set; }
        public string Error { get; set; }
        public DateTime? LastDate { get; set; }
        public int TotalCount { get; set; }
        public int TotalErrorCount { get; set; }
        /// <summary>
        /// CountCharge and CountChargeFromEPGU each have a matching error counter.
        /// </summary>
        public int CountCharge { get; set; }
        public int CountChargeFromEPGU { get; set; }
        public int ErrorCountCharge { get; set; }
        public int ErrorCountChargeFromEPGU { get; set; }
    }

    public class SendMailStatistics
    {
        public string State { get; set; }
        public string Error { get; set; }
        public DateTime? LastDate { get; set; }
        public int TotalCount { get; set; }
        public int TotalErrorCount { get; set; }
        /// <summary>
        /// DateMailLast is kept beside LastDate, so this class records two separate times.
        /// </summary>
        public DateTime? DateMailLast { get; set; }
    }

    public class ERPStatistica
    {
        public string State { get; set; }
        public string Error { get; set; }
        public DateTime? LastDate { get; set; }
        public int TotalCount { get; set; }
        public int TotalErrorCount { get; set; }
    }

    public class Smev29Statistics
    {
        public string State { get; set; }
        public string Error { get; set; }
        public DateTime? LastDate { get; set; }
        public int TotalCount { get; set; }
        public int TotalErrorCount { get; set; }
    }

    /// <summary>
    /// SendFNSStatistics and GasuStatistica hold no success counter, only TotalErrorCount.
    /// </summary>
    public class SendFNSStatistics
    {
        public string State { get; set; }
        public string Error { get; set; }
        public DateTime? LastDate { get; set; }
        public int TotalErrorCount { get; set; }
    }

    public class GasuStatistica
    {
        public string State { get; set; }
        public string Error { get; set; }
        public DateTime? LastDate { get; set; }
        public int TotalErrorCount { get; set; }
    }
}
