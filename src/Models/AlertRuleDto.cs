/*
 * Alert rules and the record of each time one fired, each with computed display strings.
 * AlertRuleDto describes a threshold test on a named metric. AlertHistoryDto refers to its rule by
 * RuleId and carries its own copy of the rule name, severity and threshold. Severity, status and
 * operator are free strings: the switches recognise fixed values and either pass anything else
 * through unchanged or give it a fallback color and badge.
 */
namespace GalmeLin.APP.Models;

public sealed class AlertRuleDto
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public string MetricName { get; set; } = "";
    public string Operator { get; set; } = ">=";
    public double Threshold { get; set; }
    public string Severity { get; set; } = "Info";
    public bool IsEnabled { get; set; }
    public string NotificationChannel { get; set; } = "Telegram";
    public int CooldownMinutes { get; set; } = 30;

    /// <summary>
    /// A severity outside these three shows as its raw text. SeverityColor and SeverityBadge
    /// recognise the same three values, so all three switches need the same cases to stay
    /// consistent.
    /// </summary>
    public string SeverityFa => Severity switch
    {
        "Critical" => "بحرانی",
        "Warning" => "هشدار",
        "Info" => "اطلاع",
        _ => Severity,
    };

    public string SeverityColor => Severity switch
    {
        "Critical" => "#EF4444",
        "Warning" => "#F59E0B",
        "Info" => "#3B82F6",
        _ => "#6B7280",
    };

    public string SeverityBadge => Severity switch
    {
        "Critical" => "🔴",
        "Warning" => "🟠",
        "Info" => "🟡",
        _ => "⚪",
    };

    /// <summary>
    /// Operator is printed as stored and is not checked. The 0.## format keeps at most two decimals
    /// and drops trailing zeros, so &gt;= with 80.0 shows "&gt;= 80" and with 75.5 shows "&gt;=
    /// 75.5".
    /// </summary>
    public string ThresholdDisplay => $"{Operator} {Threshold:0.##}";
    public string EnabledLabel => IsEnabled ? "فعال" : "غیرفعال";
    public string EnabledColor => IsEnabled ? "#10B981" : "#6B7280";
}

public sealed class AlertHistoryDto
{
    public long Id { get; set; }
    public long RuleId { get; set; }
    public string RuleName { get; set; } = "";
    public string Severity { get; set; } = "Info";
    public string Status { get; set; } = "Active";
    public double MetricValue { get; set; }
    public double Threshold { get; set; }
    public DateTime TriggeredAt { get; set; }
    public DateTime? ResolvedAt { get; set; }
    public bool NotificationSent { get; set; }

    public string StatusFa => Status switch
    {
        "Active" => "فعال",
        "Resolved" => "حل شده",
        _ => Status,
    };

    public string StatusColor => Status switch
    {
        "Active" => "#EF4444",
        "Resolved" => "#10B981",
        _ => "#6B7280",
    };

    /// <summary>
    /// This is the same severity-to-color mapping as AlertRuleDto.SeverityColor, so rule rows and
    /// history rows only match while the two are kept alike.
    /// </summary>
    public string SeverityColor => Severity switch
    {
        "Critical" => "#EF4444",
        "Warning" => "#F59E0B",
        "Info" => "#3B82F6",
        _ => "#6B7280",
    };

    public string MetricDisplay => $"{MetricValue:0.0}";
    public string ThresholdDisplay => $"{Threshold:0.##}";
    /// <summary>
    /// ToLocalTime treats a value of Unspecified kind as UTC. The MM-dd format leaves out the year,
    /// and a null ResolvedAt shows a dash.
    /// </summary>
    public string TriggeredAtLocal => TriggeredAt.ToLocalTime().ToString("MM-dd HH:mm");
    public string ResolvedAtLocal => ResolvedAt?.ToLocalTime().ToString("MM-dd HH:mm") ?? "—";
    public string NotifLabel => NotificationSent ? "✓" : "—";
}
