/*
 * Appends timestamped lines to Data/qrmenu.log under the application's base directory, creating
 * the folder on demand. It can also cut the file down to its most recent days. A single lock makes
 * writes and trimming within one process take turns. Every file error is swallowed, so logging
 * never throws to callers.
 */
namespace QRmenuService.Services;

public static class AppLog
{
    private static readonly object LockObj = new();

    private static string LogDir
    {
        get
        {
            var dir = Path.Combine(AppContext.BaseDirectory, "Data");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    private static string LogFile => Path.Combine(LogDir, "qrmenu.log");

    /// <summary>
    /// Each line starts with a 21-character "[yyyy-MM-dd HH:mm:ss]" stamp, which TryParseLineTime
    /// depends on when trimming.
    /// </summary>
    public static void Write(string message)
    {
        try
        {
            lock (LockObj)
                File.AppendAllText(LogFile, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
        }
        catch
        {
        }
    }

    /// <summary>
    /// The full exception text spans several lines, and only the first of them carries a timestamp.
    /// </summary>
    public static void Write(Exception ex, string title = "ERROR")
        => Write($"{title}: {ex.GetBaseException().Message}{Environment.NewLine}{ex}");

    /// <summary>
    /// Values of zero or below are treated as 3 days.
    /// </summary>
    public static void TrimToLastDays(int days)
    {
        try
        {
            if (days <= 0)
                days = 3;

            var file = LogFile;
            if (!File.Exists(file))
                return;

            var cutoff = DateTime.Now.AddDays(-days);

            lock (LockObj)
            {
                var lines = File.ReadAllLines(file).ToList();
                if (lines.Count == 0)
                    return;

                var keepLines = new List<string>();
                // Lines without a timestamp, such as stack trace lines, follow the keep decision
                // of the last stamped line above them. Lines before any stamp are kept, because
                // this starts true.
                var currentKeep = true;

                foreach (var line in lines)
                {
                    if (TryParseLineTime(line, out var t))
                    {
                        currentKeep = t >= cutoff;
                    }

                    if (currentKeep)
                        keepLines.Add(line);
                }

                File.WriteAllLines(file, keepLines);
            }
        }
        catch
        {
        }
    }

    private static bool TryParseLineTime(string line, out DateTime time)
    {
        time = default;

        try
        {
            // A stamped line is at least 21 characters long: '[' at index 0, the 19-character
            // time, and ']' at index 20.
            if (string.IsNullOrWhiteSpace(line) || line.Length < 21)
                return false;

            if (line[0] != '[' || line[20] != ']')
                return false;

            var str = line.Substring(1, 19);
            return DateTime.TryParseExact(
                str,
                "yyyy-MM-dd HH:mm:ss",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out time);
        }
        catch
        {
            return false;
        }
    }
}
