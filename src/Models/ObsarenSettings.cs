/*
 * Holds the parts of a database connection and a printer's IP, port and paper width; every field
 * defaults to empty, false or zero.
 */
namespace QRmenuService.Models;

public class ObsarenSettings
{
    public string SqlServer { get; set; } = "";
    public string Database { get; set; } = "";
    public string User { get; set; } = "";
    public string Password { get; set; } = "";
    public bool Encrypt { get; set; }
    public bool TrustServerCertificate { get; set; }
    public int TimeoutSeconds { get; set; }
    public string? BudgetPrinterIp { get; set; } = "";
    public int BudgetPrinterPort { get; set; }
    public int PaperWidthMm { get; set; }
}
