// Stands in for SQL Server: a small TDS server for this project's SetDatabase. This file is the
// SQL side: in-memory databases, tables and stored procedures, and an interpreter for the
// statement shapes SetDatabase sends (USE, CREATE DATABASE/TABLE/PROCEDURE, DROP PROC, IF with
// EXISTS/OBJECT_ID guards, BEGIN..END, SET NOCOUNT, INSERT, UPDATE, DELETE). Not a SQL engine.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SqlServerStandIn;

/// <summary>An error as SQL Server reports it; sent to the client as a TDS ERROR token.</summary>
public sealed class SqlServerError : Exception
{
    public readonly int Number, Class, State;
    public string Proc;
    public int Line = 1;
    public SqlServerError(int number, int cls, int state, string message) : base(message) { Number = number; Class = cls; State = state; }
}

sealed class Column { public string Name, Type; public int Length; public bool Nullable = true; public int? Seed; public int Step = 1; }
sealed class Table
{
    public string Db, Name; public int Next;
    public List<Column> Cols;
    public List<Dictionary<string, object>> Rows = new List<Dictionary<string, object>>();
    public string Full => Db + ".dbo." + Name;
    public Column Col(string n) => Cols.FirstOrDefault(c => Engine.Eq(c.Name, n));
}
sealed class Proc { public string Name, Text; public List<Tok> Toks; public int Body; public List<Column> Params = new List<Column>(); }
sealed class Database
{
    public string Name;
    public Dictionary<string, Table> Tables = new Dictionary<string, Table>(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, Proc> Procs = new Dictionary<string, Proc>(StringComparer.OrdinalIgnoreCase);
}
struct Tok { public char K; public string S; public int Line; } // K: i word, b [quoted], v @var, n number, s 'string', o operator, \0 end
sealed class Session { public string Db, LoginDb; public int PacketSize = 4096; public TokenWriter Out; }

sealed class Engine
{
    internal readonly Dictionary<string, Database> Dbs = new Dictionary<string, Database>(StringComparer.OrdinalIgnoreCase);
    internal Action<string> Log = Console.WriteLine;

    internal Engine() { foreach (var n in new[] { "master", "tempdb", "model", "msdb" }) Dbs[n] = new Database { Name = n }; }

    internal static bool Eq(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    internal static SqlServerError Err(int n, int cls, int st, string msg) => new SqlServerError(n, cls, st, msg);
    internal static Dictionary<string, object> NewRow() => new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
    internal static string Last(List<string> l, int k = 1) => l.Count >= k ? l[l.Count - k] : "";

    internal Database Need(string db) => Dbs.TryGetValue(db, out var d) ? d
        : throw Err(911, 16, 1, $"Database '{db}' does not exist. Make sure that the name is entered correctly.");

    internal void Print(string what, Table t, Dictionary<string, object> r) =>
        Log?.Invoke($"[SqlServerStandIn] {what} {t.Full}: " + string.Join(", ", t.Cols.Select(c => c.Name + "=" + Show(r[c.Name]))));

    static string Show(object v) => v == null ? "NULL" : v is string s ? "'" + s + "'" : ToStr(v);

    /// <summary>Runs a SQL batch (SqlCommand with CommandType.Text).</summary>
    internal void Batch(Session s, string sql) => new Exec(this, s, Lex(sql)).RunBatch(sql);

    /// <summary>Runs a stored procedure called by RPC, e.g. "SNMPAlarmDB.dbo.SetSNMPAlarm".</summary>
    internal void Call(Session s, string name, List<(string Name, object Value, bool Default)> args)
    {
        var n = new Exec(this, s, Lex(name)).Name();
        var d = Need(Last(n, 3) != "" ? Last(n, 3) : s.Db);
        if (!d.Procs.TryGetValue(Last(n), out var p)) throw Err(2812, 16, 62, $"Could not find stored procedure '{name}'.");
        var vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (var a in args)
        {
            string an = a.Name.StartsWith("@") ? a.Name : "@" + a.Name;
            var pp = p.Params.FirstOrDefault(x => Eq(x.Name, an)) ?? throw Err(8145, 16, 2, $"{an} is not a parameter for procedure {p.Name}.");
            if (a.Default) continue; // SqlClient sends a parameter whose Value is null as DEFAULT
            object v;
            try { v = ToType(a.Value, pp.Type); }
            catch (SqlServerError) { throw Err(8114, 16, 5, $"Error converting data type {(a.Value is string ? "varchar" : "int")} to {pp.Type.ToLowerInvariant()}."); }
            vars[pp.Name] = v is string str && pp.Length > 0 && str.Length > pp.Length ? str.Substring(0, pp.Length) : v;
        }
        foreach (var pp in p.Params.Where(x => !vars.ContainsKey(x.Name)))
            throw Err(201, 16, 4, $"Procedure or function '{p.Name}' expects parameter '{pp.Name}', which was not supplied.");
        new Exec(this, s, p.Toks) { P = p.Body, Ctx = d, Vars = vars, ProcName = p.Name }.Run(true);
    }

    // ---- values: string (varchar), int, DateTime, null; conversions as SQL Server does them
    static readonly string[] DateFormats = { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm:ss.FFF", "yyyy-MM-dd HH:mm", "yyyy-MM-dd",
        "yyyy-MM-ddTHH:mm:ss.FFF", "yyyyMMdd", "yyyyMMdd HH:mm:ss.FFF" };

    internal static object ToType(object v, string type)
    {
        switch (v == null ? "" : type.ToLowerInvariant())
        {
            // Every integer type goes through the int conversion, so bit is not reduced to 0 or 1,
            // tinyint and smallint accept any int, and bigint rejects values beyond the int range.
            // SQL Server applies each type's own range.
            case "int": case "smallint": case "tinyint": case "bit": case "bigint": return ToInt(v);
            // All date types share the datetime rules, so date and datetime2 reject years before
            // 1753 and smalldatetime accepts years after 2079. SQL Server gives each of these
            // types its own range.
            case "datetime": case "datetime2": case "smalldatetime": case "date": return ToDate(v);
            // char and nchar values are stored unpadded; SQL Server pads them with spaces to the
            // declared length.
            case "varchar": case "nvarchar": case "char": case "nchar": return ToStr(v);
            // Types not listed, such as decimal or float, keep the value exactly as passed, with
            // none of SQL Server's conversion.
            default: return v;
        }
    }

    internal static int ToInt(object v)
    {
        if (v is int i) return i;
        if (v is long l) return l >= int.MinValue && l <= int.MaxValue ? (int)l : throw Overflow();
        if (!(v is string s)) throw Err(257, 16, 3, "Implicit conversion from data type datetime to int is not allowed. Use the CONVERT function to run this query.");
        if (s.Trim().Length == 0) return 0;
        return int.TryParse(s.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int r) ? r
            : throw Err(245, 16, 1, $"Conversion failed when converting the varchar value '{s}' to data type int.");
    }

    internal static DateTime ToDate(object v)
    {
        if (v is DateTime d) return d;
        if (!(v is string s)) throw Err(257, 16, 3, "Implicit conversion from data type int to datetime is not allowed. Use the CONVERT function to run this query.");
        s = s.Trim();
        if (s.Length == 0) return new DateTime(1900, 1, 1);
        if (!DateTime.TryParseExact(s, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
            throw Err(241, 16, 1, "Conversion failed when converting date and/or time from character string.");
        return d.Year >= 1753 ? d : throw Err(242, 16, 3, "The conversion of a varchar data type to a datetime data type resulted in an out-of-range value.");
    }

    internal static string ToStr(object v) => v is DateTime d ? d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
        : Convert.ToString(v, CultureInfo.InvariantCulture);

    static SqlServerError Overflow() => Err(8115, 16, 2, "Arithmetic overflow error converting expression to data type int.");

    /// <summary>datetime wins over int over varchar; varchar compares case- and trailing-space-insensitively; null = UNKNOWN.</summary>
    internal static int? Cmp(object a, object b) =>
        a == null || b == null ? (int?)null
        : a is DateTime || b is DateTime ? ToDate(a).CompareTo(ToDate(b))
        : !(a is string) || !(b is string) ? ToInt(a).CompareTo(ToInt(b))
        : string.Compare(((string)a).TrimEnd(' '), ((string)b).TrimEnd(' '), StringComparison.OrdinalIgnoreCase);

    internal static object Arith(object a, object b, bool plus)
    {
        if (a == null || b == null) return null;
        // Both operands are converted to int, so 'a' + 'b' raises error 245 here, whereas SQL
        // Server concatenates two varchar values.
        return ToInt(plus ? (long)ToInt(a) + ToInt(b) : (long)ToInt(a) - ToInt(b));
    }

    internal static List<Tok> Lex(string s)
    {
        var r = new List<Tok>(); int i = 0, line = 1;
        char At(int k) => k < s.Length ? s[k] : '\0';
        void Add(char k, string v) => r.Add(new Tok { K = k, S = v, Line = line });
        while (true)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) { if (s[i] == '\n') line++; i++; }
            if (i >= s.Length) break;
            char c = s[i]; int st = i;
            if (c == '-' && At(i + 1) == '-') { while (i < s.Length && s[i] != '\n') i++; continue; }
            // A double-quoted "name" is not lexed as an identifier; its quote marks become single
            // operator tokens. SQL Server reads it as an identifier when QUOTED_IDENTIFIER is ON.
            if (c == '[' || c == '\'' || ((c == 'N' || c == 'n') && At(i + 1) == '\''))
            {   // [name], 'text', N'text'; a doubled closing character stands for itself
                char close = c == '[' ? ']' : '\'';
                i += close == '\'' && c != '\'' ? 2 : 1;
                var sb = new System.Text.StringBuilder();
                while (true)
                {
                    if (i >= s.Length) throw Err(105, 15, 1, $"Unclosed quotation mark after the character string '{sb}'.");
                    if (s[i] == close && At(i + 1) == close) { sb.Append(close); i += 2; continue; }
                    if (s[i] == close) { i++; break; }
                    if (s[i] == '\n') line++;
                    sb.Append(s[i++]);
                }
                Add(close == '\'' ? 's' : 'b', sb.ToString()); continue;
            }
            if (char.IsLetterOrDigit(c) || c == '_' || c == '@' || c == '#')
            {
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || "_@#$".IndexOf(s[i]) >= 0)) i++;
                Add(c == '@' ? 'v' : char.IsDigit(c) ? 'n' : 'i', s.Substring(st, i - st)); continue;
            }
            string two = i + 1 < s.Length ? s.Substring(i, 2) : "";
            if (new[] { "+=", "-=", "<=", ">=", "<>", "!=" }.Contains(two)) { Add('o', two); i += 2; continue; }
            Add('o', c.ToString()); i++;
        }
        Add('\0', "");
        return r;
    }
}

/// <summary>Parses and runs statements over tokens. With run=false it only parses (syntax check, branches not taken).</summary>
sealed class Exec
{
    readonly Engine E; readonly Session S; readonly List<Tok> T;
    internal int P; internal Database Ctx; internal Dictionary<string, object> Vars; internal string ProcName;
    Dictionary<string, object> Row; // the row a WHERE or SET is evaluated on
    static readonly HashSet<string> Reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "BEGIN", "END", "IF", "ELSE", "WHERE", "SET", "FROM", "SELECT", "INSERT", "UPDATE", "DELETE", "AND", "NOT", "VALUES", "AS", "IS", "EXISTS", "CREATE", "DROP", "USE" };

    internal Exec(Engine e, Session s, List<Tok> t) { E = e; S = s; T = t; }

    Tok Cur => T[P];
    Database Db => Ctx ?? E.Need(S.Db); // a procedure runs in its own database
    bool Kw(string k) => Cur.K == 'i' && Engine.Eq(Cur.S, k);
    bool Op(string o) => Cur.K == 'o' && Cur.S == o;
    bool Comma() { if (!Op(",")) return false; P++; return true; }
    void Need(string k) { if (Kw(k) || Op(k)) P++; else throw Syntax(); }
    string Ident() => Cur.K == 'i' || Cur.K == 'b' ? T[P++].S : throw Syntax();
    int Int() { int sign = Op("-") ? -1 : 1; if (sign < 0) P++; return Cur.K == 'n' && int.TryParse(T[P++].S, out int n) ? sign * n : throw Syntax(); }
    SqlServerError Syntax()
    {
        var t = Cur.K == '\0' && P > 0 ? T[P - 1] : Cur;
        return Engine.Err(102, 15, 1, t.K == 'i' && Reserved.Contains(t.S) ? $"Incorrect syntax near the keyword '{t.S}'." : $"Incorrect syntax near '{t.S}'.");
    }

    internal List<string> Name() // a.b.c, [a]..[c]
    {
        var parts = new List<string> { Ident() };
        while (Op(".")) { P++; parts.Add(Op(".") ? "" : Ident()); }
        return parts;
    }

    /// <summary>
    /// Only the database part of a name is used and the schema part is ignored, so x.other.t
    /// resolves to the same object as x.dbo.t.
    /// </summary>
    Database DbOf(List<string> n) => Last(n, 3) != "" ? E.Need(Last(n, 3)) : Db;
    static string Last(List<string> n, int k = 1) => Engine.Last(n, k);

    internal void Run(bool run)
    {
        // Any error stops the rest of the batch or procedure here. With XACT_ABORT OFF, SQL Server
        // ends only the failing statement for errors such as 515 or 8152 and goes on with the next
        // one.
        try { while (Cur.K != '\0') Stmt(run); }
        catch (SqlServerError e) when (e.Proc == null) { e.Proc = ProcName ?? ""; e.Line = Cur.Line; throw; }
    }

    internal void RunBatch(string text)
    {
        if (Kw("CREATE") && (Engine.Eq(T[1].S, "PROC") || Engine.Eq(T[1].S, "PROCEDURE")))
        {
            try { CreateProc(text); } catch (SqlServerError e) when (e.Proc == null) { e.Proc = ""; e.Line = Cur.Line; throw; }
            return;
        }
        Run(false); P = 0; Run(true); // a batch is parsed whole before any of it runs
    }

    void Stmt(bool run)
    {
        if (Op(";")) { P++; return; }
        switch (Cur.K == 'i' ? Cur.S.ToUpperInvariant() : "")
        {
            case "BEGIN":
                for (P++; !Kw("END"); Stmt(run)) if (Cur.K == '\0') throw Syntax();
                P++; return;
            case "IF":
                P++; bool yes = Cond(run) == true && run;
                Stmt(yes);
                if (Kw("ELSE")) { P++; Stmt(run && !yes); }
                return;
            case "SET": // SET NOCOUNT ON|OFF: no row counts are sent anyway
                P++; Need("NOCOUNT");
                if (!Kw("ON")) Need("OFF"); else P++;
                return;
            case "USE":
                P++; string db = Ident();
                if (run && E.Need(db).Name is var name && name != S.Db) { S.Out?.Env(1, name, S.Db); S.Db = name; }
                return;
            case "CREATE":
                P++;
                if (Kw("TABLE")) { P++; CreateTable(run); return; }
                if (Kw("PROC") || Kw("PROCEDURE")) throw Engine.Err(111, 15, 1, "'CREATE/ALTER PROCEDURE' must be the first statement in a query batch.");
                Need("DATABASE"); string n = Ident();
                if (!run) return;
                if (E.Dbs.ContainsKey(n)) throw Engine.Err(1801, 16, 3, $"Database '{n}' already exists. Choose a different database name.");
                E.Dbs[n] = new Database { Name = n }; E.Log?.Invoke($"[SqlServerStandIn] CREATE DATABASE {n}");
                return;
            case "DROP":
                P++; if (!Kw("PROC")) Need("PROCEDURE"); else P++;
                do
                {
                    var pn = Name(); if (!run) continue;
                    var d = DbOf(pn);
                    if (!d.Procs.Remove(Last(pn))) throw Engine.Err(3701, 11, 5, $"Cannot drop the procedure '{string.Join(".", pn)}', because it does not exist or you do not have permission.");
                    E.Log?.Invoke($"[SqlServerStandIn] DROP PROCEDURE {d.Name}.dbo.{Last(pn)}");
                } while (Comma());
                return;
            case "INSERT": Insert(run); return;
            case "UPDATE": Update(run); return;
            case "DELETE": Delete(run); return;
        }
        throw Syntax();
    }

    // ---- conditions, three-valued (null = UNKNOWN)
    bool? Cond(bool run) // a AND b ..., NOT, EXISTS, (cond), x IS [NOT] NULL, x op y
    {
        var a = Not(run);
        // Only AND joins conditions; OR is not parsed and raises a syntax error.
        while (Kw("AND")) { P++; var b = Not(run); a = a == false || b == false ? false : a == null || b == null ? null : (bool?)true; }
        return a;
    }
    bool? Not(bool run)
    {
        if (Kw("NOT")) { P++; return !Not(run); }
        if (Kw("EXISTS")) { P++; return Exists(run); }
        if (Op("(") && T[P + 1].K == 'i' && (Engine.Eq(T[P + 1].S, "EXISTS") || Engine.Eq(T[P + 1].S, "NOT"))) { P++; var v = Cond(run); Need(")"); return v; }
        object a = Expr(run);
        if (Kw("IS")) { P++; bool not = Kw("NOT"); if (not) P++; Need("NULL"); return (a == null) != not; }
        string op = Cur.S;
        if (Cur.K != 'o' || !new[] { "=", "<", ">", "<=", ">=", "<>", "!=" }.Contains(op)) throw Syntax();
        P++;
        object b = Expr(run);
        int? c = run ? Engine.Cmp(a, b) : 0;
        if (c == null) return null;
        return op == "=" ? c == 0 : op == "<" ? c < 0 : op == ">" ? c > 0 : op == "<=" ? c <= 0 : op == ">=" ? c >= 0 : c != 0;
    }

    bool? Exists(bool run) // EXISTS (SELECT anything FROM name [WHERE cond])
    {
        Need("("); Need("SELECT");
        while (!Kw("FROM")) { if (Cur.K == '\0') throw Syntax(); P++; }
        P++;
        var n = Name();
        bool found = Where(run ? Source(n) : new List<Dictionary<string, object>>(), run, true).Count > 0;
        Need(")");
        return found;
    }

    /// <summary>A table's rows, or the catalog views the guards read (sysdatabases, sys.objects).</summary>
    List<Dictionary<string, object>> Source(List<string> n)
    {
        string last = Last(n).ToLowerInvariant(), schema = Last(n, 2).ToLowerInvariant();
        Dictionary<string, object> R(string name, string type) { var r = Engine.NewRow(); r["name"] = name; r["type"] = type; return r; }
        // These catalog rows carry only name and type, and type is null for databases, so any
        // other column raises error 207. The real catalog views have many more columns.
        if (last == "sysdatabases" || (schema == "sys" && last == "databases")) return E.Dbs.Values.Select(d => R(d.Name, null)).ToList();
        // The sysobjects and sys.objects rows list only user tables ("U") and procedures ("P"),
        // not system objects or constraints.
        if (last != "sysobjects" && !(schema == "sys" && last == "objects")) return Tbl(n).Rows.ToList();
        var db = DbOf(n);
        return db.Tables.Keys.Select(k => R(k, "U")).Concat(db.Procs.Keys.Select(k => R(k, "P"))).ToList();
    }

    Table Tbl(List<string> n) => DbOf(n).Tables.TryGetValue(Last(n), out var t) ? t
        : throw Engine.Err(208, 16, 1, $"Invalid object name '{string.Join(".", n)}'.");

    /// <summary>Optional WHERE: evaluates the condition on each row (re-reading its tokens), then steps past it.</summary>
    List<Dictionary<string, object>> Where(List<Dictionary<string, object>> rows, bool run, bool first = false)
    {
        if (!Kw("WHERE")) return rows;
        int start = ++P; var hit = new List<Dictionary<string, object>>(); var saved = Row;
        try { foreach (var r in rows) { P = start; Row = r; if (Cond(run) == true) { hit.Add(r); if (first) break; } } }
        finally { Row = saved; }
        P = start; Cond(false);
        return hit;
    }

    object Expr(bool run)
    {
        object a = Unary(run);
        while (Op("+") || Op("-")) { bool plus = Op("+"); P++; object b = Unary(run); if (run) a = Engine.Arith(a, b, plus); }
        return a;
    }

    object Unary(bool run)
    {
        var t = Cur;
        if (Op("-")) { P++; object v = Unary(run); return run ? Engine.Arith(0, v, false) : null; }
        if (t.K == 's') { P++; return t.S; }
        if (t.K == 'n') return Int();
        if (t.K == 'v')
        {
            P++;
            return !run ? null : Vars != null && Vars.TryGetValue(t.S, out var v) ? v : throw Engine.Err(137, 15, 2, $"Must declare the scalar variable \"{t.S}\".");
        }
        if (Op("(")) { P++; var v = Expr(run); Need(")"); return v; }
        if (Kw("NULL")) { P++; return null; }
        if (t.K == 'i' && Reserved.Contains(t.S)) throw Syntax();
        if (t.K == 'i' && T[P + 1].K == 'o' && T[P + 1].S == "(") return Func(run);
        var col = Last(Name());
        return !run ? null : Row != null && Row.TryGetValue(col, out var x) ? x : throw Engine.Err(207, 16, 1, $"Invalid column name '{col}'.");
    }

    object Func(bool run) // GETDATE(), DATEADD(part, n, date), OBJECT_ID(name [, type])
    {
        string f = Cur.S.ToUpperInvariant(); P += 2;
        // The value keeps full .NET precision; SQL Server's datetime rounds to steps of about
        // 1/300 second.
        if (f == "GETDATE") { Need(")"); return DateTime.Now; }
        if (f == "DATEADD")
        {
            string part = Ident().ToLowerInvariant(); Need(",");
            object n = Expr(run); Need(","); object d = Expr(run); Need(")");
            if (!run || n == null || d == null) return null;
            int k = Engine.ToInt(n); var dt = Engine.ToDate(d);
            switch (part)
            {
                // Only day, hour, minute and second are recognised; year, month, week and the
                // other SQL Server date parts raise error 155 here.
                case "day": case "dd": case "d": return dt.AddDays(k);
                case "hour": case "hh": return dt.AddHours(k);
                case "minute": case "mi": case "n": return dt.AddMinutes(k);
                case "second": case "ss": case "s": return dt.AddSeconds(k);
            }
            throw Engine.Err(155, 15, 1, $"'{part}' is not a recognized dateadd option.");
        }
        if (f == "OBJECT_ID")
        {
            object n = Expr(run), ty = Comma() ? Expr(run) : null;
            Need(")");
            if (!run || n == null) return null;
            var parts = new Exec(E, S, Engine.Lex(Engine.ToStr(n))) { Ctx = Ctx }.Name();
            E.Dbs.TryGetValue(Last(parts, 3) != "" ? Last(parts, 3) : Db.Name, out var d);
            string name = Last(parts), type = ty == null ? "" : Engine.ToStr(ty).Trim().ToUpperInvariant();
            bool ok = d != null && (type != "P" && d.Tables.ContainsKey(name) || type != "U" && d.Procs.ContainsKey(name));
            // The id is computed from a hash of the lower-cased database and object name, not read
            // from a catalog. .NET Core randomises string hashes per process, so the same object
            // can get a different id after a restart.
            return ok ? (object)(((d.Name + "." + name).ToLowerInvariant().GetHashCode() & 0x7ffffff) + 1) : null;
        }
        throw Engine.Err(195, 15, 10, $"'{f}' is not a recognized built-in function name.");
    }

    // ---- statements
    object Store(Table t, Column c, object v, string verb)
    {
        v = Engine.ToType(v, c.Type);
        if (v == null && !c.Nullable)
            throw Engine.Err(515, 16, 2, $"Cannot insert the value NULL into column '{c.Name}', table '{t.Full}'; column does not allow nulls. {verb} fails.");
        return v is string s && c.Length > 0 && s.Length > c.Length ? throw Engine.Err(8152, 16, 14, "String or binary data would be truncated.") : v;
    }

    void Insert(bool run) // INSERT [INTO] name [(cols)] VALUES (exprs)
    {
        P++; if (Kw("INTO")) P++;
        var n = Name(); var cols = new List<string>(); var vals = new List<object>();
        if (Op("(")) { P++; do cols.Add(Ident()); while (Comma()); Need(")"); }
        Need("VALUES"); Need("(");
        do vals.Add(Expr(run)); while (Comma());
        Need(")");
        if (!run) return;
        var t = Tbl(n);
        foreach (var x in cols) if (t.Col(x) == null) throw Engine.Err(207, 16, 1, $"Invalid column name '{x}'.");
        if (cols.Count == 0) cols = t.Cols.Where(c => c.Seed == null).Select(c => c.Name).ToList();
        if (cols.Count != vals.Count) throw Engine.Err(110, 15, 1, "The number of values in the VALUES clause must match the number of columns specified in the INSERT statement.");
        var row = Engine.NewRow();
        foreach (var c in t.Cols)
        {
            int i = cols.FindIndex(x => Engine.Eq(x, c.Name));
            if (c.Seed != null && i >= 0) throw Engine.Err(544, 16, 1, $"Cannot insert explicit value for identity column in table '{t.Name}' when IDENTITY_INSERT is set to OFF.");
            row[c.Name] = c.Seed != null ? t.Next : Store(t, c, i < 0 ? null : vals[i], "INSERT");
        }
        t.Next += t.Cols.FirstOrDefault(c => c.Seed != null)?.Step ?? 0;
        t.Rows.Add(row);
        E.Print("INSERT", t, row);
    }

    void Update(bool run) // UPDATE name SET col = | += | -= expr, ... [WHERE cond]
    {
        P++; var n = Name(); Need("SET");
        int set = P; Assignments(false, null);
        var t = run ? Tbl(n) : null;
        var rows = Where(run ? t.Rows.ToList() : new List<Dictionary<string, object>>(), run);
        int end = P; var saved = Row;
        var changes = new List<List<(Column, object)>>();
        try { foreach (var r in rows) { P = set; Row = r; changes.Add(Assignments(true, t)); } } finally { Row = saved; }
        for (int i = 0; i < rows.Count; i++)
        {
            foreach (var (c, v) in changes[i]) rows[i][c.Name] = v;
            E.Print("UPDATE", t, rows[i]);
        }
        P = end;
    }

    List<(Column, object)> Assignments(bool run, Table t)
    {
        var ch = new List<(Column, object)>();
        do
        {
            string col = Last(Name()), op = Cur.S;
            if (Cur.K != 'o' || (op != "=" && op != "+=" && op != "-=")) throw Syntax();
            P++;
            object v = Expr(run);
            if (!run) continue;
            var c = t.Col(col) ?? throw Engine.Err(207, 16, 1, $"Invalid column name '{col}'.");
            if (op != "=") v = Engine.Arith(Row[c.Name], v, op == "+=");
            ch.Add((c, Store(t, c, v, "UPDATE")));
        } while (Comma());
        return ch;
    }

    void Delete(bool run) // DELETE [FROM] name [WHERE cond]
    {
        P++; if (Kw("FROM")) P++;
        var n = Name();
        var t = run ? Tbl(n) : null;
        foreach (var r in Where(run ? t.Rows.ToList() : new List<Dictionary<string, object>>(), run)) { t.Rows.Remove(r); E.Print("DELETE", t, r); }
    }

    Column ColumnDef(string name = null) // [name] type[(n[,m])]
    {
        var c = new Column { Name = name ?? Ident(), Type = Ident() };
        if (c.Type.IndexOf("char", StringComparison.OrdinalIgnoreCase) >= 0) c.Length = 1;
        if (Op("(")) { P++; if (Kw("MAX")) { P++; c.Length = 0; } else c.Length = Int(); if (Comma()) Int(); Need(")"); }
        return c;
    }

    static void Unique(Database d, string name)
    {
        if (d.Tables.ContainsKey(name) || d.Procs.ContainsKey(name)) throw Engine.Err(2714, 16, 6, $"There is already an object named '{name}' in the database.");
    }

    void CreateTable(bool run)
    {
        var n = Name(); Need("(");
        var cols = new List<Column>();
        do
        {
            if (Kw("PRIMARY"))
            {   // a table constraint: skipped up to the next ',' or ')' outside parentheses
                for (int depth = 0; !(depth == 0 && (Op(",") || Op(")"))); P++)
                    depth += Cur.K == '\0' ? throw Syntax() : Op("(") ? 1 : Op(")") ? -1 : 0;
                continue;
            }
            var c = ColumnDef(); // then IDENTITY(s,i), [NOT] NULL, PRIMARY KEY
            while (!Op(",") && !Op(")"))
            {
                if (Kw("IDENTITY")) { P++; c.Seed = 1; c.Nullable = false; if (Op("(")) { P++; c.Seed = Int(); Need(","); c.Step = Int(); Need(")"); } }
                else if (Kw("NOT")) { P++; Need("NULL"); c.Nullable = false; }
                else if (Kw("NULL")) P++;
                else { Need("PRIMARY"); Need("KEY"); c.Nullable = false; if (Kw("CLUSTERED") || Kw("NONCLUSTERED")) P++; }
            }
            cols.Add(c);
        } while (Comma());
        Need(")");
        if (Kw("ON")) { P++; Ident(); }
        if (!run) return;
        var d = DbOf(n); string name = Last(n);
        Unique(d, name);
        var t = d.Tables[name] = new Table { Db = d.Name, Name = name, Cols = cols, Next = cols.FirstOrDefault(c => c.Seed != null)?.Seed ?? 0 };
        E.Log?.Invoke($"[SqlServerStandIn] CREATE TABLE {t.Full} (" + string.Join(", ", cols.Select(c => c.Name + " " + c.Type + (c.Length > 0 ? $"({c.Length})" : ""))) + ")");
    }

    /// <summary>CREATE PROC[EDURE] name @p type[(n)], ... AS body: checks the body's syntax and keeps the text.</summary>
    void CreateProc(string text)
    {
        P += 2;
        var n = Name();
        var proc = new Proc { Name = Last(n), Text = text, Toks = T };
        while (Cur.K == 'v')
        {
            // A parameter default such as "@p int = 5" is not parsed and causes a syntax error, so
            // Call requires every parameter to be supplied.
            proc.Params.Add(ColumnDef(T[P++].S));
            if (!Comma()) break;
        }
        Need("AS");
        proc.Body = P;
        while (Cur.K != '\0') Stmt(false);
        // The procedure is always created in the session's database and any database prefix in its
        // name is ignored. SQL Server rejects a database prefix in CREATE PROCEDURE.
        var d = Db;
        Unique(d, proc.Name);
        d.Procs[proc.Name] = proc;
        E.Log?.Invoke($"[SqlServerStandIn] CREATE PROCEDURE {d.Name}.dbo.{proc.Name} (" + string.Join(", ", proc.Params.Select(p => p.Name + " " + p.Type + (p.Length > 0 ? $"({p.Length})" : ""))) + ")");
    }
}
