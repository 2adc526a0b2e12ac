using System.Runtime.Serialization;

namespace IS.GTNExpert.Core.Data
{
    [DataContract]
    public class GISGMPPayment
    {
        [DataMember]
        public long Id { get; set; }

        [DataMember]
        public string PaymentTypeSupplierBillID { get; set; }
    }

    [DataContract]
    public class GISGMPQuittance
    {
        [DataMember]
        public long Id { get; set; }
    }

    public class CheckResult
    {
    }
}
