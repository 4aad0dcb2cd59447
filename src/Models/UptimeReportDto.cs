/*
 * Uptime over three time windows, plus a list of recent downtime records. UptimeSummaryDto holds
 * one UptimeWindowDto each for 24 hours, 7 days and 30 days. Each window is created empty, so it
 * is not null before being filled, and each formats its own percentage and color.
 */
namespace GalmeLin.APP.Models;

/// <summary>یک پنجره زمانی (24h / 7d / 30d)</summary>
public sealed class UptimeWindowDto
{
    public string Window { get; set; } = "";
    public int TotalChecks { get; set; }
    public int UpChecks { get; set; }
    public int DownChecks { get; set; }
    public double UptimePercent { get; set; }
    public double DowntimePercent { get; set; }
    public double AvgLatencyMs { get; set; }

    public string UptimeDisplay => $"{UptimePercent:F2}%";
    /// <summary>
    /// AvgLatencyMs is printed with default double formatting, so a value such as 12.3456 appears
    /// in full rather than rounded.
    /// </summary>
    public string SubLine => $"{UpChecks}/{TotalChecks} • ~{AvgLatencyMs}ms";

    /// <summary>
    /// The thresholds are inclusive: 99.5 and above gets the first color, 98 up to below 99.5 the
    /// second, and anything lower the third. A window left at 0 percent gets the third.
    /// </summary>
    public string UptimeColor => UptimePercent switch
    {
        >= 99.5 => "#10B981",
        >= 98 => "#F59E0B",
        _ => "#EF4444",
    };
}

/// <summary>یک رکورد قطعی</summary>
public sealed class DowntimeEntryDto
{
    /// <summary>
    /// CheckedAtLocal converts with ToLocalTime, so a time of Unspecified kind is read as UTC.
    /// </summary>
    public DateTime CheckedAt { get; set; }
    public string CheckedAtLocal => CheckedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
    public int LatencyMs { get; set; }
    public string ErrorMessage { get; set; } = "";
}

/// <summary>گزارش کلی آپتایم</summary>
public sealed class UptimeSummaryDto
{
    public UptimeWindowDto Window24h { get; set; } = new();
    public UptimeWindowDto Window7d { get; set; } = new();
    public UptimeWindowDto Window30d { get; set; } = new();
    public List<DowntimeEntryDto> RecentDowntime { get; set; } = new();
}
