/*
 * Turns a table's QR cart into order lines, and runs the delivery ("Domicilio") login by emailed
 * code along with its zone, address and customer lookups. SubmitQrOrderAsync checks the config and
 * takes a non-blocking lock per desk and hold. Inside one serializable transaction it confirms the
 * page's hold is still current, copies the cart rows into HoldDetail while relinking combo
 * children to their parents, clears the cart and bumps its version, and commits. Only after the
 * commit does it optionally send the new lines to the kitchen. Login state lives in two in-memory
 * dictionaries: SendCode stores a code under the normalized email, and VerifyCode consumes it and
 * records an HMAC token that ValidDomicilioLogin accepts.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using QRmenuService.Models;

namespace QRmenuService.Services;

public partial class ObsarenRepository
{
    /// <summary>
    /// Returns the hold id the lines were written to. The checks run in order: desk, hold, whether
    /// ordering is allowed, then receive time, all before any lock or connection is taken.
    /// </summary>
    public async Task<int> SubmitQrOrderAsync(QrSubmitOrderRequest req)
    {
        if (req.DeskId <= 0) throw new InvalidOperationException("缺少桌台信息。");
        // The "TABLE_CHANGED" code is the same one thrown below when the page's hold is stale, so
        // the client can handle both cases the same way.
        if (req.HoldId <= 0) throw new InvalidOperationException("TABLE_CHANGED");
        var cfg = await GetQrConfigAsync();
        if (!cfg.AllowOrder) throw new InvalidOperationException("当前未开放二维码下单。");
        if (!IsReceiveTimeAllowed(cfg.ReceiveTimeJson)) throw new InvalidOperationException("当前不在接单时间内，暂时不能发送订单。");
        await EnsureQrSchemaAsync();

        // The key pairs desk and hold, e.g. desk 12 with hold 345 gives "12:345", so submits for
        // different holds never block each other.
        string lockKey = req.DeskId + ":" + req.HoldId;
        var submitLock = _qrSubmitLocks.GetOrAdd(lockKey, _ => new SemaphoreSlim(1, 1));
        // A zero timeout never waits. A second concurrent submit for the same key fails at once
        // with ORDER_SUBMITTING instead of queuing, so a double tap cannot copy the cart twice.
        bool locked = await submitLock.WaitAsync(0);
        if (!locked) throw new InvalidOperationException("ORDER_SUBMITTING");

        try
        {
            await using var conn = _db.CreateConnection();
            await conn.OpenAsync();
            await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(IsolationLevel.Serializable);
            // Tracks whether CommitAsync has run, so the catch block below knows whether a
            // rollback is still valid.
            bool committed = false;
            try
            {
                int pageHoldId = req.HoldId;
                // When the hold has changed, the page's cart rows are deleted and committed before
                // the throw, so the cleanup persists. The catch then sees committed=true and skips
                // the rollback.
                int currentHoldId = await GetCurrentQrHoldIdTx(conn, tx, req.DeskId);
                if (pageHoldId <= 0 || currentHoldId <= 0 || currentHoldId != pageHoldId)
                {
                    await ExecuteTx(conn, tx, "DELETE FROM dbo.QRCart WHERE DeskID=@d AND HoldID=@h", p => { p.AddWithValue("@d", req.DeskId); p.AddWithValue("@h", pageHoldId); });
                    await BumpQrCartVersionTx(conn, tx, req.DeskId);
                    await tx.CommitAsync();
                    committed = true;
                    throw new InvalidOperationException("TABLE_CHANGED");
                }

                // UPDLOCK with HOLDLOCK keeps these cart rows locked until commit, so they cannot
                // change while being copied. A combo child finds its parent only if the parent row
                // comes earlier in this ordering; otherwise its parent stays 0.
                var rows = await QueryTx(conn, tx, "SELECT * FROM dbo.QRCart WITH (UPDLOCK, HOLDLOCK) WHERE DeskID=@d AND HoldID=@h ORDER BY DisplayOrder, CartID", p =>
                {
                    p.AddWithValue("@d", req.DeskId);
                    p.AddWithValue("@h", pageHoldId);
                });
                // An empty cart throws before any insert, and the catch rolls the transaction
                // back.
                if (rows.Count == 0) throw new InvalidOperationException("购物车为空。");

                await EnsureKitchenTaskCreatedColumnTx(conn, tx);
                // These probes let one code path work on HoldDetail tables with or without the
                // combo columns. The flags decide which extra columns the insert writes.
                bool hasComboMain = await ColumnExistsTx(conn, tx, "HoldDetail", "IsComboMain");
                bool hasComboParent = await ColumnExistsTx(conn, tx, "HoldDetail", "ComboParentDetailID");
                bool hasComboGroup = await ColumnExistsTx(conn, tx, "HoldDetail", "ComboGroupName");
                bool hasComboExtra = await ColumnExistsTx(conn, tx, "HoldDetail", "ComboExtraPrice");

                // detailIdByCartId maps a cart id to its new HoldDetailID for parent lookups.
                // detailIds collects the ids for the kitchen send.
                var detailIdByCartId = new Dictionary<int, int>();
                var detailIds = new List<int>();
                foreach (var r in rows)
                {
                    int parent = 0;
                    // Example: cart row 7 (a combo main) is inserted as detail 901. Cart row 8,
                    // with ComboParentCartID 7, is then written with parent 901.
                    if (r["ComboParentCartID"] != null && detailIdByCartId.TryGetValue(I(r["ComboParentCartID"]), out int p)) parent = p;
                    int detailId = await InsertQrCartHoldDetail(conn, tx, pageHoldId, r, parent, hasComboMain, hasComboParent, hasComboGroup, hasComboExtra);
                    // A zero id means none was read back, so that row is neither used as a parent
                    // nor sent to the kitchen.
                    if (detailId > 0)
                    {
                        detailIdByCartId[I(r["CartID"])] = detailId;
                        detailIds.Add(detailId);
                    }
                }
                // The cart is emptied and its version bumped in the same transaction as the
                // inserts, so no client sees both the cart and the order lines.
                await ExecuteTx(conn, tx, "DELETE FROM dbo.QRCart WHERE DeskID=@d AND HoldID=@h", p => { p.AddWithValue("@d", req.DeskId); p.AddWithValue("@h", pageHoldId); });
                await BumpQrCartVersionTx(conn, tx, req.DeskId);
                // These run before the commit, so the hold and desk updates are saved atomically
                // with the new lines.
                await RefreshTotals(conn, tx, pageHoldId);
                await SyncDesk(conn, tx, pageHoldId, 1);
                await TouchDesk(conn, tx, pageHoldId);
                await tx.CommitAsync();
                committed = true;
                // An exception from the kitchen send reaches the catch with committed=true, so it
                // is rethrown without a rollback and the order stays saved.
                if (cfg.AutoSendKitchen)
                {
                    // 事务已提交后再发送厨房，避免 DETAIL_NOT_SAVED / 空白叫号
                    await SendKitchenDetailsAsync(req.DeskId, detailIds, "QRmenu");
                }
                return pageHoldId;
            }
            catch
            {
                // A rollback after a commit would itself throw and hide the original exception.
                if (!committed) await tx.RollbackAsync();
                throw;
            }
        }
        finally
        {
            // A CurrentCount of 1 after release means nobody holds the semaphore, so its key is
            // removed to keep the dictionary from growing.
            submitLock.Release();
            if (submitLock.CurrentCount == 1)
            {
                // 最后一个持有者释放时顺手清理过期 key，避免字典无限增长
                _qrSubmitLocks.TryRemove(lockKey, out _);
            }
        }
    }

    /// <summary>
    /// Builds the HoldDetail INSERT and appends only the combo columns that exist. Inside the
    /// caller's transaction, it returns the largest HoldDetailID for the hold as the new row's id.
    /// </summary>
    private async Task<int> InsertQrCartHoldDetail(SqlConnection conn, SqlTransaction tx, int holdId, Dictionary<string, object?> r, int comboParentDetailId, bool hasComboMain, bool hasComboParent, bool hasComboGroup, bool hasComboExtra)
    {
        var cols = new List<string>();
        var vals = new List<string>();
        if (hasComboMain) { cols.Add("IsComboMain"); vals.Add("@cm"); }
        if (hasComboParent) { cols.Add("ComboParentDetailID"); vals.Add("@cp"); }
        if (hasComboGroup) { cols.Add("ComboGroupName"); vals.Add("@cg"); }
        if (hasComboExtra) { cols.Add("ComboExtraPrice"); vals.Add("@ce"); }

        // The column list and the value list grow in the same order. For example, with only
        // IsComboMain and ComboExtraPrice present, they become ",IsComboMain,ComboExtraPrice" and
        // ",@cm,@ce".
        string extraCols = cols.Count == 0 ? "" : "," + string.Join(",", cols);
        string extraVals = vals.Count == 0 ? "" : "," + string.Join(",", vals);

        // HoldDetail 不插入 ReturnQty 和 CreateTime 列。
        await ExecuteTx(conn, tx, $@"INSERT INTO HoldDetail(HoldID, OrderNo, ProductID, ProductName, ProductName2, SplitNo, Qty, UnitPrice, DiscountRate, TaxRate, LineSubtotal, LineTax, LineTotal, IsSentToKitchen, IsPrepared, ItemRemark, isprint, KitchenTaskCreated, ordertime, printer, camarero, ReturnTime, ReqRate, LineaReq, CostPrice, CondimentText{extraCols})
VALUES(@h,@no,@pid,@pn,@pn2,@split,@qty,@up,@dr,@taxrate,@sub,@ltax,@total,0,0,@remark,0,0,NULL,@printer,@user,NULL,@req,@lineareq,@cost,@cond{extraVals})", p =>
        {
            // New lines start with IsSentToKitchen, IsPrepared, isprint and KitchenTaskCreated at
            // 0, and ordertime and ReturnTime as NULL, all fixed in the SQL text.
            p.AddWithValue("@h", holdId);
            p.AddWithValue("@no", I(r["OrderNo"]));
            p.AddWithValue("@pid", I(r["ProductID"]));
            p.AddWithValue("@pn", S(r["ProductName"]));
            // Blank text is stored as NULL. The explicit NVarChar sizes give fixed parameter types
            // instead of inferred ones.
            p.Add("@pn2", SqlDbType.NVarChar, 200).Value = string.IsNullOrWhiteSpace(S(r["ProductName2"])) ? DBNull.Value : S(r["ProductName2"]);
            // A SplitNo of zero or less is written as 1.
            p.AddWithValue("@split", I(r["SplitNo"]) <= 0 ? 1 : I(r["SplitNo"]));
            p.AddWithValue("@qty", D(r["Qty"]));
            p.AddWithValue("@up", D(r["UnitPrice"]));
            p.AddWithValue("@dr", D(r["DiscountRate"]));
            p.AddWithValue("@taxrate", D(r["TaxRate"]));
            p.AddWithValue("@sub", D(r["LineSubtotal"]));
            p.AddWithValue("@ltax", D(r["LineTax"]));
            p.AddWithValue("@total", D(r["LineTotal"]));
            p.Add("@remark", SqlDbType.NVarChar, 500).Value = string.IsNullOrWhiteSpace(S(r["ItemRemark"])) ? DBNull.Value : S(r["ItemRemark"]);
            p.AddWithValue("@printer", S(r["printer"]));
            // Every line is recorded under the same fixed user string, not a staff member.
            p.AddWithValue("@user", "QRmenu");
            p.AddWithValue("@req", D(r["ReqRate"]));
            p.AddWithValue("@lineareq", D(r["LineaReq"]));
            p.AddWithValue("@cost", D(r["CostPrice"]));
            p.Add("@cond", SqlDbType.NVarChar, 500).Value = string.IsNullOrWhiteSpace(S(r["CondimentText"])) ? DBNull.Value : S(r["CondimentText"]);
            // IsComboMain is normalized, so any value other than 1 is written as 0.
            if (hasComboMain) p.AddWithValue("@cm", I(r["IsComboMain"]) == 1 ? 1 : 0);
            // A parent id of 0 (no parent found) is written as NULL.
            if (hasComboParent) p.Add("@cp", SqlDbType.Int).Value = comboParentDetailId > 0 ? comboParentDetailId : DBNull.Value;
            if (hasComboGroup) p.Add("@cg", SqlDbType.NVarChar, 100).Value = string.IsNullOrWhiteSpace(S(r["ComboGroupName"])) ? DBNull.Value : S(r["ComboGroupName"]);
            if (hasComboExtra) p.AddWithValue("@ce", D(r["ComboExtraPrice"]));
        });
        // ISNULL makes this 0 when the hold has no rows, so the caller skips the mapping.
        object? idObj = await ScalarTx(conn, tx, "SELECT ISNULL(MAX(HoldDetailID),0) FROM HoldDetail WHERE HoldID=@h", p => { p.AddWithValue("@h", holdId); });
        return Convert.ToInt32(idObj ?? 0);
    }

    /// <summary>
    /// Returns "dpapi:" followed by base64 of the DPAPI CurrentUser-protected UTF-8 bytes. Blank
    /// input gives "". Input already carrying the prefix is returned unchanged, so repeated calls
    /// do not wrap it twice. If protection fails, the plain text is returned.
    /// </summary>
    private static string EncryptQrSecret(string? plain)
    {
        plain = plain ?? "";
        if (string.IsNullOrWhiteSpace(plain)) return "";
        if (plain.StartsWith("dpapi:", StringComparison.OrdinalIgnoreCase)) return plain;
        try
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(plain);
            var protectedBytes = System.Security.Cryptography.ProtectedData.Protect(bytes, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            return "dpapi:" + Convert.ToBase64String(protectedBytes);
        }
        catch
        {
            return plain;
        }
    }

    /// <summary>
    /// Values without the prefix are returned as stored. Substring(6) drops the six-character
    /// "dpapi:" prefix. A failed unprotect, for example under another Windows user, since
    /// CurrentUser scope is used, returns "".
    /// </summary>
    private static string DecryptQrSecret(string? saved)
    {
        saved = saved ?? "";
        if (string.IsNullOrWhiteSpace(saved)) return "";
        if (!saved.StartsWith("dpapi:", StringComparison.OrdinalIgnoreCase)) return saved;
        try
        {
            var protectedBytes = Convert.FromBase64String(saved.Substring(6));
            var bytes = System.Security.Cryptography.ProtectedData.Unprotect(protectedBytes, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            return System.Text.Encoding.UTF8.GetString(bytes);
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// This form is the key for codes and tokens, and it matches the LOWER(Email) comparisons in
    /// the SQL below.
    /// </summary>
    private static string NormalizeEmail(string? email)
    {
        return (email ?? "").Trim().ToLowerInvariant();
    }


    /// <summary>
    /// The token is deterministic: the same email and key always give the same 64-character
    /// lowercase hex string, since HMAC-SHA256 yields 32 bytes.
    /// </summary>
    private static string NewDomicilioToken(string? email)
    {
        email = NormalizeEmail(email);
        using var hmac = new System.Security.Cryptography.HMACSHA256(_domicilioTokenKey);
        var bytes = hmac.ComputeHash(System.Text.Encoding.UTF8.GetBytes("OBSAREN_QRMENU_DOMICILIO_LOGIN_V1|" + email));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>
    /// Returns a fixed pseudo-table (deskId 0, holdId 1) with categories and allergens. allow is
    /// always true, while enabled and reason come from DomicilioOrderEnabled.
    /// </summary>
    public async Task<object> QrDomicilioBootstrapAsync()
    {
        await EnsureQrSchemaAsync();
        var cfg = await GetQrConfigAsync();
        var allergens = await AllergensAsync();
        var cats = await CategoriesAsync();
        return new
        {
            config = cfg,
            allow = true,
            enabled = cfg.DomicilioOrderEnabled,
            reason = cfg.DomicilioOrderEnabled ? "" : "当前暂不接受 Domicilio 订单。",
            allergens,
            table = new { deskId = 0, deskName = "Domicilio", deskShowName = "Domicilio", holdId = 1, ok = true, version = 0, reason = "" },
            categories = cats
        };
    }

    /// <summary>
    /// A NULL IsActive counts as active. Zones with an empty post code are excluded, and the rest
    /// are ordered by SortNo, then post code.
    /// </summary>
    public async Task<List<object>> DomicilioZonesAsync()
    {
        await EnsureQrSchemaAsync();
        var rows = await _db.QueryAsync(@"SELECT ZoneID, ISNULL(ZoneName,'') AS ZoneName, ISNULL(PostCode,'') AS PostCode, ISNULL(DeliveryFee,0) AS DeliveryFee
FROM dbo.DomicilioAddressZone
WHERE ISNULL(IsActive,1)=1 AND ISNULL(PostCode,'')<>''
ORDER BY ISNULL(SortNo,0), PostCode, ZoneID");
        return rows.Select(r => (object)new
        {
            zoneId = I(r["ZoneID"]),
            zoneName = S(r["ZoneName"]),
            postCode = S(r["PostCode"]),
            deliveryFee = D(r["DeliveryFee"])
        }).ToList();
    }

    /// <summary>
    /// The 60-second check uses the previous state's LastSentAt. A new state then replaces it,
    /// which also resets the attempt count.
    /// </summary>
    public async Task<object> DomicilioSendCodeAsync(DomicilioSendCodeRequest req)
    {
        await EnsureQrSchemaAsync();
        var email = NormalizeEmail(req.Email);
        if (string.IsNullOrWhiteSpace(email) || !email.Contains('@')) throw new InvalidOperationException("邮箱格式不正确。");
        if (_domicilioCodes.TryGetValue(email, out var old) && DateTime.Now.Subtract(old.LastSentAt).TotalSeconds < 60)
            throw new InvalidOperationException("验证码已发送，请 60 秒后再试。");

        var cfg = await GetQrConfigAsync();
        if (string.IsNullOrWhiteSpace(cfg.SmtpHost) || string.IsNullOrWhiteSpace(cfg.SmtpUser) || string.IsNullOrWhiteSpace(cfg.SmtpPassword))
            throw new InvalidOperationException("后台未设置 SMTP 邮箱验证码参数。");

        // Draws from 0 to 999999 with the cryptographic RNG and pads to six digits, e.g. 4821
        // becomes "004821".
        var code = System.Security.Cryptography.RandomNumberGenerator.GetInt32(0, 1000000).ToString("000000");
        _domicilioCodes[email] = new DomicilioCodeState(code, DateTime.Now.AddMinutes(5), DateTime.Now);

        // 验证码保存在内存，邮件异步发送并立即返回，避免阻塞登录页。
        _ = Task.Run(async () =>
        {
            try
            {
                // This is fire-and-forget: a failed send is only logged, and the caller has
                // already received success=true.
                await SendDomicilioCodeEmailAsync(cfg, email, code);
            }
            catch (Exception ex)
            {
                AppLog.Write(ex, "发送 Domicilio 邮箱验证码失败：" + email);
            }
        });

        // 300 and 60 mirror AddMinutes(5) and the 60-second resend check above, so change them
        // together.
        return new { success = true, sent = true, expiresInSeconds = 300, resendInSeconds = 60 };
    }

    /// <summary>
    /// The sender address is the SMTP user. A port of zero or less falls back to 587.
    /// </summary>
    private static async Task SendDomicilioCodeEmailAsync(QrConfigDto cfg, string email, string code)
    {
        var from = new System.Net.Mail.MailAddress(cfg.SmtpUser, string.IsNullOrWhiteSpace(cfg.SmtpFromName) ? "OBSAREN Domicilio" : cfg.SmtpFromName, System.Text.Encoding.UTF8);
        using var msg = new System.Net.Mail.MailMessage
        {
            From = from,
            Subject = "OBSAREN Domicilio código de verificación",
            Body = "Su código de verificación es: " + code + "\r\n\r\nEl código caduca en 5 minutos.",
            BodyEncoding = System.Text.Encoding.UTF8
        };
        msg.To.Add(email);
        using var smtp = new System.Net.Mail.SmtpClient(cfg.SmtpHost, cfg.SmtpPort <= 0 ? 587 : cfg.SmtpPort)
        {
            EnableSsl = cfg.SmtpEnableSsl,
            Credentials = new System.Net.NetworkCredential(cfg.SmtpUser, cfg.SmtpPassword)
        };
        await smtp.SendMailAsync(msg);
    }

    /// <summary>
    /// Sends a timestamped test mail to ReceiveEmail. Unlike the code email, this awaits the send,
    /// so SMTP errors reach the caller.
    /// </summary>
    public async Task<object> TestDomicilioSmtpAsync()
    {
        await EnsureQrSchemaAsync();
        var cfg = await GetQrConfigAsync();
        if (string.IsNullOrWhiteSpace(cfg.ReceiveEmail) || !cfg.ReceiveEmail.Contains('@'))
            throw new InvalidOperationException("请先设置收件邮箱。");
        if (string.IsNullOrWhiteSpace(cfg.SmtpHost) || string.IsNullOrWhiteSpace(cfg.SmtpUser) || string.IsNullOrWhiteSpace(cfg.SmtpPassword))
            throw new InvalidOperationException("请先设置 SMTP 参数。");
        var from = new System.Net.Mail.MailAddress(cfg.SmtpUser, string.IsNullOrWhiteSpace(cfg.SmtpFromName) ? "OBSAREN Domicilio" : cfg.SmtpFromName, System.Text.Encoding.UTF8);
        using var msg = new System.Net.Mail.MailMessage
        {
            From = from,
            Subject = "OBSAREN QRmenu SMTP test",
            Body = "SMTP test OK: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            BodyEncoding = System.Text.Encoding.UTF8
        };
        msg.To.Add(cfg.ReceiveEmail);
        using var smtp = new System.Net.Mail.SmtpClient(cfg.SmtpHost, cfg.SmtpPort <= 0 ? 587 : cfg.SmtpPort);
        smtp.EnableSsl = cfg.SmtpEnableSsl;
        smtp.Credentials = new System.Net.NetworkCredential(cfg.SmtpUser, cfg.SmtpPassword);
        await smtp.SendMailAsync(msg);
        return new { success = true, sentTo = cfg.ReceiveEmail };
    }

    /// <summary>
    /// The conditions short-circuit, so attempts are counted only for a present, unexpired code.
    /// The sixth try fails even with the correct code. Interlocked keeps concurrent tries counted
    /// once each.
    /// </summary>
    public async Task<object> DomicilioVerifyCodeAsync(DomicilioVerifyCodeRequest req)
    {
        await EnsureQrSchemaAsync();
        var email = NormalizeEmail(req.Email);
        var code = (req.Code ?? "").Trim();
        if (!_domicilioCodes.TryGetValue(email, out var state) || state.ExpiresAt < DateTime.Now || Interlocked.Increment(ref state.Attempts) > 5 || state.Code != code)
            throw new InvalidOperationException("验证码错误或已过期。");

        // On success the code is removed, so it cannot be reused.
        _domicilioCodes.TryRemove(email, out _);
        int customerId = 0;
        // Picks the newest enabled customer with this email. If none exists, the login still
        // succeeds with customerId 0 and empty phone and name.
        var rows = await _db.QueryAsync("SELECT TOP 1 CustomerID, ISNULL(Phone,'') AS Phone, ISNULL(CustomerName,'') AS CustomerName FROM dbo.DomicilioCustomer WHERE ISNULL(Enabled,1)=1 AND LOWER(ISNULL(Email,''))=@e ORDER BY CustomerID DESC", p => p.AddWithValue("@e", email));
        var row = rows.FirstOrDefault();
        string phone = "", name = "";
        if (row != null)
        {
            customerId = I(row["CustomerID"]);
            phone = S(row["Phone"]);
            name = S(row["CustomerName"]);
        }
        var token = NewDomicilioToken(email);
        // Because the token is deterministic, logging in again overwrites the same entry.
        _domicilioLogins[token] = new DomicilioLoginState(email, customerId, DateTime.Now);
        return new { token, customer = new { customerId, email, phone, name } };
    }

    /// <summary>
    /// A token equal to the recomputed HMAC for the email (case-insensitive) passes even without a
    /// stored entry. Otherwise a stored login for the same email is required.
    /// </summary>
    private bool ValidDomicilioLogin(string? token, string? email)
    {
        email = NormalizeEmail(email);
        if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(email) || !email.Contains('@')) return false;
        if (string.Equals(token, NewDomicilioToken(email), StringComparison.OrdinalIgnoreCase)) return true;
        return _domicilioLogins.TryGetValue(token, out var login) && string.Equals(login.Email, email, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns enabled addresses of any customer row with this email, default first and then
    /// newest. A missing zone gives an empty name and a fee of 0.
    /// </summary>
    public async Task<object> DomicilioAddressesAsync(string? token, string? email)
    {
        await EnsureQrSchemaAsync();
        email = NormalizeEmail(email);
        if (!ValidDomicilioLogin(token, email)) throw new InvalidOperationException("请先使用邮箱验证码登录。");
        var rows = await _db.QueryAsync(@"SELECT a.AddressID, ISNULL(a.ZoneID,0) AS ZoneID, ISNULL(z.ZoneName,'') AS ZoneName, ISNULL(a.PostCode,'') AS PostCode,
ISNULL(a.StreetName,'') AS StreetName, ISNULL(a.StreetNo,'') AS StreetNo, ISNULL(a.AddressText,'') AS AddressText, ISNULL(a.Remark,'') AS Remark, ISNULL(z.DeliveryFee,0) AS DeliveryFee
FROM dbo.DomicilioAddress a
INNER JOIN dbo.DomicilioCustomer c ON c.CustomerID=a.CustomerID
LEFT JOIN dbo.DomicilioAddressZone z ON z.ZoneID=a.ZoneID
WHERE ISNULL(a.Enabled,1)=1 AND LOWER(ISNULL(c.Email,''))=@e
ORDER BY ISNULL(a.IsDefault,0) DESC, a.AddressID DESC", p => p.AddWithValue("@e", email));
        return rows.Select(r => new DomicilioAddressDto
        {
            AddressId = I(r["AddressID"]),
            ZoneId = I(r["ZoneID"]),
            ZoneName = S(r["ZoneName"]),
            PostCode = S(r["PostCode"]),
            StreetName = S(r["StreetName"]),
            StreetNo = S(r["StreetNo"]),
            AddressText = S(r["AddressText"]),
            Remark = S(r["Remark"]),
            DeliveryFee = D(r["DeliveryFee"])
        }).ToList();
    }

    /// <summary>
    /// Resolves a customer id in three steps: match on email, else adopt a row with the same phone
    /// and no email, else insert a new row. The email match here does not filter on Enabled.
    /// </summary>
    private async Task<int> EnsureDomicilioCustomerTx(SqlConnection conn, SqlTransaction tx, string? email, string? phone, string? name)
    {
        email = NormalizeEmail(email);
        phone = (phone ?? "").Trim();
        name = (name ?? "").Trim();
        var rows = await QueryTx(conn, tx, "SELECT TOP 1 CustomerID FROM dbo.DomicilioCustomer WHERE LOWER(ISNULL(Email,''))=@e ORDER BY CustomerID DESC", p => p.AddWithValue("@e", email));
        var row = rows.FirstOrDefault();
        if (row != null)
        {
            int id = I(row["CustomerID"]);
            // Blank phone or name keeps the stored value, so an empty field never erases data.
            await ExecuteTx(conn, tx, "UPDATE dbo.DomicilioCustomer SET Phone=CASE WHEN @p<>'' THEN @p ELSE Phone END, CustomerName=CASE WHEN @n<>'' THEN @n ELSE CustomerName END, UpdateTime=GETDATE() WHERE CustomerID=@id", p =>
            {
                p.AddWithValue("@p", phone);
                p.AddWithValue("@n", name);
                p.AddWithValue("@id", id);
            });
            return id;
        }
        // With a blank phone, this matches a row whose Phone is the empty string and whose email
        // is empty.
        var samePhoneRows = await QueryTx(conn, tx, "SELECT TOP 1 CustomerID FROM dbo.DomicilioCustomer WHERE Phone=@p AND ISNULL(Email,'')='' ORDER BY CustomerID DESC", p => p.AddWithValue("@p", phone));
        var samePhone = samePhoneRows.FirstOrDefault();
        if (samePhone != null)
        {
            int id = I(samePhone["CustomerID"]);
            // The WHERE repeats the empty-email condition, so the email is set only if it is still
            // blank when the update runs.
            await ExecuteTx(conn, tx, "UPDATE dbo.DomicilioCustomer SET Email=@e, CustomerName=CASE WHEN @n<>'' THEN @n ELSE CustomerName END, UpdateTime=GETDATE() WHERE CustomerID=@id AND ISNULL(Email,'')=''", p =>
            {
                p.AddWithValue("@e", email);
                p.AddWithValue("@n", name);
                p.AddWithValue("@id", id);
            });
            return id;
        }
        await ExecuteTx(conn, tx, "INSERT INTO dbo.DomicilioCustomer(Phone, CustomerName, Remark, Enabled, CreateTime, Email) VALUES(@p,@n,'',1,GETDATE(),@e)", p =>
        {
            p.AddWithValue("@p", phone);
            p.AddWithValue("@n", name);
            p.AddWithValue("@e", email);
        });
        // Reads the new id back as the largest CustomerID with this email, or 0 if none is found.
        object? idObj = await ScalarTx(conn, tx, "SELECT ISNULL(MAX(CustomerID),0) FROM dbo.DomicilioCustomer WHERE Email=@e", p => p.AddWithValue("@e", email));
        return Convert.ToInt32(idObj ?? 0);
    }
}
