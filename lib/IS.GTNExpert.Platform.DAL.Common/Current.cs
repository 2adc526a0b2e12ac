/*
 * Static properties shared by the whole process: SQL Server connection details and the signed-in
 * inspector, inspectorate, network number, region code and rights, all with public setters.
 */
using System.Collections.Generic;
using IS.GTNExpert.Platform.Core.Data;

namespace IS.GTNExpert.Platform.DAL.Common
{
    public static class Current
    {
        public static string ServerName { get; set; }
        public static string DatabaseName { get; set; }
        public static string DbAdminLogin { get; set; }
        public static string DbAdminPassword { get; set; }
        public static Inspector Inspector { get; set; }
        public static Inspectorate Inspectorate { get; set; }
        public static int NetNumber { get; set; }
        public static byte RegionCode { get; set; }
        public static List<UserRights> UserRights { get; set; }

        public static long? Inspector_Id
        {
            // Null while Inspector is unset.
            get { return Inspector?.Id; }
        }
    }
}
