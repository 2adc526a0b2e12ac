/*
 * Data shapes for registered cars and issued certificates: a flattened car view, a bare car
 * record, a deregistration operation and a certificate view. None has behaviour; they only carry
 * values between queries and their callers.
 */
using System;

namespace IS.GTNExpert.Core.Data
{
    public class CarView
    {
        /// <summary>
        /// Every id in the view is nullable, so callers must check HasValue before using the car,
        /// person or inspectorate link.
        /// </summary>
        public long? Id { get; set; }
        public long? Car_Id { get; set; }
        public long? Person_Id { get; set; }
        public long? Inspectorate_Id { get; set; }
        public int InspectorateCode { get; set; }
        public string PersonName { get; set; }
        public string Mark { get; set; }
        public string CarName { get; set; }
        public string IssuedGrz { get; set; }
        public DateTime? RegistrationDate { get; set; }
        public DateTime? RegistrationEndDate { get; set; }
        public DateTime? DeregistrationDate { get; set; }
        public DateTime? TechnicalEndCheckupDate { get; set; }
        public string WorkNumber { get; set; }
        public string EngineNumber { get; set; }
        public string TransmissionNumber { get; set; }
        public string MainAxleNumber { get; set; }
        public string OtherAxleNumbers { get; set; }
        /// <summary>
        /// Each document is split into a string series and a nullable int number, so a missing
        /// number is null rather than zero.
        /// </summary>
        public string DiscardPsmSerie { get; set; }
        public int? DiscardPsmNumber { get; set; }
        public string DiscardSvrSerie { get; set; }
        public int? DiscardSvrNumber { get; set; }
        public string GrzSerie { get; set; }
        public int? GrzNumber { get; set; }
    }

    public class Car
    {
        public long Id { get; set; }
        public string VIN { get; set; }
        public string DiscardPsmSerie { get; set; }
        public int? DiscardPsmNumber { get; set; }
    }

    public class DeregistrationReason
    {
        public long Id { get; set; }
    }

    public class CarDeregistrationOperation
    {
        public long Id { get; set; }
        /// <summary>
        /// The operation holds the Car and DeregistrationReason objects themselves, but the
        /// inspector, person and operation type only by id. Person_Id is the only one of those ids
        /// that may be null.
        /// </summary>
        public Car Car { get; set; }
        public DeregistrationReason DeregistrationReason { get; set; }
        public long Inspector_Id { get; set; }
        public DateTime OperationDate { get; set; }
        public long? Person_Id { get; set; }
        public long OperationType_Id { get; set; }
        public string Note { get; set; }
    }

    /// <summary>
    /// An issued certificate (vwRegisterCertificate).
    /// </summary>
    public class RegisterCertificateView
    {
        public long Id { get; set; }
        public long? Person_Id { get; set; }
        public string Fullname { get; set; }
        public string Serie { get; set; }
        public string Number { get; set; }
        public DateTime? EndDate { get; set; }
    }
}
