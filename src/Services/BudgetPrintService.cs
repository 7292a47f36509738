/*
 * Turns a desk's open cart into a pro-forma receipt image and sends it to a network printer as raw
 * bitmap data. PrintBudgetAsync resolves the printer, loads optional print settings, the cart
 * lines, the shop header data and the desk labels. BuildQuoteReceiptText then lays the receipt out
 * as 42-column text in which some lines carry marker prefixes. BuildBitmapFromReceiptText reads
 * that text back and picks fonts and positions per line kind: header, desk/zone, product text,
 * product detail row, TOTAL or plain. BuildRasterPrintData packs the 576-pixel-wide image into
 * one-bit rows, which are written over TCP, and width helpers count wide characters as taking more
 * of a line.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using QRmenuService.Models;

namespace QRmenuService.Services
{
    /// <summary>
    /// Holds only injected dependencies, so each print works from fresh database reads and no
    /// per-print state lives in fields.
    /// </summary>
    public class BudgetPrintService
    {
        private readonly DbSettingsStore _settings;
        private readonly ObsarenRepository _repo;
        private readonly SqlServerDb _db;
        /// <summary>
        /// Character columns of the text layout. Separator lines, LeftRightText, TaxRow and
        /// wrapping all use it, and CenterText's 168-unit line equals this times AsciiWidthUnits.
        /// </summary>
        private const int ReceiptLineWidth = 42;
        /// <summary>
        /// Prefixes for lines that BuildBitmapFromReceiptText renders specially instead of printing
        /// as text. Each is followed by '|' and '|'-separated fields, which is why field values
        /// have '|' replaced by '/'.
        /// </summary>
        private const string DeskZonaLineMarker = "[[DESK_ZONA]]";
        private const string ProductTextLineMarker = "[[PRODUCT_TEXT]]";
        private const string ProductDetailRowMarker = "[[PRODUCT_ROW]]";
        /// <summary>
        /// Width units per character for wrapping and centering: an ordinary character counts 4 and
        /// a wide one 7, so a 42-column line holds 42 narrow or 24 wide characters (24 × 7 = 168).
        /// </summary>
        private const int AsciiWidthUnits = 4;
        private const int WideWidthUnits = 7;

        public BudgetPrintService(DbSettingsStore settings, ObsarenRepository repo, SqlServerDb db)
        {
            _settings = settings;
            _repo = repo;
            _db = db;
        }

        /// <summary>
        /// Throws InvalidOperationException when no printer IP is known or when no cart lines
        /// remain after filtering, and nothing is sent in those cases.
        /// </summary>
        public async Task PrintBudgetAsync(int deskId, string? printerIp = null, int? printerPort = null, bool printName2 = true, bool printZero = true)
        {
            var set = _settings.Get();
            // An explicit IP wins over the stored one. The stored port is used only when no port
            // is passed, and 9100 replaces a stored port of zero or less.
            var ip = string.IsNullOrWhiteSpace(printerIp) ? set.BudgetPrinterIp : printerIp.Trim();
            var port = printerPort ?? (set.BudgetPrinterPort <= 0 ? 9100 : set.BudgetPrinterPort);
            if (string.IsNullOrWhiteSpace(ip)) throw new InvalidOperationException("预算单打印机 IP 未设置。");

            var productPrintSettings = await LoadReceiptProductPrintSettingsAsync();
            var lines = await _repo.CartByDeskAsync(deskId);
            // Drops lines whose unit price and line total are both within 0.0001 of zero, so a
            // desk holding only such lines counts as empty and throws below.
            if (!productPrintSettings.PrintZeroPriceItems)
            {
                lines = lines.Where(x => Math.Abs(x.UnitPrice) > 0.0001m || Math.Abs(x.LineTotal) > 0.0001m).ToList();
            }
            if (lines.Count == 0) throw new InvalidOperationException("当前桌台没有挂单产品。");

            // Takes the ShopInfo row with the lowest ShopID, with ISNULL turning missing text into
            // empty strings. If the table is empty, shop is null; S and LogoBytes then yield empty
            // values and the header simply shrinks.
            var shop = (await _db.QueryAsync(@"SELECT TOP 1
ISNULL(StoreName,'') AS StoreName,
ISNULL(StoreName2,'') AS StoreName2,
ISNULL(CIF,'') AS CIF,
ISNULL(Address,'') AS Address,
ISNULL(PostCode,'') AS PostCode,
ISNULL(City,'') AS City,
ISNULL(Province,'') AS Province,
ISNULL(Phone,'') AS Phone,
ISNULL(Email,'') AS Email,
ISNULL(FooterQuotation,'') AS FooterQuotation,
ISNULL(CurrencySymbol,'') AS CurrencySymbol,
Logo
FROM ShopInfo ORDER BY ShopID")).FirstOrDefault();

            var deskRows = await _db.QueryAsync("SELECT TOP 1 ISNULL(DeskNo,'') AS DeskNo, ISNULL(ZonaName,'') AS ZonaName FROM DeskTable WHERE DeskID=@d", p => p.AddWithValue("@d", deskId));
            var desk = deskRows.FirstOrDefault();
            // DeskID is shown only when no DeskTable row exists. An existing row with a NULL
            // DeskNo gives an empty string through ISNULL, not the ID.
            var deskNo = desk?["DeskNo"]?.ToString() ?? deskId.ToString();
            var zonaName = desk?["ZonaName"]?.ToString() ?? "";
            // The cashier is the first non-blank Camarero among the cart lines, in the order the
            // repository returned them.
            var cashier = lines.Select(x => x.Camarero).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? "";

            // The logo and currency symbol bypass the text layout and go straight to the renderer.
            // The bitmap is disposed once its bytes are packed.
            var receiptText = BuildQuoteReceiptText(shop, lines, zonaName, deskNo, cashier, productPrintSettings);
            using Bitmap bmp = BuildBitmapFromReceiptText(receiptText, S(shop, "CurrencySymbol"), LogoBytes(shop), productPrintSettings);
            byte[] data = BuildRasterPrintData(bmp);
            using var client = new TcpClient();
            // One five-second token covers both the connect and the write, so a slow connect
            // leaves less time for sending.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await client.ConnectAsync(ip, port, cts.Token);
            await client.GetStream().WriteAsync(data, cts.Token);
        }

        /// <summary>
        /// Starts from defaults (second name on, zero-price items on, tax rate per line off, font
        /// size 11) and overrides only what the Printsetting row provides. Any database error is
        /// swallowed, and values assigned before it are kept.
        /// </summary>
        private async Task<ReceiptProductPrintSettings> LoadReceiptProductPrintSettingsAsync()
        {
            var settings = new ReceiptProductPrintSettings();
            try
            {
                // OBJECT_ID returns NULL when the table does not exist, and then the defaults are
                // returned without further queries.
                var exists = await _db.ScalarAsync("SELECT OBJECT_ID('dbo.Printsetting')");
                if (exists == null || exists == DBNull.Value) return settings;

                bool hasPrintName2 = await ColumnExistsAsync("Printsetting", "PrintName2");
                bool hasPrintZero = await ColumnExistsAsync("Printsetting", "PrintZeroPriceItems");
                bool hasPrintTaxRate = await ColumnExistsAsync("Printsetting", "PrintTaxRatePerLine");
                bool hasFontSize = await ColumnExistsAsync("Printsetting", "ProductListFontSize");
                // If none of the four columns exists, the defaults are returned without reading
                // the row.
                if (!hasPrintName2 && !hasPrintZero && !hasPrintTaxRate && !hasFontSize) return settings;

                // Each missing column is replaced by a constant expression under the same alias,
                // so one query shape works whatever subset of the four columns exists. NULL values
                // fall back to the same defaults.
                string sql = "SELECT TOP 1 " +
                             (hasPrintName2 ? "ISNULL(PrintName2, 1)" : "CAST(1 AS bit)") + " AS PrintName2, " +
                             (hasPrintZero ? "ISNULL(PrintZeroPriceItems, 1)" : "CAST(1 AS bit)") + " AS PrintZeroPriceItems, " +
                             (hasPrintTaxRate ? "ISNULL(PrintTaxRatePerLine, 0)" : "CAST(0 AS bit)") + " AS PrintTaxRatePerLine, " +
                             (hasFontSize ? "ISNULL(ProductListFontSize, 11)" : "CAST(11 AS decimal(10,2))") + " AS ProductListFontSize " +
                             "FROM dbo.Printsetting WHERE ID = 1";
                var rows = await _db.QueryAsync(sql);
                var r = rows.FirstOrDefault();
                // Only the row with ID = 1 is read, and if it is absent the defaults stand.
                if (r == null) return settings;

                // Each value is read by alias and falls back to its default when it is missing,
                // null or not convertible.
                settings.PrintName2 = ToBoolSafe(r.TryGetValue("PrintName2", out var p2) ? p2 : null, true);
                settings.PrintZeroPriceItems = ToBoolSafe(r.TryGetValue("PrintZeroPriceItems", out var pz) ? pz : null, true);
                settings.PrintTaxRatePerLine = ToBoolSafe(r.TryGetValue("PrintTaxRatePerLine", out var ptr) ? ptr : null, false);
                // Font size is clamped to 8–11, so a stored 14 becomes 11 and a stored 6 becomes
                // 8. ProductFontPixelSize clamps again before mapping to pixels.
                settings.ProductListFontSize = ClampFloat(ToFloatSafe(r.TryGetValue("ProductListFontSize", out var fs) ? fs : null, 11f), 8f, 11f);
            }
            catch
            {
                // 打印设置字段异常时保持默认打印逻辑，避免影响预算单打印。
            }
            return settings;
        }

        /// <summary>
        /// Uses COL_LENGTH on the dbo-qualified name, which yields NULL for an unknown table or
        /// column. Any exception is also treated as the column being absent.
        /// </summary>
        private async Task<bool> ColumnExistsAsync(string tableName, string columnName)
        {
            try
            {
                var v = await _db.ScalarAsync("SELECT COL_LENGTH(@t, @c)", p =>
                {
                    p.AddWithValue("@t", "dbo." + tableName);
                    p.AddWithValue("@c", columnName);
                });
                return v != null && v != DBNull.Value;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Produces the receipt as plain text, one line per receipt line. The order matters to the
        /// renderer: the shop header must come first and end with the first blank line, because
        /// BuildBitmapFromReceiptText centers everything up to that line as header.
        /// </summary>
        private static string BuildQuoteReceiptText(Dictionary<string, object?> shop, List<CartLineDto> rows, string zonaName, string deskNo, string cashier, ReceiptProductPrintSettings productPrintSettings)
        {
            if (productPrintSettings == null) productPrintSettings = new ReceiptProductPrintSettings();
            var sb = new StringBuilder();
            string line = new string('-', ReceiptLineWidth);
            AppendShopHeader(sb, shop);
            sb.AppendLine(CenterText("FACTURA PROFORMA"));
            sb.AppendLine(line);
            AppendDeskZonaLine(sb, zonaName, deskNo);
            sb.AppendLine(line);
            sb.AppendLine("Cajero:     " + cashier);
            AppendDateTimeLabel(sb, "Fecha:      ", DateTime.Now);
            sb.AppendLine(line);

            // Filled by AppendProductDetailsQuoteRuntime, keyed by tax rate, and printed by
            // AppendTaxSummary after the totals.
            var taxSummary = new Dictionary<decimal, TaxSummary>();
            decimal subtotal = AppendProductDetailsQuoteRuntime(sb, rows, taxSummary, productPrintSettings);
            // Quantity is summed over all rows passed in. Subtotal and TOTAL print the same value,
            // which is the sum of the rounded group totals.
            decimal qty = rows.Sum(x => x.Qty);

            // LeftRightText pads the gap so the amount ends at column 42. The renderer later
            // redraws the TOTAL line in a larger font with the currency symbol.
            sb.AppendLine(LeftRightText("Subtotal:", subtotal.ToString("0.00")));
            sb.AppendLine(LeftRightText("Cantidad:", qty.ToString("0.##")));
            sb.AppendLine(LeftRightText("TOTAL:", subtotal.ToString("0.00")));
            sb.AppendLine(line);
            AppendTaxSummary(sb, taxSummary);
            sb.AppendLine(line);
            sb.AppendLine(CenterText("*** FACTURA PROFORMA ***"));
            sb.AppendLine(CenterText("NO VALIDA COMO FACTURA"));
            sb.AppendLine(line);
            AppendShopFooter(sb, shop);
            return sb.ToString();
        }

        /// <summary>
        /// Each shop field gets its own centered line only when non-blank. Post code, city and
        /// province share one line, as do phone and email. The trailing blank line marks the end of
        /// the header for the renderer.
        /// </summary>
        private static void AppendShopHeader(StringBuilder sb, Dictionary<string, object?> shop)
        {
            string storeName = S(shop, "StoreName");
            if (!string.IsNullOrWhiteSpace(storeName)) sb.AppendLine(CenterText(storeName.ToUpperInvariant()));
            if (!string.IsNullOrWhiteSpace(S(shop, "StoreName2"))) sb.AppendLine(CenterText(S(shop, "StoreName2")));
            if (!string.IsNullOrWhiteSpace(S(shop, "CIF"))) sb.AppendLine(CenterText(S(shop, "CIF")));
            if (!string.IsNullOrWhiteSpace(S(shop, "Address"))) sb.AppendLine(CenterText(S(shop, "Address")));
            var area = (S(shop, "PostCode") + " " + S(shop, "City") + " " + S(shop, "Province")).Trim();
            if (!string.IsNullOrWhiteSpace(area)) sb.AppendLine(CenterText(area));
            var contact = (S(shop, "Phone") + " " + S(shop, "Email")).Trim();
            if (!string.IsNullOrWhiteSpace(contact)) sb.AppendLine(CenterText(contact));
            sb.AppendLine();
        }

        /// <summary>
        /// Splits the footer on newlines, wraps each line to 42 columns and centers each piece. An
        /// empty line inside the footer comes out as an empty receipt line.
        /// </summary>
        private static void AppendShopFooter(StringBuilder sb, Dictionary<string, object?> shop)
        {
            string footer = S(shop, "FooterQuotation");
            if (string.IsNullOrWhiteSpace(footer)) return;
            foreach (var raw in footer.Replace("\r", "").Split('\n'))
            {
                foreach (var part in WrapReceiptText(raw.Trim(), ReceiptLineWidth)) sb.AppendLine(CenterText(part));
            }
        }

        /// <summary>
        /// Emits nothing when both values are blank, and then the renderer draws no desk line at
        /// all.
        /// </summary>
        private static void AppendDeskZonaLine(StringBuilder sb, string? zonaName, string? deskNo)
        {
            zonaName = (zonaName ?? "").Trim();
            deskNo = (deskNo ?? "").Trim();
            if (zonaName.Length == 0 && deskNo.Length == 0) return;
            sb.AppendLine(DeskZonaLineMarker + "|" + zonaName.Replace("|", "/") + "|" + deskNo.Replace("|", "/"));
        }

        /// <summary>
        /// Newlines are flattened to spaces so one product text stays on one marker line. The
        /// renderer takes everything after the first '|' as text, so '|' is not replaced here.
        /// </summary>
        private static string ProductTextLine(string? text) => ProductTextLineMarker + "|" + (text ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
        /// <summary>
        /// Always emits exactly four fields after the marker, empty ones included, matching the
        /// four-way split in BuildBitmapFromReceiptText.
        /// </summary>
        private static string ProductDetailRowLine(string? left, string? discountText, string? taxText, string? totalText)
            => ProductDetailRowMarker + "|" + (left ?? "").Replace("|", "/").Trim() + "|" + (discountText ?? "").Replace("|", "/").Trim() + "|" + (taxText ?? "").Replace("|", "/").Trim() + "|" + (totalText ?? "").Replace("|", "/").Trim();

        private static void AppendDateTimeLabel(StringBuilder sb, string label, DateTime dt) => sb.AppendLine(label + dt.ToString("yyyy-MM-dd HH:mm:ss"));

        /// <summary>
        /// Defaults used whenever the Printsetting table, its columns or its row are missing.
        /// </summary>
        private sealed class ReceiptProductPrintSettings
        {
            public bool PrintName2 { get; set; } = true;
            public bool PrintZeroPriceItems { get; set; } = true;
            public bool PrintTaxRatePerLine { get; set; }
            public float ProductListFontSize { get; set; } = 11f;
        }

        /// <summary>
        /// Groups cart rows by trimmed name, second name (blank when PrintName2 is off), condiment
        /// text or remark, unit price and tax rate. It writes one block per group and returns the
        /// sum of the rounded group totals, while tax amounts go into taxSummary unrounded.
        /// </summary>
        private static decimal AppendProductDetailsQuoteRuntime(StringBuilder sb, List<CartLineDto> rows, Dictionary<decimal, TaxSummary> taxSummary, ReceiptProductPrintSettings productPrintSettings)
        {
            decimal grandTotal = 0m;
            if (productPrintSettings == null) productPrintSettings = new ReceiptProductPrintSettings();

            // With PrintZeroPriceItems off, the same near-zero test used in PrintBudgetAsync
            // removes lines again.
            var printRows = productPrintSettings.PrintZeroPriceItems
                ? rows
                : rows.Where(x => Math.Abs(x.UnitPrice) > 0.0001m || Math.Abs(x.LineTotal) > 0.0001m).ToList();

            // Condiment text takes precedence over the item remark, so a row with both shows only
            // its condiments. Rows that differ only outside this key merge: two lines of one
            // product at 2.50 with quantities 1 and 2 become one "3 x 2.50" row.
            var grouped = printRows.GroupBy(r => new
            {
                Name = (r.ProductName ?? "").Trim(),
                Name2 = productPrintSettings.PrintName2 ? (r.ProductName2 ?? "").Trim() : "",
                CondimentText = !string.IsNullOrWhiteSpace(r.CondimentText) ? r.CondimentText.Trim() : (r.ItemRemark ?? "").Trim(),
                Price = r.UnitPrice,
                Tax = r.TaxRate
            });

            foreach (var g in grouped)
            {
                string name = g.Key.Name;
                string name2 = g.Key.Name2;
                string condimentText = g.Key.CondimentText;
                decimal price = g.Key.Price;
                decimal tax = g.Key.Tax;
                decimal qty = g.Sum(r => r.Qty);
                // A non-zero LineTotal is used as is, and a zero one falls back to Qty ×
                // UnitPrice: qty 2 at 2.50 with LineTotal 0 contributes 5.00.
                decimal rowTotal = g.Sum(r => r.LineTotal != 0m ? r.LineTotal : r.Qty * r.UnitPrice);
                // Rounded half away from zero for display and for grandTotal, so 2.345 becomes
                // 2.35.
                decimal displayTotal = Math.Round(rowTotal, 2, MidpointRounding.AwayFromZero);
                grandTotal += displayTotal;

                decimal baseAmount = rowTotal;
                decimal taxAmount = 0m;
                if (tax != 0m)
                {
                    // Prices include tax, so the base is backed out: a total of 12.10 at 21% gives
                    // base 12.10 / 1.21 = 10.00 and tax 2.10. A rate of -100 makes the denominator
                    // zero, and then the whole total stays as base with zero tax.
                    decimal denominator = 1m + tax / 100m;
                    if (denominator != 0m)
                    {
                        baseAmount = rowTotal / denominator;
                        taxAmount = rowTotal - baseAmount;
                    }
                }

                // 产品名称行，以及可选的第二名称行和配料行。
                sb.AppendLine(ProductTextLine(name));
                if (productPrintSettings.PrintName2 && !string.IsNullOrWhiteSpace(name2))
                    sb.AppendLine(ProductTextLine(name2));
                if (!string.IsNullOrWhiteSpace(condimentText))
                    sb.AppendLine(ProductTextLine("[" + condimentText.Trim() + "]"));

                // Quantity prints with up to two decimals and no trailing zeros, so 3 prints as
                // "3" and 1.5 as "1.5".
                string left = qty.ToString("0.##") + " x " + price.ToString("0.00");
                string discountText = "";
                string taxText = productPrintSettings.PrintTaxRatePerLine ? "IVA:" + tax.ToString("0.#") + "%" : "";
                string totalText = displayTotal.ToString("0.00");
                sb.AppendLine(ProductDetailRowLine(left, discountText, taxText, totalText));

                // One TaxSummary per distinct rate is created on first use, and later groups with
                // the same rate add into it.
                if (!taxSummary.TryGetValue(tax, out var summary))
                {
                    summary = new TaxSummary();
                    taxSummary[tax] = summary;
                }
                summary.Base += baseAmount;
                summary.Tax += taxAmount;
                summary.Total += rowTotal;
            }

            // Closing separator of the product list, drawn as plain text by the renderer.
            sb.AppendLine(new string('-', ReceiptLineWidth));
            return grandTotal;
        }

        /// <summary>
        /// The "PVP Impuesto incluido" note is printed even when there are no rates. Rate rows
        /// follow in ascending order of rate, each with base, tax and total rounded half away from
        /// zero.
        /// </summary>
        private static void AppendTaxSummary(StringBuilder sb, Dictionary<decimal, TaxSummary> taxSummary)
        {
            foreach (var line in WrapReceiptText("PVP Impuesto incluido", ReceiptLineWidth)) sb.AppendLine(CenterText(line));
            if (taxSummary == null || taxSummary.Count == 0) return;
            sb.AppendLine(TaxRow("Tipo", "Base", "IVA", "Suma"));
            foreach (var tax in taxSummary.Keys.OrderBy(x => x))
            {
                var s = taxSummary[tax];
                sb.AppendLine(TaxRow(tax.ToString("0.#") + "%", Math.Round(s.Base, 2, MidpointRounding.AwayFromZero).ToString("0.00"), Math.Round(s.Tax, 2, MidpointRounding.AwayFromZero).ToString("0.00"), Math.Round(s.Total, 2, MidpointRounding.AwayFromZero).ToString("0.00")));
            }
        }

        /// <summary>
        /// Fixed columns of 8, 12, 10 and 12 characters sum to exactly 42, so a row is cut only
        /// when a value overflows its column. Labels are left-aligned and amounts right-aligned.
        /// </summary>
        private static string TaxRow(string tipo, string baseValue, string iva, string suma)
        {
            string row = (tipo ?? "").PadRight(8) + (baseValue ?? "").PadLeft(12) + (iva ?? "").PadLeft(10) + (suma ?? "").PadLeft(12);
            return row.Length <= ReceiptLineWidth ? row : row.Substring(0, ReceiptLineWidth);
        }

        /// <summary>
        /// Works in two passes. First it walks the lines, measuring heights on a throwaway 1×1
        /// bitmap and recording one drawing action per element at the current y. Then it creates a
        /// 576-pixel-wide bitmap tall enough for the final y plus 90 pixels and replays the
        /// actions. The fonts and formats captured by the actions must stay alive until that
        /// replay.
        /// </summary>
        private static Bitmap BuildBitmapFromReceiptText(string receiptText, string currencySymbol, byte[]? logoBytes, ReceiptProductPrintSettings productPrintSettings)
        {
            if (productPrintSettings == null) productPrintSettings = new ReceiptProductPrintSettings();

            using Bitmap tmp = new Bitmap(1, 1);
            using Graphics measureG = Graphics.FromImage(tmp);
            using Font font = new Font("Courier New", 21, FontStyle.Bold, GraphicsUnit.Pixel);
            using Font headerFont = new Font("Courier New", 21, FontStyle.Bold, GraphicsUnit.Pixel);
            using Font headerFontWideShop = new Font("Courier New", 29, FontStyle.Bold, GraphicsUnit.Pixel);
            using Font totalFont = new Font("Courier New", 31, FontStyle.Bold, GraphicsUnit.Pixel);
            using Font productFont = new Font("Courier New", ProductFontPixelSize(productPrintSettings.ProductListFontSize), FontStyle.Bold, GraphicsUnit.Pixel);

            // Plain lines and blank header lines advance by the 21-pixel font's height, while
            // other line kinds use the height of their own font.
            float lineHeight = font.GetHeight(measureG);
            float y = 0f;
            var actions = new List<Action<Graphics>>();

            // An unreadable logo is skipped silently, and the receipt then starts at y = 0.
            if (logoBytes != null && logoBytes.Length > 0)
            {
                try
                {
                    using var ms = new MemoryStream(logoBytes);
                    using var logo = Image.FromStream(ms);
                    // The logo targets a width of 518.4 pixels (144 × 3.6) with its height capped
                    // at 220. A 200×100 logo scales by 2.592 to 518.4×259.2, is capped to scale
                    // 2.2 giving 440×220, and is centered at x = (576 − 440) / 2 = 68.
                    float target = (float)(144M * 3.6M);
                    float ratio = target / logo.Width;
                    float drawW = logo.Width * ratio, drawH = logo.Height * ratio;
                    if (drawH > 220) { ratio = 220f / logo.Height; drawW = logo.Width * ratio; drawH = logo.Height * ratio; }
                    float x = (576 - drawW) / 2f;
                    float yy = y;
                    // The clone outlives the stream and source image, which are disposed at the
                    // end of this block. The action disposes the clone after drawing, so the
                    // action list can be replayed only once.
                    var logoCopy = (Image)logo.Clone();
                    actions.Add(g => { using (logoCopy) g.DrawImage(logoCopy, x, yy, drawW, drawH); });
                    y += drawH + 8;
                }
                catch { }
            }

            var lines = receiptText.Replace("\r", "").Split('\n');
            int productsStart = -1;
            // The first blank line ends the header written by AppendShopHeader. When there is
            // none, productsStart stays -1 and no line gets header treatment.
            for (int i = 0; i < lines.Length; i++) if (string.IsNullOrWhiteSpace(lines[i])) { productsStart = i; break; }

            using StringFormat sfCenter = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Near, FormatFlags = StringFormatFlags.NoClip };
            using StringFormat sfRight = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Near, FormatFlags = StringFormatFlags.NoClip };

            for (int idx = 0; idx < lines.Length; idx++)
            {
                string raw = (lines[idx] ?? "").TrimEnd();
                // Header lines are trimmed, which drops CenterText's padding, and are centered by
                // StringFormat instead. The first line, whatever it holds, uses the larger
                // 29-pixel font.
                if (idx <= productsStart)
                {
                    string txt = raw.Trim();
                    if (txt.Length == 0) { y += lineHeight; continue; }
                    var f = idx == 0 ? headerFontWideShop : font;
                    float h = f.GetHeight(measureG);
                    float yy = y;
                    actions.Add(g => g.DrawString(txt, f, Brushes.Black, new RectangleF(0, yy, 576, h), sfCenter));
                    y += h;
                }
                else if (raw.StartsWith(DeskZonaLineMarker + "|", StringComparison.OrdinalIgnoreCase))
                {
                    string payload = raw.Substring(DeskZonaLineMarker.Length + 1);
                    // Splits into at most two parts, so the desk number keeps anything after its
                    // first '|'.
                    var parts = payload.Split(new[] { '|' }, 2);
                    string zona = (parts.Length > 0 ? parts[0] : "").Trim();
                    string deskNo = (parts.Length > 1 ? parts[1] : "").Trim();
                    string deskZonaText = zona;
                    // Zone and desk are joined with three spaces, or either one alone when the
                    // other is blank, and drawn centered in the 31-pixel total font.
                    if (!string.IsNullOrWhiteSpace(deskNo)) deskZonaText = string.IsNullOrWhiteSpace(deskZonaText) ? deskNo : deskZonaText + "   " + deskNo;
                    if (!string.IsNullOrWhiteSpace(deskZonaText))
                    {
                        float h = totalFont.GetHeight(measureG);
                        float yy = y;
                        actions.Add(g => g.DrawString(deskZonaText, totalFont, Brushes.Black, new RectangleF(0, yy, 576, h), sfCenter));
                        y += h;
                    }
                }
                else if (raw.StartsWith(ProductTextLineMarker + "|", StringComparison.OrdinalIgnoreCase))
                {
                    string txt = raw.Substring(ProductTextLineMarker.Length + 1);
                    // Product text wraps to the pixel width of 42 dashes in the 21-pixel font, but
                    // is drawn in the product font chosen from settings. A smaller product font
                    // therefore fits more characters per line.
                    float maxContentWidth = GetReceiptTextContentWidth(measureG, font);
                    var wrapped = WrapTextByPixels(measureG, txt, productFont, maxContentWidth);
                    foreach (var item in wrapped)
                    {
                        var chunkCopy = item;
                        float lineY = y;
                        actions.Add(g => g.DrawString(chunkCopy, productFont, Brushes.Black, 0, lineY));
                        y += productFont.GetHeight(measureG);
                    }
                }
                else if (raw.StartsWith(ProductDetailRowMarker + "|", StringComparison.OrdinalIgnoreCase))
                {
                    string payload = raw.Substring(ProductDetailRowMarker.Length + 1);
                    // The limit of four parts keeps any surplus '|' inside the last field.
                    var pp = payload.Split(new[] { '|' }, 4);
                    string left = pp.Length > 0 ? pp[0] : "";
                    string discount = pp.Length > 1 ? pp[1] : "";
                    string tax = pp.Length > 2 ? pp[2] : "";
                    string total = pp.Length > 3 ? pp[3] : "";

                    float startY = y;
                    // The height is measured now so that later lines are placed below a row that
                    // may take two lines. The action draws the row only once the bitmap exists.
                    float rowH = MeasureProductDetailRowHeight(measureG, productFont, left, discount, tax, total);
                    actions.Add(g => DrawProductDetailRow(g, 0f, startY, productFont, font, left, discount, tax, total));
                    y += rowH;
                }
                else
                {
                    // Any other line is drawn as written at x = 0, relying on CenterText's leading
                    // spaces and the fixed-width font for centering.
                    string logical = raw.TrimStart().ToUpperInvariant();
                    // Only lines starting with TOTAL: (case-insensitive, after leading spaces) get
                    // this treatment, so "Subtotal:" is not caught here.
                    if (logical.StartsWith("TOTAL:") || logical.StartsWith("TOTAL :"))
                    {
                        int sep = raw.IndexOf(':');
                        if (sep >= 0)
                        {
                            string leftPart = raw.Substring(0, sep + 1);
                            string rightPart = raw.Substring(sep + 1).TrimStart();
                            // The currency symbol is prefixed unless the amount already starts
                            // with it: "12.10" with "€" becomes "€ 12.10", right-aligned to x =
                            // 558 in the 31-pixel font.
                            if (!string.IsNullOrWhiteSpace(currencySymbol) && !rightPart.StartsWith(currencySymbol)) rightPart = currencySymbol + " " + rightPart;
                            float yy = y; float h = totalFont.GetHeight(measureG);
                            actions.Add(g => { g.DrawString(leftPart, totalFont, Brushes.Black, 0, yy); g.DrawString(rightPart, totalFont, Brushes.Black, new RectangleF(0, yy, 558, h), sfRight); });
                            y += h; continue;
                        }
                    }
                    // Lines containing these words use headerFont, which has the same 21-pixel
                    // size and style as font.
                    Font useFont = font;
                    if (logical.Contains("FACTURA") || logical.Contains("TOTAL") || logical.Contains("SUBTOTAL") || logical.Contains("IVA") || logical.Contains("LISTADO")) useFont = headerFont;
                    float yy2 = y;
                    actions.Add(g => g.DrawString(raw, useFont, Brushes.Black, 0, yy2));
                    y += lineHeight;
                }
            }

            // 24-bit, so GetPixel in BuildRasterPrintData reads plain RGB. The extra 90 pixels
            // leave a blank margin below the last line.
            var bmp = new Bitmap(576, (int)Math.Ceiling(y) + 90, PixelFormat.Format24bppRgb);
            using var g = Graphics.FromImage(bmp);
            g.Clear(Color.White);
            // Text is drawn as single-bit without antialiasing, so pixels are black or white
            // before the grayscale threshold.
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit;
            foreach (var a in actions) a(g);
            return bmp;
        }

        private static float ProductFontPixelSize(float settingSize)
        {
            settingSize = ClampFloat(settingSize, 8f, 11f);
            // Maps the clamped setting to pixel sizes: 8 → 17, 9 → 19, 10 → 21 and 11 → 23. A
            // fractional value goes up to the next step, so 9.5 gives 21.
            return settingSize <= 8 ? 17f : (settingSize <= 9 ? 19f : (settingSize <= 10 ? 21f : 23f));
        }
        /// <summary>
        /// Returns the measured width of 42 dashes in the given font. It returns 540 (576 − 36)
        /// when measuring fails or gives 10 or less, NaN or infinity.
        /// </summary>
        private static float GetReceiptTextContentWidth(Graphics g, Font lineFont)
        {
            try
            {
                float w = g.MeasureString(new string('-', ReceiptLineWidth), lineFont).Width;
                if (w > 10f && !float.IsNaN(w) && !float.IsInfinity(w)) return w;
            }
            catch { }
            return 576f - 36f;
        }
        /// <summary>
        /// Breaks per character, not per word: a character that would push the line past maxWidth
        /// starts a new line. The first character of a line is always kept, even if it is wider
        /// than maxWidth, and blank input gives an empty list, so no height is added.
        /// </summary>
        private static List<string> WrapTextByPixels(Graphics g, string text, Font font, float maxWidth)
        {
            var result = new List<string>();
            text = (text ?? "").Trim();
            if (text.Length == 0) return result;
            var current = "";
            foreach (char ch in text)
            {
                string candidate = current + ch;
                if (current.Length > 0 && g.MeasureString(candidate, font).Width > maxWidth) { result.Add(current); current = ch.ToString(); }
                else current = candidate;
            }
            if (current.Length > 0) result.Add(current);
            return result;
        }
        /// <summary>
        /// Must make the same two-line decision as DrawProductDetailRow. That is why it builds a
        /// 21-pixel line font matching the one passed to the draw call; a different font would
        /// misplace every following line.
        /// </summary>
        private static float MeasureProductDetailRowHeight(Graphics g, Font productFont, string? left, string? discount, string? tax, string? total)
        {
            float baseHeight = productFont.GetHeight(g);
            using var lineFont = new Font("Courier New", 21f, FontStyle.Bold, GraphicsUnit.Pixel);
            bool needTaxNextLine = ProductDetailNeedsTaxNextLine(g, 0f, productFont, lineFont, left, discount, tax, total);
            return needTaxNextLine ? baseHeight * 2f : baseHeight;
        }
        /// <summary>
        /// Lays the row out right to left from the content edge: the total flush right, the tax two
        /// spaces to its left, and the discount two spaces further left if present. The row splits
        /// when the space left for the quantity text is less than the smaller of its width and 35%
        /// of the content width. A blank tax never splits the row.
        /// </summary>
        private static bool ProductDetailNeedsTaxNextLine(Graphics g, float xLeft, Font productFont, Font lineFont, string? left, string? discount, string? tax, string? total)
        {
            if (string.IsNullOrWhiteSpace(tax)) return false;
            float maxWidth = GetReceiptTextContentWidth(g, lineFont), rightEdge = xLeft + maxWidth;
            float minGap = 2f;
            float doubleSpaceWidth = Math.Max(minGap, MeasureTextWidthExact(g, "  ", productFont));
            float totalW = MeasureTextWidthExact(g, total, productFont), taxW = MeasureTextWidthExact(g, tax, productFont), discountW = string.IsNullOrWhiteSpace(discount) ? 0f : MeasureTextWidthExact(g, discount, productFont), leftW = MeasureTextWidthExact(g, left, productFont);
            float totalLeft = rightEdge - totalW, taxRight = totalLeft - doubleSpaceWidth, taxLeft = taxRight - taxW;
            float discountRight = discountW > 0f ? taxLeft - doubleSpaceWidth : taxLeft, discountLeft = discountW > 0f ? discountRight - discountW : discountRight;
            float leftAvailable = discountLeft - minGap;
            // With a 540-pixel content width the left text is guaranteed at most 189 pixels. A
            // 120-pixel "3 x 2.50" needs discountLeft − 2 to be at least 120.
            return leftAvailable < xLeft + Math.Min(leftW, maxWidth * 0.35f);
        }
        /// <summary>
        /// Repeats the layout of ProductDetailNeedsTaxNextLine, and also handles a blank tax by
        /// placing the discount two spaces before the total. When the row splits, the first line
        /// holds quantity, discount and total, and the tax goes alone, right-aligned, on the
        /// second. Otherwise everything stays on one line, and quantity text that does not fit is
        /// cut with an ellipsis.
        /// </summary>
        private static void DrawProductDetailRow(Graphics g, float xLeft, float y, Font productFont, Font lineFont, string? left, string? discount, string? tax, string? total)
        {
            left = (left ?? "").Trim(); discount = (discount ?? "").Trim(); tax = (tax ?? "").Trim(); total = (total ?? "").Trim();
            float productLineH = productFont.GetHeight(g), maxWidth = GetReceiptTextContentWidth(g, lineFont), rightEdge = xLeft + maxWidth;
            float minGap = 2f, doubleSpaceWidth = Math.Max(minGap, MeasureTextWidthExact(g, "  ", productFont));
            float totalW = MeasureTextWidthExact(g, total, productFont), taxW = string.IsNullOrWhiteSpace(tax) ? 0f : MeasureTextWidthExact(g, tax, productFont), discountW = string.IsNullOrWhiteSpace(discount) ? 0f : MeasureTextWidthExact(g, discount, productFont), leftW = MeasureTextWidthExact(g, left, productFont);
            float totalLeft = rightEdge - totalW, taxRight = totalLeft - doubleSpaceWidth, taxLeft = taxW > 0f ? taxRight - taxW : totalLeft;
            float discountRight = discountW > 0f ? (taxW > 0f ? taxLeft : totalLeft) - doubleSpaceWidth : (taxW > 0f ? taxLeft : totalLeft), discountLeft = discountW > 0f ? discountRight - discountW : discountRight;
            float leftAvailable = discountLeft - minGap;
            bool needTaxNextLine = !string.IsNullOrWhiteSpace(tax) && leftAvailable < xLeft + Math.Min(leftW, maxWidth * 0.35f);
            if (needTaxNextLine)
            {
                float priceRight = rightEdge - totalW, discountOnlyRight = string.IsNullOrWhiteSpace(discount) ? priceRight : priceRight - doubleSpaceWidth - discountW;
                DrawTextExact(g, left, productFont, Brushes.Black, xLeft, y);
                if (!string.IsNullOrWhiteSpace(discount)) DrawTextExact(g, discount, productFont, Brushes.Black, discountOnlyRight, y);
                DrawTextExact(g, total, productFont, Brushes.Black, priceRight, y);
                y += productLineH;
                DrawTextExact(g, tax, productFont, Brushes.Black, rightEdge - taxW, y);
                return;
            }
            // At least 10 pixels are always given to the quantity text, even when the right-hand
            // fields overlap it.
            float availableForLeft = Math.Max(10f, leftAvailable - xLeft);
            if (leftW > availableForLeft) using (StringFormat leftFmt = new StringFormat()) { leftFmt.Trimming = StringTrimming.EllipsisCharacter; leftFmt.FormatFlags = StringFormatFlags.NoClip; g.DrawString(left, productFont, Brushes.Black, new RectangleF(xLeft, y, availableForLeft, productLineH), leftFmt); }
            else DrawTextExact(g, left, productFont, Brushes.Black, xLeft, y);
            if (!string.IsNullOrWhiteSpace(discount)) DrawTextExact(g, discount, productFont, Brushes.Black, discountLeft, y);
            if (!string.IsNullOrWhiteSpace(tax)) DrawTextExact(g, tax, productFont, Brushes.Black, taxLeft, y);
            DrawTextExact(g, total, productFont, Brushes.Black, totalLeft, y);
        }
        /// <summary>
        /// Uses the typographic format with trailing spaces counted, so a string of spaces like "
        /// " gets a real width instead of being ignored. It falls back to plain measuring, then to
        /// 0.
        /// </summary>
        private static float MeasureTextWidthExact(Graphics g, string? text, Font font)
        {
            if (g == null || font == null || string.IsNullOrEmpty(text)) return 0f;
            try { using var fmt = (StringFormat)StringFormat.GenericTypographic.Clone(); fmt.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces; return g.MeasureString(text, font, PointF.Empty, fmt).Width; } catch { try { return g.MeasureString(text, font).Width; } catch { return 0f; } }
        }
        /// <summary>
        /// Draws with the same typographic format used for measuring, so positions computed from
        /// those widths line up. On error it falls back to the default format.
        /// </summary>
        private static void DrawTextExact(Graphics g, string? text, Font font, Brush brush, float x, float y)
        {
            if (g == null || font == null || string.IsNullOrEmpty(text)) return;
            try { using var fmt = (StringFormat)StringFormat.GenericTypographic.Clone(); fmt.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces; g.DrawString(text, font, brush, new PointF(x, y), fmt); } catch { g.DrawString(text, font, brush, x, y); }
        }

        /// <summary>
        /// Pads on the left to center within 168 units. "ABC" is 12 units, giving (168 − 12) / 8 =
        /// 19 spaces, which is half the free units divided by 4 units per space. Text of 168 units
        /// or more is returned trimmed but unpadded, and null or empty gives "".
        /// </summary>
        private static string CenterText(string? text) { if (string.IsNullOrEmpty(text)) return ""; text = text.Trim(); if (TextWidthUnits(text) >= 168) return text; int s = (168 - TextWidthUnits(text)) / 8; return new string(' ', Math.Max(0, s)) + text; }
        /// <summary>
        /// Pads with spaces to 42 characters, counting characters rather than width units. When the
        /// two parts leave no room, a single space separates them.
        /// </summary>
        private static string LeftRightText(string? left, string? right) { left = (left ?? "").Trim(); right = (right ?? "").Trim(); int sp = ReceiptLineWidth - left.Length - right.Length; if (sp < 1) sp = 1; return left + new string(' ', sp) + right; }
        /// <summary>
        /// Null yields nothing, while an empty string or an empty line inside the text yields one
        /// empty line, so blank lines survive wrapping.
        /// </summary>
        private static IEnumerable<string> WrapReceiptText(string? text, int width) { if (text == null) yield break; if (text.Length == 0) { yield return ""; yield break; } foreach (var raw in text.Replace("\r", "").Split('\n')) { if (raw.Length == 0) { yield return ""; continue; } foreach (var line in WrapTicketLine(raw, width)) yield return line; } }
        /// <summary>
        /// Fills up to width × 4 units (168 for 42) and starts a new line when the next character
        /// would go past that. A space that triggers a break is dropped and trailing spaces are
        /// trimmed. Surrogate pairs are measured and kept as one code point, and tabs become single
        /// spaces.
        /// </summary>
        private static IEnumerable<string> WrapTicketLine(string line, int width) { int maxUnits = width * AsciiWidthUnits; string s = (line ?? "").Replace("\t", " ").TrimEnd(); if (s.Length == 0) { yield return ""; yield break; } int cu = 0; var sb = new StringBuilder(); for (int i = 0; i < s.Length; i++) { char c = s[i]; int cp; int charLen; if (char.IsHighSurrogate(c) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1])) { cp = char.ConvertToUtf32(c, s[i + 1]); charLen = 2; } else { cp = c; charLen = 1; } int w = GetPrintWidthUnits(cp); if (sb.Length > 0 && cu + w > maxUnits) { yield return sb.ToString().TrimEnd(); sb.Clear(); cu = 0; if (cp == ' ') { if (charLen == 2) i++; continue; } } if (charLen == 2) { sb.Append(s[i]); sb.Append(s[i + 1]); i++; } else sb.Append((char)cp); cu += w; } if (sb.Length > 0) yield return sb.ToString().TrimEnd(); }
        private static int TextWidthUnits(string? s) => (s ?? "").Sum(ch => GetPrintWidthUnits(ch));
        /// <summary>
        /// Control characters count zero units. Code points in 0x1F300–0x1FAFF or in IsWide's
        /// ranges count 7, and everything else counts 4.
        /// </summary>
        private static int GetPrintWidthUnits(int cp) { if (cp <= 0x1F || cp == 0x7F) return 0; if (cp >= 0x1F300 && cp <= 0x1FAFF) return WideWidthUnits; if (IsWide(cp)) return WideWidthUnits; return AsciiWidthUnits; }
        /// <summary>
        /// Returns true only for the listed code-point ranges; anything outside them is treated as
        /// narrow.
        /// </summary>
        private static bool IsWide(int cp) { if (cp >= 0x4E00 && cp <= 0x9FFF) return true; if (cp >= 0x3400 && cp <= 0x4DBF) return true; if (cp >= 0xF900 && cp <= 0xFAFF) return true; if (cp >= 0x3040 && cp <= 0x30FF) return true; if (cp >= 0xAC00 && cp <= 0xD7AF) return true; if (cp >= 0xFF01 && cp <= 0xFF60) return true; if (cp >= 0xFFE0 && cp <= 0xFFE6) return true; if (cp >= 0x3000 && cp <= 0x303F) return true; if (cp >= 0x3200 && cp <= 0x32FF) return true; return false; }
        /// <summary>
        /// Accepts bool and integer types, where non-zero is true, and the strings 1/true/yes and
        /// 0/false/no case-insensitively. Null, DBNull, blank or other strings and conversion
        /// errors give the default.
        /// </summary>
        private static bool ToBoolSafe(object? v, bool defaultValue)
        {
            try
            {
                if (v == null || v == DBNull.Value) return defaultValue;
                if (v is bool b) return b;
                if (v is byte by) return by != 0;
                if (v is short s) return s != 0;
                if (v is int i2) return i2 != 0;
                if (v is long l) return l != 0;
                var txt = Convert.ToString(v)?.Trim() ?? "";
                if (txt.Length == 0) return defaultValue;
                if (txt == "1" || txt.Equals("true", StringComparison.OrdinalIgnoreCase) || txt.Equals("yes", StringComparison.OrdinalIgnoreCase)) return true;
                if (txt == "0" || txt.Equals("false", StringComparison.OrdinalIgnoreCase) || txt.Equals("no", StringComparison.OrdinalIgnoreCase)) return false;
                return defaultValue;
            }
            catch { return defaultValue; }
        }
        /// <summary>
        /// Null, DBNull or a value that Convert.ToSingle rejects gives the default.
        /// </summary>
        private static float ToFloatSafe(object? v, float defaultValue)
        {
            try
            {
                if (v == null || v == DBNull.Value) return defaultValue;
                return Convert.ToSingle(v);
            }
            catch { return defaultValue; }
        }
        /// <summary>
        /// NaN and infinities map to min, not to the nearest bound.
        /// </summary>
        private static float ClampFloat(float value, float min, float max)
        {
            if (float.IsNaN(value) || float.IsInfinity(value)) return min;
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }
        /// <summary>
        /// Only a byte array under "Logo" counts. A missing key, null, DBNull or any other type
        /// means no logo.
        /// </summary>
        private static byte[]? LogoBytes(Dictionary<string, object?>? d) { if (d == null) return null; if (!d.TryGetValue("Logo", out var v) || v is null || v == DBNull.Value) return null; if (v is byte[] b) return b; return null; }
        /// <summary>
        /// A missing dictionary, missing key or null value all read as "", so callers only need
        /// IsNullOrWhiteSpace.
        /// </summary>
        private static string S(Dictionary<string, object?>? d, string key) { if (d == null) return ""; return d.TryGetValue(key, out var v) ? v?.ToString() ?? "" : ""; }

        /// <summary>
        /// Packs the bitmap into one byte stream: a two-byte opening command, then a raster header
        /// with the width in bytes and the height in rows, each written low byte first. The packed
        /// rows and a fixed trailer follow.
        /// </summary>
        private static byte[] BuildRasterPrintData(Bitmap bmp)
        {
            // Width in bytes rounds up, so 576 pixels give 72 bytes.
            int width = (bmp.Width + 7) / 8; int height = bmp.Height; var data = new List<byte>(); data.AddRange(new byte[] { 27, 64 });
            data.AddRange(new byte[] { 29, 118, 48, 0, (byte)(width & 0xFF), (byte)((width >> 8) & 0xFF), (byte)(height & 0xFF), (byte)((height >> 8) & 0xFF) });
            // Rows are written top to bottom, and within a byte the leftmost pixel is the highest
            // bit. A pixel whose average of R, G and B is below 180 prints black: (200,150,150)
            // averages 166 and is black.
            for (int y = 0; y < height; y++) for (int xb = 0; xb < width; xb++) { byte b = 0; for (int bit = 0; bit < 8; bit++) { int x = xb * 8 + bit; if (x < bmp.Width) { var c = bmp.GetPixel(x, y); int gray = (c.R + c.G + c.B) / 3; if (gray < 180) b |= (byte)(0x80 >> bit); } } data.Add(b); }
            data.AddRange(new byte[] { 10, 10, 10, 29, 86, 65, 0 }); return data.ToArray();
        }

        /// <summary>
        /// Running totals for one tax rate, accumulated unrounded and rounded only when printed.
        /// </summary>
        private sealed class TaxSummary { public decimal Base { get; set; } public decimal Tax { get; set; } public decimal Total { get; set; } }
    }
}
