/*
 * Service incidents with Persian labels, colors and a duration text, plus request bodies to create
 * an incident or change its status. IncidentInfo maps Type and Status through fixed cases; unknown
 * values show raw and get a fallback color. TypeLabel and StatusLabel are aliases of the Persian
 * labels. IncidentCreateRequest starts as a scheduled outage beginning at the current UTC time,
 * and IncidentStatusRequest defaults to Completed.
 */
namespace GalmeLin.APP.Models;

public sealed class IncidentInfo
{
    public long Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string Type { get; set; } = "Outage";
    public string Status { get; set; } = "Scheduled";
    public DateTime StartTime { get; set; }
    public DateTime? EndTime { get; set; }
    public DateTime CreatedAt { get; set; }

    public string TypeFa => Type switch
    {
        "Outage" => "قطعی",
        "Maintenance" => "تعمیرات",
        "Degraded" => "اختلال",
        _ => Type,
    };

    public string StatusFa => Status switch
    {
        "Scheduled" => "برنامه‌ریزی شده",
        "InProgress" => "در حال انجام",
        "Completed" => "پایان یافته",
        _ => Status,
    };

    public string TypeColor => Type switch
    {
        "Outage" => "#EF4444",
        "Maintenance" => "#3B82F6",
        "Degraded" => "#F59E0B",
        _ => "#6B7280",
    };

    public string StatusColor => Status switch
    {
        "Scheduled" => "#3B82F6",
        "InProgress" => "#F59E0B",
        "Completed" => "#10B981",
        _ => "#6B7280",
    };

    public string TypeLabel => TypeFa;
    public string StatusLabel => StatusFa;
    /// <summary>
    /// Only the exact string Completed counts as resolved, and the comparison is case-sensitive.
    /// </summary>
    public bool IsResolved => Status == "Completed";
    public string StartTimeLocal => StartTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
    public string? EndTimeLocal => EndTime?.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
    public string DurationLabel
    {
        get
        {
            // An incident with no end is measured up to the current UTC time, so StartTime has to
            // be in UTC. A start in the future gives a negative span, which falls into the first
            // branch.
            var end = EndTime ?? DateTime.UtcNow;
            var diff = end - StartTime;
            if (diff.TotalMinutes < 1) return "کمتر از ۱ دقیقه";
            // Each unit is truncated, not rounded: 90 minutes gives 1 hour, and 47 hours gives 1
            // day.
            if (diff.TotalMinutes < 60) return $"{(int)diff.TotalMinutes} دقیقه";
            if (diff.TotalHours < 24) return $"{(int)diff.TotalHours} ساعت";
            return $"{(int)diff.TotalDays} روز";
        }
    }
}

public sealed class IncidentCreateRequest
{
    public string Title { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string Type { get; set; } = "Outage";
    public string Status { get; set; } = "Scheduled";
    /// <summary>
    /// The default time is taken when the object is constructed, not when the request is sent.
    /// </summary>
    public DateTime StartTime { get; set; } = DateTime.UtcNow;
    public DateTime? EndTime { get; set; }
}

public sealed class IncidentStatusRequest
{
    public string Status { get; set; } = "Completed";
}
