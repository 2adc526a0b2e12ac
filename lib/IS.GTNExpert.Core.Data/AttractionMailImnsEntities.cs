/*
 * Data shapes for attraction view rows, EPGU mails, exam mails, and files sent to the IMNS with
 * their items; properties only.
 */
using System;

namespace IS.GTNExpert.Core.Data
{
    /// <summary>
    /// Every date is nullable, so a missing end date reads as null rather than as a default
    /// DateTime.
    /// </summary>
    public class AttractionView
    {
        public long? Person_Id { get; set; }
        public string PersonName { get; set; }
        public string AttractionType { get; set; }
        public string AttractionMark { get; set; }
        public string WorkNumber { get; set; }
        public string AttractionGrz { get; set; }
        public DateTime? TechnicalEndCheckupDate { get; set; }
        public DateTime? DateEndRegistration { get; set; }
        public DateTime? DateEndPlacement { get; set; }
        public DateTime? CurrentCertificateEndDate { get; set; }
        public DateTime? DateSuspension { get; set; }
    }

    public class EPGUMail
    {
        public long Id { get; set; }
        public string PguId { get; set; }
        public string Type { get; set; }
        /// <summary>
        /// SendDate is not nullable, unlike the dates of AttractionView, so every mail row carries
        /// one.
        /// </summary>
        public DateTime SendDate { get; set; }
    }

    public class ExamMailView
    {
        public long Id { get; set; }
        public long? Institution_Id { get; set; }
        public Guid? Institution_Guid { get; set; }
        public DateTime ExamDate { get; set; }
    }

    public class SendFileImns
    {
        public long Id { get; set; }
        public string FileName { get; set; }
        public DateTime CreateDate { get; set; }
        public long? Inspector_Id { get; set; }
        public string Xml { get; set; }
    }

    public class EPGUServiceType
    {
        public long Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// One row for each car in a sent file: SendFileImns_Id holds the Id of a SendFileImns, and
    /// Car_Id holds the car's id.
    /// </summary>
    public class SendItemImns
    {
        public long Id { get; set; }
        public long SendFileImns_Id { get; set; }
        public long Car_Id { get; set; }
    }
}
