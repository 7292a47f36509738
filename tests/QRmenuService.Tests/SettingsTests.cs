/*
 * Checks the settings endpoints against the dbconfig file, the settings JSON file under Data, and
 * the address a request comes from, using the shared host. Tests that rewrite a file on disk put
 * it back in finally, because later tests read the same files.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.Data.SqlClient;

namespace QRmenuService.Tests;

public class SettingsTests(ServiceFixture f)
{
    /// <summary>
    /// Three dbconfig forms are tried: a plain connection string, key=value lines with a # comment
    /// and a Base64 Pwd, and key=value lines whose Pwd is expected back as written. Each form must
    /// give the same server, database and user, the expected password and a successful
    /// /api/db/test. dbconfig is then restored to the fixture's connection string.
    /// </summary>
    [Fact]
    public async Task DbConfig_IsReadAsConnectionStringAndAsKeyValueLinesWithBase64Password()
    {
        var path = Path.Combine(ServiceFixture.ExeDir, "dbconfig");
        // The fixture's host and port, written into each form so that every one points at the same
        // database.
        var server = new SqlConnectionStringBuilder(f.ConnectionString).DataSource;
        try
        {
            foreach (var (text, password) in new[]
            {
                ($"Data Source={server};Initial Catalog=Obsaren;User ID=sa;Password=standin;", "standin"),
                ($"# Obsaren\nServer={server}\nDatabase=Obsaren\nUid=sa\nPwd={Convert.ToBase64String("standin"u8.ToArray())}\n", "standin"),
                ($"Server={server}\nDatabase=Obsaren\nUid=sa\nPwd=sa123456\n", "sa123456"),
            })
            {
                File.WriteAllText(path, text);
                var s = await f.Get("/api/settings");
                Assert.Equal(server, s.GetProperty("sqlServer").GetString());
                Assert.Equal("Obsaren", s.GetProperty("database").GetString());
                Assert.Equal("sa", s.GetProperty("user").GetString());
                Assert.Equal(password, s.GetProperty("password").GetString());
                Assert.Equal("连接成功：Obsaren", await f.Http.GetStringAsync("/api/db/test", TestContext.Current.CancellationToken));
            }
        }
        finally { File.WriteAllText(path, f.ConnectionString); }
    }

    /// <summary>
    /// Calls the same host through the machine's first IPv4 address that is up and not loopback, so
    /// the request does not come from loopback; this works because the fixture listens on 0.0.0.0.
    /// First throws if no such address exists. Every settings write answers 403, while a read still
    /// answers 200.
    /// </summary>
    [Fact]
    public async Task SettingsWrites_AreRefusedFromOtherMachines()
    {
        var lan = NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address)
            .First(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a));
        using var http = new HttpClient { BaseAddress = new Uri($"http://{lan}:{f.Port}") };
        foreach (var path in new[] { "/api/settings", "/api/qr/config", "/api/qr/desks/generate?baseUrl=http://menu.example.com" })
            Assert.Equal(HttpStatusCode.Forbidden, (await http.PostAsJsonAsync(path, new { }, TestContext.Current.CancellationToken)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await http.GetAsync("/api/settings", TestContext.Current.CancellationToken)).StatusCode);
    }

    /// <summary>
    /// Printer fields are saved to the settings file under Data and read back. The timeoutSeconds
    /// of 30 sent here is not kept; the value from appsettings, 8, comes back instead. The file's
    /// earlier content, or its absence, is restored afterwards.
    /// </summary>
    [Fact]
    public async Task PrinterSettings_AreSavedAndReadBackMergedWithAppsettings()
    {
        var file = Path.Combine(ServiceFixture.ExeDir, "Data", "obsaren-settings.json");
        var before = File.Exists(file) ? File.ReadAllText(file) : null;
        try
        {
            var res = await f.Post("/api/settings", new { budgetPrinterIp = "127.0.0.1", budgetPrinterPort = 9300, paperWidthMm = 58, timeoutSeconds = 30 });
            Assert.Equal(HttpStatusCode.OK, res.StatusCode);

            var s = await f.Get("/api/settings");
            Assert.Equal("127.0.0.1", s.GetProperty("budgetPrinterIp").GetString());
            Assert.Equal(9300, s.GetProperty("budgetPrinterPort").GetInt32());
            Assert.Equal(58, s.GetProperty("paperWidthMm").GetInt32());
            // connection options stay those of appsettings, the server that of dbconfig
            Assert.Equal(8, s.GetProperty("timeoutSeconds").GetInt32());
            Assert.True(s.GetProperty("trustServerCertificate").GetBoolean());
            Assert.Equal(new SqlConnectionStringBuilder(f.ConnectionString).DataSource, s.GetProperty("sqlServer").GetString());
        }
        finally
        {
            if (before == null) File.Delete(file); else File.WriteAllText(file, before);
        }
    }
}
