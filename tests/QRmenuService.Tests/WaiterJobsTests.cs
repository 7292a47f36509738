/*
 * Exercises the waiter device's API over HTTP against the shared host: staff login, floor and desk
 * data, transfers, menu and prices, order entry, kitchen sending and the budget receipt. Orders go
 * in through Order, which posts caller-given prices and taxes and returns the hold id. Results are
 * read back through the cart and desk endpoints and by SQL on HoldHeader, HoldDetail and
 * Printtask. Each test first calls Reset on the desks it uses, so holds left on the shared
 * database by earlier tests do not leak in.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Data.SqlClient;

namespace QRmenuService.Tests;

// The waiter's device. Desks used: 1, 2, 3 (Salon), 5 (T1, Terraza).
public class WaiterJobsTests(ServiceFixture f)
{
    /// <summary>
    /// Builds one order line in the shape the orders endpoint reads, with unit price, tax percent
    /// and printer code given by the caller. A combo child names its main by passing the main's
    /// comboLocalId as its comboParentLocalId.
    /// </summary>
    static object Item(int id, string name, decimal qty, decimal price, decimal tax, string printer, string? condimentText = null, decimal condimentAmount = 0,
        bool isComboMain = false, string? comboLocalId = null, string? comboParentLocalId = null, string? comboGroupName = null)
        => new { productId = id, productName = name, qty, unitPrice = price, tax, printer, condimentText, condimentAmount, isComboMain, comboLocalId, comboParentLocalId, comboGroupName };

    // Closes the desks' open holds (as the POS does on payment): each test starts on empty desks.
    Task Reset(params int[] desks)
    {
        // Only holds still open (Status null or 0) are closed before the desk rows are freed. The
        // ids are spliced into IN (...), so Reset(2, 5) gives IN (2,5).
        var ids = string.Join(",", desks);
        return f.Scalar($"UPDATE dbo.HoldHeader SET Status=1 WHERE ISNULL(Status,0)=0 AND DeskID IN ({ids}); " +
                        $"UPDATE dbo.DeskTable SET Status=0, CurrentHoldID=NULL, CurrentHoldNo=NULL, OpenTime=NULL WHERE DeskID IN ({ids})");
    }

    /// <summary>
    /// The answer body is the hold id as plain text, which is parsed here.
    /// </summary>
    async Task<int> Order(int desk, params object[] items)
    {
        var res = await f.Post("/api/orders", new { deskId = desk, userId = 2, userName = "camarero", items });
        Assert.Equal(HttpStatusCode.OK, res.StatusCode);
        return int.Parse(await res.Content.ReadAsStringAsync());
    }

    Task Ok(string path, object? body = null) => f.Ok(path, body);

    Task Refused(string path, string message, object? body = null) => f.Refused(message, path, body);

    async Task<JsonElement> Desk(int id) => (await f.Get("/api/desks")).EnumerateArray().Single(d => d.GetProperty("deskId").GetInt32() == id);

    /// <summary>
    /// Joins the named properties with "/"; a JSON null becomes an empty part, so an empty desk
    /// reads "0//".
    /// </summary>
    static string P(JsonElement e, params string[] keys) => string.Join("/", keys.Select(k => e.GetProperty(k).ToString()));

    static int[] Ids(JsonElement list, string key) => list.EnumerateArray().Select(x => x.GetProperty(key).GetInt32()).ToArray();

    async Task<JsonElement[]> Cart(int desk) => (await f.Get($"/api/cart?deskId={desk}")).EnumerateArray().Reverse().ToArray(); // oldest line first

    async Task<decimal> Num(string sql) => Convert.ToDecimal(await f.Scalar(sql));

    /// <summary>
    /// Runs one scalar query per column, in the order given, against the same FROM clause.
    /// </summary>
    async Task<decimal[]> Nums(string from, params string[] cols)
    {
        var r = new decimal[cols.Length];
        for (int i = 0; i < cols.Length; i++) r[i] = await Num($"SELECT {cols[i]} {from}");
        return r;
    }

    /// <summary>
    /// categoryId=0 covers every category. The result maps each product id to the price the
    /// endpoint chose for the query.
    /// </summary>
    async Task<Dictionary<int, decimal>> Prices(string query)
        => (await f.Get("/api/products?categoryId=0&" + query)).EnumerateArray().ToDictionary(p => p.GetProperty("productId").GetInt32(), p => p.GetProperty("price").GetDecimal());

    /// <summary>
    /// The user list holds admin and camarero only, so the inactive user is left out. Login answers
    /// with the user as JSON, or with the literal text null for a wrong password or an inactive
    /// user.
    /// </summary>
    [Fact]
    public async Task Staff_ListsActiveUsersAndLogsInOnlyWithTheRightPassword()
    {
        Assert.Equal(new[] { "admin", "camarero" }, (await f.Get("/api/users")).EnumerateArray().Select(u => u.GetProperty("loginName").GetString()!).ToArray());

        async Task<string> Login(string name, string password)
            => await (await f.Post("/api/login", new { loginName = name, password })).Content.ReadAsStringAsync();
        Assert.Equal("2/camarero/Camarero", P(JsonDocument.Parse(await Login("camarero", "1234")).RootElement, "userId", "loginName", "fullName"));
        Assert.Equal("null", await Login("camarero", "4321"));
        Assert.Equal("null", await Login("antiguo", "0000")); // inactive
    }

    [Fact]
    public async Task Floor_GivesZonesDesksWithTheirOrderPriceLevelAndDeskNo()
    {
        await Reset(2);
        // Zones come with their price levels. Desk ids are checked as a superset, so extra desks
        // would not fail the test.
        Assert.Equal("Salon/1 Terraza/2", string.Join(" ", (await f.Get("/api/zones")).EnumerateArray().Select(z => P(z, "zonaName", "priceLevel"))));
        Assert.Superset(new HashSet<int> { 1, 2, 3, 4, 5, 6 }, Ids(await f.Get("/api/desks"), "deskId").ToHashSet());
        var terraza = await f.Get("/api/desks?zonaId=2");
        Assert.All(terraza.EnumerateArray(), d => Assert.Equal("Terraza", d.GetProperty("zonaName").GetString()));
        Assert.Equal(new[] { "T1", "T2" }, terraza.EnumerateArray().Select(d => d.GetProperty("deskNo").GetString()!).ToArray());
        var answers = new List<string>();
        // Desk 999 does not exist, yet its price level answers 1; the /no path gives the desk
        // number.
        foreach (var q in new[] { "5/price-level", "1/price-level", "999/price-level", "5/no" })
            answers.Add(await f.Http.GetStringAsync("/api/desks/" + q, TestContext.Current.CancellationToken));
        Assert.Equal("2 1 1 T1", string.Join(" ", answers));
        Assert.Equal("0//", P(await Desk(2), "status", "currentHoldId", "openTime"));

        // 2 × 2.20 = 4.40 becomes the desk's currentTotal, and openTime shows the HH:mm of the
        // database value.
        var hold = await Order(2, Item(6, "Coca-Cola", 2, 2.20m, 10, "2"));
        var desk = await Desk(2);
        Assert.Equal($"1/{hold}", P(desk, "status", "currentHoldId"));
        Assert.Equal(4.40m, desk.GetProperty("currentTotal").GetDecimal());
        var opened = (DateTime)(await f.Scalar("SELECT OpenTime FROM dbo.DeskTable WHERE DeskID=2"))!;
        Assert.Equal(opened.ToString("HH:mm"), desk.GetProperty("openTime").GetString());

        // lines of a paid split are no longer unpaid
        await f.Scalar($"INSERT INTO dbo.HoldSplit(HoldID, SplitNo, IsPaid) VALUES({hold}, 1, 1)");
        Assert.Equal(0m, (await Desk(2)).GetProperty("currentTotal").GetDecimal());
    }

    [Fact]
    public async Task Transfer_MovesTheOpenHoldToAnEmptyDesk()
    {
        await Reset(2, 5);
        var hold = await Order(2, Item(6, "Coca-Cola", 2, 2.20m, 10, "2"));
        // The offer list includes the empty desk 5 and leaves out the source desk.
        var offered = Ids(await f.Get("/api/desks/2/transferable"), "deskId");
        Assert.Contains(5, offered);
        Assert.DoesNotContain(2, offered);

        await Ok("/api/desks/transfer?fromDeskId=2&toDeskId=5");

        Assert.Equal("0/", P(await Desk(2), "status", "currentHoldId"));
        Assert.Empty(await Cart(2));
        var to = await Desk(5);
        Assert.Equal($"1/{hold}", P(to, "status", "currentHoldId"));
        Assert.Equal(4.40m, to.GetProperty("currentTotal").GetDecimal());
        Assert.Equal("Coca-Cola", Assert.Single(await Cart(5)).GetProperty("productName").GetString());
        // The hold's stored desk and zone names follow it to T1 in Terraza.
        Assert.Equal("T1", await f.Scalar($"SELECT DeskName FROM dbo.HoldHeader WHERE HoldID={hold}"));
        Assert.Equal("Terraza", await f.Scalar($"SELECT ZonaName FROM dbo.HoldHeader WHERE HoldID={hold}"));
    }

    [Fact]
    public async Task Transfer_RefusesADeskWithoutHoldAndATargetThatIsNotEmpty()
    {
        await Reset(1, 2, 3);
        await Order(1, Item(6, "Coca-Cola", 1, 2.20m, 10, "2"));
        var target = await Order(2, Item(7, "Cerveza", 1, 2.50m, 21, "2"));
        // A desk that has its own hold is not offered as a target.
        Assert.DoesNotContain(2, Ids(await f.Get("/api/desks/1/transferable"), "deskId"));

        // Each case is refused with its own message: an occupied target, a source without a hold,
        // and a missing target. Desk 2's hold and its single line stay as they were.
        await Refused("/api/desks/transfer?fromDeskId=1&toDeskId=2", "目标桌台不是空台，不能转台。");
        await Refused("/api/desks/transfer?fromDeskId=3&toDeskId=5", "当前桌台没有未结挂单，不能转台。");
        await Refused("/api/desks/transfer?fromDeskId=1&toDeskId=999", "找不到目标桌台。");
        Assert.Equal(target, (await Desk(2)).GetProperty("currentHoldId").GetInt32());
        Assert.Single(await Cart(2));
    }

    [Fact]
    public async Task Menu_GivesCategoriesProductsCombosCondimentsAndAllergens()
    {
        Assert.Equal(new[] { 1, 2, 3, 4 }, Ids(await f.Get("/api/categories"), "categoryId")); // Postres has no web-shop product
        Assert.Equal(new[] { 1, 2, 3 }, Ids(await f.Get("/api/products?categoryId=1&priceLevel=1"), "productId"));
        // Keyword search matches the accented name, and a keyword in Chinese also finds product 7.
        var pollo = Assert.Single((await f.Get("/api/products?categoryId=0&priceLevel=1&keyword=" + Uri.EscapeDataString("limón"))).EnumerateArray());
        Assert.Equal(5, pollo.GetProperty("productId").GetInt32());
        Assert.Equal(8.50m, pollo.GetProperty("price").GetDecimal());
        Assert.True(pollo.GetProperty("requireRemark").GetBoolean());
        Assert.Equal("1,2", pollo.GetProperty("condimentCategory").GetString());
        Assert.Equal(new[] { 7 }, Ids(await f.Get("/api/products?categoryId=0&priceLevel=1&keyword=" + Uri.EscapeDataString("啤酒")), "productId"));

        var group = Assert.Single((await f.Get("/api/combos/9/groups")).EnumerateArray());
        Assert.Equal("Plato principal", group.GetProperty("groupName").GetString());
        Assert.Equal(1, group.GetProperty("maxSelect").GetInt32());
        // Options come keyed by the group id as a string, in the order 4, 5, 2; product 5 adds
        // 1.50.
        var options = (await f.Get("/api/combos/9/options?priceLevel=1")).GetProperty(group.GetProperty("id").GetInt32().ToString()).EnumerateArray().ToArray();
        Assert.Equal(new[] { 4, 5, 2 }, options.Select(o => o.GetProperty("product").GetProperty("productId").GetInt32()).ToArray());
        Assert.Equal(1.50m, options[1].GetProperty("extraPrice").GetDecimal());

        // There are four condiments. The third is Extra de salsa at 0.50, the amount the order
        // test below adds to the unit price.
        var condiments = (await f.Get("/api/condiments")).EnumerateArray().ToArray();
        Assert.Equal(4, condiments.Length);
        Assert.Equal("Extras/Extra de salsa", P(condiments[2], "categoryName", "name"));
        Assert.Equal(0.50m, condiments[2].GetProperty("amount").GetDecimal());
        var allergens = await f.Get("/api/allergens");
        Assert.Equal("Gluten", allergens[0].GetProperty("allergenName").GetString());
        Assert.Equal(14, allergens.GetArrayLength());
    }

    [Fact]
    public async Task Products_PickPriceLevelOrDomicilioPriceLeaveOutAllergensAndShowSentQty()
    {
        var level2 = await Prices("priceLevel=2");
        Assert.Equal(5.00m, level2[1]);   // UnitPrice2
        Assert.Equal(8.50m, level2[5]);   // UnitPrice2 is 0: base price
        var domicilio = await Prices("priceLevel=2&domicilio=true");
        Assert.Equal(4.80m, domicilio[1]);
        Assert.Equal(5.50m, domicilio[2]); // DomicilioPrice 0: base price, not the level's
        var combo = (await f.Get("/api/combos/9/options?priceLevel=2")).EnumerateObject().Single().Value.EnumerateArray()
            .ToDictionary(o => o.GetProperty("product").GetProperty("productId").GetInt32(), o => o.GetProperty("product").GetProperty("price").GetDecimal());
        // Combo options follow level 2 as well: product 4 at 6.50 and product 5 at its base price
        // of 8.50.
        Assert.Equal(new[] { 6.50m, 8.50m, 6.00m }, new[] { combo[4], combo[5], combo[2] });

        // Excluding allergens 1 and 3 leaves only products 6, 8 and 9.
        Assert.Equal(new[] { 6, 8, 9 }, (await Prices("priceLevel=1&excludeAllergens=1,3")).Keys.Order().ToArray());

        await Reset(5);
        await Order(5, Item(6, "Coca-Cola", 2, 2.50m, 10, "2"));
        // Two cokes are sent, then one more coke and one product 7 are left unsent. sentQty counts
        // only sent quantities, so the values are 2 and 0.
        await Ok("/api/kitchen/send?deskId=5&userName=camarero");
        await Order(5, Item(6, "Coca-Cola", 1, 2.50m, 10, "2"), Item(7, "Cerveza", 1, 3.00m, 21, "2"));
        var sent = (await f.Get("/api/products?categoryId=3&priceLevel=2&deskId=5")).EnumerateArray()
            .ToDictionary(p => p.GetProperty("productId").GetInt32(), p => p.GetProperty("sentQty").GetDecimal());
        Assert.Equal(2m, sent[6]);
        Assert.Equal(0m, sent[7]);
    }

    [Fact]
    public async Task WaiterOrder_OpensHoldNumbersLinesComputesTotalsAndDeletesUnsentLine()
    {
        await Reset(1);
        var hold = await Order(1,
            Item(5, "Pollo al limón", 2, 8.50m, 10, "1", "Extra de salsa", 0.50m),
            Item(9, "Menú del día", 1, 12.00m, 10, "1", isComboMain: true, comboLocalId: "c1"),
            Item(4, "Arroz tres delicias", 1, 0m, 10, "1", comboParentLocalId: "c1", comboGroupName: "Plato principal"),
            Item(7, "Cerveza", 3, 2.50m, 21, "2"));
        Assert.Equal(hold, (await Desk(1)).GetProperty("currentHoldId").GetInt32());

        var cart = await Cart(1);
        Assert.Equal(4, cart.Length);
        Assert.All(cart, l => Assert.False(l.GetProperty("sent").GetBoolean()));
        // The unit price of 9.00 is 8.50 plus the 0.50 condiment amount.
        Assert.Equal(9.00m, cart[0].GetProperty("unitPrice").GetDecimal());
        Assert.Equal("Extra de salsa", cart[0].GetProperty("condimentText").GetString());
        var ids = cart.Select(l => l.GetProperty("holdDetailId").GetInt32()).ToArray();
        // 18.00 / 1.10 gives 16.36 + 1.64; the zero-priced combo child stays at 0; 7.50 / 1.21
        // gives 6.20 + 1.30.
        decimal[][] expected = [[16.36m, 1.64m, 18.00m], [10.91m, 1.09m, 12.00m], [0m, 0m, 0m], [6.20m, 1.30m, 7.50m]];
        for (int i = 0; i < 4; i++)
        {
            var w = $"FROM dbo.HoldDetail WHERE HoldDetailID={ids[i]}";
            Assert.Equal(i + 1, await Num("SELECT OrderNo " + w));
            Assert.Equal(expected[i], await Nums(w, "LineSubtotal", "LineTax", "LineTotal"));
        }
        // The main has IsComboMain 1 and no parent, and the child points at the main's
        // HoldDetailID.
        Assert.Equal(new[] { 1m, 0m }, await Nums($"FROM dbo.HoldDetail WHERE HoldDetailID={ids[1]}", "IsComboMain", "ISNULL(ComboParentDetailID,0)"));
        Assert.Equal(ids[1], await Num($"SELECT ComboParentDetailID FROM dbo.HoldDetail WHERE HoldDetailID={ids[2]}"));
        var h = $"FROM dbo.HoldHeader WHERE HoldID={hold}";
        // Header sums: 16.36 + 10.91 + 0 + 6.20 = 33.47, and 1.64 + 1.09 + 1.30 = 4.03 of tax, for
        // a total of 37.50.
        Assert.Equal(new[] { 33.47m, 4.03m, 37.50m }, await Nums(h, "Subtotal", "TaxTotal", "GrandTotal"));

        // Deleting the unsent product 7 line recomputes the header: 37.50 - 7.50 = 30.00, and the
        // desk's currentTotal follows it.
        await Ok($"/api/cart/delete?holdDetailId={ids[3]}");
        Assert.Equal(3, (await Cart(1)).Length);
        Assert.Equal(new[] { 27.27m, 2.73m, 30.00m }, await Nums(h, "Subtotal", "TaxTotal", "GrandTotal"));
        Assert.Equal(30.00m, (await Desk(1)).GetProperty("currentTotal").GetDecimal());
    }

    [Fact]
    public async Task WaiterOrder_RefusesEmptyOrderAndDeletingSentOrMissingLine()
    {
        await Reset(1);
        // An empty item list is refused, and the desk has no cart lines afterwards.
        await Refused("/api/orders", "没有需要下单的产品。", new { deskId = 1, userId = 2, items = Array.Empty<object>() });
        Assert.Empty(await Cart(1));

        await Order(1, Item(6, "Coca-Cola", 1, 2.20m, 10, "2"));
        var line = (await Cart(1))[0].GetProperty("holdDetailId").GetInt32();
        await Ok("/api/kitchen/send?deskId=1&userName=camarero");
        // Once sent to the kitchen, a line can no longer be deleted; a missing id gets its own
        // message.
        await Refused($"/api/cart/delete?holdDetailId={line}", "已送厨菜品不能删除。");
        Assert.Single(await Cart(1));
        await Refused("/api/cart/delete?holdDetailId=999999", "菜品不存在");
    }

    /// <summary>
    /// The trailing comma in the LIKE pattern keeps hold 12 from also matching the tasks of hold
    /// 123. Rows come back in insert order by ID.
    /// </summary>
    async Task<List<JsonElement>> PrintTasks(int hold)
    {
        await using var conn = new SqlConnection(f.ConnectionString + "Encrypt=False;");
        await conn.OpenAsync();
        await using var cmd = new SqlCommand($"SELECT Data FROM dbo.Printtask WHERE Data LIKE '%\"orderId\":{hold},%' ORDER BY ID", conn);
        await using var rd = await cmd.ExecuteReaderAsync();
        var list = new List<JsonElement>();
        while (await rd.ReadAsync()) list.Add(JsonDocument.Parse(rd.GetString(0)).RootElement);
        return list;
    }

    /// <summary>
    /// Comma list of one property over an array in a task, such as printer names or item ids.
    /// </summary>
    static string Names(JsonElement task, string list, string key) => string.Join(",", task.GetProperty(list).EnumerateArray().Select(x => x.GetProperty(key).ToString()));

    [Fact]
    public async Task Kitchen_SendsChosenThenAllLines_OnePrinttaskPerPrintGroupWithItsPrinters()
    {
        await Reset(3);
        var hold = await Order(3, Item(5, "Pollo al limón", 1, 8.50m, 10, "1"), Item(2, "Empanadillas", 2, 5.50m, 10, "1"),
            Item(7, "Cerveza", 1, 2.50m, 21, "2"), Item(8, "Agua mineral", 1, 1.50m, 10, ""));
        var ids = (await Cart(3)).Select(l => l.GetProperty("holdDetailId").GetInt32()).ToArray();

        // send-details takes a JSON array of HoldDetailIDs and sends only those lines. This gives
        // one task for print group 1 with both Cocina printers and qty 1, and the desk stays at
        // status 1 while other lines remain unsent.
        await Ok("/api/kitchen/send-details?deskId=3&userName=camarero", new[] { ids[0] });
        var task = Assert.Single(await PrintTasks(hold));
        Assert.Equal("kitchen/1/Cocina/camarero/3/Salon", P(task, "printType", "printGroupId", "printGroupName", "userName", "deskName", "zonaName"));
        Assert.Equal("Cocina-1,Cocina-2", Names(task, "printers", "PrinterName"));
        Assert.Equal($"{ids[0]}", Names(task, "items", "id"));
        Assert.Equal(1m, task.GetProperty("items")[0].GetProperty("qty").GetDecimal());
        Assert.Equal(new[] { true, false, false, false }, (await Cart(3)).Select(l => l.GetProperty("sent").GetBoolean()).ToArray());
        Assert.Equal(1, (await Desk(3)).GetProperty("status").GetInt32());

        // send sends the remaining lines, with one task per print group. The line with printer ""
        // gets no task, all lines end up sent and the desk moves to status 2.
        await Ok("/api/kitchen/send?deskId=3&userName=camarero");
        var tasks = await PrintTasks(hold);
        Assert.Equal(3, tasks.Count); // a new one for Cocina and one for Barra; the agua has no print group
        Assert.Equal($"1/Cocina:Cocina-1,Cocina-2:{ids[1]} 2/Barra:Barra-1:{ids[2]}",
            string.Join(" ", tasks.Skip(1).Select(t => $"{P(t, "printGroupId", "printGroupName")}:{Names(t, "printers", "PrinterName")}:{Names(t, "items", "id")}")));
        Assert.All(await Cart(3), l => Assert.True(l.GetProperty("sent").GetBoolean()));
        Assert.Equal(2, (await Desk(3)).GetProperty("status").GetInt32());
    }

    [Fact]
    public async Task Budget_PrintsRasterReceiptOnThePrinterAndSetsDeskStatus()
    {
        await Reset(2);
        await Order(2, Item(5, "Pollo al limón", 1, 8.50m, 10, "1"), Item(7, "Cerveza", 2, 2.50m, 21, "2"));
        // A loopback listener on a free port plays the receipt printer. The task reads until the
        // service closes the connection.
        var printer = new TcpListener(IPAddress.Loopback, 0);
        printer.Start();
        try
        {
            var received = Task.Run(async () =>
            {
                using var c = await printer.AcceptTcpClientAsync();
                var ms = new MemoryStream();
                await c.GetStream().CopyToAsync(ms);
                return ms.ToArray();
            });
            await Ok($"/api/budget/print?deskId=2&printerIp=127.0.0.1&printerPort={((IPEndPoint)printer.LocalEndpoint).Port}");
            // Waits at most 10 seconds for the printer data.
            var data = await received.WaitAsync(TimeSpan.FromSeconds(10), TestContext.Current.CancellationToken);

            // Layout checked: a six-byte header, then the width in bytes and the height in dots as
            // little-endian 16-bit values at offsets 6 to 9, the raster, and seven more bytes
            // ending in a fixed four-byte trailer. For example, width 72 and height 400 give 10 +
            // 28800 + 7 = 28817 bytes.
            Assert.Equal(new byte[] { 0x1B, 0x40, 0x1D, 0x76, 0x30, 0x00 }, data[..6]);
            int width = data[6] | data[7] << 8, height = data[8] | data[9] << 8;
            Assert.Equal(72, width); // 576 dots
            Assert.True(height > 300, $"height {height}");
            Assert.Equal(10 + width * height + 7, data.Length);
            // At least one raster byte must be non-zero, so something was drawn.
            Assert.Contains(data[10..(10 + width * height)], b => b != 0);
            Assert.Equal(new byte[] { 0x1D, 0x56, 0x41, 0x00 }, data[^4..]);
        }
        finally { printer.Stop(); }

        // budget/status sets status 4 while lines are unsent and 3 once all of them have been
        // sent.
        await Ok("/api/budget/status?deskId=2");
        Assert.Equal(4, (await Desk(2)).GetProperty("status").GetInt32()); // lines not yet sent
        await Ok("/api/kitchen/send?deskId=2&userName=camarero");
        await Ok("/api/budget/status?deskId=2");
        Assert.Equal(3, (await Desk(2)).GetProperty("status").GetInt32());
    }

    /// <summary>
    /// Blanks the saved budget printer IP so the first print call has no IP from either the query
    /// or the settings. With an IP given, the empty desk is refused for lack of lines, and
    /// budget/status for lack of a hold. The settings file is put back afterwards.
    /// </summary>
    [Fact]
    public async Task Budget_RefusesWithoutPrinterIpOrLines()
    {
        await Reset(3);
        var file = Path.Combine(ServiceFixture.ExeDir, "Data", "obsaren-settings.json");
        var before = File.Exists(file) ? File.ReadAllText(file) : null;
        try
        {
            await Ok("/api/settings", new { budgetPrinterIp = "", budgetPrinterPort = 9100, paperWidthMm = 80 });
            await Refused("/api/budget/print?deskId=3", "预算单打印机 IP 未设置。");
            await Refused("/api/budget/print?deskId=3&printerIp=127.0.0.1", "当前桌台没有挂单产品。");
            await Refused("/api/budget/status?deskId=3", "当前桌台没有挂单。");
        }
        finally
        {
            if (before == null) File.Delete(file); else File.WriteAllText(file, before);
        }
    }
}
