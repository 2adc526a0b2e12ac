/*
 * Holds SQL Server login details and turns them into a connection string.
 */
namespace IS.GTNExpert.Platform.DAL.Common
{
    public class SqlConnectionParameters
    {
        public string ServerName { get; set; }
        public string DatabaseName { get; set; }
        public string DbAdminLogin { get; set; }
        public string DbAdminPassword { get; set; }
    }

    public static class UnitOfWorkBase
    {
        public static string BuildConnectionString(SqlConnectionParameters parameters)
        {
            // Values are joined as given, e.g. server srv and database db give Data
            // Source=srv;Initial Catalog=db;User Id=...;Password=..., which is SQL Server
            // authentication.
            return "Data Source=" + parameters.ServerName + ";Initial Catalog=" + parameters.DatabaseName +
                   ";User Id=" + parameters.DbAdminLogin + ";Password=" + parameters.DbAdminPassword;
        }
    }
}
