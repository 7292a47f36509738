/*
 * Gives the repositories access to SQL Server. Each call builds a connection string from the
 * current saved settings and opens its own connection unless a transaction is supplied. It then
 * runs one command and disposes everything before returning. QueryAsync turns rows into
 * dictionaries, ScalarAsync returns one value and ExecuteAsync returns a row count, and all three
 * go through RunAsync.
 */
using Microsoft.Data.SqlClient;

namespace QRmenuService.Services;

/// <summary>Obsaren 的 SQL Server 连接：连接参数来自 DbSettingsStore。</summary>
public class SqlServerDb
{
    private readonly DbSettingsStore _settings;

    public SqlServerDb(DbSettingsStore settings)
    {
        _settings = settings;
    }

    public SqlConnection CreateConnection()
    {
        // The settings are read on every call, so saved changes apply to the next connection
        // without a restart.
        var s = _settings.Get();
        // ConnectTimeout is kept at 1 or more because SqlClient treats 0 as no limit; a setting of
        // 0 or -5 becomes 1 second.
        var b = new SqlConnectionStringBuilder
        {
            DataSource = s.SqlServer,
            InitialCatalog = s.Database,
            UserID = s.User,
            Password = s.Password,
            Encrypt = s.Encrypt,
            TrustServerCertificate = s.TrustServerCertificate,
            ConnectTimeout = Math.Max(1, s.TimeoutSeconds)
        };
        return new SqlConnection(b.ConnectionString);
    }

    public async Task<List<Dictionary<string, object?>>> QueryAsync(string sql, Action<SqlParameterCollection>? bind = null, SqlTransaction? tx = null)
    {
        return await RunAsync(tx, sql, bind, async cmd =>
        {
            var list = new List<Dictionary<string, object?>>();
            await using var rd = await cmd.ExecuteReaderAsync();
            while (await rd.ReadAsync())
            {
                // Keys are case-insensitive, so callers can read StoreName or storename. DBNull
                // becomes null, and a column name that repeats keeps the last column's value.
                var dict = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                for (var i = 0; i < rd.FieldCount; i++) dict[rd.GetName(i)] = rd.IsDBNull(i) ? null : rd.GetValue(i);
                list.Add(dict);
            }
            return list;
        });
    }

    public async Task<object?> ScalarAsync(string sql, Action<SqlParameterCollection>? bind = null, SqlTransaction? tx = null)
    {
        var x = await RunAsync(tx, sql, bind, cmd => cmd.ExecuteScalarAsync());
        // ExecuteScalarAsync gives null when there are no rows and DBNull when the first column is
        // NULL; both come back as null.
        return x == DBNull.Value ? null : x;
    }

    /// <summary>
    /// ExecuteAsync takes no transaction, so it always runs on its own connection and commits by
    /// itself. It returns the number of affected rows.
    /// </summary>
    public Task<int> ExecuteAsync(string sql, Action<SqlParameterCollection>? bind = null)
        => RunAsync(null, sql, bind, cmd => cmd.ExecuteNonQueryAsync());

    // 有事务时用事务的连接，否则开一个新连接。
    private async Task<T> RunAsync<T>(SqlTransaction? tx, string sql, Action<SqlParameterCollection>? bind, Func<SqlCommand, Task<T>> run)
    {
        // With a transaction, own stays null and the caller's already open connection is used and
        // left open. Otherwise the new connection is disposed when run finishes, so run must
        // finish reading before it returns.
        await using var own = tx == null ? CreateConnection() : null;
        if (own != null) await own.OpenAsync();
        await using var cmd = (tx?.Connection ?? own!).CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        // The command timeout uses the same floor of 1 second as the connect timeout, since 0
        // would let a command run without limit.
        cmd.CommandTimeout = Math.Max(1, _settings.Get().TimeoutSeconds);
        bind?.Invoke(cmd.Parameters);
        return await run(cmd);
    }
}
