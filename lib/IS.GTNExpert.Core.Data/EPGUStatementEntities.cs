/*
 * Data shapes of EPGU applications: the car-registration and certificate-issue statements with the
 * answers of each check made on them, list views of both, and the status history rows.
 * EPGUStatementViewBLL.CheckEndStatus reads EPGUStatementStatus rows to decide whether an
 * application has ended.
 */
using System;

namespace IS.GTNExpert.Core.Data
{
    /// <summary>
    /// After the applicant and car fields, each check has a pair: a result text and a nullable
    /// status code, so a missing code stays distinct from any number.
    /// </summary>
    public class EPGUCarRegistrationStatement
    {
        public long Id { get; set; }
        public string PguId { get; set; }
        public string CustomClaimNumber { get; set; }
        public string ServiceCode { get; set; }

        /// <summary>
        /// IsPhysical is a plain bool, while the INN and OGRN sit in separate physical and
        /// juridical fields, so both sets can be filled at once.
        /// </summary>
        public bool IsPhysical { get; set; }
        public int? PhysicalPersonGroup { get; set; }
        public string PhysicalInn { get; set; }
        public string PhysicalOgrn { get; set; }
        public string JuridicalInn { get; set; }
        public string JuridicalOgrn { get; set; }

        /// <summary>
        /// Five separate email fields; nothing here picks which one to use.
        /// </summary>
        public string EmailContactDetails { get; set; }
        public string EmpoweredEmail { get; set; }
        public string EmpoweredJuridicalEmail { get; set; }
        public string JuridicalEmail { get; set; }
        public string PhysicalEmail { get; set; }

        public string PsmSerie { get; set; }
        public string PsmNumber { get; set; }
        public DateTime? PsmIssueDate { get; set; }
        public string SvrSerie { get; set; }
        public string SvrNumber { get; set; }
        public string Grz { get; set; }
        public string VIN { get; set; }
        public string EngineNumber { get; set; }
        public string MainAxleNumber { get; set; }
        public string OtherAxleNumbers { get; set; }
        public string WorkNumber { get; set; }
        public string TransmissionNumber { get; set; }

        public DateTime? SlotDatetime { get; set; }

        /// <summary>
        /// Three stealing pairs: the base one and the ones suffixed Psm and Svr.
        /// </summary>
        public string RequestResultStealing { get; set; }
        public int? RequestStatusCodeStealing { get; set; }
        public string RequestResultStealingPsm { get; set; }
        public int? RequestStatusCodeStealingPsm { get; set; }
        public string RequestResultStealingSvr { get; set; }
        public int? RequestStatusCodeStealingSvr { get; set; }
        public string RequestResultRegistration { get; set; }
        public int? RequestStatusCodeRegistration { get; set; }
        public string RequestResultUSMT { get; set; }
        public int? RequestStatusCodeUSMT { get; set; }
        public string RequestResultFNS { get; set; }
        public int? RequestStatusCodeFNS { get; set; }
    }

    public class EPGUCertificateIssueStatement
    {
        public long Id { get; set; }
        public string PguId { get; set; }
        public string ServiceCode { get; set; }

        public string PhysicalSurname { get; set; }
        public string PhysicalFirstname { get; set; }
        public string PhysicalMiddlename { get; set; }
        public DateTime? PhysicalBirthDate { get; set; }
        public int? PhysicalIdentityDocumentType { get; set; }
        public string PhysicalIdentityDocumentNumber { get; set; }
        public DateTime? PhysicalIdentityDocumentIssueDate { get; set; }
        public string NumberDriversLicense { get; set; }

        /// <summary>
        /// Each exam part is a nullable bool, so null stays distinct from false. Category A runs
        /// through AI–AIV with theory and practice, while B–F split theory into two parts.
        /// </summary>
        public bool? TheoryAI { get; set; }
        public bool? PracticeAI { get; set; }
        public bool? TheoryAII { get; set; }
        public bool? PracticeAII { get; set; }
        public bool? TheoryAIII { get; set; }
        public bool? PracticeAIII { get; set; }
        public bool? TheoryAIV { get; set; }
        public bool? PracticeAIV { get; set; }
        public bool? TheoryBOperationOfCar { get; set; }
        public bool? TheoryBSafeExploitation { get; set; }
        public bool? PracticeB { get; set; }
        public bool? TheoryCOperationOfCar { get; set; }
        public bool? TheoryCSafeExploitation { get; set; }
        public bool? PracticeC { get; set; }
        public bool? TheoryDOperationOfCar { get; set; }
        public bool? TheoryDSafeExploitation { get; set; }
        public bool? PracticeD { get; set; }
        public bool? TheoryEOperationOfCar { get; set; }
        public bool? TheoryESafeExploitation { get; set; }
        public bool? PracticeE { get; set; }
        public bool? TheoryFOperationOfCar { get; set; }
        public bool? TheoryFSafeExploitation { get; set; }
        public bool? PracticeF { get; set; }
        public bool? TheoryPDD { get; set; }
        public bool? TheoryElectricDrive { get; set; }
        public bool? PracticeElectricDrive { get; set; }

        /// <summary>
        /// Five check pairs, each a result text with a nullable status code.
        /// </summary>
        public string RequestResultCertificate { get; set; }
        public int? RequestStatusCodeCertificate { get; set; }
        public string RequestResultAdministration { get; set; }
        public int? RequestStatusCodeAdministration { get; set; }
        public string RequestResultGibdd { get; set; }
        public int? RequestStatusCodeGibdd { get; set; }
        public string RequestResultDeprivation { get; set; }
        public int? RequestStatusCodeDeprivation { get; set; }
        public string RequestResultUSMT { get; set; }
        public int? RequestStatusCodeUSMT { get; set; }
    }

    /// <summary>
    /// List row of a car-registration application; Status is nullable, and the physical and
    /// juridical names sit side by side.
    /// </summary>
    public class EPGUCarRegistrationStatementView
    {
        public long Id { get; set; }
        public string PguId { get; set; }
        public int? Status { get; set; }
        public int? Inspectorate { get; set; }
        public DateTime? StatementDate { get; set; }
        public DateTime? StatusChangeDate { get; set; }
        public string PhysicalSurname { get; set; }
        public string PhysicalFirstname { get; set; }
        public string PhysicalMiddlename { get; set; }
        public string JuridicalName { get; set; }
    }

    public class EPGUCertificateIssueStatementView
    {
        public long Id { get; set; }
        public string PguId { get; set; }
        public int? Status { get; set; }
    }

    /// <summary>
    /// One row for each status change. CheckEndStatus takes the newest row by StatusChangeDate,
    /// then by Id on ties, and treats statuses 3, 4 and 10 as final. With rows 2 then 3, the newest
    /// is 3, so the application has ended; a null Status counts as not ended.
    /// </summary>
    public class EPGUStatementStatus
    {
        public long Id { get; set; }
        public string PguId { get; set; }
        public int? Status { get; set; }
        public string PackageId { get; set; }
        public DateTime? StatusChangeDate { get; set; }
    }
}
