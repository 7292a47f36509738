/*
 * Starts the program two ways: through the licence-checked entry point, which is expected to stop
 * before hosting, and by building the web host directly.
 */
using System.Net;
using QRmenuService;

namespace QRmenuService.Tests;

public class StartTests
{
    /// <summary>
    /// Console output is captured and then restored in finally. Without a licence, TryStartAsync
    /// returns false after printing a QR_ device id and an offline status.
    /// </summary>
    [Fact]
    public async Task Start_WithoutLicence_PrintsDeviceIdAndDoesNotStartHost()
    {
        var output = new StringWriter();
        var original = Console.Out;
        Console.SetOut(output);
        bool started;
        try { started = await Program.TryStartAsync(["--urls", "http://127.0.0.1:0"]); }
        finally { Console.SetOut(original); }

        Assert.False(started);
        var text = output.ToString();
        Assert.Contains("DeviceId: QR_", text);
        Assert.Contains("Status: offline", text);
    }

    [Fact]
    public async Task WebHost_StartsAndAnswersOverHttp()
    {
        // Port 0 lets the system pick a free port, read back from app.Urls, so this host runs
        // beside the fixture's host.
        await using var app = Program.BuildWebApp(["--urls", "http://127.0.0.1:0"]);
        await app.StartAsync(TestContext.Current.CancellationToken);
        using var http = new HttpClient { BaseAddress = new Uri(app.Urls.First()) };

        var res = await http.GetAsync("/api/settings", TestContext.Current.CancellationToken);

        Assert.Equal(HttpStatusCode.OK, res.StatusCode);
        Assert.Contains("\"budgetPrinterPort\":9100", await res.Content.ReadAsStringAsync(TestContext.Current.CancellationToken));
        await app.StopAsync(TestContext.Current.CancellationToken);
    }
}
