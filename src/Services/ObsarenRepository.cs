/*
 * Holds the repository's constructor, its shared conversion helpers, and the read queries for
 * users, zones, desks, categories and products, plus moving an open hold from one desk to another.
 * Reads run through _db without a transaction. TransferOpenHoldAsync opens its own connection and
 * transaction and either commits or rolls back everything. Desk queries take a desk's current hold
 * to be its highest open HoldID. The unpaid total sums lines that are not returned and whose split
 * is not marked paid.
 */
using Microsoft.Data.SqlClient;
using QRmenuService.Models;

namespace QRmenuService.Services;

public partial class ObsarenRepository
{
    private readonly SqlServerDb _db;
    private readonly DbSettingsStore _settings;
    private int _qrSchemaReady;
    /// <summary>
    /// Initial and maximum count of 1 admit one holder at a time.
    /// </summary>
    private readonly SemaphoreSlim _qrSchemaLock = new(1, 1);

    public ObsarenRepository(SqlServerDb db, DbSettingsStore settings)
    {
        _db = db;
        _settings = settings;
    }

    /// <summary>
    /// Only a C# null maps to the default (0, 0m, "" or null); every other value goes through
    /// Convert and can throw on bad input.
    /// </summary>
    private static int I(object? v) => v is null ? 0 : Convert.ToInt32(v);
    private static decimal D(object? v) => v is null ? 0m : Convert.ToDecimal(v);
    private static string S(object? v) => v?.ToString() ?? "";
    private static DateTime? T(object? v) => v is null ? null : Convert.ToDateTime(v);

    /// <summary>
    /// Anything that is not a non-empty byte array becomes ""; image bytes become a Base64 string.
    /// </summary>
    private static string IMG(object? v)
    {
        if (v is not byte[] b || b.Length == 0) return "";
        return Convert.ToBase64String(b);
    }

    /// <summary>
    /// Rounds to two decimals with halves going away from zero: 2.345 becomes 2.35 and -2.345
    /// becomes -2.35.
    /// </summary>
    private static decimal R2(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Splits on comma, semicolon, pipe or space into a case-insensitive set, so "a1; A1|b2" gives
    /// {a1, b2}. Null or blank input gives an empty set.
    /// </summary>
    private static HashSet<string> SplitIds(string? raw)
    {
        return (raw ?? "")
            .Split(new[] { ',', ';', '|', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim())
            .Where(x => x.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    private static bool HasAnyId(string? raw, HashSet<string> ids)
    {
        // An empty ids set always yields false; otherwise the result is true when any token is
        // shared.
        return ids.Count > 0 && SplitIds(raw).Overlaps(ids);
    }

    public async Task<string> TestConnectionAsync()
    {
        // The reply carries the database name behind a fixed prefix; errors propagate to the
        // caller.
        var dbName = await _db.ScalarAsync("SELECT DB_NAME()");
        return $"连接成功：{dbName}";
    }

    /// <summary>
    /// Any exception, for example a missing ShopInfo table, yields "" instead of propagating.
    /// </summary>
    public async Task<string> GetStoreNameAsync()
    {
        try
        {
            var name = await _db.ScalarAsync("SELECT TOP 1 ISNULL(StoreName,'') FROM dbo.ShopInfo");
            return S(name);
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// COL_LENGTH returns NULL when the table or column is absent. The name is always prefixed with
    /// dbo.
    /// </summary>
    public async Task<bool> ColumnExistsAsync(string table, string col, SqlTransaction? tx = null)
    {
        var v = await _db.ScalarAsync(
            "SELECT COL_LENGTH(@t,@c)",
            p =>
            {
                p.AddWithValue("@t", "dbo." + table);
                p.AddWithValue("@c", col);
            },
            tx);
        return v != null;
    }

    public async Task<bool> TableExistsAsync(string table)
    {
        // The 'U' type in OBJECT_ID means only user tables count, not views.
        var v = await _db.ScalarAsync(
            "SELECT CASE WHEN OBJECT_ID(@t,'U') IS NULL THEN 0 ELSE 1 END",
            p => p.AddWithValue("@t", "dbo." + table));
        return I(v) == 1;
    }

    public async Task<List<UserDto>> ActiveUsersAsync()
    {
        // A NULL IsActive counts as active.
        var rows = await _db.QueryAsync(
            "SELECT UserID, LoginName, FullName FROM Users WHERE ISNULL(IsActive,1)=1 ORDER BY UserID");
        return rows.Select(r => new UserDto(I(r["UserID"]), S(r["LoginName"]), S(r["FullName"]))).ToList();
    }

    /// <summary>
    /// Returns the first active user matching both the login name and the password parameter, or
    /// null when none matches.
    /// </summary>
    public async Task<UserDto?> LoginAsync(LoginRequest req)
    {
        var rows = await _db.QueryAsync(
            "SELECT TOP 1 UserID, LoginName, FullName FROM Users WHERE ISNULL(IsActive,1)=1 AND LoginName=@u AND PasswordHash=@p",
            p =>
            {
                p.AddWithValue("@u", req.LoginName);
                p.AddWithValue("@p", req.Password);
            });

        var r = rows.FirstOrDefault();
        return r == null ? null : new UserDto(I(r["UserID"]), S(r["LoginName"]), S(r["FullName"]));
    }

    public async Task<List<ZoneDto>> ZonesAsync()
    {
        // A NULL Enabled counts as enabled, and a missing PriceLevel defaults to 1.
        var rows = await _db.QueryAsync(
            "SELECT ZonaID, ZonaName, ISNULL(PriceLevel,1) AS PriceLevel FROM Zona WHERE ISNULL(Enabled,1)=1 ORDER BY ISNULL(SortOrder,0), ZonaID");
        return rows.Select(r => new ZoneDto(I(r["ZonaID"]), S(r["ZonaName"]), I(r["PriceLevel"]))).ToList();
    }

    /// <summary>
    /// A missing desk or missing zone yields 1, and Math.Max lifts a stored 0 or a negative value
    /// to 1.
    /// </summary>
    public async Task<int> DeskPriceLevelAsync(int deskId)
    {
        var v = await _db.ScalarAsync(
            "SELECT TOP 1 ISNULL(z.PriceLevel,1) FROM DeskTable d LEFT JOIN Zona z ON z.ZonaID=d.ZonaID WHERE d.DeskID=@id",
            p => p.AddWithValue("@id", deskId));
        return Math.Max(1, Convert.ToInt32(v ?? 1));
    }

    /// <summary>
    /// Lists enabled desks, optionally for one zone. DeskStatus is 0 whenever there is no open
    /// hold, whatever the stored Status; otherwise it is the stored Status or 1. Temporary desks
    /// (IsDomicilioTemp or IsRealtimeTemp) appear only while they hold an open ticket.
    /// </summary>
    public async Task<List<DeskDto>> DesksAsync(int? zonaId)
    {
        // Inside the unpaid sum, a line without SplitNo counts as split 1, and a line whose split
        // row is missing counts as unpaid.
        var rows = await _db.QueryAsync(@"
SELECT
    d.DeskID,
    ISNULL(d.ZonaID,0) AS ZonaID,
    ISNULL(d.DeskNo,'') AS DeskNo,
    CASE WHEN h.HoldID IS NULL THEN 0 ELSE ISNULL(d.Status,1) END AS DeskStatus,
    h.HoldID AS CurrentHoldID,
    ISNULL(ut.UnpaidTotal,0) AS CurrentTotal,
    ISNULL(CONVERT(varchar(5), d.OpenTime, 108),'') AS OpenTime,
    ISNULL(d.ZonaName, ISNULL(z.ZonaName,'')) AS ZonaName
FROM dbo.DeskTable d
LEFT JOIN dbo.Zona z ON z.ZonaID = d.ZonaID
LEFT JOIN (
    SELECT DeskID, MAX(HoldID) AS HoldID
    FROM dbo.HoldHeader
    WHERE ISNULL(Status,0)=0
    GROUP BY DeskID
) hh ON hh.DeskID = d.DeskID
LEFT JOIN dbo.HoldHeader h ON h.HoldID = hh.HoldID
OUTER APPLY (
    SELECT SUM(ISNULL(D.LineTotal,0)) AS UnpaidTotal
    FROM dbo.HoldDetail D
    LEFT JOIN dbo.HoldSplit S ON S.HoldID = D.HoldID AND S.SplitNo = ISNULL(D.SplitNo,1)
    WHERE D.HoldID = h.HoldID
      AND D.ReturnTime IS NULL
      AND ISNULL(S.IsPaid,0)=0
) ut
WHERE ISNULL(d.Enabled,1)=1
  AND (@z IS NULL OR ISNULL(d.ZonaID,0)=@z)
  AND (ISNULL(d.IsDomicilioTemp,0)=0 OR h.HoldID IS NOT NULL)
  AND (ISNULL(d.IsRealtimeTemp,0)=0 OR h.HoldID IS NOT NULL)
ORDER BY ISNULL(z.SortOrder,0), ISNULL(d.SortOrder,0), d.DeskID",
            p => p.Add("@z", System.Data.SqlDbType.Int).Value = zonaId is null ? DBNull.Value : zonaId);

        // CurrentHoldID stays null when the query found no open hold, so callers can tell an empty
        // desk from hold ID 0.
        return rows.Select(r =>
        {
            int deskId = I(r["DeskID"]);
            int z = I(r["ZonaID"]);
            string deskNo = S(r["DeskNo"]);
            int status = I(r["DeskStatus"]);
            int? holdId = r["CurrentHoldID"] is null ? null : I(r["CurrentHoldID"]);
            decimal total = D(r["CurrentTotal"]);
            string openTime = S(r["OpenTime"]);
            return new DeskDto(
                deskId,
                z,
                deskNo,
                status,
                holdId,
                total,
                openTime,
                S(r["ZonaName"]));
        }).ToList();
    }

    /// <summary>
    /// Keeps only enabled, non-temporary desks other than the current one that have no open hold
    /// and no unpaid total; the same filters are applied again inside TransferOpenHoldAsync.
    /// </summary>
    public async Task<List<DeskDto>> TransferableDesksAsync(int currentDeskId)
    {
        var rows = await _db.QueryAsync(@"
SELECT
    d.DeskID,
    ISNULL(d.ZonaID,0) AS ZonaID,
    ISNULL(d.DeskNo,'') AS DeskNo,
    CASE WHEN h.HoldID IS NULL THEN 0 ELSE ISNULL(d.Status,1) END AS DeskStatus,
    h.HoldID AS CurrentHoldID,
    ISNULL(CONVERT(varchar(5), d.OpenTime, 108),'') AS OpenTime,
    ISNULL(d.ZonaName, ISNULL(z.ZonaName,'')) AS ZonaName,
    ISNULL(ut.UnpaidTotal,0) AS CurrentTotal
FROM dbo.DeskTable d
LEFT JOIN dbo.Zona z ON z.ZonaID = d.ZonaID
LEFT JOIN (
    SELECT DeskID, MAX(HoldID) AS HoldID
    FROM dbo.HoldHeader
    WHERE ISNULL(Status,0)=0
    GROUP BY DeskID
) hh ON hh.DeskID = d.DeskID
LEFT JOIN dbo.HoldHeader h ON h.HoldID = hh.HoldID
OUTER APPLY (
    SELECT SUM(ISNULL(D.LineTotal,0)) AS UnpaidTotal
    FROM dbo.HoldDetail D
    LEFT JOIN dbo.HoldSplit S ON S.HoldID = D.HoldID AND S.SplitNo = ISNULL(D.SplitNo,1)
    WHERE D.HoldID = h.HoldID
      AND D.ReturnTime IS NULL
      AND ISNULL(S.IsPaid,0)=0
) ut
WHERE ISNULL(d.Enabled,1)=1
  AND d.DeskID<>@id
  AND h.HoldID IS NULL
  AND ISNULL(ut.UnpaidTotal,0)=0
  AND (ISNULL(d.IsDomicilioTemp,0)=0)
  AND (ISNULL(d.IsRealtimeTemp,0)=0)
ORDER BY ISNULL(z.SortOrder,0), ISNULL(d.SortOrder,0), d.DeskID",
            p => p.AddWithValue("@id", currentDeskId));

        return rows.Select(r =>
        {
            int deskId = I(r["DeskID"]);
            int z = I(r["ZonaID"]);
            string deskNo = S(r["DeskNo"]);
            int status = I(r["DeskStatus"]);
            int? holdId = r["CurrentHoldID"] is null ? null : I(r["CurrentHoldID"]);
            decimal total = D(r["CurrentTotal"]);
            string openTime = S(r["OpenTime"]);
            return new DeskDto(
                deskId,
                z,
                deskNo,
                status,
                holdId,
                total,
                openTime,
                S(r["ZonaName"]));
        }).ToList();
    }

    /// <summary>
    /// Moves the source desk's newest open hold to an empty target in one transaction. It re-points
    /// HoldHeader, copies status and open time onto the target, then clears the source desk.
    /// </summary>
    public async Task TransferOpenHoldAsync(int fromDeskId, int toDeskId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync();
        try
        {
            var holdRows = await QueryTx(conn, tx, @"
SELECT TOP 1 h.HoldID, h.HoldNo, h.OpenTime, ISNULL(d.Status,1) AS DeskStatus
FROM HoldHeader h
LEFT JOIN DeskTable d ON d.DeskID=h.DeskID
WHERE h.DeskID=@d AND ISNULL(h.Status,0)=0
ORDER BY h.HoldID DESC",
                p => p.AddWithValue("@d", fromDeskId));
            // A source desk without an open hold aborts before any write.
            if (holdRows.Count == 0)
                throw new InvalidOperationException("当前桌台没有未结挂单，不能转台。");

            var targetRows = await QueryTx(conn, tx, @"
SELECT TOP 1
    d.DeskID,
    ISNULL(d.DeskNo,'') AS DeskNo,
    ISNULL(d.ZonaID,0) AS ZonaID,
    ISNULL(d.ZonaName, ISNULL(z.ZonaName,'')) AS ZonaName,
    h.HoldID AS CurrentHoldID,
    ISNULL(ut.UnpaidTotal,0) AS CurrentTotal
FROM dbo.DeskTable d
LEFT JOIN dbo.Zona z ON z.ZonaID=d.ZonaID
LEFT JOIN (
    SELECT DeskID, MAX(HoldID) AS HoldID
    FROM dbo.HoldHeader
    WHERE ISNULL(Status,0)=0
    GROUP BY DeskID
) hh ON hh.DeskID=d.DeskID
LEFT JOIN dbo.HoldHeader h ON h.HoldID=hh.HoldID
OUTER APPLY (
    SELECT SUM(ISNULL(D.LineTotal,0)) AS UnpaidTotal
    FROM dbo.HoldDetail D
    LEFT JOIN dbo.HoldSplit S ON S.HoldID=D.HoldID AND S.SplitNo=ISNULL(D.SplitNo,1)
    WHERE D.HoldID=h.HoldID
      AND D.ReturnTime IS NULL
      AND ISNULL(S.IsPaid,0)=0
) ut
WHERE d.DeskID=@to AND ISNULL(d.Enabled,1)=1",
                p => p.AddWithValue("@to", toDeskId));
            if (targetRows.Count == 0)
                throw new InvalidOperationException("找不到目标桌台。");
            var target = targetRows[0];
            // The target must have no open hold and no unpaid amount; this check is repeated here
            // rather than relying on TransferableDesksAsync.
            if (target["CurrentHoldID"] != null || D(target["CurrentTotal"]) > 0)
                throw new InvalidOperationException("目标桌台不是空台，不能转台。");

            var hold = holdRows[0];
            int holdId = I(hold["HoldID"]);
            string holdNo = S(hold["HoldNo"]);
            // A missing open time falls back to now. A source status of 0 or less becomes 1 so the
            // target shows as occupied.
            DateTime openTime = T(hold["OpenTime"]) ?? DateTime.Now;
            int fromStatus = I(hold["DeskStatus"]);
            if (fromStatus <= 0) fromStatus = 1;

            string deskNo = S(target["DeskNo"]);
            int zonaId = I(target["ZonaID"]);
            string zonaName = S(target["ZonaName"]);

            // The hold takes the target's number, zone ID and zone name, so reports on the hold
            // follow the new desk.
            await ExecuteTx(conn, tx, @"
UPDATE HoldHeader
SET DeskID=@to, DeskName=@dn, ZonaID=@zid, ZonaName=@zn, LastAddTime=GETDATE()
WHERE HoldID=@h",
                p =>
                {
                    p.AddWithValue("@to", toDeskId);
                    p.AddWithValue("@dn", deskNo);
                    p.AddWithValue("@zid", zonaId);
                    p.AddWithValue("@zn", zonaName);
                    p.AddWithValue("@h", holdId);
                });

            await ExecuteTx(conn, tx, @"
UPDATE DeskTable
SET Status=@st, CurrentHoldID=@h, CurrentHoldNo=@no, OpenTime=@ot, UpdateTime=GETDATE()
WHERE DeskID=@to",
                p =>
                {
                    p.AddWithValue("@st", fromStatus);
                    p.AddWithValue("@h", holdId);
                    p.AddWithValue("@no", holdNo);
                    p.AddWithValue("@ot", openTime);
                    p.AddWithValue("@to", toDeskId);
                });

            // The source desk goes back to Status 0 with no hold and no open time.
            await ExecuteTx(conn, tx, @"
UPDATE DeskTable
SET Status=0, CurrentHoldID=NULL, CurrentHoldNo=NULL, OpenTime=NULL, UpdateTime=GETDATE()
WHERE DeskID=@from",
                p => p.AddWithValue("@from", fromDeskId));

            await tx.CommitAsync();
        }
        catch
        {
            // Any failure undoes all three updates before the exception is rethrown.
            await tx.RollbackAsync();
            throw;
        }
    }

    public async Task<List<CategoryDto>> CategoriesAsync()
    {
        // Only active categories that contain at least one product shown in the web shop are
        // returned.
        var rows = await _db.QueryAsync(@"
SELECT C.ClaseID, ISNULL(C.ClaseName,'') AS ClaseName
FROM dbo.Articuloclase C
WHERE ISNULL(C.Activo,1)=1
  AND EXISTS (
      SELECT 1
      FROM dbo.Articulo A
      WHERE ISNULL(A.ShowInWebShop,0)=1
        AND ISNULL(A.CategoryID,0)=C.ClaseID
  )
ORDER BY ISNULL(C.Orden,999999), C.ClaseID");
        return rows.Select(r => new CategoryDto(I(r["ClaseID"]), S(r["ClaseName"]))).ToList();
    }

    /// <summary>
    /// Builds extra select columns for UnitPrice2 through UnitPrice8 and DomicilioPrice, each
    /// turned to 0 when NULL. For example, alias "A" produces ", ISNULL(A.UnitPrice2,0) AS
    /// UnitPrice2".
    /// </summary>
    private async Task<string> BuildPriceSelectAsync(string alias = "")
    {
        string pre = string.IsNullOrWhiteSpace(alias) ? "" : alias + ".";
        var parts = new List<string>();
        for (int i = 2; i <= 8; i++)
            parts.Add($", ISNULL({pre}UnitPrice{i},0) AS UnitPrice{i}");
        parts.Add($", ISNULL({pre}DomicilioPrice,0) AS DomicilioPrice");
        return string.Join("", parts);
    }

    /// <summary>
    /// Levels 2 to 8 use UnitPriceN only when it is above 0; level 1, level 9, or a zero level
    /// price such as UnitPrice3 = 0 falls back to UnitPrice.
    /// </summary>
    private static decimal PickPrice(Dictionary<string, object?> r, int priceLevel)
    {
        decimal basePrice = D(r["UnitPrice"]);
        if (priceLevel >= 2 && priceLevel <= 8)
        {
            string key = $"UnitPrice{priceLevel}";
            if (r.ContainsKey(key))
            {
                decimal p = D(r[key]);
                if (p > 0) return p;
            }
        }
        return basePrice;
    }

    /// <summary>
    /// Uses the delivery price when it is above 0, otherwise the base UnitPrice.
    /// </summary>
    private static decimal PickDomicilioPrice(Dictionary<string, object?> r)
    {
        if (r.ContainsKey("DomicilioPrice"))
        {
            decimal p = D(r["DomicilioPrice"]);
            if (p > 0) return p;
        }
        return D(r["UnitPrice"]);
    }

    /// <summary>
    /// Returns web-shop products filtered by category (0 means all) and by keyword. Products
    /// sharing any excluded allergen code are dropped. Each product is priced by zone level or
    /// delivery price and carries the quantity already printed on the desk's open holds.
    /// </summary>
    public async Task<List<ProductDto>> ProductsAsync(int categoryId, int priceLevel, string? keyword, int deskId = 0, string? excludeAllergens = "", bool domicilio = false)
    {
        string priceSelect = await BuildPriceSelectAsync();
        // The keyword is trimmed; an empty keyword switches off the text filter through the @kw=''
        // test.
        string kw = (keyword ?? "").Trim();
        var rows = await _db.QueryAsync(@"
SELECT
    ProductID,
    ISNULL(UserCode,'') AS UserCode,
    ISNULL(ProductName,'') AS ProductName,
    ISNULL(Name2,'') AS Name2,
    ISNULL(Remark,'') AS Remark,
    ISNULL(UnitPrice,0) AS UnitPrice " + priceSelect + @",
    ISNULL(Tax,0) AS Tax,
    ISNULL(CategoryID,0) AS CategoryID,
    CASE WHEN PrintGroupID IS NULL THEN '' ELSE CONVERT(nvarchar(50), PrintGroupID) END AS PrintGroupID,
    ISNULL(RequireRemark,0) AS RequireRemark,
    ISNULL(IsCombo,0) AS IsCombo,
    Image,
    ISNULL(CondimentCategory,'') AS CondimentCategory,
    ISNULL(AllergenIDs,'') AS AllergenCodes
FROM dbo.Articulo
WHERE ISNULL(ShowInWebShop,0)=1
  AND (@c=0 OR CategoryID=@c)
  AND (@kw='' OR ISNULL(UserCode,'') LIKE @like OR ISNULL(ProductName,'') LIKE @like OR ISNULL(Name2,'') LIKE @like)
ORDER BY ISNULL(UserCode,''), ProductID",
            p =>
            {
                p.AddWithValue("@c", categoryId);
                p.AddWithValue("@kw", kw);
                p.AddWithValue("@like", "%" + kw + "%");
            });

        // Stays empty when deskId is 0, so every SentQty is 0.
        Dictionary<int, decimal> sentMap = new();
        if (deskId > 0)
        {
            // Sums quantities of printed, not returned lines per product across all open holds of
            // the desk.
            var sentRows = await _db.QueryAsync(@"
SELECT D.ProductID, SUM(ISNULL(D.Qty,0)) AS SentQty
FROM HoldDetail D
INNER JOIN HoldHeader H ON H.HoldID=D.HoldID
WHERE H.DeskID=@d AND ISNULL(H.Status,0)=0
  AND D.ReturnTime IS NULL
  AND ISNULL(D.isprint,0)=1
GROUP BY D.ProductID",
                p => p.AddWithValue("@d", deskId));
            foreach (var r in sentRows)
                sentMap[I(r["ProductID"])] = D(r["SentQty"]);
        }

        // For example, excluding "g1" removes a product whose codes are "G1,s2", because matching
        // ignores case.
        HashSet<string> excludedAllergens = SplitIds(excludeAllergens);
        if (excludedAllergens.Count > 0)
        {
            rows = rows
                .Where(r => !HasAnyId(S(r["AllergenCodes"]), excludedAllergens))
                .ToList();
        }

        return rows.Select(r =>
        {
            // Delivery pricing overrides the zone price level whenever domicilio is true.
            decimal unitPrice = domicilio ? PickDomicilioPrice(r) : PickPrice(r, priceLevel);

            int productId = I(r["ProductID"]);
            decimal sentQty = sentMap.TryGetValue(productId, out var q) ? q : 0m;

            return new ProductDto(
                productId,
                S(r["UserCode"]),
                S(r["ProductName"]),
                S(r["Name2"]),
                unitPrice,
                D(r["Tax"]),
                I(r["CategoryID"]),
                S(r["PrintGroupID"]),
                I(r["RequireRemark"]) == 1,
                I(r["IsCombo"]) == 1,
                IMG(r["Image"]),
                sentQty,
                S(r["CondimentCategory"]),
                S(r["AllergenCodes"]),
                S(r["Remark"]));
        }).ToList();
    }
}
