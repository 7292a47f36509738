/*
 * Manages the QR-ordering cart stored in dbo.QRCart, where each line is keyed by desk and hold.
 * Each public method ensures the QR schema first, then opens its own connection and transaction,
 * and rolls back and rethrows on any exception. The writing methods run at Serializable isolation.
 * After changing rows they call BumpQrCartVersionTx, then QrCartSummaryTx inside the same
 * transaction, so the returned version and totals match what is committed. Line amounts are
 * tax-inclusive: LineTotal is the amount paid, and LineSubtotal and LineTax split it by the
 * product's tax rate.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using QRmenuService.Models;

namespace QRmenuService.Services;

public partial class ObsarenRepository
{
    /// <summary>
    /// Reads the line count, summed quantity and summed LineTotal for one desk and hold, plus the
    /// desk's QRCartVersion. It uses the caller's connection and transaction, so the figures
    /// include writes not yet committed. The version is stored per desk on DeskTable, so an edit to
    /// any hold of the desk changes it.
    /// </summary>
    private async Task<(int Version, int ItemCount, decimal TotalQty, decimal TotalAmount)> QrCartSummaryTx(SqlConnection conn, SqlTransaction tx, int deskId, int holdId)
    {
        var sum = (await QueryTx(conn, tx, @"
SELECT ISNULL(COUNT(1),0) AS ItemCount,
       ISNULL(SUM(ISNULL(Qty,0)),0) AS TotalQty,
       ISNULL(SUM(ISNULL(LineTotal,0)),0) AS TotalAmount
FROM dbo.QRCart
WHERE DeskID=@d AND HoldID=@h",
                p => { p.AddWithValue("@d", deskId); p.AddWithValue("@h", holdId); })).FirstOrDefault();

        // A null result from ScalarTx is read as version 0.
        var version = Convert.ToInt32(await ScalarTx(conn, tx, @"SELECT ISNULL(QRCartVersion,0) FROM dbo.DeskTable WHERE DeskID=@d", p => p.AddWithValue("@d", deskId)) ?? 0);
        // If the aggregate query yields no row, every total falls back to zero. When no lines
        // match, the ISNULLs in the SQL already give 0.
        return (version, sum == null ? 0 : I(sum["ItemCount"]), sum == null ? 0m : D(sum["TotalQty"]), sum == null ? 0m : D(sum["TotalAmount"]));
    }

    /// <summary>
    /// Returns the version and totals without any line details. Comparing version with an earlier
    /// call's value shows whether this desk's cart has changed since then.
    /// </summary>
    public async Task<object> QrCartVersionAsync(int deskId, int holdId)
    {
        await EnsureQrSchemaAsync();
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(IsolationLevel.ReadCommitted);
        try
        {
            var (version, itemCount, totalQty, totalAmount) = await QrCartSummaryTx(conn, tx, deskId, holdId);
            await tx.CommitAsync();
            return new { ok = true, holdId, version, itemCount, totalQty, totalAmount };
        }
        catch { await tx.RollbackAsync(); throw; }
    }

    /// <summary>
    /// Loads the lines of one desk and hold and adds image and allergen data from Articulo. Lines
    /// are ordered by DisplayOrder, with a missing value sorting as 0, then by CartID.
    /// </summary>
    public async Task<List<QrCartLineDto>> QrCartAsync(int deskId, int holdId)
    {
        await EnsureQrSchemaAsync();
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(IsolationLevel.ReadCommitted);
        try
        {
            // The Image and AllergenIDs columns are probed first so the SELECT still runs on a
            // database that lacks them. In that case a NULL image and an empty allergen string are
            // substituted. Only these fixed literals are spliced into the SQL; desk and hold stay
            // as parameters.
            bool hasImg = await ColumnExistsTx(conn, tx, "Articulo", "Image");
            var imgSel = hasImg ? ", A.Image" : ", CAST(NULL AS varbinary(max)) AS Image";
            bool hasAllergens = await ColumnExistsTx(conn, tx, "Articulo", "AllergenIDs");
            // The LEFT JOIN keeps cart lines whose ProductID has no Articulo row. Their image
            // comes back NULL, and ISNULL turns their allergens into an empty string.
            var rows = await QueryTx(conn, tx, $@"
SELECT C.*, {(hasAllergens ? "ISNULL(A.AllergenIDs,'')" : "''")} AS AllergenCodes {imgSel}
FROM dbo.QRCart C
LEFT JOIN dbo.Articulo A ON A.ProductID=C.ProductID
WHERE C.DeskID=@d AND C.HoldID=@h
ORDER BY ISNULL(C.DisplayOrder,0), C.CartID", p =>
            {
                p.AddWithValue("@d", deskId); p.AddWithValue("@h", holdId);
            });

            // The projection below runs after the commit, on the rows that QueryTx has already
            // returned.
            await tx.CommitAsync();
            return rows.Select(r => new QrCartLineDto
            {
                CartId = I(r["CartID"]),
                DeskId = I(r["DeskID"]),
                HoldId = I(r["HoldID"]),
                ProductId = I(r["ProductID"]),
                ProductName = S(r["ProductName"]),
                ProductName2 = S(r["ProductName2"]),
                Qty = D(r["Qty"]),
                UnitPrice = D(r["UnitPrice"]),
                DiscountRate = D(r["DiscountRate"]),
                TaxRate = D(r["TaxRate"]),
                LineSubtotal = D(r["LineSubtotal"]),
                LineTax = D(r["LineTax"]),
                LineTotal = D(r["LineTotal"]),
                ItemRemark = S(r["ItemRemark"]),
                CondimentText = S(r["CondimentText"]),
                IsComboMain = I(r["IsComboMain"]) == 1,
                ComboParentCartID = r["ComboParentCartID"] == null ? null : I(r["ComboParentCartID"]),
                ComboParentDetailID = r["ComboParentDetailID"] == null ? null : I(r["ComboParentDetailID"]),
                ComboGroupName = S(r["ComboGroupName"]),
                ComboExtraPrice = D(r["ComboExtraPrice"]),
                CartGroupID = S(r["CartGroupID"]),
                LineType = I(r["LineType"]),
                DisplayOrder = I(r["DisplayOrder"]),
                ClientKey = S(r["ClientKey"])
                , ImageBase64 = IMG(r["Image"])
                , AllergenCodes = S(r["AllergenCodes"])
            }).ToList();
        }
        catch { await tx.RollbackAsync(); throw; }
    }

    /// <summary>
    /// Appends a batch of request items as new lines of one desk and hold in a single Serializable
    /// transaction. Serializable holds range locks until commit on the rows that the MAX-based
    /// DisplayOrder, OrderNo and CartID reads cover. A failure on any item rolls back the whole
    /// batch.
    /// </summary>
    public async Task<object> AddQrCartItemsAsync(QrCartAddRequest req)
    {
        if (req.DeskId <= 0) throw new InvalidOperationException("缺少桌台信息。");
        if (req.Items == null || req.Items.Count == 0) throw new InvalidOperationException("购物车为空。");
        // The desk, item-list and AllowOrder checks run before any connection is opened, so those
        // rejections never touch the cart.
        var cfg = await GetQrConfigAsync();
        if (!cfg.AllowOrder) throw new InvalidOperationException("当前未开放二维码下单。");
        await EnsureQrSchemaAsync();
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(IsolationLevel.Serializable);
        try
        {
            int holdId = req.HoldId;
            var priceLevel = await GetQrPriceLevelTx(conn, tx, req.DeskId);
            // One GUID per request is written to every line as CartGroupID. parentMap records the
            // CartID that each combo main item received, keyed by its ComboLocalId.
            var groupId = Guid.NewGuid().ToString("N");
            var parentMap = new Dictionary<string, int>();
            // DisplayOrder is read once and then incremented in memory per inserted line. A batch
            // added to a cart whose highest DisplayOrder is 4 gets 5, 6, 7 and so on.
            var displayRaw = await ScalarTx(conn, tx, @"SELECT ISNULL(MAX(DisplayOrder),0)+1 FROM dbo.QRCart WHERE DeskID=@d AND HoldID=@h", p => { p.AddWithValue("@d", req.DeskId); p.AddWithValue("@h", holdId); });
            int display = Convert.ToInt32(displayRaw ?? 1);

            foreach (var it in req.Items)
            {
                // Items with a non-positive product id or quantity are skipped silently, as are
                // products that ProductByIdForQrAsync does not return. A quantity above 99 aborts
                // the whole batch.
                if (it.ProductId <= 0 || it.Qty <= 0) continue;
                if (it.Qty > 99) throw new InvalidOperationException("单个菜品数量不能超过99。");
                // This lookup takes neither the connection nor the transaction, so it reads
                // outside the cart transaction.
                var product = await ProductByIdForQrAsync(it.ProductId, priceLevel, false);
                if (product == null) continue;
                if (!cfg.ShowZeroPrice && product.Price <= 0) throw new InvalidOperationException("当前配置不允许提交0价菜品。");
                // A child is any item that names a combo parent. Its unit price is the
                // ComboExtraPriceTx result instead of the product price. Both that value and
                // CondimentAmount are written back onto the request item.
                bool isChild = !string.IsNullOrWhiteSpace(it.ComboParentLocalId);
                if (isChild) it.ComboExtraPrice = await ComboExtraPriceTx(conn, tx, req.Items, it);
                it.CondimentAmount = await CondimentAmountTx(conn, tx, it.CondimentText);
                // The condiment amount is added to the unit price, and the unit times Qty gives
                // gross. discountRate is fixed at 0 here, so payGross equals gross, and tax is
                // then split out of it. For 11.00 at Tax 10, 11.00 / 1.10 gives a subtotal of
                // 10.00 and the 1.00 remainder is tax. With Tax 0 the division is skipped.
                decimal unit = isChild ? it.ComboExtraPrice : product.Price;
                unit = R2(unit + it.CondimentAmount);
                decimal gross = R2(unit * it.Qty);
                decimal discountRate = 0m;
                decimal disc = R2(gross * discountRate / 100m);
                decimal payGross = R2(gross - disc);
                decimal subtotal = product.Tax == 0 ? payGross : R2(payGross / (1 + product.Tax / 100m));
                decimal tax = R2(payGross - subtotal);
                int? parentCartId = null;
                // The parent lookup succeeds only when the combo main item comes earlier in
                // req.Items than its children. Otherwise ComboParentCartID is stored as NULL.
                if (isChild && parentMap.TryGetValue(it.ComboParentLocalId!, out var pid)) parentCartId = pid;
                // LineType is 1 for a combo main, 2 for a child and 0 for a plain item. If both
                // flags are set, IsComboMain wins.
                int lineType = it.IsComboMain ? 1 : (isChild ? 2 : 0);

                // Unlike DisplayOrder, OrderNo is re-read for every item, so each insert sees the
                // number the previous insert used.
                var orderNoRaw = await ScalarTx(conn, tx, @"SELECT ISNULL(MAX(OrderNo),0)+1 FROM dbo.QRCart WHERE DeskID=@d AND HoldID=@h", p => { p.AddWithValue("@d", req.DeskId); p.AddWithValue("@h", holdId); });
                int orderNo = Convert.ToInt32(orderNoRaw ?? 1);

                await ExecuteTx(conn, tx, @"
INSERT INTO dbo.QRCart(HoldID, DeskID, OrderNo, ProductID, ProductName, ProductName2, SplitNo, Qty, UnitPrice, DiscountRate, TaxRate, LineSubtotal, LineTax, LineTotal, IsSentToKitchen, IsPrepared, ItemRemark, isprint, KitchenTaskCreated, ordertime, printer, camarero, ReturnTime, ReqRate, LineaReq, CostPrice, CondimentText, IsComboMain, ComboParentCartID, ComboParentDetailID, ComboGroupName, ComboExtraPrice, CartGroupID, LineType, DisplayOrder, ClientKey, ComboJson, CreateTime, UpdateTime)
VALUES(@h,@d,@no,@pid,@pn,@pn2,1,@qty,@up,@dr,@taxrate,@sub,@ltax,@total,0,0,@remark,0,0,NULL,@printer,NULL,NULL,0,0,0,@cond,@cm,@cpc,NULL,@cg,@ce,@gid,@lt,@disp,@ck,NULL,GETDATE(),GETDATE())", p =>
                {
                    p.AddWithValue("@h", holdId); p.AddWithValue("@d", req.DeskId); p.AddWithValue("@no", orderNo);
                    p.AddWithValue("@pid", product.ProductId); p.AddWithValue("@pn", product.ProductName ?? ""); p.Add("@pn2", SqlDbType.NVarChar, 200).Value = string.IsNullOrWhiteSpace(product.ProductName2) ? DBNull.Value : product.ProductName2;
                    p.AddWithValue("@qty", it.Qty); p.AddWithValue("@up", unit); p.AddWithValue("@dr", discountRate); p.AddWithValue("@taxrate", product.Tax); p.AddWithValue("@sub", subtotal); p.AddWithValue("@ltax", tax); p.AddWithValue("@total", payGross);
                    // ItemRemark and CondimentText both receive the condiment text, and blank text
                    // becomes NULL in both.
                    p.Add("@remark", SqlDbType.NVarChar, 500).Value = string.IsNullOrWhiteSpace(it.CondimentText) ? DBNull.Value : it.CondimentText;
                    p.AddWithValue("@printer", product.Printer ?? "");
                    p.Add("@cond", SqlDbType.NVarChar, 500).Value = string.IsNullOrWhiteSpace(it.CondimentText) ? DBNull.Value : it.CondimentText;
                    p.AddWithValue("@cm", it.IsComboMain ? 1 : 0);
                    p.Add("@cpc", SqlDbType.Int).Value = parentCartId.HasValue ? parentCartId.Value : DBNull.Value;
                    p.Add("@cg", SqlDbType.NVarChar, 100).Value = string.IsNullOrWhiteSpace(it.ComboGroupName) ? DBNull.Value : it.ComboGroupName;
                    p.AddWithValue("@ce", it.ComboExtraPrice);
                    p.AddWithValue("@gid", groupId);
                    p.AddWithValue("@lt", lineType);
                    p.AddWithValue("@disp", display++);
                    p.AddWithValue("@ck", req.ClientKey ?? "");
                });
                // The new line's CartID is taken as the largest CartID for this desk and hold
                // after the insert. It is stored in parentMap when the item carries a
                // ComboLocalId.
                var cartIdRaw = await ScalarTx(conn, tx, @"SELECT ISNULL(MAX(CartID),0) FROM dbo.QRCart WHERE DeskID=@d AND HoldID=@h", p => { p.AddWithValue("@d", req.DeskId); p.AddWithValue("@h", holdId); });
                int cartId = Convert.ToInt32(cartIdRaw ?? 0);
                if (!string.IsNullOrWhiteSpace(it.ComboLocalId)) parentMap[it.ComboLocalId!] = cartId;
            }

            // The version is bumped even when every item was skipped and nothing was inserted.
            await BumpQrCartVersionTx(conn, tx, req.DeskId);
            var (version, itemCount, totalQty, totalAmount) = await QrCartSummaryTx(conn, tx, req.DeskId, holdId);
            await tx.CommitAsync();
            return new { version, itemCount, totalQty, totalAmount };
        }
        catch { await tx.RollbackAsync(); throw; }
    }

    /// <summary>
    /// Changes the quantity of one line matched by CartID, desk and hold, and throws if no such
    /// line exists. A quantity of 0 or less deletes the line together with every line whose
    /// ComboParentCartID points at it.
    /// </summary>
    public async Task<object> UpdateQrCartQtyAsync(QrCartUpdateQtyRequest req)
    {
        await EnsureQrSchemaAsync();
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(IsolationLevel.Serializable);
        try
        {
            int holdId = req.HoldId;
            var old = (await QueryTx(conn, tx, "SELECT TOP 1 * FROM dbo.QRCart WHERE CartID=@id AND DeskID=@d AND HoldID=@h", p => { p.AddWithValue("@id", req.CartId); p.AddWithValue("@d", req.DeskId); p.AddWithValue("@h", holdId); })).FirstOrDefault()
                ?? throw new InvalidOperationException("购物车明细不存在。");
            if (req.Qty <= 0)
            {
                await ExecuteTx(conn, tx, "DELETE FROM dbo.QRCart WHERE (CartID=@id OR ComboParentCartID=@id) AND DeskID=@d AND HoldID=@h", p => { p.AddWithValue("@id", req.CartId); p.AddWithValue("@d", req.DeskId); p.AddWithValue("@h", holdId); });
            }
            else
            {
                // Totals are recomputed from the stored UnitPrice, TaxRate and DiscountRate, so
                // the price captured at insert time is kept. The tax-inclusive split is the same
                // as in AddQrCartItemsAsync.
                var unit = D(old["UnitPrice"]); var taxRate = D(old["TaxRate"]); var discount = D(old["DiscountRate"]);
                var gross = R2(unit * req.Qty); var disc = R2(gross * discount / 100m); var pay = R2(gross - disc);
                var sub = taxRate == 0 ? pay : R2(pay / (1 + taxRate / 100m)); var tax = R2(pay - sub);
                // After this update, the combo's child lines are set to the same Qty, not scaled,
                // and their totals are computed in SQL without DiscountRate. For example,
                // UnitPrice 5, Qty 3 and TaxRate 10 give LineTotal 15.00, LineSubtotal
                // ROUND(15/1.1,2) = 13.64 and LineTax 1.36.
                await ExecuteTx(conn, tx, @"UPDATE dbo.QRCart SET Qty=@q, LineSubtotal=@sub, LineTax=@tax, LineTotal=@total, UpdateTime=GETDATE() WHERE CartID=@id AND DeskID=@d AND HoldID=@h", p => {
                    p.AddWithValue("@q", req.Qty); p.AddWithValue("@sub", sub); p.AddWithValue("@tax", tax); p.AddWithValue("@total", pay); p.AddWithValue("@id", req.CartId); p.AddWithValue("@d", req.DeskId); p.AddWithValue("@h", holdId);
                });
                // 同步更新套餐明细数量
                await ExecuteTx(conn, tx, @"UPDATE dbo.QRCart SET Qty=@q, LineSubtotal=ROUND(UnitPrice*@q/(1+TaxRate/100),2), LineTax=ROUND(UnitPrice*@q-ROUND(UnitPrice*@q/(1+TaxRate/100),2),2), LineTotal=ROUND(UnitPrice*@q,2), UpdateTime=GETDATE() WHERE ComboParentCartID=@id AND DeskID=@d AND HoldID=@h", p => { p.AddWithValue("@q", req.Qty); p.AddWithValue("@id", req.CartId); p.AddWithValue("@d", req.DeskId); p.AddWithValue("@h", holdId); });
            }
            // The version bump and the summary run after either branch, inside the same
            // transaction.
            await BumpQrCartVersionTx(conn, tx, req.DeskId);
            var (version, itemCount, totalQty, totalAmount) = await QrCartSummaryTx(conn, tx, req.DeskId, holdId);
            await tx.CommitAsync();
            return new { version, itemCount, totalQty, totalAmount };
        }
        catch { await tx.RollbackAsync(); throw; }
    }

    /// <summary>
    /// Sets or clears a line's remark: the text is trimmed, and blank input stores NULL.
    /// </summary>
    public async Task<object> UpdateQrCartRemarkAsync(QrCartUpdateRemarkRequest req)
    {
        await EnsureQrSchemaAsync();
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(IsolationLevel.Serializable);
        try
        {
            int holdId = req.HoldId;
            var affected = await ExecuteTx(conn, tx, "UPDATE dbo.QRCart SET ItemRemark=@r, UpdateTime=GETDATE() WHERE CartID=@id AND DeskID=@d AND HoldID=@h", p =>
            {
                p.Add("@r", SqlDbType.NVarChar, 500).Value = string.IsNullOrWhiteSpace(req.ItemRemark) ? DBNull.Value : req.ItemRemark.Trim();
                p.AddWithValue("@id", req.CartId);
                p.AddWithValue("@d", req.DeskId);
                p.AddWithValue("@h", holdId);
            });
            // Zero affected rows means no line matched the desk, hold and CartID. The throw then
            // rolls back before the version is bumped.
            if (affected <= 0) throw new InvalidOperationException("购物车明细不存在。");
            await BumpQrCartVersionTx(conn, tx, req.DeskId);
            var (version, itemCount, totalQty, totalAmount) = await QrCartSummaryTx(conn, tx, req.DeskId, holdId);
            await tx.CommitAsync();
            return new { version, itemCount, totalQty, totalAmount };
        }
        catch { await tx.RollbackAsync(); throw; }
    }

    /// <summary>
    /// Deletes a line and its combo children. There is no existence check, so an unknown CartID
    /// deletes nothing but still bumps the version.
    /// </summary>
    public async Task<object> DeleteQrCartLineAsync(QrCartDeleteRequest req)
    {
        await EnsureQrSchemaAsync();
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(IsolationLevel.Serializable);
        try
        {
            int holdId = req.HoldId;
            await ExecuteTx(conn, tx, "DELETE FROM dbo.QRCart WHERE (CartID=@id OR ComboParentCartID=@id) AND DeskID=@d AND HoldID=@h", p => { p.AddWithValue("@id", req.CartId); p.AddWithValue("@d", req.DeskId); p.AddWithValue("@h", holdId); });
            await BumpQrCartVersionTx(conn, tx, req.DeskId);
            var (version, itemCount, totalQty, totalAmount) = await QrCartSummaryTx(conn, tx, req.DeskId, holdId);
            await tx.CommitAsync();
            return new { version, itemCount, totalQty, totalAmount };
        }
        catch { await tx.RollbackAsync(); throw; }
    }

    public async Task<object> ClearQrCartAsync(int deskId)
    {
        await EnsureQrSchemaAsync();
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(IsolationLevel.Serializable);
        try
        {
            // The DELETE filters on DeskID only, so every hold of the desk is emptied.
            await ExecuteTx(conn, tx, "DELETE FROM dbo.QRCart WHERE DeskID=@d", p => p.AddWithValue("@d", deskId));
            await BumpQrCartVersionTx(conn, tx, deskId);
            await tx.CommitAsync();
            // All four fields are reported as zero, including version, without reading back the
            // value just bumped.
            return new { version = 0, itemCount = 0, totalQty = 0m, totalAmount = 0m };
        }
        catch { await tx.RollbackAsync(); throw; }
    }
}
