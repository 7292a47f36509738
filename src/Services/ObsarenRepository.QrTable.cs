/*
 * Builds and serves the QR self-ordering data for dining tables: it writes per-desk QR links,
 * answers the menu page's bootstrap and status polls, lists desks for self-selection, and opens a
 * table from a scanned code. Desk tokens come from DeskToken and are matched back by recomputing
 * them. A desk's "open hold" is always taken as the newest HoldHeader row with Status 0. Writes
 * run inside one SqlTransaction that is rolled back and rethrown on any failure. Cart changes are
 * signalled by bumping DeskTable.QRCartVersion inside the same transaction, and clients poll that
 * counter.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using QRmenuService.Models;

namespace QRmenuService.Services;

public partial class ObsarenRepository
{
    /*自點系統*/

    public async Task<List<QrDeskDto>> GenerateDeskQrUrlsAsync(string baseUrl)
    {
        // The schema check runs first because the QR columns and QRconfig row read below may not
        // exist yet.
        await EnsureQrSchemaAsync();

        // A blank argument falls back to the stored CloudUrl, so callers can regenerate links
        // without resending the address.
        if (string.IsNullOrWhiteSpace(baseUrl))
            baseUrl = (await GetQrConfigAsync()).CloudUrl;

        baseUrl = NormalizeQrBase(baseUrl);
        // Throws when both the argument and the stored CloudUrl normalize to blank, before any
        // connection is opened.
        if (string.IsNullOrWhiteSpace(baseUrl))
            throw new InvalidOperationException("请先填写二维码访问地址。");

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync();

        try
        {
            // Only enabled desks that are not temporary delivery or realtime desks get links. They
            // are ordered by zone sort, then desk sort, then DeskID.
            var rowsRaw = await QueryTx(conn, tx, """
SELECT d.DeskID, ISNULL(d.ZonaID,0) AS ZonaID, ISNULL(d.ZonaName, ISNULL(z.ZonaName,'')) AS ZonaName, ISNULL(d.DeskNo,'') AS DeskNo
FROM dbo.DeskTable d
LEFT JOIN dbo.Zona z ON z.ZonaID=d.ZonaID
WHERE ISNULL(d.Enabled,1)=1
  AND ISNULL(d.IsDomicilioTemp,0)=0
  AND ISNULL(d.IsRealtimeTemp,0)=0
ORDER BY ISNULL(z.SortOrder,0), ISNULL(d.SortOrder,0), d.DeskID
""");

            var rows = rowsRaw.Select(r => new QrDeskDto
            {
                DeskId = I(r["DeskID"]),
                ZonaId = I(r["ZonaID"]),
                ZonaName = S(r["ZonaName"]),
                DeskNo = S(r["DeskNo"]),
                IsVirtual = false
            }).ToList();

            // The UpdateTime column is probed so the same loop works on tables with or without it.
            var hasUpdate = await ColumnExistsTx(conn, tx, "DeskTable", "UpdateTime");
            var updateSql = hasUpdate
                ? "UPDATE dbo.DeskTable SET QRurl=@u, UpdateTime=GETDATE() WHERE DeskID=@id"
                : "UPDATE dbo.DeskTable SET QRurl=@u WHERE DeskID=@id";

            foreach (var d in rows)
            {
                // Each link carries the desk token rather than the raw DeskID. QrBootstrapAsync
                // resolves that token back to a desk.
                var url = baseUrl + "/QRmenu/index.html?id=" + DeskToken(d.DeskId);

                await ExecuteTx(conn, tx, updateSql, p =>
                {
                    p.AddWithValue("@u", url);
                    p.AddWithValue("@id", d.DeskId);
                });

                d.QrUrl = url;
            }

            // The base address is saved back to config row ID=1 in the same transaction, so links
            // and config stay consistent if anything fails.
            await ExecuteTx(conn, tx, """
UPDATE dbo.QRconfig SET CloudUrl=@u, UpdateTime=GETDATE() WHERE ID=1
""", p => p.AddWithValue("@u", baseUrl));

            await tx.CommitAsync();
        }
        catch
        {
            await tx.RollbackAsync();
            throw;
        }

        // The result is re-read after commit through QrDesksAsync rather than taken from the
        // in-memory rows.
        return await QrDesksAsync();
    }

    public async Task<QrDeskDto?> GetQrDeskForPosterAsync(int deskId)
    {
        await EnsureQrSchemaAsync();
        var cfg = await GetQrConfigAsync();
        var baseUrl = NormalizeQrBase(cfg.CloudUrl);

        // DeskId -1 and -2 are virtual poster entries, not DeskTable rows. Their URL is empty when
        // no base address is configured.
        if (deskId == -1)
        {
            return new QrDeskDto
            {
                DeskId = -1,
                ZonaId = 0,
                ZonaName = "",
                DeskNo = "自选",
                QrUrl = string.IsNullOrWhiteSpace(baseUrl) ? "" : baseUrl + "/QRmenu/index.html?mode=self",
                IsVirtual = true
            };
        }

        if (deskId == -2)
        {
            return new QrDeskDto
            {
                DeskId = -2,
                ZonaId = 0,
                ZonaName = "",
                DeskNo = "Domicilio",
                QrUrl = string.IsNullOrWhiteSpace(baseUrl) ? "" : baseUrl + "/QRmenu/index.html?mode=domicilio",
                IsVirtual = true
            };
        }

        // Real desks return their stored QRurl as written by GenerateDeskQrUrlsAsync, not a
        // freshly built one. The result is null if the desk is missing, disabled or temporary.
        var rows = await _db.QueryAsync("""
SELECT TOP 1 d.DeskID, ISNULL(d.ZonaID,0) AS ZonaID, ISNULL(d.ZonaName, ISNULL(z.ZonaName,'')) AS ZonaName, ISNULL(d.DeskNo,'') AS DeskNo, ISNULL(d.QRurl,'') AS QRurl
FROM dbo.DeskTable d
LEFT JOIN dbo.Zona z ON z.ZonaID=d.ZonaID
WHERE d.DeskID=@id
  AND ISNULL(d.Enabled,1)=1
  AND ISNULL(d.IsDomicilioTemp,0)=0
  AND ISNULL(d.IsRealtimeTemp,0)=0
""", p => p.AddWithValue("@id", deskId));

        var r = rows.FirstOrDefault();
        if (r == null) return null;

        return new QrDeskDto
        {
            DeskId = I(r["DeskID"]),
            ZonaId = I(r["ZonaID"]),
            ZonaName = S(r["ZonaName"]),
            DeskNo = S(r["DeskNo"]),
            QrUrl = S(r["QRurl"]),
            IsVirtual = false
        };
    }

    /// <summary>
    /// Decides whether the current local time is inside the configured order-receiving hours. A
    /// missing or blank config, "enabled" absent or false, a missing "days" object, or any parse or
    /// type error all allow ordering. A weekday with no array entry blocks ordering for the whole
    /// day.
    /// </summary>
    private static bool IsReceiveTimeAllowed(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return true;

        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var root = doc.RootElement;

            // GetBoolean throws on a non-boolean value, and the catch below turns that into
            // "allowed".
            if (!root.TryGetProperty("enabled", out var en) || !en.GetBoolean())
                return true;

            if (!root.TryGetProperty("days", out var days))
                return true;

            var dayKey = DateTime.Now.DayOfWeek switch
            {
                DayOfWeek.Monday => "mon",
                DayOfWeek.Tuesday => "tue",
                DayOfWeek.Wednesday => "wed",
                DayOfWeek.Thursday => "thu",
                DayOfWeek.Friday => "fri",
                DayOfWeek.Saturday => "sat",
                _ => "sun"
            };

            // Once the schedule is enabled, an absent weekday key means closed that day, not open.
            if (!days.TryGetProperty(dayKey, out var ranges) ||
                ranges.ValueKind != System.Text.Json.JsonValueKind.Array)
                return false;

            var now = DateTime.Now.TimeOfDay;

            foreach (var r in ranges.EnumerateArray())
            {
                var start = r.TryGetProperty("start", out var a) ? a.GetString() ?? "" : "";
                var end = r.TryGetProperty("end", out var b) ? b.GetString() ?? "" : "";

                // Ranges whose start or end fails to parse are skipped. Bounds are inclusive at
                // both ends.
                if (TimeSpan.TryParse(start, out var st) &&
                    TimeSpan.TryParse(end, out var ed))
                {
                    if (ed >= st)
                    {
                        if (now >= st && now <= ed) return true;
                    }
                    else
                    {
                        // An end earlier than the start crosses midnight. For example, start 22:00
                        // and end 02:00 allow 23:30 (now >= st) and 01:00 (now <= ed), but reject
                        // 12:00.
                        if (now >= st || now <= ed) return true;
                    }
                }
            }

            return false;
        }
        catch
        {
            return true;
        }
    }

    public async Task<object> QrSelfDesksAsync()
    {
        await EnsureQrSchemaAsync();
        var cfg = await GetQrConfigAsync();

        // The open hold is the highest HoldID with Status 0 for the desk. DeskStatus is 0 when
        // there is none, otherwise d.Status, defaulting to 1.
        var rows = await _db.QueryAsync("""
SELECT
    d.DeskID,
    ISNULL(d.ZonaID,0) AS ZonaID,
    ISNULL(d.DeskNo,'') AS DeskNo,
    ISNULL(d.ZonaName, ISNULL(z.ZonaName,'')) AS ZonaName,
    CASE WHEN h.HoldID IS NULL THEN 0 ELSE ISNULL(d.Status,1) END AS DeskStatus,
    h.HoldID AS CurrentHoldID,
    ISNULL(ut.UnpaidTotal,0) AS CurrentTotal,
    ISNULL(CONVERT(varchar(5), ISNULL(d.OpenTime,h.OpenTime), 108),'') AS OpenTimeText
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
  AND ISNULL(d.IsDomicilioTemp,0)=0
  AND ISNULL(d.IsRealtimeTemp,0)=0
ORDER BY ISNULL(z.SortOrder,0), ISNULL(d.SortOrder,0), d.DeskID
""");

        // Each desk also gets its token so the self-select page can build the same link a printed
        // QR code would carry.
        var items = rows.Select(r => new
        {
            deskId = I(r["DeskID"]),
            zonaId = I(r["ZonaID"]),
            zonaName = S(r["ZonaName"]),
            deskNo = S(r["DeskNo"]),
            deskStatus = I(r["DeskStatus"]),
            currentHoldId = r["CurrentHoldID"] == null ? (int?)null : I(r["CurrentHoldID"]),
            currentTotal = D(r["CurrentTotal"]),
            openTimeText = S(r["OpenTimeText"]),
            token = DeskToken(I(r["DeskID"]))
        }).ToList();

        // Blank zone names are dropped so the zone list only holds zones that can label a group of
        // desks.
        var zonaOrder = items.Select(x => x.zonaName)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct()
            .ToList();

        return new
        {
            cfg,
            desks = items,
            zonaOrder
        };
    }

    public async Task<object> QrBootstrapAsync(string? id)
    {
        await EnsureQrSchemaAsync();
        var cfg = await GetQrConfigAsync();

        // canAddToCart depends only on AllowOrder, so guests can browse and fill a cart outside
        // the receiving hours. canSubmit also needs the time check.
        var receiveTimeOk = IsReceiveTimeAllowed(cfg.ReceiveTimeJson);
        var canAddToCart = cfg.AllowOrder;
        var canSubmit = cfg.AllowOrder && receiveTimeOk;

        id = (id ?? "").Trim();
        // The token format is checked before any query, so malformed ids fail without touching the
        // database.
        if (!IsValidDeskToken(id))
            throw new InvalidOperationException("二维码无效或已过期。");

        // All eligible desks are loaded and DeskToken is recomputed per row. The scan is linear in
        // the number of desks, and the comparison ignores case.
        var rows = await _db.QueryAsync("""
SELECT d.DeskID, ISNULL(d.ZonaID,0) AS ZonaID, ISNULL(d.DeskNo,'') AS DeskNo, ISNULL(d.ZonaName, ISNULL(z.ZonaName,'')) AS ZonaName, ISNULL(z.PriceLevel,1) AS PriceLevel,
       CASE WHEN h.HoldID IS NULL THEN 0 ELSE ISNULL(d.Status,1) END AS Status,
       h.HoldID AS CurrentHoldID,
       ISNULL(CONVERT(varchar(8), ISNULL(d.OpenTime,h.OpenTime), 108),'') AS OpenTimeText
FROM dbo.DeskTable d
LEFT JOIN dbo.Zona z ON z.ZonaID=d.ZonaID
LEFT JOIN (
    SELECT DeskID, MAX(HoldID) AS HoldID
    FROM dbo.HoldHeader
    WHERE ISNULL(Status,0)=0
    GROUP BY DeskID
) hh ON hh.DeskID=d.DeskID
LEFT JOIN dbo.HoldHeader h ON h.HoldID=hh.HoldID
WHERE ISNULL(d.Enabled,1)=1
  AND ISNULL(d.IsDomicilioTemp,0)=0
  AND ISNULL(d.IsRealtimeTemp,0)=0
""");

        var desk = rows.FirstOrDefault(r =>
            string.Equals(DeskToken(I(r["DeskID"])), id, StringComparison.OrdinalIgnoreCase));

        if (desk == null)
            throw new InvalidOperationException("二维码桌台不存在或已禁用。");

        var categories = await CategoriesAsync();
        var allergens = await AllergensAsync();

        return new
        {
            cfg,
            canAddToCart,
            canSubmit,
            receiveTimeOk,
            orderTip = !cfg.AllowOrder
                ? "当前未开放二维码下单。"
                : (!receiveTimeOk ? "当前不在接单时间内，暂时不能发送订单。" : ""),
            allergens,
            desk = new
            {
                deskId = I(desk["DeskID"]),
                zonaId = I(desk["ZonaID"]),
                deskNo = S(desk["DeskNo"]),
                zonaName = S(desk["ZonaName"]),
                priceLevel = I(desk["PriceLevel"]),
                status = I(desk["Status"]),
                currentHoldId = desk["CurrentHoldID"] == null ? (int?)null : I(desk["CurrentHoldID"]),
                openTimeText = S(desk["OpenTimeText"]),
                hasOpenHold = desk["CurrentHoldID"] != null || I(desk["Status"]) > 0
            },
            categories
        };
    }

    public async Task<object> OpenQrTableAsync(QrOpenTableRequest req)
    {
        // Rejects zero and negative ids, which also excludes the virtual poster entries -1 and -2.
        if (req.DeskId <= 0)
            throw new InvalidOperationException("缺少桌台信息。");

        var cfg = await GetQrConfigAsync();
        if (!cfg.AllowOrder)
            throw new InvalidOperationException("当前未开放二维码下单。");

        // The password is only required when self-opening is switched off. It is compared exactly
        // and case-sensitively.
        if (!cfg.AllowSelfOpenTable)
        {
            var pwd = cfg.OpenTablePassword ?? "";
            if (!string.Equals(pwd, req.Password ?? "", StringComparison.Ordinal))
                throw new InvalidOperationException("开台密码错误。");
        }

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync();

        try
        {
            // The desk's QR cart is cleared and its version bumped before the hold is ensured.
            // Polling clients then see an empty cart for the newly opened table.
            await ExecuteTx(conn, tx, "DELETE FROM dbo.QRCart WHERE DeskID=@d", p => p.AddWithValue("@d", req.DeskId));
            await BumpQrCartVersionTx(conn, tx, req.DeskId);
            await EnsureHoldForDeskInternal(conn, tx, req.DeskId, 1);
            await tx.CommitAsync();
        }
        catch
        {
            await tx.RollbackAsync();
            throw;
        }

        // The desk is re-read after commit straight from DeskTable's CurrentHoldID and OpenTime,
        // without the HoldHeader join or the Enabled filter used elsewhere.
        var desk = (await _db.QueryAsync("""
SELECT TOP 1 d.DeskID, ISNULL(d.ZonaID,0) AS ZonaID, ISNULL(d.DeskNo,'') AS DeskNo, ISNULL(d.ZonaName, ISNULL(z.ZonaName,'')) AS ZonaName, ISNULL(z.PriceLevel,1) AS PriceLevel, ISNULL(d.Status,0) AS Status, d.CurrentHoldID, ISNULL(CONVERT(varchar(8), d.OpenTime, 108),'') AS OpenTimeText
FROM dbo.DeskTable d LEFT JOIN dbo.Zona z ON z.ZonaID=d.ZonaID
WHERE d.DeskID=@id
""", p => p.AddWithValue("@id", req.DeskId))).FirstOrDefault() ?? throw new InvalidOperationException("找不到桌台。");

        return new
        {
            desk = new
            {
                deskId = I(desk["DeskID"]),
                zonaId = I(desk["ZonaID"]),
                deskNo = S(desk["DeskNo"]),
                zonaName = S(desk["ZonaName"]),
                priceLevel = I(desk["PriceLevel"]),
                status = I(desk["Status"]),
                currentHoldId = desk["CurrentHoldID"] == null ? (int?)null : I(desk["CurrentHoldID"]),
                openTimeText = S(desk["OpenTimeText"]),
                hasOpenHold = true
            }
        };
    }

    /// <summary>
    /// Answers the menu page's poll for one enabled desk, and throws when it is missing or
    /// disabled.
    /// </summary>
    public async Task<object> QrTableStatusAsync(int deskId)
    {
        await EnsureQrSchemaAsync();

        var row = (await _db.QueryAsync("""
SELECT TOP 1 d.DeskID, ISNULL(d.ZonaID,0) AS ZonaID, ISNULL(d.DeskNo,'') AS DeskNo,
       ISNULL(d.ZonaName, ISNULL(z.ZonaName,'')) AS ZonaName, ISNULL(z.PriceLevel,1) AS PriceLevel,
       CASE WHEN h.HoldID IS NULL THEN 0 ELSE ISNULL(d.Status,1) END AS Status,
       h.HoldID AS CurrentHoldID,
       ISNULL(CONVERT(varchar(8), ISNULL(d.OpenTime,h.OpenTime), 108),'') AS OpenTimeText,
       ISNULL(d.QRCartVersion,0) AS QRCartVersion
FROM dbo.DeskTable d
LEFT JOIN dbo.Zona z ON z.ZonaID=d.ZonaID
LEFT JOIN (
    SELECT DeskID, MAX(HoldID) AS HoldID
    FROM dbo.HoldHeader
    WHERE ISNULL(Status,0)=0
    GROUP BY DeskID
) hh ON hh.DeskID=d.DeskID
LEFT JOIN dbo.HoldHeader h ON h.HoldID=hh.HoldID
WHERE d.DeskID=@id AND ISNULL(d.Enabled,1)=1
""", p => p.AddWithValue("@id", deskId))).FirstOrDefault() ?? throw new InvalidOperationException("找不到桌台。");

        // The hold comes from the newest Status-0 HoldHeader. holdId becomes 0 and mode becomes
        // "open" when there is none, and "menu" otherwise.
        var currentHoldId = row["CurrentHoldID"] == null ? (int?)null : I(row["CurrentHoldID"]);

        return new
        {
            deskId = I(row["DeskID"]),
            zonaId = I(row["ZonaID"]),
            deskNo = S(row["DeskNo"]),
            zonaName = S(row["ZonaName"]),
            priceLevel = I(row["PriceLevel"]),
            status = I(row["Status"]),
            currentHoldId,
            holdId = currentHoldId ?? 0,
            openTimeText = S(row["OpenTimeText"]),
            hasOpenHold = currentHoldId != null,
            mode = currentHoldId != null ? "menu" : "open",
            qrCartVersion = I(row["QRCartVersion"]),
        };
    }

    /// <summary>
    /// Returns the desk's newest open hold and its zone price level for use inside a caller's
    /// transaction.
    /// </summary>
    private async Task<(int holdId, int priceLevel)> GetCurrentQrHoldTx(SqlConnection conn, SqlTransaction tx, int deskId)
    {
        // The LEFT JOIN keeps the desk row when no hold is open, so HoldID comes back null instead
        // of no row. DESC picks the newest open hold.
        var rows = await QueryTx(conn, tx, """
SELECT TOP 1 h.HoldID, ISNULL(z.PriceLevel,1) AS PriceLevel
FROM dbo.DeskTable d
LEFT JOIN dbo.Zona z ON z.ZonaID=d.ZonaID
LEFT JOIN dbo.HoldHeader h ON h.DeskID=d.DeskID AND ISNULL(h.Status,0)=0
WHERE d.DeskID=@d
ORDER BY h.HoldID DESC
""", p => p.AddWithValue("@d", deskId));

        var r = rows.FirstOrDefault();

        // The fixed code "TABLE_NOT_OPEN" covers both a missing desk and a desk without an open
        // hold.
        if (r == null || r["HoldID"] == null)
            throw new InvalidOperationException("TABLE_NOT_OPEN");

        // The price level is clamped to at least 1. For example, a zone PriceLevel of 0 yields 1.
        return (I(r["HoldID"]), Math.Max(1, I(r["PriceLevel"])));
    }

    /// <summary>
    /// Reads the price level without requiring an open hold, and throws only when the desk does not
    /// exist.
    /// </summary>
    private async Task<int> GetQrPriceLevelTx(SqlConnection conn, SqlTransaction tx, int deskId)
    {
        var rows = await QueryTx(conn, tx, """
SELECT TOP 1 ISNULL(z.PriceLevel,1) AS PriceLevel
FROM dbo.DeskTable d
LEFT JOIN dbo.Zona z ON z.ZonaID=d.ZonaID
WHERE d.DeskID=@d
""", p => p.AddWithValue("@d", deskId));

        var r = rows.FirstOrDefault();

        if (r == null)
            throw new InvalidOperationException("找不到桌台。");

        return Math.Max(1, I(r["PriceLevel"]));
    }

    /// <summary>
    /// Same lookup as GetCurrentQrHoldTx, but it returns 0 instead of throwing when the desk or an
    /// open hold is missing.
    /// </summary>
    private async Task<int> GetCurrentQrHoldIdTx(SqlConnection conn, SqlTransaction tx, int deskId)
    {
        var rows = await QueryTx(conn, tx, """
SELECT TOP 1 h.HoldID
FROM dbo.DeskTable d
LEFT JOIN dbo.HoldHeader h ON h.DeskID=d.DeskID AND ISNULL(h.Status,0)=0
WHERE d.DeskID=@d
ORDER BY h.HoldID DESC
""", p => p.AddWithValue("@d", deskId));

        var r = rows.FirstOrDefault();

        return r == null || r["HoldID"] == null
            ? 0
            : I(r["HoldID"]);
    }


    /// <summary>
    /// Must run on the caller's connection and transaction, so the version bump commits or rolls
    /// back together with the cart change it signals. A null version counts as 0, so the first bump
    /// gives 1.
    /// </summary>
    private async Task BumpQrCartVersionTx(SqlConnection conn, SqlTransaction tx, int deskId)
    {
        await ExecuteTx(conn, tx, """
UPDATE dbo.DeskTable
SET QRCartVersion=ISNULL(QRCartVersion,0)+1,
    QRCartUpdateTime=GETDATE(),
    UpdateTime=GETDATE()
WHERE DeskID=@d
""", p => p.AddWithValue("@d", deskId));
    }
}
