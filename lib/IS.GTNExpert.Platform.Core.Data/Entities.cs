/*
 * Entity classes that the DAOs read through UnitOfWork.DbSet: region options by Id, inspectorates
 * and their inspectors, user rights, the database version and the machines registered under a
 * network number.
 */
namespace IS.GTNExpert.Platform.Core.Data
{
    public class RegionOption
    {
        public static class Consts
        {
            /// <summary>
            /// The same Id, 68, is the region option whose ValueData QueryPaymentByCharges hands to
            /// the SMEV client.
            /// </summary>
            public const long USER_CONNECTION_PORT = 68;
        }

        public long Id { get; set; }
        public string ValueData { get; set; }
    }

    public class Inspectorate
    {
        public long Id { get; set; }
        public int Code { get; set; }
        public string Name { get; set; }
        public string INN { get; set; }
        public string KPP { get; set; }
        public string LongPrintName { get; set; }
        public string OGRN { get; set; }
    }

    public class Inspector
    {
        public long Id { get; set; }
        public string Surname { get; set; }
        public string Firstname { get; set; }
        public string Middlename { get; set; }
        /// <summary>
        /// When this is set and Inspectorate is null, InspectorDAO.GetById loads Inspectorate by
        /// this Id.
        /// </summary>
        public long? Inspectorate_Id { get; set; }
        public Inspectorate Inspectorate { get; set; }
        public bool IsPguAdmin { get; set; }
    }

    public class UserRights
    {
        public string Rights { get; set; }
        public string TableName { get; set; }
    }

    public class DbVersion
    {
        public long Id { get; set; }
        public int? RegionCode { get; set; }
    }
}

namespace IS.GTNExpert.Platform.Core.Data
{
    public class NetMachine
    {
        public long Id { get; set; }
        /// <summary>
        /// NetNumber together with Inspectorate_Id is the key NetMachineDAO.CheckMachineName looks
        /// a machine up by.
        /// </summary>
        public int NetNumber { get; set; }
        public string MachineName { get; set; }
        public long? Inspectorate_Id { get; set; }
        public long? User_Id { get; set; }
    }
}
