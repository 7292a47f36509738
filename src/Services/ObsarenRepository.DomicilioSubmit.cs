/*
 * Takes customer Domicilio requests (submitting a delivery or pickup order, saving or deleting an
 * address, changing the phone and name) and turns them into database rows. Each request checks the
 * email login token before it touches the database. Order submission runs in one serializable
 * transaction. It resolves the customer, the zone fee and the address, then takes a per-day order
 * number. It inserts a temporary desk row, stamps the hold header, writes the item, combo and fee
 * lines, and refreshes totals. The address helpers are shared with the save-address path, which
 * wraps its fields in a submit request.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Mail;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using QRmenuService.Models;

namespace QRmenuService.Services;

public partial class ObsarenRepository
{
    /// <summary>
    /// Returns 0 for pickup. Otherwise it returns an address ID: the requested one when it belongs
    /// to this customer and is enabled, or a newly inserted row. The caller must pass a non-null
    /// OrderType; both callers here only reach it for delivery.
    /// </summary>
    private async Task<int> EnsureDomicilioAddressTx(SqlConnection conn, SqlTransaction tx, int customerId, DomicilioSubmitOrderRequest req)
    {
        if (req.OrderType.Equals("pickup", StringComparison.OrdinalIgnoreCase)) return 0;
        // A NULL IsActive counts as active, so only zones explicitly switched off are rejected.
        var zoneRows = await QueryTx(conn, tx,
            "SELECT TOP 1 ZoneID, PostCode, DeliveryFee FROM dbo.DomicilioAddressZone WHERE ZoneID=@z AND ISNULL(IsActive,1)=1",
            p => { p.AddWithValue("@z", req.ZoneId); });
        var z = zoneRows.FirstOrDefault();
        if (z == null) throw new InvalidOperationException("请选择有效的配送邮编。");
        string postCode = S(z["PostCode"]);
        string street = (req.StreetName ?? "").Trim();
        string no = (req.StreetNo ?? "").Trim();
        // Explicit AddressText wins. Otherwise street and number are joined, e.g. "Calle Mayor"
        // and "5" give "Calle Mayor 5", and all-blank input throws.
        string addressText = string.IsNullOrWhiteSpace(req.AddressText) ? (street + " " + no).Trim() : req.AddressText.Trim();
        if (string.IsNullOrWhiteSpace(addressText)) throw new InvalidOperationException("请填写送货地址。");

        // An unknown, foreign or disabled AddressId is not an error; it falls through and a new
        // row is inserted.
        if (req.AddressId > 0)
        {
            var existed = await QueryTx(conn, tx, "SELECT TOP 1 AddressID FROM dbo.DomicilioAddress WHERE AddressID=@a AND CustomerID=@c AND ISNULL(Enabled,1)=1",
                p => { p.AddWithValue("@a", req.AddressId); p.AddWithValue("@c", customerId); });
            if (existed.Count > 0) return req.AddressId;
        }

        // The post code stored comes from the zone row, not from the request, so it always matches
        // ZoneID.
        await ExecuteTx(conn, tx, @"INSERT INTO dbo.DomicilioAddress(CustomerID, AddressText, Remark, IsDefault, Enabled, CreateTime, ZoneID, PostCode, StreetName, StreetNo)
VALUES(@c,@a,@r,0,1,GETDATE(),@z,@pc,@sn,@no)",
            p =>
            {
                p.AddWithValue("@c", customerId);
                p.AddWithValue("@a", addressText);
                p.AddWithValue("@r", req.AddressRemark ?? "");
                p.AddWithValue("@z", req.ZoneId);
                p.AddWithValue("@pc", postCode);
                p.AddWithValue("@sn", street);
                p.AddWithValue("@no", no);
            });
        // The new ID is read back as the customer's highest AddressID, inside the same transaction
        // as the insert.
        var idObj = await ScalarTx(conn, tx, "SELECT ISNULL(MAX(AddressID),0) FROM dbo.DomicilioAddress WHERE CustomerID=@c", p => p.AddWithValue("@c", customerId));
        return Convert.ToInt32(idObj ?? 0);
    }

    /// <summary>
    /// The ISNULL defaults let callers read ZoneName, PostCode and DeliveryFee without null checks.
    /// A missing or inactive zone throws.
    /// </summary>
    private async Task<Dictionary<string, object?>> GetDomicilioZoneTx(SqlConnection conn, SqlTransaction tx, int zoneId)
    {
        var zoneRows = await QueryTx(conn, tx,
            "SELECT TOP 1 ZoneID, ISNULL(ZoneName,'') AS ZoneName, ISNULL(PostCode,'') AS PostCode, ISNULL(DeliveryFee,0) AS DeliveryFee FROM dbo.DomicilioAddressZone WHERE ZoneID=@z AND ISNULL(IsActive,1)=1",
            p => { p.AddWithValue("@z", zoneId); });
        var z = zoneRows.FirstOrDefault();
        if (z == null) throw new InvalidOperationException("请选择有效的配送邮编。");
        return z;
    }

    /// <summary>
    /// Null becomes "", and line breaks become spaces. For example " A\r\n  B " trims to "A\r\n
    /// B", turns into "A" plus four spaces plus "B", and collapses to "A B".
    /// </summary>
    private static string CleanDomicilioAddressPart(string? value)
    {
        value = (value ?? "").Trim().Replace("\r", " ").Replace("\n", " ");
        while (value.Contains("  ")) value = value.Replace("  ", " ");
        return value;
    }

    /// <summary>
    /// Skips blank values and values already in the list (case-insensitive), so a zone name equal
    /// to the post code appears once.
    /// </summary>
    private static void AddDomicilioAddressPart(List<string> parts, string? value)
    {
        value = CleanDomicilioAddressPart(value);
        if (string.IsNullOrWhiteSpace(value)) return;
        foreach (var p in parts)
        {
            if (string.Equals((p ?? "").Trim(), value, StringComparison.OrdinalIgnoreCase)) return;
        }
        parts.Add(value);
    }

    /// <summary>
    /// Builds "street no / post code / zone name / address remark / zone remark". It uses the
    /// cleaned fallback when the ID is not positive, when the row is missing or when every part is
    /// empty. E.g. "Calle Mayor", "5", "28001" and zone name "28001" give "Calle Mayor 5 / 28001".
    /// </summary>
    private async Task<string> BuildDomicilioAddressTitleTx(SqlConnection conn, SqlTransaction tx, int addressId, string fallbackAddress)
    {
        fallbackAddress = CleanDomicilioAddressPart(fallbackAddress);
        if (addressId <= 0) return fallbackAddress;

        // LEFT JOIN keeps the address even without a matching zone; zone fields then come back as
        // empty strings.
        var addrRows = await QueryTx(conn, tx, @"SELECT TOP 1
    ISNULL(a.AddressText,'') AS AddressText,
    ISNULL(a.StreetName,'') AS StreetName,
    ISNULL(a.StreetNo,'') AS StreetNo,
    ISNULL(a.PostCode,'') AS PostCode,
    ISNULL(a.Remark,'') AS AddressRemark,
    ISNULL(z.ZoneName,'') AS ZoneName,
    ISNULL(z.Remark,'') AS ZoneRemark
FROM dbo.DomicilioAddress a
LEFT JOIN dbo.DomicilioAddressZone z ON z.ZoneID=a.ZoneID
WHERE a.AddressID=@a",
            p => { p.AddWithValue("@a", addressId); });
        var row = addrRows.FirstOrDefault();
        if (row == null) return fallbackAddress;

        string addressText = CleanDomicilioAddressPart(S(row["AddressText"]));
        string street = CleanDomicilioAddressPart(S(row["StreetName"]));
        string no = CleanDomicilioAddressPart(S(row["StreetNo"]));
        string postCode = CleanDomicilioAddressPart(S(row["PostCode"]));
        string zoneName = CleanDomicilioAddressPart(S(row["ZoneName"]));
        string addressRemark = CleanDomicilioAddressPart(S(row["AddressRemark"]));
        string zoneRemark = CleanDomicilioAddressPart(S(row["ZoneRemark"]));

        string streetFull = (street + " " + no).Trim();
        // Fallback chain for the first part: street plus number, then stored AddressText, then the
        // caller's fallback text.
        if (string.IsNullOrWhiteSpace(streetFull)) streetFull = addressText;
        if (string.IsNullOrWhiteSpace(streetFull)) streetFull = fallbackAddress;

        var parts = new List<string>();
        AddDomicilioAddressPart(parts, streetFull);
        AddDomicilioAddressPart(parts, postCode);
        AddDomicilioAddressPart(parts, zoneName);
        AddDomicilioAddressPart(parts, addressRemark);
        AddDomicilioAddressPart(parts, zoneRemark);

        string title = string.Join(" / ", parts);
        return string.IsNullOrWhiteSpace(title) ? fallbackAddress : title;
    }

    /// <summary>
    /// Keeps only the digits and returns the last count of them, e.g. "+34 600-123-456" with 4
    /// gives "3456". Shorter inputs come back whole.
    /// </summary>
    private static string LastPhoneDigits(string phone, int count)
    {
        string digits = new string((phone ?? "").Where(char.IsDigit).ToArray());
        if (digits.Length <= count) return digits;
        return digits.Substring(digits.Length - count);
    }

    /// <summary>
    /// Always inserts a new desk row and returns its identity. ZonaID and ZonaName come from the
    /// lowest-ID zona matching either name; with none found they are 0 and "Domicilio".
    /// </summary>
    private async Task<int> EnsureDomicilioDeskTx(SqlConnection conn, SqlTransaction tx, string deskNo, int? customerId, int? addressId)
    {
        int zonaId = 0;
        string zonaName = "Domicilio";
        var zones = await QueryTx(conn, tx, "SELECT TOP 1 ZonaID, ISNULL(ZonaName,'Domicilio') AS ZonaName FROM dbo.Zona WHERE ZonaName=N'Domicilio' OR ZonaName=N'外卖' ORDER BY ZonaID", null);
        if (zones.Count > 0)
        {
            zonaId = I(zones[0]["ZonaID"]);
            zonaName = S(zones[0]["ZonaName"]);
        }

        // Optional columns are appended only when present in DeskTable, so the insert still runs
        // on schemas lacking them. Status starts at 0.
        var cols = new List<string> { "DeskNo", "Status", "CreateTime", "UpdateTime" };
        var vals = new List<string> { "@no", "0", "GETDATE()", "GETDATE()" };
        if (await ColumnExistsTx(conn, tx, "DeskTable", "ZonaID")) { cols.Add("ZonaID"); vals.Add("@zid"); }
        if (await ColumnExistsTx(conn, tx, "DeskTable", "ZonaName")) { cols.Add("ZonaName"); vals.Add("@zn"); }
        if (await ColumnExistsTx(conn, tx, "DeskTable", "Enabled")) { cols.Add("Enabled"); vals.Add("1"); }
        if (await ColumnExistsTx(conn, tx, "DeskTable", "IsDomicilioTemp")) { cols.Add("IsDomicilioTemp"); vals.Add("1"); }
        if (await ColumnExistsTx(conn, tx, "DeskTable", "DomicilioCustomerID")) { cols.Add("DomicilioCustomerID"); vals.Add("@cid"); }
        if (await ColumnExistsTx(conn, tx, "DeskTable", "DomicilioAddressID")) { cols.Add("DomicilioAddressID"); vals.Add("@aid"); }

        string sql = "INSERT INTO dbo.DeskTable(" + string.Join(",", cols) + ") VALUES(" + string.Join(",", vals) + "); SELECT CAST(SCOPE_IDENTITY() AS INT);";
        // All five parameters are always supplied; only those whose placeholders were added to the
        // column list are used by the statement.
        var id = await ScalarTx(conn, tx, sql, p =>
        {
            p.AddWithValue("@no", deskNo);
            p.AddWithValue("@zid", zonaId);
            p.AddWithValue("@zn", zonaName);
            // Typed as Int so a missing customer or address is sent as a typed NULL.
            p.Add("@cid", SqlDbType.Int).Value = customerId.HasValue ? customerId.Value : DBNull.Value;
            p.Add("@aid", SqlDbType.Int).Value = addressId.HasValue ? addressId.Value : DBNull.Value;
        });
        return Convert.ToInt32(id ?? 0);
    }

    /// <summary>
    /// The number is "D", the local date as yyyyMMdd, then a four-digit sequence. If today's
    /// highest ends in 0012 the result ends in 0013; with none it ends in 0001. UPDLOCK,HOLDLOCK on
    /// both headers keep the key range locked until commit, so concurrent submissions wait instead
    /// of reading the same maximum.
    /// </summary>
    private async Task<string> NextDomicilioOrderNoTx(SqlConnection conn, SqlTransaction tx)
    {
        string prefix = "D" + DateTime.Now.ToString("yyyyMMdd");
        var maxObj = await ScalarTx(conn, tx, @"SELECT MAX(DomicilioOrderNo) FROM (
    SELECT DomicilioOrderNo FROM dbo.HoldHeader WITH (UPDLOCK,HOLDLOCK) WHERE DomicilioOrderNo LIKE @p
    UNION ALL
    SELECT DomicilioOrderNo FROM dbo.SalesHeader WITH (UPDLOCK,HOLDLOCK) WHERE DomicilioOrderNo LIKE @p
) X", p => p.AddWithValue("@p", prefix + "%"));
        int next = 0;
        string max = S(maxObj);
        // The length check needs at least four characters after the prefix. A suffix that fails to
        // parse leaves next at 0, giving 0001.
        if (max.Length >= prefix.Length + 4) int.TryParse(max.Substring(prefix.Length), out next);
        return prefix + (next + 1).ToString("0000");
    }


    /// <summary>
    /// Checks config, login, phone, name and a non-empty cart before opening a connection.
    /// Everything after that runs in one serializable transaction, so any failure leaves no
    /// customer, address, desk or hold rows behind.
    /// </summary>
    public async Task<object> DomicilioSubmitOrderAsync(DomicilioSubmitOrderRequest req)
    {
        await EnsureQrSchemaAsync();
        var cfg = await GetQrConfigAsync();
        if (!cfg.DomicilioOrderEnabled) throw new InvalidOperationException("当前暂不接受 Domicilio 订单。");
        string email = NormalizeEmail(req.Email);
        if (!ValidDomicilioLogin(req.Token, email)) throw new InvalidOperationException("请先使用邮箱验证码登录。");
        string phone = (req.Phone ?? "").Trim();
        string name = (req.CustomerName ?? "").Trim();
        if (string.IsNullOrWhiteSpace(phone)) throw new InvalidOperationException("请填写电话。");
        if (string.IsNullOrWhiteSpace(name)) throw new InvalidOperationException("请填写姓名。");
        // Only "delivery" (trimmed, any case) gives delivery; null or any other value becomes
        // pickup.
        string orderType = (req.OrderType ?? "pickup").Trim().ToLowerInvariant() == "delivery" ? "delivery" : "pickup";
        if (req.Items == null || req.Items.Count == 0) throw new InvalidOperationException("购物车为空。");

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(IsolationLevel.Serializable);
        try
        {
            int customerId = await EnsureDomicilioCustomerTx(conn, tx, email, phone, name);
            int addressId = 0;
            decimal deliveryFee = 0m;
            // Pickup orders carry the fixed address label "Recoger"; delivery starts empty and is
            // filled from the address title.
            string addressText = orderType == "delivery" ? "" : "Recoger";
            string postCodeText = "";
            if (orderType == "delivery")
            {
                // The zone is read first for its fee and post code; EnsureDomicilioAddressTx then
                // checks the same zone again.
                var z = await GetDomicilioZoneTx(conn, tx, req.ZoneId);
                deliveryFee = D(z["DeliveryFee"]);
                postCodeText = S(z["PostCode"]);
                addressId = await EnsureDomicilioAddressTx(conn, tx, customerId, req);
                addressText = await BuildDomicilioAddressTitleTx(conn, tx, addressId, req.AddressText ?? "");
            }
            string orderNo = await NextDomicilioOrderNoTx(conn, tx);
            // The desk number is the phone, with "R" added for pickup, e.g. "600123456" or
            // "600123456R".
            string deskNo = orderType == "delivery" ? phone : phone + "R";
            int deskId = await EnsureDomicilioDeskTx(conn, tx, deskNo, customerId, addressId > 0 ? addressId : (int?)null);
            // The hold returned for the new desk is the one whose header is stamped with the
            // Domicilio fields below.
            int holdId = await EnsureHoldForDeskInternal(conn, tx, deskId, 1);
            await ExecuteTx(conn, tx,
                @"UPDATE dbo.HoldHeader SET DomicilioOrderNo=@no, DomicilioOrderType=@typ, DomicilioCustomerID=@cid, DomicilioAddressID=@aid, DomicilioEmail=@e, DomicilioPhone=@p, DomicilioAddress=@addr, DomicilioCustomerName=@n WHERE HoldID=@h",
                p =>
                {
                    p.AddWithValue("@no", orderNo);
                    p.AddWithValue("@typ", orderType);
                    p.AddWithValue("@cid", customerId);
                    // A pickup's address ID of 0 is stored as NULL, as is an empty address text.
                    p.Add("@aid", SqlDbType.Int).Value = addressId > 0 ? addressId : DBNull.Value;
                    p.AddWithValue("@e", email);
                    p.AddWithValue("@p", phone);
                    p.AddWithValue("@addr", string.IsNullOrWhiteSpace(addressText) ? DBNull.Value : addressText);
                    p.AddWithValue("@n", name);
                    p.AddWithValue("@h", holdId);
                });
            await EnsureKitchenTaskCreatedColumnTx(conn, tx);

            // Domicilio 挂单明细也写入 IsComboMain / ComboParentDetailID / ComboGroupName / ComboExtraPrice。
            bool hasComboMain = await ColumnExistsTx(conn, tx, "HoldDetail", "IsComboMain");
            // These flags let InsertPendingHoldDetail write combo columns only where they exist.
            bool hasComboParent = await ColumnExistsTx(conn, tx, "HoldDetail", "ComboParentDetailID");
            bool hasComboGroup = await ColumnExistsTx(conn, tx, "HoldDetail", "ComboGroupName");
            bool hasComboExtra = await ColumnExistsTx(conn, tx, "HoldDetail", "ComboExtraPrice");
            // Maps each client ComboLocalId to the inserted detail ID, so later child lines can
            // point at their parent. A child listed before its parent gets no match and is
            // inserted with parent 0.
            var parentMap = new Dictionary<string, int>();
            var detailRows = new List<PendingItemDto>();

            foreach (var it in req.Items)
            {
                // Lines with a non-positive product ID or quantity are skipped silently rather
                // than rejected.
                if (it.ProductId <= 0 || it.Qty <= 0) continue;
                // An unavailable product throws, which rolls back the whole order.
                var product = await ProductByIdForQrAsync(it.ProductId, 1, true) ?? throw new InvalidOperationException("菜品已下架或不存在。");
                // Combo children get their extra price and every line its condiment amount
                // recomputed on the server, overwriting the request values.
                if (!string.IsNullOrWhiteSpace(it.ComboParentLocalId)) it.ComboExtraPrice = await ComboExtraPriceTx(conn, tx, req.Items, it);
                it.CondimentAmount = await CondimentAmountTx(conn, tx, it.CondimentText);
                // Top-level lines are priced at the product price; combo children are priced at
                // their computed extra price.
                var row = new PendingItemDto
                {
                    ProductId = product.ProductId,
                    ProductName = product.ProductName,
                    ProductName2 = product.ProductName2,
                    Qty = it.Qty,
                    UnitPrice = string.IsNullOrWhiteSpace(it.ComboParentLocalId) ? product.Price : it.ComboExtraPrice,
                    Tax = product.Tax,
                    Printer = product.Printer,
                    CondimentText = it.CondimentText,
                    CondimentAmount = it.CondimentAmount,
                    IsComboMain = it.IsComboMain,
                    ComboLocalId = it.ComboLocalId,
                    ComboParentLocalId = it.ComboParentLocalId,
                    ComboGroupName = it.ComboGroupName,
                    ComboExtraPrice = it.ComboExtraPrice
                };
                int? parentDetailId = null;
                if (!string.IsNullOrWhiteSpace(it.ComboParentLocalId) && parentMap.TryGetValue(it.ComboParentLocalId, out var mappedParent))
                    parentDetailId = mappedParent;
                int newDetailId = await InsertPendingHoldDetail(conn, tx, holdId, "Domicilio", row, parentDetailId ?? 0, hasComboMain, hasComboParent, hasComboGroup, hasComboExtra);
                // Registered after the insert, so only items listed later can use this line as
                // their parent.
                if (!string.IsNullOrWhiteSpace(it.ComboLocalId)) parentMap[it.ComboLocalId] = newDetailId;
                detailRows.Add(row);
            }
            // The fee becomes its own line with ProductId 0, no tax and no printer, only when the
            // zone fee is positive.
            if (deliveryFee > 0)
            {
                var fee = new PendingItemDto { ProductId = 0, ProductName = "Gastos de envío", ProductName2 = "外送费", Qty = 1, UnitPrice = deliveryFee, Tax = 0, Printer = "", CondimentText = "", CondimentAmount = 0 };
                await InsertPendingHoldDetail(conn, tx, holdId, "Domicilio", fee, 0, hasComboMain, hasComboParent, hasComboGroup, hasComboExtra);
                detailRows.Add(fee);
            }
            // Totals are refreshed before GrandTotal is read back, so the returned total includes
            // every line and the fee.
            await RefreshTotals(conn, tx, holdId);
            await SyncDesk(conn, tx, holdId, 1);
            await TouchDesk(conn, tx, holdId);
            decimal total = D(await ScalarTx(conn, tx, "SELECT ISNULL(GrandTotal,0) FROM dbo.HoldHeader WHERE HoldID=@h", p => p.AddWithValue("@h", holdId)));
            await tx.CommitAsync();
            // The popup runs only after commit, and its errors are swallowed so a display failure
            // cannot fail an order already saved.
            try
            {
                Program.ShowServiceRequestPopup("Domicilio", orderType == "delivery" ? "Envío" : "Recoger", $"{name}  {phone}\r\n{orderNo}  €{total:0.00}");
            }
            catch { }
            // The wait time comes from config by order type.
            int waitMinutes = orderType == "delivery" ? cfg.DomicilioDeliveryWaitMinutes : cfg.DomicilioPickupWaitMinutes;
            // holdToken is "H" followed by the hold ID, e.g. hold 42 gives "H42".
            return new { holdToken = "H" + holdId, domicilioOrderNo = orderNo, holdId, deskId, orderType, grandTotal = total, deliveryFee, waitMinutes };
        }
        catch { await tx.RollbackAsync(); throw; }
    }

/// <summary>
/// Takes phone and name from the newest customer row for this email, or empty strings if none. It
/// then saves the address through the order path with OrderType forced to "delivery", so the pickup
/// shortcut never returns 0.
/// </summary>
public async Task<object> DomicilioSaveAddressAsync(DomicilioSaveAddressRequest req)
{
    await EnsureQrSchemaAsync();
    string email = NormalizeEmail(req.Email);
    if (!ValidDomicilioLogin(req.Token, email)) throw new InvalidOperationException("请先使用邮箱验证码登录。");
    // Runs outside the transaction; it lowercases the stored email to compare with the normalized
    // one, and the highest CustomerID wins.
    var customerRows = await _db.QueryAsync("SELECT TOP 1 ISNULL(Phone,'') AS Phone, ISNULL(CustomerName,'') AS CustomerName FROM dbo.DomicilioCustomer WHERE LOWER(ISNULL(Email,''))=@e ORDER BY CustomerID DESC", p => p.AddWithValue("@e", email));
    var row = customerRows.FirstOrDefault();
    string phone = row == null ? "" : S(row["Phone"]);
    string name = row == null ? "" : S(row["CustomerName"]);

    await using var conn = _db.CreateConnection();
    await conn.OpenAsync();
    await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(IsolationLevel.Serializable);
    try
    {
        int customerId = await EnsureDomicilioCustomerTx(conn, tx, email, phone, name);
        // PostCode is copied over, but EnsureDomicilioAddressTx stores the zone's post code
        // instead.
        var addressRequest = new DomicilioSubmitOrderRequest
        {
            OrderType = "delivery",
            AddressId = req.AddressId,
            ZoneId = req.ZoneId,
            PostCode = req.PostCode,
            StreetName = req.StreetName,
            StreetNo = req.StreetNo,
            AddressText = req.AddressText,
            AddressRemark = req.AddressRemark
        };
        int addressId = await EnsureDomicilioAddressTx(conn, tx, customerId, addressRequest);
        await tx.CommitAsync();
        return new { addressId };
    }
    catch { await tx.RollbackAsync(); throw; }
}

/// <summary>
/// The join to the customer limits deletion to addresses owned by this email. An address that does
/// not exist and one owned by someone else both give the same error.
/// </summary>
public async Task<object> DomicilioDeleteAddressAsync(DomicilioDeleteAddressRequest req)
{
    await EnsureQrSchemaAsync();
    string email = NormalizeEmail(req.Email);
    if (!ValidDomicilioLogin(req.Token, email)) throw new InvalidOperationException("请先使用邮箱验证码登录。");
    if (req.AddressId <= 0) throw new InvalidOperationException("地址不存在。");
    int affected = await _db.ExecuteAsync(@"DELETE a
FROM dbo.DomicilioAddress a
INNER JOIN dbo.DomicilioCustomer c ON c.CustomerID=a.CustomerID
WHERE a.AddressID=@a AND LOWER(ISNULL(c.Email,''))=@e", p =>
    {
        p.AddWithValue("@a", req.AddressId);
        p.AddWithValue("@e", email);
    });
    if (affected <= 0) throw new InvalidOperationException("地址不存在。");
    return new { result = true };
}

/// <summary>
/// Phone and name are trimmed and required. The returned customerId is whatever
/// EnsureDomicilioCustomerTx gives for this email, and the other fields echo the trimmed inputs.
/// </summary>
public async Task<object> DomicilioUpdatePhoneAsync(DomicilioUpdatePhoneRequest req)
{
    await EnsureQrSchemaAsync();
    string email = NormalizeEmail(req.Email);
    if (!ValidDomicilioLogin(req.Token, email)) throw new InvalidOperationException("请先使用邮箱验证码登录。");
    string phone = (req.Phone ?? "").Trim();
    string name = (req.CustomerName ?? "").Trim();
    if (string.IsNullOrWhiteSpace(phone)) throw new InvalidOperationException("请填写电话。");
    if (string.IsNullOrWhiteSpace(name)) throw new InvalidOperationException("请填写姓名。");

    await using var conn = _db.CreateConnection();
    await conn.OpenAsync();
    await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(IsolationLevel.Serializable);
    try
    {
        int customerId = await EnsureDomicilioCustomerTx(conn, tx, email, phone, name);
        await tx.CommitAsync();
        return new { customerId, email, phone, customerName = name };
    }
    catch { await tx.RollbackAsync(); throw; }
}

}
