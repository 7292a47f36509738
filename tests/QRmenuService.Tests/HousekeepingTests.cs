/*
 * Checks the log file and the daily QR cart cleanup. The log test writes dated lines and an
 * exception, trims the log to three days and reads the file back. The cleanup test starts extra
 * hosts through Program.BuildWebApp on a free port and steers them with the date marker file. A
 * marker from yesterday makes the next host empty QRCart and raise the desks' cart versions, while
 * a marker from today leaves both unchanged.
 */
using System.Globalization;
using QRmenuService.Services;

namespace QRmenuService.Tests;

/// <summary>The log and its trim, and the daily QR cart cleanup (desk 6's version; a cart row with a hold that is not open).</summary>
public class HousekeepingTests(ServiceFixture f)
{
    [Fact]
    public void AppLog_WritesLogAndTrimKeepsOnlyLinesNewerThanCut()
    {
        var log = Path.Combine(AppContext.BaseDirectory, "Data", "qrmenu.log");
        var id = Guid.NewGuid().ToString("N");
        // The timestamps use the log's own format, so the trim can parse them.
        string At(int daysAgo) => DateTime.Now.AddDays(-daysAgo).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        var nl = Environment.NewLine;
        // Writes an entry 5 days old with a continuation line, then an entry 2 days old. The id
        // keeps the assertions to this test's lines.
        File.AppendAllText(log, $"[{At(5)}] old {id}{nl}old detail {id}{nl}[{At(2)}] recent {id}{nl}");
        AppLog.Write(new InvalidOperationException("new " + id));

        // With a cut of 3 days, the 5-day entry and its continuation line are removed and the
        // 2-day entry stays.
        AppLog.TrimToLastDays(3);

        var text = File.ReadAllText(log);
        Assert.DoesNotContain("old " + id, text);
        Assert.DoesNotContain("old detail " + id, text);
        Assert.Contains($"] recent {id}", text);
        // An exception is logged as "ERROR:" with its message, followed on the next line by the
        // exception's full ToString.
        Assert.Contains($"] ERROR: new {id}{nl}System.InvalidOperationException: new {id}", text);
    }

    [Fact]
    public async Task QrCartCleanup_EmptiesCartOncePerDayAndBumpsDeskCartVersions()
    {
        // The shared host is touched first so that its own cleanup has already run and the later
        // effect comes from the extra host.
        await f.Get("/api/domicilio/zones"); // QR tables made; this host's cleanup done
        var marker = Path.Combine(ServiceFixture.ExeDir, "Data", "qr_cart_cleanup.date");
        const string addRow = "INSERT INTO dbo.QRCart(DeskID, HoldID, ProductID, ProductName, Qty) VALUES(6, 999999, 1, N'Rollitos de primavera', 1)";
        const string rows = "SELECT COUNT(1) FROM dbo.QRCart";
        async Task<int> StartAnotherHost()
        {
            // Port 0 lets the operating system pick a free port, and app.Urls holds the actual
            // address after StartAsync.
            await using var app = Program.BuildWebApp(["--urls", "http://127.0.0.1:0"]);
            await app.StartAsync(TestContext.Current.CancellationToken);
            using var http = new HttpClient { BaseAddress = new Uri(app.Urls.First()) };
            var v = System.Text.Json.JsonDocument.Parse(await http.GetStringAsync("/api/qr/cart/version?deskId=6&holdId=999999", TestContext.Current.CancellationToken)).RootElement;
            await app.StopAsync(TestContext.Current.CancellationToken);
            return v.GetProperty("version").GetInt32();
        }

        await f.Scalar(addRow);
        // A marker dated yesterday makes the next host's cleanup due.
        File.WriteAllText(marker, DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd"));
        var before = Convert.ToInt32(await f.Scalar("SELECT QRCartVersion FROM dbo.DeskTable WHERE DeskID=6"));
        var version = await StartAnotherHost();
        Assert.Equal(0, Convert.ToInt32(await f.Scalar(rows)));
        Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), File.ReadAllText(marker).Trim());
        // The version route shows that desk 6's counter rose above its value from before the
        // cleanup.
        Assert.True(version > before, $"{version} > {before}");
        // After the cleanup, every desk has a non-zero cart version.
        Assert.Equal(0, Convert.ToInt32(await f.Scalar("SELECT COUNT(1) FROM dbo.DeskTable WHERE ISNULL(QRCartVersion,0)=0")));

        // once a day: a host started again the same day leaves the cart alone
        await f.Scalar(addRow);
        // On the same day the marker already holds today's date, so the version stays the same and
        // the new row survives. The finally block removes the row whatever the outcome.
        try { Assert.Equal(version, await StartAnotherHost()); Assert.Equal(1, Convert.ToInt32(await f.Scalar(rows))); }
        finally { await f.Scalar("DELETE FROM dbo.QRCart WHERE HoldID=999999"); }
    }
}
