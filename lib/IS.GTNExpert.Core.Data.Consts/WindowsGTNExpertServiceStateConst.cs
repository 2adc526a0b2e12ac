namespace IS.GTNExpert.Core.Data.Consts
{
    /// <summary>
    /// Ids of the rows of [dbo].[WindowsGTNExpertServiceState], one a job, which are also the
    /// event ids of the job's entries in the event log. Row 0 is left to RSmevRequestTask, which
    /// names no id, and 112 to Helper.Base's own errors.
    /// </summary>
    public static class WindowsGTNExpertServiceStateConst
    {
        public const int USMT = 1;
        public const int SMEV3 = 192;
        public const int EPGU = 202;
        public const int GisGmp = 4;
        public const int PaymentForCharges = 5;
        public const int EpguSmev3 = 6;
        public const int Slots = 7;
        public const int NotificationsClean = 8;
        public const int SmevClean = 9;
        public const int GEPS = 10;
        public const int ReadInformationMessage = 11;
        public const int GisGmpCharges = 12;
        public const int SendMailRPGU = 13;
        public const int Backup = 14;
        public const int BackupClear = 15;
        public const int StatusRequest = 16;
        public const int AttractionTO = 17;
        public const int CertificateExpiringCheck = 18;
        public const int ERP = 19;
        public const int Smev29 = 20;
        public const int SendImns = 21;
        public const int Gasu = 22;
        public const int DeleteRecords = 23;
        public const int UnpaidViolationsCheck = 24;
        public const int RpguExpiringApplicationsCheck = 25;
        public const int NewEpguAnswersCheck = 26;
        public const int Odopm = 27;
        public const int CarRegistrationEndCheck = 28;
        public const int GoldenRecordUnloading = 29;
        public const int SendStatements = 30;
    }
}
