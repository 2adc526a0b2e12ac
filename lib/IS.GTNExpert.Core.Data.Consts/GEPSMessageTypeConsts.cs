namespace IS.GTNExpert.Core.Data.Consts
{
    /// <summary>
    /// Kinds of the GEPS notices (GEPSMessageSet.Type). A notice of a kind goes once for an object
    /// and the date it tells of.
    /// </summary>
    public static class GEPSMessageTypeConsts
    {
        public const string Checkup = "Checkup";
        public const string CheckupNotification1 = "CheckupNotification1";
        public const string CheckupNotification2 = "CheckupNotification2";
        public const string CheckupExpired = "CheckupExpired";
        public const string CertificateNotification1 = "CertificateNotification1";
        public const string CertificateNotification2 = "CertificateNotification2";
        public const string CertificateBeforeExpire = "CertificateBeforeExpire";
        public const string CertificateExpired = "CertificateExpired";
        public const string PenaltyNotPaid = "PenaltyNotPaid";
        public const string PenaltyPaid = "PenaltyPaid";
    }
}
