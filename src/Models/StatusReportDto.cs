/*
 * The current service status together with recent health checks. StatusReportDto summarises the
 * latest check and the 24-hour uptime, and each HealthCheckDto is one entry in its History list.
 */
namespace GalmeLin.APP.Models;

public sealed class StatusReportDto
{
    public string CurrentStatus { get; set; } = "unknown";
    public int CurrentLatencyMs { get; set; }
    public DateTime LastCheckedAt { get; set; }
    public double Uptime24hPercentage { get; set; }
    public int TotalChecks24h { get; set; }
    public List<HealthCheckDto> History { get; set; } = new();

    /// <summary>
    /// Only up and degraded have labels of their own. Unknown, down or any other string shows as
    /// the outage label, so a report left at its default reads as down.
    /// </summary>
    public string StatusLabel => CurrentStatus switch
    {
        "up" => "آنلاین",
        "degraded" => "اختلال",
        _ => "قطع",
    };

    public string StatusColor => CurrentStatus switch
    {
        "up" => "#10B981",       // سبز
        "degraded" => "#F59E0B", // زرد
        _ => "#EF4444",          // قرمز
    };
}

public sealed class HealthCheckDto
{
    public string Status { get; set; } = "unknown";
    public int LatencyMs { get; set; }
    public DateTime CheckedAt { get; set; }

    /// <summary>
    /// A check here is either up or failed: anything other than up, including degraded, shows as
    /// failed.
    /// </summary>
    public string StatusLabel => Status switch
    {
        "up" => "موفق",
        _ => "ناموفق",
    };

    public string StatusColor => Status switch
    {
        "up" => "#10B981",
        _ => "#EF4444",
    };

    public string CheckedAtLocal => CheckedAt.ToLocalTime().ToString("HH:mm:ss");
}
