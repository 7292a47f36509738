/*
 * Asks a remote activation endpoint whether this computer may start the QR menu service. It
 * identifies the computer by a hashed device ID. CheckOnlineAsync builds a GET request from the
 * device ID and app version and parses the JSON reply, which may name the same field in several
 * ways. It turns the reply into an ActivationCheckResult whose CanStart flag gates startup.
 * Nothing is stored locally, so GetLocalStatus always reports an unchecked, blocked state, and
 * only an online check can allow startup.
 */
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace QRmenuService.Services;

public sealed class ActivationService
{
    /// <summary>
    /// Base address of the activation endpoint; BuildApiUrl appends all query parameters to it.
    /// </summary>
    private const string ApiUrl = "https://activation.example/qrmenu_activate.php";
    private const string DeviceType = "QRmenuService";
    /// <summary>
    /// Shared by the linked cancellation source and the HttpClient timeout, so a slow server ends
    /// the request after about five seconds either way.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Never throws for network or parse problems: every outcome comes back as a result object, and
    /// only a registered, unexpired reply sets CanStart to true.
    /// </summary>
    public async Task<ActivationCheckResult> CheckOnlineAsync(CancellationToken cancellationToken = default)
    {
        // Computed before the try block so that both failure handlers can still report the device
        // ID.
        var deviceId = GetDeviceId();

        try
        {
            // Linking to the caller's token means a cancel from the caller or the timeout both end
            // the request, and the offline handler catches either one.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(Timeout);

            var url = BuildApiUrl(deviceId);

            using var client = new HttpClient
            {
                Timeout = Timeout
            };

            client.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue
            {
                NoCache = true
            };

            var json = await client.GetStringAsync(url, cts.Token).ConfigureAwait(false);

            var options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };

            // An empty or "null" JSON body becomes an empty response, whose blank status then
            // normalizes to "unregistered" because success defaults to false.
            var res = JsonSerializer.Deserialize<ApiResponse>(json, options) ?? new ApiResponse();
            var status = NormalizeStatus(res.status, res.success);
            var message = res.message ?? "";
            var shopName = FirstNotEmpty(res.shop_name, res.shop, res.client_name);
            // Takes the first non-blank value of the three alternative expiry field names; a
            // missing or unparsable value yields null, which counts as no expiry.
            var expireDate = ParseExpireDate(FirstNotEmpty(res.expire_date, res.expireDate, res.expires_at));

            // Only calendar dates are compared, so an expiry that falls on today's local date
            // still counts as valid until the next day.
            var expired = expireDate.HasValue && expireDate.Value.Date < DateTimeOffset.Now.Date;

            if (IsRegisteredStatus(status) && !expired)
            {
                return new ActivationCheckResult
                {
                    CanStart = true,
                    DeviceId = deviceId,
                    DeviceType = DeviceType,
                    Status = "registered",
                    Message = string.IsNullOrWhiteSpace(message) ? "设备已注册" : message,
                    ShopName = shopName,
                    Version = GetAppVersion(),
                    ExpireDate = expireDate,
                    LastCheckTime = DateTimeOffset.Now,
                    FromLocalCache = false,
                    LocalCacheSaved = false,
                    IsNetworkError = false
                };
            }

            // An expired date overrides whatever status the server sent, including a registered
            // one, and always uses the fixed renewal message.
            var blockedStatus = expired ? "expired" : status;
            var blockedMessage = expired
                ? "授权已到期，请续费后重新检测。"
                : (string.IsNullOrWhiteSpace(message)
                    ? GetDefaultBlockedMessage(status)
                    : message);

            return new ActivationCheckResult
            {
                CanStart = false,
                DeviceId = deviceId,
                DeviceType = DeviceType,
                Status = blockedStatus,
                Message = blockedMessage,
                ShopName = shopName,
                Version = GetAppVersion(),
                ExpireDate = expireDate,
                LastCheckTime = DateTimeOffset.Now,
                FromLocalCache = false,
                LocalCacheSaved = false,
                IsNetworkError = false
            };
        }
        catch (Exception ex) when (
            ex is HttpRequestException ||
            ex is TaskCanceledException ||
            ex is IOException ||
            ex is OperationCanceledException)
        {
            return Fail(
                deviceId,
                "offline",
                "暂无网络连接，二维码点单服务未启动。程序将每 1 分钟自动重新检测服务器连接。",
                true);
        }
        catch (Exception ex)
        {
            return Fail(
                deviceId,
                "error",
                "授权检测失败：" + ex.GetBaseException().Message,
                false);
        }
    }

    public ActivationCheckResult GetLocalStatus()
    {
        var deviceId = GetDeviceId();

        return new ActivationCheckResult
        {
            CanStart = false,
            DeviceId = deviceId,
            DeviceType = DeviceType,
            Status = "not_checked",
            Message = "本机不保存授权缓存，请点击重新检测从服务器获取授权状态。",
            Version = GetAppVersion(),
            LastCheckTime = DateTimeOffset.Now,
            FromLocalCache = false,
            LocalCacheSaved = false,
            IsNetworkError = false
        };
    }

    private static ActivationCheckResult Fail(string deviceId, string status, string message, bool isNetworkError)
    {
        return new ActivationCheckResult
        {
            CanStart = false,
            DeviceId = deviceId,
            DeviceType = DeviceType,
            Status = status,
            Message = message,
            Version = GetAppVersion(),
            LastCheckTime = DateTimeOffset.Now,
            FromLocalCache = false,
            LocalCacheSaved = false,
            IsNetworkError = isNetworkError
        };
    }

    private static string BuildApiUrl(string deviceId)
    {
        var version = GetAppVersion();
        var computerName = Environment.MachineName;

        // Each value is URL-escaped; DeviceType is sent twice, as device_type and as app.
        return
            $"{ApiUrl}?device_id={Uri.EscapeDataString(deviceId)}" +
            $"&device_type={Uri.EscapeDataString(DeviceType)}" +
            $"&app={Uri.EscapeDataString(DeviceType)}" +
            $"&version={Uri.EscapeDataString(version)}" +
            $"&computer_name={Uri.EscapeDataString(computerName)}";
    }

    /// <summary>
    /// Joins machine GUID, Windows product ID, machine name and primary MAC with '|' and hashes
    /// them with SHA-256, giving "QR_" plus 64 uppercase hex digits. Any source that cannot be read
    /// contributes an empty string, so an ID is still produced. Changing the order, separator or
    /// any input changes the ID sent to the server.
    /// </summary>
    public string GetDeviceId()
    {
        var guid = ReadMachineGuid();
        var productId = ReadWindowsProductId();
        var mac = ReadPrimaryMac();
        var machineName = Environment.MachineName;

        var raw = $"{guid}|{productId}|{machineName}|{mac}";

        using var sha = SHA256.Create();
        var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
        return "QR_" + Convert.ToHexString(bytes);
    }

    private static string ReadMachineGuid()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            var value = key?.GetValue("MachineGuid")?.ToString();
            if (!string.IsNullOrWhiteSpace(value))
                return value.Trim();
        }
        catch
        {
        }

        return "";
    }

    private static string ReadWindowsProductId()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            var value = key?.GetValue("ProductId")?.ToString();
            if (!string.IsNullOrWhiteSpace(value))
                return value.Trim();
        }
        catch
        {
        }

        return "";
    }

    /// <summary>
    /// Considers only adapters that are up and are not loopback or tunnel, ordered Ethernet first
    /// and then by name. As a result, the chosen MAC, and with it the device ID, can change when an
    /// adapter goes up or down.
    /// </summary>
    private static string ReadPrimaryMac()
    {
        try
        {
            var mac = NetworkInterface.GetAllNetworkInterfaces()
                .Where(x => x.OperationalStatus == OperationalStatus.Up)
                .Where(x => x.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Where(x => x.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                .OrderBy(x => x.NetworkInterfaceType == NetworkInterfaceType.Ethernet ? 0 : 1)
                .ThenBy(x => x.Name)
                .Select(x => x.GetPhysicalAddress()?.ToString() ?? "")
                .FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));

            return mac ?? "";
        }
        catch
        {
        }

        return "";
    }

    private static bool IsRegisteredStatus(string? status)
    {
        status = (status ?? "").Trim().ToLowerInvariant();

        // Expects a value already trimmed and lowercased by NormalizeStatus; these five spellings
        // are the only ones that allow startup.
        return status is "registered" or "active" or "approved" or "ok" or "已注册";
    }

    /// <summary>
    /// A blank status falls back on the success flag, the known Chinese labels map to English
    /// keywords, and anything else is passed through lowercased. For example, "Active" becomes
    /// "active", which IsRegisteredStatus accepts.
    /// </summary>
    private static string NormalizeStatus(string? status, bool success)
    {
        var s = (status ?? "").Trim();

        if (string.IsNullOrWhiteSpace(s))
            return success ? "registered" : "unregistered";

        if (s.Equals("已注册", StringComparison.OrdinalIgnoreCase))
            return "registered";

        if (s.Equals("未注册", StringComparison.OrdinalIgnoreCase))
            return "unregistered";

        if (s.Equals("待审核", StringComparison.OrdinalIgnoreCase))
            return "pending";

        if (s.Equals("禁用", StringComparison.OrdinalIgnoreCase))
            return "disabled";

        if (s.Equals("到期", StringComparison.OrdinalIgnoreCase))
            return "expired";

        return s.ToLowerInvariant();
    }

    /// <summary>
    /// Used only when the server gave no message; statuses without their own text get the generic
    /// blocked message.
    /// </summary>
    private static string GetDefaultBlockedMessage(string status)
    {
        return status switch
        {
            "pending" => "设备注册信息已提交，正在等待审核。",
            "disabled" => "设备已被禁用，请联系授权管理员。",
            "expired" => "授权已到期，请续费后重新检测。",
            "unregistered" => "当前电脑尚未注册，请复制设备码到授权后台登记。",
            _ => "设备未注册或当前状态不允许启动二维码点单服务。"
        };
    }

    /// <summary>
    /// Returns null both for the "permanent" markers and for text that neither parser accepts, so
    /// callers treat both as never expiring. Parsing uses the current culture.
    /// </summary>
    private static DateTimeOffset? ParseExpireDate(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        text = text.Trim();

        if (text.Equals("permanent", StringComparison.OrdinalIgnoreCase) ||
            text.Equals("永久", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        if (DateTimeOffset.TryParse(text, out var dt))
            return dt;

        if (DateTime.TryParse(text, out var dt2))
            return new DateTimeOffset(dt2);

        return null;
    }

    /// <summary>
    /// Returns the first non-blank value trimmed, or an empty string when all are blank or null.
    /// </summary>
    private static string FirstNotEmpty(params string?[] values)
    {
        foreach (var v in values)
        {
            if (!string.IsNullOrWhiteSpace(v))
                return v.Trim();
        }

        return "";
    }

    private static string GetAppVersion()
    {
        try
        {
            var version = typeof(ActivationService).Assembly.GetName().Version;
            if (version != null)
                return version.ToString();
        }
        catch
        {
        }

        // Fallback used when the assembly carries no version.
        return "1.0.0.0";
    }

    /// <summary>
    /// Defaults make an object built without setting Status read as "error" with CanStart false.
    /// </summary>
    public sealed class ActivationCheckResult
    {
        public bool CanStart { get; init; }

        public string DeviceId { get; init; } = "";

        public string DeviceType { get; init; } = ActivationService.DeviceType;

        public string Status { get; init; } = "error";

        public string Message { get; init; } = "";

        public string ShopName { get; init; } = "";

        public string Version { get; init; } = GetAppVersion();

        public DateTimeOffset? ExpireDate { get; init; }

        public DateTimeOffset? LastCheckTime { get; init; }

        public bool FromLocalCache { get; init; }

        public bool LocalCacheSaved { get; init; }

        public bool IsNetworkError { get; init; }
    }

    /// <summary>
    /// Property names match the server's JSON keys; several pairs hold the same value under
    /// different names, and CheckOnlineAsync takes the first one that is filled.
    /// </summary>
    private sealed class ApiResponse
    {
        public bool success { get; set; }

        public string? status { get; set; }

        public string? message { get; set; }

        public string? device_id { get; set; }

        public string? device_type { get; set; }

        public string? shop_name { get; set; }

        public string? shop { get; set; }

        public string? client_name { get; set; }

        public string? expire_date { get; set; }

        public string? expireDate { get; set; }

        public string? expires_at { get; set; }
    }
}
