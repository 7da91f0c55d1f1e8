// Stands in for SQL Server: turns the T-SQL that clients send into statements SQLite runs.
using System.Text;

class Tok
{
    public string T; public char K; // K: ' ' space/comment, 'w' word, 's' string, 'n' number, 'q' quoted name, 'p' punctuation
    public Tok(string t, char k) { T = t; K = k; }
    public string L => T.ToLowerInvariant();
}

// One translated statement. Kind is its first keyword; Assign names the variables that
// `select @v = expr` / `set @v = expr` / `declare @v = expr` fill from Sql's first row.
class Stmt
{
    public string Kind, Sql;
    public List<string> Assign = new List<string>();
    public List<string> Params = new List<string>();
    public bool On; // set nocount on/off
}

// A T-SQL scalar function: CREATE FUNCTION name(@p type, ...) RETURNS type AS BEGIN ... END
class FuncDef
{
    public string Name, Body;
    public List<string> Params = new List<string>(), Types = new List<string>();
}

static class TSql
{
    public static List<Tok> Lex(string s)
    {
        var r = new List<Tok>();
        int i = 0;
        char At(int k) => k < s.Length ? s[k] : '\0';
        while (i < s.Length)
        {
            char c = s[i]; int st = i;
            if (char.IsWhiteSpace(c)) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; r.Add(new Tok(" ", ' ')); }
            else if (c == '-' && At(i + 1) == '-') { while (i < s.Length && s[i] != '\n') i++; r.Add(new Tok(" ", ' ')); }
            else if (c == '/' && At(i + 1) == '*') { int e = s.IndexOf("*/", i + 2); i = e < 0 ? s.Length : e + 2; r.Add(new Tok(" ", ' ')); }
            else if (c == '\'' || ((c == 'N' || c == 'n') && At(i + 1) == '\''))
            {
                if (c != '\'') i++;
                int b = i++;
                while (i < s.Length) { if (s[i] == '\'') { if (At(i + 1) == '\'') i += 2; else { i++; break; } } else i++; }
                r.Add(new Tok(s.Substring(b, i - b), 's'));
            }
            else if (c == '[' || c == '"')
            {
                int e = s.IndexOf(c == '[' ? ']' : '"', i + 1); i = e < 0 ? s.Length : e + 1;
                r.Add(new Tok(s.Substring(st, i - st), 'q'));
            }
            else if (c == '0' && (At(i + 1) == 'x' || At(i + 1) == 'X'))
            {
                i += 2; while (Uri.IsHexDigit(At(i))) i++;
                r.Add(new Tok("X'" + s.Substring(st + 2, i - st - 2) + "'", 'n'));
            }
            else if (char.IsDigit(c) || (c == '.' && char.IsDigit(At(i + 1))))
            {
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '.')) i++;
                r.Add(new Tok(s.Substring(st, i - st), 'n'));
            }
            else if (char.IsLetter(c) || c == '_' || c == '@' || c == '#')
            {
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || "_@#$".IndexOf(s[i]) >= 0)) i++;
                r.Add(new Tok(s.Substring(st, i - st), 'w'));
            }
            else
            {
                string two = s.Substring(i, Math.Min(2, s.Length - i));
                int n = two is "<>" or "!=" or ">=" or "<=" or "||" or "!<" or "!>" ? 2 : 1;
                r.Add(new Tok(s.Substring(i, n), 'p')); i += n;
            }
        }
        return r;
    }

    // CREATE [OR ALTER] FUNCTION / ALTER FUNCTION.
    public static FuncDef ParseFunction(string sql)
    {
        var t = Lex(sql).Where(k => k.K != ' ').ToList();
        int i = 0;
        if (t.Count > 2 && t[0].L == "create" && t[1].L == "or") i = 3;
        else if (t.Count > 1 && (t[0].L == "create" || t[0].L == "alter")) i = 1;
        if (i == 0 || i >= t.Count || t[i].L != "function") return null;
        var f = new FuncDef();
        i++;
        while (i + 1 < t.Count && t[i + 1].T == ".") i += 2; // schema prefix
        f.Name = t[i].T.Trim('[', ']', '"');
        i += 2; // past the name and "("
        int depth = 1, start = i;
        for (; depth > 0; i++)
        {
            if (t[i].T == "(") depth++;
            if (t[i].T == ")") depth--;
            if ((t[i].T == "," && depth == 1) || depth == 0)
            {
                if (i > start)
                {
                    f.Params.Add(t[start].T);
                    f.Types.Add(string.Join(" ", t.Skip(start + 1).Take(i - start - 1).Select(k => k.L)));
                }
                start = i + 1;
            }
        }
        while (t[i].L != "as") i++;
        int body = i + 1, end = t.Count;
        if (t[body].L == "begin" && t[end - 1].L == "end") { body++; end--; }
        // Rebuild the body from the original text between those tokens.
        var all = Lex(sql); int sig = -1; var sb = new StringBuilder();
        foreach (var k in all) { if (k.K != ' ') sig++; if (sig >= body && sig < end) sb.Append(k.T); }
        f.Body = sb.ToString();
        return f;
    }

    static bool StartsStatement(string w, string first, string prev, bool sawValues)
    {
        switch (w)
        {
            case "select":
                return prev is not ("union" or "all" or "except" or "intersect" or "as" or "(")
                    && !(first == "insert" && !sawValues) && first is not ("create" or "alter" or "with");
            case "insert": case "update": case "delete": return prev != "on";
            case "set": return first != "update" && prev is not ("update" or "delete");
            case "declare": case "create": case "drop": case "alter": case "return": case "begin":
            case "commit": case "rollback": case "exec": case "execute": case "truncate": case "print":
            case "if": case "while":
                return true;
        }
        return false;
    }

    // Translates one T-SQL batch into SQLite statements. textVars names the variables that hold
    // strings, so that `+` next to them means concatenation.
    public static List<Stmt> Translate(string sql, ISet<string> textVars)
    {
        var res = new List<Stmt>();
        var cur = new List<Tok>();
        string first = null, prev = null; bool sawValues = false, func = false; int depth = 0, blocks = 0;
        void Flush()
        {
            if (first != null) res.AddRange(Rewrite(cur, textVars));
            cur = new List<Tok>(); first = prev = null; sawValues = func = false; blocks = 0;
        }
        foreach (var k in Lex(sql))
        {
            if (k.T == "(") depth++;
            if (k.T == ")") depth--;
            if (k.K == ' ') { cur.Add(k); continue; }
            if (depth == 0 && k.T == ";" && !func) { Flush(); continue; }
            string w = k.K == 'w' ? k.L : null;
            if (depth == 0 && w != null && first != null && !func && StartsStatement(w, first, prev, sawValues)) Flush();
            first ??= w ?? k.T;
            if (w == "values") sawValues = true;
            if (w == "function" && first is "create" or "alter") func = true; // one statement up to its body's END
            if (func && w is "begin" or "case") blocks++;
            cur.Add(k); prev = k.L;
            if (func && w == "end" && --blocks == 0) Flush();
        }
        Flush();
        return res;
    }

    static bool IsDateType(string type) => type.Contains("date") || type.Contains("time");
    static bool IsCharType(string type) => type.Contains("char") || type.Contains("text");

    static IEnumerable<Stmt> Rewrite(List<Tok> t, ISet<string> textVars)
    {
        int Next(int i) { for (i++; i < t.Count; i++) if (t[i].K != ' ' && t[i].T != "") return i; return -1; }
        int Prev(int i) { for (i--; i >= 0; i--) if (t[i].K != ' ' && t[i].T != "") return i; return -1; }
        string L(int i) => i < 0 ? "" : t[i].L;
        int Match(int open) { int d = 0; for (int i = open; i < t.Count; i++) { if (t[i].T == "(") d++; if (t[i].T == ")" && --d == 0) return i; } return t.Count - 1; }
        void Clear(int a, int b) { for (int i = a; i <= b; i++) t[i].T = ""; }
        string Text(int a, int b) => string.Concat(t.Skip(a).Take(b - a + 1).Select(k => k.T)).Trim();
        int s0 = Next(-1);
        string kind = L(s0);
        if (kind is "create" or "alter" && (L(Next(s0)) == "function" || L(Next(Next(Next(s0)))) == "function"))
        {
            yield return new Stmt { Kind = "function", Sql = string.Concat(t.Select(k => k.T)) };
            yield break;
        }

        // Words, functions and T-SQL-only clauses.
        for (int i = 0; i < t.Count; i++)
        {
            var k = t[i]; if (k.K == ' ' || k.T == "") continue;
            int n = Next(i); string l = k.L;
            // GETDATE becomes SQLite's local time to the whole second, @@ROWCOUNT becomes
            // changes(), which counts only rows that INSERT, UPDATE or DELETE changed, @@IDENTITY
            // and SCOPE_IDENTITY both become last_insert_rowid(), and BEGIN TRAN becomes BEGIN
            // IMMEDIATE, which takes SQLite's write lock at once; SQL Server keeps milliseconds,
            // counts SELECT rows too, limits SCOPE_IDENTITY to the current scope and locks only as
            // statements run.
            if ((l == "dbo" || l == "[dbo]") && L(n) == ".") { k.T = ""; t[n].T = ""; }
            else if (k.K == 'w' && l == "isnull" && L(n) == "(") k.T = "ifnull";
            else if (k.K == 'w' && l == "getdate" && L(n) == "(") { k.T = "(datetime('now','localtime'))"; k.K = 'x'; Clear(n, Match(n)); }
            else if (l == "@@identity") k.T = "last_insert_rowid()";
            else if (l == "scope_identity" && L(n) == "(") k.T = "last_insert_rowid";
            else if (l == "@@rowcount") k.T = "changes()";
            else if (l == "begin" && L(n) is "tran" or "transaction") { k.T = "begin immediate"; t[n].T = "transaction"; }
            else if (l is "tran" && L(Prev(i)) is "commit" or "rollback") k.T = "transaction";
            else if (l is "clustered" or "nonclustered") k.T = "";
            else if (l is "on" or "textimage_on" && L(n) == "[primary]") { k.T = ""; t[n].T = ""; }
            else if (l == "with" && L(n) == "(") Clear(i, Match(n)); // table hints, index options
            else if (l == "(" && L(n) == "max" && L(Next(n)) == ")" && Prev(i) >= 0 && t[Prev(i)].K == 'w') Clear(i, Next(n));
            else if (l == "delete" && L(n) != "from") k.T = "delete from";
            else if (l == "insert" && L(n) != "into") k.T = "insert into";
            else if (l == "identity")
            {
                // An identity column becomes SQLite's rowid alias: integer primary key.
                if (L(n) == "(") Clear(n, Match(n));
                int a = i, d = 0;
                while (a > 0 && !((t[a - 1].T == "," || t[a - 1].T == "(") && d == 0)) { a--; if (t[a].T == ")") d++; if (t[a].T == "(") d--; }
                int type = Next(Next(a - 1));
                // Any seed and increment are cleared, so new ids follow SQLite's rowid rule, one
                // more than the largest rowid present, rather than starting at the seed and
                // stepping by the increment as SQL Server's identity does.
                if (type >= 0) t[type].T = "integer";
                bool pk = false; d = 0;
                for (int e = i; e < t.Count && !(d == 0 && (t[e].T == "," || t[e].T == ")")); e++) { if (t[e].T == "(") d++; if (t[e].T == ")") d--; if (t[e].L == "primary") pk = true; }
                k.T = pk ? "" : "primary key";
            }
        }

        // convert(type, expr[, style]) and cast(expr as type), innermost first.
        for (int i = t.Count - 1; i >= 0; i--)
        {
            if (t[i].K != 'w' || !(t[i].L is "convert" or "cast") || L(Next(i)) != "(") continue;
            int o = Next(i), c = Match(o), d = 0, split = -1;
            for (int j = o + 1; j < c && split < 0; j++)
            {
                if (t[j].T == "(") d++; if (t[j].T == ")") d--;
                if (d == 0 && (t[i].L == "convert" ? t[j].T == "," : t[j].L == "as")) split = j;
            }
            if (split < 0) continue;
            string type, expr;
            if (t[i].L == "convert")
            {
                int e = c; d = 0;
                for (int j = split + 1; j < c; j++) { if (t[j].T == "(") d++; if (t[j].T == ")") d--; if (d == 0 && t[j].T == ",") { e = j; break; } }
                type = Text(o + 1, split - 1).ToLowerInvariant(); expr = Text(split + 1, e - 1);
            }
            else { expr = Text(o + 1, split - 1); type = Text(split + 1, c - 1).ToLowerInvariant(); }
            Clear(i + 1, c);
            // A conversion to a date or time type leaves the value as it is, and convert's style
            // argument is dropped, unlike SQL Server, which converts and formats by style.
            t[i].T = IsDateType(type) ? "(" + expr + ")" : "cast(" + expr + " as " + type + ")";
            t[i].K = IsCharType(type) ? 's' : 'x';
        }

        // Declared variables' types, for `+` below.
        if (kind == "declare")
            for (int i = Next(Next(-1)); i >= 0; i = Next(i))
                if (t[i].T.StartsWith("@") && Next(i) >= 0 && IsCharType(L(Next(i)) == "as" ? L(Next(Next(i))) : L(Next(i)))) textVars.Add(t[i].T);

        // `+` next to a string is concatenation; so is a `+` chained to one.
        bool Str(int j) => j >= 0 && (t[j].K == 's' || (t[j].K == 'w' && textVars.Contains(t[j].T)));
        // Concatenation is chosen only from string literals, text conversions and variables known
        // to hold text, so `+` between two text columns stays SQLite addition, which yields a
        // number, unlike SQL Server, which concatenates by the columns' types.
        for (int pass = 0; pass < 2; pass++)
            for (int x = 0; x < t.Count; x++)
            {
                int i = pass == 0 ? x : t.Count - 1 - x;
                if (t[i].T != "+") continue;
                int p = Prev(i), n = Next(i);
                if (Str(p) || Str(n) || (p >= 0 && t[p].T != ")" && L(Prev(p)) == "||") || (n >= 0 && L(Next(n)) == "||"))
                    t[i].T = "||";
            }

        // Select lists: TOP n, `Alias = expr`, `@var = expr`.
        var dep = new int[t.Count]; var stmt = new Stmt();
        for (int i = 0, d = 0; i < t.Count; i++) { if (t[i].T == ")") d--; dep[i] = d; if (t[i].T == "(") d++; }
        for (int i = 0; i < t.Count; i++)
        {
            if (t[i].K != 'w' || t[i].L != "select") continue;
            int j = Next(i);
            if (L(j) is "distinct" or "all") j = Next(j);
            if (L(j) == "top")
            {
                int a = Next(j), b = L(a) == "(" ? Match(a) : a;
                string n = L(a) == "(" ? Text(a + 1, b - 1) : t[a].T;
                Clear(j, b); j = Next(b);
                int e = i + 1;
                while (e < t.Count && dep[e] >= dep[i] && !(dep[e] == dep[i] && t[e].L is "union" or "except" or "intersect")) e++;
                if (e < t.Count) t[e].T = " limit " + n + " " + t[e].T; else t[e - 1].T += " limit " + n;
            }
            int start = j;
            for (int e = j; ; e++)
            {
                bool end = e >= t.Count || dep[e] < dep[i] || (dep[e] == dep[i] && t[e].L is "from" or "where" or "group" or "order" or "having" or "union" or "except" or "intersect" or "into");
                if (!end && !(dep[e] == dep[i] && t[e].T == ",")) continue;
                int f = Next(start - 1);
                int g = f >= 0 && f < e ? Next(f) : -1;
                if (g >= 0 && g < e && t[g].T == "=" && t[f].K is 'w' or 'q')
                {
                    if (t[f].T.StartsWith("@") && dep[i] == 0) { stmt.Assign.Add(t[f].T); t[f].T = ""; t[g].T = ""; }
                    else if (!t[f].T.StartsWith("@")) { string alias = t[f].T; t[f].T = ""; t[g].T = ""; t[Prev(e)].T += " as " + alias; }
                }
                if (end) break;
                start = e + 1;
            }
        }

        if (kind == "declare")
        {
            // declare @a type [= expr], @b type ...
            int i = Next(s0);
            while (i >= 0)
            {
                string name = t[i].T; int e = i, d = 0, eq = -1;
                for (; e < t.Count; e++) { if (t[e].T == "(") d++; if (t[e].T == ")") d--; if (d == 0 && t[e].T == "=" && eq < 0) eq = e; if (d == 0 && t[e].T == ",") break; }
                // The declared type is dropped, so the variable keeps whatever type its expression
                // gives rather than being converted to the declared type as in SQL Server.
                var st = new Stmt { Kind = "set", Sql = "select " + (eq < 0 ? "null" : Text(eq + 1, e - 1)) };
                st.Assign.Add(name); Finish(st);
                yield return st;
                i = e < t.Count ? Next(e) : -1;
            }
            yield break;
        }
        if (kind == "set")
        {
            int v = Next(s0);
            // A SET of anything but a variable or NOCOUNT, such as SET XACT_ABORT ON, is ignored,
            // unlike SQL Server, which applies the option.
            if (t[v].T.StartsWith("@"))
            {
                int eq = Next(v);
                stmt.Kind = "set"; stmt.Assign.Add(t[v].T); stmt.Sql = "select " + Text(eq + 1, t.Count - 1);
                Finish(stmt);
            }
            else { stmt.Kind = L(v) == "nocount" ? "nocount" : "noop"; stmt.On = L(Next(v)) == "on"; }
            yield return stmt; yield break;
        }
        if (kind == "return")
        {
            stmt.Kind = "return"; stmt.Sql = "select " + (Next(s0) < 0 ? "null" : Text(Next(s0), t.Count - 1));
            Finish(stmt);
            yield return stmt; yield break;
        }
        stmt.Kind = kind; stmt.Sql = Text(0, t.Count - 1);
        Finish(stmt);
        yield return stmt;
    }

    // The @variables the statement's SQLite text uses.
    static void Finish(Stmt st)
    {
        foreach (var k in Lex(st.Sql ?? ""))
            if (k.K == 'w' && k.T.StartsWith("@") && !k.T.StartsWith("@@") && !st.Params.Contains(k.T)) st.Params.Add(k.T);
    }
}
