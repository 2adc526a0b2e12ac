using System;

namespace IS.GTNExpert.Core.Data
{
    /// <summary>
    /// An application from the EPGU portal as the slots, charges, auto-check and expiring
    /// application jobs read it.
    /// </summary>
    public class EPGUStatementView
    {
        public long Id { get; set; }
        public string PguId { get; set; }
        /// <summary>Code of the inspectorate (Inspectorate.Code).</summary>
        public int Inspectorate { get; set; }
        /// <summary>1 — car registration, 4 — certificate issue.</summary>
        public int ServiceGroup { get; set; }
        public string ServiceCodeName { get; set; }
        /// <summary>The applicant.</summary>
        public string FullName { get; set; }
        /// <summary>Days left to carry out the application.</summary>
        public int? LeftImplementationPeriod { get; set; }
    }

    /// <summary>
    /// A charge (начисление) sent to GIS GMP.
    /// </summary>
    public class GISGMPCharge
    {
        public long Id { get; set; }
        public string PguId { get; set; }
        /// <summary>The charge's UIN.</summary>
        public string BillSupplierBillID { get; set; }
        public string ChangeStatusText { get; set; }
        public bool? IsFromPgu { get; set; }
        public decimal TotalAmount { get; set; }
        public bool IsSended { get; set; }
        public DateTime? SendDate { get; set; }
        public bool IsPaid { get; set; }
    }

    /// <summary>
    /// A request sent through SMEV and its answer.
    /// </summary>
    public class SMEVQuestion
    {
        public long Id { get; set; }
        /// <summary>One of SMEVQuestionTypeConsts.</summary>
        public string Type { get; set; }
        public DateTime QueryDate { get; set; }
        public bool IsGotResult { get; set; }
        public string ResultText { get; set; }
        public string ShortResultText { get; set; }
        public long? Inspector_Id { get; set; }
    }

    /// <summary>
    /// A record of the SMEV journal (SMEVLogSet): what went through SMEV and when.
    /// </summary>
    public class SMEVLog
    {
        public long Id { get; set; }
    }

    /// <summary>
    /// A record of the register of stolen vehicles and documents.
    /// </summary>
    public class Stealing
    {
        public long Id { get; set; }
    }

    /// <summary>
    /// A person (PersonSet); the SNILS names the addressee of a GEPS notice.
    /// </summary>
    public class Person
    {
        public long Id { get; set; }
        public string Snils { get; set; }
    }

    /// <summary>
    /// SMEV3 data; named by an alias in Service1.GisGmpPayments.cs, no member is used.
    /// </summary>
    public class SMEV3
    {
    }
}
