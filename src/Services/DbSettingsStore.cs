/*
 * Builds one settings object per Get call by layering three sources. Server, database, user and
 * password come from a dbconfig file found next to the executable or one folder above it.
 * Encryption, trust, timeout and printer defaults come from the "Obsaren" configuration section.
 * Printer values come from the Data JSON file that Save writes. Get and Save take the same lock,
 * so within one instance a read never overlaps a write. Get reads back only printer IP, port and
 * paper width from that file.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;

namespace QRmenuService.Services;

/// <summary>
/// 数据库设置集中在一处：来自 dbconfig 文件、appsettings 的 "Obsaren" 节和 Data/obsaren-settings.json。
/// </summary>
public class DbSettingsStore
{
    private readonly IConfiguration _config;
    private readonly IWebHostEnvironment _env;
    /// <summary>
    /// Fixed at construction and shared by Get and Save.
    /// </summary>
    private readonly string _file;

    // 服务 exe 所在文件夹，未知时用 BaseDirectory。
    private static string ExeDir
    {
        get
        {
            var proc = System.Environment.ProcessPath;
            if (!string.IsNullOrWhiteSpace(proc))
            {
                var d = System.IO.Path.GetDirectoryName(proc);
                if (!string.IsNullOrWhiteSpace(d)) return d;
            }
            // Trailing separators are trimmed so that Directory.GetParent in FindDbConfigPath
            // returns the real parent. For a path like "app\" it would otherwise return "app"
            // itself.
            return AppContext.BaseDirectory.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
        }
    }

    private readonly object _lock = new();

    public DbSettingsStore(IConfiguration config, IWebHostEnvironment env)
    {
        _config = config;
        _env = env;
        // Creating the folder up front lets Save's WriteAllText succeed on first use.
        Directory.CreateDirectory(Path.Combine(ExeDir, "Data"));
        _file = Path.Combine(ExeDir, "Data", "obsaren-settings.json");
    }

    public Models.ObsarenSettings Get()
    {
        lock (_lock)
        {
            // 1) server/db/user/pass 来自 dbconfig
            var p = ReadDbConfigSettings() ?? new Models.ObsarenSettings();

            // 2) encrypt/trust/timeout 来自 appsettings
            var appSettings = _config.GetSection("Obsaren").Get<Models.ObsarenSettings>() ?? new Models.ObsarenSettings();
            // These overwrite the values ReadDbConfigSettings set. If the section omits
            // TimeoutSeconds it reads as 0 and becomes 5, so dbconfig's 8 never survives.
            p.Encrypt = appSettings.Encrypt;
            p.TrustServerCertificate = appSettings.TrustServerCertificate;
            p.TimeoutSeconds = appSettings.TimeoutSeconds <= 0 ? 5 : appSettings.TimeoutSeconds;

            // 3) 打印机设置先来自 appsettings，再由 obsaren-settings.json 覆盖
            p.BudgetPrinterPort = appSettings.BudgetPrinterPort <= 0 ? 9100 : appSettings.BudgetPrinterPort;
            p.PaperWidthMm = appSettings.PaperWidthMm <= 0 ? 80 : appSettings.PaperWidthMm;

            // Only IP, port and width are taken from the file. A missing IP becomes "", and a
            // non-positive port or width keeps the configured value. Any read or parse error is
            // swallowed, leaving the configured values in place.
            if (File.Exists(_file))
            {
                try
                {
                    var fileText = File.ReadAllText(_file);
                    var filePrefs = JsonSerializer.Deserialize<Models.ObsarenSettings>(fileText, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    if (filePrefs != null)
                    {
                        p.BudgetPrinterIp = filePrefs.BudgetPrinterIp ?? "";
                        if (filePrefs.BudgetPrinterPort > 0) p.BudgetPrinterPort = filePrefs.BudgetPrinterPort;
                        if (filePrefs.PaperWidthMm > 0) p.PaperWidthMm = filePrefs.PaperWidthMm;
                    }
                }
                catch { }
            }
            return p;
        }
    }

    public void Save(Models.ObsarenSettings settings)
    {
        lock (_lock)
        {
            // Non-positive numbers get the same defaults Get uses (9100, 80, 5). Connection fields
            // are not copied, so the file holds model defaults for them.
            var pref = new Models.ObsarenSettings
            {
                BudgetPrinterIp = settings.BudgetPrinterIp ?? "",
                BudgetPrinterPort = settings.BudgetPrinterPort <= 0 ? 9100 : settings.BudgetPrinterPort,
                PaperWidthMm = settings.PaperWidthMm <= 0 ? 80 : settings.PaperWidthMm,
                TimeoutSeconds = settings.TimeoutSeconds <= 0 ? 5 : settings.TimeoutSeconds,
                Encrypt = settings.Encrypt,
                TrustServerCertificate = settings.TrustServerCertificate
            };
            var json = JsonSerializer.Serialize(pref, new JsonSerializerOptions { WriteIndented = true });
            // Replaces the whole file each time.
            File.WriteAllText(_file, json);
        }
    }

    /// <summary>读取 dbconfig（连接字符串或 key=value 行），返回含 server/db/user/pass 的 ObsarenSettings。</summary>
    private Models.ObsarenSettings? ReadDbConfigSettings()
    {
        var path = FindDbConfigPath();
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;

        var raw = File.ReadAllText(path, System.Text.Encoding.UTF8).Trim();
        try
        {
            // The text is parsed as a connection string only if it has both '=' and ';'. If it
            // fails to parse or lacks a data source or catalog, it falls through to line-by-line
            // parsing.
            if (raw.Contains("=", StringComparison.Ordinal) && raw.Contains(";", StringComparison.Ordinal))
            {
                var b = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(raw);
                if (!string.IsNullOrWhiteSpace(b.DataSource) && !string.IsNullOrWhiteSpace(b.InitialCatalog))
                {
                    return new Models.ObsarenSettings
                    {
                        SqlServer = b.DataSource!,
                        Database = b.InitialCatalog!,
                        User = b.UserID ?? "",
                        Password = b.Password ?? "",
                        Encrypt = false,
                        TrustServerCertificate = true,
                        TimeoutSeconds = 8,
                        BudgetPrinterPort = 9100,
                        PaperWidthMm = 80
                    };
                }
            }
        }
        catch { }

        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in File.ReadAllLines(path, System.Text.Encoding.UTF8))
        {
            var t = line.Trim();
            // Blank lines, lines starting with '#' or ';', and '[' section headers are skipped, so
            // INI-style files work.
            if (t.Length == 0 || t.StartsWith("#") || t.StartsWith(";") || t.StartsWith("[")) continue;
            var eq = t.IndexOf('=');
            if (eq <= 0) continue;
            // The split is at the first '=', so "Pwd=a=b" yields "a=b". A repeated key keeps its
            // last value.
            map[t[..eq].Trim()] = t[(eq + 1)..].Trim();
        }
        // Each lookup takes the first alias present, ignoring case, or "" when none exists.
        var serverStr = GetFirst(map, "Server", "SqlServer", "DataSource", "Data Source", "Host");
        var dbName = GetFirst(map, "Database", "DB", "InitialCatalog", "Initial Catalog");
        var user = GetFirst(map, "User", "UserID", "User ID", "Uid", "Username");
        var pass = DecodePassword(GetFirst(map, "Password", "Pwd"));
        if (string.IsNullOrWhiteSpace(serverStr) || string.IsNullOrWhiteSpace(dbName)) return null;
        return new Models.ObsarenSettings
        {
            SqlServer = serverStr!,
            Database = dbName!,
            User = user,
            Password = pass,
            Encrypt = false,
            TrustServerCertificate = true,
            TimeoutSeconds = 8,
            BudgetPrinterPort = 9100,
            PaperWidthMm = 80
        };
    }

    /// <summary>调试用：返回找到的 dbconfig 文件路径（第一个存在的）。</summary>
    public string? GetDbConfigPathForDebug()
    {
        return FindDbConfigPath();
    }

    private string? FindDbConfigPath()
    {
        var candidates = new List<string>();
        var exeDir = ExeDir;
        var parent = Directory.GetParent(exeDir)?.FullName; // 上一级文件夹
        // The parent folder is listed first, so a dbconfig there wins over one beside the
        // executable.
        if (!string.IsNullOrWhiteSpace(parent)) candidates.Add(Path.Combine(parent, "dbconfig"));
        candidates.Add(Path.Combine(exeDir, "dbconfig"));
        // Distinct drops duplicates ignoring case before the first existing file is picked. Null
        // when neither path exists.
        return candidates.Distinct(StringComparer.OrdinalIgnoreCase).FirstOrDefault(File.Exists);
    }

    private static string GetFirst(Dictionary<string, string> map, params string[] keys)
    {
        foreach (var k in keys)
            if (map.TryGetValue(k, out var v)) return v;
        return "";
    }

    private static string DecodePassword(string raw)
    {
        // Base64 编码的密码，否则为明文。
        if (string.IsNullOrWhiteSpace(raw)) return "";
        try
        {
            var b = Convert.FromBase64String(raw);
            // The decoder throws on invalid UTF-8, so bytes that are not text fall back to the raw
            // value.
            var s = new System.Text.UTF8Encoding(false, true).GetString(b);
            if (!string.IsNullOrEmpty(s)) return s;
        }
        catch
        {
            /* raw SQL PW*/
        }
        // Reached when the input is not Base64, not valid UTF-8, or decodes to empty. A plain
        // password that is also valid Base64 of valid UTF-8 is returned decoded.
        return raw;
    }
}
