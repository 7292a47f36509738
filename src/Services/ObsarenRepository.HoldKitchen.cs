/*
 * Keeps a desk's open hold and its lines up to date, always inside a connection and transaction
 * that the caller supplies. EnsureHoldForDeskInternal finds or creates the open HoldHeader and
 * points DeskTable at it. InsertPendingHoldDetail adds priced lines, and RefreshTotals adds them
 * up again into the header. QueueKitchenPrintTasks takes printed lines that are not yet queued,
 * flags them, and writes one JSON job per print group into Printtask. SyncDesk, TouchDesk and
 * SyncDeskByKitchenState copy hold state back onto the desk. The schema helpers add any missing
 * columns before the queries that need them, and no method here commits or rolls back.
 */
using Microsoft.Data.SqlClient;
using QRmenuService.Models;
using System.Data;
using System.Data.Common;
using System.Text.Json;

namespace QRmenuService.Services;

public partial class ObsarenRepository
{
    /// <summary>
    /// Returns the desk's open hold (Status 0 or NULL), and picks the highest HoldID when there are
    /// several. If none exists, it creates one from the desk's own row. On the reuse path the hold
    /// is also reassigned to userId, and the desk row is refreshed to point at it.
    /// </summary>
    public async Task<int> EnsureHoldForDeskInternal(SqlConnection conn, SqlTransaction tx, int deskId, int userId)
    {
        var rows = await QueryTx(conn, tx, "SELECT TOP 1 h.HoldID, h.HoldNo FROM HoldHeader h WHERE h.DeskID=@d AND ISNULL(h.Status,0)=0 ORDER BY h.HoldID DESC", p => p.AddWithValue("@d", deskId));
        var existing = rows.FirstOrDefault();
        if (existing != null)
        {
            int holdId = I(existing["HoldID"]);
            var existingHoldNo = S(existing["HoldNo"]);
            // A desk already at Status 2 keeps it, and any other value becomes 1; OpenTime is
            // written only when it is still empty.
            await ExecuteTx(conn, tx, "UPDATE DeskTable SET CurrentHoldID=@h, CurrentHoldNo=@no, Status=CASE WHEN ISNULL(Status,0)=2 THEN 2 ELSE 1 END, OpenTime=ISNULL(OpenTime,GETDATE()), UpdateTime=GETDATE() WHERE DeskID=@d", p => { p.AddWithValue("@h", holdId); p.AddWithValue("@no", existingHoldNo); p.AddWithValue("@d", deskId); });
            await ExecuteTx(conn, tx, "UPDATE HoldHeader SET UserID=@u, DeskID=@d, OpenTime=ISNULL(OpenTime,GETDATE()), LastAddTime=GETDATE() WHERE HoldID=@h", p => { p.AddWithValue("@u", userId); p.AddWithValue("@d", deskId); p.AddWithValue("@h", holdId); });
            return holdId;
        }

        var deskRows = await QueryTx(conn, tx, "SELECT DeskNo, ZonaID, ZonaName, GuestCount, OpenTime FROM DeskTable WHERE DeskID=@d", p => p.AddWithValue("@d", deskId));
        // An unknown desk throws before anything is inserted, so the caller can roll back with
        // nothing half-written.
        var desk = deskRows.FirstOrDefault() ?? throw new InvalidOperationException("找不到桌台。");
        // Hold number is "H" followed by local time from year down to milliseconds as 17 digits.
        var holdNo = "H" + DateTime.Now.ToString("yyyyMMddHHmmssfff");
        await ExecuteTx(conn, tx, @"INSERT INTO HoldHeader(HoldNo, StoreID, UserID, HoldDateTime, Subtotal, DiscountRate, DiscountAmount, TaxTotal, GrandTotal, Status, Remark, ClientID, DeskID, DeskName, ZonaID, ZonaName, GuestCount, OpenTime, LastAddTime, OrderStatus)
VALUES(@no, NULL, @u, GETDATE(), 0, 0, 0, 0, 0, 0, NULL, NULL, @d, @dn, @zid, @zn, @g, @ot, GETDATE(), 0)", p =>
        {
            p.AddWithValue("@no", holdNo); p.AddWithValue("@u", userId); p.AddWithValue("@d", deskId);
            // ZonaID is typed as Int explicitly so that a null from the desk row goes in as
            // DBNull.
            p.AddWithValue("@dn", S(desk["DeskNo"])); p.Add("@zid", SqlDbType.Int).Value = desk["ZonaID"] ?? DBNull.Value;
            p.AddWithValue("@zn", S(desk["ZonaName"])); p.AddWithValue("@g", I(desk["GuestCount"])); p.AddWithValue("@ot", desk["OpenTime"] ?? DateTime.Now);
        });
        // The new ID is read back by HoldNo and DeskID, highest first; a missing row throws
        // instead of returning 0.
        var idObj = await ScalarTx(conn, tx, "SELECT TOP 1 HoldID FROM HoldHeader WHERE HoldNo=@no AND DeskID=@d ORDER BY HoldID DESC", p => { p.AddWithValue("@no", holdNo); p.AddWithValue("@d", deskId); }) ?? throw new InvalidOperationException("INSERT 后没有查到 HoldID。");
        var newHoldId = Convert.ToInt32(idObj);
        // A freshly created hold always sets the desk to Status 1, unlike the reuse path.
        await ExecuteTx(conn, tx, "UPDATE DeskTable SET CurrentHoldID=@h, CurrentHoldNo=@no, Status=1, OpenTime=ISNULL(OpenTime,GETDATE()), UpdateTime=GETDATE() WHERE DeskID=@d", p => { p.AddWithValue("@h", newHoldId); p.AddWithValue("@no", holdNo); p.AddWithValue("@d", deskId); });
        return newHoldId;
    }

    /// <summary>
    /// Appends one line to the hold and returns the largest HoldDetailID of that hold, which is
    /// taken to be the new row. Each combo flag decides whether its column and parameter are
    /// written at all.
    /// </summary>
    private async Task<int> InsertPendingHoldDetail(SqlConnection conn, SqlTransaction tx, int holdId, string? userName, PendingItemDto item, int comboParentDetailId, bool hasComboMain, bool hasComboParent, bool hasComboGroup, bool hasComboExtra)
    {
        // Next OrderNo is the current maximum plus one, so the first line of a hold gets 1.
        var nextNo = Convert.ToInt32(await ScalarTx(conn, tx, "SELECT ISNULL(MAX(OrderNo),0)+1 FROM HoldDetail WHERE HoldID=@h", p => p.AddWithValue("@h", holdId)) ?? 1);
        var unit = R2(item.UnitPrice + item.CondimentAmount);
        var total = R2(unit * item.Qty);
        // The tax is treated as included in the price. For example, UnitPrice 10.00 plus
        // condiments 1.00 gives a unit of 11.00, and Qty 2 gives a total of 22.00. With Tax 10,
        // the subtotal is 22.00/1.10 = 20.00 and the tax is 2.00. Tax 0 skips the division.
        var subtotal = item.Tax == 0 ? total : R2(total / (1 + item.Tax / 100m));
        var tax = R2(total - subtotal);
        var cols = new List<string>();
        var values = new List<string>();
        if (hasComboMain) { cols.Add("IsComboMain"); values.Add("@cm"); }
        if (hasComboParent) { cols.Add("ComboParentDetailID"); values.Add("@cp"); }
        if (hasComboGroup) { cols.Add("ComboGroupName"); values.Add("@cg"); }
        if (hasComboExtra) { cols.Add("ComboExtraPrice"); values.Add("@ce"); }
        // Columns and parameter names are added pairwise in the same order, so the column list and
        // the VALUES list stay aligned; the leading comma appears only when at least one was
        // added.
        var extraCols = cols.Count == 0 ? "" : "," + string.Join(",", cols);
        var extraVals = values.Count == 0 ? "" : "," + string.Join(",", values);
        // New lines start with isprint, KitchenTaskCreated, IsSentToKitchen and IsPrepared all at
        // 0, so they count as pending until something marks them printed. The condiment text goes
        // into both ItemRemark and CondimentText.
        await ExecuteTx(conn, tx, $@"INSERT INTO HoldDetail(HoldID, OrderNo, ProductID, ProductName, ProductName2, Qty, UnitPrice, DiscountRate, TaxRate, LineSubtotal, LineTax, LineTotal, IsSentToKitchen, IsPrepared, ItemRemark, isprint, KitchenTaskCreated, ordertime, printer, camarero, ReturnTime, ReqRate, LineaReq, CostPrice, CondimentText{extraCols})
VALUES(@h,@no,@pid,@pn,@pn2,@qty,@up,0,@taxrate,@sub,@ltax,@total,0,0,@remark,0,0,NULL,@printer,@user,NULL,0,0,0,@cond{extraVals})", p =>
        {
            p.AddWithValue("@h", holdId); p.AddWithValue("@no", nextNo); p.AddWithValue("@pid", item.ProductId); p.AddWithValue("@pn", item.ProductName ?? "");
            p.AddWithValue("@pn2", string.IsNullOrWhiteSpace(item.ProductName2) ? DBNull.Value : item.ProductName2);
            p.AddWithValue("@qty", item.Qty); p.AddWithValue("@up", unit); p.AddWithValue("@taxrate", item.Tax); p.AddWithValue("@sub", subtotal); p.AddWithValue("@ltax", tax); p.AddWithValue("@total", total);
            p.AddWithValue("@remark", string.IsNullOrWhiteSpace(item.CondimentText) ? DBNull.Value : item.CondimentText);
            p.AddWithValue("@printer", item.Printer ?? ""); p.AddWithValue("@user", userName ?? "");
            p.AddWithValue("@cond", string.IsNullOrWhiteSpace(item.CondimentText) ? DBNull.Value : item.CondimentText);
            // Only an explicit false writes 0; any other value writes 1.
            if (hasComboMain) p.AddWithValue("@cm", item.IsComboMain == false ? 0 : 1);
            // A parent ID of zero or less is stored as NULL.
            if (hasComboParent) p.Add("@cp", SqlDbType.Int).Value = comboParentDetailId > 0 ? comboParentDetailId : DBNull.Value;
            if (hasComboGroup) p.AddWithValue("@cg", string.IsNullOrWhiteSpace(item.ComboGroupName) ? DBNull.Value : item.ComboGroupName);
            if (hasComboExtra) p.AddWithValue("@ce", item.ComboExtraPrice);
        });
        var idObj = await ScalarTx(conn, tx, "SELECT ISNULL(MAX(HoldDetailID),0) FROM HoldDetail WHERE HoldID=@h", p => p.AddWithValue("@h", holdId));
        return Convert.ToInt32(idObj ?? 0);
    }

    /// <summary>
    /// Header totals become the sums of lines that are not returned. OUTER APPLY with ISNULL turns
    /// a hold with no remaining lines into zeros instead of NULLs, and LastAddTime is bumped too.
    /// </summary>
    private async Task RefreshTotals(SqlConnection conn, SqlTransaction tx, int holdId)
    {
        await ExecuteTx(conn, tx, @"UPDATE H SET Subtotal=ISNULL(X.Subtotal,0), TaxTotal=ISNULL(X.TaxTotal,0), GrandTotal=ISNULL(X.GrandTotal,0), LastAddTime=GETDATE() FROM HoldHeader H OUTER APPLY (SELECT SUM(ISNULL(LineSubtotal,0)) AS Subtotal, SUM(ISNULL(LineTax,0)) AS TaxTotal, SUM(ISNULL(LineTotal,0)) AS GrandTotal FROM HoldDetail WHERE HoldID=H.HoldID AND ReturnTime IS NULL) X WHERE H.HoldID=@h", p => p.AddWithValue("@h", holdId));
    }

    /// <summary>
    /// Copies the status and the hold's ID, number and OpenTime onto the desk found through the
    /// hold's DeskID. A hold without a matching desk updates nothing.
    /// </summary>
    private async Task SyncDesk(SqlConnection conn, SqlTransaction tx, int holdId, int status)
    {
        await ExecuteTx(conn, tx, "UPDATE d SET d.Status=@s, d.CurrentHoldID=h.HoldID, d.CurrentHoldNo=h.HoldNo, d.OpenTime=ISNULL(d.OpenTime,h.OpenTime), d.UpdateTime=GETDATE() FROM DeskTable d INNER JOIN HoldHeader h ON h.DeskID=d.DeskID WHERE h.HoldID=@h", p => { p.AddWithValue("@s", status); p.AddWithValue("@h", holdId); });
    }

    /// <summary>
    /// Same join as SyncDesk, but leaves the desk's Status untouched.
    /// </summary>
    private async Task TouchDesk(SqlConnection conn, SqlTransaction tx, int holdId)
    {
        await ExecuteTx(conn, tx, "UPDATE d SET d.UpdateTime=GETDATE(), d.OpenTime=ISNULL(d.OpenTime,h.OpenTime), d.CurrentHoldID=h.HoldID, d.CurrentHoldNo=h.HoldNo FROM DeskTable d INNER JOIN HoldHeader h ON h.DeskID=d.DeskID WHERE h.HoldID=@h", p => p.AddWithValue("@h", holdId));
    }

    /// <summary>
    /// Turns printed but unqueued lines of one hold into kitchen print jobs, one Printtask row per
    /// print group.
    /// </summary>
    private async Task QueueKitchenPrintTasks(SqlConnection conn, SqlTransaction tx, int holdId, string? userName)
    {
        // Both schema checks come first because the query below filters on KitchenTaskCreated and
        // reads printer settings.
        await EnsureKitchenTaskCreatedColumnTx(conn, tx);
        await EnsurePrintGroupPrinterColumnsTx(conn, tx);

        // UPDLOCK with HOLDLOCK keeps the chosen detail rows locked until the transaction ends, so
        // a second call for the same hold waits instead of picking the same lines. A line
        // qualifies only if isprint is 1, it is not yet queued, not returned, has a positive
        // ProductID, and its printer text parses to a positive int.
        var rows = await QueryTx(conn, tx, @"
SELECT D.HoldDetailID,
       D.ProductID,
       D.OrderNo,
       ISNULL(D.ProductName,'') AS ProductName,
       ISNULL(D.Qty,0) AS Qty,
       TRY_CONVERT(int,D.printer) AS PrintGroupID,
       ISNULL(PG.GroupName,'') AS GroupName,
       D.ordertime,
       ISNULL(A.UserCode,'') AS UserCode,
       ISNULL(D.ProductName2,'') AS ProductName2,
       ISNULL(D.ItemRemark,'') AS ItemRemark,
       ISNULL(D.CondimentText,'') AS CondimentText,
       ISNULL(H.DeskName,'') AS DeskName,
       ISNULL(H.ZonaName,'') AS ZonaName
FROM HoldDetail D WITH (UPDLOCK, HOLDLOCK)
INNER JOIN HoldHeader H ON H.HoldID=D.HoldID
LEFT JOIN Articulo A ON A.ProductID=D.ProductID
LEFT JOIN PrintGroup PG ON PG.PrintGroupID=TRY_CONVERT(int,D.printer)
WHERE D.HoldID=@h
  AND ISNULL(D.isprint,0)=1
  AND ISNULL(D.KitchenTaskCreated,0)=0
  AND D.ReturnTime IS NULL
  AND ISNULL(D.ProductID,0)>0
  AND ISNULL(TRY_CONVERT(int,D.printer),0)>0
ORDER BY D.OrderNo,D.HoldDetailID", p => p.AddWithValue("@h", holdId));

        // Nothing qualifies, so no lines are flagged and no jobs are written.
        if (rows.Count == 0) return;

        var doneIds = rows
            .Select(r => I(r["HoldDetailID"]))
            .Where(x => x > 0)
            .Distinct()
            .ToList();

        // Lines are flagged before the jobs are inserted, in the same transaction, so a later
        // failure rolled back by the caller also undoes the flags. The ISNULL guard makes a
        // repeated update a no-op.
        foreach (var id in doneIds)
        {
            await ExecuteTx(conn, tx,
                "UPDATE HoldDetail SET KitchenTaskCreated=1 WHERE HoldDetailID=@id AND ISNULL(KitchenTaskCreated,0)=0",
                p => p.AddWithValue("@id", id));
        }

        // Printer rows are loaded once per distinct group, and only when the PrintGroupPrinter
        // table exists; otherwise every job carries an empty printer list.
        var groupIds = rows.Select(r => I(r["PrintGroupID"])).Where(x => x > 0).Distinct().OrderBy(x => x).ToList();
        var printersByGroup = new Dictionary<int, List<object>>();
        if (groupIds.Count > 0 && await TableExistsTx(conn, tx, "PrintGroupPrinter"))
        {
            foreach (var groupId in groupIds)
            {
                var printerRowsForGroup = await QueryTx(conn, tx, "SELECT ID, PrintGroupID, ISNULL(PrinterName,'') AS PrinterName, ISNULL(Copies,1) AS Copies, ISNULL(PaperType,80) AS PaperType, ISNULL(PrintMode,1) AS PrintMode FROM PrintGroupPrinter WHERE PrintGroupID=@g AND ISNULL(PrinterName,'')<>'' ORDER BY ID", p => p.AddWithValue("@g", groupId));
                // Copies is raised to at least 1, and paper type and mode pass through the same
                // normalisers as the stored values.
                printersByGroup[groupId] = printerRowsForGroup.Select<Dictionary<string, object?>, dynamic>(r => new
                {
                    ID = I(r["ID"]),
                    PrinterName = S(r["PrinterName"]),
                    Copies = Math.Max(1, I(r["Copies"])),
                    PaperType = NormalizePaperType(I(r["PaperType"])),
                    PrintMode = NormalizePrintMode(I(r["PrintMode"]))
                }).ToList();
            }
        }

        // All jobs from one call share a single timestamp string.
        var batchOrderTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        // Groups are emitted in ascending PrintGroupID, and lines inside a group keep the query's
        // OrderNo order.
        foreach (var group in rows.GroupBy(r => I(r["PrintGroupID"])).OrderBy(g => g.Key))
        {
            var first = group.First();
            var printGroupId = I(first["PrintGroupID"]);
            // The remark prefers CondimentText and falls back to ItemRemark when that is blank.
            var items = group.Select(r => new
            {
                id = I(r["HoldDetailID"]),
                orderNo = I(r["OrderNo"]),
                productId = I(r["ProductID"]),
                qty = D(r["Qty"]),
                userCode = S(r["UserCode"]),
                productName = S(r["ProductName"]),
                productName2 = S(r["ProductName2"]),
                remark = string.IsNullOrWhiteSpace(S(r["CondimentText"])) ? S(r["ItemRemark"]) : S(r["CondimentText"])
            }).ToList();

            // A group with no configured printers still gets a job, with an empty printers array.
            if (!printersByGroup.TryGetValue(printGroupId, out var printers)) printers = new List<object>();
            // A blank userName is replaced by a fixed fallback name.
            var json = JsonSerializer.Serialize(new
            {
                printType = "kitchen",
                orderType = "hold",
                orderId = holdId,
                itemId = 0,
                printGroupId = printGroupId,
                printGroupName = S(first["GroupName"]),
                printers,
                userName = string.IsNullOrWhiteSpace(userName) ? "管理员" : userName,
                deskName = S(first["DeskName"]),
                zonaName = S(first["ZonaName"]),
                orderTime = batchOrderTime,
                items
            });
            await ExecuteTx(conn, tx, "INSERT INTO dbo.Printtask (Data, [Time]) VALUES (@Data, GETDATE())", p => p.AddWithValue("@Data", json));
        }
    }

    /// <summary>
    /// Adds KitchenTaskCreated with default 0. Right after adding it, every line already marked
    /// isprint is set to 1, so lines printed before the column existed are not queued again.
    /// </summary>
    private async Task EnsureKitchenTaskCreatedColumnTx(SqlConnection conn, SqlTransaction tx)
    {
        var exists = await ColumnExistsTx(conn, tx, "HoldDetail", "KitchenTaskCreated");
        if (!exists)
        {
            await ExecuteTx(conn, tx, @"
ALTER TABLE dbo.HoldDetail
ADD KitchenTaskCreated BIT NOT NULL
CONSTRAINT DF_HoldDetail_KitchenTaskCreated DEFAULT(0)");

            await ExecuteTx(conn, tx, @"
UPDATE dbo.HoldDetail
SET KitchenTaskCreated=1
WHERE ISNULL(isprint,0)=1");
        }
    }

    /// <summary>
    /// Counts lines that are not returned and not yet printed. Any such line sets the desk to
    /// Status 1; none, including a hold with no lines, sets it to 2.
    /// </summary>
    private async Task SyncDeskByKitchenState(SqlConnection conn, SqlTransaction tx, int holdId)
    {
        var pendingObj = await ScalarTx(conn, tx, @"
SELECT COUNT(1)
FROM HoldDetail
WHERE HoldID=@h
  AND ReturnTime IS NULL
  AND ISNULL(isprint,0)=0", p => p.AddWithValue("@h", holdId));
        var pending = Convert.ToInt32(pendingObj ?? 0);
        await SyncDesk(conn, tx, holdId, pending > 0 ? 1 : 2);
    }

    private static int NormalizePaperType(int value)
    {
        // Only 40, 80 and 210 are kept; anything else, such as 58 or 0, becomes 80.
        return value is 40 or 80 or 210 ? value : 80;
    }

    private static int NormalizePrintMode(int value)
    {
        // Only 2 is kept; every other value, such as 0 or 3, becomes 1.
        return value == 2 ? 2 : 1;
    }

    /// <summary>
    /// Returns at once when PrintGroupPrinter is missing. Otherwise it adds Copies, PaperType and
    /// PrintMode with defaults 1, 80 and 1, then rewrites stored values on every call so they match
    /// NormalizePaperType and NormalizePrintMode.
    /// </summary>
    private async Task EnsurePrintGroupPrinterColumnsTx(SqlConnection conn, SqlTransaction tx)
    {
        var exists = await TableExistsTx(conn, tx, "PrintGroupPrinter");
        if (!exists) return;

        var hasCopies = await ColumnExistsTx(conn, tx, "PrintGroupPrinter", "Copies");
        if (!hasCopies)
        {
            await ExecuteTx(conn, tx, "ALTER TABLE dbo.PrintGroupPrinter ADD Copies INT NOT NULL CONSTRAINT DF_PrintGroupPrinter_Copies DEFAULT(1)");
        }

        var hasPaperType = await ColumnExistsTx(conn, tx, "PrintGroupPrinter", "PaperType");
        if (!hasPaperType)
        {
            await ExecuteTx(conn, tx, "ALTER TABLE dbo.PrintGroupPrinter ADD PaperType INT NOT NULL CONSTRAINT DF_PrintGroupPrinter_PaperType DEFAULT(80)");
        }

        var hasMode = await ColumnExistsTx(conn, tx, "PrintGroupPrinter", "PrintMode");
        if (!hasMode)
        {
            await ExecuteTx(conn, tx, "ALTER TABLE dbo.PrintGroupPrinter ADD PrintMode INT NOT NULL CONSTRAINT DF_PrintGroupPrinter_PrintMode DEFAULT(1)");
        }

        // Copies of zero, negative or NULL become 1, matching the Math.Max(1, …) applied when
        // reading.
        await ExecuteTx(conn, tx, "UPDATE dbo.PrintGroupPrinter SET Copies=1 WHERE ISNULL(Copies,0)<=0");
        await ExecuteTx(conn, tx, "UPDATE dbo.PrintGroupPrinter SET PaperType=80 WHERE ISNULL(PaperType,0) NOT IN (40,80,210)");
        await ExecuteTx(conn, tx, "UPDATE dbo.PrintGroupPrinter SET PrintMode=1 WHERE ISNULL(PrintMode,0) NOT IN (1,2)");
    }
}
