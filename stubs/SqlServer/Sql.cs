// Stand-in for SQL Server: translates T-SQL to SQLite, runs it on one SQLite file per database and writes the results as TDS tokens.
using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

/// <summary>
/// Translates each T-SQL batch into SQLite with a few regex rewrites, runs it on one SQLite file
/// per database name, and encodes the rows as TDS column metadata, row and DONE tokens. String
/// literals are masked before the rewrites and restored before execution. A database file is built
/// once, under a lock, from a schema script of the same name. Column types come from SQLite's
/// declared types or from the values themselves, so result metadata can differ from what SQL Server
/// would send for the same query.
/// </summary>
sealed class Engine : IDisposable
{
    const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";
    const RegexOptions I = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
    static readonly object CreateLock = new();
    static readonly ConcurrentDictionary<string, Regex> LikeCache = new();
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    readonly int spid;
    SqliteConnection conn;
    bool inTransaction;
    public string Name;

    public Engine(int spid) { this.spid = spid; }

    public void Dispose() => conn?.Dispose();

    public void Use(string name)
    {
        var c = Open(name);
        conn?.Dispose();
        conn = c;
        Name = name;
        inTransaction = false;
    }

    public void Reset(string loginDb, bool rollback)
    {
        if (rollback && inTransaction) try { Exec("ROLLBACK"); } catch { }
        if (!string.Equals(Name, loginDb, StringComparison.OrdinalIgnoreCase)) Use(loginDb);
    }

    public void Exec(string sql)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
        if (sql.StartsWith("BEGIN")) inTransaction = true;
        else if (sql is "COMMIT" or "ROLLBACK") inTransaction = false;
    }

    static string DbPath(string name) =>
        Path.Combine(Program.DataDir, string.Concat(name.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch)) + ".sqlite");

    static SqliteConnection Connect(string path)
    {
        var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false, DefaultTimeout = 60 }.ToString());
        c.Open();
        c.CreateFunction("upper", (string s) => s?.ToUpperInvariant(), true);
        c.CreateFunction("like", (string pattern, string value) => pattern == null || value == null ? (object)null : Like(pattern, value) ? 1L : 0L, true);
        // SERVERPROPERTY answers only InstanceDefaultBackupPath here and gives null for every
        // other property, unlike SQL Server, which returns values for properties such as
        // ProductVersion.
        c.CreateFunction("serverproperty", (string p) => ServerProperty(p));
        using var cmd = c.CreateCommand();
        cmd.CommandText = "PRAGMA busy_timeout=60000";
        cmd.ExecuteNonQuery();
        return c;
    }

    // Opens a database file; the first time, builds it from <schema>/<name>.sql.
    static SqliteConnection Open(string name)
    {
        string path = DbPath(name);
        lock (CreateLock)
        {
            if (!File.Exists(path))
            {
                string tmp = path + ".new";
                File.Delete(tmp);
                using (var c = Connect(tmp))
                {
                    using var cmd = c.CreateCommand();
                    cmd.CommandText = "PRAGMA journal_mode=WAL";
                    cmd.ExecuteNonQuery();
                    string script = Program.SchemaDir == null ? null : Directory.GetFiles(Program.SchemaDir, "*.sql")
                        .FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).Equals(name, StringComparison.OrdinalIgnoreCase));
                    if (script != null)
                    {
                        Console.WriteLine($"creating database {name} from {script}");
                        var (masked, lits) = Mask(File.ReadAllText(script));
                        foreach (var piece in Split(masked))
                        {
                            string sql = Unmask(Translate(piece, null), lits);
                            if (string.IsNullOrWhiteSpace(sql)) continue;
                            try { cmd.CommandText = sql; cmd.ExecuteNonQuery(); }
                            catch (Exception e) { Console.WriteLine($"  {name}.sql: {e.Message}\n    in: {sql.Trim()}"); }
                        }
                    }
                }
                File.Move(tmp, path);
            }
        }
        return Connect(path);
    }

    static object ServerProperty(string p)
    {
        if (!string.Equals(p, "InstanceDefaultBackupPath", StringComparison.OrdinalIgnoreCase)) return null;
        string dir = Path.Combine(Program.DataDir, "backup");
        Directory.CreateDirectory(dir);
        return dir + Path.DirectorySeparatorChar;
    }

    static bool Like(string pattern, string value)
    {
        var re = LikeCache.GetOrAdd(pattern, p =>
        {
            var sb = new StringBuilder("^");
            for (int i = 0; i < p.Length; i++)
            {
                char ch = p[i];
                int close = ch == '[' ? p.IndexOf(']', i + 1) : -1;
                if (ch == '%') sb.Append(".*");
                else if (ch == '_') sb.Append('.');
                else if (close > i) { sb.Append('[').Append(p[(i + 1)..close].Replace("\\", "\\\\")).Append(']'); i = close; }
                else sb.Append(Regex.Escape(ch.ToString()));
            }
            return new Regex(sb.Append('$').ToString(), I | RegexOptions.Singleline);
        });
        return re.IsMatch(value);
    }

    // ---- T-SQL text handling: literals are masked as \x01n\x02 so rewrites never touch them; comments go.
    static (string masked, List<string> literals) Mask(string sql)
    {
        var sb = new StringBuilder();
        var lits = new List<string>();
        for (int i = 0; i < sql.Length; i++)
        {
            char ch = sql[i];
            if (ch == '\'')
            {
                int j = i + 1;
                while (j < sql.Length && !(sql[j] == '\'' && (j + 1 >= sql.Length || sql[j + 1] != '\''))) j += sql[j] == '\'' ? 2 : 1;
                lits.Add(sql[i..Math.Min(j + 1, sql.Length)]);
                sb.Append('\x01').Append(lits.Count - 1).Append('\x02');
                i = j;
            }
            else if (ch == '-' && i + 1 < sql.Length && sql[i + 1] == '-') { while (i < sql.Length && sql[i] != '\n') i++; sb.Append('\n'); }
            else if (ch == '/' && i + 1 < sql.Length && sql[i + 1] == '*') { int e = sql.IndexOf("*/", i + 2); i = e < 0 ? sql.Length : e + 1; sb.Append(' '); }
            else if (ch == '[' || ch == '"')
            {
                int e = sql.IndexOf(ch == '[' ? ']' : '"', i + 1);
                if (e < 0) e = sql.Length - 1;
                sb.Append(sql, i, e - i + 1);
                i = e;
            }
            else sb.Append(ch);
        }
        return (sb.ToString(), lits);
    }

    static string Unmask(string s, List<string> lits) => Regex.Replace(s, "\x01(\\d+)\x02", m => lits[int.Parse(m.Groups[1].Value)]);

    static IEnumerable<string> Split(string masked) =>
        Regex.Replace(masked, @"^\s*GO\s*$", ";", RegexOptions.Multiline | I).Split(';').Where(s => !string.IsNullOrWhiteSpace(s));

    /// <summary>
    /// Only these rewrites and the TOP rewrite are applied, so any other T-SQL syntax reaches
    /// SQLite unchanged and either fails or behaves as SQLite defines it, unlike SQL Server.
    /// </summary>
    static readonly (Regex re, string to)[] Rules = new (string, string)[]
    {
        (@"(?<![\w@#$])N(?=\x01)", ""),
        (@"(\[dbo\]|\bdbo)\s*\.\s*", ""),
        (@"\bISNULL\s*\(", "IFNULL("),
        (@"\bGETDATE\s*\(\s*\)", "strftime('%Y-%m-%d %H:%M:%f','now','localtime')"),
        (@"\bSCOPE_IDENTITY\s*\(\s*\)", "last_insert_rowid()"),
        (@"\(\s*MAX\s*\)", "(2147483647)"),
        // An identity column must be declared INTEGER to be SQLite's rowid.
        (@"\bBIGINT\s+IDENTITY\s*(\(\s*-?\d+\s*,\s*-?\d+\s*\))?", "INTEGER"),
    }.Select(r => (new Regex(r.Item1, I), r.Item2)).ToArray();

    static readonly Regex Top = new(@"\bSELECT\s+(DISTINCT\s+)?TOP\s*(\(\s*([^()]+?)\s*\)|(\d+))", I);

    static string Translate(string s, ICollection<string> paramNames)
    {
        foreach (var (re, to) in Rules) s = re.Replace(s, to);
        // SELECT TOP n ...  ->  SELECT ... LIMIT n, at the end of the select's own parenthesis level.
        for (Match m; (m = Top.Match(s)).Success;)
        {
            string n = m.Groups[3].Success ? m.Groups[3].Value : m.Groups[4].Value;
            int depth = 0, end = m.Index + m.Length;
            for (; end < s.Length; end++)
            {
                if (s[end] == '(') depth++;
                else if (s[end] == ')' && --depth < 0) break;
            }
            string tail = s[end..];
            string body = s[..end].TrimEnd();
            s = s[..m.Index] + "SELECT " + m.Groups[1].Value + body[(m.Index + m.Length)..] + " LIMIT " + n + (tail.Length > 0 ? tail : "");
        }
        if (paramNames != null && paramNames.Count > 0)
            s = Regex.Replace(s, @"(?<!@)@(\w+)", m => "@" + (paramNames.FirstOrDefault(p => p.Equals(m.Groups[1].Value, StringComparison.OrdinalIgnoreCase)) ?? m.Groups[1].Value));
        return s;
    }

    static object ToSqlite(object v) => v switch
    {
        null => DBNull.Value,
        DateTime d => d.ToString(DateFormat, Inv),
        DateTimeOffset d => d.ToString(DateFormat + " zzz", Inv),
        TimeSpan t => t.ToString("c", Inv),
        bool b => b ? 1L : 0L,
        Guid g => g.ToString(),
        decimal m => (double)m,
        float f => (double)f,
        int or short or byte => Convert.ToInt64(v),
        _ => v,
    };

    // Runs a batch (or the statement of sp_executesql); writes result sets, DONE tokens and errors.
    public void Run(string sql, List<(string name, object value)> ps, W w, bool rpc)
    {
        byte done = rpc ? (byte)0xFF : (byte)0xFD;
        bool failed = false;
        var names = ps?.Select(p => p.name.TrimStart('@')).ToList() ?? new List<string>();
        if (Environment.GetEnvironmentVariable("SQLSTANDIN_LOG") == "1") Console.WriteLine($"[{spid}] {sql}");
        var (masked, lits) = Mask(sql);
        foreach (var piece in Split(masked))
        {
            string stmt = Translate(piece, names);
            if (string.IsNullOrWhiteSpace(stmt)) continue;
            try
            {
                // Only this one parameterized BACKUP form is recognized. It copies the SQLite file
                // with SQLite's backup API instead of writing SQL Server backup media, and all the
                // progress messages are sent after the copy finishes.
                Match m = Regex.Match(stmt, @"^\s*BACKUP\s+DATABASE\s+@(\w+)\s+TO\s+DISK\s*=\s*@(\w+)\s+WITH\s+STATS\s*=\s*(\d+)\s*$", I);
                if (m.Success)
                {
                    string Operand(string name) => Convert.ToString(ps?.FirstOrDefault(p => p.name.TrimStart('@').Equals(name, StringComparison.OrdinalIgnoreCase)).value
                        ?? throw new Exception($"Must declare the scalar variable \"@{name}\"."), Inv);
                    string db = Operand(m.Groups[1].Value);
                    Backup(db, Operand(m.Groups[2].Value));
                    int step = Math.Max(1, int.Parse(m.Groups[3].Value));
                    for (int percent = step; percent < 100 + step; percent += step)
                        w.Message(0xAB, 3211, 0, $"{Math.Min(percent, 100)} percent processed.");
                    w.Message(0xAB, 3014, 0, $"BACKUP DATABASE successfully processed pages for database '{db}'.");
                    w.Done(done, 1, 0, 0);
                }
                else Execute(Unmask(stmt, lits), piece, ps, w, done);
            }
            catch (Exception e)
            {
                string text = Regex.Replace(e.Message, @"^SQLite Error \d+: '(.*)'\.?$", "$1", RegexOptions.Singleline);
                Console.WriteLine($"[{spid}] error: {text}\n    in: {Unmask(stmt, lits).Trim()}");
                // Every failure is reported as error 50000, class 16, with SQLite's message text,
                // unlike SQL Server, which sends its own error number and text for each kind of
                // error.
                w.Message(0xAA, 50000, 16, text);
                failed = true;
                // The rest of the batch is skipped after the first failing statement, unlike SQL
                // Server, which continues the batch after many statement-level errors.
                break;
            }
        }
        if (rpc)
        {
            w.U8(0x79).I32(failed ? -6 : 0);
            w.Done(0xFE, failed ? 2 : 0, 0xE0, 0);
        }
        else if (failed || w.LastDone < 0) w.Done(0xFD, failed ? 2 : 0, 0, 0);
        else w.S.GetBuffer()[w.LastDone + 1] &= 0xFE; // the last DONE of the batch has no DONE_MORE
    }

    void Execute(string sql, string original, List<(string name, object value)> ps, W w, byte done)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in ps ?? new())
            cmd.Parameters.AddWithValue(name.StartsWith('@') ? name : "@" + name, ToSqlite(value));
        var countColumns = new HashSet<string>(Regex.Matches(original, @"\bCOUNT\s*\((?:[^()]|\([^()]*\))*\)\s*(?:AS\s+)?\[?(\w+)", I)
            .Select(x => x.Groups[1].Value), StringComparer.OrdinalIgnoreCase);
        using var rd = cmd.ExecuteReader();
        bool any = false;
        do
        {
            if (rd.FieldCount == 0) continue;
            any = true;
            var part = new W();
            long rows = ResultSet(rd, part, countColumns);
            w.Append(part);
            w.Done(done, 0x11, 0xC1, rows);
        } while (rd.NextResult());
        if (!any) w.Done(done, rd.RecordsAffected >= 0 ? 0x11 : 0x01, 0xC5, rd.RecordsAffected);
    }

    void Backup(string dbName, string target)
    {
        target = Path.GetFullPath(target.Replace('\\', '/'));
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        File.Delete(target);
        using var src = string.Equals(dbName, Name, StringComparison.OrdinalIgnoreCase) ? null : Open(dbName);
        using var dst = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = target, Pooling = false }.ToString());
        dst.Open();
        (src ?? conn).BackupDatabase(dst);
        Console.WriteLine($"[{spid}] backup of {dbName} to {target}");
    }

    // ---- Result sets: column types from the declared types, else from the values.
    enum Kind { Int, Bit, Float, Decimal, DateTime, DateTimeOffset, Time, Guid, Binary, String }

    sealed record Col(string Name, Kind Kind, int Size = 0, int Precision = 18, int Scale = 0);

    long ResultSet(SqliteDataReader rd, W w, HashSet<string> countColumns)
    {
        int n = rd.FieldCount;
        var decl = new string[n];
        for (int i = 0; i < n; i++) try { decl[i] = rd.GetDataTypeName(i)?.ToUpperInvariant(); } catch { }
        DataTable schema = null;
        var rows = new List<object[]>();
        while (rd.Read()) { var v = new object[n]; rd.GetValues(v); rows.Add(v); }
        var cols = new Col[n];
        for (int i = 0; i < n; i++)
        {
            string name = rd.GetName(i);
            string d = decl[i] ?? "";
            Kind kind;
            int size = 0, prec = 18, scale = 0;
            // DATE, DATETIME and SMALLDATETIME columns all go out as datetime2(7), and MONEY as
            // decimal(19,4), unlike SQL Server, which sends each column with its own type.
            switch (d)
            {
                case "BIGINT": size = 8; kind = Kind.Int; break;
                case "INT": size = 4; kind = Kind.Int; break;
                case "SMALLINT": size = 2; kind = Kind.Int; break;
                case "TINYINT": size = 1; kind = Kind.Int; break;
                case "BIT": case "BOOLEAN": kind = Kind.Bit; break;
                case "FLOAT": case "DOUBLE": kind = Kind.Float; break;
                case "DATETIME": case "DATETIME2": case "SMALLDATETIME": case "DATE": kind = Kind.DateTime; break;
                case "DATETIMEOFFSET": kind = Kind.DateTimeOffset; break;
                case "TIME": kind = Kind.Time; break;
                case "UNIQUEIDENTIFIER": kind = Kind.Guid; break;
                case "VARBINARY": case "BINARY": case "IMAGE": case "ROWVERSION": case "TIMESTAMP": kind = Kind.Binary; break;
                case "MONEY": case "SMALLMONEY": kind = Kind.Decimal; prec = 19; scale = 4; break;
                case "DECIMAL": case "NUMERIC":
                    kind = Kind.Decimal;
                    try
                    {
                        var (table, column) = Origin(rd, i, ref schema);
                        using var c = conn.CreateCommand();
                        c.CommandText = "SELECT type FROM pragma_table_info(@t) WHERE name = @c";
                        c.Parameters.AddWithValue("@t", table ?? "");
                        c.Parameters.AddWithValue("@c", column ?? "");
                        var pm = Regex.Match(c.ExecuteScalar() as string ?? "", @"\(\s*(\d+)\s*(?:,\s*(\d+)\s*)?\)");
                        if (pm.Success) { prec = int.Parse(pm.Groups[1].Value); scale = pm.Groups[2].Success ? int.Parse(pm.Groups[2].Value) : 0; }
                    }
                    catch { }
                    break;
                case "CHAR": case "VARCHAR": case "NCHAR": case "NVARCHAR": case "NTEXT": case "XML": case "SYSNAME": kind = Kind.String; break;
                default:
                    // No declared type (expression) or SQLite's own names: look at the values.
                    var values = rows.Select(r => r[i]).Where(v => v is not DBNull).ToList();
                    if (values.Any(v => v is string)) kind = Kind.String;
                    else if (values.Any(v => v is byte[])) kind = Kind.Binary;
                    else if (values.Any(v => v is double)) kind = Kind.Float;
                    else if (values.Count > 0 || d == "INTEGER") { kind = Kind.Int; size = 8; }
                    else kind = d == "REAL" ? Kind.Float : Kind.String;
                    if (kind == Kind.Int && (countColumns.Contains(name) || name.StartsWith("count(", StringComparison.OrdinalIgnoreCase))) size = 4;
                    break;
            }
            cols[i] = new Col(name, kind, size, Math.Min(prec, 38), scale);
        }

        w.U8(0x81).U16(n);
        foreach (var c in cols)
        {
            // Every column is flagged nullable, whatever its declaration, unlike SQL Server, which
            // reports each column's real nullability.
            w.I32(0).U16(0x0001); // user type, flags: nullable
            switch (c.Kind)
            {
                case Kind.Int: w.U8(0x26).U8(c.Size); break;
                case Kind.Bit: w.U8(0x68).U8(1); break;
                case Kind.Float: w.U8(0x6D).U8(8); break;
                case Kind.Decimal: w.U8(0x6A).U8(17).U8(c.Precision).U8(c.Scale); break;
                case Kind.DateTime: w.U8(0x2A).U8(7); break;
                case Kind.DateTimeOffset: w.U8(0x2B).U8(7); break;
                case Kind.Time: w.U8(0x29).U8(7); break;
                case Kind.Guid: w.U8(0x24).U8(16); break;
                case Kind.Binary: w.U8(0xA5).U16(0xFFFF); break;
                // Every string column goes out as nvarchar(max) with one fixed collation, whatever
                // its declared type or length, unlike SQL Server.
                default: w.U8(0xE7).U16(0xFFFF).Raw(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 }); break;
            }
            w.BStr(c.Name);
        }
        foreach (var row in rows)
        {
            w.U8(0xD1);
            for (int i = 0; i < n; i++) Value(w, cols[i], row[i]);
        }
        return rows.Count;
    }

    static (string table, string column) Origin(SqliteDataReader rd, int i, ref DataTable schema)
    {
        schema ??= rd.GetSchemaTable();
        return (schema.Rows[i]["BaseTableName"] as string, schema.Rows[i]["BaseColumnName"] as string);
    }

    static void Value(W w, Col c, object v)
    {
        if (v is null or DBNull)
        {
            if (c.Kind is Kind.Binary or Kind.String) w.U64(ulong.MaxValue);
            else w.U8(0);
            return;
        }
        switch (c.Kind)
        {
            case Kind.Int:
                long l = v is string si ? long.Parse(si, Inv) : Convert.ToInt64(v, Inv);
                w.U8(c.Size);
                for (int b = 0; b < c.Size; b++) w.U8((int)(l >> (8 * b)));
                break;
            case Kind.Bit:
                w.U8(1).U8(v is string sb ? (sb == "1" || sb.Equals("true", StringComparison.OrdinalIgnoreCase) ? 1 : 0) : Convert.ToInt64(v, Inv) != 0 ? 1 : 0);
                break;
            case Kind.Float: w.U8(8).Raw(BitConverter.GetBytes(Convert.ToDouble(v, Inv))); break;
            case Kind.Decimal:
                {
                    decimal m = Math.Round(Convert.ToDecimal(v, Inv), c.Scale);
                    var bits = decimal.GetBits(m);
                    var mag = new BigInteger((uint)bits[0]) | new BigInteger((uint)bits[1]) << 32 | new BigInteger((uint)bits[2]) << 64;
                    mag *= BigInteger.Pow(10, c.Scale - ((bits[3] >> 16) & 0xFF));
                    var bytes = new byte[16];
                    var raw = mag.ToByteArray(isUnsigned: true);
                    Array.Copy(raw, bytes, Math.Min(16, raw.Length));
                    w.U8(17).U8(m < 0 ? 0 : 1).Raw(bytes);
                    break;
                }
            case Kind.DateTime:
            case Kind.DateTimeOffset:
                {
                    var o = v is string sd ? DateTimeOffset.Parse(sd, Inv, DateTimeStyles.AssumeUniversal) : new DateTimeOffset(Convert.ToDateTime(v, Inv), TimeSpan.Zero);
                    var d = c.Kind == Kind.DateTime ? o.DateTime : o.UtcDateTime;
                    w.U8(c.Kind == Kind.DateTime ? 8 : 10);
                    for (int b = 0; b < 5; b++) w.U8((int)(d.TimeOfDay.Ticks >> (8 * b)));
                    int days = (int)(d.Date - DateTime.MinValue).TotalDays;
                    w.U8(days).U8(days >> 8).U8(days >> 16);
                    if (c.Kind == Kind.DateTimeOffset) w.U16((int)o.Offset.TotalMinutes);
                    break;
                }
            case Kind.Time:
                {
                    long t = (v is string st ? TimeSpan.Parse(st, Inv) : TimeSpan.FromTicks(Convert.ToInt64(v))).Ticks;
                    w.U8(5);
                    for (int b = 0; b < 5; b++) w.U8((int)(t >> (8 * b)));
                    break;
                }
            case Kind.Guid: w.U8(16).Raw(v is byte[] g && g.Length == 16 ? g : Guid.Parse(v.ToString()).ToByteArray()); break;
            case Kind.Binary: Plp(w, v is byte[] bin ? bin : Encoding.UTF8.GetBytes(Convert.ToString(v, Inv))); break;
            default: Plp(w, Encoding.Unicode.GetBytes(v is byte[] bs ? Encoding.UTF8.GetString(bs) : Convert.ToString(v, Inv))); break;
        }
    }

    static void Plp(W w, byte[] data)
    {
        w.U64((ulong)data.Length);
        if (data.Length > 0) w.I32(data.Length).Raw(data);
        w.I32(0);
    }
}
