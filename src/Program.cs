/*
 * Runs the menu service: the log is trimmed to three days, then an activation check must pass
 * before the web host is built and run. A failed check waits one minute and tries again, with no
 * limit on tries. BuildWebApp registers the data services as singletons, so every request shares
 * one settings store, one database helper and one repository, and it maps each /api route to a
 * one-line call on them. An InvalidOperationException thrown by a handler reaches the client as a
 * 400 whose body is the message. The three routes that change back-office settings accept only
 * loopback callers. The tests call BuildWebApp directly to start extra hosts.
 */
using QRCoder;
using QRmenuService.Models;
using QRmenuService.Services;

namespace QRmenuService;

public class Program
{
    public static async Task Main(string[] args)
    {
        // The trim runs once per process start, before any activation attempt writes to the log; a
        // host that stays up for days is not trimmed again from here.
        AppLog.TrimToLastDays(3);
        // TryStartAsync returns false only when activation refuses. A true result means the web
        // app ran and then stopped, and Main then ends instead of trying again. Exceptions from
        // activation or from the host are not caught here, so they end the process.
        while (!await TryStartAsync(args))
            await Task.Delay(TimeSpan.FromMinutes(1));
    }

    /// <summary>授权检测：通过后启动 Web 服务并运行到结束；未通过时返回 false。</summary>
    public static async Task<bool> TryStartAsync(string[] args)
    {
        // The instance is created here, outside dependency injection, because the container does
        // not exist until BuildWebApp runs; BuildWebApp registers a separate singleton of this
        // type.
        var activation = new ActivationService();
        // The local status is only logged. Whether the service starts depends only on the online
        // result below.
        var local = activation.GetLocalStatus();
        AppLog.Write($"Activation local: {local.Status} {local.Message}");
        var r = await activation.CheckOnlineAsync();
        var text = $"DeviceId: {r.DeviceId}{Environment.NewLine}Status: {r.Status}{Environment.NewLine}{r.Message}";
        Console.WriteLine(text);
        AppLog.Write("Activation: " + text);
        // When CanStart is false, Main waits a minute and calls again, so a device that is
        // activated later starts without restarting the process.
        if (!r.CanStart) return false;
        // RunAsync completes only when the host shuts down, so true is returned after the service
        // has stopped, not when it starts.
        await BuildWebApp(args).RunAsync();
        return true;
    }

    /// <summary>
    /// The host is built but not started, so callers choose RunAsync or StartAsync, as the tests
    /// do.
    /// </summary>
    public static WebApplication BuildWebApp(string[] args)
    {
        // The content root is the executable's folder rather than the working directory, so
        // relative files resolve next to the program even when it is launched from elsewhere.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        // Every service is a singleton: one instance per host, used by all concurrent requests.
        builder.Services.AddSingleton<DbSettingsStore>();
        builder.Services.AddSingleton<SqlServerDb>();
        builder.Services.AddSingleton<ObsarenRepository>();
        builder.Services.AddSingleton<BudgetPrintService>();
        builder.Services.AddSingleton<ActivationService>();
        var app = builder.Build();
        // Records which database config file the settings store found, or "(not found)" when
        // GetDbConfigPathForDebug returns null.
        AppLog.Write("dbconfig: " + (app.Services.GetRequiredService<DbSettingsStore>().GetDbConfigPathForDebug() ?? "(not found)"));

        // This middleware is registered before the endpoints, so it wraps every route. An
        // InvalidOperationException becomes status 400 with the exception message as plain body
        // text, which is how validation messages reach the client. Other exception types pass
        // through unchanged.
        app.Use(async (ctx, next) =>
        {
            try { await next(); }
            catch (InvalidOperationException ex)
            {
                ctx.Response.StatusCode = 400;
                await ctx.Response.WriteAsync(ex.Message);
            }
        });

        // Every route below shares the /api prefix. Simple parameters that are not in the route
        // template, such as deskId on /cart, come from the query string. Record types such as
        // LoginRequest come from the JSON body.
        var api = app.MapGroup("/api");
        api.MapGet("/settings", (DbSettingsStore s) => s.Get());
        // LocalOnly restricts saving the database settings to loopback callers; reading them has
        // no such limit.
        api.MapPost("/settings", (DbSettingsStore s, ObsarenSettings settings) => s.Save(settings)).AddEndpointFilter(LocalOnly);
        api.MapGet("/db/test", (ObsarenRepository r) => r.TestConnectionAsync());
        api.MapGet("/db/store-name", (ObsarenRepository r) => r.GetStoreNameAsync());
        api.MapGet("/users", (ObsarenRepository r) => r.ActiveUsersAsync());
        api.MapPost("/login", (ObsarenRepository r, LoginRequest req) => r.LoginAsync(req));
        api.MapGet("/zones", (ObsarenRepository r) => r.ZonesAsync());
        // zonaId is optional, and a missing value reaches DesksAsync as null.
        api.MapGet("/desks", (ObsarenRepository r, int? zonaId) => r.DesksAsync(zonaId));
        api.MapGet("/desks/{deskId}/price-level", (ObsarenRepository r, int deskId) => r.DeskPriceLevelAsync(deskId));
        api.MapGet("/desks/{deskId}/no", (ObsarenRepository r, int deskId) => r.GetDeskNoAsync(deskId));
        api.MapGet("/desks/{deskId}/transferable", (ObsarenRepository r, int deskId) => r.TransferableDesksAsync(deskId));
        api.MapPost("/desks/transfer", (ObsarenRepository r, int fromDeskId, int toDeskId) => r.TransferOpenHoldAsync(fromDeskId, toDeskId));

        api.MapGet("/categories", (ObsarenRepository r) => r.CategoriesAsync());
        // A missing deskId is passed as 0 and a missing domicilio flag as false. categoryId and
        // priceLevel are non-nullable, so a request without them fails binding with a 400 before
        // the handler runs.
        api.MapGet("/products", (ObsarenRepository r, int categoryId, int priceLevel, string? keyword, int? deskId, string? excludeAllergens, bool? domicilio)
            => r.ProductsAsync(categoryId, priceLevel, keyword, deskId ?? 0, excludeAllergens, domicilio ?? false));
        api.MapGet("/combos/{productId}/groups", (ObsarenRepository r, int productId) => r.ComboGroupsAsync(productId));
        api.MapGet("/combos/{productId}/options", (ObsarenRepository r, int productId, int priceLevel, bool? domicilio) => r.ComboOptionsAsync(productId, priceLevel, domicilio ?? false));
        api.MapGet("/condiments", (ObsarenRepository r) => r.CondimentsAsync());
        api.MapGet("/allergens", (ObsarenRepository r) => r.AllergensAsync());

        api.MapPost("/orders", (ObsarenRepository r, SubmitOrderRequest req) => r.SubmitPendingItemsAsync(req));
        api.MapGet("/cart", (ObsarenRepository r, int deskId) => r.CartByDeskAsync(deskId));
        api.MapPost("/cart/delete", (ObsarenRepository r, int holdDetailId) => r.DeleteCartLineAsync(holdDetailId));
        // A missing userName is passed on as an empty string.
        api.MapPost("/kitchen/send", (ObsarenRepository r, int deskId, string? userName) => r.SendKitchenAsync(deskId, userName ?? ""));
        api.MapPost("/kitchen/send-details", (ObsarenRepository r, int deskId, string? userName, List<int> detailIds) => r.SendKitchenDetailsAsync(deskId, detailIds, userName ?? ""));
        // Unlike the other optional flags, printName2 and printZero default to true when absent,
        // while printerIp and printerPort are passed as null.
        api.MapPost("/budget/print", (BudgetPrintService b, int deskId, string? printerIp, int? printerPort, bool? printName2, bool? printZero)
            => b.PrintBudgetAsync(deskId, printerIp, printerPort, printName2 ?? true, printZero ?? true));
        api.MapPost("/budget/status", (ObsarenRepository r, int deskId) => r.UpdateBudgetStatusAfterPrintAsync(deskId));

        api.MapGet("/qr/config", (ObsarenRepository r) => r.GetQrConfigAsync());
        // Saving the QR config, and regenerating desk URLs two routes below, are also
        // loopback-only.
        api.MapPost("/qr/config", (ObsarenRepository r, QrConfigDto cfg) => r.SaveQrConfigAsync(cfg)).AddEndpointFilter(LocalOnly);
        api.MapGet("/qr/desks", (ObsarenRepository r) => r.QrDesksAsync());
        api.MapPost("/qr/desks/generate", (ObsarenRepository r, string? baseUrl) => r.GenerateDeskQrUrlsAsync(baseUrl ?? "")).AddEndpointFilter(LocalOnly);
        // Draws the desk's stored QR URL as a PNG, with error-correction level Q and 10 pixels per
        // module. A desk the repository does not return gives 404.
        api.MapGet("/qr/desks/{deskId}/poster", async (ObsarenRepository r, int deskId) =>
        {
            var desk = await r.GetQrDeskForPosterAsync(deskId);
            if (desk == null) return Results.NotFound();
            // The QR data is disposed when the handler returns, after the PNG bytes have been
            // produced from it.
            using var data = new QRCodeGenerator().CreateQrCode(desk.QrUrl, QRCodeGenerator.ECCLevel.Q);
            return Results.File(new PngByteQRCode(data).GetGraphic(10), "image/png");
        });
        api.MapGet("/qr/bootstrap", (ObsarenRepository r, string? id) => r.QrBootstrapAsync(id));
        api.MapGet("/qr/table-status", (ObsarenRepository r, int deskId) => r.QrTableStatusAsync(deskId));
        api.MapPost("/qr/open-table", (ObsarenRepository r, QrOpenTableRequest req) => r.OpenQrTableAsync(req));
        api.MapGet("/qr/self-desks", (ObsarenRepository r) => r.QrSelfDesksAsync());
        api.MapPost("/qr/cart/add", (ObsarenRepository r, QrCartAddRequest req) => r.AddQrCartItemsAsync(req));
        api.MapGet("/qr/cart", (ObsarenRepository r, int deskId, int holdId) => r.QrCartAsync(deskId, holdId));
        api.MapGet("/qr/cart/version", (ObsarenRepository r, int deskId, int holdId) => r.QrCartVersionAsync(deskId, holdId));
        api.MapPost("/qr/cart/qty", (ObsarenRepository r, QrCartUpdateQtyRequest req) => r.UpdateQrCartQtyAsync(req));
        api.MapPost("/qr/cart/remark", (ObsarenRepository r, QrCartUpdateRemarkRequest req) => r.UpdateQrCartRemarkAsync(req));
        api.MapPost("/qr/cart/delete", (ObsarenRepository r, QrCartDeleteRequest req) => r.DeleteQrCartLineAsync(req));
        api.MapPost("/qr/cart/clear", (ObsarenRepository r, int deskId) => r.ClearQrCartAsync(deskId));
        api.MapPost("/qr/submit", (ObsarenRepository r, QrSubmitOrderRequest req) => r.SubmitQrOrderAsync(req));

        // The home-delivery routes below have no loopback filter. Customer routes carry the token
        // and e-mail pair from verify-code, in the body for posts and in the query for gets.
        api.MapPost("/domicilio/send-code", (ObsarenRepository r, DomicilioSendCodeRequest req) => r.DomicilioSendCodeAsync(req));
        api.MapPost("/domicilio/verify-code", (ObsarenRepository r, DomicilioVerifyCodeRequest req) => r.DomicilioVerifyCodeAsync(req));
        api.MapPost("/domicilio/test-smtp", (ObsarenRepository r) => r.TestDomicilioSmtpAsync());
        api.MapGet("/domicilio/bootstrap", (ObsarenRepository r) => r.QrDomicilioBootstrapAsync());
        api.MapGet("/domicilio/zones", (ObsarenRepository r) => r.DomicilioZonesAsync());
        api.MapGet("/domicilio/addresses", (ObsarenRepository r, string? token, string? email) => r.DomicilioAddressesAsync(token, email));
        api.MapPost("/domicilio/addresses/save", (ObsarenRepository r, DomicilioSaveAddressRequest req) => r.DomicilioSaveAddressAsync(req));
        api.MapPost("/domicilio/addresses/delete", (ObsarenRepository r, DomicilioDeleteAddressRequest req) => r.DomicilioDeleteAddressAsync(req));
        api.MapPost("/domicilio/phone", (ObsarenRepository r, DomicilioUpdatePhoneRequest req) => r.DomicilioUpdatePhoneAsync(req));
        api.MapPost("/domicilio/orders/submit", (ObsarenRepository r, DomicilioSubmitOrderRequest req) => r.DomicilioSubmitOrderAsync(req));
        // token and email are non-nullable here, so a request missing either is rejected with 400
        // during binding. The addresses route above takes them as nullable and leaves the check to
        // the repository.
        api.MapGet("/domicilio/orders", (ObsarenRepository r, string token, string email) => r.DomicilioOrdersAsync(token, email));
        // orderId is the id string from the orders list; in the tests it is H or S followed by a
        // number.
        api.MapGet("/domicilio/orders/{orderId}", (ObsarenRepository r, string orderId, string token, string email) => r.DomicilioOrderDetailAsync(token, email, orderId));
        return app;
    }

    /// <summary>后台设置只接受本机的请求（店里的收银电脑）。</summary>
    private static async ValueTask<object?> LocalOnly(EndpointFilterInvocationContext ctx, EndpointFilterDelegate next)
        => ctx.HttpContext.Connection.RemoteIpAddress is { } ip && System.Net.IPAddress.IsLoopback(ip) ? await next(ctx) : Results.StatusCode(StatusCodes.Status403Forbidden);

    /// <summary>服务没有窗口：把服务请求提示写入日志和控制台。</summary>
    public static void ShowServiceRequestPopup(string title, string subtitle, string text)
    {
        // Produces text such as "Domicilio - Recoger: …". The domicilio tests look for it in the
        // log after the "ServiceRequest " prefix.
        var msg = $"{title} - {subtitle}: {text}";
        AppLog.Write("ServiceRequest " + msg);
        Console.WriteLine(msg);
    }
}
