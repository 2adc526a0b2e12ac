namespace IS.GTNExpert.Core.Data.Service.GoldenRecordRegister
{
    public class RelationGoldenRecord
    {
        public long Owner_Id { get; set; }
        public long Vehicle_Id { get; set; }
    }

    public class VehicleGoldenRecord
    {
        public long Id { get; set; }
        public long? Owner_Id { get; set; }
    }

    public class LicenseGoldenRecord
    {
        public long Id { get; set; }
        public long? Owner_Id { get; set; }
    }

    public class PersonGoldenRecord
    {
        public long Id { get; set; }
    }
}
