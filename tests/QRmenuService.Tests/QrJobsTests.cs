/*
 * Drives the customer-facing QR endpoints over HTTP against the shared service host from
 * ServiceFixture, and checks the answers through the API or, where the API shows nothing, by SQL
 * run straight on the database. Each test wraps its work in WithConfig, which saves the shared QR
 * settings, applies an open-all-day baseline plus the test's own changes, and restores the old
 * settings afterwards. Desks are freed with CloseDesk and opened with OpenDesk, and the hold id
 * read back from table-status is what the cart and submit calls carry. Token builds desk tokens as
 * the service accepts them, so bootstrap calls and QR URLs can be compared exactly.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using QRCoder;

namespace QRmenuService.Tests;

/// <summary>QR settings, QR codes, the customer's table, the shared QR cart and the QR order (desks 4 and 6 only).</summary>
public class QrJobsTests(ServiceFixture f)
{
    /// <summary>
    /// Lower-case hex MD5 of the desk id's decimal text: desk 6 hashes the one-character string "6"
    /// into 32 hex characters. Bootstrap also accepts the upper-case form, as the customer-table
    /// test shows.
    /// </summary>
    private static string Token(int deskId) => Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(deskId.ToString())));

    /// <summary>Sets QR settings for the body, ordering open at any time, and puts the previous ones back afterwards.</summary>
    private Task WithConfig(Action<JsonObject> set, Func<Task> body) => f.WithQrConfig(c =>
    {
        // An empty receive-time JSON leaves ordering open at every hour, and allowOrder is forced
        // on. Both are set before the test's own action runs, so a test can still override either
        // of them.
        c["receiveTimeJson"] = "";
        c["allowOrder"] = true;
        set(c);
    }, body);

    /// <summary>The POS closes the desk's bill (setup straight on the database).</summary>
    private async Task CloseDesk(int deskId)
    {
        // Marks the desk's holds Status 1, then clears the desk's status, hold id, hold number and
        // open time, so the next open-table finds an empty desk.
        await f.Scalar($"UPDATE dbo.HoldHeader SET Status=1 WHERE DeskID={deskId}");
        await f.Scalar($"UPDATE dbo.DeskTable SET Status=0, CurrentHoldID=NULL, CurrentHoldNo=NULL, OpenTime=NULL WHERE DeskID={deskId}");
    }

    /// <summary>
    /// No password is sent, so callers turn allowSelfOpenTable on first; the current hold id is
    /// then read back from table-status.
    /// </summary>
    private async Task<int> OpenDesk(int deskId)
    {
        await f.Ok("/api/qr/open-table", new { deskId, password = "" });
        return (await f.Get($"/api/qr/table-status?deskId={deskId}")).GetProperty("holdId").GetInt32();
    }

    /// <summary>
    /// Reads the itemCount field from the version endpoint, which also reports the cart version and
    /// totalQty.
    /// </summary>
    private async Task<int> CartCount(int deskId, int holdId)
        => (await f.Get($"/api/qr/cart/version?deskId={deskId}&holdId={holdId}")).GetProperty("itemCount").GetInt32();

    private static decimal Dec(JsonElement e, string name) => e.GetProperty(name).GetDecimal();

    /// <summary>
    /// Reading the config is expected to have created the QRCart and DomicilioCustomer tables, the
    /// QRCartVersion and DomicilioOrderNo columns and the cart index before any setting is written.
    /// The saved values then show that non-ASCII text round-trips, that an empty theme colour comes
    /// back as #d92323 and that a zero delivery wait comes back as 45 minutes.
    /// </summary>
    [Fact]
    public async Task QrSettings_MakesQrTablesAndSavesSettings()
    {
        Assert.Equal(1, (await f.Get("/api/qr/config")).GetProperty("id").GetInt32());
        Assert.NotNull(await f.Scalar("SELECT OBJECT_ID('dbo.QRCart','U')"));
        Assert.NotNull(await f.Scalar("SELECT OBJECT_ID('dbo.DomicilioCustomer','U')"));
        Assert.NotNull(await f.Scalar("SELECT COL_LENGTH('dbo.DeskTable','QRCartVersion')"));
        Assert.NotNull(await f.Scalar("SELECT COL_LENGTH('dbo.HoldHeader','DomicilioOrderNo')"));
        Assert.Equal(1L, Convert.ToInt64(await f.Scalar("SELECT COUNT(1) FROM sys.indexes WHERE name='IX_QRCart_Desk_Hold' AND object_id=OBJECT_ID('dbo.QRCart')")));

        await WithConfig(c =>
        {
            c["noticeTitle"] = "Hola ñ 你好";
            c["showZeroPrice"] = false;
            c["themeColor"] = "";
            c["domicilioDeliveryWaitMinutes"] = 0;
            c["smtpPassword"] = "s3cret";
        }, async () =>
        {
            var back = await f.Get("/api/qr/config");
            Assert.Equal("Hola ñ 你好", back.GetProperty("noticeTitle").GetString());
            Assert.False(back.GetProperty("showZeroPrice").GetBoolean());
            Assert.Equal("#d92323", back.GetProperty("themeColor").GetString());
            Assert.Equal(45, back.GetProperty("domicilioDeliveryWaitMinutes").GetInt32());
            Assert.Equal("s3cret", back.GetProperty("smtpPassword").GetString());
            // No DPAPI here: EncryptQrSecret falls back to storing the text as given.
            Assert.Equal("s3cret", await f.Scalar("SELECT SmtpPassword FROM dbo.QRconfig WHERE ID=1"));
        });
    }

    /// <summary>
    /// With cloudUrl blank, generating without a baseUrl is refused with 400 and a plain-text
    /// message.
    /// </summary>
    [Fact]
    public async Task QrCodes_GeneratesDeskUrlsAndPostersOfThem()
    {
        // Reference image: the PNG that QRCoder draws for a URL at error-correction level Q with
        // 10 pixels per module.
        static byte[] Qr(string url) { using var d = new QRCodeGenerator().CreateQrCode(url, QRCodeGenerator.ECCLevel.Q); return new PngByteQRCode(d).GetGraphic(10); }
        await WithConfig(c => c["cloudUrl"] = "", async () =>
        {
            await f.Refused("请先填写二维码访问地址。", "/api/qr/desks/generate");

            // Given a baseUrl, the list starts with the pseudo desks -1 (mode=self) and -2
            // (mode=domicilio), and each real desk gets index.html?id= plus its Token.
            var list = await f.Ok("/api/qr/desks/generate?baseUrl=" + Uri.EscapeDataString("https://qr.example.com/QRmenu/"));
            var desks = list.EnumerateArray().ToDictionary(d => d.GetProperty("deskId").GetInt32(), d => d.GetProperty("qrUrl").GetString()!);
            Assert.Equal([-1, -2], list.EnumerateArray().Take(2).Select(d => d.GetProperty("deskId").GetInt32()));
            Assert.Equal("https://qr.example.com/QRmenu/index.html?mode=self", desks[-1]);
            Assert.Equal("https://qr.example.com/QRmenu/index.html?mode=domicilio", desks[-2]);
            Assert.Equal("https://qr.example.com/QRmenu/index.html?id=" + Token(4), desks[4]);
            Assert.Equal("https://qr.example.com/QRmenu/index.html?id=" + Token(6), desks[6]);
            // Only the scheme and host of the given base are saved as cloudUrl, yet the next call
            // without baseUrl rebuilds the same /QRmenu/ URL, so the service adds that path
            // itself.
            Assert.Equal("https://qr.example.com", (await f.Get("/api/qr/config")).GetProperty("cloudUrl").GetString());
            Assert.Equal(desks[6], (await f.Get("/api/qr/desks")).EnumerateArray().Single(d => d.GetProperty("deskId").GetInt32() == 6).GetProperty("qrUrl").GetString());
            // Without a base URL the saved one is used.
            Assert.Equal(desks[4], (await f.Ok("/api/qr/desks/generate")).EnumerateArray().Single(d => d.GetProperty("deskId").GetInt32() == 4).GetProperty("qrUrl").GetString());

            foreach (var id in new[] { 4, 6, -1, -2 })
            {
                var res = await f.Http.GetAsync($"/api/qr/desks/{id}/poster");
                Assert.Equal("image/png", res.Content.Headers.ContentType?.MediaType);
                var png = await res.Content.ReadAsByteArrayAsync();
                // The header bytes are checked first, then the whole file is compared byte for
                // byte with the QRCoder rendering of the same desk URL, pseudo desks included.
                Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, png[..8]);
                Assert.Equal(Qr(desks[id]), png);
            }
            // A desk id that does not exist gets 404.
            Assert.Equal(HttpStatusCode.NotFound, (await f.Http.GetAsync("/api/qr/desks/999/poster")).StatusCode);
        });
    }

    /// <summary>
    /// Desk 6 starts closed, self-open is off and a password is required. The test follows the
    /// customer's path through status, bootstrap, open-table and the self-desks list.
    /// </summary>
    [Fact]
    public async Task CustomerTable_BootstrapsByTokenAndOpensWithPassword()
    {
        await CloseDesk(6);
        await WithConfig(c => { c["allowSelfOpenTable"] = false; c["openTablePassword"] = "7391"; }, async () =>
        {
            // Before opening, the desk reports mode "open" and priceLevel 2, the level of its
            // zone.
            var status = await f.Get("/api/qr/table-status?deskId=6");
            Assert.Equal("open", status.GetProperty("mode").GetString());
            Assert.Equal(2, status.GetProperty("priceLevel").GetInt32());

            var boot = await f.Get("/api/qr/bootstrap?id=" + Token(6));
            var desk = boot.GetProperty("desk");
            Assert.Equal("T2", desk.GetProperty("deskNo").GetString());
            Assert.Equal(2, desk.GetProperty("priceLevel").GetInt32());
            Assert.False(desk.GetProperty("hasOpenHold").GetBoolean());
            Assert.True(boot.GetProperty("canSubmit").GetBoolean());
            Assert.Equal([1, 2, 3, 4], boot.GetProperty("categories").EnumerateArray().Select(c => c.GetProperty("categoryId").GetInt32()));
            Assert.Equal(14, boot.GetProperty("allergens").GetArrayLength());

            // A token that is not in token form and a 32-character token of zeros each get 400
            // with their own plain-text message.
            foreach (var (token, message) in new[] { ("xyz", "二维码无效或已过期。"), (new string('0', 32), "二维码桌台不存在或已禁用。") })
            {
                var res = await f.Http.GetAsync("/api/qr/bootstrap?id=" + token);
                Assert.Equal(HttpStatusCode.BadRequest, res.StatusCode);
                Assert.Equal(message, await res.Content.ReadAsStringAsync());
            }

            // A wrong password is refused. The right one opens the desk with Status 1 and a
            // current hold, and after that table-status switches to mode "menu" with the same
            // hold.
            await f.Refused("开台密码错误。", "/api/qr/open-table", new { deskId = 6, password = "1111" });
            var opened = (await f.Ok("/api/qr/open-table", new { deskId = 6, password = "7391" })).GetProperty("desk");
            Assert.Equal(1, opened.GetProperty("status").GetInt32());
            var holdId = opened.GetProperty("currentHoldId").GetInt32();

            status = await f.Get("/api/qr/table-status?deskId=6");
            Assert.Equal("menu", status.GetProperty("mode").GetString());
            Assert.Equal(holdId, status.GetProperty("holdId").GetInt32());
            // An upper-case token finds the same desk, so token matching ignores case.
            Assert.Equal(holdId, (await f.Get("/api/qr/bootstrap?id=" + Token(6).ToUpperInvariant())).GetProperty("desk").GetProperty("currentHoldId").GetInt32());

            // self-desks lists each desk with its token and current hold, and zonaOrder gives the
            // zones as Salon, Terraza.
            var self = await f.Get("/api/qr/self-desks");
            var six = self.GetProperty("desks").EnumerateArray().Single(d => d.GetProperty("deskId").GetInt32() == 6);
            Assert.Equal(Token(6), six.GetProperty("token").GetString());
            Assert.Equal(holdId, six.GetProperty("currentHoldId").GetInt32());
            Assert.Equal(["Salon", "Terraza"], self.GetProperty("zonaOrder").EnumerateArray().Select(z => z.GetString()));
        });
    }

    /// <summary>
    /// Desk 4 is opened with self-open on and zero prices shown. Product 7 gets a three-byte image
    /// so that its cart line carries one; finally clears the image again because the database is
    /// shared by all tests.
    /// </summary>
    [Fact]
    public async Task QrCart_AddsListsChangesAndClearsLines()
    {
        await WithConfig(c => { c["allowSelfOpenTable"] = true; c["showZeroPrice"] = true; }, async () =>
        {
            var holdId = await OpenDesk(4);
            await f.Scalar("UPDATE dbo.Articulo SET Image=CAST('PNG' AS varbinary(max)) WHERE ProductID=7");
            try
            {
                // Worked totals: the combo main costs 12.00 and its child 1.50 (the catalogue's
                // extra price, not the 1.0 sent); product 4 costs 2 × 6.50 with the catalogue
                // condiment and product 7 costs 3 × 2.50. That gives 12 + 1.5 + 13 + 7.5 = 34.00
                // and totalQty 1 + 1 + 2 + 3 = 7.
                var sum = await f.Ok("/api/qr/cart/add", new
                {
                    deskId = 4, holdId, clientKey = "k4", items = new object[]
                    {
                        new { productId = 9, qty = 1, isComboMain = true, comboLocalId = "m" },
                        // the page's own prices are stale: the catalogue's extra price and condiment amount count
                        new { productId = 5, qty = 1, comboParentLocalId = "m", comboGroupName = "Plato principal", comboExtraPrice = 1.0 },
                        new { productId = 4, qty = 2, condimentText = "Extra de salsa", condimentAmount = 0 },
                        new { productId = 7, qty = 3 },
                    }
                });
                Assert.Equal(4, sum.GetProperty("itemCount").GetInt32());
                // A lone combo child for product 7 is refused with the same message as an unknown
                // product; its parent id "m" is not in this request and product 7 is not among
                // combo 9's options. The totalQty of 7 below shows that nothing was added.
                await f.Refused("菜品已下架或不存在。", "/api/qr/cart/add", new { deskId = 4, holdId, items = new object[] { new { productId = 7, qty = 1, comboParentLocalId = "m" } } });
                Assert.Equal(34m, Dec(sum, "totalAmount"));
                var version = await f.Get($"/api/qr/cart/version?deskId=4&holdId={holdId}");
                Assert.Equal(sum.GetProperty("version").GetInt32(), version.GetProperty("version").GetInt32());
                Assert.Equal(7m, Dec(version, "totalQty"));

                var l = (await f.Get($"/api/qr/cart?deskId=4&holdId={holdId}")).EnumerateArray().ToList();
                Assert.Equal([9, 5, 4, 7], l.Select(x => x.GetProperty("productId").GetInt32()));
                // lineType is 1 for the combo main, 2 for its child and 0 for plain lines, and the
                // child points at the main's cartId.
                Assert.Equal([1, 2, 0, 0], l.Select(x => x.GetProperty("lineType").GetInt32()));
                Assert.Equal(l[0].GetProperty("cartId").GetInt32(), l[1].GetProperty("comboParentCartID").GetInt32());
                // Prices include tax: 12 / 1.10 = 10.909 rounds to a 10.91 subtotal, leaving 1.09
                // of tax.
                Assert.Equal([10.91m, 1.09m, 12m], new[] { Dec(l[0], "lineSubtotal"), Dec(l[0], "lineTax"), Dec(l[0], "lineTotal") });
                Assert.Equal(1.5m, Dec(l[1], "unitPrice"));
                // 13 / 1.10 = 11.818 gives 11.82 and 1.18.
                Assert.Equal([6.5m, 11.82m, 1.18m, 13m], new[] { Dec(l[2], "unitPrice"), Dec(l[2], "lineSubtotal"), Dec(l[2], "lineTax"), Dec(l[2], "lineTotal") });
                Assert.Equal("Extra de salsa", l[2].GetProperty("condimentText").GetString());
                Assert.Equal("3", l[2].GetProperty("allergenCodes").GetString());
                // These figures match 21% tax: 7.50 / 1.21 = 6.198 gives 6.20 and 1.30.
                Assert.Equal([6.20m, 1.30m, 7.5m], new[] { Dec(l[3], "lineSubtotal"), Dec(l[3], "lineTax"), Dec(l[3], "lineTotal") });
                // imageBase64 is the image column set above, in Base64.
                Assert.Equal("UE5H", l[3].GetProperty("imageBase64").GetString());

                // Setting the main to qty 2 also doubles its child: 24 + 3 + 13 + 7.5 = 47.5.
                Assert.Equal(47.5m, Dec(await f.Ok("/api/qr/cart/qty", new { deskId = 4, holdId, cartId = l[0].GetProperty("cartId").GetInt32(), qty = 2 }), "totalAmount"));
                // The remark is trimmed when saved, as the read-back below shows.
                await f.Ok("/api/qr/cart/remark", new { deskId = 4, holdId, cartId = l[2].GetProperty("cartId").GetInt32(), itemRemark = "  sin sal " });
                l = (await f.Get($"/api/qr/cart?deskId=4&holdId={holdId}")).EnumerateArray().ToList();
                Assert.Equal([2m, 2.73m, 0.27m, 3m], new[] { Dec(l[1], "qty"), Dec(l[1], "lineSubtotal"), Dec(l[1], "lineTax"), Dec(l[1], "lineTotal") });
                Assert.Equal("sin sal", l[2].GetProperty("itemRemark").GetString());

                // Deleting the combo main also removes its child, which leaves two lines: 13 + 7.5
                // = 20.5.
                var left = await f.Ok("/api/qr/cart/delete", new { deskId = 4, holdId, cartId = l[0].GetProperty("cartId").GetInt32() });
                Assert.Equal(2, left.GetProperty("itemCount").GetInt32());
                Assert.Equal(20.5m, Dec(left, "totalAmount"));

                // Clear takes only the desk id, empties the cart and still moves the version past
                // the last one.
                await f.Ok("/api/qr/cart/clear?deskId=4");
                var cleared = await f.Get($"/api/qr/cart/version?deskId=4&holdId={holdId}");
                Assert.Equal(0, cleared.GetProperty("itemCount").GetInt32());
                Assert.True(cleared.GetProperty("version").GetInt32() > left.GetProperty("version").GetInt32());
            }
            finally { await f.Scalar("UPDATE dbo.Articulo SET Image=NULL WHERE ProductID=7"); }
        });
    }

    /// <summary>
    /// Each refusal leaves the cart empty. A request that has one valid item and one qty-100 item
    /// adds neither line.
    /// </summary>
    [Fact]
    public async Task QrCart_RefusesOver99HiddenZeroPriceAndMissingLines()
    {
        await WithConfig(c => { c["allowSelfOpenTable"] = true; c["showZeroPrice"] = false; }, async () =>
        {
            var holdId = await OpenDesk(4);
            await f.Refused("单个菜品数量不能超过99。", "/api/qr/cart/add", new { deskId = 4, holdId, items = new[] { new { productId = 6, qty = 1 }, new { productId = 6, qty = 100 } } });
            await f.Refused("当前配置不允许提交0价菜品。", "/api/qr/cart/add", new { deskId = 4, holdId, items = new[] { new { productId = 3, qty = 1 } } });
            await f.Refused("购物车明细不存在。", "/api/qr/cart/qty", new { deskId = 4, holdId, cartId = 999999, qty = 1 });
            await f.Refused("购物车明细不存在。", "/api/qr/cart/remark", new { deskId = 4, holdId, cartId = 999999, itemRemark = "x" });
            Assert.Equal(0, await CartCount(4, holdId));
        });
        // The second block reuses desk 4, still open from the first block, and reads its hold
        // again. With showZeroPrice on, the zero-priced product 3 is accepted, and the cart is
        // cleared afterwards for later tests.
        await WithConfig(c => c["showZeroPrice"] = true, async () =>
        {
            var holdId = (await f.Get("/api/qr/table-status?deskId=4")).GetProperty("holdId").GetInt32();
            Assert.Equal(1, (await f.Ok("/api/qr/cart/add", new { deskId = 4, holdId, items = new[] { new { productId = 3, qty = 1 } } })).GetProperty("itemCount").GetInt32());
            await f.Ok("/api/qr/cart/clear?deskId=4");
        });
    }

    /// <summary>
    /// Desk 6 starts closed. Self-open lets it open with a configured password still set, and
    /// turning allowOrder off closes every ordering path.
    /// </summary>
    [Fact]
    public async Task OpenTable_SelfOpenNeedsNoPassword_AndAllowOrderOffRefusesOrdering()
    {
        await CloseDesk(6);
        await WithConfig(c => { c["allowSelfOpenTable"] = true; c["openTablePassword"] = "7391"; }, async () =>
        {
            // The body has no password field at all.
            var holdId = (await f.Ok("/api/qr/open-table", new { deskId = 6 })).GetProperty("desk").GetProperty("currentHoldId").GetInt32();
            await f.Ok("/api/qr/cart/add", new { deskId = 6, holdId, items = new[] { new { productId = 6, qty = 1 } } });
            // Opening an open table keeps its hold and empties its cart.
            Assert.Equal(holdId, (await f.Ok("/api/qr/open-table", new { deskId = 6 })).GetProperty("desk").GetProperty("currentHoldId").GetInt32());
            Assert.Equal(0, await CartCount(6, holdId));
        });
        await WithConfig(c => c["allowOrder"] = false, async () =>
        {
            // With allowOrder off, bootstrap still answers, but it marks both adding and
            // submitting as off and carries a tip. open-table, cart/add and submit all get that
            // same text as a refusal.
            var boot = await f.Get("/api/qr/bootstrap?id=" + Token(6));
            Assert.False(boot.GetProperty("canAddToCart").GetBoolean());
            Assert.False(boot.GetProperty("canSubmit").GetBoolean());
            Assert.Equal("当前未开放二维码下单。", boot.GetProperty("orderTip").GetString());
            await f.Refused("当前未开放二维码下单。", "/api/qr/open-table", new { deskId = 6 });
            await f.Refused("当前未开放二维码下单。", "/api/qr/cart/add", new { deskId = 6, holdId = 1, items = new[] { new { productId = 6, qty = 1 } } });
            await f.Refused("当前未开放二维码下单。", "/api/qr/submit", new { deskId = 6, holdId = 1 });
        });
    }

    /// <summary>
    /// Three receive-time schedules are tried in turn, each with its expected verdict for the
    /// current moment.
    /// </summary>
    [Fact]
    public async Task ReceiveTime_WindowDecidesWhetherOrdersAreTaken()
    {
        // Three-letter lower-case day key such as "mon", matching the keys in the JSON; DayOfWeek
        // names do not depend on culture.
        var today = DateTime.Now.DayOfWeek.ToString()[..3].ToLowerInvariant();
        // One window from now+from hours to now+to hours as HH:mm; for example, at 10:20 Range(-1,
        // 1) gives 09:20–11:20.
        static string Range(int from, int to) => $"[{{\"start\":\"{DateTime.Now.AddHours(from):HH:mm}\",\"end\":\"{DateTime.Now.AddHours(to):HH:mm}\"}}]";
        // Enabled schedule in which today gets todays and every other day gets others.
        string Json(string todays, string others) => "{\"enabled\":true,\"days\":{"
            + string.Join(",", new[] { "mon", "tue", "wed", "thu", "fri", "sat", "sun" }.Select(d => $"\"{d}\":{(d == today ? todays : others)}")) + "}}";
        const string allDay = "[{\"start\":\"00:00\",\"end\":\"23:59\"}]";
        // Now inside today's window; today's window later (other days open all day); a window running over midnight.
        foreach (var (json, ok) in new[] { (Json(Range(-1, 1), "[]"), true), (Json(Range(1, 2), allDay), false), (Json(Range(-1, -2), "[]"), true) })
            await WithConfig(c => c["receiveTimeJson"] = json, async () =>
            {
                // Range(-1, -2) starts after it ends (09:20–08:20 at 10:20), so it is read as
                // running over midnight and covers now. Bootstrap echoes the JSON unchanged and
                // allows adding to the cart in every case; only receiveTimeOk and canSubmit follow
                // the window, and a submit outside it is refused.
                var boot = await f.Get("/api/qr/bootstrap?id=" + Token(6));
                Assert.Equal(json, boot.GetProperty("cfg").GetProperty("receiveTimeJson").GetString());
                Assert.True(boot.GetProperty("canAddToCart").GetBoolean());
                Assert.Equal(ok, boot.GetProperty("receiveTimeOk").GetBoolean());
                Assert.Equal(ok, boot.GetProperty("canSubmit").GetBoolean());
                if (!ok) await f.Refused("当前不在接单时间内，暂时不能发送订单。", "/api/qr/submit", new { deskId = 6, holdId = 1 });
            });
    }

    /// <summary>
    /// Desk 6 is level 2 and autoSendKitchen is on, so one submit both writes the hold lines and
    /// queues kitchen print tasks.
    /// </summary>
    [Fact]
    public async Task QrOrder_SubmitTurnsCartIntoHoldLinesAndSendsKitchen()
    {
        await CloseDesk(6);
        await WithConfig(c => { c["allowSelfOpenTable"] = true; c["autoSendKitchen"] = true; }, async () =>
        {
            var holdId = await OpenDesk(6);
            // Print task count before the submit, used to measure what autoSendKitchen adds.
            var tasks = Convert.ToInt64(await f.Scalar("SELECT COUNT(1) FROM dbo.Printtask"));
            await f.Ok("/api/qr/cart/add", new
            {
                deskId = 6, holdId, items = new object[]
                {
                    new { productId = 9, qty = 1, isComboMain = true, comboLocalId = "m" },
                    new { productId = 5, qty = 1, comboParentLocalId = "m", comboGroupName = "Plato principal", comboExtraPrice = 1.5 },
                    new { productId = 7, qty = 2 },
                    new { productId = 8, qty = 1 },
                }
            });

            // Submit answers with the hold id itself.
            Assert.Equal(holdId, (await f.Ok("/api/qr/submit", new { deskId = 6, holdId })).GetInt32());

            // Terraza is price level 2: 13.50 + 1.50 + 2 x 3.00 + 1.80.
            Assert.Equal(22.8m, Convert.ToDecimal(await f.Scalar($"SELECT GrandTotal FROM dbo.HoldHeader WHERE HoldID={holdId}")));
            // Subtotal is the sum of the per-line tax-exclusive parts, at 10% for every line but
            // the 21% product 7: 12.27 + 1.36 + 4.96 + 1.64 = 20.23, and 22.80 - 20.23 = 2.57 of
            // tax.
            Assert.Equal(20.23m, Convert.ToDecimal(await f.Scalar($"SELECT Subtotal FROM dbo.HoldHeader WHERE HoldID={holdId}")));
            Assert.Equal(2.57m, Convert.ToDecimal(await f.Scalar($"SELECT TaxTotal FROM dbo.HoldHeader WHERE HoldID={holdId}")));
            // All four lines are marked printed, the child keeps its link to the main, two new
            // print tasks appear, the desk moves to status 2 and the cart is emptied.
            Assert.Equal(4L, Convert.ToInt64(await f.Scalar($"SELECT COUNT(1) FROM dbo.HoldDetail WHERE HoldID={holdId} AND isprint=1")));
            Assert.Equal(1L, Convert.ToInt64(await f.Scalar($"SELECT COUNT(1) FROM dbo.HoldDetail c INNER JOIN dbo.HoldDetail m ON m.HoldDetailID=c.ComboParentDetailID WHERE c.HoldID={holdId} AND c.ProductID=5 AND m.ProductID=9")));
            Assert.Equal(tasks + 2, Convert.ToInt64(await f.Scalar("SELECT COUNT(1) FROM dbo.Printtask")));
            Assert.Equal(2, (await f.Get("/api/qr/table-status?deskId=6")).GetProperty("status").GetInt32());
            Assert.Equal(0, await CartCount(6, holdId));
        });
    }

    /// <summary>
    /// Desk 4 is opened with autoSendKitchen off. The test checks how submit handles an empty cart
    /// and a hold that is not the desk's current one.
    /// </summary>
    [Fact]
    public async Task QrSubmit_StaleHoldAnswersTableChanged_AndWithoutAutoSendLinesWait()
    {
        await CloseDesk(4);
        await WithConfig(c => { c["allowSelfOpenTable"] = true; c["autoSendKitchen"] = false; }, async () =>
        {
            var holdId = await OpenDesk(4);
            await f.Refused("购物车为空。", "/api/qr/submit", new { deskId = 4, holdId });
            // Adding to a hold that is not the desk's current one is accepted, but submitting it
            // answers TABLE_CHANGED and discards that cart. holdId 0 gets the same answer.
            await f.Ok("/api/qr/cart/add", new { deskId = 4, holdId = holdId + 1000, items = new[] { new { productId = 6, qty = 1 } } });
            await f.Refused("TABLE_CHANGED", "/api/qr/submit", new { deskId = 4, holdId = holdId + 1000 });
            Assert.Equal(0, await CartCount(4, holdId + 1000));
            await f.Refused("TABLE_CHANGED", "/api/qr/submit", new { deskId = 4, holdId = 0 });

            var tasks = Convert.ToInt64(await f.Scalar("SELECT COUNT(1) FROM dbo.Printtask"));
            // Without autoSendKitchen, 2 × 2.20 = 4.40 is written, but the line stays unprinted,
            // no print task is added and the desk stays at status 1.
            await f.Ok("/api/qr/cart/add", new { deskId = 4, holdId, items = new[] { new { productId = 6, qty = 2 } } });
            Assert.Equal(holdId, (await f.Ok("/api/qr/submit", new { deskId = 4, holdId })).GetInt32());
            Assert.Equal(4.4m, Convert.ToDecimal(await f.Scalar($"SELECT GrandTotal FROM dbo.HoldHeader WHERE HoldID={holdId}")));
            Assert.Equal(1L, Convert.ToInt64(await f.Scalar($"SELECT COUNT(1) FROM dbo.HoldDetail WHERE HoldID={holdId} AND ISNULL(isprint,0)=0")));
            Assert.Equal(tasks, Convert.ToInt64(await f.Scalar("SELECT COUNT(1) FROM dbo.Printtask")));
            Assert.Equal(1, (await f.Get("/api/qr/table-status?deskId=4")).GetProperty("status").GetInt32());
        });
    }
}
