/*
 * Gives the tests parameterised access to the GTNExpert database. Each call opens its own
 * connection, binds the given values in order as @p0, @p1 and so on, runs one command and disposes
 * everything before returning. Execute, Scalar and Rows differ only in what they read back, and
 * the other helpers are built on them. SetOption and SetRegion delete before they insert, so
 * repeated calls leave one row per option Id and one region row.
 */
using System.Data.SqlClient;

namespace GTNExpertService.Tests
{
    /// <summary>
    /// The GTNExpert database of the SQL Server stand-in, which tests/run.sh starts.
    /// </summary>
    public static class Database
    {
        /// <summary>
        /// Every helper opens a new connection with this string, so no connection or transaction
        /// spans two calls.
        /// </summary>
        public const string ConnectionString = "Data Source=(local);Initial Catalog=GTNExpert;User Id=sa;Password=111";

        /// <summary>
        /// Returns the affected-row count from ExecuteNonQuery. SQL without placeholders works when
        /// no values are passed, because the loop then adds nothing.
        /// </summary>
        public static int Execute(string sql, params object[] values)
        {
            using (var connection = new SqlConnection(ConnectionString))
            using (var command = new SqlCommand(sql, connection))
            {
                for (var i = 0; i < values.Length; i++)
                {
                    // Value i becomes @p{i}, so the SQL must name its placeholders in argument
                    // order starting at @p0. For SQL NULL, callers pass DBNull.Value, as SetRegion
                    // does.
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                }
                connection.Open();
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns the first column of the first row, as ExecuteScalar does; callers convert the
        /// object themselves.
        /// </summary>
        public static object Scalar(string sql, params object[] values)
        {
            using (var connection = new SqlConnection(ConnectionString))
            using (var command = new SqlCommand(sql, connection))
            {
                for (var i = 0; i < values.Length; i++)
                {
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                }
                connection.Open();
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// Turns each result row into one string with its fields joined by '|'. For example, Id 5,
        /// Type "X" and IsGotResult false give "5|X|False". Tests compare these strings or split
        /// them on '|' again.
        /// </summary>
        public static System.Collections.Generic.List<string> Rows(string sql, params object[] values)
        {
            var rows = new System.Collections.Generic.List<string>();
            using (var connection = new SqlConnection(ConnectionString))
            using (var command = new SqlCommand(sql, connection))
            {
                for (var i = 0; i < values.Length; i++)
                {
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                }
                connection.Open();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var fields = new string[reader.FieldCount];
                        for (var i = 0; i < fields.Length; i++)
                        {
                            // A NULL column reads as DBNull, which converts to an empty string, so
                            // a row whose last column is NULL ends in '|', as in the expected
                            // "P-2|".
                            fields[i] = System.Convert.ToString(reader.GetValue(i));
                        }
                        rows.Add(string.Join("|", fields));
                    }
                }
            }
            return rows;
        }

        public static long Insert(string sql, params object[] values)
        {
            // SCOPE_IDENTITY runs in the same batch, so it returns the identity of the row this
            // statement inserted. It comes back as a decimal, hence the conversion to long. The
            // target table must have an identity column.
            return System.Convert.ToInt64(Scalar(sql + "; SELECT SCOPE_IDENTITY()", values));
        }

        public static string State(int id)
        {
            // A missing state row gives null, which Convert.ToString turns into an empty string,
            // so Contains checks on it simply fail.
            return System.Convert.ToString(Scalar("SELECT XML FROM WindowsGTNExpertServiceState WHERE Id = @p0", id));
        }

        /// <summary>
        /// ValueData is stored as text whatever the option's type, so numbers and dates arrive
        /// already formatted.
        /// </summary>
        public static void SetOption(long id, string value)
        {
            Execute("DELETE FROM RegionOptionSet WHERE Id = @p0", id);
            Execute("INSERT INTO RegionOptionSet (Id, ValueData) VALUES (@p0, @p1)", id, value);
        }

        public static void SetRegion(int regionCode, string computerService)
        {
            Execute("DELETE FROM DbVersionSet");
            // Keeps exactly one DbVersionSet row, with Id 1; a null computerService is written as
            // SQL NULL.
            Execute("INSERT INTO DbVersionSet (Id, RegionCode, ComputerService) VALUES (1, @p0, @p1)", regionCode, (object)computerService ?? System.DBNull.Value);
            // The code-0 inspectorate and its inspector are created only once and reused on later
            // calls; the EPGU tests read this inspectorate's lowest inspector Id for option 201.
            if (System.Convert.ToInt64(Scalar("SELECT COUNT(*) FROM InspectorateSet WHERE Code = 0")) == 0)
            {
                Execute("INSERT INTO InspectorateSet (Code, Name) VALUES (0, @p0)", "Нулевая инспекция");
                // The subquery on Code 0 links the inspector to that inspectorate without needing
                // its identity.
                Execute("INSERT INTO InspectorSet (Surname, Inspectorate_Id) VALUES (@p0, (SELECT Id FROM InspectorateSet WHERE Code = 0))", "Автоматический");
            }
        }
    }
}
