// Stand-in for Microsoft SQL Server (not the real server): listens on 127.0.0.1, speaks enough TDS for
// Microsoft.Data.SqlClient and runs the statements on a SQLite file. Usage: <port> <sqlite-db-file> [seed.sql]
using SqlServerStandIn;

if (args.Length < 2 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("usage: SqlServerStandIn <port> <sqlite-db-file> [seed.sql]");
    return 2;
}
string? seed = args.Length > 2 ? args[2] : Path.Combine(AppContext.BaseDirectory, "seed.sql");
if (args.Length <= 2 && !File.Exists(seed)) seed = null;
var server = new TdsServer(new SqlEngine(args[1], seed));
port = server.Start(port);
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{port}");
await Task.Delay(Timeout.Infinite);
return 0;
