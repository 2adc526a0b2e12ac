namespace IS.GTNExpert.Platform.Core.Data.Consts
{
    /// <summary>
    /// Ids of notification types (Notification.NotificationType_Id).
    /// </summary>
    public static class NotificationTypeConst
    {
        public const int NotificationInformation = 1;
        public const int NotificationImportant = 2;
        public const int NotificationVeryImportant = 3;
    }

    /// <summary>
    /// Ids of the groups notifications are shown in (Notification.NotificationTypeForGrouping_Id).
    /// </summary>
    public static class NotificationTypeForGroupingConst
    {
        public const int Other = 1;
        public const int EPGU = 2;
        public const int SMEV = 3;
        public const int FNSSMEV3 = 4;
    }

    /// <summary>
    /// Names of the last USMT upload, kept in region option 229.
    /// </summary>
    public static class USMTNameLastUploadConst
    {
        public const string DeleteRecords = "DeleteRecords";
        public const string Car = "Car";
        public const string TempRegistration = "TempRegistration";
        public const string AdmPractice = "AdmPractice";
        public const string Certificate = "Certificate";
        public const string TempCertificate = "TempCertificate";
        public const string SpecialDocument = "SpecialDocument";
    }
}
