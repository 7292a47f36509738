/*
 * Drives the home-delivery API end to end through the fixture's HTTP client. A local SMTP listener
 * catches the verification and test mails. WithSmtp points the service's mail settings at that
 * listener while a body runs. Login sends a code, reads it from the mail and verifies it to obtain
 * a token. Each test uses its own e-mail addresses so tests that share the database do not
 * collide. Order tests make temporary desks and call CloseOrders at their end so later tests do
 * not see those desks on the floor plan.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using netDumbster.smtp;

namespace QRmenuService.Tests;

/// <summary>Domicilio login, customer and orders, as the home-delivery page calls them (own e-mail addresses; orders make their own temporary desks).</summary>
public class DomicilioJobsTests(ServiceFixture f)
{
    /// <summary>
    /// One SMTP listener serves the whole class. Its port comes from its configuration rather than
    /// being fixed.
    /// </summary>
    private static readonly SimpleSmtpServer Smtp = SimpleSmtpServer.Start();
    /// <summary>
    /// The date part of order numbers, as yyyyMMdd, taken once when the class is first used.
    /// </summary>
    private static readonly string Today = DateTime.Now.ToString("yyyyMMdd");
    private const string Submit = "/api/domicilio/orders/submit";
    /// <summary>
    /// The refusal text expected whenever a token and e-mail do not match a login.
    /// </summary>
    private const string NoLogin = "请先使用邮箱验证码登录。";

    /// <summary>
    /// Through the fixture's QR config helper, the SMTP settings point at the local listener only
    /// while body runs. receiveEmail is the address that test-smtp mails to.
    /// </summary>
    private Task WithSmtp(Func<Task> body) => f.WithQrConfig(c =>
    {
        c["smtpHost"] = "127.0.0.1";
        c["smtpPort"] = Smtp.Configuration.Port;
        c["smtpEnableSsl"] = false;
        c["smtpUser"] = "shop@example.com";
        c["smtpPassword"] = "pw";
        c["receiveEmail"] = "owner@example.com";
    }, body);

    /// <summary>The body of the latest mail that reached the address (codes are mailed in the background).</summary>
    private static async Task<string> Mail(string to)
    {
        // Polls 100 times, 50 ms apart, so a mail sent in the background has about five seconds to
        // arrive. The last match is taken so that a newer code wins over an older one.
        for (var i = 0; i < 100; i++)
        {
            var m = Smtp.ReceivedEmail.LastOrDefault(m => m.ToAddresses.Any(a => a.Address == to));
            if (m != null) return m.MessageParts[0].BodyData;
            await Task.Delay(50);
        }
        throw new Xunit.Sdk.XunitException("no mail to " + to);
    }

    private async Task<string> Login(string email)
    {
        string token = "";
        await WithSmtp(async () =>
        {
            await f.Ok("/api/domicilio/send-code", new { email });
            // The code is the first run of six digits in the mail body.
            var code = Regex.Match(await Mail(email), @"\d{6}").Value;
            // token is assigned inside the callback because WithSmtp takes a Func<Task> and
            // returns no value.
            token = (await f.Ok("/api/domicilio/verify-code", new { email, code })).GetProperty("token").GetString()!;
        });
        return token;
    }

    /// <summary>The POS closes the orders' bills, so their temporary desks leave the waiters' floor plan (shared by all tests).</summary>
    private Task CloseOrders(string email) => f.Scalar($"UPDATE dbo.HoldHeader SET Status=1 WHERE DomicilioEmail='{email}'");

    /// <summary>
    /// For a string property ToString returns its value, and for a number it returns the JSON text,
    /// so S works for both.
    /// </summary>
    private static string S(JsonElement e, string name) => e.GetProperty(name).ToString();
    private static decimal Dec(JsonElement e, string name) => e.GetProperty(name).GetDecimal();
    /// <summary>
    /// Reads the service log from the Data folder under the test binaries, where the ServiceRequest
    /// lines are written.
    /// </summary>
    private static string Log() => File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "qrmenu.log"));

    [Fact]
    public async Task DomicilioLogin_MailsCodeAndVerifyGivesTokenAndCustomer()
    {
        // Bootstrap needs no login. It reports whether ordering is open, the delivery desk and the
        // menu categories.
        var boot = await f.Get("/api/domicilio/bootstrap");
        Assert.True(boot.GetProperty("enabled").GetBoolean());
        Assert.Equal("Domicilio", S(boot.GetProperty("table"), "deskName"));
        Assert.NotEqual(0, boot.GetProperty("categories").GetArrayLength());

        await WithSmtp(async () =>
        {
            // The address is sent padded and in mixed case, but the mail is found under the
            // trimmed lower-case form, so send-code normalises it. The code is valid for 300
            // seconds.
            Assert.Equal(300, (await f.Ok("/api/domicilio/send-code", new { email = " Login16@Example.com " })).GetProperty("expiresInSeconds").GetInt32());
            // Here the code is taken from the sentence around it, whereas Login accepts any six
            // digits.
            var code = Regex.Match(await Mail("login16@example.com"), @"código de verificación es: (\d{6})").Groups[1].Value;
            var login = await f.Ok("/api/domicilio/verify-code", new { email = "login16@example.com", code });
            // The token is 64 lower-case hexadecimal characters.
            Assert.Matches("^[0-9a-f]{64}$", S(login, "token"));
            var customer = login.GetProperty("customer");
            // A new customer has customerId 0 right after verification.
            Assert.Equal(("login16@example.com", 0), (S(customer, "email"), customer.GetProperty("customerId").GetInt32()));

            // test-smtp mails the configured receive address, and that mail's body starts with a
            // fixed success text.
            Assert.Equal("owner@example.com", S(await f.Ok("/api/domicilio/test-smtp"), "sentTo"));
            Assert.StartsWith("SMTP test OK", await Mail("owner@example.com"));
        });
    }

    [Fact]
    public async Task DomicilioLogin_RefusesBadAddressNoSmtpQuickResendAndWrongOrUsedCode()
    {
        // The address format is refused outside WithSmtp, with whatever SMTP settings the fixture
        // currently holds.
        await f.Refused("邮箱格式不正确。", "/api/domicilio/send-code", new { email = "no-at-sign" });
        // With an empty SMTP host and receive address, both sending routes refuse.
        await f.WithQrConfig(c => { c["smtpHost"] = ""; c["receiveEmail"] = ""; }, async () =>
        {
            await f.Refused("后台未设置 SMTP 邮箱验证码参数。", "/api/domicilio/send-code", new { email = "nosmtp16@example.com" });
            await f.Refused("请先设置收件邮箱。", "/api/domicilio/test-smtp", new { });
        });
        await WithSmtp(async () =>
        {
            const string email = "resend16@example.com";
            await f.Ok("/api/domicilio/send-code", new { email });
            // A second send to the same address straight after the first is refused, so the first
            // code remains the only one.
            await f.Refused("验证码已发送，请 60 秒后再试。", "/api/domicilio/send-code", new { email });
            var code = Regex.Match(await Mail(email), @"\d{6}").Value;
            // 000000 serves as a surely wrong code, or 000001 when the real code happens to be
            // 000000.
            await f.Refused("验证码错误或已过期。", "/api/domicilio/verify-code", new { email, code = code == "000000" ? "000001" : "000000" });
            await f.Ok("/api/domicilio/verify-code", new { email, code });
            // A verified code is used up, so repeating it is refused.
            await f.Refused("验证码错误或已过期。", "/api/domicilio/verify-code", new { email, code });

            // five wrong codes use the code up
            await f.Ok("/api/domicilio/send-code", new { email = "guess16@example.com" });
            var right = Regex.Match(await Mail("guess16@example.com"), @"\d{6}").Value;
            // Five wrong tries use up the code, so the right code on the sixth try is also
            // refused.
            for (var i = 0; i < 5; i++)
                await f.Refused("验证码错误或已过期。", "/api/domicilio/verify-code", new { email = "guess16@example.com", code = right == "000000" ? "000001" : "000000" });
            await f.Refused("验证码错误或已过期。", "/api/domicilio/verify-code", new { email = "guess16@example.com", code = right });
        });
    }

    [Fact]
    public async Task DomicilioCustomer_ZonesAddressSavedListedDeletedAndPhoneUpdated()
    {
        // Zones come back in this order, each with its delivery fee.
        var zones = (await f.Get("/api/domicilio/zones")).EnumerateArray().Select(z => (S(z, "postCode"), Dec(z, "deliveryFee")));
        Assert.Equal([("28001", 2.50m), ("28010", 3.00m), ("28009", 3.00m)], zones);

        const string email = "customer17@example.com";
        var token = await Login(email);
        // Zone 3 and the street parts are sent separately. The listing below shows them as street
        // plus number, together with the zone's name and post code.
        var id = (await f.Ok("/api/domicilio/addresses/save", new { token, email, zoneId = 3, streetName = "Calle Alcalá", streetNo = "12", addressRemark = "2º B" })).GetProperty("addressId").GetInt32();
        var a = Assert.Single((await f.Get($"/api/domicilio/addresses?token={token}&email={email}")).EnumerateArray());
        Assert.Equal((id, "Retiro", "28009", "Calle Alcalá 12", "2º B", 3.00m), (a.GetProperty("addressId").GetInt32(), S(a, "zoneName"), S(a, "postCode"), S(a, "addressText"), S(a, "remark"), Dec(a, "deliveryFee")));

        // The phone is trimmed before it is stored. The SQL check confirms that the row holds the
        // trimmed value and the name.
        var p = await f.Ok("/api/domicilio/phone", new { token, email, phone = " 611170017 ", customerName = "Clara" });
        Assert.Equal(("611170017", "Clara"), (S(p, "phone"), S(p, "customerName")));
        Assert.Equal("Clara", await f.Scalar($"SELECT CustomerName FROM dbo.DomicilioCustomer WHERE Email='{email}' AND Phone='611170017'"));

        // Deleting the only address leaves an empty list.
        await f.Ok("/api/domicilio/addresses/delete", new { token, email, addressId = id });
        Assert.Empty((await f.Get($"/api/domicilio/addresses?token={token}&email={email}")).EnumerateArray());
    }

    [Fact]
    public async Task DomicilioCustomer_KeepsEachCustomersAddressesAndRefusesNoLoginOthersOrMissing()
    {
        const string ann = "ann17@example.com", ben = "ben17@example.com";
        string tAnn = await Login(ann), tBen = await Login(ben);
        // two new customers, neither with a phone yet, each keep their own address
        var aAnn = (await f.Ok("/api/domicilio/addresses/save", new { token = tAnn, email = ann, zoneId = 1, addressText = "Calle Ann 1" })).GetProperty("addressId").GetInt32();
        var aBen = (await f.Ok("/api/domicilio/addresses/save", new { token = tBen, email = ben, zoneId = 2, addressText = "Calle Ben 2" })).GetProperty("addressId").GetInt32();
        Assert.Equal(aAnn, Assert.Single((await f.Get($"/api/domicilio/addresses?token={tAnn}&email={ann}")).EnumerateArray()).GetProperty("addressId").GetInt32());
        Assert.Equal(aBen, Assert.Single((await f.Get($"/api/domicilio/addresses?token={tBen}&email={ben}")).EnumerateArray()).GetProperty("addressId").GetInt32());

        // Deleting another customer's address is refused with the same text as an id that does not
        // exist.
        await f.Refused("地址不存在。", "/api/domicilio/addresses/delete", new { token = tAnn, email = ann, addressId = aBen });
        await f.Refused("地址不存在。", "/api/domicilio/addresses/delete", new { token = tAnn, email = ann, addressId = 999999 });
        await f.Refused("请填写电话。", "/api/domicilio/phone", new { token = tAnn, email = ann, phone = " ", customerName = "Ann" });
        // tBen is refused with ann's address: a token counts only together with the e-mail it was
        // issued for.
        await f.Refused(NoLogin, "/api/domicilio/addresses/save", new { token = tBen, email = ann, zoneId = 1, addressText = "Calle X 1" });
        await f.Refused(NoLogin, "/api/domicilio/addresses/delete", new { token = "bad", email = ann, addressId = aAnn });
        await f.Refused(NoLogin, "/api/domicilio/phone", new { token = "", email = ann, phone = "600000000", customerName = "Ann" });
        // GET routes are checked through the static Refused overload, which takes the HTTP
        // response.
        await ServiceFixture.Refused(NoLogin, await f.Http.GetAsync($"/api/domicilio/addresses?token=bad&email={ann}"));
        await ServiceFixture.Refused(NoLogin, await f.Http.GetAsync($"/api/domicilio/orders?token={tBen}&email={ann}"));
    }

    [Fact]
    public async Task DomicilioOrder_PickupMakesHoldOnTemporaryDeskListedWithLinesUntilPaid()
    {
        const string email = "pickup18@example.com";
        var token = await Login(email);
        // A pickup order: two of product 1, plus one of product 6 with a condiment note.
        var o = await f.Ok(Submit, new { token, email, phone = "611180018", customerName = "Pablo", orderType = "pickup",
            items = new object[] { new { productId = 1, qty = 2 }, new { productId = 6, qty = 1, condimentText = "sin hielo" } } });
        // 2 × 4.80 = 9.60, plus 2.20, gives 11.80 with no delivery fee; pickup waits 20 minutes.
        Assert.Equal((11.80m, 0m, 20), (Dec(o, "grandTotal"), Dec(o, "deliveryFee"), o.GetProperty("waitMinutes").GetInt32()));
        string no = S(o, "domicilioOrderNo");
        int holdId = o.GetProperty("holdId").GetInt32(), deskId = o.GetProperty("deskId").GetInt32();
        // An order number is D, then the day as yyyyMMdd, then four digits.
        Assert.Matches($"^D{Today}\\d{{4}}$", no);
        // The order gets a new temporary desk with an id above 6.
        Assert.True(deskId > 6);
        // The temporary desk's DeskNo is the phone followed by R. The desk is flagged
        // IsDomicilioTemp and points at the new hold.
        Assert.Equal("611180018R", await f.Scalar($"SELECT DeskNo FROM dbo.DeskTable WHERE DeskID={deskId} AND IsDomicilioTemp=1 AND CurrentHoldID={holdId}"));
        // A pickup hold stores Recoger as its address text and stays open with status 0.
        Assert.Equal("Recoger|Pablo", await f.Scalar($"SELECT DomicilioAddress + '|' + DomicilioCustomerName FROM dbo.HoldHeader WHERE HoldID={holdId} AND DomicilioOrderNo='{no}' AND ISNULL(Status,0)=0"));
        // The order is announced by a ServiceRequest log line giving the kind, the customer's name
        // and phone, and then the order number and amount.
        Assert.Contains($"ServiceRequest Domicilio - Recoger: Pablo  611180018\r\n{no}  €", Log());

        var h = Assert.Single((await f.Get($"/api/domicilio/orders?token={token}&email={email}")).EnumerateArray());
        // An open hold is listed as H followed by its hold id.
        Assert.Equal(($"H{holdId}", no, "pickup", 11.80m, "已提交"), (S(h, "orderId"), S(h, "domicilioOrderNo"), S(h, "orderType"), Dec(h, "totalAmount"), S(h, "status")));
        var lines = (await f.Get($"/api/domicilio/orders/H{holdId}?token={token}&email={email}")).EnumerateArray().Select(l => (S(l, "name"), Dec(l, "qty"), Dec(l, "lineTotal"), S(l, "condimentText")));
        Assert.Equal([("Rollitos de primavera", 2m, 9.60m, ""), ("Coca-Cola", 1m, 2.20m, "sin hielo")], lines);

        // the POS takes the payment: a sale linked to the hold replaces it in the list
        await f.Scalar($"INSERT INTO dbo.SalesHeader(HoldID, GrandTotal, SalesDateTime) VALUES({holdId}, 11.80, GETDATE())");
        // MAX picks the sale just inserted for this hold.
        var salesId = Convert.ToInt32(await f.Scalar($"SELECT MAX(SalesID) FROM dbo.SalesHeader WHERE HoldID={holdId}"));
        await f.Scalar($"INSERT INTO dbo.SalesDetail(SalesID, ProductID, ProductName, Qty, UnitPrice, LineTotal) VALUES({salesId}, 1, N'Rollitos de primavera', 2, 4.80, 9.60), ({salesId}, 6, N'Coca-Cola', 1, 2.20, 2.20)");
        // Once a sale is linked, the list still has a single entry, S followed by the sales id, so
        // the paid order replaces the hold rather than appearing twice.
        var s = Assert.Single((await f.Get($"/api/domicilio/orders?token={token}&email={email}")).EnumerateArray());
        Assert.Equal(($"S{salesId}", no, "pickup", "已完成"), (S(s, "orderId"), S(s, "domicilioOrderNo"), S(s, "orderType"), S(s, "status")));
        Assert.Equal(["Rollitos de primavera", "Coca-Cola"], (await f.Get($"/api/domicilio/orders/S{salesId}?token={token}&email={email}")).EnumerateArray().Select(l => S(l, "name")));
        // An order id that does not exist for this customer is refused.
        await ServiceFixture.Refused("订单不存在。", await f.Http.GetAsync($"/api/domicilio/orders/H{holdId + 1000}?token={token}&email={email}"));
        // Closing the hold keeps its temporary desk off the floor plan in later tests.
        await CloseOrders(email);
    }

    [Fact]
    public async Task DomicilioOrder_DeliveryAddsFeeLineAndAddressTitleReusesAddressAndNumbersFollowOn()
    {
        const string email = "delivery18@example.com";
        var token = await Login(email);
        // Builds a delivery order to zone 3. With addressId 0, the street fields give a new
        // address; with a saved id, that address is reused.
        object Order(int addressId, params object[] items) => new { token, email, phone = "611180028", customerName = "Dora", orderType = "delivery",
            addressId, zoneId = 3, streetName = "Gran Vía", streetNo = "5", addressRemark = "Portal 2", items };
        // A combo: main product 9 is tagged m1, and product 5 joins it as a child through
        // comboParentLocalId with 1.00 extra.
        var first = await f.Ok(Submit, Order(0, new { productId = 9, qty = 1, isComboMain = true, comboLocalId = "m1" },
            new { productId = 5, qty = 1, comboParentLocalId = "m1", comboGroupName = "Plato principal", comboExtraPrice = 1.00 }));
        // 12.00 for the main, 1.50 for the child and 3.00 for the fee give 16.50; delivery waits
        // 45 minutes.
        Assert.Equal((16.50m, 3.00m, 45), (Dec(first, "grandTotal"), Dec(first, "deliveryFee"), first.GetProperty("waitMinutes").GetInt32()));
        int hold = first.GetProperty("holdId").GetInt32();
        // The address text joins street and number, post code, zone name, remark and the zone's
        // minimum-order note, separated by slashes.
        Assert.Equal("Gran Vía 5 / 28009 / Retiro / Portal 2 / Pedido mínimo 20 €", await f.Scalar($"SELECT DomicilioAddress FROM dbo.HoldHeader WHERE HoldID={hold}"));
        var lines = (await f.Get($"/api/domicilio/orders/H{hold}?token={token}&email={email}")).EnumerateArray().Select(l => (l.GetProperty("productId").GetInt32(), Dec(l, "lineTotal")));
        // The delivery fee is stored as a line of its own with productId 0.
        Assert.Equal([(9, 12.00m), (5, 1.50m), (0, 3.00m)], lines);
        Assert.Contains("ServiceRequest Domicilio - Envío: Dora  611180028", Log());

        var address = Assert.Single((await f.Get($"/api/domicilio/addresses?token={token}&email={email}")).EnumerateArray()).GetProperty("addressId").GetInt32();
        // Reusing the saved addressId does not add a second address.
        var second = await f.Ok(Submit, Order(address, new { productId = 4, qty = 1, condimentText = "Extra de salsa" }));
        Assert.Equal(10.00m, Dec(second, "grandTotal"));
        Assert.Single((await f.Get($"/api/domicilio/addresses?token={token}&email={email}")).EnumerateArray());
        // [9..] skips the D and the eight date digits, leaving the running number.
        var n = int.Parse(S(first, "domicilioOrderNo")[9..]);
        // The next order gets n + 1, zero-padded to four digits.
        Assert.Equal($"D{Today}{n + 1:0000}", S(second, "domicilioOrderNo"));

        // a higher number already in the sales counts too
        await f.Scalar($"INSERT INTO dbo.SalesHeader(GrandTotal, SalesDateTime, DomicilioOrderNo) VALUES(0, GETDATE(), 'D{Today}{n + 5:0000}')");
        // With D…n+5 already in the sales table, the next order gets n + 6: numbering continues
        // after the number found in sales.
        Assert.Equal($"D{Today}{n + 6:0000}", S(await f.Ok(Submit, Order(address, new { productId = 7, qty = 1 })), "domicilioOrderNo"));
        await CloseOrders(email);
    }

    [Fact]
    public async Task DomicilioOrder_RefusesOrdersOffNoPhoneNoNameEmptyCartInactiveZoneAndLeavesNothing()
    {
        const string email = "refused18@example.com";
        var token = await Login(email);
        // A valid pickup order by default, so each refusal below changes one field.
        object Order(string phone = "611180038", string name = "Rita", string type = "pickup", int zoneId = 0, int items = 1) => new { token, email, phone, customerName = name,
            orderType = type, zoneId, addressText = "Calle Rita 1", items = Enumerable.Repeat(new { productId = 1, qty = 1 }, items) };
        // Counts the holds before the refusals; the count is compared at the end to show that no
        // refusal left a hold.
        var holds = await f.Scalar("SELECT COUNT(1) FROM dbo.HoldHeader");

        await f.Refused("请填写电话。", Submit, Order(phone: " "));
        await f.Refused("请填写姓名。", Submit, Order(name: ""));
        await f.Refused("购物车为空。", Submit, Order(items: 0));
        // Zone 4 is refused as a delivery post code.
        await f.Refused("请选择有效的配送邮编。", Submit, Order(type: "delivery", zoneId: 4));
        await f.Refused(NoLogin, Submit, new { token = "bad", email, phone = "611180038", customerName = "Rita", orderType = "pickup", items = new[] { new { productId = 1, qty = 1 } } });
        // With ordering switched off, submit is refused, and bootstrap reports enabled as false
        // with the same reason.
        await f.WithQrConfig(c => c["domicilioOrderEnabled"] = false, async () =>
        {
            await f.Refused("当前暂不接受 Domicilio 订单。", Submit, Order());
            var boot = await f.Get("/api/domicilio/bootstrap");
            Assert.Equal((false, "当前暂不接受 Domicilio 订单。"), (boot.GetProperty("enabled").GetBoolean(), S(boot, "reason")));
        });
        Assert.Equal(holds, await f.Scalar("SELECT COUNT(1) FROM dbo.HoldHeader"));
        // The login above has happened, yet no customer row exists: verifying a code and the
        // refused orders create none.
        Assert.Equal(0, Convert.ToInt32(await f.Scalar($"SELECT COUNT(1) FROM dbo.DomicilioCustomer WHERE Email='{email}'")));
    }
}
