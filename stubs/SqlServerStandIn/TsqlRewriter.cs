// Stand-in for Microsoft SQL Server (not the real server): rewrites the T-SQL that QRmenuService sends
// into SQLite SQL. Only the constructs the project uses are handled; this is no general T-SQL translator.
using System.Text;

namespace SqlServerStandIn;

/// <summary>
/// Translates T-SQL batches into SQLite SQL rather than running T-SQL as SQL Server does. Lex
/// splits the text into tokens, Parse builds a tree of plain statements, IF nodes and BEGIN..END
/// blocks, and Statement and Condition rewrite each piece for SQLite. Only the constructs handled
/// here work: several that SQL Server accepts throw StandInSqlException instead, and some are
/// silently changed or dropped.
/// </summary>
internal enum TK { Word, Str, Num, Param, Sym }

internal sealed record Tok(TK K, string V)
{
    public bool Is(string w) => K == TK.Word && string.Equals(V, w, StringComparison.OrdinalIgnoreCase);
    public bool IsSym(string s) => K == TK.Sym && V == s;
    public string Bare => K == TK.Word ? V.Trim('[', ']', '"') : V;
}

/// <summary>A parsed batch: plain statements, IF nodes and BEGIN..END blocks.</summary>
internal abstract record Node;
internal sealed record StmtNode(List<Tok> Toks) : Node;
internal sealed record IfNode(List<Tok> Cond, Node Then, Node? Else) : Node;
internal sealed record BlockNode(List<Node> Body) : Node;

internal static class Tsql
{
    const StringComparison OIC = StringComparison.OrdinalIgnoreCase;
    static readonly HashSet<string> Starts = new(StringComparer.OrdinalIgnoreCase)
    { "SELECT", "INSERT", "UPDATE", "DELETE", "CREATE", "ALTER", "DROP", "IF", "ELSE", "BEGIN", "END", "EXEC", "EXECUTE", "SET", "DECLARE" };
    static readonly HashSet<string> StrFns = new(StringComparer.OrdinalIgnoreCase)
    { "substr", "TSQL_LEFT", "TSQL_RIGHT", "LTRIM", "RTRIM", "LOWER", "UPPER", "REPLACE", "TSQL_TIME108" };
    static StandInSqlException No(string what) => new(what + " is not supported by the SQL Server stand-in.");
    const string Now = "(strftime('%Y-%m-%d %H:%M:%f','now','localtime'))";

    // ---------- lexing ----------

    public static List<Tok> Lex(string s)
    {
        var r = new List<Tok>();
        int i = 0, n = s.Length;
        while (i < n)
        {
            char c = s[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '-' && i + 1 < n && s[i + 1] == '-') { while (i < n && s[i] != '\n') i++; continue; }
            if (c == '/' && i + 1 < n && s[i + 1] == '*') { int e = s.IndexOf("*/", i + 2, StringComparison.Ordinal); i = e < 0 ? n : e + 2; continue; }
            // The N prefix is dropped, so N'..' and '..' give the same string token, whereas SQL
            // Server treats N'..' as Unicode and '..' as non-Unicode text.
            if ((c == 'N' || c == 'n') && i + 1 < n && s[i + 1] == '\'') { i++; c = '\''; }
            if (c == '\'')
            {
                var sb = new StringBuilder();
                for (i++; ; )
                {
                    if (i >= n) throw new StandInSqlException("Unclosed quotation mark after the character string.");
                    if (s[i] == '\'') { if (i + 1 < n && s[i + 1] == '\'') { sb.Append('\''); i += 2; continue; } i++; break; }
                    sb.Append(s[i++]);
                }
                r.Add(new Tok(TK.Str, sb.ToString()));
                continue;
            }
            if (c == '[' || c == '"')
            {
                int e = s.IndexOf(c == '[' ? ']' : '"', i + 1);
                if (e < 0) throw new StandInSqlException("Unclosed identifier.");
                r.Add(new Tok(TK.Word, s[i..(e + 1)])); i = e + 1; continue;
            }
            if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(s[i + 1])))
            {
                int j = i; while (j < n && (char.IsDigit(s[j]) || s[j] == '.')) j++;
                r.Add(new Tok(TK.Num, s[i..j])); i = j; continue;
            }
            if (char.IsLetter(c) || c == '_' || c == '@' || c == '#')
            {
                int j = i + 1; while (j < n && (char.IsLetterOrDigit(s[j]) || s[j] is '_' or '@' or '#' or '$')) j++;
                r.Add(new Tok(c == '@' ? TK.Param : TK.Word, s[i..j])); i = j; continue;
            }
            var two = i + 1 < n ? s.Substring(i, 2) : "";
            if (two is "<>" or "<=" or ">=" or "!=" or "||") { r.Add(new Tok(TK.Sym, two)); i += 2; continue; }
            r.Add(new Tok(TK.Sym, c.ToString())); i++;
        }
        return r;
    }

    public static string Emit(IEnumerable<Tok> toks)
    {
        var sb = new StringBuilder();
        Tok? p = null;
        foreach (var t in toks)
        {
            if (p != null && !(p.IsSym(".") || p.IsSym("(") || t.IsSym(".") || t.IsSym(")") || t.IsSym(",") || (t.IsSym("(") && p.K == TK.Word)))
                sb.Append(' ');
            sb.Append(t.K switch { TK.Str => "'" + t.V.Replace("'", "''") + "'", TK.Param => t.V.ToLowerInvariant(), _ => t.V });
            p = t;
        }
        return sb.ToString();
    }

    static Tok W(string v) => new(TK.Word, v);
    static Tok S(string v) => new(TK.Sym, v);

    // ---------- batch parsing (statements, IF, BEGIN..END) ----------

    public static List<Node> Parse(string batch)
    {
        var t = Lex(batch);
        int i = 0;
        return Block(t, ref i, false);
    }

    static List<Node> Block(List<Tok> t, ref int i, bool untilEnd)
    {
        var list = new List<Node>();
        while (i < t.Count)
        {
            if (t[i].IsSym(";")) { i++; continue; }
            if (t[i].Is("END"))
            {
                if (!untilEnd) throw new StandInSqlException("Incorrect syntax near the keyword 'END'.");
                i++; return list;
            }
            list.Add(Stmt(t, ref i));
        }
        if (untilEnd) throw new StandInSqlException("Incorrect syntax: BEGIN without END.");
        return list;
    }

    static Node Stmt(List<Tok> t, ref int i)
    {
        if (t[i].Is("IF"))
        {
            int e = StmtEnd(t, i + 1, "IF");
            var cond = t.GetRange(i + 1, e - i - 1);
            i = e;
            while (i < t.Count && t[i].IsSym(";")) i++;
            if (i >= t.Count || cond.Count == 0) throw new StandInSqlException("Incorrect syntax near 'IF'.");
            var then = Stmt(t, ref i);
            int j = i; while (j < t.Count && t[j].IsSym(";")) j++;
            Node? els = null;
            if (j < t.Count && t[j].Is("ELSE")) { i = j + 1; els = Stmt(t, ref i); }
            return new IfNode(cond, then, els);
        }
        if (t[i].Is("BEGIN") && !(i + 1 < t.Count && (t[i + 1].Is("TRAN") || t[i + 1].Is("TRANSACTION"))))
        {
            i++;
            return new BlockNode(Block(t, ref i, true));
        }
        int end = StmtEnd(t, i + 1, t[i].V);
        var s = new StmtNode(t.GetRange(i, end - i));
        i = end;
        return s;
    }

    /// <summary>Index where the statement (or IF condition) starting before k ends: ';' or a new statement keyword at top level.</summary>
    static int StmtEnd(List<Tok> t, int k, string first)
    {
        int depth = 0, cases = 0;
        bool values = false;
        for (; k < t.Count; k++)
        {
            var x = t[k];
            if (x.IsSym("(")) depth++;
            else if (x.IsSym(")")) depth--;
            else if (depth > 0) continue;
            else if (x.IsSym(";")) return k;
            else if (x.K != TK.Word) continue;
            else if (x.Is("CASE")) cases++;
            else if (cases > 0) { if (x.Is("END")) cases--; }
            else if (x.Is("VALUES")) values = true;
            else if (Starts.Contains(x.V))
            {
                if (x.Is("SET") && first.Equals("UPDATE", OIC)) continue;
                if (x.Is("SELECT") && (t[k - 1].Is("UNION") || t[k - 1].Is("ALL") || t[k - 1].Is("EXCEPT") || t[k - 1].Is("INTERSECT")
                    || (first.Equals("INSERT", OIC) && !values))) continue;
                return k;
            }
        }
        return k;
    }

    // ---------- helpers ----------

    static int Close(List<Tok> t, int open)
    {
        int d = 0;
        for (int k = open; k < t.Count; k++)
        {
            if (t[k].IsSym("(")) d++;
            else if (t[k].IsSym(")") && --d == 0) return k;
        }
        throw new StandInSqlException("Incorrect syntax: missing ')'.");
    }

    /// <summary>Top-level index of a word in [from, to), or -1.</summary>
    static int Find(List<Tok> t, int from, int to, params string[] words)
    {
        int d = 0;
        for (int k = from; k < to; k++)
        {
            if (t[k].IsSym("(")) d++;
            else if (t[k].IsSym(")")) d--;
            else if (d == 0 && words.Any(t[k].Is)) return k;
        }
        return -1;
    }

    /// <summary>Splits [from, to) at top-level commas.</summary>
    static List<List<Tok>> Split(List<Tok> t, int from, int to)
    {
        var r = new List<List<Tok>> { new() };
        int d = 0;
        for (int k = from; k < to; k++)
        {
            if (t[k].IsSym("(")) d++;
            else if (t[k].IsSym(")")) d--;
            if (d == 0 && t[k].IsSym(",")) r.Add(new()); else r[^1].Add(t[k]);
        }
        return r;
    }

    static List<Tok> Cat(params IEnumerable<Tok>[] parts) => parts.SelectMany(p => p).ToList();

    // ---------- statements ----------

    /// <summary>Rewrites an IF condition into a SQLite expression.</summary>
    public static string Condition(List<Tok> cond)
    {
        var t = Prep(cond);
        Exprs(t);
        return Emit(t);
    }

    /// <summary>Rewrites one statement. Verb: SELECT/INSERT/UPDATE/DELETE/DDL, or SKIP (ignored) with no SQL.</summary>
    public static (List<string> Sql, string Verb) Statement(List<Tok> stmt)
    {
        var t = Prep(stmt);
        if (t.Count == 0) return (new(), "SKIP");
        var verb = t[0].V.ToUpperInvariant();
        switch (verb)
        {
            // SET statements are skipped with no effect, whereas SQL Server applies them; EXEC,
            // EXECUTE and DECLARE are rejected, where SQL Server runs them.
            case "SET": return (new(), "SKIP");
            case "EXEC": case "EXECUTE": case "DECLARE":
                throw No(verb);
            case "CREATE":
                if (t.Count > 1 && t[1].Is("TABLE")) return (new() { CreateTable(t) }, "DDL");
                if (Find(t, 1, Math.Min(3, t.Count), "INDEX") < 0) throw No("CREATE other than TABLE/INDEX");
                Exprs(t);
                return (new() { Emit(t) }, "DDL");
            case "ALTER":
                if (t.Count > 3 && t[1].Is("TABLE")) return (AlterTable(t), "DDL");
                throw No("ALTER other than TABLE ... ADD");
            case "DROP": return (new() { Emit(t) }, "DDL");
        }
        Apply(t);
        if (verb == "UPDATE") t = UpdateFrom(t);
        else if (verb == "DELETE") t = DeleteFrom(t);
        else if (verb == "INSERT" && !t[1].Is("INTO")) t.Insert(1, W("INTO"));
        Exprs(t);
        return (new() { Emit(t) }, verb);
    }

    /// <summary>Drops dbo. prefixes and table hints; maps sys.indexes and INFORMATION_SCHEMA.COLUMNS to sqlite_master queries.</summary>
    static List<Tok> Prep(List<Tok> src)
    {
        var t = new List<Tok>(src.Count);
        for (int k = 0; k < src.Count; k++)
        {
            var x = src[k];
            bool dot = k + 2 < src.Count && src[k + 1].IsSym(".");
            if (dot && x.K == TK.Word && x.Bare.Equals("dbo", OIC)) { k++; continue; }
            // sys.indexes lists only index names here, each with object_id 1, whereas in SQL
            // Server object_id is the id of the owning table. INFORMATION_SCHEMA.COLUMNS below
            // offers only three columns, with TABLE_SCHEMA always 'dbo'.
            if (dot && x.Is("sys") && src[k + 2].Is("indexes"))
            { t.AddRange(Lex("(SELECT name, 1 AS object_id FROM sqlite_master WHERE type='index')")); k += 2; continue; }
            if (dot && x.Is("INFORMATION_SCHEMA") && src[k + 2].Is("COLUMNS"))
            {
                t.AddRange(Lex("(SELECT 'dbo' AS TABLE_SCHEMA, m.name AS TABLE_NAME, p.name AS COLUMN_NAME FROM sqlite_master m, pragma_table_info(m.name) p WHERE m.type='table')"));
                k += 2; continue;
            }
            // Locking hints are removed, so the locks SQL Server would take for UPDLOCK, HOLDLOCK,
            // TABLOCKX and the like are not taken.
            if (x.Is("WITH") && k + 2 < src.Count && src[k + 1].IsSym("(") && src[k + 2].K == TK.Word
                && src[k + 2].V.ToUpperInvariant() is "UPDLOCK" or "HOLDLOCK" or "NOLOCK" or "ROWLOCK" or "READPAST" or "TABLOCK" or "TABLOCKX" or "XLOCK" or "SERIALIZABLE")
            { k = Close(src, k + 1); continue; }
            t.Add(x);
        }
        return t;
    }

    /// <summary>OUTER APPLY (SELECT agg AS c, ... FROM ... WHERE ...) a  =>  each a.c becomes (SELECT agg FROM ... WHERE ...).
    /// Valid for the project's APPLYs, which always yield exactly one row.</summary>
    static void Apply(List<Tok> t)
    {
        for (int k = 0; k + 2 < t.Count; k++)
        {
            if (!(t[k].Is("OUTER") && t[k + 1].Is("APPLY") && t[k + 2].IsSym("("))) continue;
            int c = Close(t, k + 2), ai = c + 1;
            if (ai < t.Count && t[ai].Is("AS")) ai++;
            if (ai >= t.Count) throw new StandInSqlException("OUTER APPLY needs an alias.");
            var alias = t[ai].Bare;
            var inner = t.GetRange(k + 3, c - k - 3);
            int from = Find(inner, 1, inner.Count, "FROM");
            if (!inner[0].Is("SELECT") || from < 0) throw No("This OUTER APPLY");
            var rest = inner.GetRange(from, inner.Count - from);
            var cols = new Dictionary<string, List<Tok>>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in Split(inner, 1, from))
            {
                int n = item.Count;
                cols[item[n - 1].Bare] = item.GetRange(0, n >= 3 && item[n - 2].Is("AS") ? n - 2 : n - 1);
            }
            t.RemoveRange(k, ai - k + 1);
            for (int j = 0; j + 2 < t.Count; j++)
            {
                if (t[j].K == TK.Word && t[j].Bare.Equals(alias, OIC) && t[j + 1].IsSym(".") && cols.TryGetValue(t[j + 2].Bare, out var e))
                {
                    var rep = Cat([S("("), W("SELECT")], e, rest, [S(")")]);
                    t.RemoveRange(j, 3); t.InsertRange(j, rep); j += rep.Count - 1;
                }
            }
            k--;
        }
    }

    static bool IsJoinWord(Tok x) => x.Is("INNER") || x.Is("LEFT") || x.Is("RIGHT") || x.Is("JOIN") || x.Is("CROSS") || x.Is("FULL") || x.Is("OUTER") || x.Is("ON");

    /// <summary>Reads "Table [AS] alias" at k; returns the index after it.</summary>
    static int TableRef(List<Tok> t, int k, out Tok table, out Tok alias)
    {
        table = t[k++];
        if (k < t.Count && t[k].Is("AS")) k++;
        alias = table;
        if (k < t.Count && t[k].K == TK.Word && !IsJoinWord(t[k]) && !t[k].Is("WHERE")) alias = t[k++];
        return k;
    }

    /// <summary>UPDATE a SET a.c=... FROM T a [INNER JOIN T2 x ON on] [WHERE w]  =>  UPDATE T AS a SET c=... [FROM T2 x] WHERE on AND (w).</summary>
    static List<Tok> UpdateFrom(List<Tok> t)
    {
        int set = Find(t, 1, t.Count, "SET");
        int from = set < 0 ? -1 : Find(t, set + 1, t.Count, "FROM");
        if (from < 0) return t;
        int where = Find(t, from + 1, t.Count, "WHERE");
        if (where < 0) where = t.Count;
        var target = t[1].Bare;
        var setList = t.GetRange(set + 1, from - set - 1);
        for (int k = 0, d = 0; k < setList.Count; k++)
        {
            if (setList[k].IsSym("(")) d++;
            else if (setList[k].IsSym(")")) d--;
            bool start = k == 0 || (d == 0 && setList[k - 1].IsSym(","));
            if (start && k + 3 < setList.Count && setList[k + 1].IsSym(".") && setList[k + 3].IsSym("="))
                setList.RemoveRange(k, 2);
        }
        var f = t.GetRange(from + 1, where - from - 1);
        int p = TableRef(f, 0, out var table, out var alias);
        if (!alias.Bare.Equals(target, OIC) && !table.Bare.Equals(target, OIC))
            throw No("UPDATE ... FROM without the updated table first");
        var w = where < t.Count ? t.GetRange(where + 1, t.Count - where - 1) : new List<Tok>();
        var r = Cat([W("UPDATE"), table, W("AS"), alias, W("SET")], setList);
        var restFrom = f.GetRange(p, f.Count - p);
        var conds = new List<List<Tok>>();
        if (restFrom.Count > 0)
        {
            if (restFrom[0].IsSym(",")) restFrom.RemoveAt(0);
            else
            {
                int j = restFrom[0].Is("INNER") ? 1 : 0;
                if (!restFrom[j].Is("JOIN")) throw No("UPDATE ... FROM without INNER JOIN");
                int on = Find(restFrom, j + 1, restFrom.Count, "ON");
                int next = Find(restFrom, on + 1, restFrom.Count, "INNER", "LEFT", "JOIN", "CROSS", "RIGHT");
                if (next < 0) next = restFrom.Count;
                conds.Add(restFrom.GetRange(on + 1, next - on - 1));
                restFrom = Cat(restFrom.GetRange(j + 1, on - j - 1), restFrom.GetRange(next, restFrom.Count - next));
            }
            r.Add(W("FROM")); r.AddRange(restFrom);
        }
        if (w.Count > 0) conds.Add(w);
        for (int i = 0; i < conds.Count; i++)
            r.AddRange(Cat([W(i == 0 ? "WHERE" : "AND"), S("(")], conds[i], [S(")")]));
        return r;
    }

    /// <summary>DELETE a FROM T a JOIN ... WHERE ...  =>  DELETE FROM T WHERE rowid IN (SELECT a.rowid FROM T a JOIN ... WHERE ...).</summary>
    static List<Tok> DeleteFrom(List<Tok> t)
    {
        if (t.Count < 4 || t[1].Is("FROM") || !t[2].Is("FROM")) return t;
        var rest = t.GetRange(3, t.Count - 3);
        TableRef(rest, 0, out var table, out _);
        return Cat(Lex("DELETE FROM"), [table], Lex("WHERE rowid IN (SELECT"), [t[1], S("."), W("rowid"), W("FROM")], rest, [S(")")]);
    }

    // ---------- expressions ----------

    static string SqlType(Tok type) => type.Bare.ToUpperInvariant() switch
    {
        "INT" or "INTEGER" or "BIGINT" or "SMALLINT" or "TINYINT" or "BIT" => "INTEGER",
        "DECIMAL" or "NUMERIC" or "MONEY" or "SMALLMONEY" or "FLOAT" or "REAL" => "REAL",
        "VARBINARY" or "BINARY" or "IMAGE" => "BLOB",
        _ => "TEXT",
    };

    /// <summary>Rewrites functions, TOP and string '+' in place.</summary>
    static void Exprs(List<Tok> t)
    {
        for (int k = 0; k < t.Count; k++)
        {
            var x = t[k];
            if (x.K != TK.Word) continue;
            if (x.Is("SELECT") && k + 2 < t.Count && t[k + 1].Is("TOP")) { Top(t, k); continue; }
            if (k + 1 >= t.Count || !t[k + 1].IsSym("(") || (k > 0 && t[k - 1].IsSym("."))) continue;
            int c = Close(t, k + 1);
            var a = Split(t, k + 2, c);
            List<Tok>? rep = null;
            switch (x.V.ToUpperInvariant())
            {
                case "ISNULL": t[k] = W("IFNULL"); break;
                case "SUBSTRING": t[k] = W("substr"); break;
                case "LEFT": t[k] = W("TSQL_LEFT"); break;
                case "RIGHT": t[k] = W("TSQL_RIGHT"); break;
                case "LEN": t[k] = W("length"); break;
                case "SCOPE_IDENTITY": rep = Lex("last_insert_rowid()"); break;
                case "TRY_CONVERT":
                    if (SqlType(a[0][0]) != "INTEGER") throw No("TRY_CONVERT to a type other than int");
                    rep = Cat([W("TSQL_TRYINT"), S("(")], a[1], [S(")")]);
                    break;
                case "CONVERT":
                {
                    var ty = a[0];
                    if (a.Count == 3 && a[2].Count == 1 && a[2][0].V is "108" or "8")
                    {
                        string len = ty.Count >= 4 && ty[1].IsSym("(") && ty[2].K == TK.Num ? ty[2].V : "8";
                        rep = Cat([W("TSQL_TIME108"), S("(")], a[1], [S(","), new Tok(TK.Num, len), S(")")]);
                    }
                    else rep = Cat([W("CAST"), S("(")], a[1], [W("AS"), W(SqlType(ty[0])), S(")")]);
                    break;
                }
                case "CAST":
                {
                    int asAt = -1;
                    for (int j = k + 2, d = 0; j < c; j++)
                    {
                        if (t[j].IsSym("(")) d++;
                        else if (t[j].IsSym(")")) d--;
                        else if (d == 0 && t[j].Is("AS")) asAt = j;
                    }
                    if (asAt < 0) throw new StandInSqlException("Incorrect syntax in CAST.");
                    var sqlType = W(SqlType(t[asAt + 1]));
                    t.RemoveRange(asAt + 1, c - asAt - 1);
                    t.Insert(asAt + 1, sqlType);
                    break;
                }
                // OBJECT_ID yields 1 when a matching object exists and NULL otherwise, not the
                // object's id as in SQL Server. Only the TR and V type codes are told apart, and
                // any other code checks tables.
                case "OBJECT_ID":
                {
                    string types = a.Count < 2 ? "'table','view','trigger','index'"
                        : a[1][0].V.Trim().ToUpperInvariant() switch { "TR" => "'trigger'", "V" => "'view'", _ => "'table'" };
                    rep = Cat(Lex($"(SELECT 1 FROM sqlite_master WHERE type IN ({types}) AND name = TSQL_OBJNAME("), a[0], Lex(") COLLATE NOCASE)"));
                    break;
                }
                // COL_LENGTH yields 1 for an existing column, not the column's length in bytes as
                // in SQL Server.
                case "COL_LENGTH":
                    rep = Cat(Lex("(SELECT 1 FROM pragma_table_info(TSQL_OBJNAME("), a[0], Lex(")) WHERE name ="), a[1], Lex("COLLATE NOCASE)"));
                    break;
            }
            if (rep != null) { t.RemoveRange(k, c - k + 1); t.InsertRange(k, rep); }
        }
        // '+' becomes || only when an operand is recognised as a string. Two string columns joined
        // with '+' stay arithmetic in SQLite, while SQL Server concatenates them.
        for (int k = 1; k + 1 < t.Count; k++)
            if (t[k].IsSym("+") && (IsStr(t, k - 1, false) || IsStr(t, k + 1, true))) t[k] = S("||");
    }

    /// <summary>Whether the operand ending (left) or starting (right) at k is a string: a literal, CAST(.. AS TEXT) or a string function.</summary>
    static bool IsStr(List<Tok> t, int k, bool right)
    {
        if (t[k].K == TK.Str) return true;
        if (!right) return t[k].IsSym(")") && t[k - 1].Is("TEXT") && t[k - 2].Is("AS");
        if (k + 1 >= t.Count || !t[k + 1].IsSym("(")) return false;
        return StrFns.Contains(t[k].V) || (t[k].Is("CAST") && t[Close(t, k + 1) - 1].Is("TEXT"));
    }

    /// <summary>SELECT TOP n ...  =>  SELECT ... LIMIT n, at the end of the SELECT's own nesting level.</summary>
    static void Top(List<Tok> t, int k)
    {
        int cnt = k + 2, after = cnt + 1;
        List<Tok> n;
        if (t[cnt].IsSym("(")) { after = Close(t, cnt) + 1; n = t.GetRange(cnt + 1, after - cnt - 2); }
        else n = new() { t[cnt] };
        int end = after;
        for (int d = 0; end < t.Count; end++)
        {
            if (t[end].IsSym("(")) d++;
            else if (t[end].IsSym(")") && --d < 0) break;
        }
        t.InsertRange(end, Cat([W("LIMIT")], n));
        t.RemoveRange(k + 1, after - k - 1);
    }

    // ---------- DDL ----------

    static bool IsTableConstraint(Tok x) => x.Is("CONSTRAINT") || x.Is("PRIMARY") || x.Is("UNIQUE") || x.Is("FOREIGN") || x.Is("CHECK") || x.Is("INDEX");

    static string CreateTable(List<Tok> t)
    {
        int open = t.FindIndex(x => x.IsSym("("));
        // A table-level constraint throws here, whereas SQL Server accepts PRIMARY KEY, UNIQUE,
        // FOREIGN KEY and CHECK clauses at table level.
        var cols = Split(t, open + 1, Close(t, open)).Where(d => d.Count > 0).Select(d => IsTableConstraint(d[0])
            ? throw No("A table-level constraint")
            : ColumnDef(d, false));
        return "CREATE TABLE " + Emit(t.GetRange(2, open - 2)) + " (" + string.Join(", ", cols) + ")";
    }

    /// <summary>One column definition; DECIMAL gets REAL affinity (DECIMAL_DOUBLE), text columns NOCASE, IDENTITY becomes AUTOINCREMENT.</summary>
    static string ColumnDef(List<Tok> d, bool alter)
    {
        bool identity = false, pk = false;
        var typeName = d.Count > 1 ? d[1].Bare.ToUpperInvariant() : "";
        string? args = null;
        int k = 2;
        if (k < d.Count && d[k].IsSym("(")) { int c = Close(d, k); args = Emit(d.GetRange(k + 1, c - k - 1)); k = c + 1; }
        var rest = new List<Tok>();
        while (k < d.Count)
        {
            var x = d[k];
            // IDENTITY seed and increment are skipped, so IDENTITY(100,5) numbers rows by SQLite
            // AUTOINCREMENT, not from 100 in steps of 5 as SQL Server does.
            if (x.Is("IDENTITY")) { identity = true; k++; if (k < d.Count && d[k].IsSym("(")) k = Close(d, k) + 1; }
            else if (x.Is("CONSTRAINT")) k += 2;
            else if (x.Is("PRIMARY")) { pk = true; k += 2; }
            else if (x.Is("CLUSTERED") || x.Is("NONCLUSTERED")) k++;
            else if (x.Is("DEFAULT"))
            {
                int s = ++k;
                if (d[k].IsSym("(")) k = Close(d, k) + 1;
                else
                {
                    if (d[k].IsSym("-") || d[k].IsSym("+")) k++;
                    k++;
                    if (k < d.Count && d[k].IsSym("(")) k = Close(d, k) + 1;
                }
                var e = d.GetRange(s, k - s);
                while (e.Count > 2 && e[0].IsSym("(") && Close(e, 0) == e.Count - 1) e = e.GetRange(1, e.Count - 2);
                rest.Add(x);
                if (e.Any(y => y.Is("GETDATE")))
                    rest.AddRange(alter ? [new Tok(TK.Str, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"))] : Lex(Now));
                else if (e.Count == 1 || (e.Count == 2 && e[0].K == TK.Sym)) rest.AddRange(e);
                else { Exprs(e); rest.AddRange(Cat([S("(")], e, [S(")")])); }
            }
            else { rest.Add(x); k++; }
        }
        bool text = false;
        string type;
        switch (typeName)
        {
            case "INT" or "INTEGER" or "SMALLINT" or "TINYINT": type = identity || pk ? "INTEGER" : typeName; break;
            // DECIMAL and NUMERIC values get REAL affinity and are stored as floating point, so
            // they can lose the exactness of SQL Server's fixed-point decimal.
            case "DECIMAL" or "NUMERIC": type = "DECIMAL_DOUBLE(" + (args ?? "18,0") + ")"; break;
            case "FLOAT" or "REAL": type = "REAL"; break;
            case "VARBINARY" or "BINARY" or "IMAGE": type = "BLOB"; break;
            case "NVARCHAR" or "VARCHAR" or "NCHAR" or "CHAR" or "TEXT" or "NTEXT":
                text = true;
                type = typeName + (args != null && !args.Equals("MAX", OIC) ? "(" + args + ")" : "");
                break;
            default: type = typeName + (args != null ? "(" + args + ")" : ""); break;
        }
        var sb = new StringBuilder(d[0].V + " " + type);
        if (identity) sb.Append(" PRIMARY KEY AUTOINCREMENT");
        else if (pk) sb.Append(" PRIMARY KEY");
        if (text) sb.Append(" COLLATE NOCASE");
        if (rest.Count > 0) sb.Append(' ').Append(Emit(rest));
        return sb.ToString();
    }

    static List<string> AlterTable(List<Tok> t)
    {
        var table = Emit([t[2]]);
        if (!t[3].Is("ADD")) throw No("ALTER other than TABLE ... ADD");
        return Split(t, 4, t.Count)
            .Where(d => d.Count > 0 && !IsTableConstraint(d[0])) // added constraints (DF_/FK_ ...) are ignored
            .Select(d => $"ALTER TABLE {table} ADD COLUMN {ColumnDef(d, true)}").ToList();
    }
}
