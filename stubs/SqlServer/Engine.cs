// Stands in for SQL Server: a small TDS server for this project's SetDatabase. This file is the
// SQL side: in-memory databases, tables and stored procedures, and an interpreter for the few
// statement shapes SetDatabase sends (USE, CREATE DATABASE/TABLE/PROCEDURE, DROP PROC, IF with
// EXISTS/OBJECT_ID guards, BEGIN..END, SET NOCOUNT, INSERT, UPDATE, DELETE). Not a SQL engine.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SqlServerStandIn
{
    /// <summary>An error as SQL Server reports it; sent to the client as a TDS ERROR token.</summary>
    public sealed class SqlServerError : Exception
    {
        public readonly int Number, Class, State;
        public string Proc;
        public int Line = 1;
        public SqlServerError(int number, int cls, int state, string message) : base(message)
        { Number = number; Class = cls; State = state; }
    }

    sealed class Column { public string Name, Type; public int Length; public bool Nullable = true; public long? Seed; public long Step = 1; }
    sealed class Table
    {
        public string Db, Name; public long Next;
        public List<Column> Cols = new List<Column>();
        public List<Dictionary<string, object>> Rows = new List<Dictionary<string, object>>();
        public string Full => Db + ".dbo." + Name;
        public Column Col(string n) => Cols.FirstOrDefault(c => Engine.Eq(c.Name, n));
    }
    sealed class Param { public string Name, Type; public int Len; public bool HasDefault; public object Default; }
    sealed class Proc { public string Name, Text; public List<Tok> Toks; public int Body; public List<Param> Params = new List<Param>(); }
    sealed class Database
    {
        public string Name;
        public Dictionary<string, Table> Tables = new Dictionary<string, Table>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, Proc> Procs = new Dictionary<string, Proc>(StringComparer.OrdinalIgnoreCase);
    }
    sealed class Var { public string Type; public int Len; public object Value; }
    struct Tok { public char K; public string S; public int Line; } // K: i word, b [quoted], v @var, n number, s 'string', o operator, \0 end
    sealed class Session { public string Db, LoginDb; public bool NoCount; public int PacketSize = 4096; public TokenWriter Out; }

    sealed class Engine
    {
        internal readonly Dictionary<string, Database> Dbs = new Dictionary<string, Database>(StringComparer.OrdinalIgnoreCase);
        internal Action<string> Log = Console.WriteLine;

        internal Engine() { foreach (var n in new[] { "master", "tempdb", "model", "msdb" }) Dbs[n] = new Database { Name = n }; }

        internal static bool Eq(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        internal static SqlServerError Err(int n, int cls, int st, string msg) => new SqlServerError(n, cls, st, msg);
        internal static Dictionary<string, object> NewRow() => new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        internal static T Last<T>(IList<T> l, int k = 1) => l[l.Count - k];

        internal Database Need(string db) => Dbs.TryGetValue(db, out var d) ? d
            : throw Err(911, 16, 1, $"Database '{db}' does not exist. Make sure that the name is entered correctly.");

        internal void Print(string verb, Table t, Dictionary<string, object> r) =>
            Log?.Invoke($"[SqlServerStandIn] {verb} {t.Full}: " + string.Join(", ", t.Cols.Select(c => c.Name + "=" + Show(r[c.Name]))));

        static string Show(object v) => v == null ? "NULL" : v is string s ? "'" + s + "'"
            : v is DateTime d ? d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) : Convert.ToString(v, CultureInfo.InvariantCulture);

        /// <summary>Runs a SQL batch (the text of SqlCommand with CommandType.Text).</summary>
        internal void Batch(Session s, string sql) => new Exec(this, s, Lex(sql)).RunBatch(sql);

        /// <summary>Runs a stored procedure called by RPC; a null argument name binds by position.</summary>
        internal void Call(Session s, string name, List<(string Name, object Value, bool Default)> args)
        {
            var n = new Exec(this, s, Lex(name)).Name();
            var d = n.Count >= 3 && n[n.Count - 3] != "" ? Need(n[n.Count - 3]) : Need(s.Db);
            if (!d.Procs.TryGetValue(Last(n), out var p)) throw Err(2812, 16, 62, $"Could not find stored procedure '{name}'.");
            var vars = new Dictionary<string, Var>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < args.Count; i++)
            {
                var a = args[i];
                var pp = string.IsNullOrEmpty(a.Name) ? (i < p.Params.Count ? p.Params[i] : null)
                    : p.Params.FirstOrDefault(x => Eq(x.Name, a.Name.StartsWith("@") ? a.Name : "@" + a.Name));
                if (pp == null) throw string.IsNullOrEmpty(a.Name) ? Err(8144, 16, 2, $"Procedure or function {p.Name} has too many arguments specified.")
                    : Err(8145, 16, 2, $"{a.Name} is not a parameter for procedure {p.Name}.");
                if (!a.Default) vars[pp.Name] = new Var { Type = pp.Type, Len = pp.Len, Value = ParamValue(a.Value, pp) };
            }
            foreach (var pp in p.Params.Where(x => !vars.ContainsKey(x.Name)))
                vars[pp.Name] = pp.HasDefault ? new Var { Type = pp.Type, Len = pp.Len, Value = ParamValue(pp.Default, pp) }
                    : throw Err(201, 16, 4, $"Procedure or function '{p.Name}' expects parameter '{pp.Name}', which was not supplied.");
            bool nocount = s.NoCount;
            try { new Exec(this, s, p.Toks) { P = p.Body, Ctx = d, Vars = vars, ProcName = p.Name }.Run(true); }
            finally { s.NoCount = nocount; }
        }

        static object ParamValue(object v, Param p)
        {
            try { v = ToType(v, p.Type); }
            catch (SqlServerError) { throw Err(8114, 16, 5, $"Error converting data type {(v is string ? "varchar" : v is DateTime ? "datetime" : "int")} to {p.Type.ToLowerInvariant()}."); }
            return v is string s && p.Len > 0 && s.Length > p.Len ? s.Substring(0, p.Len) : v;
        }

        // ---- values and conversions (types: string = varchar, int, long, DateTime; null = NULL)
        static readonly string[] DateFormats = { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm:ss.FFF", "yyyy-MM-dd HH:mm", "yyyy-MM-dd",
            "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ss.FFF", "yyyyMMdd", "yyyyMMdd HH:mm:ss", "yyyyMMdd HH:mm:ss.FFF", "yyyy/MM/dd HH:mm:ss", "yyyy/MM/dd" };

        internal static object ToType(object v, string type)
        {
            if (v == null) return null;
            switch (type.ToLowerInvariant())
            {
                case "int": case "smallint": case "tinyint": case "bit": return ToInt(v);
                case "bigint": return v is long l ? l : ToInt(v);
                case "datetime": case "datetime2": case "smalldatetime": case "date": return ToDate(v);
                case "varchar": case "nvarchar": case "char": case "nchar": return ToStr(v);
                default: return v;
            }
        }

        internal static int ToInt(object v)
        {
            switch (v)
            {
                case int i: return i;
                case long l: try { return checked((int)l); } catch (OverflowException) { throw Overflow(); }
                case string s:
                    if (s.Trim().Length == 0) return 0;
                    if (int.TryParse(s.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int r)) return r;
                    throw Err(245, 16, 1, $"Conversion failed when converting the varchar value '{s}' to data type int.");
                default: throw Err(257, 16, 3, "Implicit conversion from data type datetime to int is not allowed. Use the CONVERT function to run this query.");
            }
        }

        internal static DateTime ToDate(object v)
        {
            switch (v)
            {
                case DateTime d: return d;
                case int i: return new DateTime(1900, 1, 1).AddDays(i);
                case string s:
                    if (s.Trim().Length == 0) return new DateTime(1900, 1, 1);
                    if (!DateTime.TryParseExact(s.Trim(), DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var r))
                        throw Err(241, 16, 1, "Conversion failed when converting date and/or time from character string.");
                    if (r.Year < 1753) throw Err(242, 16, 3, "The conversion of a varchar data type to a datetime data type resulted in an out-of-range value.");
                    return r;
                default: throw Err(257, 16, 3, "Implicit conversion to datetime is not allowed.");
            }
        }

        internal static string ToStr(object v) => v is DateTime d ? d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
            : Convert.ToString(v, CultureInfo.InvariantCulture);

        internal static SqlServerError Overflow() => Err(8115, 16, 2, "Arithmetic overflow error converting expression to data type int.");

        /// <summary>Compares as SQL Server does: datetime before int before varchar (case- and trailing-space-insensitive).</summary>
        internal static int? Cmp(object a, object b)
        {
            if (a == null || b == null) return null;
            if (a is DateTime || b is DateTime) return ToDate(a).CompareTo(ToDate(b));
            if (!(a is string) || !(b is string)) return (a is long || b is long)
                ? Convert.ToInt64(a is string ? (object)ToInt(a) : a).CompareTo(Convert.ToInt64(b is string ? (object)ToInt(b) : b))
                : ToInt(a).CompareTo(ToInt(b));
            return string.Compare(((string)a).TrimEnd(' '), ((string)b).TrimEnd(' '), StringComparison.OrdinalIgnoreCase);
        }

        internal static object Arith(object a, object b, bool plus)
        {
            if (a == null || b == null) return null;
            if (plus && a is string sa && b is string sb) return sa + sb;
            if (a is DateTime || b is DateTime) return a is DateTime d ? d.AddDays(plus ? ToInt(b) : -ToInt(b)) : ToDate(b).AddDays(ToInt(a));
            try { return checked(plus ? ToInt(a) + ToInt(b) : ToInt(a) - ToInt(b)); } catch (OverflowException) { throw Overflow(); }
        }

        // ---- lexer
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
                if (c == '/' && At(i + 1) == '*')
                {
                    int e = s.IndexOf("*/", i + 2, StringComparison.Ordinal); e = e < 0 ? s.Length : e + 2;
                    line += s.Substring(i, e - i).Count(x => x == '\n'); i = e; continue;
                }
                if (c == '[' || c == '"' || c == '\'' || ((c == 'N' || c == 'n') && At(i + 1) == '\''))
                {
                    char close = c == '[' ? ']' : c == '"' ? '"' : '\'';
                    if (close == '\'' && c != '\'') i++;
                    var sb = new System.Text.StringBuilder(); i++;
                    while (true)
                    {
                        if (i >= s.Length) throw Err(105, 15, 1, $"Unclosed quotation mark after the character string '{sb}'.");
                        if (s[i] == close) { if (At(i + 1) == close) { sb.Append(close); i += 2; continue; } i++; break; }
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
                if (two == "+=" || two == "-=" || two == "<=" || two == ">=" || two == "<>" || two == "!=") { Add('o', two); i += 2; continue; }
                Add('o', c.ToString()); i++;
            }
            Add('\0', "");
            return r;
        }
    }

    /// <summary>Parses and runs statements over a token list. With run=false it only parses (syntax check, skipped branches).</summary>
    sealed class Exec
    {
        readonly Engine E; readonly Session S; readonly List<Tok> T;
        internal int P; internal Database Ctx; internal Dictionary<string, Var> Vars; internal string ProcName;
        Dictionary<string, object> Row;
        static readonly HashSet<string> Reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "BEGIN", "END", "IF", "ELSE", "WHERE", "SET", "FROM", "SELECT", "INSERT", "UPDATE", "DELETE", "AND", "OR", "NOT", "VALUES", "AS", "IS", "EXISTS", "CREATE", "DROP", "USE" };

        internal Exec(Engine e, Session s, List<Tok> t) { E = e; S = s; T = t; }

        Tok Cur => T[P];
        Database Db => Ctx ?? E.Need(S.Db);
        bool Kw(string k) => Cur.K == 'i' && Engine.Eq(Cur.S, k);
        bool Op(string o) => Cur.K == 'o' && Cur.S == o;
        bool Comma() { if (!Op(",")) return false; P++; return true; }
        void Need(string k) { if (Kw(k) || Op(k)) P++; else throw Syntax(); }
        SqlServerError Syntax()
        {
            var t = Cur.K == '\0' && P > 0 ? T[P - 1] : Cur;
            return Engine.Err(102, 15, 1, t.K == 'i' && Reserved.Contains(t.S) ? $"Incorrect syntax near the keyword '{t.S}'." : $"Incorrect syntax near '{t.S}'.");
        }
        string Ident() { if (Cur.K != 'i' && Cur.K != 'b') throw Syntax(); return T[P++].S; }
        int Int() { int sign = 1; if (Op("-")) { sign = -1; P++; } if (Cur.K != 'n' || !int.TryParse(Cur.S, out int n)) throw Syntax(); P++; return sign * n; }

        internal List<string> Name()
        {
            var parts = new List<string> { Ident() };
            while (Op(".")) { P++; if (Op(".")) parts.Add(""); else parts.Add(Ident()); }
            return parts;
        }

        internal void Run(bool run)
        {
            try { while (Cur.K != '\0') Stmt(run); }
            catch (SqlServerError e) when (e.Proc == null) { e.Proc = ProcName ?? ""; e.Line = Cur.Line; throw; }
        }

        internal void RunBatch(string text)
        {
            if (Kw("CREATE") && (T[P + 1].S.Equals("PROC", StringComparison.OrdinalIgnoreCase) || T[P + 1].S.Equals("PROCEDURE", StringComparison.OrdinalIgnoreCase)))
            {
                try { CreateProc(text); } catch (SqlServerError e) when (e.Proc == null) { e.Proc = ""; e.Line = Cur.Line; throw; }
                return;
            }
            Run(false); P = 0; Run(true); // a batch is parsed whole before it runs
        }

        void Stmt(bool run)
        {
            if (Op(";")) { P++; return; }
            if (Cur.K != 'i') throw Syntax();
            switch (Cur.S.ToUpperInvariant())
            {
                case "BEGIN":
                    P++;
                    while (!Kw("END")) { if (Cur.K == '\0') throw Syntax(); Stmt(run); }
                    P++; return;
                case "IF":
                    {
                        P++; bool yes = Cond(run) == true && run;
                        Stmt(yes);
                        if (Kw("ELSE")) { P++; Stmt(run && !yes); }
                        return;
                    }
                case "SET":
                    {
                        P++; Need("NOCOUNT"); bool on = Kw("ON");
                        if (!on && !Kw("OFF")) throw Syntax();
                        P++; if (run) S.NoCount = on; return;
                    }
                case "USE":
                    {
                        P++; string db = Ident();
                        if (run) { var d = E.Need(db); if (d.Name != S.Db) { S.Out?.Env(1, d.Name, S.Db); S.Db = d.Name; } }
                        return;
                    }
                case "CREATE":
                    P++;
                    if (Kw("DATABASE"))
                    {
                        P++; string n = Ident();
                        if (!run) return;
                        if (E.Dbs.ContainsKey(n)) throw Engine.Err(1801, 16, 3, $"Database '{n}' already exists. Choose a different database name.");
                        E.Dbs[n] = new Database { Name = n }; E.Log?.Invoke($"[SqlServerStandIn] CREATE DATABASE {n}");
                        return;
                    }
                    if (Kw("TABLE")) { P++; CreateTable(run); return; }
                    if (Kw("PROC") || Kw("PROCEDURE")) throw Engine.Err(111, 15, 1, "'CREATE/ALTER PROCEDURE' must be the first statement in a query batch.");
                    throw Syntax();
                case "DROP":
                    P++;
                    if (!Kw("PROC") && !Kw("PROCEDURE")) throw Syntax();
                    P++;
                    do
                    {
                        var n = Name(); if (!run) continue;
                        var d = n.Count >= 3 ? E.Need(n[n.Count - 3]) : Db;
                        if (!d.Procs.Remove(Engine.Last(n))) throw Engine.Err(3701, 11, 5, $"Cannot drop the procedure '{string.Join(".", n)}', because it does not exist or you do not have permission.");
                        E.Log?.Invoke($"[SqlServerStandIn] DROP PROCEDURE {d.Name}.dbo.{Engine.Last(n)}");
                    } while (Comma());
                    return;
                case "INSERT": Insert(run); return;
                case "UPDATE": Update(run); return;
                case "DELETE": Delete(run); return;
            }
            throw Syntax();
        }

        // ---- conditions (three-valued: null = UNKNOWN)
        bool? Cond(bool run)
        {
            var a = And(run);
            while (Kw("OR")) { P++; var b = And(run); a = a == true || b == true ? true : a == false && b == false ? false : (bool?)null; }
            return a;
        }
        bool? And(bool run)
        {
            var a = Not(run);
            while (Kw("AND")) { P++; var b = Not(run); a = a == false || b == false ? false : a == true && b == true ? true : (bool?)null; }
            return a;
        }
        bool? Not(bool run)
        {
            if (Kw("NOT")) { P++; return !Not(run); }
            if (Kw("EXISTS")) { P++; return Exists(run); }
            var nx = T[P + 1];
            if (Op("(") && nx.K == 'i' && (Engine.Eq(nx.S, "EXISTS") || Engine.Eq(nx.S, "NOT"))) { P++; var v = Cond(run); Need(")"); return v; }
            object a = Expr(run);
            if (Kw("IS")) { P++; bool not = Kw("NOT"); if (not) P++; Need("NULL"); return (a == null) != not; }
            string op = Cur.S;
            if (Cur.K != 'o' || Array.IndexOf(new[] { "=", "<", ">", "<=", ">=", "<>", "!=" }, op) < 0) throw Syntax();
            P++;
            object b = Expr(run);
            if (!run) return false;
            int? c = Engine.Cmp(a, b);
            if (c == null) return null;
            switch (op) { case "=": return c == 0; case "<": return c < 0; case ">": return c > 0; case "<=": return c <= 0; case ">=": return c >= 0; default: return c != 0; }
        }

        bool? Exists(bool run)
        {
            Need("("); Need("SELECT");
            while (!Kw("FROM")) { if (Cur.K == '\0') throw Syntax(); P++; }
            P++;
            var n = Name();
            bool found = Where(run ? Source(n) : new List<Dictionary<string, object>>(), run, true).Count > 0;
            Need(")");
            return found;
        }

        /// <summary>The rows of a table, or of the catalog views the guards read (sysdatabases, sys.objects).</summary>
        List<Dictionary<string, object>> Source(List<string> n)
        {
            string last = Engine.Last(n).ToLowerInvariant(), schema = n.Count >= 2 ? n[n.Count - 2].ToLowerInvariant() : "";
            Dictionary<string, object> R(string name, string type) { var r = Engine.NewRow(); r["name"] = name; r["type"] = type; return r; }
            if (last == "sysdatabases" || (schema == "sys" && last == "databases")) return E.Dbs.Values.Select(d => R(d.Name, null)).ToList();
            if (last == "sysobjects" || (schema == "sys" && last == "objects"))
            {
                var d = n.Count >= 3 && n[n.Count - 3] != "" ? E.Need(n[n.Count - 3]) : Db;
                return d.Tables.Keys.Select(k => R(k, "U ")).Concat(d.Procs.Keys.Select(k => R(k, "P "))).ToList();
            }
            return Tbl(n).Rows.ToList();
        }

        Table Tbl(List<string> n)
        {
            var d = n.Count >= 3 && n[n.Count - 3] != "" ? E.Need(n[n.Count - 3]) : Db;
            return d.Tables.TryGetValue(Engine.Last(n), out var t) ? t : throw Engine.Err(208, 16, 1, $"Invalid object name '{string.Join(".", n)}'.");
        }

        /// <summary>Optional WHERE: evaluates the condition once per row (re-reading its tokens), then skips past it.</summary>
        List<Dictionary<string, object>> Where(List<Dictionary<string, object>> rows, bool run, bool first = false)
        {
            if (!Kw("WHERE")) return rows;
            P++;
            int start = P; var hit = new List<Dictionary<string, object>>(); var saved = Row;
            try
            {
                foreach (var r in rows) { P = start; Row = r; if (Cond(run) == true) { hit.Add(r); if (first) break; } }
            }
            finally { Row = saved; }
            P = start; Cond(false);
            return hit;
        }

        // ---- expressions
        object Expr(bool run)
        {
            object a = Unary(run);
            while (Op("+") || Op("-")) { bool plus = Op("+"); P++; object b = Unary(run); if (run) a = Engine.Arith(a, b, plus); }
            return a;
        }
        object Unary(bool run)
        {
            if (Op("-")) { P++; object v = Unary(run); return run ? Engine.Arith(0, v, false) : null; }
            if (Op("+")) { P++; return Unary(run); }
            var t = Cur;
            if (t.K == 's') { P++; return t.S; }
            if (t.K == 'n') { if (!int.TryParse(t.S, out int n)) throw Syntax(); P++; return n; }
            if (t.K == 'v')
            {
                P++; if (!run) return null;
                return Vars != null && Vars.TryGetValue(t.S, out var v) ? v.Value : throw Engine.Err(137, 15, 2, $"Must declare the scalar variable \"{t.S}\".");
            }
            if (Op("(")) { P++; var v = Expr(run); Need(")"); return v; }
            if (Kw("NULL")) { P++; return null; }
            if (t.K == 'i' && Reserved.Contains(t.S)) throw Syntax();
            if (t.K == 'i' && T[P + 1].K == 'o' && T[P + 1].S == "(") return Func(run);
            var col = Engine.Last(Name());
            if (!run) return null;
            return Row != null && Row.TryGetValue(col, out var x) ? x : throw Engine.Err(207, 16, 1, $"Invalid column name '{col}'.");
        }

        object Func(bool run)
        {
            string f = Cur.S.ToUpperInvariant(); P += 2;
            switch (f)
            {
                case "GETDATE": Need(")"); return DateTime.Now;
                case "DATEADD":
                    {
                        string part = Ident().ToLowerInvariant(); Need(",");
                        object n = Expr(run); Need(","); object d = Expr(run); Need(")");
                        if (!run || n == null || d == null) return null;
                        int k = Engine.ToInt(n); var dt = Engine.ToDate(d);
                        switch (part)
                        {
                            case "day": case "dd": case "d": return dt.AddDays(k);
                            case "hour": case "hh": return dt.AddHours(k);
                            case "minute": case "mi": case "n": return dt.AddMinutes(k);
                            case "second": case "ss": case "s": return dt.AddSeconds(k);
                            case "month": case "mm": case "m": return dt.AddMonths(k);
                            case "year": case "yy": case "yyyy": return dt.AddYears(k);
                        }
                        throw Engine.Err(155, 15, 1, $"'{part}' is not a recognized dateadd option.");
                    }
                case "OBJECT_ID":
                    {
                        object n = Expr(run), ty = null;
                        if (Comma()) ty = Expr(run);
                        Need(")");
                        if (!run || n == null) return null;
                        var parts = new Exec(E, S, Engine.Lex(Engine.ToStr(n))).Name();
                        var d = parts.Count >= 3 ? (E.Dbs.TryGetValue(parts[parts.Count - 3], out var x) ? x : null) : Db;
                        string name = Engine.Last(parts), type = ty == null ? null : Engine.ToStr(ty).Trim().ToUpperInvariant();
                        bool ok = d != null && ((type == null || type == "U") && d.Tables.ContainsKey(name) || (type == null || type == "P") && d.Procs.ContainsKey(name));
                        return ok ? (object)((d.Name + "." + name).ToLowerInvariant().Aggregate(17, (h, ch) => unchecked(h * 31 + ch)) & 0x7fffffff) : null;
                    }
            }
            throw Engine.Err(195, 15, 10, $"'{f}' is not a recognized built-in function name.");
        }

        // ---- statements
        object Store(Table t, Column c, object v, string verb)
        {
            v = Engine.ToType(v, c.Type);
            if (v == null && !c.Nullable)
                throw Engine.Err(515, 16, 2, $"Cannot insert the value NULL into column '{c.Name}', table '{t.Full}'; column does not allow nulls. {verb} fails.");
            if (v is string s && c.Length > 0 && s.Length > c.Length) throw Engine.Err(8152, 16, 14, "String or binary data would be truncated.");
            return v;
        }

        void Insert(bool run)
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
            if (cols.Count != vals.Count) throw cols.Count > vals.Count
                ? Engine.Err(109, 15, 1, "There are more columns in the INSERT statement than values specified in the VALUES clause. The number of values in the VALUES clause must match the number of columns specified in the INSERT statement.")
                : Engine.Err(110, 15, 1, "There are fewer columns in the INSERT statement than values specified in the VALUES clause. The number of values in the VALUES clause must match the number of columns specified in the INSERT statement.");
            var row = Engine.NewRow();
            foreach (var c in t.Cols)
            {
                int i = cols.FindIndex(x => Engine.Eq(x, c.Name));
                if (c.Seed == null) { row[c.Name] = Store(t, c, i < 0 ? null : vals[i], "INSERT"); continue; }
                if (i >= 0) throw Engine.Err(544, 16, 1, $"Cannot insert explicit value for identity column in table '{t.Name}' when IDENTITY_INSERT is set to OFF.");
                row[c.Name] = Engine.ToType(t.Next, c.Type);
            }
            foreach (var c in t.Cols.Where(c => c.Seed != null)) t.Next += c.Step;
            t.Rows.Add(row);
            E.Print("INSERT", t, row);
        }

        void Update(bool run)
        {
            P++; var n = Name(); Need("SET");
            int set = P; Assignments(false, null);
            var t = run ? Tbl(n) : null;
            var rows = Where(run ? t.Rows.ToList() : new List<Dictionary<string, object>>(), run);
            int end = P;
            var changes = new List<List<(Column, object)>>();
            var saved = Row;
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
                string col = Engine.Last(Name()), op = Cur.S;
                if (Cur.K != 'o' || (op != "=" && op != "+=" && op != "-=")) throw Syntax();
                P++;
                object v = Expr(run);
                if (!run) continue;
                var c = t.Col(col) ?? throw Engine.Err(207, 16, 1, $"Invalid column name '{col}'.");
                if (c.Seed != null) throw Engine.Err(8102, 16, 1, $"Cannot update identity column '{c.Name}'.");
                if (op != "=") v = Engine.Arith(Row[c.Name], v, op == "+=");
                ch.Add((c, Store(t, c, v, "UPDATE")));
            } while (Comma());
            return ch;
        }

        void Delete(bool run)
        {
            P++; if (Kw("FROM")) P++;
            var n = Name();
            var t = run ? Tbl(n) : null;
            foreach (var r in Where(run ? t.Rows.ToList() : new List<Dictionary<string, object>>(), run))
            { t.Rows.Remove(r); E.Print("DELETE", t, r); }
        }

        void CreateTable(bool run)
        {
            var n = Name(); Need("(");
            var cols = new List<Column>();
            do
            {
                if (Kw("PRIMARY") || Kw("CONSTRAINT") || Kw("UNIQUE"))
                {   // table constraint: skip to the next top-level ',' or ')'
                    for (int depth = 0; !(depth == 0 && (Op(",") || Op(")"))); P++)
                    { if (Cur.K == '\0') throw Syntax(); if (Op("(")) depth++; if (Op(")")) depth--; }
                    continue;
                }
                var c = new Column { Name = Ident(), Type = Ident() };
                if (Op("(")) { P++; if (Kw("MAX")) P++; else c.Length = Int(); if (Comma()) Int(); Need(")"); }
                while (!Op(",") && !Op(")"))
                {
                    if (Kw("IDENTITY")) { P++; c.Seed = 1; c.Nullable = false; if (Op("(")) { P++; c.Seed = Int(); Need(","); c.Step = Int(); Need(")"); } }
                    else if (Kw("NOT")) { P++; Need("NULL"); c.Nullable = false; }
                    else if (Kw("NULL")) P++;
                    else if (Kw("PRIMARY")) { P++; Need("KEY"); c.Nullable = false; if (Kw("CLUSTERED") || Kw("NONCLUSTERED")) P++; }
                    else throw Syntax();
                }
                cols.Add(c);
            } while (Comma());
            Need(")");
            if (Kw("ON")) { P++; Ident(); }
            if (!run) return;
            var d = n.Count >= 3 ? E.Need(n[n.Count - 3]) : Db;
            string name = Engine.Last(n);
            if (d.Tables.ContainsKey(name) || d.Procs.ContainsKey(name)) throw Engine.Err(2714, 16, 6, $"There is already an object named '{name}' in the database.");
            var t = new Table { Db = d.Name, Name = name, Cols = cols, Next = cols.FirstOrDefault(c => c.Seed != null)?.Seed ?? 0 };
            d.Tables[name] = t;
            E.Log?.Invoke($"[SqlServerStandIn] CREATE TABLE {t.Full} (" + string.Join(", ", cols.Select(c =>
                $"{c.Name} {c.Type}{(c.Length != 0 ? $"({c.Length})" : "")}{(c.Seed != null ? $" identity({c.Seed},{c.Step})" : "")}{(c.Nullable ? "" : " NOT NULL")}")) + ")");
        }

        /// <summary>CREATE PROC[EDURE] name @p type[(n)] [= default] [OUTPUT], ... AS body: checks the body's syntax and stores the batch text.</summary>
        void CreateProc(string text)
        {
            P += 2;
            var n = Name();
            var proc = new Proc { Name = Engine.Last(n), Text = text, Toks = T };
            bool paren = Op("("); if (paren) P++;
            while (Cur.K == 'v')
            {
                var p = new Param { Name = Cur.S }; P++;
                if (Kw("AS")) P++;
                p.Type = Ident();
                if (Op("(")) { P++; if (Kw("MAX")) P++; else p.Len = Int(); if (Comma()) Int(); Need(")"); }
                else if (p.Type.IndexOf("char", StringComparison.OrdinalIgnoreCase) >= 0) p.Len = 1;
                if (Op("=")) { P++; p.HasDefault = true; p.Default = Expr(true); }
                if (Kw("OUT") || Kw("OUTPUT") || Kw("READONLY")) P++;
                proc.Params.Add(p);
                if (!Comma()) break;
            }
            if (paren) Need(")");
            Need("AS");
            proc.Body = P;
            while (Cur.K != '\0') Stmt(false);
            var d = Db;
            if (d.Procs.ContainsKey(proc.Name) || d.Tables.ContainsKey(proc.Name))
                throw Engine.Err(2714, 16, 3, $"There is already an object named '{proc.Name}' in the database.");
            d.Procs[proc.Name] = proc;
            E.Log?.Invoke($"[SqlServerStandIn] CREATE PROCEDURE {d.Name}.dbo.{proc.Name} (" + string.Join(", ", proc.Params.Select(p => p.Name + " " + p.Type + (p.Len != 0 ? $"({p.Len})" : ""))) + ")");
        }
    }
}
