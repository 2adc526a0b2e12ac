/*
 * Entity rows for the USMT exchange: information messages queued for sending, deleted records, and
 * several tables that carry only an Id and an int Status here.
 */
using System;

namespace IS.GTNExpert.Platform.Core.Data
{
    /// <summary>
    /// PlatformUSMTInformationMessageDAO.CreateQueryPSM fills EventType_Id, Content and PguId and
    /// leaves IsSent false, so the message starts unsent.
    /// </summary>
    public class USMTInformationMessage
    {
        public long Id { get; set; }
        public long? EventType_Id { get; set; }
        public string Content { get; set; }
        public bool IsSent { get; set; }
        public long? USMTDeletedRecords_Id { get; set; }
        public long? USMTObject_Id { get; set; }
        /// <summary>
        /// Holds the pguId the query is answered to; the same value also appears as the PguId
        /// element inside Content.
        /// </summary>
        public string PguId { get; set; }
        public string Answer { get; set; }
        public bool? IsFound { get; set; }
    }

    /// <summary>
    /// A record uploaded to USMT whose own row is gone from the database.
    /// </summary>
    public class USMTDeletedRecordsView
    {
        public long Id { get; set; }
        public string ObjectType { get; set; }
        /// <summary>
        /// ObjectType with Object_Id names the record; Id is the view row's own key.
        /// </summary>
        public long Object_Id { get; set; }
    }

    public class USMTDeletedRecords
    {
        public long Id { get; set; }
        public string ObjectType { get; set; }
        public long Object_Id { get; set; }
        public string Reason { get; set; }
        public bool IsAutomatic { get; set; }
        public DateTime CreateDate { get; set; }
        public int Status { get; set; }
    }

    public class USMTCarRestrictionAboutRegistration
    {
        public long Id { get; set; }
        public int Status { get; set; }
    }

    public class USMTWrittenOrStealingSpecialDocument
    {
        public long Id { get; set; }
        public int Status { get; set; }
    }

    public class USMTUnavailableDocuments
    {
        public long Id { get; set; }
        public int Status { get; set; }
    }

    public class USMTExcludeDateFromTheRegistry
    {
        public long Id { get; set; }
        public int Status { get; set; }
    }
}
