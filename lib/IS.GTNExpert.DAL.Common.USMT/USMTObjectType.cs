/*
 * Lists the fixed record kinds that the loader and the deleted-records view iterate over. Each
 * kind pairs the Name stored in the log tables with a display Caption and the source Table that is
 * spliced into SQL text. CountResult is the one-column row that COUNT queries map onto.
 */
using IS.GTNExpert.Platform.Core.Data.Consts;

namespace IS.GTNExpert.DAL.Common.USMT
{
    /// <summary>
    /// The kinds of records uploaded to USMT: the name kept in USMTUploadSet and option 229, and the
    /// table the records come from.
    /// </summary>
    internal class USMTObjectType
    {
        /// <summary>
        /// Written to the ObjectType columns, both locally and in USMT, and used as the root
        /// element of each record's XML.
        /// </summary>
        public string Name;
        public string Caption;
        /// <summary>
        /// Inserted into SQL text as it stands, so it must be a bracketed table name with an Id
        /// column.
        /// </summary>
        public string Table;

        public static readonly USMTObjectType Car = new USMTObjectType { Name = USMTNameLastUploadConst.Car, Caption = "Машины", Table = "[dbo].[CarSet]" };
        public static readonly USMTObjectType TempRegistration = new USMTObjectType { Name = USMTNameLastUploadConst.TempRegistration, Caption = "Времен. регистрация", Table = "[dbo].[TemporaryRegistrationSet]" };
        public static readonly USMTObjectType AdmPractice = new USMTObjectType { Name = USMTNameLastUploadConst.AdmPractice, Caption = "Адм. практика", Table = "[dbo].[AdministrativeViolationViewSet]" };
        public static readonly USMTObjectType Certificate = new USMTObjectType { Name = USMTNameLastUploadConst.Certificate, Caption = "Удостоверения", Table = "[dbo].[CertificateIssueOperationSet]" };
        public static readonly USMTObjectType TempCertificate = new USMTObjectType { Name = USMTNameLastUploadConst.TempCertificate, Caption = "Времен. удостоверения", Table = "[dbo].[TempCertificateSet]" };
        public static readonly USMTObjectType SpecialDocument = new USMTObjectType { Name = USMTNameLastUploadConst.SpecialDocument, Caption = "Спецпродукция", Table = "[dbo].[SpecialDocumentSet]" };
    }

    /// <summary>
    /// Queries must alias their count as [Value] for UnitOfWork to map it here.
    /// </summary>
    internal class CountResult
    {
        public int Value { get; set; }
    }
}
