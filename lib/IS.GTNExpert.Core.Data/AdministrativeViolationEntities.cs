/*
 * Plain data shapes for administrative violations, their decisions, persons and person search
 * results, with no logic; fields that can be absent are nullable.
 */
using System;

namespace IS.GTNExpert.Core.Data
{
    public class AdministrativeViolationView
    {
        public long Id { get; set; }
        public long? Person_Id { get; set; }
        public string PersonName { get; set; }
        public string ResolutionSerieNumber { get; set; }
        public decimal? FineSum { get; set; }
        public DateTime? MaxPerfomanceDate { get; set; }
    }

    /// <summary>
    /// Holds the decision both as a foreign-key id and as a navigation object, each with its own
    /// setter.
    /// </summary>
    public class AdministrationViolation
    {
        public long Id { get; set; }
        public long? Person_Id { get; set; }
        /// <summary>
        /// Nullable, so an unknown confiscation state stays distinct from false.
        /// </summary>
        public bool? CertificateIsConfiscation { get; set; }
        public string CertificateSerie { get; set; }
        public string CertificateNumber { get; set; }
        public long? AdministrationViolationDecision_Id { get; set; }
        public AdministrationViolationDecision AdministrationViolationDecision { get; set; }
    }

    public class AdministrationViolationDecision
    {
        public long Id { get; set; }
        public DateTime? ReturnDate { get; set; }
    }

    public class PersonView
    {
        public long Id { get; set; }
        public bool? IsDeprivation { get; set; }
    }

    public class GibddDeprivation
    {
        public long Id { get; set; }
    }

    /// <summary>
    /// Id is nullable here but not in FoundPersonCert, so a found person may come without an id.
    /// </summary>
    public class FoundPerson
    {
        public long? Id { get; set; }
        public string NameNew { get; set; }
        public DateTime? BirthDate { get; set; }
    }

    public class FoundPersonCert
    {
        public long Id { get; set; }
        public string Categories { get; set; }
        public string NameNew { get; set; }
        public DateTime? BirthDate { get; set; }
    }
}
