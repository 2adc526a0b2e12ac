/*
 * Holds process-wide database connection settings as static members shared by the whole service.
 */
using IS.GTNExpert.Platform.DAL.Common;

namespace GTNExpertService
{
    public static class ConnectionConsts
    {
        public static bool Processed;
        
        /// <summary>
        /// Параметры строки подключений БД системы планирования
        /// </summary>
        public static SqlConnectionParameters SchedulerConnectionParams { get; set; }

        /// <summary>
        /// Параметры строки подключений БД
        /// </summary>
        public static SqlConnectionParameters ConnectionParams { get; set; }

        /// <summary>
        /// Built once at type initialization from OptionManager's server, database and admin
        /// credentials, so later changes to those options are not reflected here.
        /// </summary>
        public static string ConnectionStringServer = "Data Source=" + OptionManager.ServerName +
                                                          ";Initial Catalog=" + OptionManager.DatabaseName +
                                                          ";User Id=" + OptionManager.AdminLogin + ";Password=" +
                                                          OptionManager.AdminPassword + ";Connection Timeout=50";
    }
}
