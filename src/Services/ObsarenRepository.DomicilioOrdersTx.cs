/*
 * Serves a delivery customer's order list and order lines, and provides the transaction-bound
 * query helpers and server-side price lookups used while a QR or delivery order is written. The
 * two public methods normalise the email and check it against the login token before any order
 * query runs, so one address only sees orders stored under it. Both probe for optional columns
 * first and build their SQL to match the schema that exists. The helpers ending in Tx run every
 * command on a caller's open connection and transaction, so reads and writes share one unit of
 * work.
 */
using System.Collections.Concurrent;
using Microsoft.Data.SqlClient;
using QRmenuService.Models;
using System.Data;
using System.Net.Http.Json;

namespace QRmenuService.Services;

public partial class ObsarenRepository
{
    /// <summary>
    /// Shared by every instance of the repository because the dictionaries are static; the code
    /// dictionary compares keys case-insensitively.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> _qrSubmitLocks = new();
    private static readonly ConcurrentDictionary<string, DomicilioCodeState> _domicilioCodes = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, DomicilioLoginState> _domicilioLogins = new();
    private sealed record DomicilioCodeState(string Code, DateTime ExpiresAt, DateTime LastSentAt) { public int Attempts; }
    /// <summary>
    /// Thirty-two random bytes made once per process start, so nothing derived from this key
    /// carries over a restart.
    /// </summary>
    private static readonly byte[] _domicilioTokenKey = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
    private sealed record DomicilioLoginState(string Email, int CustomerId, DateTime CreateTime);
    /// <summary>
    /// Returns at most 30 orders, newest first, merging held orders not yet settled ("H" plus
    /// HoldID) with settled sales ("S" plus SalesID).
    /// </summary>
    public async Task<object> DomicilioOrdersAsync(string token, string email)
    {
        await EnsureQrSchemaAsync();
        email = NormalizeEmail(email);
        if (!ValidDomicilioLogin(token, email)) throw new InvalidOperationException("请先使用邮箱验证码登录。");

        var salesHasDateTime = await ColumnExistsAsync("SalesHeader", "SalesDateTime");
        // Falls back from SalesDateTime to CreateTime to the current time, depending on which
        // column SalesHeader has.
        var salesTimeExpr = salesHasDateTime ? "s.SalesDateTime" : (await ColumnExistsAsync("SalesHeader", "CreateTime") ? "s.CreateTime" : "GETDATE()");

        var salesHasHold = await ColumnExistsAsync("SalesHeader", "HoldID");
        // Without a HoldID column the join uses ON 1=0, which keeps h's columns null, so the
        // fallbacks below read only the sales row.
        var holdJoinForH = salesHasHold ? "LEFT JOIN dbo.HoldHeader h ON h.HoldID=s.HoldID" : "LEFT JOIN dbo.HoldHeader h ON 1=0";
        // A sale's own email, order number and type win; an empty value falls back to the linked
        // hold's, and a missing one becomes ''.
        var emailExpr = "LOWER(ISNULL(NULLIF(s.DomicilioEmail,''), ISNULL(h.DomicilioEmail,'')))";
        var noExpr = "ISNULL(NULLIF(s.DomicilioOrderNo,''), ISNULL(h.DomicilioOrderNo,''))";
        var typeExpr = "ISNULL(NULLIF(s.DomicilioOrderType,''), ISNULL(h.DomicilioOrderType,''))";
        var sql = $"""
SELECT TOP 30 * FROM (
    SELECT 'H' + CONVERT(NVARCHAR(20), h.HoldID) AS OrderID,
           ISNULL(h.DomicilioOrderNo,'') AS DomicilioOrderNo,
           ISNULL(h.DomicilioOrderType,'') AS OrderType,
           ISNULL(h.GrandTotal,0) AS TotalAmount,
           N'已提交' AS Status,
           ISNULL(h.OpenTime, h.HoldDateTime) AS CreateTime
    FROM dbo.HoldHeader h
    WHERE LOWER(ISNULL(h.DomicilioEmail,''))=@e
      AND ISNULL(h.DomicilioOrderNo,'')<>''
      AND NOT EXISTS (SELECT 1 FROM dbo.SalesHeader sx WHERE {(salesHasHold ? "sx.HoldID=h.HoldID" : "1=0")})
    UNION ALL
    SELECT 'S' + CONVERT(NVARCHAR(20), s.SalesID) AS OrderID,
           {noExpr} AS DomicilioOrderNo,
           {typeExpr} AS OrderType,
           ISNULL(s.GrandTotal,0) AS TotalAmount,
           N'已完成' AS Status,
           ISNULL({salesTimeExpr}, GETDATE()) AS CreateTime
    FROM dbo.SalesHeader s
    {holdJoinForH}
    WHERE {emailExpr}=@e
      AND {noExpr}<>''
) X
ORDER BY CreateTime DESC
""";
        // The email was lowercased by NormalizeEmail, and the SQL lowercases the stored email too,
        // so the match ignores case.
        var rows = await _db.QueryAsync(sql, p => p.AddWithValue("@e", email));
        return rows.Select(r => new
        {
            orderId = S(r["OrderID"]),
            domicilioOrderNo = S(r["DomicilioOrderNo"]),
            orderType = S(r["OrderType"]),
            totalAmount = D(r["TotalAmount"]),
            status = S(r["Status"]),
            createTime = T(r["CreateTime"])?.ToString("yyyy-MM-dd HH:mm") ?? ""
        }).ToList();
    }

    /// <summary>
    /// The id must be a prefix letter plus a positive integer: " h42 " becomes "H42", prefix "H",
    /// id 42; "S0", "X5" or "H" alone all fail as not found.
    /// </summary>
    public async Task<object> DomicilioOrderDetailAsync(string token, string email, string orderId)
    {
        await EnsureQrSchemaAsync();
        email = NormalizeEmail(email);
        if (!ValidDomicilioLogin(token, email)) throw new InvalidOperationException("请先使用邮箱验证码登录。");

        orderId = (orderId ?? "").Trim().ToUpperInvariant();
        if (orderId.Length < 2) throw new InvalidOperationException("订单不存在。");
        var prefix = orderId[..1];
        if (!int.TryParse(orderId[1..], out var id) || id <= 0) throw new InvalidOperationException("订单不存在。");

        // Ownership is checked with a count before any line is read, so another customer's id
        // gives the same error as a missing one.
        if (prefix == "H")
        {
            var ok = await _db.ScalarAsync("SELECT COUNT(1) FROM dbo.HoldHeader WHERE HoldID=@id AND LOWER(ISNULL(DomicilioEmail,''))=@e AND ISNULL(DomicilioOrderNo,'')<>''", p => {
                p.AddWithValue("@id", id);
                p.AddWithValue("@e", email);
            });
            if (Convert.ToInt32(ok ?? 0) <= 0) throw new InvalidOperationException("订单不存在。");
            // Lines with a ReturnTime were returned and are left out.
            var rows = await _db.QueryAsync("""
SELECT ProductID, ProductName, ProductName2, Qty, UnitPrice, LineTotal, CondimentText
FROM dbo.HoldDetail WHERE HoldID=@id AND ReturnTime IS NULL ORDER BY OrderNo, HoldDetailID
""", p => p.AddWithValue("@id", id));
            return rows.Select(r => new
            {
                productId = I(r["ProductID"]),
                name = S(r["ProductName"]),
                name2 = S(r["ProductName2"]),
                qty = D(r["Qty"]),
                unitPrice = D(r["UnitPrice"]),
                lineTotal = D(r["LineTotal"]),
                condimentText = S(r["CondimentText"])
            }).ToList();
        }

        if (prefix == "S")
        {
            var hasHold = await ColumnExistsAsync("SalesHeader", "HoldID");
            // Uses the same sales-then-hold fallback for email and order number as the order list,
            // so an order shown there also passes this check.
            var sql = hasHold
                ? "SELECT COUNT(1) FROM dbo.SalesHeader s LEFT JOIN dbo.HoldHeader h ON h.HoldID=s.HoldID WHERE s.SalesID=@id AND LOWER(ISNULL(NULLIF(s.DomicilioEmail,''), ISNULL(h.DomicilioEmail,'')))=@e AND ISNULL(NULLIF(s.DomicilioOrderNo,''), ISNULL(h.DomicilioOrderNo,''))<>''"
                : "SELECT COUNT(1) FROM dbo.SalesHeader s WHERE s.SalesID=@id AND LOWER(ISNULL(s.DomicilioEmail,''))=@e AND ISNULL(s.DomicilioOrderNo,'')<>''";
            var ok = await _db.ScalarAsync(sql, p => {
                p.AddWithValue("@id", id);
                p.AddWithValue("@e", email);
            });
            if (Convert.ToInt32(ok ?? 0) <= 0) throw new InvalidOperationException("订单不存在。");
            // Sorts by DetailID, then SalesDetailID, then ProductID, whichever of these columns
            // exists first.
            var orderCol = await ColumnExistsAsync("SalesDetail", "DetailID")
                ? "DetailID"
                : (await ColumnExistsAsync("SalesDetail", "SalesDetailID") ? "SalesDetailID" : "ProductID");
            var rows = await _db.QueryAsync($"""
SELECT ProductID, ProductName, ProductName2, Qty, UnitPrice, LineTotal, CondimentText
FROM dbo.SalesDetail WHERE SalesID=@id ORDER BY {orderCol}
""", p => p.AddWithValue("@id", id));
            return rows.Select(r => new
            {
                productId = I(r["ProductID"]),
                name = S(r["ProductName"]),
                name2 = S(r["ProductName2"]),
                qty = D(r["Qty"]),
                unitPrice = D(r["UnitPrice"]),
                lineTotal = D(r["LineTotal"]),
                condimentText = S(r["CondimentText"])
            }).ToList();
        }

        throw new InvalidOperationException("订单不存在。");
    }

    /// <summary>
    /// Only products flagged ShowInWebShop are found; any other id returns null. The row's price
    /// comes from PickDomicilioPrice for delivery, otherwise from PickPrice using priceLevel.
    /// </summary>
    private async Task<ProductDto?> ProductByIdForQrAsync(int productId, int priceLevel, bool domicilio = false)
    {
        var priceExpr = await BuildPriceSelectAsync();
        // priceExpr from BuildPriceSelectAsync is spliced in right after the UnitPrice column.
        var rows = await _db.QueryAsync($"""
SELECT TOP 1
    ProductID,
    ISNULL(UserCode,'') AS UserCode,
    ISNULL(ProductName,'') AS ProductName,
    ISNULL(Name2,'') AS Name2,
    ISNULL(Remark,'') AS Remark,
    ISNULL(UnitPrice,0) AS UnitPrice {priceExpr},
    ISNULL(Tax,0) AS Tax,
    ISNULL(CategoryID,0) AS CategoryID,
    CASE WHEN PrintGroupID IS NULL THEN '' ELSE CONVERT(nvarchar(50), PrintGroupID) END AS PrintGroupID,
    ISNULL(RequireRemark,0) AS RequireRemark,
    ISNULL(IsCombo,0) AS IsCombo,
    Image,
    ISNULL(CondimentCategory,'') AS CondimentCategory,
    ISNULL(AllergenIDs,'') AS AllergenCodes
FROM dbo.Articulo
WHERE ProductID=@id AND ISNULL(ShowInWebShop,0)=1
""", p => p.AddWithValue("@id", productId));
        var r = rows.FirstOrDefault();
        if (r == null) return null;
        var price = domicilio ? PickDomicilioPrice(r) : PickPrice(r, priceLevel);
        return new ProductDto(I(r["ProductID"]), S(r["UserCode"]), S(r["ProductName"]), S(r["Name2"]), price, D(r["Tax"]), I(r["CategoryID"]), S(r["PrintGroupID"]), I(r["RequireRemark"])==1, I(r["IsCombo"])==1, IMG(r["Image"]), 0m, S(r["CondimentCategory"]), S(r["AllergenCodes"]), S(r["Remark"]));
    }

    // 套餐子菜加价和配料加价按后台资料计算，不采用客户端传来的金额。
    private async Task<decimal> ComboExtraPriceTx(SqlConnection conn, SqlTransaction tx, List<PendingItemDto> items, PendingItemDto child)
    {
        // The parent is the item whose non-blank ComboLocalId equals the child's
        // ComboParentLocalId; with no parent no query runs and the method throws.
        var parent = items.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.ComboLocalId) && x.ComboLocalId == child.ComboParentLocalId);
        // A row in the child's named group is preferred; otherwise the first enabled row by CI.ID
        // is used. ISNULL makes the value non-null, so null here means no matching row.
        var v = parent == null ? null : await ScalarTx(conn, tx, @"SELECT TOP 1 ISNULL(CI.ExtraPrice,0) FROM ComboItem CI INNER JOIN ComboGroup CG ON CG.ID=CI.ComboGroupID
WHERE CG.ComboProductID=@c AND CI.ProductID=@p AND ISNULL(CG.Enabled,1)=1 AND ISNULL(CI.Enabled,1)=1
ORDER BY CASE WHEN CG.GroupName=@g THEN 0 ELSE 1 END, CI.ID", p => { p.AddWithValue("@c", parent.ProductId); p.AddWithValue("@p", child.ProductId); p.AddWithValue("@g", child.ComboGroupName ?? ""); });
        return v == null ? throw new InvalidOperationException("菜品已下架或不存在。") : D(v);
    }

    /// <summary>
    /// Each name is matched ignoring case to a trimmed CondimentItem name, and the first match's
    /// Amount is added; unknown names add 0 and a repeated name counts each time. Example:
    /// "Cheese，Egg；cheese" gives Cheese + Egg + Cheese.
    /// </summary>
    private async Task<decimal> CondimentAmountTx(SqlConnection conn, SqlTransaction tx, string? text)
    {
        var names = (text ?? "").Split(new[] { ',', ';', '，', '；', '、', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (names.Length == 0) return 0m;
        // The whole CondimentItem table is read once per call and matched in memory.
        var rows = await QueryTx(conn, tx, "SELECT ISNULL(Name,'') AS Name, ISNULL(Amount,0) AS Amount FROM CondimentItem");
        return names.Sum(n => rows.Where(r => string.Equals(S(r["Name"]).Trim(), n, StringComparison.OrdinalIgnoreCase)).Select(r => D(r["Amount"])).FirstOrDefault());
    }

    private async Task<bool> TableExistsTx(SqlConnection c, SqlTransaction t, string table)
    {
        // The 'U' type makes OBJECT_ID return non-null only for a user table under dbo.
        var x = await ScalarTx(c, t, "SELECT CASE WHEN OBJECT_ID(@name,'U') IS NULL THEN 0 ELSE 1 END", p => p.AddWithValue("@name", "dbo." + table));
        return Convert.ToInt32(x ?? 0) == 1;
    }

    private async Task<bool> ColumnExistsTx(SqlConnection c, SqlTransaction t, string table, string col)
    {
        // COL_LENGTH returns NULL when the table or column is missing; ScalarTx turns that DBNull
        // into null.
        var x = await ScalarTx(c, t, "SELECT COL_LENGTH(@t,@c)", p =>
        {
            p.AddWithValue("@t", "dbo." + table);
            p.AddWithValue("@c", col);
        });
        return x != null;
    }

    private async Task<List<Dictionary<string, object>>> QueryTx(SqlConnection conn, SqlTransaction tx, string sql, Action<SqlParameterCollection>? bind = null)
    {
        await using var cmd = conn.CreateCommand();
        // SqlClient requires a command on a connection with a pending transaction to carry that
        // transaction, or it throws.
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        // The configured timeout is raised to at least one second.
        cmd.CommandTimeout = Math.Max(1, _settings.Get().TimeoutSeconds);
        bind?.Invoke(cmd.Parameters);
        var list = new List<Dictionary<string, object>>();
        await using var rd = await cmd.ExecuteReaderAsync();
        while (await rd.ReadAsync())
        {
            var dict = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < rd.FieldCount; i++) dict[rd.GetName(i)] = rd.IsDBNull(i) ? null! : rd.GetValue(i);
            list.Add(dict);
        }
        return list;
    }

    private async Task<int> ExecuteTx(SqlConnection conn, SqlTransaction tx, string sql, Action<SqlParameterCollection>? bind = null)
    {
        await using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        cmd.CommandTimeout = Math.Max(1, _settings.Get().TimeoutSeconds);
        bind?.Invoke(cmd.Parameters);
        // Returns the affected row count reported by SQL Server.
        return await cmd.ExecuteNonQueryAsync();
    }

    private async Task<object?> ScalarTx(SqlConnection conn, SqlTransaction tx, string sql, Action<SqlParameterCollection>? bind = null)
    {
        await using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        cmd.CommandTimeout = Math.Max(1, _settings.Get().TimeoutSeconds);
        bind?.Invoke(cmd.Parameters);
        var x = await cmd.ExecuteScalarAsync();
        // Gives null both when no row comes back and when the first column is NULL, so callers
        // cannot tell these apart.
        return x == DBNull.Value ? null : x;
    }
}
