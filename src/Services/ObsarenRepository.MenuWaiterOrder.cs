/*
 * Reads combo groups and options, condiments, allergens and a desk's open cart, and writes waiter
 * orders into HoldDetail. The read queries build their SELECT lists from which optional columns
 * exist, putting empty or NULL literals under the same aliases so the row mapping never changes.
 * Every write opens one connection and runs an explicit transaction. It finds the desk's open
 * HoldHeader, changes HoldDetail rows, then recomputes totals and syncs the desk before
 * committing; any exception rolls back and is rethrown. A desk's open hold is its highest HoldID
 * whose Status is 0 or NULL.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using QRmenuService.Models;

namespace QRmenuService.Services;

public partial class ObsarenRepository
{
    public async Task<List<ComboGroupDto>> ComboGroupsAsync(int comboProductId)
    {
        // A NULL MinSelect or MaxSelect becomes 1 and a NULL Enabled counts as enabled. ID breaks
        // SortNo ties so the group order is stable.
        var rows = await _db.QueryAsync("SELECT ID, ComboProductID, ISNULL(GroupName,'') AS GroupName, ISNULL(MinSelect,1) AS MinSelect, ISNULL(MaxSelect,1) AS MaxSelect, ISNULL(SortNo,0) AS SortNo FROM ComboGroup WHERE ComboProductID=@id AND ISNULL(Enabled,1)=1 ORDER BY ISNULL(SortNo,0), ID", p => p.AddWithValue("@id", comboProductId));
        return rows.Select(r => new ComboGroupDto(I(r["ID"]), I(r["ComboProductID"]), S(r["GroupName"]), I(r["MinSelect"]), I(r["MaxSelect"]), I(r["SortNo"]))).ToList();
    }

    /// <summary>
    /// Results are keyed by ComboGroupID, and a group with no visible options gets no key. Callers
    /// must not assume that every group from ComboGroupsAsync is present.
    /// </summary>
    public async Task<Dictionary<int, List<ComboOptionDto>>> ComboOptionsAsync(int comboProductId, int priceLevel, bool domicilio = false)
    {
        bool hasName2 = await ColumnExistsAsync("Articulo", "Name2");
        bool hasProductName2 = await ColumnExistsAsync("Articulo", "ProductName2");
        bool hasImage = await ColumnExistsAsync("Articulo", "Image");

        bool hasCondimentCategory = await ColumnExistsAsync("Articulo", "CondimentCategory");
        bool hasCategoryID = await ColumnExistsAsync("Articulo", "CategoryID");
        bool hasClaseID = await ColumnExistsAsync("Articulo", "ClaseID");
        // The category comes from CategoryID, else ClaseID, else the literal 0. The "A." prefix is
        // added only to a real column so the literal stays unqualified.
        string catExpr = hasCategoryID ? "CategoryID" : (hasClaseID ? "ClaseID" : "0");
        if (catExpr != "0") catExpr = "A." + catExpr;
        // Optional columns are always aliased to fixed names, so the mapping below can read Image,
        // CondimentCategory and Name2 on any schema.
        string img = hasImage ? ", A.Image" : ", CAST(NULL AS varbinary(max)) AS Image";
        string condimentCategory = hasCondimentCategory ? ", ISNULL(A.CondimentCategory,'') AS CondimentCategory" : ", '' AS CondimentCategory";
        string priceSelect = await BuildPriceSelectAsync("A");
        string name2 = hasName2 ? ", ISNULL(A.Name2,'') AS Name2" : (hasProductName2 ? ", ISNULL(A.ProductName2,'') AS Name2" : ", '' AS Name2");

        // Only options whose group, item and product are enabled or shown in the web shop are
        // returned. Within a group, rows sort by SortNo, then by UserCode in natural order. Codes
        // starting with a digit come first, ordered by their leading number, then by the lowercase
        // remainder, then the full trimmed code, and finally by CI.ID. For example, 10, 2A and B1
        // sort as 2A, 10, B1. The appended 'X' lets PATINDEX find a non-digit even in an all-digit
        // code such as 10.
        var rows = await _db.QueryAsync($@"
SELECT CI.ID AS ComboItemID, CI.ComboGroupID, ISNULL(CI.ExtraPrice,0) AS ExtraPrice, ISNULL(CI.SortNo,0) AS ItemSort,
       A.ProductID, ISNULL(A.UserCode,'') AS UserCode, ISNULL(A.ProductName,'') AS ProductName, ISNULL(A.UnitPrice,0) AS UnitPrice {priceSelect} {name2}, ISNULL(A.Tax,0) AS Tax, ISNULL({catExpr},0) AS CategoryID, CASE WHEN A.PrintGroupID IS NULL THEN '' ELSE CONVERT(nvarchar(50), A.PrintGroupID) END AS PrintGroupID, ISNULL(A.RequireRemark,0) AS RequireRemark {img} {condimentCategory}
FROM ComboItem CI
INNER JOIN ComboGroup CG ON CG.ID=CI.ComboGroupID
INNER JOIN Articulo A ON A.ProductID=CI.ProductID
WHERE CG.ComboProductID=@id AND ISNULL(CG.Enabled,1)=1 AND ISNULL(CI.Enabled,1)=1 AND ISNULL(A.ShowInWebShop,0)=1
ORDER BY CI.ComboGroupID, ISNULL(CI.SortNo,0),
    CASE WHEN PATINDEX('%[0-9]%', LTRIM(RTRIM(ISNULL(A.UserCode,'')))) = 1 THEN 0 ELSE 1 END,
    TRY_CONVERT(int, LEFT(LTRIM(RTRIM(ISNULL(A.UserCode,''))), PATINDEX('%[^0-9]%', LTRIM(RTRIM(ISNULL(A.UserCode,''))) + 'X') - 1)),
    LOWER(SUBSTRING(LTRIM(RTRIM(ISNULL(A.UserCode,''))), PATINDEX('%[^0-9]%', LTRIM(RTRIM(ISNULL(A.UserCode,''))) + 'X'), 100)),
    LTRIM(RTRIM(ISNULL(A.UserCode,''))),
    CI.ID", p => p.AddWithValue("@id", comboProductId));
        var map = new Dictionary<int, List<ComboOptionDto>>();
        foreach (var r in rows)
        {
            // When domicilio is true, priceLevel is ignored.
            decimal price = domicilio ? PickDomicilioPrice(r) : PickPrice(r, priceLevel);
            var product = new ProductDto(I(r["ProductID"]), S(r["UserCode"]), S(r["ProductName"]), S(r["Name2"]), price, D(r["Tax"]), I(r["CategoryID"]), S(r["PrintGroupID"]), I(r["RequireRemark"]) == 1, false, IMG(r["Image"]), 0, S(r["CondimentCategory"]), "", "");
            int groupId = I(r["ComboGroupID"]);
            // Rows arrive sorted by group and then by the ordering above, so each list keeps the
            // SQL order.
            if (!map.ContainsKey(groupId)) map[groupId] = new List<ComboOptionDto>();
            map[groupId].Add(new ComboOptionDto(I(r["ComboItemID"]), groupId, product, D(r["ExtraPrice"]), I(r["ItemSort"])));
        }

        return map;
    }

    public async Task<List<CondimentDto>> CondimentsAsync()
    {
        // The inner join drops items that have no category row. Categories order by Sort and items
        // by their own Sort, with IDs breaking ties.
        var rows = await _db.QueryAsync("SELECT i.ItemID, i.CategoryID, c.Name AS CategoryName, i.Name, i.Amount FROM CondimentItem i INNER JOIN CondimentCategory c ON c.CategoryID=i.CategoryID ORDER BY c.Sort, c.CategoryID, i.Sort, i.ItemID");
        return rows.Select(r => new CondimentDto(I(r["ItemID"]), I(r["CategoryID"]), S(r["CategoryName"]), S(r["Name"]), D(r["Amount"]))).ToList();
    }

    public async Task<List<AllergenDto>> AllergensAsync()
    {
        // Any failure, whether from the existence checks or the query, yields an empty list
        // instead of an exception.
        try
        {
            var exists = await TableExistsAsync("ArticuloAllergen");
            if (!exists) return new List<AllergenDto>();
            var iconSelect = "'' AS Icon";
            var hasIcon = await ColumnExistsAsync("ArticuloAllergen", "Icon");
            if (hasIcon) iconSelect = "Icon";
            var rows = await _db.QueryAsync("SELECT AllergenID, ISNULL(AllergenName,'') AS AllergenName, " + iconSelect + " FROM dbo.ArticuloAllergen ORDER BY AllergenID");
            // Icon can hold binary data or text. A byte array goes through IMG and any other value
            // goes through S.
            return rows.Select(r => {
                var icon = r.ContainsKey("Icon") ? r["Icon"] : null;
                var iconValue = icon is byte[] ? IMG(icon) : S(icon);
                return new AllergenDto(I(r["AllergenID"]), S(r["AllergenName"]), iconValue);
            }).ToList();
        }
        catch
        {
            return new List<AllergenDto>();
        }
    }

    public async Task<string> GetDeskNoAsync(int deskId)
    {
        var obj = await _db.ScalarAsync("SELECT TOP 1 ISNULL(DeskNo,'') FROM dbo.DeskTable WHERE DeskID=@id", p => p.AddWithValue("@id", deskId));
        return S(obj);
    }

    public async Task<List<CartLineDto>> CartByDeskAsync(int deskId)
    {
        // Only the newest open hold is read. A desk with no open hold gets an empty cart.
        var holdIdObj = await _db.ScalarAsync("SELECT TOP 1 HoldID FROM HoldHeader WHERE DeskID=@d AND ISNULL(Status,0)=0 ORDER BY HoldID DESC", p => p.AddWithValue("@d", deskId));
        if (holdIdObj == null) return new List<CartLineDto>();
        int holdId = Convert.ToInt32(holdIdObj);
        bool hasImage = await ColumnExistsAsync("Articulo", "Image");
        string img = hasImage ? ", A.Image" : ", CAST(NULL AS varbinary(max)) AS Image";
        // Returned lines (ReturnTime set) are excluded, and the newest line comes first. The LEFT
        // JOIN keeps lines whose product is gone, and their image is NULL. Style 108 cut to
        // varchar(5) turns an order time of 14:05:33 into "14:05".
        var rows = await _db.QueryAsync("SELECT D.HoldDetailID, D.HoldID, ISNULL(D.ProductName,'') AS ProductName, ISNULL(D.ProductName2,'') AS ProductName2, D.Qty, D.UnitPrice, D.LineTotal, ISNULL(D.TaxRate,0) AS TaxRate " + img + ", ISNULL(D.isprint,0) AS isprint, ISNULL(D.CondimentText,'') AS CondimentText, ISNULL(D.ItemRemark,'') AS ItemRemark, ISNULL(D.camarero,'') AS camarero, ISNULL(CONVERT(varchar(5), D.ordertime, 108),'') AS ordertime_text FROM HoldDetail D LEFT JOIN Articulo A ON A.ProductID=D.ProductID WHERE D.HoldID=@h AND D.ReturnTime IS NULL ORDER BY D.HoldDetailID DESC", p => p.AddWithValue("@h", holdId));
        // Sent mirrors isprint, which the kitchen-send methods set to 1.
        return rows.Select(r => new CartLineDto
        {
            HoldDetailId = I(r["HoldDetailID"]),
            HoldId = I(r["HoldID"]),
            ProductName = S(r["ProductName"]),
            ProductName2 = S(r["ProductName2"]),
            Qty = D(r["Qty"]),
            UnitPrice = D(r["UnitPrice"]),
            LineTotal = D(r["LineTotal"]),
            TaxRate = D(r["TaxRate"]),
            Sent = I(r["isprint"]) == 1,
            CondimentText = S(r["CondimentText"]),
            ItemRemark = S(r["ItemRemark"]),
            Camarero = S(r["camarero"]),
            OrderTimeText = S(r["ordertime_text"]),
            ImageBase64 = IMG(r["Image"])
        }).ToList();
    }

    public async Task<int> SubmitPendingItemsAsync(SubmitOrderRequest req)
    {
        // The inserted detail IDs are discarded.
        var (holdId, _) = await SubmitPendingItemsWithDetailIdsAsync(req);
        return holdId;
    }

    public async Task<(int HoldId, List<int> DetailIds)> SubmitPendingItemsWithDetailIdsAsync(SubmitOrderRequest req)
    {
        // An empty item list throws before any connection is opened.
        if (req.Items.Count == 0) throw new InvalidOperationException("没有需要下单的产品。");
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync();

        try
        {
            // The transaction is passed in, so a hold created here is part of the same unit of
            // work as the inserted lines.
            int holdId = await EnsureHoldForDeskInternal(conn, tx, req.DeskId, req.UserId);
            await EnsureKitchenTaskCreatedColumnTx(conn, tx);
            // The combo columns are checked once and the results are passed to every insert, so
            // each row's column list matches the schema.
            bool hasComboMain = await ColumnExistsTx(conn, tx, "HoldDetail", "IsComboMain");
            bool hasComboParent = await ColumnExistsTx(conn, tx, "HoldDetail", "ComboParentDetailID");
            bool hasComboGroup = await ColumnExistsTx(conn, tx, "HoldDetail", "ComboGroupName");
            bool hasComboExtra = await ColumnExistsTx(conn, tx, "HoldDetail", "ComboExtraPrice");
            // Maps a client-side ComboLocalId to the HoldDetailID it received, so a later item
            // naming it as ComboParentLocalId is linked to that row. A child listed before its
            // parent keeps a parent ID of 0.
            var parentMap = new Dictionary<string, int>();
            var insertedDetailIds = new List<int>();

            foreach (var item in req.Items)
            {
                int parentDetailId = 0;
                if (!string.IsNullOrWhiteSpace(item.ComboParentLocalId) && parentMap.TryGetValue(item.ComboParentLocalId, out var found)) parentDetailId = found;
                var newId = await InsertPendingHoldDetail(conn, tx, holdId, req.UserName, item, parentDetailId, hasComboMain, hasComboParent, hasComboGroup, hasComboExtra);
                // Only positive IDs are reported back to the caller.
                if (newId > 0) insertedDetailIds.Add(newId);
                if (!string.IsNullOrWhiteSpace(item.ComboLocalId)) parentMap[item.ComboLocalId] = newId;
            }

            // Totals and desk state are recomputed once, after all inserts and before the commit,
            // and the desk is synced with status 1.
            await RefreshTotals(conn, tx, holdId);
            await SyncDesk(conn, tx, holdId, 1);
            await TouchDesk(conn, tx, holdId);
            await tx.CommitAsync();
            return (holdId, insertedDetailIds);
        }
        catch
        {
            // Rolling back also discards the hold and lines created earlier in this call.
            await tx.RollbackAsync();
            throw;
        }
    }

    public async Task SendKitchenAsync(int deskId, string userName)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // Serializable isolation keeps the rows read here locked until the commit.
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(IsolationLevel.Serializable);
        try
        {
            await EnsureKitchenTaskCreatedColumnTx(conn, tx);
            var holdIdObj = await ScalarTx(conn, tx, "SELECT TOP 1 HoldID FROM HoldHeader WHERE DeskID=@d AND ISNULL(Status,0)=0 ORDER BY HoldID DESC", p => p.AddWithValue("@d", deskId));
            if (holdIdObj == null) throw new InvalidOperationException("当前桌台没有挂单。");
            int holdId = Convert.ToInt32(holdIdObj);

            // Marks every unsent, unreturned line of the hold as sent and resets
            // KitchenTaskCreated and IsSentToKitchen to 0. It keeps an existing ordertime and
            // stamps the waiter. Lines already sent are left alone, so a repeated call updates
            // nothing.
            await ExecuteTx(conn, tx, @"
UPDATE HoldDetail
SET isprint=1,
    KitchenTaskCreated=0,
    IsSentToKitchen=0,
    ordertime=ISNULL(ordertime,GETDATE()),
    camarero=@u
WHERE HoldID=@h
  AND ReturnTime IS NULL
  AND ISNULL(isprint,0)=0",
                p => {
                    // A null userName is stored as an empty string.
                    p.AddWithValue("@u", userName ?? "");
                    p.AddWithValue("@h", holdId);
                });

            // The queueing runs after the update and inside the same transaction, so it sees the
            // lines that were just marked.
            await QueueKitchenPrintTasks(conn, tx, holdId, userName);

            await RefreshTotals(conn, tx, holdId);
            // Unlike the submit path, the desk status here is taken from the lines' kitchen state
            // rather than a fixed value.
            await SyncDeskByKitchenState(conn, tx, holdId);
            await tx.CommitAsync();
        }
        catch
        {
            await tx.RollbackAsync();
            throw;
        }
    }

    public async Task SendKitchenDetailsAsync(int deskId, IEnumerable<int> detailIds, string userName)
    {
        // Non-positive and duplicate IDs are dropped. If none remain, the method returns without
        // opening a connection.
        var ids = (detailIds ?? Enumerable.Empty<int>()).Where(x => x > 0).Distinct().ToList();
        if (ids.Count == 0) return;

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(IsolationLevel.Serializable);
        try
        {
            await EnsureKitchenTaskCreatedColumnTx(conn, tx);
            var holdIdObj = await ScalarTx(conn, tx, "SELECT TOP 1 HoldID FROM HoldHeader WHERE DeskID=@d AND ISNULL(Status,0)=0 ORDER BY HoldID DESC", p => p.AddWithValue("@d", deskId));
            if (holdIdObj == null) throw new InvalidOperationException("当前桌台没有挂单。");
            int holdId = Convert.ToInt32(holdIdObj);

            // Each ID gets its own parameter, so IDs 7 and 9 produce IN (@id0,@id1) and no value
            // is concatenated into the SQL.
            var idParams = new List<string>();
            await using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // The command timeout comes from settings and is never below 1 second.
                cmd.CommandTimeout = Math.Max(1, _settings.Get().TimeoutSeconds);
                for (int i = 0; i < ids.Count; i++)
                {
                    var name = "@id" + i;
                    idParams.Add(name);
                    cmd.Parameters.AddWithValue(name, ids[i]);
                }
                // HoldID=@h limits the update to the desk's open hold, so IDs belonging to another
                // hold change nothing.
                cmd.Parameters.AddWithValue("@h", holdId);
                cmd.Parameters.AddWithValue("@u", userName ?? "");
                cmd.CommandText = @"
UPDATE HoldDetail
SET isprint=1,
    KitchenTaskCreated=0,
    IsSentToKitchen=0,
    ordertime=ISNULL(ordertime,GETDATE()),
    camarero=@u
WHERE HoldID=@h
  AND HoldDetailID IN (" + string.Join(",", idParams) + @")
  AND ReturnTime IS NULL
  AND ISNULL(isprint,0)=0";
                // Already-sent or returned lines among the IDs are skipped by the WHERE clause
                // without an error.
                await cmd.ExecuteNonQueryAsync();
            }

            await QueueKitchenPrintTasks(conn, tx, holdId, userName);
            await RefreshTotals(conn, tx, holdId);
            await SyncDeskByKitchenState(conn, tx, holdId);
            await tx.CommitAsync();
        }
        catch
        {
            await tx.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Picks the desk status from whether any unsent lines remain: 4 if some do, 3 if none.
    /// </summary>
    public async Task UpdateBudgetStatusAfterPrintAsync(int deskId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(IsolationLevel.Serializable);
        try
        {
            await EnsureKitchenTaskCreatedColumnTx(conn, tx);
            var holdIdObj = await ScalarTx(conn, tx, "SELECT TOP 1 HoldID FROM HoldHeader WHERE DeskID=@d AND ISNULL(Status,0)=0 ORDER BY HoldID DESC", p => p.AddWithValue("@d", deskId));
            if (holdIdObj == null) throw new InvalidOperationException("当前桌台没有挂单。");
            int holdId = Convert.ToInt32(holdIdObj);

            var unprintedObj = await ScalarTx(conn, tx, @"
SELECT COUNT(1)
FROM HoldDetail
WHERE HoldID=@h
  AND ReturnTime IS NULL
  AND ISNULL(isprint,0)=0", p => p.AddWithValue("@h", holdId));
            // A null count is treated as 0.
            int unprinted = Convert.ToInt32(unprintedObj ?? 0);
            await SyncDesk(conn, tx, holdId, unprinted > 0 ? 4 : 3);
            await tx.CommitAsync();
        }
        catch
        {
            await tx.RollbackAsync();
            throw;
        }
    }

    public async Task DeleteCartLineAsync(int holdDetailId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync();
        try
        {
            var rows = await QueryTx(conn, tx, "SELECT HoldID, ISNULL(isprint,0) AS isprint FROM HoldDetail WHERE HoldDetailID=@id", p => p.AddWithValue("@id", holdDetailId));
            // A missing line throws, and so does a line already sent to the kitchen. Either way
            // the catch rolls back.
            var row = rows.FirstOrDefault() ?? throw new InvalidOperationException("菜品不存在");
            if (I(row["isprint"]) == 1) throw new InvalidOperationException("已送厨菜品不能删除。");
            int holdId = I(row["HoldID"]);
            // This is a hard delete. Returned lines are instead filtered out by ReturnTime in
            // CartByDeskAsync.
            await ExecuteTx(conn, tx, "DELETE FROM HoldDetail WHERE HoldDetailID=@id", p => p.AddWithValue("@id", holdDetailId));
            // As after a submit, totals are recomputed and the desk is synced with status 1 before
            // the commit.
            await RefreshTotals(conn, tx, holdId);
            await SyncDesk(conn, tx, holdId, 1);
            await tx.CommitAsync();
        }
        catch
        {
            await tx.RollbackAsync();
            throw;
        }
    }

}
