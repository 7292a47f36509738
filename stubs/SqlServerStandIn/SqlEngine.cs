// Stand-in for Microsoft SQL Server (not the real server): runs the T-SQL that QRmenuService sends
// on one SQLite database file. This file is the engine side; TsqlRewriter.cs turns the T-SQL into SQLite SQL
// and TdsServer.cs speaks the TDS protocol.
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

/// <summary>Kind is one of: int, bigint, float, decimal, text, datetime, bit, blob. Scale is used for decimal.</summary>
public sealed record ColumnInfo(string Name, string Kind, int Scale);

public sealed class ResultSet
{
    public List<ColumnInfo> Columns { get; } = new();
    /// <summary>Values: null, long, int, double, decimal, string, DateTime, bool, byte[] (matching each column's Kind).</summary>
    public List<object?[]> Rows { get; } = new();
}

public sealed class StatementResult
{
    /// <summary>Set for statements that return rows.</summary>
    public ResultSet? Result { get; init; }
    /// <summary>Rows affected by INSERT/UPDATE/DELETE; -1 for other statements.</summary>
    public int RowsAffected { get; init; } = -1;
}

/// <summary>An error to report to the client as a TDS ERROR token.</summary>
public sealed class StandInSqlException(string message) : Exception(message);

public sealed class SqlEngine
{
    private readonly string _dbFile;

    /// <summary>Creates the database file (WAL mode) and runs the T-SQL seed script through the rewriting when the file does not exist yet.</summary>
    public SqlEngine(string dbFile, string? seedFile)
    {
        _dbFile = Path.GetFullPath(dbFile);
        if (File.Exists(_dbFile)) return;
        try
        {
            using var s = new Session(_dbFile, "master");
            s.Pragma("PRAGMA journal_mode=WAL");
            if (seedFile == null || !File.Exists(seedFile)) return;
            s.Begin();
            foreach (var batch in Regex.Split(File.ReadAllText(seedFile), @"^[ \t]*GO[ \t]*;?[ \t]*\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                if (batch.Trim().Length > 0) s.Execute(batch, new Dictionary<string, object?>());
            s.Commit();
        }
        catch
        {
            foreach (var f in new[] { _dbFile, _dbFile + "-wal", _dbFile + "-shm" }) File.Delete(f);
            throw;
        }
    }

    /// <summary>
    /// Every database name opens the same file, so all databases share one set of tables, unlike
    /// SQL Server, where each database is separate; here the name only feeds DB_NAME.
    /// </summary>
    public Session OpenSession(string databaseName) => new(_dbFile, databaseName);
}

public sealed class Session : IDisposable
{
    private static readonly Regex DateText = new(@"^\d{4}-\d\d-\d\d[ T]\d\d:\d\d(:\d\d(\.\d+)?)?$", RegexOptions.Compiled);
    private static readonly Dictionary<string, Regex> Patterns = new();
    private readonly SqliteConnection _conn;
    private readonly Dictionary<string, Dictionary<string, string>> _declTypes = new(StringComparer.OrdinalIgnoreCase);
    private long _schemaVersion = -1;
    public string DatabaseName { get; }

    public Session(string dbFile, string databaseName)
    {
        DatabaseName = databaseName;
        // ForeignKeys=false leaves FOREIGN KEY constraints unenforced, unlike SQL Server, which
        // rejects a row that breaks an enabled constraint.
        _conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dbFile, DefaultTimeout = 30, Pooling = false, ForeignKeys = false }.ToString());
        _conn.Open();
        Pragma("PRAGMA busy_timeout=30000");
        Register();
    }

    /// <summary>The T-SQL functions the rewriting maps onto (see TsqlRewriter).</summary>
    private void Register()
    {
        var c = _conn;
        // GETDATE gives text, not a datetime value as in SQL Server; a result column becomes
        // datetime only when Buffer finds that every value is date-shaped text.
        c.CreateFunction("GETDATE", () => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
        c.CreateFunction("DB_NAME", () => DatabaseName);
        c.CreateFunction("TSQL_OBJNAME", (string? n) => n?.Split('.')[^1].Trim().Trim('[', ']'), true);
        // A negative length gives an empty string here, where SQL Server's LEFT and RIGHT raise an
        // invalid-length error.
        c.CreateFunction("TSQL_LEFT", (string? s, long? n) => s == null || n == null ? null : s[..(int)Math.Clamp(n.Value, 0, s.Length)], true);
        c.CreateFunction("TSQL_RIGHT", (string? s, long? n) => s == null || n == null ? null : s[(s.Length - (int)Math.Clamp(n.Value, 0, s.Length))..], true);
        c.CreateFunction("TSQL_TRYINT", (object? v) => v switch
        {
            long l => l is >= int.MinValue and <= int.MaxValue ? l : null,
            double d => d is >= int.MinValue and <= int.MaxValue ? (long)d : null,
            string s when s.Trim().Length == 0 => 0L,
            string s => int.TryParse(s.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var i) ? i : null,
            _ => (long?)null,
        }, true);
        c.CreateFunction("PATINDEX", (string? pattern, string? s) =>
        {
            if (pattern == null || s == null) return (long?)null;
            Regex re;
            lock (Patterns)
                if (!Patterns.TryGetValue(pattern, out re!))
                    Patterns[pattern] = re = new Regex(LikeToRegex(pattern), RegexOptions.IgnoreCase | RegexOptions.Singleline);
            var m = re.Match(s);
            return m.Success ? m.Index + 1 : 0;
        }, true);
        c.CreateFunction("TSQL_TIME108", (string? v, long len) =>
            v != null && DateTime.TryParse(v, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
                ? d.ToString("HH:mm:ss", CultureInfo.InvariantCulture)[..(int)Math.Clamp(len, 0, 8)] : null, true);
    }

    /// <summary>PATINDEX/LIKE pattern ('%[0-9]%') as a regex; the match index is PATINDEX's answer.</summary>
    private static string LikeToRegex(string p)
    {
        bool lead = p.StartsWith('%'), trail = p.Length > 1 && p.EndsWith('%');
        var core = p[(lead ? 1 : 0)..(trail ? p.Length - 1 : p.Length)];
        var sb = new StringBuilder(lead ? "" : "^");
        for (int i = 0; i < core.Length; i++)
        {
            char ch = core[i];
            if (ch == '%') sb.Append(".*");
            else if (ch == '_') sb.Append('.');
            else if (ch == '[' && core.IndexOf(']', i + 1) is int e and > 0) { sb.Append('[').Append(core[(i + 1)..e].Replace("\\", "\\\\")).Append(']'); i = e; }
            else sb.Append(Regex.Escape(ch.ToString()));
        }
        return sb.Append(trail ? "" : "$").ToString();
    }

    internal void Pragma(string sql)
    {
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    public bool InTransaction => SQLitePCL.raw.sqlite3_get_autocommit(_conn.Handle) == 0;

    /// <summary>Runs one T-SQL batch; parameters are keyed with their '@' (e.g. "@id"). Throws StandInSqlException on errors.</summary>
    public List<StatementResult> Execute(string tsql, IReadOnlyDictionary<string, object?> parameters)
    {
        var results = new List<StatementResult>();
        var ps = parameters.ToDictionary(p => (p.Key.StartsWith('@') ? p.Key : "@" + p.Key).ToLowerInvariant(), p => Bind(p.Value));
        try
        {
            foreach (var n in Tsql.Parse(tsql)) Run(n, ps, results);
        }
        catch (Exception e) when (e is not StandInSqlException)
        {
            throw new StandInSqlException("The SQL Server stand-in could not run the batch: " + e.Message);
        }
        return results;
    }

    private void Run(Node node, Dictionary<string, object> ps, List<StatementResult> results)
    {
        switch (node)
        {
            case BlockNode b:
                foreach (var n in b.Body) Run(n, ps, results);
                break;
            case IfNode f:
            {
                var sql = "SELECT CASE WHEN " + Tsql.Condition(f.Cond) + " THEN 1 ELSE 0 END";
                var rs = RunSql(sql, ps, "SELECT").Result!;
                if (Convert.ToInt64(rs.Rows[0][0]) == 1) Run(f.Then, ps, results);
                else if (f.Else != null) Run(f.Else, ps, results);
                break;
            }
            case StmtNode s:
            {
                var (sqls, verb) = Tsql.Statement(s.Toks);
                if (verb == "SKIP") break;
                StatementResult? last = null;
                foreach (var sql in sqls) last = RunSql(sql, ps, verb);
                results.Add(last ?? new StatementResult());
                break;
            }
        }
    }

    private StatementResult RunSql(string sql, Dictionary<string, object> ps, string verb)
    {
        try
        {
            using var cmd = _conn.CreateCommand();
            cmd.CommandText = sql;
            foreach (var (k, v) in ps)
                if (sql.Contains(k, StringComparison.Ordinal)) cmd.Parameters.AddWithValue(k, v);
            using var rd = cmd.ExecuteReader();
            if (rd.FieldCount > 0) return new StatementResult { Result = Buffer(rd) };
            return new StatementResult { RowsAffected = verb is "INSERT" or "UPDATE" or "DELETE" ? rd.RecordsAffected : -1 };
        }
        catch (SqliteException ex)
        {
            throw new StandInSqlException(ex.Message + " [stand-in SQL: " + (sql.Length > 400 ? sql[..400] + "..." : sql) + "]");
        }
    }

    /// <summary>
    /// Decimal parameters are bound as double, so values with more than about 15 significant digits
    /// lose precision, unlike SQL Server, which keeps decimal parameters exact.
    /// </summary>
    private static object Bind(object? v) => v switch
    {
        null or DBNull => DBNull.Value,
        DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
        decimal m => (double)m,
        bool b => b ? 1L : 0L,
        byte or short or int or long => Convert.ToInt64(v),
        string or double or byte[] => v,
        _ => Convert.ToString(v, CultureInfo.InvariantCulture) ?? "",
    };

    /// <summary>Reads all rows, then gives each column a kind: the declared type of a table column, else from the values.</summary>
    private ResultSet Buffer(SqliteDataReader rd)
    {
        int n = rd.FieldCount;
        var decl = new string?[n];
        try
        {
            var schema = rd.GetSchemaTable();
            for (int i = 0; i < n; i++)
                if (schema.Rows[i]["BaseTableName"] is string t && t.Length > 0 && schema.Rows[i]["BaseColumnName"] is string c && c.Length > 0)
                    decl[i] = DeclType(t, c);
        }
        catch (SqliteException) { }
        var raw = new List<object?[]>();
        while (rd.Read())
        {
            var row = new object?[n];
            for (int i = 0; i < n; i++) row[i] = rd.IsDBNull(i) ? null : rd.GetValue(i);
            raw.Add(row);
        }
        var rs = new ResultSet();
        for (int i = 0; i < n; i++)
        {
            var (kind, scale) = (decl[i] != null ? KindOfDecl(decl[i]!) : null) ?? KindOfValues(raw, i);
            rs.Columns.Add(new ColumnInfo(rd.GetName(i), kind, scale));
        }
        foreach (var row in raw)
        {
            for (int i = 0; i < n; i++) row[i] = Coerce(row[i], rs.Columns[i]);
            rs.Rows.Add(row);
        }
        return rs;
    }

    /// <summary>Declared type of table.column as table_info keeps it, e.g. "DECIMAL_DOUBLE(18,2)"; cached until the schema changes.</summary>
    private string? DeclType(string table, string column)
    {
        using (var cmd = _conn.CreateCommand())
        {
            cmd.CommandText = "PRAGMA schema_version";
            var v = Convert.ToInt64(cmd.ExecuteScalar());
            if (v != _schemaVersion) { _declTypes.Clear(); _schemaVersion = v; }
        }
        if (!_declTypes.TryGetValue(table, out var cols))
        {
            cols = new(StringComparer.OrdinalIgnoreCase);
            using var cmd = _conn.CreateCommand();
            cmd.CommandText = "SELECT name, type FROM pragma_table_info($t)";
            cmd.Parameters.AddWithValue("$t", table);
            using var r = cmd.ExecuteReader();
            while (r.Read()) cols[r.GetString(0)] = r.GetString(1);
            _declTypes[table] = cols;
        }
        return cols.GetValueOrDefault(column);
    }

    private static (string, int)? KindOfDecl(string decl)
    {
        var u = decl.ToUpperInvariant();
        if (u.Contains("DEC") || u.Contains("NUMERIC"))
        {
            var m = Regex.Match(u, @",\s*(\d+)\s*\)");
            return ("decimal", m.Success ? int.Parse(m.Groups[1].Value) : 0);
        }
        if (u.StartsWith("BIGINT")) return ("bigint", 0);
        if (u.Contains("INT")) return ("int", 0);
        if (u.StartsWith("BIT")) return ("bit", 0);
        if (u.StartsWith("DATE")) return ("datetime", 0);
        if (u.Contains("CHAR") || u.Contains("TEXT")) return ("text", 0);
        if (u.Contains("BLOB") || u.Contains("BINARY")) return ("blob", 0);
        if (u.Contains("REAL") || u.Contains("FLOA") || u.Contains("DOUB")) return ("float", 0);
        return null;
    }

    private static (string, int) KindOfValues(List<object?[]> rows, int i)
    {
        bool blob = false, text = false, real = false, big = false, dates = true;
        foreach (var r in rows)
        {
            switch (r[i])
            {
                case byte[]: blob = true; break;
                case string s: text = true; dates &= DateText.IsMatch(s); break;
                case double: real = true; break;
                case long l: big |= l is < int.MinValue or > int.MaxValue; break;
            }
        }
        if (blob) return ("blob", 0);
        if (text) return (dates && !real && rows.All(r => r[i] is null or string) ? "datetime" : "text", 0);
        if (real) return ("float", 0);
        return (rows.Any(r => r[i] is long) ? big ? "bigint" : "int" : "text", 0);
    }

    private static object? Coerce(object? v, ColumnInfo c)
    {
        if (v == null) return null;
        var inv = CultureInfo.InvariantCulture;
        try
        {
            return c.Kind switch
            {
                "int" => Convert.ToInt32(v is double d ? Math.Truncate(d) : v, inv),
                "bigint" => Convert.ToInt64(v is double d ? Math.Truncate(d) : v, inv),
                "float" => Convert.ToDouble(v, inv),
                "decimal" => Math.Round(Convert.ToDecimal(v, inv), c.Scale, MidpointRounding.AwayFromZero),
                "bit" => v is string s ? s.Trim() is "1" || s.Trim().Equals("true", StringComparison.OrdinalIgnoreCase) : Convert.ToInt64(v, inv) != 0,
                "datetime" => v is string s && DateTime.TryParse(s, inv, DateTimeStyles.None, out var dt) ? dt : null,
                "blob" => v as byte[] ?? Encoding.UTF8.GetBytes(Convert.ToString(v, inv) ?? ""),
                _ => v is byte[] b ? Convert.ToHexString(b) : Convert.ToString(v, inv),
            };
        }
        catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException) { return null; }
    }

    public void Begin()
    {
        // A Begin inside an open transaction does nothing and the first Commit ends it. In SQL
        // Server, a nested BEGIN TRANSACTION raises @@TRANCOUNT and only the outermost COMMIT
        // commits.
        if (InTransaction) return;
        try { Pragma("BEGIN IMMEDIATE"); }
        catch (SqliteException ex) { throw new StandInSqlException(ex.Message); }
    }

    public void Commit()
    {
        if (!InTransaction) return;
        try { Pragma("COMMIT"); }
        catch (SqliteException ex) { throw new StandInSqlException(ex.Message); }
    }

    public void Rollback()
    {
        if (!InTransaction) return;
        try { Pragma("ROLLBACK"); } catch (SqliteException) { }
    }

    public void Dispose()
    {
        Rollback();
        _conn.Dispose();
    }
}
