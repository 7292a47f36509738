using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.SqlClient;
using SqlServerStandIn;

[assembly: AssemblyFixture(typeof(QRmenuService.Tests.ServiceFixture))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QRmenuService.Tests;

/// <summary>The SQL Server stand-in on a fresh seeded database, and the service's web host started behind the licence check.</summary>
public sealed class ServiceFixture : IAsyncLifetime
{
    public static readonly string ExeDir = Path.GetDirectoryName(Environment.ProcessPath)!;
    private TdsServer? _sql;
    private WebApplication? _app;
    public HttpClient Http { get; private set; } = null!;
    public int Port { get; private set; }
    public string ConnectionString { get; private set; } = "";

    public async ValueTask InitializeAsync()
    {
        var db = Path.Combine(Path.GetTempPath(), $"qrmenu-test-{Guid.NewGuid():N}.db");
        _sql = new TdsServer(new SqlEngine(db, Path.Combine(AppContext.BaseDirectory, "seed.sql")));
        ConnectionString = $"Server=127.0.0.1,{_sql.Start(0)};Database=Obsaren;User Id=sa;Password=standin;";
        File.WriteAllText(Path.Combine(ExeDir, "dbconfig"), ConnectionString);
        Directory.CreateDirectory(Path.Combine(ExeDir, "Data"));
        foreach (var f in new[] { "obsaren-settings.json", "qr_cart_cleanup.date" })
            File.Delete(Path.Combine(ExeDir, "Data", f));
        _app = Program.BuildWebApp(["--urls", "http://0.0.0.0:0"]);
        await _app.StartAsync();
        Port = new Uri(_app.Urls.First()).Port;
        Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{Port}") };
    }

    public async ValueTask DisposeAsync()
    {
        Http.Dispose();
        await _app!.DisposeAsync();
        _sql!.Stop();
    }

    public async Task<JsonElement> Get(string path)
    {
        var res = await Http.GetAsync(path);
        Assert.True(res.IsSuccessStatusCode, $"{path}: {(int)res.StatusCode} {await res.Content.ReadAsStringAsync()}");
        return JsonDocument.Parse(await res.Content.ReadAsStringAsync()).RootElement;
    }

    public async Task<HttpResponseMessage> Post(string path, object? body = null)
        => await Http.PostAsJsonAsync(path, body ?? new { });

    /// <summary>POSTs and asserts success; the JSON answer, if any.</summary>
    public async Task<JsonElement> Ok(string path, object? body = null)
    {
        var res = await Post(path, body);
        var text = await res.Content.ReadAsStringAsync();
        Assert.True(res.IsSuccessStatusCode, $"{path}: {(int)res.StatusCode} {text}");
        return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement;
    }

    /// <summary>Asserts that a call (a POST by default) is refused with the message.</summary>
    public async Task Refused(string message, string path, object? body = null) => await Refused(message, await Post(path, body));

    public static async Task Refused(string message, HttpResponseMessage res)
    {
        Assert.Equal(HttpStatusCode.BadRequest, res.StatusCode);
        Assert.Equal(message, await res.Content.ReadAsStringAsync());
    }

    /// <summary>Sets QR settings for the body and puts the previous ones back afterwards (the settings are shared by all tests).</summary>
    public async Task WithQrConfig(Action<JsonObject> set, Func<Task> body)
    {
        var old = JsonNode.Parse(await Http.GetStringAsync("/api/qr/config"))!.AsObject();
        var cfg = old.DeepClone().AsObject();
        set(cfg);
        Assert.True((await Post("/api/qr/config", cfg)).IsSuccessStatusCode);
        try { await body(); }
        finally { await Post("/api/qr/config", old); }
    }

    /// <summary>Runs a query straight on the database, for checks and setup that the API does not show.</summary>
    public async Task<object?> Scalar(string sql)
    {
        await using var conn = new SqlConnection(ConnectionString + "Encrypt=False;");
        await conn.OpenAsync();
        await using var cmd = new SqlCommand(sql, conn);
        var v = await cmd.ExecuteScalarAsync();
        return v == DBNull.Value ? null : v;
    }
}
