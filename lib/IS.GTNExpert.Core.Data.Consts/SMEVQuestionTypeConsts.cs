/*
 * Names the type strings stored in SMEVQuestion.Type and matched against answer names, so the
 * database and the SMEV service compare each constant's text, not its identifier.
 */
namespace IS.GTNExpert.Core.Data.Consts
{
    /// <summary>
    /// Values of SMEVQuestion.Type, also the names of the answers that the SMEV service reports
    /// back (GetResponseSmev3). The two automatic GIS GMP types carry the texts that QueryGisGmp
    /// passes to SMEVQuestionDAO.DeleteAutoGisGmpRequest.
    /// </summary>
    public static class SMEVQuestionTypeConsts
    {
        /// <summary>
        /// Most values repeat the constant's name exactly; changing a text leaves rows already
        /// stored under the old text unmatched.
        /// </summary>
        public const string AccreditationCertSmev3 = "AccreditationCertSmev3";
        public const string AccreditationDecSmev3 = "AccreditationDecSmev3";
        public const string MVDQuarySmev3 = "MVDQuarySmev3";
        public const string RosobrnadzorLicenseSmev3 = "RosobrnadzorLicenseSmev3";
        public const string FNSIPQuarySmev3 = "FNSIPQuarySmev3";
        public const string FNSULQuarySmev3 = "FNSULQuarySmev3";
        public const string GISGMPChargesSmev3 = "GISGMPChargesSmev3";
        public const string GISGMPPaymentsSmev3 = "GISGMPPaymentsSmev3";
        public const string GISGMPReceiptSmev3 = "GISGMPReceiptSmev3";
        public const string GISGMPReceivingSmev3 = "GISGMPReceivingSmev3";
        /// <summary>
        /// Unlike the other constants, this one and GISGMPReceiptAutoSmev3 hold Cyrillic text
        /// instead of their identifier, so their stored Type does not equal the constant's name.
        /// </summary>
        public const string GISGMPPaymentsAutoSmev3 = "ГИС ГМП Платежи(Авто)";
        public const string GISGMPPaymentsPeriodSmev3 = "GISGMPPaymentsPeriodSmev3";
        public const string GISGMPReceiptAutoSmev3 = "ГИС ГМП Квитанции(Авто)";
        public const string GISGMPReturn = "GISGMPReturn";
        public const string GISGMPERP = "GISGMPERP";
        public const string GISGMPPaymentsAdministrativeSmev3 = "GISGMPPaymentsAdministrativeSmev3";
        public const string GISGMPReceiptAdministrativeSmev3 = "GISGMPReceiptAdministrativeSmev3";
        public const string FnsDivisionPostQuerySmev3 = "FnsDivisionPostQuerySmev3";
        public const string FnsDivisionTakeOffQuerySmev3 = "FnsDivisionTakeOffQuerySmev3";
        public const string GisGmpPaymentsRealizationsSmev3 = "GisGmpPaymentsRealizationsSmev3";
        public const string GisGmpReceiptRealizationsSmev3 = "GisGmpReceiptRealizationsSmev3";
        public const string GepsQuarySmev3 = "GepsQuarySmev3";
        public const string Rpgu35QuerySmev3 = "Rpgu35QuerySmev3";
        /// <summary>
        /// Status, Error and NotResponse carry no Smev3 suffix and name no service, unlike the
        /// types above them.
        /// </summary>
        public const string Status = "Status";
        public const string Error = "Error";
        public const string NotResponse = "NotResponse";
    }
}
