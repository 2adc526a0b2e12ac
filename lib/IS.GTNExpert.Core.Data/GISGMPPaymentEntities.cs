using System;
using System.Runtime.Serialization;

namespace IS.GTNExpert.Core.Data
{
    /// <summary>
    /// A payment (платёж) that GIS GMP reports; PaymentId is its identifier in GIS GMP, PaymentTypeSupplierBillID the UIN of the
    /// charge it pays.
    /// </summary>
    [DataContract]
    public class GISGMPPayment
    {
        [DataMember]
        public long Id { get; set; }

        [DataMember]
        public string PaymentId { get; set; }

        [DataMember]
        public string PaymentTypeSupplierBillID { get; set; }

        [DataMember]
        public decimal? Amount { get; set; }

        [DataMember]
        public DateTime? PaymentDate { get; set; }

        public long? GISGMPCharge_Id { get; set; }
    }

    /// <summary>
    /// A quittance (квитанция): how GIS GMP matched a charge with a payment.
    /// </summary>
    [DataContract]
    public class GISGMPQuittance
    {
        [DataMember]
        public long Id { get; set; }

        [DataMember]
        public string SupplierBillID { get; set; }

        [DataMember]
        public string PaymentId { get; set; }

        [DataMember]
        public string Status { get; set; }

        [DataMember]
        public DateTime? CreationDate { get; set; }
    }

    /// <summary>
    /// What matching a payment with its charge found.
    /// </summary>
    public class CheckResult
    {
        public bool IsPaid { get; set; }
        public decimal PaidAmount { get; set; }
        public string Message { get; set; }
    }
}
