// Stands in for SQL Server: runs translated statements on SQLite and hands their results to TDS.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using SQLitePCL;

class SqlError : Exception { public int Number; public SqlError(int number, string message) : base(message) { Number = number; } }

// A result column as TDS sends it: Type 0x26 INTN (Len 1/2/4/8), 0x68 BITN, 0x6F DATETIMN,
// 0x6D FLTN, 0xE7 nvarchar(max), 0xA5 varbinary(max).
class Col { public string Name; public byte Type, Len; public Col(string n, byte t, byte l) { Name = n; Type = t; Len = l; } }

class Session : IDisposable
{
    public static string File;
    static readonly bool Trace = Environment.GetEnvironmentVariable("TDS_TRACE") != null;
    static readonly List<FuncDef> Funcs = new List<FuncDef>(); // every connection registers these
    static bool loaded;
    static readonly ConcurrentDictionary<string, Regex> Likes = new ConcurrentDictionary<string, Regex>();
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    public readonly SqliteConnection Db;
    public bool NoCount;
    public string Current; // the statement running or last run
    int registered;

    public Session()
    {
        Db = new SqliteConnection("Data Source=" + File + ";Pooling=False");
        Db.Open();
        using (var c = Db.CreateCommand()) { c.CommandText = "PRAGMA journal_mode=WAL; PRAGMA busy_timeout=10000"; c.ExecuteNonQuery(); }
        Db.CreateFunction("like", (object p, object v) => Like(p, v, null));
        Db.CreateFunction("like", (object p, object v, object e) => Like(p, v, e));
        Db.CreateFunction("len", (object v) => v is null or DBNull ? null : (object)(long)Convert.ToString(v, Inv).TrimEnd(' ').Length);
        SyncFuncs();
    }

    public void Dispose() => Db.Dispose();

    public bool InTransaction => raw.sqlite3_get_autocommit(Db.Handle) == 0;

    public static Dictionary<string, object> NewVars() => new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
    public static HashSet<string> NewSet() => new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    // T-SQL LIKE: % _ [set] [^set], case-insensitive.
    static object Like(object pattern, object value, object escape)
    {
        if (pattern is null or DBNull || value is null or DBNull) return null;
        string p = Convert.ToString(pattern, Inv), esc = escape is string e ? e : null;
        var re = Likes.GetOrAdd(p + "\0" + esc, _ =>
        {
            var sb = new System.Text.StringBuilder("^");
            for (int i = 0; i < p.Length; i++)
            {
                char c = p[i];
                if (esc != null && c == esc[0] && i + 1 < p.Length) sb.Append(Regex.Escape(p[++i].ToString()));
                else if (c == '%') sb.Append(".*");
                else if (c == '_') sb.Append('.');
                else if (c == '[' && p.IndexOf(']', i + 1) > i)
                {
                    int end = p.IndexOf(']', i + 1);
                    string set = p.Substring(i + 1, end - i - 1);
                    bool neg = set.StartsWith("^");
                    sb.Append('[').Append(neg ? "^" : "").Append(set.Substring(neg ? 1 : 0).Replace("\\", "\\\\").Replace("[", "\\[")).Append(']');
                    i = end;
                }
                else sb.Append(Regex.Escape(c.ToString()));
            }
            return new Regex(sb.Append('$').ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
        });
        return re.IsMatch(Convert.ToString(value, Inv)) ? 1L : 0L;
    }

    // Keeps a CREATE FUNCTION in the database (table tds_functions) and registers it everywhere.
    void Define(string sql)
    {
        var f = TSql.ParseFunction(sql) ?? throw new SqlError(102, "Incorrect syntax in CREATE FUNCTION.");
        Exec("create table if not exists tds_functions (name text primary key, sql text)");
        using (var c = Db.CreateCommand())
        {
            c.CommandText = "insert or replace into tds_functions values (@n, @s)";
            c.Parameters.AddWithValue("@n", f.Name); c.Parameters.AddWithValue("@s", sql);
            c.ExecuteNonQuery();
        }
        lock (Funcs) Funcs.Add(f);
        SyncFuncs();
    }

    // Registers the scalar functions defined since this connection last looked (at first, those
    // the database keeps).
    public void SyncFuncs()
    {
        lock (Funcs)
        {
            if (!loaded)
            {
                loaded = true;
                using var c = Db.CreateCommand();
                c.CommandText = "select sql from tds_functions";
                try { using var r = c.ExecuteReader(); while (r.Read()) Funcs.Add(TSql.ParseFunction(r.GetString(0))); }
                catch (SqliteException) { } // no such table yet
            }
            for (; registered < Funcs.Count; registered++)
            {
                var f = Funcs[registered];
                Db.CreateFunction(f.Name, (object[] args) => CallFunc(f, args));
            }
        }
    }

    object CallFunc(FuncDef f, object[] args)
    {
        var vars = NewVars(); var text = NewSet();
        for (int i = 0; i < f.Params.Count; i++)
        {
            // Arguments the call leaves out become null here, unlike SQL Server, which rejects a
            // function call with too few arguments.
            object v = i < args.Length && args[i] is not DBNull ? args[i] : null;
            string type = f.Types[i];
            if (v is string s && type.Contains("int") && long.TryParse(s.Trim(), NumberStyles.Integer, Inv, out long l)) v = l;
            if (type.Contains("char") || type.Contains("text")) { text.Add(f.Params[i]); if (v != null) v = Convert.ToString(v, Inv); }
            vars[f.Params[i]] = v;
        }
        return Run(TSql.Translate(f.Body, text), vars, null);
    }

    public void Exec(string sql) { using var c = Db.CreateCommand(); c.CommandText = sql; c.ExecuteNonQuery(); }

    /// <summary>
    /// Decimals reach SQLite as doubles, so digits that SQL Server's exact decimal would keep can
    /// be lost.
    /// </summary>
    static object ToSqlite(object v) => v switch
    {
        null => DBNull.Value,
        DateTime d => d.ToString(d.Millisecond == 0 ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd HH:mm:ss.fff", Inv),
        bool b => b ? 1L : 0L,
        decimal m => (double)m,
        Guid g => g.ToString(),
        _ => v
    };

    // Runs the statements of one batch with its variables; writes results to w (null: none).
    // Returns the value of a RETURN statement (function bodies).
    public object Run(List<Stmt> stmts, Dictionary<string, object> vars, TdsWriter w)
    {
        foreach (var st in stmts)
        {
            if (st.Kind == "noop") continue;
            if (st.Kind == "nocount") { NoCount = st.On; continue; }
            if (st.Kind == "function") { Define(st.Sql); continue; }
            Current = st.Sql;
            if (Trace) Console.Error.WriteLine("sqlite: " + st.Sql);
            using var cmd = Db.CreateCommand();
            cmd.CommandText = st.Sql;
            foreach (var p in st.Params)
            {
                if (!vars.TryGetValue(p, out object v)) throw new SqlError(137, "Must declare the scalar variable \"" + p + "\".");
                cmd.Parameters.AddWithValue(p, ToSqlite(v));
            }
            using var r = cmd.ExecuteReader();
            if (st.Kind == "return") return r.Read() && !r.IsDBNull(0) ? r.GetValue(0) : null;
            ushort curCmd = st.Kind switch { "select" => 0xC1, "insert" => 0xC3, "delete" => 0xC4, "update" => 0xC5, _ => 0 };
            if (st.Assign.Count > 0)
            {
                long n = 0;
                while (r.Read()) { n++; for (int i = 0; i < st.Assign.Count; i++) vars[st.Assign[i]] = r.IsDBNull(i) ? null : r.GetValue(i); }
                if (st.Kind == "select") w?.Done(0x01 | (NoCount ? 0 : 0x10), curCmd, n);
                continue;
            }
            if (r.FieldCount > 0)
            {
                var rows = new List<object[]>();
                while (r.Read())
                {
                    var row = new object[r.FieldCount];
                    for (int i = 0; i < row.Length; i++) row[i] = r.IsDBNull(i) ? null : r.GetValue(i);
                    rows.Add(row);
                }
                var decl = DeclTypes(st.Sql, r.FieldCount);
                var cols = new List<Col>();
                for (int i = 0; i < r.FieldCount; i++) cols.Add(ColFor(r.GetName(i), decl[i], rows, i));
                foreach (var row in rows) for (int i = 0; i < row.Length; i++) row[i] = ConvertTo(cols[i], row[i]);
                if (w == null) continue;
                w.ColMetadata(cols);
                foreach (var row in rows) w.Row(cols, row);
                w.Done(0x01 | (NoCount ? 0 : 0x10), curCmd, rows.Count);
            }
            else
                w?.Done(0x01 | (curCmd > 0xC1 && !NoCount ? 0x10 : 0), curCmd, Math.Max(r.RecordsAffected, 0));
        }
        return null;
    }

    // Declared types of the result columns (null for expressions).
    string[] DeclTypes(string sql, int n)
    {
        var res = new string[n];
        if (raw.sqlite3_prepare_v2(Db.Handle, sql, out sqlite3_stmt s) == raw.SQLITE_OK)
            using (s)
                for (int i = 0; i < n && i < raw.sqlite3_column_count(s); i++) res[i] = raw.sqlite3_column_decltype(s, i).utf8_to_string();
        return res;
    }

    static Col ColFor(string name, string decl, List<object[]> rows, int i)
    {
        string d = decl?.ToLowerInvariant();
        if (d != null)
        {
            if (d.Contains("bigint")) return new Col(name, 0x26, 8);
            if (d.Contains("tinyint")) return new Col(name, 0x26, 1);
            if (d.Contains("smallint")) return new Col(name, 0x26, 2);
            if (d.Contains("int")) return new Col(name, 0x26, 4);
            if (d.Contains("bit") || d.Contains("bool")) return new Col(name, 0x68, 1);
            // Every date or time type, such as date, time or datetime2, goes out as an 8-byte
            // datetime, unlike SQL Server, which sends each in its own TDS type.
            if (d.Contains("date") || d.Contains("time")) return new Col(name, 0x6F, 8);
            // Decimal, numeric and money columns go out as 8-byte floats, unlike SQL Server, which
            // sends them as exact decimal or money values.
            if (d.Contains("float") || d.Contains("real") || d.Contains("doub") || d.Contains("money") || d.Contains("dec") || d.Contains("numeric")) return new Col(name, 0x6D, 8);
            if (d.Contains("blob") || d.Contains("binary") || d.Contains("image")) return new Col(name, 0xA5, 0);
            return new Col(name, 0xE7, 0);
        }
        // A column with no declared type, such as an expression, takes its type from its first
        // non-null value, and one that is all null goes out as nvarchar(max), unlike SQL Server,
        // which types it from the expression.
        object v = rows.Select(row => row[i]).FirstOrDefault(x => x != null);
        return v switch
        {
            long => new Col(name, 0x26, (byte)(rows.All(row => row[i] is not long l || (l >= int.MinValue && l <= int.MaxValue)) ? 4 : 8)),
            double => new Col(name, 0x6D, 8),
            byte[] => new Col(name, 0xA5, 0),
            _ => new Col(name, 0xE7, 0)
        };
    }

    // A value as the column's TDS type wants it: long, bool, DateTime, double, string or byte[].
    public static object ConvertTo(Col c, object v)
    {
        if (v == null) return null;
        try
        {
            switch (c.Type)
            {
                case 0x26: return v is string s ? long.Parse(s.Trim(), Inv) : Convert.ToInt64(v, Inv);
                case 0x68: return v is string b ? b.Trim() is "1" || b.Trim().Equals("true", StringComparison.OrdinalIgnoreCase) : Convert.ToInt64(v, Inv) != 0;
                case 0x6F: return v is DateTime dt ? dt : DateTime.Parse(Convert.ToString(v, Inv), Inv);
                case 0x6D: return Convert.ToDouble(v, Inv);
                case 0xA5: return v is byte[] ? v : System.Text.Encoding.UTF8.GetBytes(Convert.ToString(v, Inv));
                default: return v is byte[] bytes ? System.Text.Encoding.UTF8.GetString(bytes) : v is DateTime t ? t.ToString("yyyy-MM-dd HH:mm:ss", Inv) : Convert.ToString(v, Inv);
            }
        }
        catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException)
        {
            throw new SqlError(245, "Conversion failed when converting the value '" + v + "' for column '" + c.Name + "'.");
        }
    }
}
