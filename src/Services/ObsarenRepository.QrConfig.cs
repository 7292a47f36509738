/*
 * Stores the QR menu settings and desk QR data in SQL Server. EnsureQrSchemaCoreAsync creates or
 * extends the QRconfig table, adds QR columns to DeskTable and seeds row ID=1, all in one
 * transaction, so later reads can rely on that row and on every selected column. GetQrConfigAsync
 * and SaveQrConfigAsync read and overwrite only that single row. Both apply the same fallbacks
 * ('normal', 'es', '#d92323', 45, 20, 587), so a null column or a blank input comes back as a
 * usable value. QrDesksAsync builds the desk list from CloudUrl plus DeskTable, and
 * CleanupQrCartOncePerDayAsync empties QRCart at most once per local day, tracked by a marker file
 * beside the executable.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Data.SqlClient;
using QRmenuService.Models;
using QRCoder;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Drawing.Text;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;

namespace QRmenuService.Services;

public partial class ObsarenRepository
{
    // 补齐 QRconfig 缺失字段，避免老库升级后 SELECT 字段报错
    private async Task EnsureQrSchemaCoreAsync()
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // Table creation, column additions, the DeskTable changes, the helper schemas and the
        // seeding all share this transaction. SQL Server DDL is transactional, so a failure
        // partway through leaves the schema as it was instead of half upgraded.
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync();
        try
        {
            // Creates the table with its original column set only when it is absent. An existing
            // table is left alone here and brought up to date by the per-column checks that
            // follow.
            await ExecuteTx(conn, tx, @"
IF OBJECT_ID('dbo.QRconfig','U') IS NULL
BEGIN
    CREATE TABLE dbo.QRconfig(
        ID INT NOT NULL CONSTRAINT PK_QRconfig PRIMARY KEY,
        BgImage NVARCHAR(500) NULL,
        Carousel1 NVARCHAR(500) NULL,
        Carousel2 NVARCHAR(500) NULL,
        Carousel3 NVARCHAR(500) NULL,
        Carousel4 NVARCHAR(500) NULL,
        Carousel5 NVARCHAR(500) NULL,
        Carousel6 NVARCHAR(500) NULL,
        BgImageBase64 NVARCHAR(MAX) NULL,
        Carousel1Base64 NVARCHAR(MAX) NULL,
        Carousel2Base64 NVARCHAR(MAX) NULL,
        Carousel3Base64 NVARCHAR(MAX) NULL,
        Carousel4Base64 NVARCHAR(MAX) NULL,
        Carousel5Base64 NVARCHAR(MAX) NULL,
        Carousel6Base64 NVARCHAR(MAX) NULL,
        QrBgImageBase64 NVARCHAR(MAX) NULL,
        NoticeTitle NVARCHAR(200) NULL,
        NoticeText NVARCHAR(MAX) NULL,
        ShopIntro NVARCHAR(MAX) NULL,
        ReceiveEmail NVARCHAR(200) NULL,
        CloudUrl NVARCHAR(500) NULL,
        QrRemark NVARCHAR(500) NULL,
        MenuImageSize NVARCHAR(30) NULL,
        DefaultLang NVARCHAR(20) NULL,
        ThemeColor NVARCHAR(30) NULL,
        AllowOrder BIT NOT NULL CONSTRAINT DF_QRconfig_AllowOrder DEFAULT(1),
        AllowSelfOpenTable BIT NOT NULL CONSTRAINT DF_QRconfig_AllowSelfOpenTable DEFAULT(0),
        OpenTablePassword NVARCHAR(50) NULL,
        ShowZeroPrice BIT NOT NULL CONSTRAINT DF_QRconfig_ShowZeroPrice DEFAULT(1),
        ShowProductName2 BIT NOT NULL CONSTRAINT DF_QRconfig_ShowProductName2 DEFAULT(1),
        AutoSendKitchen BIT NOT NULL CONSTRAINT DF_QRconfig_AutoSendKitchen DEFAULT(0),
        ReceiveTimeJson NVARCHAR(MAX) NULL,
        CreateTime DATETIME NOT NULL CONSTRAINT DF_QRconfig_CreateTime DEFAULT(GETDATE()),
        UpdateTime DATETIME NULL
    )
END", null);

            // Each call adds one column only if it is missing, so the whole sequence can be run
            // repeatedly. On a table just created above, the calls for columns already in the
            // CREATE find them and do nothing. Only the Domicilio and Smtp columns are then added.
            await EnsureQrConfigColumnTx(conn, tx, "BgImage", "NVARCHAR(500) NULL");
            await EnsureQrConfigColumnTx(conn, tx, "Carousel1", "NVARCHAR(500) NULL");
            await EnsureQrConfigColumnTx(conn, tx, "Carousel2", "NVARCHAR(500) NULL");
            await EnsureQrConfigColumnTx(conn, tx, "Carousel3", "NVARCHAR(500) NULL");
            await EnsureQrConfigColumnTx(conn, tx, "Carousel4", "NVARCHAR(500) NULL");
            await EnsureQrConfigColumnTx(conn, tx, "Carousel5", "NVARCHAR(500) NULL");
            await EnsureQrConfigColumnTx(conn, tx, "Carousel6", "NVARCHAR(500) NULL");
            await EnsureQrConfigColumnTx(conn, tx, "BgImageBase64", "NVARCHAR(MAX) NULL");
            await EnsureQrConfigColumnTx(conn, tx, "Carousel1Base64", "NVARCHAR(MAX) NULL");
            await EnsureQrConfigColumnTx(conn, tx, "Carousel2Base64", "NVARCHAR(MAX) NULL");
            await EnsureQrConfigColumnTx(conn, tx, "Carousel3Base64", "NVARCHAR(MAX) NULL");
            await EnsureQrConfigColumnTx(conn, tx, "Carousel4Base64", "NVARCHAR(MAX) NULL");
            await EnsureQrConfigColumnTx(conn, tx, "Carousel5Base64", "NVARCHAR(MAX) NULL");
            await EnsureQrConfigColumnTx(conn, tx, "Carousel6Base64", "NVARCHAR(MAX) NULL");
            await EnsureQrConfigColumnTx(conn, tx, "QrBgImageBase64", "NVARCHAR(MAX) NULL");
            await EnsureQrConfigColumnTx(conn, tx, "NoticeTitle", "NVARCHAR(200) NULL");
            await EnsureQrConfigColumnTx(conn, tx, "NoticeText", "NVARCHAR(MAX) NULL");
            await EnsureQrConfigColumnTx(conn, tx, "ShopIntro", "NVARCHAR(MAX) NULL");
            await EnsureQrConfigColumnTx(conn, tx, "ReceiveEmail", "NVARCHAR(200) NULL");
            await EnsureQrConfigColumnTx(conn, tx, "CloudUrl", "NVARCHAR(500) NULL");
            await EnsureQrConfigColumnTx(conn, tx, "QrRemark", "NVARCHAR(500) NULL");
            await EnsureQrConfigColumnTx(conn, tx, "MenuImageSize", "NVARCHAR(30) NULL");
            await EnsureQrConfigColumnTx(conn, tx, "DefaultLang", "NVARCHAR(20) NULL");
            await EnsureQrConfigColumnTx(conn, tx, "ThemeColor", "NVARCHAR(30) NULL");
            // Default constraint names must be unique within the schema, and the CREATE TABLE
            // above already uses the plain names. These carry a '2' suffix so they can coexist
            // with them. A suffixed constraint is only created when the column was absent, that
            // is, on an older table.
            await EnsureQrConfigColumnTx(conn, tx, "AllowOrder", "BIT NOT NULL CONSTRAINT DF_QRconfig_AllowOrder2 DEFAULT(1)");
            await EnsureQrConfigColumnTx(conn, tx, "AllowSelfOpenTable", "BIT NOT NULL CONSTRAINT DF_QRconfig_AllowSelfOpenTable2 DEFAULT(0)");
            await EnsureQrConfigColumnTx(conn, tx, "OpenTablePassword", "NVARCHAR(50) NULL");
            await EnsureQrConfigColumnTx(conn, tx, "ShowZeroPrice", "BIT NOT NULL CONSTRAINT DF_QRconfig_ShowZeroPrice2 DEFAULT(1)");
            await EnsureQrConfigColumnTx(conn, tx, "ShowProductName2", "BIT NOT NULL CONSTRAINT DF_QRconfig_ShowProductName22 DEFAULT(1)");
            await EnsureQrConfigColumnTx(conn, tx, "AutoSendKitchen", "BIT NOT NULL CONSTRAINT DF_QRconfig_AutoSendKitchen2 DEFAULT(0)");
            await EnsureQrConfigColumnTx(conn, tx, "ReceiveTimeJson", "NVARCHAR(MAX) NULL");
            // A NOT NULL column added to a table that already has rows needs its DEFAULT, which
            // SQL Server uses to fill those rows. For example, an existing ID=1 row receives 45
            // here and 20 on the next line.
            await EnsureQrConfigColumnTx(conn, tx, "DomicilioDeliveryWaitMinutes", "INT NOT NULL CONSTRAINT DF_QRconfig_DomicilioDeliveryWaitMinutes DEFAULT(45)");
            await EnsureQrConfigColumnTx(conn, tx, "DomicilioPickupWaitMinutes", "INT NOT NULL CONSTRAINT DF_QRconfig_DomicilioPickupWaitMinutes DEFAULT(20)");
            await EnsureQrConfigColumnTx(conn, tx, "DomicilioOrderEnabled", "BIT NOT NULL CONSTRAINT DF_QRconfig_DomicilioOrderEnabled DEFAULT(1)");
            await EnsureQrConfigColumnTx(conn, tx, "SmtpHost", "NVARCHAR(200) NULL");
            await EnsureQrConfigColumnTx(conn, tx, "SmtpPort", "INT NOT NULL CONSTRAINT DF_QRconfig_SmtpPort DEFAULT(587)");
            await EnsureQrConfigColumnTx(conn, tx, "SmtpUser", "NVARCHAR(200) NULL");
            await EnsureQrConfigColumnTx(conn, tx, "SmtpPassword", "NVARCHAR(500) NULL");
            await EnsureQrConfigColumnTx(conn, tx, "SmtpFromName", "NVARCHAR(100) NULL");
            await EnsureQrConfigColumnTx(conn, tx, "SmtpEnableSsl", "BIT NOT NULL CONSTRAINT DF_QRconfig_SmtpEnableSsl DEFAULT(1)");
            await EnsureQrConfigColumnTx(conn, tx, "CreateTime", "DATETIME NOT NULL CONSTRAINT DF_QRconfig_CreateTime2 DEFAULT(GETDATE())");
            await EnsureQrConfigColumnTx(conn, tx, "UpdateTime", "DATETIME NULL");

            // Adds the desk QR link plus a per-desk cart version counter and its timestamp when
            // they are missing. Existing desks start at version 0 through the default, and the
            // daily cleanup increments the counter.
            var hasQrUrl = await ColumnExistsTx(conn, tx, "DeskTable", "QRurl");
            if (!hasQrUrl) await ExecuteTx(conn, tx, "ALTER TABLE dbo.DeskTable ADD QRurl NVARCHAR(1000) NULL", null);
            var hasCartVersion = await ColumnExistsTx(conn, tx, "DeskTable", "QRCartVersion");
            if (!hasCartVersion) await ExecuteTx(conn, tx, "ALTER TABLE dbo.DeskTable ADD QRCartVersion INT NOT NULL CONSTRAINT DF_DeskTable_QRCartVersion DEFAULT(0)", null);
            var hasCartUpdateTime = await ColumnExistsTx(conn, tx, "DeskTable", "QRCartUpdateTime");
            if (!hasCartUpdateTime) await ExecuteTx(conn, tx, "ALTER TABLE dbo.DeskTable ADD QRCartUpdateTime DATETIME NULL", null);

            // These helpers receive the same connection and transaction, so their changes commit
            // or roll back together with everything above.
            await EnsureDomicilioSchemaTx(conn, tx);
            await EnsureQrCartSchemaTx(conn, tx);

            // Seeds the single settings row that every read and update in this file targets.
            // Without it, SaveQrConfigAsync's UPDATE would match no rows. The seed leaves the
            // Domicilio and Smtp columns to their defaults, and its ReceiveTimeJson has
            // enabled=false with an empty list for each weekday.
            await ExecuteTx(conn, tx, @"
IF NOT EXISTS(SELECT 1 FROM dbo.QRconfig WHERE ID=1)
BEGIN
    INSERT INTO dbo.QRconfig(ID, BgImage, NoticeTitle, NoticeText, ShopIntro, CloudUrl, QrRemark, MenuImageSize, DefaultLang, ThemeColor, AllowOrder, AllowSelfOpenTable, OpenTablePassword, ShowZeroPrice, ShowProductName2, AutoSendKitchen, ReceiveTimeJson, CreateTime)
    VALUES(1, '', N'Bienvenido', N'', N'', '', N'', 'normal', 'es', '#d92323', 1, 0, '', 1, 1, 0, '{""enabled"":false,""days"":{""mon"":[],""tue"":[],""wed"":[],""thu"":[],""fri"":[],""sat"":[],""sun"":[]}}', GETDATE())
END", null);

            // Fills the QR background from the bundled image only where the stored value is still
            // null or empty, so a background the user saved is never replaced. If the image is
            // missing, the helper returns an empty string and the update is skipped.
            var bg64 = DefaultQrBgBase64();
            if (!string.IsNullOrWhiteSpace(bg64))
                await ExecuteTx(conn, tx, "UPDATE dbo.QRconfig SET QrBgImageBase64=@b WHERE ID=1 AND ISNULL(QrBgImageBase64,'')=''", p => p.AddWithValue("@b", bg64));

            await tx.CommitAsync();
        }
        catch
        {
            // Undoes every schema change from this run, then rethrows so the caller sees the
            // original failure.
            await tx.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// The date marker lives in Data/qr_cart_cleanup.date under the executable's directory and is
    /// created on first use. Every exception, from file access or SQL, is logged and swallowed, so
    /// callers never fail because of the cleanup.
    /// </summary>
    private async Task CleanupQrCartOncePerDayAsync()
    {
        // 同一台 QRmenu 服务程序每天只做一次临时购物车清理。
        try
        {
            // Falls back to the app base directory when ProcessPath is null or has no directory
            // part.
            var exeDir = Path.GetDirectoryName(Environment.ProcessPath ?? AppContext.BaseDirectory) ?? AppContext.BaseDirectory;
            var dataDir = Path.Combine(exeDir, "Data");
            Directory.CreateDirectory(dataDir);
            var markerFile = Path.Combine(dataDir, "qr_cart_cleanup.date");
            // The day is local time in yyyy-MM-dd form. The comparison below is an exact ordinal
            // match, so only a marker holding today's string skips the work. Any other content, an
            // empty file or a missing file lets the purge run.
            var today = DateTime.Now.ToString("yyyy-MM-dd");
            var last = File.Exists(markerFile) ? (await File.ReadAllTextAsync(markerFile)).Trim() : "";
            if (string.Equals(last, today, StringComparison.Ordinal)) return;

            await using var conn = _db.CreateConnection();
            await conn.OpenAsync();
            // Serializable isolation holds range locks until commit, so cart rows written
            // concurrently cannot land between the delete and the version bump.
            await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(IsolationLevel.Serializable);
            try
            {
                await ExecuteTx(conn, tx, "DELETE FROM dbo.QRCart", null);
                // Every desk's QRCartVersion is incremented, with null treated as 0 so it becomes
                // 1. Any version recorded before the purge therefore no longer matches the desk's
                // current one, and QRCartUpdateTime records when that happened.
                await ExecuteTx(conn, tx, @"UPDATE dbo.DeskTable
SET QRCartVersion=ISNULL(QRCartVersion,0)+1,
    QRCartUpdateTime=GETDATE()
WHERE EXISTS(SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA='dbo' AND TABLE_NAME='DeskTable' AND COLUMN_NAME='QRCartVersion')", null);

                await tx.CommitAsync();
                // The marker is written only after the commit, so a purge that did not commit is
                // attempted again on a later call.
                await File.WriteAllTextAsync(markerFile, today, Encoding.UTF8);
                AppLog.Write("QRCart daily cleanup done: " + today);
            }
            catch
            {
                await tx.RollbackAsync();
                throw;
            }
        }
        catch (Exception ex)
        {
            // No marker is written on this path, so the next call on the same day tries the purge
            // again.
            AppLog.Write(ex, "QRCart daily cleanup failed");
        }
    }

    /// <summary>
    /// Looks first under QRmenu/file beside the executable, then under the app base directory. It
    /// returns the PNG bytes as base64, or an empty string if neither file exists or reading
    /// throws.
    /// </summary>
    private static string DefaultQrBgBase64()
    {
        try
        {
            var exeDir = Path.GetDirectoryName(Environment.ProcessPath ?? AppContext.BaseDirectory) ?? AppContext.BaseDirectory;
            var file = Path.Combine(exeDir, "QRmenu", "file", "qr_bg.png");
            if (!File.Exists(file))
                file = Path.Combine(AppContext.BaseDirectory, "QRmenu", "file", "qr_bg.png");
            return File.Exists(file) ? Convert.ToBase64String(File.ReadAllBytes(file)) : "";
        }
        catch { return ""; }
    }

    /// <summary>
    /// Adds the column with the given definition text only when ColumnExistsTx reports it absent.
    /// Both col and definition are spliced directly into the SQL text, so they must be fixed
    /// strings like the ones passed in EnsureQrSchemaCoreAsync.
    /// </summary>
    private async Task EnsureQrConfigColumnTx(SqlConnection conn, SqlTransaction tx, string col, string definition)
    {
        var exists = await ColumnExistsTx(conn, tx, "QRconfig", col);
        if (!exists)
            await ExecuteTx(conn, tx, $"ALTER TABLE dbo.QRconfig ADD {col} {definition}", null);
    }

    /// <summary>
    /// Reads row ID=1 with every nullable column wrapped in ISNULL, so the mapping never sees
    /// DBNull. For example, a null ThemeColor comes back as '#d92323' and a null SmtpPort as 587.
    /// If the row is absent, a default-constructed QrConfigDto is returned instead of throwing.
    /// </summary>
    public async Task<QrConfigDto> GetQrConfigAsync()
    {
        await EnsureQrSchemaAsync();
        var rows = await _db.QueryAsync(@"
SELECT TOP 1 ID,
       ISNULL(BgImage,'') AS BgImage, ISNULL(Carousel1,'') AS Carousel1, ISNULL(Carousel2,'') AS Carousel2, ISNULL(Carousel3,'') AS Carousel3, ISNULL(Carousel4,'') AS Carousel4, ISNULL(Carousel5,'') AS Carousel5, ISNULL(Carousel6,'') AS Carousel6,
       ISNULL(BgImageBase64,'') AS BgImageBase64, ISNULL(Carousel1Base64,'') AS Carousel1Base64, ISNULL(Carousel2Base64,'') AS Carousel2Base64, ISNULL(Carousel3Base64,'') AS Carousel3Base64, ISNULL(Carousel4Base64,'') AS Carousel4Base64, ISNULL(Carousel5Base64,'') AS Carousel5Base64, ISNULL(Carousel6Base64,'') AS Carousel6Base64, ISNULL(QrBgImageBase64,'') AS QrBgImageBase64,
       ISNULL(NoticeTitle,'') AS NoticeTitle, ISNULL(NoticeText,'') AS NoticeText, ISNULL(ShopIntro,'') AS ShopIntro, ISNULL(ReceiveEmail,'') AS ReceiveEmail, ISNULL(CloudUrl,'') AS CloudUrl, ISNULL(QrRemark,'') AS QrRemark,
       ISNULL(MenuImageSize,'normal') AS MenuImageSize, ISNULL(DefaultLang,'es') AS DefaultLang, ISNULL(ThemeColor,'#d92323') AS ThemeColor,
       ISNULL(AllowOrder,1) AS AllowOrder, ISNULL(AllowSelfOpenTable,0) AS AllowSelfOpenTable, ISNULL(OpenTablePassword,'') AS OpenTablePassword, ISNULL(ShowZeroPrice,1) AS ShowZeroPrice, ISNULL(ShowProductName2,1) AS ShowProductName2, ISNULL(AutoSendKitchen,0) AS AutoSendKitchen, ISNULL(ReceiveTimeJson,'') AS ReceiveTimeJson,
       ISNULL(DomicilioDeliveryWaitMinutes,45) AS DomicilioDeliveryWaitMinutes, ISNULL(DomicilioPickupWaitMinutes,20) AS DomicilioPickupWaitMinutes, ISNULL(DomicilioOrderEnabled,1) AS DomicilioOrderEnabled,
       ISNULL(SmtpHost,'') AS SmtpHost, ISNULL(SmtpPort,587) AS SmtpPort, ISNULL(SmtpUser,'') AS SmtpUser, ISNULL(SmtpPassword,'') AS SmtpPassword, ISNULL(SmtpFromName,'') AS SmtpFromName, ISNULL(SmtpEnableSsl,1) AS SmtpEnableSsl
FROM dbo.QRconfig WHERE ID=1");
        var r = rows.FirstOrDefault();
        if (r is null)
            return new QrConfigDto();
        // Flags become true only when I(...) yields exactly 1. SmtpPassword is read through
        // DecryptQrSecret while SaveQrConfigAsync writes it through EncryptQrSecret, so the two
        // must stay paired whenever either changes.
        return new QrConfigDto
        {
            Id = I(r["ID"]),
            BgImage = S(r["BgImage"]),
            Carousel1 = S(r["Carousel1"]), Carousel2 = S(r["Carousel2"]), Carousel3 = S(r["Carousel3"]), Carousel4 = S(r["Carousel4"]), Carousel5 = S(r["Carousel5"]), Carousel6 = S(r["Carousel6"]),
            BgImageBase64 = S(r["BgImageBase64"]),
            Carousel1Base64 = S(r["Carousel1Base64"]), Carousel2Base64 = S(r["Carousel2Base64"]), Carousel3Base64 = S(r["Carousel3Base64"]), Carousel4Base64 = S(r["Carousel4Base64"]), Carousel5Base64 = S(r["Carousel5Base64"]), Carousel6Base64 = S(r["Carousel6Base64"]),
            QrBgImageBase64 = S(r["QrBgImageBase64"]),
            NoticeTitle = S(r["NoticeTitle"]),
            NoticeText = S(r["NoticeText"]),
            ShopIntro = S(r["ShopIntro"]),
            ReceiveEmail = S(r["ReceiveEmail"]),
            CloudUrl = S(r["CloudUrl"]),
            QrRemark = S(r["QrRemark"]),
            MenuImageSize = S(r["MenuImageSize"]),
            DefaultLang = S(r["DefaultLang"]),
            ThemeColor = S(r["ThemeColor"]),
            AllowOrder = I(r["AllowOrder"]) == 1,
            AllowSelfOpenTable = I(r["AllowSelfOpenTable"]) == 1,
            OpenTablePassword = S(r["OpenTablePassword"]),
            ShowZeroPrice = I(r["ShowZeroPrice"]) == 1,
            ShowProductName2 = I(r["ShowProductName2"]) == 1,
            AutoSendKitchen = I(r["AutoSendKitchen"]) == 1,
            ReceiveTimeJson = S(r["ReceiveTimeJson"]),
            DomicilioDeliveryWaitMinutes = I(r["DomicilioDeliveryWaitMinutes"]),
            DomicilioPickupWaitMinutes = I(r["DomicilioPickupWaitMinutes"]),
            DomicilioOrderEnabled = I(r["DomicilioOrderEnabled"]) == 1,
            SmtpHost = S(r["SmtpHost"]), SmtpPort = I(r["SmtpPort"]), SmtpUser = S(r["SmtpUser"]), SmtpPassword = DecryptQrSecret(S(r["SmtpPassword"])), SmtpFromName = S(r["SmtpFromName"]), SmtpEnableSsl = I(r["SmtpEnableSsl"]) == 1
        };
    }

    /// <summary>
    /// Overwrites every settings column of row ID=1 in one UPDATE, so callers must send a fully
    /// populated DTO: a null string is stored as empty, not left unchanged. Nothing is written if
    /// row ID=1 does not exist, and CreateTime is never touched.
    /// </summary>
    public async Task SaveQrConfigAsync(QrConfigDto cfg)
    {
        await EnsureQrSchemaAsync();
        await _db.ExecuteAsync(@"
UPDATE dbo.QRconfig SET
    BgImage=@bg, Carousel1=@c1, Carousel2=@c2, Carousel3=@c3, Carousel4=@c4, Carousel5=@c5, Carousel6=@c6,
    BgImageBase64=@bgb64, Carousel1Base64=@c1b64, Carousel2Base64=@c2b64, Carousel3Base64=@c3b64, Carousel4Base64=@c4b64, Carousel5Base64=@c5b64, Carousel6Base64=@c6b64, QrBgImageBase64=@qrb64,
    NoticeTitle=@nt, NoticeText=@nx, ShopIntro=@si, ReceiveEmail=@em, CloudUrl=@cu, QrRemark=@rm,
    MenuImageSize=@ms, DefaultLang=@dl, ThemeColor=@tc,
    AllowOrder=@ao, AllowSelfOpenTable=@ast, OpenTablePassword=@pw, ShowZeroPrice=@sz, ShowProductName2=@sn2, AutoSendKitchen=@ask, ReceiveTimeJson=@rt,
    DomicilioDeliveryWaitMinutes=@ddw, DomicilioPickupWaitMinutes=@dpw, DomicilioOrderEnabled=@doe,
    SmtpHost=@sh, SmtpPort=@sp, SmtpUser=@su, SmtpPassword=@spp, SmtpFromName=@sfn, SmtpEnableSsl=@ssl,
    UpdateTime=GETDATE()
WHERE ID=1",
            p =>
            {
                p.AddWithValue("@bg", cfg.BgImage ?? "");
                p.AddWithValue("@c1", cfg.Carousel1 ?? "");
                p.AddWithValue("@c2", cfg.Carousel2 ?? "");
                p.AddWithValue("@c3", cfg.Carousel3 ?? "");
                p.AddWithValue("@c4", cfg.Carousel4 ?? "");
                p.AddWithValue("@c5", cfg.Carousel5 ?? "");
                p.AddWithValue("@c6", cfg.Carousel6 ?? "");
                p.AddWithValue("@bgb64", cfg.BgImageBase64 ?? "");
                p.AddWithValue("@c1b64", cfg.Carousel1Base64 ?? "");
                p.AddWithValue("@c2b64", cfg.Carousel2Base64 ?? "");
                p.AddWithValue("@c3b64", cfg.Carousel3Base64 ?? "");
                p.AddWithValue("@c4b64", cfg.Carousel4Base64 ?? "");
                p.AddWithValue("@c5b64", cfg.Carousel5Base64 ?? "");
                p.AddWithValue("@c6b64", cfg.Carousel6Base64 ?? "");
                p.AddWithValue("@qrb64", cfg.QrBgImageBase64 ?? "");
                p.AddWithValue("@nt", cfg.NoticeTitle ?? "");
                p.AddWithValue("@nx", cfg.NoticeText ?? "");
                p.AddWithValue("@si", cfg.ShopIntro ?? "");
                p.AddWithValue("@em", cfg.ReceiveEmail ?? "");
                p.AddWithValue("@cu", cfg.CloudUrl ?? "");
                p.AddWithValue("@rm", cfg.QrRemark ?? "");
                // Blank or whitespace values fall back to the same defaults GetQrConfigAsync uses
                // for null columns. Saving an empty field therefore stores 'normal', 'es' or
                // '#d92323' rather than a blank.
                p.AddWithValue("@ms", string.IsNullOrWhiteSpace(cfg.MenuImageSize) ? "normal" : cfg.MenuImageSize);
                p.AddWithValue("@dl", string.IsNullOrWhiteSpace(cfg.DefaultLang) ? "es" : cfg.DefaultLang);
                p.AddWithValue("@tc", string.IsNullOrWhiteSpace(cfg.ThemeColor) ? "#d92323" : cfg.ThemeColor);
                p.AddWithValue("@ao", cfg.AllowOrder ? 1 : 0);
                p.AddWithValue("@ast", cfg.AllowSelfOpenTable ? 1 : 0);
                p.AddWithValue("@pw", cfg.OpenTablePassword ?? "");
                p.AddWithValue("@sz", cfg.ShowZeroPrice ? 1 : 0);
                p.AddWithValue("@sn2", cfg.ShowProductName2 ? 1 : 0);
                p.AddWithValue("@ask", cfg.AutoSendKitchen ? 1 : 0);
                p.AddWithValue("@rt", cfg.ReceiveTimeJson ?? "");
                // Zero or negative waits are replaced by the defaults: 0 is stored as 45 for
                // delivery, and -5 as 20 for pickup. Positive values are stored as given, with no
                // upper bound.
                p.AddWithValue("@ddw", cfg.DomicilioDeliveryWaitMinutes <= 0 ? 45 : cfg.DomicilioDeliveryWaitMinutes);
                p.AddWithValue("@dpw", cfg.DomicilioPickupWaitMinutes <= 0 ? 20 : cfg.DomicilioPickupWaitMinutes);
                p.AddWithValue("@doe", cfg.DomicilioOrderEnabled ? 1 : 0);
                // A port of 0 or less is stored as 587. The password is first turned from null
                // into an empty string, then passed through EncryptQrSecret before it is stored.
                p.AddWithValue("@sh", cfg.SmtpHost ?? ""); p.AddWithValue("@sp", cfg.SmtpPort <= 0 ? 587 : cfg.SmtpPort); p.AddWithValue("@su", cfg.SmtpUser ?? ""); p.AddWithValue("@spp", EncryptQrSecret(cfg.SmtpPassword ?? "")); p.AddWithValue("@sfn", cfg.SmtpFromName ?? ""); p.AddWithValue("@ssl", cfg.SmtpEnableSsl ? 1 : 0);
            });
    }

    /// <summary>
    /// Returns two virtual entries first, self-service and Domicilio, marked by DeskIds -1 and -2
    /// and IsVirtual=true. They are followed by enabled, non-temporary desks.
    /// </summary>
    public async Task<List<QrDeskDto>> QrDesksAsync()
    {
        await EnsureQrSchemaAsync();
        var cfg = await GetQrConfigAsync();
        // The virtual entries get a URL only when CloudUrl is non-blank after normalizing. A
        // CloudUrl ending in '/QRmenu/' is cut back to its base, so appending '/QRmenu/index.html'
        // does not double the segment.
        var baseUrl = NormalizeQrBase(cfg.CloudUrl);
        var result = new List<QrDeskDto>
        {
            new QrDeskDto{ DeskId=-1, ZonaId=0, ZonaName="", DeskNo="自选", QrUrl=string.IsNullOrWhiteSpace(baseUrl)?"":baseUrl+"/QRmenu/index.html?mode=self", IsVirtual=true },
            new QrDeskDto{ DeskId=-2, ZonaId=0, ZonaName="", DeskNo="Domicilio", QrUrl=string.IsNullOrWhiteSpace(baseUrl)?"":baseUrl+"/QRmenu/index.html?mode=domicilio", IsVirtual=true }
        };
        // Real desks keep their stored QRurl unchanged, without the base URL. ZonaName prefers the
        // desk's own column and falls back to the Zona table. A null Enabled counts as enabled,
        // and rows are ordered by zone sort order, desk sort order, then DeskID.
        var rows = await _db.QueryAsync(@"
SELECT d.DeskID, ISNULL(d.ZonaID,0) AS ZonaID, ISNULL(d.ZonaName, ISNULL(z.ZonaName,'')) AS ZonaName, ISNULL(d.DeskNo,'') AS DeskNo, ISNULL(d.QRurl,'') AS QRurl
FROM dbo.DeskTable d
LEFT JOIN dbo.Zona z ON z.ZonaID=d.ZonaID
WHERE ISNULL(d.Enabled,1)=1
  AND ISNULL(d.IsDomicilioTemp,0)=0
  AND ISNULL(d.IsRealtimeTemp,0)=0
ORDER BY ISNULL(z.SortOrder,0), ISNULL(d.SortOrder,0), d.DeskID");
        result.AddRange(rows.Select(r => new QrDeskDto
        {
            DeskId = I(r["DeskID"]),
            ZonaId = I(r["ZonaID"]), ZonaName = S(r["ZonaName"]), DeskNo = S(r["DeskNo"]),
            QrUrl = S(r["QRurl"]), IsVirtual = false
        }));
        return result;
    }

    /// <summary>
    /// Hashes the UTF-8 bytes of the ID's decimal text with MD5 and returns 32 lowercase hex
    /// characters. For example, desk 7 hashes the text "7", and the same ID always yields the same
    /// token.
    /// </summary>
    private static string DeskToken(int deskId)
    {
        var md5 = System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(deskId.ToString()));
        return Convert.ToHexString(md5).ToLowerInvariant();
    }

    /// <summary>
    /// Checks only the token's shape: non-blank, exactly 32 characters, each a hex digit in either
    /// case. It does not check that the token belongs to any desk.
    /// </summary>
    public static bool IsValidDeskToken(string token)
    {
        if (string.IsNullOrWhiteSpace(token) || token.Length != 32) return false;
        foreach (var c in token) if (!((c is >= '0' and <= '9') || (c is >= 'a' and <= 'f') || (c is >= 'A' and <= 'F'))) return false;
        return true;
    }

    private static string NormalizeQrBase(string? baseUrl)
    {
        // Null becomes empty, and surrounding spaces and any trailing slashes are removed, so
        // 'host//' becomes 'host'.
        baseUrl = (baseUrl ?? "").Trim().TrimEnd('/');
        // [..^7] drops exactly the seven characters of '/QRmenu', matched in any case. For
        // example, 'host/QRmenu' becomes 'host', while 'host/QRmenu2' is left as it is.
        if (baseUrl.EndsWith("/QRmenu", StringComparison.OrdinalIgnoreCase)) baseUrl = baseUrl[..^7].TrimEnd('/');
        return baseUrl;
    }
}
