// Stand-in for SQL Server: the TCP listener and the TDS 7.4 side (PRELOGIN, LOGIN7, SQL batch, RPC sp_executesql, transactions, attention).
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn;

/// <summary>
/// Accepts TCP connections on the loopback address only and runs one background thread per
/// connection, each with its own Session and Engine. A Session reassembles request packets,
/// dispatches on the packet type and replies with token streams built by W, while R reads the
/// request payloads. Only PRELOGIN, LOGIN7, SQL batches, sp_executesql RPCs, transaction manager
/// requests and attention are handled.
/// </summary>
static class Program
{
    public static string DataDir, SchemaDir;

    static void Main(string[] args)
    {
        string portText = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("SQLSTANDIN_PORT");
        int port = string.IsNullOrEmpty(portText) ? 1433 : int.Parse(portText);
        DataDir = Path.GetFullPath(args.Length > 1 ? args[1] : Environment.GetEnvironmentVariable("SQLSTANDIN_DATA") ?? "sqldata");
        SchemaDir = Environment.GetEnvironmentVariable("SQLSTANDIN_SCHEMA") ?? FindSchemaDir();
        Directory.CreateDirectory(DataDir);
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"SQL Server stand-in on 127.0.0.1:{port}, data {DataDir}, schema {SchemaDir ?? "(none)"}");
        int spid = 50;
        while (true)
        {
            var client = listener.AcceptTcpClient();
            int id = Interlocked.Increment(ref spid);
            new Thread(() => new Session(client, id).Run()) { IsBackground = true }.Start();
        }
    }

    // The repo's db folder: walk up from the program until a "db" folder holding .sql files.
    static string FindSchemaDir()
    {
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
        {
            string db = Path.Combine(d.FullName, "db");
            if (Directory.Exists(db) && Directory.GetFiles(db, "*.sql").Length > 0) return db;
        }
        return null;
    }
}

// Token stream writer (little-endian, UCS-2 strings).
sealed class W
{
    public readonly MemoryStream S = new();
    public int LastDone = -1;
    public W U8(int v) { S.WriteByte((byte)v); return this; }
    public W U16(int v) { U8(v); return U8(v >> 8); }
    public W I32(int v) => Raw(BitConverter.GetBytes(v));
    public W U64(ulong v) => Raw(BitConverter.GetBytes(v));
    public W Raw(byte[] b) { S.Write(b, 0, b.Length); return this; }
    public W BStr(string s) { s ??= ""; if (s.Length > 255) s = s[..255]; U8(s.Length); return Raw(Encoding.Unicode.GetBytes(s)); }
    public W UsStr(string s) { if (s.Length > 32000) s = s[..32000]; U16(s.Length); return Raw(Encoding.Unicode.GetBytes(s)); }
    public void Append(W other) => other.S.WriteTo(S);

    public void Token(byte token, Action<W> body)
    {
        var b = new W();
        body(b);
        U8(token).U16((int)b.S.Length);
        b.S.WriteTo(S);
    }

    public void Done(byte token, int status, int curCmd, long rows)
    {
        LastDone = (int)S.Length;
        U8(token).U16(status).U16(curCmd).U64((ulong)Math.Max(0, rows));
    }

    // ERROR (0xAA) or INFO (0xAB).
    public void Message(byte token, int number, int cls, string text) => Token(token, b =>
        b.I32(number).U8(1).U8(cls).UsStr(text ?? "").BStr("SQLSTANDIN").BStr("").I32(1));

    public void EnvChange(int type, string newValue, string oldValue) => Token(0xE3, b => b.U8(type).BStr(newValue).BStr(oldValue));
}

// Request reader.
sealed class R
{
    public readonly byte[] B;
    public int P;
    public R(byte[] b) { B = b; }
    public bool More => P < B.Length;
    public byte U8() => B[P++];
    public int U16() { int v = B[P] | B[P + 1] << 8; P += 2; return v; }
    public short I16() => (short)U16();
    public int I32() { int v = BitConverter.ToInt32(B, P); P += 4; return v; }
    public uint U32() => (uint)I32();
    public long I64() { long v = BitConverter.ToInt64(B, P); P += 8; return v; }
    public ulong U64() => (ulong)I64();
    public long UInt(int n) { long v = 0; for (int i = 0; i < n; i++) v |= (long)B[P + i] << (8 * i); P += n; return v; }
    public byte[] Take(int n) { var r = B[P..(P + n)]; P += n; return r; }
    public string Str(int chars) => Encoding.Unicode.GetString(Take(chars * 2));
    public string BStr() => Str(U8());
    public void SkipAllHeaders() { if (B.Length >= 4) P = I32(); }
}

sealed class Session
{
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS
    readonly TcpClient client;
    readonly Stream net;
    readonly int spid;
    readonly Engine engine;
    int packetSize = 4096;
    string loginDb = "master";
    long txId;

    public Session(TcpClient c, int id) { client = c; net = c.GetStream(); spid = id; engine = new Engine(id); }

    public void Run()
    {
        try
        {
            while (true)
            {
                var (type, status, msg) = ReadMessage();
                if (msg == null) break;
                if ((status & 0x18) != 0) engine.Reset(loginDb, (status & 0x08) != 0); // RESETCONNECTION from a pooled client
                var w = new W();
                switch (type)
                {
                    case 0x12: SendPreLogin(); continue;
                    case 0x10: Login(msg, w); break;
                    case 0x01: { var r = new R(msg); r.SkipAllHeaders(); engine.Run(Encoding.Unicode.GetString(msg, r.P, msg.Length - r.P), null, w, false); break; }
                    case 0x03: Rpc(new R(msg), w); break;
                    case 0x0E: Transaction(new R(msg), w); break;
                    // Attention is acknowledged with DONE_ATTN but cancels nothing, because each
                    // request has already run to completion before the next packet is read.
                    case 0x06: w.Done(0xFD, 0x20, 0, 0); break; // ATTENTION acknowledged
                    default: w.Message(0xAA, 50000, 16, $"Packet type 0x{type:X2} is not supported by the stand-in"); w.Done(0xFD, 2, 0, 0); break;
                }
                Send(w.S.ToArray());
            }
        }
        catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException) { }
        catch (Exception e) { Console.WriteLine($"[{spid}] {e}"); }
        finally { engine.Dispose(); client.Dispose(); }
    }

    (byte type, byte status, byte[] data) ReadMessage()
    {
        var body = new MemoryStream();
        var h = new byte[8];
        byte type = 0, status = 0;
        for (bool first = true; ; first = false)
        {
            if (!ReadExact(h)) return (0, 0, null);
            var part = new byte[((h[2] << 8) | h[3]) - 8];
            if (!ReadExact(part)) return (0, 0, null);
            if (first) { type = h[0]; status = h[1]; }
            body.Write(part);
            if ((h[1] & 1) != 0) return (type, status, body.ToArray());
        }
    }

    bool ReadExact(byte[] b)
    {
        for (int got = 0; got < b.Length;)
        {
            int n = net.Read(b, got, b.Length - got);
            if (n <= 0) return false;
            got += n;
        }
        return true;
    }

    // Tabular result (0x04) split into packets of the negotiated size.
    void Send(byte[] data)
    {
        int chunk = packetSize - 8, id = 1;
        for (int off = 0; ; off += chunk)
        {
            int n = Math.Min(chunk, data.Length - off);
            bool last = off + n >= data.Length;
            var p = new byte[n + 8];
            p[0] = 0x04; p[1] = (byte)(last ? 1 : 0); p[2] = (byte)((n + 8) >> 8); p[3] = (byte)(n + 8);
            p[4] = (byte)(spid >> 8); p[5] = (byte)spid; p[6] = (byte)id++;
            Array.Copy(data, off, p, 8, n);
            net.Write(p, 0, p.Length);
            if (last) break;
        }
        net.Flush();
    }

    void SendPreLogin()
    {
        // Options VERSION, ENCRYPTION (NOT_SUP), INSTOPT, THREADID, MARS; 5 entries of 5 bytes + terminator = 26.
        var data = new byte[] { 0x0F, 0x00, 0x07, 0xD0, 0, 0, /*enc*/ 2, /*instopt*/ 0, /*thread*/ 0, 0, 0, 0, /*mars*/ 0 };
        int[] lens = { 6, 1, 1, 4, 1 };
        var w = new W();
        int off = 26;
        for (int i = 0; i < 5; i++) { w.U8(i).U8(off >> 8).U8(off).U8(0).U8(lens[i]); off += lens[i]; }
        w.U8(0xFF).Raw(data);
        Send(w.S.ToArray());
    }

    void Login(byte[] m, W w)
    {
        // The login's user name and password are never checked, and any login is accepted as long
        // as the database opens, unlike SQL Server, which authenticates it.
        int size = BitConverter.ToInt32(m, 8);
        packetSize = size >= 512 && size <= 32767 ? size : 4096;
        string Field(int at) => Encoding.Unicode.GetString(m, m[at] | m[at + 1] << 8, (m[at + 2] | m[at + 3] << 8) * 2);
        string db = Field(68);
        loginDb = db.Length > 0 ? db : "master";
        try { engine.Use(loginDb); }
        catch (Exception e)
        {
            w.Message(0xAA, 4060, 11, $"Cannot open database \"{loginDb}\" requested by the login. {e.Message}");
            w.Done(0xFD, 2, 0, 0);
            return;
        }
        Console.WriteLine($"[{spid}] login {Field(40)} db {loginDb} app {Field(48)}");
        w.EnvChange(1, loginDb, "master");
        w.Token(0xE3, b => b.U8(7).U8(5).Raw(Collation).U8(0));
        w.Token(0xAD, b => b.U8(1).Raw(new byte[] { 0x74, 0, 0, 4 }).BStr("Microsoft SQL Server").Raw(new byte[] { 15, 0, 0x07, 0xD0 }));
        w.EnvChange(4, packetSize.ToString(), "4096");
        w.Done(0xFD, 0, 0, 0);
    }

    void Rpc(R r, W w)
    {
        r.SkipAllHeaders();
        while (r.More)
        {
            int nameLen = r.U16();
            string proc = nameLen == 0xFFFF ? (r.U16() == 10 ? "sp_executesql" : "proc id") : r.Str(nameLen);
            r.U16(); // option flags
            var ps = new List<(string name, object value)>();
            while (r.More && r.B[r.P] != 0x80 && r.B[r.P] != 0xFF && r.B[r.P] != 0xFE)
            {
                string name = r.BStr();
                r.U8(); // status flags (output parameters are not returned)
                ps.Add((name, Param(r)));
            }
            if (r.More) r.U8(); // batch separator
            string last = proc.Split('.').Last().Trim('[', ']');
            if (last.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) && ps.Count > 0)
                engine.Run(ps[0].value as string ?? "", ps.Skip(2).ToList(), w, true);
            else
            {
                // Any procedure other than sp_executesql fails with error 2812, unlike SQL Server,
                // which would run it.
                w.Message(0xAA, 2812, 16, $"Could not find stored procedure '{proc}' (the stand-in runs sp_executesql only).");
                w.Done(0xFE, 2, 0xE0, 0);
            }
            if (r.More) w.S.GetBuffer()[w.LastDone + 1] |= 1; // DONE_MORE between batched RPCs
        }
    }

    // One RPC parameter value: TYPE_INFO then the value; null comes back as null.
    static object Param(R r)
    {
        byte t = r.U8();
        switch (t)
        {
            case 0x1F: return null;
            case 0x30: return (long)r.U8();
            case 0x32: return r.U8() != 0;
            case 0x34: return (long)r.I16();
            case 0x38: return (long)r.I32();
            case 0x7F: return r.I64();
            case 0x3B: return (double)BitConverter.ToSingle(r.Take(4));
            case 0x3E: return BitConverter.ToDouble(r.Take(8));
            case 0x3C: return Money(r, 8);
            case 0x7A: return Money(r, 4);
            case 0x3D: return DateTime8(r);
            case 0x3A: return new DateTime(1900, 1, 1).AddDays(r.U16()).AddMinutes(r.U16());
            case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: case 0x24:
                {
                    r.U8();
                    int n = r.U8();
                    if (n == 0) return null;
                    return t switch
                    {
                        0x26 => n == 1 ? r.U8() : n == 2 ? r.I16() : n == 4 ? r.I32() : r.I64(),
                        0x68 => r.U8() != 0,
                        0x6D => n == 4 ? BitConverter.ToSingle(r.Take(4)) : BitConverter.ToDouble(r.Take(8)),
                        0x6E => Money(r, n),
                        0x6F => n == 4 ? new DateTime(1900, 1, 1).AddDays(r.U16()).AddMinutes(r.U16()) : DateTime8(r),
                        _ => new Guid(r.Take(16)),
                    };
                }
            case 0x6A: case 0x6C:
                {
                    r.U8(); r.U8();
                    byte scale = r.U8();
                    int n = r.U8();
                    if (n == 0) return null;
                    bool negative = r.U8() == 0;
                    var m = new byte[16];
                    Array.Copy(r.Take(n - 1), m, n - 1);
                    return new decimal(BitConverter.ToInt32(m, 0), BitConverter.ToInt32(m, 4), BitConverter.ToInt32(m, 8), negative, scale);
                }
            case 0x28: { int n = r.U8(); return n == 0 ? null : DateTime.MinValue.AddDays(r.UInt(3)); }
            case 0x29: case 0x2A: case 0x2B:
                {
                    int scale = r.U8(), n = r.U8();
                    if (n == 0) return null;
                    long ticks = r.UInt(scale <= 2 ? 3 : scale <= 4 ? 4 : 5);
                    for (int i = scale; i < 7; i++) ticks *= 10;
                    if (t == 0x29) return new TimeSpan(ticks);
                    var dt = DateTime.MinValue.AddDays(r.UInt(3)).AddTicks(ticks);
                    if (t == 0x2A) return dt;
                    return new DateTimeOffset(dt, TimeSpan.Zero).ToOffset(TimeSpan.FromMinutes(r.I16()));
                }
            case 0xA7: case 0xAF: case 0xE7: case 0xEF: case 0xA5: case 0xAD:
                {
                    int max = r.U16();
                    if (t != 0xA5 && t != 0xAD) r.Take(5); // collation
                    byte[] data;
                    if (max == 0xFFFF) data = Plp(r);
                    else { int n = r.U16(); data = n == 0xFFFF ? null : r.Take(n); }
                    if (data == null) return null;
                    return t switch { 0xE7 or 0xEF => Encoding.Unicode.GetString(data), 0xA7 or 0xAF => Encoding.Latin1.GetString(data), _ => data };
                }
            case 0x23: case 0x63: case 0x22:
                {
                    r.I32();
                    if (t != 0x22) r.Take(5);
                    int n = r.I32();
                    if (n == -1) return null;
                    var data = r.Take(n);
                    return t == 0x63 ? Encoding.Unicode.GetString(data) : t == 0x23 ? Encoding.Latin1.GetString(data) : data;
                }
            case 0xF1:
                {
                    if (r.U8() == 1) { r.BStr(); r.BStr(); r.Str(r.U16()); }
                    var data = Plp(r);
                    return data == null ? null : Encoding.Unicode.GetString(data).TrimStart('\uFEFF');
                }
            default: throw new NotSupportedException($"Parameter type 0x{t:X2} is not supported by the stand-in");
        }
    }

    static byte[] Plp(R r)
    {
        if (r.U64() == ulong.MaxValue) return null;
        var ms = new MemoryStream();
        for (int n; (n = r.I32()) != 0;) ms.Write(r.Take(n));
        return ms.ToArray();
    }

    static decimal Money(R r, int n) => (n == 4 ? r.I32() : ((long)r.I32() << 32) | r.U32()) / 10000m;

    static DateTime DateTime8(R r)
    {
        int days = r.I32();
        uint ticks300 = r.U32();
        return new DateTime(1900, 1, 1).AddDays(days).AddMilliseconds((long)(ticks300 / 0.3 + 0.5));
    }

    // Transaction manager request (0x0E): begin, commit, rollback become SQLite's.
    void Transaction(R r, W w)
    {
        r.SkipAllHeaders();
        int type = r.U16();
        try
        {
            // Only begin, commit and rollback act here. Any other transaction manager request type
            // just gets a DONE with no change to the transaction, unlike SQL Server.
            if (type == 5)
            {
                engine.Exec("BEGIN IMMEDIATE");
                ulong id = (ulong)Interlocked.Increment(ref txId) | ((ulong)spid << 32);
                w.Token(0xE3, b => b.U8(8).U8(8).U64(id).U8(0));
            }
            else if (type == 7 || type == 8)
            {
                if (type == 7) engine.Exec("COMMIT");
                else try { engine.Exec("ROLLBACK"); } catch { }
                w.Token(0xE3, b => b.U8(type == 7 ? 9 : 10).U8(0).U8(8).U64((ulong)txId | ((ulong)spid << 32)));
            }
            w.Done(0xFD, 0, 0, 0);
        }
        catch (Exception e)
        {
            w.Message(0xAA, 50000, 16, e.Message);
            w.Done(0xFD, 2, 0, 0);
        }
    }
}
