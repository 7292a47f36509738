/*
 * Creates or upgrades the SQL Server tables, columns, indexes and trigger used by the QR cart and
 * the Domicilio delivery data, and every step checks first so it can run again without harm. The
 * two Tx helpers take an open connection and transaction and send every check and statement
 * through ColumnExistsTx and ExecuteTx on that transaction. EnsureQrSchemaAsync is the public
 * entry: it runs EnsureQrSchemaCoreAsync and then CleanupQrCartOncePerDayAsync under
 * _qrSchemaLock. It sets the _qrSchemaReady flag only after both succeed, so later calls return at
 * once.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace QRmenuService.Services;

public partial class ObsarenRepository
{
    /// <summary>
    /// Works in a fixed order: create dbo.QRCart if absent, require the CartID key, add each
    /// missing column one by one, then add any missing indexes; running it a second time changes
    /// nothing.
    /// </summary>
    private async Task EnsureQrCartSchemaTx(SqlConnection conn, SqlTransaction tx)
    {
        // OBJECT_ID with type 'U' matches only a user table, so an existing QRCart is never
        // recreated or dropped here; gaps in an existing table are filled by the column checks
        // below.
        await ExecuteTx(conn, tx, @"
IF OBJECT_ID('dbo.QRCart','U') IS NULL
BEGIN
    CREATE TABLE dbo.QRCart(
        CartID INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_QRCart PRIMARY KEY,
        DeskID INT NOT NULL,
        HoldID INT NOT NULL,
        OrderNo INT NOT NULL CONSTRAINT DF_QRCart_OrderNo DEFAULT(0),
        ProductID INT NOT NULL,
        ProductName NVARCHAR(200) NOT NULL CONSTRAINT DF_QRCart_ProductName DEFAULT(''),
        ProductName2 NVARCHAR(200) NULL,
        SplitNo INT NOT NULL CONSTRAINT DF_QRCart_SplitNo DEFAULT(1),
        Qty DECIMAL(18,3) NOT NULL CONSTRAINT DF_QRCart_Qty DEFAULT(1),
        UnitPrice DECIMAL(18,2) NOT NULL CONSTRAINT DF_QRCart_UnitPrice DEFAULT(0),
        DiscountRate DECIMAL(5,2) NOT NULL CONSTRAINT DF_QRCart_DiscountRate DEFAULT(0),
        TaxRate DECIMAL(5,2) NOT NULL CONSTRAINT DF_QRCart_TaxRate DEFAULT(0),
        LineSubtotal DECIMAL(18,2) NOT NULL CONSTRAINT DF_QRCart_LineSubtotal DEFAULT(0),
        LineTax DECIMAL(18,2) NOT NULL CONSTRAINT DF_QRCart_LineTax DEFAULT(0),
        LineTotal DECIMAL(18,2) NOT NULL CONSTRAINT DF_QRCart_LineTotal DEFAULT(0),
        IsSentToKitchen BIT NOT NULL CONSTRAINT DF_QRCart_IsSentToKitchen DEFAULT(0),
        IsPrepared BIT NOT NULL CONSTRAINT DF_QRCart_IsPrepared DEFAULT(0),
        ItemRemark NVARCHAR(500) NULL,
        isprint INT NOT NULL CONSTRAINT DF_QRCart_isprint DEFAULT(0),
        KitchenTaskCreated BIT NOT NULL CONSTRAINT DF_QRCart_KitchenTaskCreated DEFAULT(0),
        ordertime DATETIME NULL,
        printer NVARCHAR(100) NULL,
        camarero NVARCHAR(100) NULL,
        ReturnTime DATETIME NULL,
        ReqRate DECIMAL(18,4) NOT NULL CONSTRAINT DF_QRCart_ReqRate DEFAULT(0),
        LineaReq DECIMAL(18,2) NOT NULL CONSTRAINT DF_QRCart_LineaReq DEFAULT(0),
        CostPrice DECIMAL(18,4) NOT NULL CONSTRAINT DF_QRCart_CostPrice DEFAULT(0),
        CondimentText NVARCHAR(500) NULL,
        IsComboMain BIT NOT NULL CONSTRAINT DF_QRCart_IsComboMain DEFAULT(0),
        ComboParentCartID INT NULL,
        ComboParentDetailID INT NULL,
        ComboGroupName NVARCHAR(100) NULL,
        ComboExtraPrice DECIMAL(18,2) NOT NULL CONSTRAINT DF_QRCart_ComboExtraPrice DEFAULT(0),
        CartGroupID NVARCHAR(50) NULL,
        LineType INT NOT NULL CONSTRAINT DF_QRCart_LineType DEFAULT(0),
        DisplayOrder INT NOT NULL CONSTRAINT DF_QRCart_DisplayOrder DEFAULT(0),
        ClientKey NVARCHAR(100) NULL,
        ComboJson NVARCHAR(MAX) NULL,
        CreateTime DATETIME NOT NULL CONSTRAINT DF_QRCart_CreateTime DEFAULT(GETDATE()),
        UpdateTime DATETIME NOT NULL CONSTRAINT DF_QRCart_UpdateTime DEFAULT(GETDATE())
    )
END", null);

        // A missing CartID cannot be repaired by adding columns, because the identity primary key
        // must exist from the start, so the upgrade stops with an exception that propagates to the
        // caller; the message says the table exists without its CartID key field and its old
        // structure must be checked.
        bool hasCartID = await ColumnExistsTx(conn, tx, "QRCart", "CartID");
        if (!hasCartID)
        {
            throw new InvalidOperationException("QRCart 表已存在，但缺少 CartID 主键字段，请先检查旧表结构。");
        }

        // SQL Server fills a NOT NULL column added with a DEFAULT into every existing row, so
        // these ALTERs work on a populated table. A table created above has no default on DeskID,
        // HoldID or ProductID, so inserts must supply them; an upgraded table defaults them to 0.
        await EnsureQrCartColumnTx(conn, tx, "DeskID", "INT NOT NULL CONSTRAINT DF_QRCart_DeskID DEFAULT(0)");
        await EnsureQrCartColumnTx(conn, tx, "HoldID", "INT NOT NULL CONSTRAINT DF_QRCart_HoldID DEFAULT(0)");
        await EnsureQrCartColumnTx(conn, tx, "OrderNo", "INT NOT NULL CONSTRAINT DF_QRCart_OrderNo2 DEFAULT(0)");
        await EnsureQrCartColumnTx(conn, tx, "ProductID", "INT NOT NULL CONSTRAINT DF_QRCart_ProductID DEFAULT(0)");
        await EnsureQrCartColumnTx(conn, tx, "ProductName", "NVARCHAR(200) NOT NULL CONSTRAINT DF_QRCart_ProductName2 DEFAULT('')");
        await EnsureQrCartColumnTx(conn, tx, "ProductName2", "NVARCHAR(200) NULL");
        await EnsureQrCartColumnTx(conn, tx, "SplitNo", "INT NOT NULL CONSTRAINT DF_QRCart_SplitNo2 DEFAULT(1)");
        await EnsureQrCartColumnTx(conn, tx, "Qty", "DECIMAL(18,3) NOT NULL CONSTRAINT DF_QRCart_Qty2 DEFAULT(1)");
        await EnsureQrCartColumnTx(conn, tx, "UnitPrice", "DECIMAL(18,2) NOT NULL CONSTRAINT DF_QRCart_UnitPrice2 DEFAULT(0)");
        await EnsureQrCartColumnTx(conn, tx, "DiscountRate", "DECIMAL(5,2) NOT NULL CONSTRAINT DF_QRCart_DiscountRate2 DEFAULT(0)");
        await EnsureQrCartColumnTx(conn, tx, "TaxRate", "DECIMAL(5,2) NOT NULL CONSTRAINT DF_QRCart_TaxRate2 DEFAULT(0)");
        await EnsureQrCartColumnTx(conn, tx, "LineSubtotal", "DECIMAL(18,2) NOT NULL CONSTRAINT DF_QRCart_LineSubtotal2 DEFAULT(0)");
        await EnsureQrCartColumnTx(conn, tx, "LineTax", "DECIMAL(18,2) NOT NULL CONSTRAINT DF_QRCart_LineTax2 DEFAULT(0)");
        await EnsureQrCartColumnTx(conn, tx, "LineTotal", "DECIMAL(18,2) NOT NULL CONSTRAINT DF_QRCart_LineTotal2 DEFAULT(0)");
        await EnsureQrCartColumnTx(conn, tx, "IsSentToKitchen", "BIT NOT NULL CONSTRAINT DF_QRCart_IsSentToKitchen2 DEFAULT(0)");
        await EnsureQrCartColumnTx(conn, tx, "IsPrepared", "BIT NOT NULL CONSTRAINT DF_QRCart_IsPrepared2 DEFAULT(0)");
        await EnsureQrCartColumnTx(conn, tx, "ItemRemark", "NVARCHAR(500) NULL");
        await EnsureQrCartColumnTx(conn, tx, "isprint", "INT NOT NULL CONSTRAINT DF_QRCart_isprint2 DEFAULT(0)");
        await EnsureQrCartColumnTx(conn, tx, "KitchenTaskCreated", "BIT NOT NULL CONSTRAINT DF_QRCart_KitchenTaskCreated2 DEFAULT(0)");
        await EnsureQrCartColumnTx(conn, tx, "ordertime", "DATETIME NULL");
        await EnsureQrCartColumnTx(conn, tx, "printer", "NVARCHAR(100) NULL");
        await EnsureQrCartColumnTx(conn, tx, "camarero", "NVARCHAR(100) NULL");
        await EnsureQrCartColumnTx(conn, tx, "ReturnTime", "DATETIME NULL");
        await EnsureQrCartColumnTx(conn, tx, "ReqRate", "DECIMAL(18,4) NOT NULL CONSTRAINT DF_QRCart_ReqRate2 DEFAULT(0)");
        await EnsureQrCartColumnTx(conn, tx, "LineaReq", "DECIMAL(18,2) NOT NULL CONSTRAINT DF_QRCart_LineaReq2 DEFAULT(0)");
        await EnsureQrCartColumnTx(conn, tx, "CostPrice", "DECIMAL(18,4) NOT NULL CONSTRAINT DF_QRCart_CostPrice2 DEFAULT(0)");
        await EnsureQrCartColumnTx(conn, tx, "CondimentText", "NVARCHAR(500) NULL");
        await EnsureQrCartColumnTx(conn, tx, "IsComboMain", "BIT NOT NULL CONSTRAINT DF_QRCart_IsComboMain2 DEFAULT(0)");
        await EnsureQrCartColumnTx(conn, tx, "ComboParentCartID", "INT NULL");
        await EnsureQrCartColumnTx(conn, tx, "ComboParentDetailID", "INT NULL");
        await EnsureQrCartColumnTx(conn, tx, "ComboGroupName", "NVARCHAR(100) NULL");
        await EnsureQrCartColumnTx(conn, tx, "ComboExtraPrice", "DECIMAL(18,2) NOT NULL CONSTRAINT DF_QRCart_ComboExtraPrice2 DEFAULT(0)");
        await EnsureQrCartColumnTx(conn, tx, "CartGroupID", "NVARCHAR(50) NULL");
        await EnsureQrCartColumnTx(conn, tx, "LineType", "INT NOT NULL CONSTRAINT DF_QRCart_LineType2 DEFAULT(0)");
        await EnsureQrCartColumnTx(conn, tx, "DisplayOrder", "INT NOT NULL CONSTRAINT DF_QRCart_DisplayOrder2 DEFAULT(0)");
        await EnsureQrCartColumnTx(conn, tx, "ClientKey", "NVARCHAR(100) NULL");
        await EnsureQrCartColumnTx(conn, tx, "ComboJson", "NVARCHAR(MAX) NULL");
        // Rows that exist when CreateTime or UpdateTime is added receive the time of the upgrade,
        // not their real creation or change time.
        await EnsureQrCartColumnTx(conn, tx, "CreateTime", "DATETIME NOT NULL CONSTRAINT DF_QRCart_CreateTime2 DEFAULT(GETDATE())");
        await EnsureQrCartColumnTx(conn, tx, "UpdateTime", "DATETIME NOT NULL CONSTRAINT DF_QRCart_UpdateTime2 DEFAULT(GETDATE())");

        // Each index is created only when no index of that name exists on dbo.QRCart; an existing
        // index with that name but other columns is left as it is.
        await ExecuteTx(conn, tx, @"
IF NOT EXISTS(SELECT 1 FROM sys.indexes WHERE name='IX_QRCart_Desk_Hold' AND object_id=OBJECT_ID('dbo.QRCart'))
    CREATE INDEX IX_QRCart_Desk_Hold ON dbo.QRCart(DeskID, HoldID);
IF NOT EXISTS(SELECT 1 FROM sys.indexes WHERE name='IX_QRCart_Cart_Desk_Hold' AND object_id=OBJECT_ID('dbo.QRCart'))
    CREATE INDEX IX_QRCart_Cart_Desk_Hold ON dbo.QRCart(CartID, DeskID, HoldID);
IF NOT EXISTS(SELECT 1 FROM sys.indexes WHERE name='IX_QRCart_UpdateTime' AND object_id=OBJECT_ID('dbo.QRCart'))
    CREATE INDEX IX_QRCart_UpdateTime ON dbo.QRCart(UpdateTime);", null);
    }

    /// <summary>
    /// A column that already exists is left alone even if its type or nullability differs from the
    /// definition. The column name and definition go straight into the ALTER text, so callers must
    /// pass fixed literals, as every call above does.
    /// </summary>
    private async Task EnsureQrCartColumnTx(SqlConnection conn, SqlTransaction tx, string column, string definition)
    {
        bool exists = await ColumnExistsTx(conn, tx, "QRCart", column);
        if (!exists)
        {
            await ExecuteTx(conn, tx, $"ALTER TABLE dbo.QRCart ADD {column} {definition}", null);
        }
    }

    /// <summary>
    /// Creates the customer, zone and address tables, adds later columns to them and to HoldHeader
    /// and SalesHeader, builds indexes, and installs a trigger that copies delivery fields from a
    /// hold to its sale.
    /// </summary>
    private async Task EnsureDomicilioSchemaTx(SqlConnection conn, SqlTransaction tx)
    {
        // None of the three tables declares a foreign key, so DomicilioAddress.CustomerID and
        // ZoneID are not checked against DomicilioCustomer or DomicilioAddressZone, and deleting a
        // customer or zone removes nothing else.
        await ExecuteTx(conn, tx, @"
IF OBJECT_ID('dbo.DomicilioCustomer','U') IS NULL
BEGIN
    CREATE TABLE dbo.DomicilioCustomer(
        CustomerID INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_DomicilioCustomer PRIMARY KEY,
        Phone NVARCHAR(30) NOT NULL,
        CustomerName NVARCHAR(100) NULL,
        Remark NVARCHAR(500) NULL,
        Enabled BIT NOT NULL CONSTRAINT DF_DomicilioCustomer_Enabled DEFAULT(1),
        CreateTime DATETIME NOT NULL CONSTRAINT DF_DomicilioCustomer_CreateTime DEFAULT(GETDATE()),
        UpdateTime DATETIME NULL
    )
END
IF OBJECT_ID('dbo.DomicilioAddressZone','U') IS NULL
BEGIN
    CREATE TABLE dbo.DomicilioAddressZone(
        ZoneID INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_DomicilioAddressZone PRIMARY KEY,
        ZoneName NVARCHAR(100) NOT NULL,
        PostCode NVARCHAR(20) NULL,
        Remark NVARCHAR(200) NULL,
        SortNo INT NOT NULL CONSTRAINT DF_DomicilioAddressZone_SortNo DEFAULT(0),
        IsActive BIT NOT NULL CONSTRAINT DF_DomicilioAddressZone_IsActive DEFAULT(1),
        CreateTime DATETIME NOT NULL CONSTRAINT DF_DomicilioAddressZone_CreateTime DEFAULT(GETDATE()),
        UpdateTime DATETIME NULL
    )
END
IF OBJECT_ID('dbo.DomicilioAddress','U') IS NULL
BEGIN
    CREATE TABLE dbo.DomicilioAddress(
        AddressID INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_DomicilioAddress PRIMARY KEY,
        CustomerID INT NOT NULL,
        AddressText NVARCHAR(300) NOT NULL,
        Remark NVARCHAR(500) NULL,
        IsDefault BIT NOT NULL CONSTRAINT DF_DomicilioAddress_IsDefault DEFAULT(0),
        Enabled BIT NOT NULL CONSTRAINT DF_DomicilioAddress_Enabled DEFAULT(1),
        CreateTime DATETIME NOT NULL CONSTRAINT DF_DomicilioAddress_CreateTime DEFAULT(GETDATE()),
        UpdateTime DATETIME NULL,
        ZoneID INT NULL,
        PostCode NVARCHAR(20) NULL,
        StreetName NVARCHAR(200) NULL,
        StreetNo NVARCHAR(100) NULL
    )
END", null);

        // Email and DeliveryFee are not in the CREATE statements above, so new and old tables
        // alike get them through this path; DeliveryFee uses a named default of 0 so existing
        // zones get a value.
        if (!await ColumnExistsTx(conn, tx, "DomicilioCustomer", "Email"))
            await ExecuteTx(conn, tx, "ALTER TABLE dbo.DomicilioCustomer ADD Email NVARCHAR(150) NULL", null);
        if (!await ColumnExistsTx(conn, tx, "DomicilioAddressZone", "DeliveryFee"))
            await ExecuteTx(conn, tx, "ALTER TABLE dbo.DomicilioAddressZone ADD DeliveryFee DECIMAL(18,2) NOT NULL CONSTRAINT DF_DomicilioAddressZone_DeliveryFee DEFAULT(0)", null);
        // HoldHeader and SalesHeader are not created here and must already exist. Both receive the
        // same eight Domicilio columns with the same types, so the trigger below can copy each
        // field without conversion.
        if (!await ColumnExistsTx(conn, tx, "HoldHeader", "DomicilioOrderNo"))
            await ExecuteTx(conn, tx, "ALTER TABLE dbo.HoldHeader ADD DomicilioOrderNo NVARCHAR(50) NULL", null);
        if (!await ColumnExistsTx(conn, tx, "HoldHeader", "DomicilioOrderType"))
            await ExecuteTx(conn, tx, "ALTER TABLE dbo.HoldHeader ADD DomicilioOrderType NVARCHAR(20) NULL", null);
        if (!await ColumnExistsTx(conn, tx, "HoldHeader", "DomicilioCustomerID"))
            await ExecuteTx(conn, tx, "ALTER TABLE dbo.HoldHeader ADD DomicilioCustomerID INT NULL", null);
        if (!await ColumnExistsTx(conn, tx, "HoldHeader", "DomicilioAddressID"))
            await ExecuteTx(conn, tx, "ALTER TABLE dbo.HoldHeader ADD DomicilioAddressID INT NULL", null);
        if (!await ColumnExistsTx(conn, tx, "HoldHeader", "DomicilioEmail"))
            await ExecuteTx(conn, tx, "ALTER TABLE dbo.HoldHeader ADD DomicilioEmail NVARCHAR(150) NULL", null);
        if (!await ColumnExistsTx(conn, tx, "HoldHeader", "DomicilioPhone"))
            await ExecuteTx(conn, tx, "ALTER TABLE dbo.HoldHeader ADD DomicilioPhone NVARCHAR(30) NULL", null);
        if (!await ColumnExistsTx(conn, tx, "HoldHeader", "DomicilioAddress"))
            await ExecuteTx(conn, tx, "ALTER TABLE dbo.HoldHeader ADD DomicilioAddress NVARCHAR(300) NULL", null);
        if (!await ColumnExistsTx(conn, tx, "HoldHeader", "DomicilioCustomerName"))
            await ExecuteTx(conn, tx, "ALTER TABLE dbo.HoldHeader ADD DomicilioCustomerName NVARCHAR(100) NULL", null);
        if (!await ColumnExistsTx(conn, tx, "SalesHeader", "DomicilioOrderNo"))
            await ExecuteTx(conn, tx, "ALTER TABLE dbo.SalesHeader ADD DomicilioOrderNo NVARCHAR(50) NULL", null);
        if (!await ColumnExistsTx(conn, tx, "SalesHeader", "DomicilioOrderType"))
            await ExecuteTx(conn, tx, "ALTER TABLE dbo.SalesHeader ADD DomicilioOrderType NVARCHAR(20) NULL", null);
        if (!await ColumnExistsTx(conn, tx, "SalesHeader", "DomicilioCustomerID"))
            await ExecuteTx(conn, tx, "ALTER TABLE dbo.SalesHeader ADD DomicilioCustomerID INT NULL", null);
        if (!await ColumnExistsTx(conn, tx, "SalesHeader", "DomicilioAddressID"))
            await ExecuteTx(conn, tx, "ALTER TABLE dbo.SalesHeader ADD DomicilioAddressID INT NULL", null);
        if (!await ColumnExistsTx(conn, tx, "SalesHeader", "DomicilioEmail"))
            await ExecuteTx(conn, tx, "ALTER TABLE dbo.SalesHeader ADD DomicilioEmail NVARCHAR(150) NULL", null);
        if (!await ColumnExistsTx(conn, tx, "SalesHeader", "DomicilioPhone"))
            await ExecuteTx(conn, tx, "ALTER TABLE dbo.SalesHeader ADD DomicilioPhone NVARCHAR(30) NULL", null);
        if (!await ColumnExistsTx(conn, tx, "SalesHeader", "DomicilioAddress"))
            await ExecuteTx(conn, tx, "ALTER TABLE dbo.SalesHeader ADD DomicilioAddress NVARCHAR(300) NULL", null);
        if (!await ColumnExistsTx(conn, tx, "SalesHeader", "DomicilioCustomerName"))
            await ExecuteTx(conn, tx, "ALTER TABLE dbo.SalesHeader ADD DomicilioCustomerName NVARCHAR(100) NULL", null);

        // The Email index is not unique. The unique filtered PostCode index is built only when no
        // non-empty PostCode appears on two active zones; for example, two active zones sharing
        // one code give a group with COUNT 2, the index is skipped with no error, and the next run
        // checks again.
        await ExecuteTx(conn, tx, @"
IF NOT EXISTS(SELECT 1 FROM sys.indexes WHERE name='IX_DomicilioCustomer_Email' AND object_id=OBJECT_ID('dbo.DomicilioCustomer'))
    CREATE INDEX IX_DomicilioCustomer_Email ON dbo.DomicilioCustomer(Email);
IF NOT EXISTS(SELECT 1 FROM sys.indexes WHERE name='UX_DomicilioAddressZone_PostCode_Active' AND object_id=OBJECT_ID('dbo.DomicilioAddressZone'))
BEGIN
    IF NOT EXISTS(SELECT PostCode FROM dbo.DomicilioAddressZone WHERE IsActive=1 AND ISNULL(PostCode,'')<>'' GROUP BY PostCode HAVING COUNT(1)>1)
        CREATE UNIQUE INDEX UX_DomicilioAddressZone_PostCode_Active ON dbo.DomicilioAddressZone(PostCode) WHERE IsActive=1 AND PostCode IS NOT NULL AND PostCode<>'';
END", null);

        // Errors raised while installing the trigger do not propagate: the empty catch ignores
        // them and the method returns normally.
        try
        {
            // The trigger joins HoldHeader on s.HoldID, so it is installed only when SalesHeader
            // has a HoldID column.
            if (await ColumnExistsTx(conn, tx, "SalesHeader", "HoldID"))
            {
                // CREATE TRIGGER must be the only statement in its batch, so EXEC runs it as a
                // batch of its own, with an empty body, only when the trigger is missing; the
                // ALTER that follows then sets the real body every time, so a changed body
                // replaces the old one on the next run.
                await ExecuteTx(conn, tx, "IF OBJECT_ID('dbo.trg_QRmenu_Domicilio_CopyToSales','TR') IS NULL EXEC('CREATE TRIGGER dbo.trg_QRmenu_Domicilio_CopyToSales ON dbo.SalesHeader AFTER INSERT, UPDATE AS BEGIN SET NOCOUNT ON; END')", null);
                // For each inserted or updated sale whose hold has a non-empty DomicilioOrderNo,
                // the trigger fills each blank delivery field from the hold. Text counts as blank
                // when NULL or empty, and the two IDs only when NULL. For example, a sale with
                // DomicilioPhone '' gets the hold's phone, while a sale that already has a phone
                // keeps its own. The trigger's UPDATE fires the trigger again only if
                // RECURSIVE_TRIGGERS is on for the database, and on that second pass nothing is
                // blank any more.
                await ExecuteTx(conn, tx, @"
ALTER TRIGGER dbo.trg_QRmenu_Domicilio_CopyToSales
ON dbo.SalesHeader
AFTER INSERT, UPDATE
AS
BEGIN
    SET NOCOUNT ON;
    UPDATE s
       SET DomicilioOrderNo = CASE WHEN ISNULL(s.DomicilioOrderNo,'')='' THEN h.DomicilioOrderNo ELSE s.DomicilioOrderNo END,
           DomicilioOrderType = CASE WHEN ISNULL(s.DomicilioOrderType,'')='' THEN h.DomicilioOrderType ELSE s.DomicilioOrderType END,
           DomicilioCustomerID = CASE WHEN s.DomicilioCustomerID IS NULL THEN h.DomicilioCustomerID ELSE s.DomicilioCustomerID END,
           DomicilioAddressID = CASE WHEN s.DomicilioAddressID IS NULL THEN h.DomicilioAddressID ELSE s.DomicilioAddressID END,
           DomicilioEmail = CASE WHEN ISNULL(s.DomicilioEmail,'')='' THEN h.DomicilioEmail ELSE s.DomicilioEmail END,
           DomicilioPhone = CASE WHEN ISNULL(s.DomicilioPhone,'')='' THEN h.DomicilioPhone ELSE s.DomicilioPhone END,
           DomicilioAddress = CASE WHEN ISNULL(s.DomicilioAddress,'')='' THEN h.DomicilioAddress ELSE s.DomicilioAddress END,
           DomicilioCustomerName = CASE WHEN ISNULL(s.DomicilioCustomerName,'')='' THEN h.DomicilioCustomerName ELSE s.DomicilioCustomerName END
    FROM dbo.SalesHeader s
    INNER JOIN inserted i ON i.SalesID=s.SalesID
    INNER JOIN dbo.HoldHeader h ON h.HoldID=s.HoldID
    WHERE ISNULL(h.DomicilioOrderNo,'')<>'';
END", null);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Double-checked locking: the first flag read skips the lock once setup is done, and the
    /// second read, under the lock, stops callers that queued behind the first one from repeating
    /// the work.
    /// </summary>
    public async Task EnsureQrSchemaAsync()
    {
        if (Volatile.Read(ref _qrSchemaReady) == 1) return;
        await _qrSchemaLock.WaitAsync();
        try
        {
            if (Volatile.Read(ref _qrSchemaReady) == 1) return;
            // If either step throws, the flag stays 0 and the finally block still releases the
            // lock, so the next call runs the whole sequence again.
            await EnsureQrSchemaCoreAsync();
            // Runs under the same lock and before the flag is set, so a failed cleanup also makes
            // later calls retry both steps.
            await CleanupQrCartOncePerDayAsync();
            // The flag is written last, and Volatile.Write makes it visible to the unlocked read
            // at the top, so no caller skips ahead while setup is still running.
            Volatile.Write(ref _qrSchemaReady, 1);
        }
        finally
        {
            // Also runs when the early return on the second check is taken, so the lock is never
            // left held.
            _qrSchemaLock.Release();
        }
    }
}
