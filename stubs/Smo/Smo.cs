// Stand-in for SQL Server Management Objects (SMO): the members the service's backup calls, done through System.Data.SqlClient
// (the real package loads a native Windows client that Mono can't).
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace Microsoft.SqlServer.Management.Common
{
    public class ServerConnection
    {
        public ServerConnection(string serverInstance, string login, string password)
        {
            ConnectionString = "Data Source=" + serverInstance + ";Initial Catalog=master;User Id=" + login + ";Password=" + password;
        }

        public string ConnectionString { get; private set; }

        internal object ExecuteScalar(SqlInfoMessageEventHandler infoMessage, string sql, params SqlParameter[] parameters)
        {
            using (var connection = new SqlConnection(ConnectionString))
            using (var command = new SqlCommand(sql, connection) { CommandTimeout = 0 })
            {
                command.Parameters.AddRange(parameters);
                if (infoMessage != null)
                {
                    connection.InfoMessage += infoMessage;
                }
                connection.Open();
                return command.ExecuteScalar();
            }
        }
    }
}

namespace Microsoft.SqlServer.Management.Smo
{
    using Microsoft.SqlServer.Management.Common;

    public enum BackupActionType { Database }

    public enum BackupTruncateLogType { TruncateOnly }

    public enum DeviceType { File }

    public class PercentCompleteEventArgs : EventArgs
    {
        public PercentCompleteEventArgs(int percent)
        {
            Percent = percent;
        }

        public int Percent { get; private set; }
    }

    public delegate void PercentCompleteEventHandler(object sender, PercentCompleteEventArgs e);

    public class Database
    {
    }

    public class ServerActiveDirectory
    {
    }

    public class DatabaseCollection
    {
        /// <summary>
        /// Any name gives a new, empty Database in this stub, unlike SMO, which gives null for a
        /// database the server does not have.
        /// </summary>
        public Database this[string name]
        {
            get { return new Database(); }
        }
    }

    public class Server
    {
        public Server(ServerConnection serverConnection)
        {
            ConnectionContext = serverConnection;
        }

        public ServerConnection ConnectionContext { get; private set; }

        public string BackupDirectory
        {
            get { return Convert.ToString(ConnectionContext.ExecuteScalar(null, "SELECT SERVERPROPERTY('InstanceDefaultBackupPath')")); }
        }

        public DatabaseCollection Databases
        {
            get { return new DatabaseCollection(); }
        }

        public ServerActiveDirectory ActiveDirectory
        {
            get { return new ServerActiveDirectory(); }
        }
    }

    public class BackupDeviceItem
    {
        public BackupDeviceItem(string name, DeviceType deviceType)
        {
            Name = name;
            DeviceType = deviceType;
        }

        public string Name { get; private set; }
        public DeviceType DeviceType { get; private set; }
    }

    public class Backup
    {
        public Backup()
        {
            Devices = new List<BackupDeviceItem>();
        }

        public BackupActionType Action { get; set; }
        public string BackupSetDescription { get; set; }
        public string BackupSetName { get; set; }
        public string Database { get; set; }
        public bool Initialize { get; set; }
        public bool Checksum { get; set; }
        public bool ContinueAfterError { get; set; }
        public bool Incremental { get; set; }
        public int RetainDays { get; set; }
        public BackupTruncateLogType LogTruncation { get; set; }
        public bool FormatMedia { get; set; }
        public int PercentCompleteNotification { get; set; }
        public List<BackupDeviceItem> Devices { get; private set; }

        public event PercentCompleteEventHandler PercentComplete;

        /// <summary>
        /// Only the database, each device's file and the STATS interval reach the server in this
        /// stub. Initialize, Checksum, ContinueAfterError, Incremental, RetainDays, FormatMedia and
        /// the set name and description are ignored. Each device gets a BACKUP of its own, unlike
        /// SMO, which writes all devices in one statement.
        /// </summary>
        public void SqlBackup(Server server)
        {
            var sql = "BACKUP DATABASE @database TO DISK = @disk WITH STATS = " + PercentCompleteNotification;
            foreach (var device in Devices)
            {
                server.ConnectionContext.ExecuteScalar(OnInfoMessage, sql,
                    new SqlParameter("@database", Database), new SqlParameter("@disk", device.Name));
            }
        }

        // The server reports its progress as message 3211 "n percent processed.", which SMO turns into PercentComplete.
        private void OnInfoMessage(object sender, SqlInfoMessageEventArgs e)
        {
            foreach (SqlError error in e.Errors)
            {
                int percent;
                if (error.Number == 3211 && int.TryParse(error.Message.Split(' ')[0], out percent))
                {
                    PercentComplete?.Invoke(this, new PercentCompleteEventArgs(percent));
                }
            }
        }
    }
}
