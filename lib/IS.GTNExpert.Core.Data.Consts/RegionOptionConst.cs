namespace IS.GTNExpert.Core.Data.Consts
{
    /// <summary>
    /// Ids of region options (RegionOptionSet).
    /// </summary>
    public static class RegionOptionConst
    {
        /// <summary>Download of EPGU applications is on ("1"), as StartEPGU reads it.</summary>
        public const long ConfigEnableEPGU = 49;

        /// <summary>Address of the PGU service, which GetStatusRPGURegionMoscow reads.</summary>
        public const long UrlConnectEPGU = 107;

        /// <summary>Time the statements were last sent to the ELK, which SendStatementsTask reads and SMEVAgent writes.</summary>
        public const long LastSendStatementsDate = 387;
    }

    /// <summary>
    /// Ids of region options, named where the code reads them by number elsewhere.
    /// </summary>
    public enum RegionOptionId
    {
        DownloadEPGU = 49,
        UsmtStart = 137,
        StartAutoQuerySMEV3 = 192,
        StartAutoQuery = 202,
        DownloadPaymentByCharges = 203
    }

    /// <summary>
    /// Ids of region options of the SMEV 29, FNS, GASU and attraction jobs.
    /// </summary>
    public enum RegionOptionConstEnum
    {
        /// <summary>Automatic sending to FNS through SMEV3.</summary>
        IsAutorSmev3StartSendingFns = 284,
        IsStartQuerySmev29 = 402,
        PeriodQuerySmev29 = 403,
        UrlQuerySmev29 = 404,
        InspectorateIdSendingFns = 405,
        InspectorIdSendingFns = 406,
        ImnsSubdivisionCodeSendingFns = 407,
        ImnsCodeSendingFns = 408,
        ImnsNameSendingFns = 409,
        TrailerDataSendingFnsSMEV3 = 410,
        FillMechanicalDevicesSendingFns = 411,
        DeleteRegistrationPlateSpacesSendingFns = 412,
        FillVinSendingFns = 413,
        IsSendToGASU = 414,
        DataTimeSendToGASU = 415,
        CheckAttraction = 416
    }

    /// <summary>
    /// Ids of deregistration reasons (DeregistrationReasonSet).
    /// </summary>
    public static class DeregistrationReasonConsts
    {
        /// <summary>The registration period has ended.</summary>
        public const long Expired = 1;
    }
}
