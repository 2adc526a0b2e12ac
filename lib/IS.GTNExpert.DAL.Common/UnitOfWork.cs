/*
 * A small mapper over ADO.NET. Queries fill new objects by matching result column names
 * case-insensitively to public properties of simple types. DbSet tracks what it loads by taking a
 * snapshot of each column value, and Add queues new objects. SaveChanges updates changed tracked
 * columns by Id, then inserts the queued objects, reads back identities and tracks those objects
 * too. Every call opens its own connection, and {n} placeholders in the SQL become @pn parameters.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using IS.GTNExpert.Platform.DAL.Common;

namespace IS.GTNExpert.DAL.Common
{
    public class UnitOfWork : IDisposable
    {
        /// <summary>
        /// Grows with every DbSet row and every insert for the whole life of the unit, and
        /// SaveChanges compares each entry.
        /// </summary>
        private readonly List<Tracked> _tracked = new List<Tracked>();
        private readonly List<object> _added = new List<object>();

        /// <summary>
        /// Original holds each column's value as it was loaded or last saved. Columns lists the
        /// mapped column names.
        /// </summary>
        private class Tracked
        {
            public object Entity;
            public Dictionary<string, object> Original;
            public List<string> Columns;
        }

        public string ConnectionString { get; private set; }

        public UnitOfWork(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public UnitOfWork(SqlConnectionParameters parameters, bool logging)
            : this(UnitOfWorkBase.BuildConnectionString(parameters))
        {
        }

        public UnitOfWork(bool logging)
            : this(new SqlConnectionParameters
            {
                ServerName = Current.ServerName,
                DatabaseName = Current.DatabaseName,
                DbAdminLogin = Current.DbAdminLogin,
                DbAdminPassword = Current.DbAdminPassword
            }, logging)
        {
        }

        public UnitOfWork(string serverName, string databaseName, string login, string password)
            : this(new SqlConnectionParameters
            {
                ServerName = serverName,
                DatabaseName = databaseName,
                DbAdminLogin = login,
                DbAdminPassword = password
            }, false)
        {
        }

        /// <summary>
        /// Appends "Set" to the class name, so Option maps to [OptionSet]. Entity classes must
        /// follow this naming.
        /// </summary>
        private static string TableName(Type type)
        {
            return "[" + type.Name + "Set]";
        }

        /// <summary>
        /// Loads the entire table into a list and tracks every row. LINQ applied to the result runs
        /// in memory.
        /// </summary>
        public IQueryable<T> DbSet<T>() where T : class, new()
        {
            return Query<T>("SELECT * FROM [dbo]." + TableName(typeof(T)), true).AsQueryable();
        }

        /// <summary>
        /// Rows returned here are not tracked, so changes to them are never saved.
        /// </summary>
        public IEnumerable<T> ExecuteQuery<T>(string sql, params object[] args) where T : class, new()
        {
            return Query<T>(sql, false, args);
        }

        public int ExecuteCommand(string sql, params object[] args)
        {
            using (var connection = new SqlConnection(ConnectionString))
            using (var command = CreateCommand(connection, sql, args))
            {
                connection.Open();
                return command.ExecuteNonQuery();
            }
        }

        public void Add(object entity)
        {
            _added.Add(entity);
        }

        public int SaveChanges()
        {
            var count = 0;
            using (var connection = new SqlConnection(ConnectionString))
            {
                connection.Open();
                foreach (var tracked in _tracked)
                {
                    // Compares the boxed values with Equals, so value types compare by value and
                    // strings by content.
                    var changed = tracked.Columns.Where(c => !Equals(tracked.Original[c], Property(tracked.Entity.GetType(), c).GetValue(tracked.Entity))).ToList();
                    // Objects without a mapped Id column are never updated.
                    if (changed.Count == 0 || !tracked.Columns.Contains("Id"))
                    {
                        continue;
                    }
                    // If Status and Reason changed, this builds "SET [Status] = {0}, [Reason] =
                    // {1} WHERE [Id] = {2}".
                    var sql = "UPDATE [dbo]." + TableName(tracked.Entity.GetType()) + " SET " +
                              string.Join(", ", changed.Select((c, i) => "[" + c + "] = {" + i + "}")) + " WHERE [Id] = {" + changed.Count + "}";
                    var values = changed.Select(c => Property(tracked.Entity.GetType(), c).GetValue(tracked.Entity)).ToList();
                    values.Add(Property(tracked.Entity.GetType(), "Id").GetValue(tracked.Entity));
                    using (var command = CreateCommand(connection, sql, values.ToArray()))
                    {
                        count += command.ExecuteNonQuery();
                    }
                    // Refreshing the snapshot stops the next SaveChanges from sending the same
                    // update again.
                    foreach (var c in changed)
                    {
                        tracked.Original[c] = Property(tracked.Entity.GetType(), c).GetValue(tracked.Entity);
                    }
                }
                // Insert adds to _tracked, which is safe here because the loop over _tracked has
                // already finished.
                foreach (var entity in _added)
                {
                    count += Insert(connection, entity);
                }
            }
            // The queue is cleared only after every insert succeeds. If an insert throws, the
            // queued objects stay queued and are tried again on the next SaveChanges.
            _added.Clear();
            return count;
        }

        public int SaveChangesWithoutCheck()
        {
            return SaveChanges();
        }

        /// <summary>
        /// Holds no open connection, so disposing only drops the tracked and queued objects.
        /// </summary>
        public void Dispose()
        {
            _tracked.Clear();
            _added.Clear();
        }

        private int Insert(SqlConnection connection, object entity)
        {
            var type = entity.GetType();
            List<string> columns;
            using (var command = new SqlCommand("SELECT TOP 0 * FROM [dbo]." + TableName(type), connection))
            using (var reader = command.ExecuteReader())
            {
                // SELECT TOP 0 returns the table's columns without rows. Only columns with a
                // mappable property are kept.
                columns = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).Where(c => Property(type, c) != null).ToList();
            }
            var id = Property(type, "Id");
            // An Id of 0 or null leaves the Id column out so the database generates it. A non-zero
            // Id is inserted as given.
            if (id != null && Convert.ToInt64(id.GetValue(entity) ?? 0L) == 0)
            {
                columns.RemoveAll(c => string.Equals(c, "Id", StringComparison.OrdinalIgnoreCase));
            }
            var sql = "INSERT INTO [dbo]." + TableName(type) + " (" + string.Join(", ", columns.Select(c => "[" + c + "]")) + ") VALUES (" +
                      string.Join(", ", columns.Select((c, i) => "{" + i + "}")) + "); SELECT SCOPE_IDENTITY()";
            using (var command = CreateCommand(connection, sql, columns.Select(c => Property(type, c).GetValue(entity)).ToArray()))
            {
                var newId = command.ExecuteScalar();
                // The generated Id is written back only when the Id column was left out of the
                // INSERT.
                if (id != null && columns.All(c => !string.Equals(c, "Id", StringComparison.OrdinalIgnoreCase)) && newId != null && newId != DBNull.Value)
                {
                    id.SetValue(entity, ConvertTo(newId, id.PropertyType));
                }
            }
            // The Id is tracked as well, so later changes to the object go out as updates by that
            // Id.
            _tracked.Add(Track(entity, columns.Concat(id != null ? new[] { id.Name } : new string[0]).Distinct().ToList()));
            return 1;
        }

        private List<T> Query<T>(string sql, bool track, params object[] args) where T : class, new()
        {
            var result = new List<T>();
            using (var connection = new SqlConnection(ConnectionString))
            using (var command = CreateCommand(connection, sql, args))
            {
                connection.Open();
                using (var reader = command.ExecuteReader())
                {
                    // Properties are looked up once per result set, not once per row. Columns
                    // without a property are ignored, and properties without a column keep their
                    // defaults.
                    var properties = Enumerable.Range(0, reader.FieldCount).Select(i => Property(typeof(T), reader.GetName(i))).ToArray();
                    var columns = properties.Where(p => p != null).Select(p => p.Name).ToList();
                    while (reader.Read())
                    {
                        var entity = new T();
                        for (var i = 0; i < properties.Length; i++)
                        {
                            if (properties[i] != null && properties[i].CanWrite)
                            {
                                properties[i].SetValue(entity, ConvertTo(reader.GetValue(i), properties[i].PropertyType));
                            }
                        }
                        result.Add(entity);
                        if (track)
                        {
                            _tracked.Add(Track(entity, columns));
                        }
                    }
                }
            }
            return result;
        }

        private static Tracked Track(object entity, List<string> columns)
        {
            return new Tracked
            {
                Entity = entity,
                Columns = columns,
                Original = columns.ToDictionary(c => c, c => Property(entity.GetType(), c).GetValue(entity))
            };
        }

        private static SqlCommand CreateCommand(SqlConnection connection, string sql, params object[] args)
        {
            // Commands may run for up to 300 seconds.
            var command = new SqlCommand { Connection = connection, CommandTimeout = 300 };
            // A call that passes a null args array still binds @p0, as DBNull.
            args = args ?? new object[] { null };
            // "WHERE [Id] = {0}" becomes "WHERE [Id] = @p0", and argument i is bound to @pi.
            // Braces around anything other than digits are left alone.
            command.CommandText = Regex.Replace(sql, @"\{(\d+)\}", m => "@p" + m.Groups[1].Value);
            for (var i = 0; i < args.Length; i++)
            {
                command.Parameters.AddWithValue("@p" + i, args[i] ?? DBNull.Value);
            }
            return command;
        }

        private static PropertyInfo Property(Type type, string name)
        {
            // Matches the name case-insensitively. Properties of other types, such as navigation
            // objects, return null and are never mapped.
            var property = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (property == null)
            {
                return null;
            }
            // Nullable types are unwrapped first, so int? counts as the simple type int.
            var propertyType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            return propertyType.IsPrimitive || propertyType.IsEnum || propertyType == typeof(string) || propertyType == typeof(DateTime) ||
                   propertyType == typeof(decimal) || propertyType == typeof(Guid) || propertyType == typeof(byte[])
                ? property
                : null;
        }

        private static object ConvertTo(object value, Type type)
        {
            // DBNull and null both become null.
            if (value == null || value == DBNull.Value)
            {
                return null;
            }
            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (target.IsEnum)
            {
                // Enums are built from their integer value.
                return Enum.ToObject(target, Convert.ToInt64(value));
            }
            if (target == typeof(Guid))
            {
                return value is Guid ? value : Guid.Parse(value.ToString());
            }
            // SCOPE_IDENTITY returns a decimal, so writing it to a long Id goes through
            // ChangeType.
            return target.IsInstanceOfType(value) ? value : Convert.ChangeType(value, target);
        }
    }
}
