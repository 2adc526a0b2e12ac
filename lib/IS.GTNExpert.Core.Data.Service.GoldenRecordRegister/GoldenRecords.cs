/*
 * Rows of the golden-record export, filled by the writers' queries, whose column aliases match
 * these property names, and printed column by column by GetValues.
 */
using System;

namespace IS.GTNExpert.Core.Data.Service.GoldenRecordRegister
{
    /// <summary>
    /// A registration of a vehicle to its owner, ended by the deregistration.
    /// </summary>
    public class RelationGoldenRecord
    {
        /// <summary>
        /// Not nullable, since the relation query keeps only cars with a Person_Id.
        /// </summary>
        public long Owner_Id { get; set; }
        public long Vehicle_Id { get; set; }
        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }
    }

    public class VehicleGoldenRecord
    {
        public long Id { get; set; }
        public string Mark { get; set; }
        /// <summary>
        /// Read from the CarSet column of the same name, but printed under the header Name.
        /// </summary>
        public string CarName { get; set; }
        public string WorkNumber { get; set; }
        public string Grz { get; set; }
        public DateTime? RegistrationDate { get; set; }
        /// <summary>
        /// Null for a current car without an owner; such rows add no id to OwnerIds.
        /// </summary>
        public long? Owner_Id { get; set; }
    }

    public class LicenseGoldenRecord
    {
        public long Id { get; set; }
        public string Serie { get; set; }
        public string Number { get; set; }
        public string Categories { get; set; }
        public DateTime? IssueDate { get; set; }
        public DateTime? EndDate { get; set; }
        public long? Owner_Id { get; set; }
    }

    public class PersonGoldenRecord
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public DateTime? BirthDate { get; set; }
        public string Snils { get; set; }
    }
}
