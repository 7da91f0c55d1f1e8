// Stands in for SQL Server: one client connection speaking TDS 7.x (login, batches, RPC, transactions).
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using Microsoft.Data.Sqlite;

// Tokens of one response, sent as packets of type 4.
class TdsWriter
{
    public readonly MemoryStream B = new MemoryStream();
    public bool InProc; // statement DONEs inside an RPC are DONEINPROC
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // Latin1_General, code page 1252

    public void U8(int v) => B.WriteByte((byte)v);
    public void U16(int v) { U8(v); U8(v >> 8); }
    public void U32(long v) { U16((int)v); U16((int)(v >> 16)); }
    public void U64(long v) { U32(v); U32(v >> 32); }
    public void Raw(byte[] b) => B.Write(b, 0, b.Length);
    public void BVarchar(string s) { U8(s.Length); Raw(Encoding.Unicode.GetBytes(s)); }
    public void UsVarchar(string s) { U16(s.Length); Raw(Encoding.Unicode.GetBytes(s)); }

    // Writes a token whose body (built by f) is preceded by its 2-byte length.
    void Sized(int token, Action<TdsWriter> f)
    {
        var t = new TdsWriter(); f(t);
        U8(token); U16((int)t.B.Length); Raw(t.B.ToArray());
    }

    public void EnvChange(int type, string newValue, string oldValue) => Sized(0xE3, t => { t.U8(type); t.BVarchar(newValue); t.BVarchar(oldValue); });
    public void EnvChange(int type, byte[] newValue, byte[] oldValue) => Sized(0xE3, t => { t.U8(type); t.U8(newValue.Length); t.Raw(newValue); t.U8(oldValue.Length); t.Raw(oldValue); });
    public void Collate() => EnvChange(7, Collation, new byte[0]);

    public void LoginAck(uint tdsVersion) => Sized(0xAD, t =>
    {
        t.U8(1); t.U8((int)(tdsVersion >> 24)); t.U8((int)(tdsVersion >> 16)); t.U8((int)(tdsVersion >> 8)); t.U8((int)tdsVersion);
        t.BVarchar("TdsServer"); t.U8(12); t.U8(0); t.U8(0x07); t.U8(0xD0);
    });

    public void Sspi(byte[] token) { U8(0xED); U16(token.Length); Raw(token); }

    public void Error(int number, string message) => Sized(0xAA, t =>
    {
        t.U32(number); t.U8(1); t.U8(16); t.UsVarchar(message); t.BVarchar("TdsServer"); t.BVarchar(""); t.U32(1);
    });

    public void Done(int status, int curCmd, long rows, int token = 0)
    {
        U8(token != 0 ? token : InProc ? 0xFF : 0xFD); U16(status); U16(curCmd); U64(rows);
    }

    public void TypeInfo(Col c)
    {
        U8(c.Type);
        if (c.Type == 0xE7) { U16(0xFFFF); Raw(Collation); }
        else if (c.Type == 0xA5) U16(0xFFFF);
        else U8(c.Len);
    }

    public void ColMetadata(List<Col> cols)
    {
        U8(0x81); U16(cols.Count);
        foreach (var c in cols) { U32(0); U16(0x0001 | 0x0008); TypeInfo(c); BVarchar(c.Name); }
    }

    public void Row(List<Col> cols, object[] row)
    {
        U8(0xD1);
        for (int i = 0; i < cols.Count; i++) Value(cols[i], row[i]);
    }

    public void Value(Col c, object v)
    {
        if (c.Type is 0xE7 or 0xA5)
        {
            if (v == null) { U64(-1); return; }
            byte[] b = v is byte[] bytes ? bytes : Encoding.Unicode.GetBytes((string)v);
            U64(b.Length);
            if (b.Length > 0) { U32(b.Length); Raw(b); }
            U32(0);
            return;
        }
        if (v == null) { U8(0); return; }
        U8(c.Len);
        switch (c.Type)
        {
            case 0x26: long l = (long)v; if (c.Len == 1) U8((int)l); else if (c.Len == 2) U16((int)l); else if (c.Len == 4) U32(l); else U64(l); break;
            case 0x68: U8((bool)v ? 1 : 0); break;
            case 0x6D: U64(BitConverter.DoubleToInt64Bits((double)v)); break;
            case 0x6F:
                var d = (DateTime)v;
                U32((d.Date - new DateTime(1900, 1, 1)).Days);
                U32((long)Math.Round(d.TimeOfDay.TotalMilliseconds * 0.3));
                break;
        }
    }

    public void ReturnValue(int ordinal, string name, Col c, object v)
    {
        U8(0xAC); U16(ordinal); BVarchar(name); U8(1); U32(0); U16(0x0001); TypeInfo(c); Value(c, v);
    }
}

// Reads the fields of a client message.
class Rd
{
    public readonly byte[] B; public int P;
    public Rd(byte[] b, int p = 0) { B = b; P = p; }
    public int U8() => B[P++];
    public int U16() { P += 2; return B[P - 2] | B[P - 1] << 8; }
    public uint U32() { P += 4; return BitConverter.ToUInt32(B, P - 4); }
    public ulong U64() { P += 8; return BitConverter.ToUInt64(B, P - 8); }
    public byte[] Bytes(int n) { P += n; return B[(P - n)..P]; }
    public string Ucs2(int chars) => Encoding.Unicode.GetString(Bytes(chars * 2));
}

class Param { public string Name; public int Status, Type, Len; public object Value; public bool Text; }

class TdsConnection
{
    const int PacketSize = 4096;
    readonly NetworkStream net;
    readonly int spid;
    Session db;
    uint tdsVersion;
    string database;
    byte packetId;
    long tranId;
    readonly Dictionary<int, string> prepared = new Dictionary<int, string>();

    public TdsConnection(TcpClient client, int spid) { net = client.GetStream(); this.spid = spid; }

    public void Serve()
    {
        try
        {
            while (true)
            {
                int type, status; byte[] data = ReadMessage(out type, out status);
                if (data == null) break;
                // Only an open transaction is rolled back here, whereas a connection reset on SQL
                // Server also clears the rest of the session's state, such as temporary tables and
                // SET options.
                if ((status & 0x08) != 0 && db != null && db.InTransaction) db.Exec("rollback"); // connection reset by the pool
                var w = new TdsWriter();
                switch (type)
                {
                    case 0x12: PreLogin(w); break;
                    case 0x10: Login(data, w); break;
                    case 0x11: Authenticate(data, w); break;
                    case 0x01: Batch(data, w); break;
                    case 0x03: Rpc(data, w); break;
                    case 0x0E: Transaction(data, w); break;
                    case 0x06: w.Done(0x20, 0, 0); break;
                    default: w.Error(50000, "Unsupported packet type " + type); w.Done(0x02, 0, 0); break;
                }
                Send(w);
            }
        }
        catch (Exception e) when (e is not IOException) { Console.Error.WriteLine(e); }
        catch (IOException) { }
        finally { db?.Dispose(); net.Dispose(); }
    }

    bool ReadFull(byte[] b, int from, int n)
    {
        for (int got = from; got < n;) { int k = net.Read(b, got, n - got); if (k == 0) return false; got += k; }
        return true;
    }

    // One client message (its packets joined); null when the client has gone.
    byte[] ReadMessage(out int type, out int status)
    {
        var msg = new MemoryStream(); var h = new byte[8]; type = status = 0;
        for (bool first = true; ; first = false)
        {
            if (!ReadFull(h, 0, 8)) return null;
            if (first) { type = h[0]; status = h[1]; }
            var body = new byte[(h[2] << 8 | h[3]) - 8];
            if (!ReadFull(body, 0, body.Length)) return null;
            msg.Write(body);
            if ((h[1] & 0x01) != 0) return msg.ToArray();
        }
    }

    void Send(TdsWriter w)
    {
        byte[] b = w.B.ToArray();
        for (int off = 0; off < b.Length || off == 0; off += PacketSize - 8)
        {
            int n = Math.Min(PacketSize - 8, b.Length - off);
            bool last = off + n >= b.Length;
            var p = new byte[n + 8];
            p[0] = 4; p[1] = (byte)(last ? 1 : 0); p[2] = (byte)((n + 8) >> 8); p[3] = (byte)(n + 8);
            p[4] = (byte)(spid >> 8); p[5] = (byte)spid; p[6] = ++packetId;
            Array.Copy(b, off, p, 8, n);
            net.Write(p);
            if (last) break;
        }
    }

    void PreLogin(TdsWriter w)
    {
        // VERSION, ENCRYPTION (NOT_SUP), INSTOPT, MARS
        byte[] opts = { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF, 12, 0, 0x07, 0xD0, 0, 0, 2, 0, 0 };
        w.Raw(opts);
    }

    void Login(byte[] d, TdsWriter w)
    {
        var r = new Rd(d, 4);
        tdsVersion = r.U32();
        string Field(int at) { var f = new Rd(d, at); int off = f.U16(), len = f.U16(); return Encoding.Unicode.GetString(d, off, len * 2); }
        database = Field(68);
        var s = new Rd(d, 78); int ibSspi = s.U16(), cbSspi = s.U16();
        if (cbSspi > 0) { w.Sspi(Ntlm.Challenge(d[ibSspi..(ibSspi + cbSspi)])); return; }
        // The password in the login record is never read, so any login name and password are
        // accepted; SQL Server refuses a bad login with error 18456.
        Console.WriteLine("login " + Field(40));
        LoginOk(w);
    }

    void Authenticate(byte[] d, TdsWriter w)
    {
        Console.WriteLine("sspi login " + Ntlm.User(d));
        LoginOk(w);
    }

    void LoginOk(TdsWriter w)
    {
        db = new Session();
        w.EnvChange(1, database, "master");
        w.Collate();
        uint v = tdsVersion >= 0x74000004 ? 0x74000004 : tdsVersion;
        w.LoginAck(v);
        // The packet size the client asks for at login is ignored and 4096 is reported as both new
        // and old value, where SQL Server answers with the size it accepts from the client's
        // request.
        w.EnvChange(4, PacketSize.ToString(), PacketSize.ToString());
        w.Done(0, 0, 0);
    }

    static int Headers(byte[] d) => (int)BitConverter.ToUInt32(d, 0); // ALL_HEADERS length

    void Batch(byte[] d, TdsWriter w)
    {
        string sql = Encoding.Unicode.GetString(d, Headers(d), d.Length - Headers(d));
        bool err = Execute(sql, Session.NewVars(), Session.NewSet(), w);
        w.Done(err ? 0x02 : 0, 0, 0);
    }

    // Runs one batch; an SQL error becomes an ERROR token. Returns whether one happened.
    bool Execute(string sql, Dictionary<string, object> vars, ISet<string> text, TdsWriter w)
    {
        try
        {
            db.SyncFuncs();
            db.Run(TSql.Translate(sql, text), vars, w);
            return false;
        }
        catch (SqlError e) { w.Error(e.Number, e.Message); }
        catch (SqliteException e)
        {
            string m = e.Message;
            int n = m.Contains("no such table") ? 208 : m.Contains("no such column") ? 207 : m.Contains("syntax error") ? 102
                : m.Contains("UNIQUE") ? 2627 : m.Contains("FOREIGN KEY") ? 547 : m.Contains("NOT NULL") ? 515 : 50000;
            w.Error(n, m);
        }
        catch (Exception e) when (e is not IOException) { w.Error(50000, e.Message); }
        return true;
    }

    static object ReadValue(Rd r, Param p)
    {
        int t = p.Type;
        switch (t)
        {
            case 0x30: case 0x32: case 0x34: case 0x38: case 0x7F: case 0x3E: case 0x3B: case 0x3D: case 0x3A: case 0x3C: case 0x7A:
                p.Len = t switch { 0x30 or 0x32 => 1, 0x34 => 2, 0x38 or 0x3B or 0x3A or 0x7A => 4, _ => 8 };
                return Fixed(t, r.Bytes(p.Len));
            case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: case 0x24:
                {
                    p.Len = r.U8(); int n = r.U8();
                    if (n == 0) return null;
                    int ft = t == 0x26 ? (n == 1 ? 0x30 : n == 2 ? 0x34 : n == 4 ? 0x38 : 0x7F) : t == 0x68 ? 0x32
                        : t == 0x6D ? (n == 4 ? 0x3B : 0x3E) : t == 0x6E ? (n == 4 ? 0x7A : 0x3C) : t == 0x6F ? (n == 4 ? 0x3A : 0x3D) : t;
                    return Fixed(ft, r.Bytes(n));
                }
            case 0x6A: case 0x6C:
                {
                    r.U8(); r.U8(); int scale = r.U8(); int n = r.U8();
                    if (n == 0) return null;
                    int sign = r.U8(); var mag = new BigInteger(r.Bytes(n - 1), isUnsigned: true);
                    return (decimal)(sign == 1 ? mag : -mag) / (decimal)Math.Pow(10, scale);
                }
            case 0x28: case 0x2A:
                {
                    int scale = t == 0x2A ? r.U8() : 0; int n = r.U8();
                    if (n == 0) return null;
                    byte[] b = r.Bytes(n); var time = new byte[8]; Array.Copy(b, time, n - 3);
                    long days = b[n - 3] | b[n - 2] << 8 | b[n - 1] << 16;
                    long units = BitConverter.ToInt64(time);
                    return new DateTime(1, 1, 1).AddDays(days).AddTicks(units * (long)Math.Pow(10, 7 - scale));
                }
            case 0xA7: case 0xAF: case 0xE7: case 0xEF: case 0xA5: case 0xAD:
                {
                    int max = r.U16();
                    if (t is not (0xA5 or 0xAD)) r.Bytes(5);
                    byte[] b;
                    if (max == 0xFFFF)
                    {
                        ulong total = r.U64();
                        if (total == ulong.MaxValue) return null;
                        var ms = new MemoryStream();
                        for (uint chunk; (chunk = r.U32()) > 0;) ms.Write(r.Bytes((int)chunk));
                        b = ms.ToArray();
                    }
                    else { int n = r.U16(); if (n == 0xFFFF) return null; b = r.Bytes(n); }
                    return Bytes(p, b);
                }
            case 0x23: case 0x63: case 0x22:
                {
                    r.U32();
                    if (t != 0x22) r.Bytes(5);
                    uint n = r.U32();
                    return n == uint.MaxValue ? null : Bytes(p, r.Bytes((int)n));
                }
        }
        throw new SqlError(8016, "Unsupported parameter type 0x" + t.ToString("X2") + " for " + p.Name);
    }

    static object Bytes(Param p, byte[] b)
    {
        p.Text = p.Type is not (0xA5 or 0xAD or 0x22);
        if (!p.Text) return b;
        return p.Type is 0xE7 or 0xEF or 0x63 ? Encoding.Unicode.GetString(b) : Encoding.GetEncoding(1252).GetString(b);
    }

    static object Fixed(int t, byte[] b) => t switch
    {
        0x30 => (long)b[0],
        0x32 => (long)(b[0] != 0 ? 1 : 0),
        0x34 => (long)BitConverter.ToInt16(b),
        0x38 => (long)BitConverter.ToInt32(b),
        0x7F => BitConverter.ToInt64(b),
        0x3B => (double)BitConverter.ToSingle(b),
        0x3E => BitConverter.ToDouble(b),
        0x3D => new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(b, 4) / 0.3)),
        0x3A => new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(b)).AddMinutes(BitConverter.ToUInt16(b, 2)),
        0x3C => ((long)BitConverter.ToInt32(b) << 32 | BitConverter.ToUInt32(b, 4)) / 10000m,
        0x7A => BitConverter.ToInt32(b) / 10000m,
        0x24 => new Guid(b).ToString(),
        _ => null
    };

    // The type an output parameter goes back as.
    static Col OutCol(Param p) => p.Type switch
    {
        0x26 or 0x30 or 0x34 or 0x38 or 0x7F => new Col(p.Name, 0x26, (byte)p.Len),
        0x68 or 0x32 => new Col(p.Name, 0x68, 1),
        0x6F or 0x3D or 0x3A or 0x28 or 0x2A => new Col(p.Name, 0x6F, 8),
        0x6D or 0x3B or 0x3E or 0x6E or 0x3C or 0x7A or 0x6A or 0x6C => new Col(p.Name, 0x6D, 8),
        0xA5 or 0xAD or 0x22 => new Col(p.Name, 0xA5, 0),
        _ => new Col(p.Name, 0xE7, 0)
    };

    void Rpc(byte[] d, TdsWriter w)
    {
        var r = new Rd(d, Headers(d));
        int nameLen = r.U16(), procId = 0;
        if (nameLen == 0xFFFF) procId = r.U16();
        else
        {
            string name = r.Ucs2(nameLen).ToLowerInvariant();
            name = name.Substring(name.LastIndexOf('.') + 1);
            procId = name switch { "sp_executesql" => 10, "sp_prepare" => 11, "sp_execute" => 12, "sp_prepexec" => 13, "sp_unprepare" => 15, _ => -1 };
            // Only these five system procedures are known by name; any other procedure name gets
            // error 2812, whereas SQL Server runs every procedure that exists.
            if (procId < 0) { w.Error(2812, "Could not find stored procedure '" + name + "'."); w.Done(0x02, 0, 0, 0xFE); return; }
        }
        r.U16(); // option flags
        var ps = new List<Param>();
        w.InProc = true;
        try
        {
            while (r.P < d.Length && d[r.P] is not (0xFF or 0x80))
            {
                var p = new Param { Name = r.Ucs2(r.U8()), Status = r.U8(), Type = r.U8() };
                p.Value = ReadValue(r, p);
                ps.Add(p);
            }
        }
        catch (SqlError e) { w.Error(e.Number, e.Message); w.Done(0x02, 0, 0, 0xFE); return; }

        string sql = null; int first = 0;
        switch (procId)
        {
            case 10: sql = (string)ps[0].Value; first = 2; break;
            case 11: case 13:
                int h = prepared.Count + 1; while (prepared.ContainsKey(h)) h++;
                prepared[h] = (string)ps[2].Value; ps[0].Value = (long)h;
                if (procId == 13) { sql = prepared[h]; first = 3; }
                break;
            case 12: prepared.TryGetValue((int)(long)ps[0].Value, out sql); first = 1; break;
            case 15: prepared.Remove((int)(long)ps[0].Value); break;
        }
        var vars = Session.NewVars(); var text = Session.NewSet();
        for (int i = first; i < ps.Count; i++) { vars[ps[i].Name] = ps[i].Value; if (ps[i].Text) text.Add(ps[i].Name); }
        bool err = sql != null && Execute(sql, vars, text, w);
        if (!err)
        {
            w.U8(0x79); w.U32(0); // RETURNSTATUS 0
            try
            {
                var outs = new TdsWriter();
                for (int i = 0; i < ps.Count; i++)
                    if ((ps[i].Status & 1) != 0)
                    {
                        // Output parameters of decimal, money or real type go back as float, and
                        // date or datetime2 ones as datetime, rather than in the declared type
                        // that SQL Server returns.
                        var c = OutCol(ps[i]);
                        outs.ReturnValue(i, ps[i].Name, c, Session.ConvertTo(c, i < first ? ps[i].Value : vars.GetValueOrDefault(ps[i].Name)));
                    }
                w.Raw(outs.B.ToArray());
            }
            catch (SqlError e) { w.Error(e.Number, e.Message); err = true; }
        }
        w.Done(err ? 0x02 : 0, 0, 0, 0xFE);
    }

    void Transaction(byte[] d, TdsWriter w)
    {
        var r = new Rd(d, Headers(d));
        // Only begin (5), commit (7) and rollback (8) are handled; any other request type, such as
        // a save point, gets error 50000, and the isolation level and transaction name that follow
        // the request type are not read.
        int request = r.U16();
        try
        {
            byte[] id = BitConverter.GetBytes(tranId), none = new byte[0];
            switch (request)
            {
                case 5: db.Exec("begin immediate"); id = BitConverter.GetBytes(++tranId); w.EnvChange(8, id, none); break;
                case 7: db.Exec("commit"); w.EnvChange(9, none, id); break;
                case 8: db.Exec("rollback"); w.EnvChange(10, none, id); break;
                default: throw new SqlError(50000, "Unsupported transaction request " + request);
            }
            w.Done(0, 0, 0);
        }
        catch (Exception e) when (e is SqliteException or SqlError)
        {
            w.Error(e is SqlError s ? s.Number : 3902, e.Message); w.Done(0x02, 0, 0);
        }
    }
}
