/*
 * Support tickets, their messages, counts by state, and a detail bundle of one ticket with its
 * messages. SupportTicketInfo maps Status, Priority and Category through fixed cases to Persian
 * text and colors, passes unknown values through, and gives a relative age since the last update.
 * SupportTicketMessageInfo picks its sender text and colors from IsAdmin alone.
 * SupportTicketDetailDto starts with an empty ticket and an empty list, so neither is null before
 * it is filled.
 */
namespace GalmeLin.APP.Models;

public sealed class SupportTicketInfo
{
    public long Id { get; set; }
    public long UserId { get; set; }
    public long PublicUserId { get; set; }
    public string Username { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Category { get; set; } = "Other";
    public string Priority { get; set; } = "Normal";
    public string Status { get; set; } = "Open";
    public string? AttachmentUrl { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public DateTime? ClosedAt { get; set; }
    /// <summary>
    /// MessageCount and the LastMessage fields are stored summaries, not derived from any message
    /// list here.
    /// </summary>
    public int MessageCount { get; set; }
    public string? LastMessagePreview { get; set; }
    public DateTime? LastMessageAt { get; set; }
    public bool LastMessageIsAdmin { get; set; }

    public string StatusFa => Status switch
    {
        "Open" => "باز",
        "InProgress" => "در حال بررسی",
        "Resolved" => "حل شده",
        "Closed" => "بسته",
        _ => Status,
    };

    public string PriorityFa => Priority switch
    {
        "Low" => "پایین",
        "Normal" => "عادی",
        "High" => "بالا",
        "Urgent" => "فوری",
        _ => Priority,
    };

    public string CategoryFa => Category switch
    {
        "Bug" => "باگ",
        "Game" => "بازی",
        "Account" => "حساب",
        "Payment" => "پرداخت",
        "Suggestion" => "پیشنهاد",
        "Other" => "سایر",
        _ => Category,
    };

    /// <summary>
    /// Closed and unknown statuses share the same fallback color.
    /// </summary>
    public string StatusColor => Status switch
    {
        "Open" => "#10B981",
        "InProgress" => "#F59E0B",
        "Resolved" => "#3B82F6",
        "Closed" => "#6B7280",
        _ => "#6B7280",
    };

    public string PriorityColor => Priority switch
    {
        "Low" => "#6B7280",
        "Normal" => "#3B82F6",
        "High" => "#F59E0B",
        "Urgent" => "#EF4444",
        _ => "#6B7280",
    };

    public string CreatedAtLocal => CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
    public string UpdatedAtRelative
    {
        get
        {
            // UpdatedAt is converted to UTC before the subtraction. ToUniversalTime treats a value
            // of Unspecified kind as local time, while the ToLocalTime calls in these models treat
            // such a value as UTC.
            var diff = DateTime.UtcNow - UpdatedAt.ToUniversalTime();
            if (diff.TotalMinutes < 1) return "الان";
            if (diff.TotalMinutes < 60) return $"{(int)diff.TotalMinutes} دقیقه پیش";
            if (diff.TotalHours < 24) return $"{(int)diff.TotalHours} ساعت پیش";
            // Ages are truncated per unit, so 59 seconds reads as now and 25 hours as 1 day. From
            // 30 days on, the date is shown instead.
            if (diff.TotalDays < 30) return $"{(int)diff.TotalDays} روز پیش";
            // The date is formatted from UpdatedAt as stored, without the UTC conversion used for
            // the age.
            return UpdatedAt.ToString("yyyy-MM-dd");
        }
    }
}

public sealed class SupportTicketMessageInfo
{
    public long Id { get; set; }
    public long TicketId { get; set; }
    public long SenderUserId { get; set; }
    public long SenderPublicUserId { get; set; }
    public string SenderUsername { get; set; } = string.Empty;
    public bool IsAdmin { get; set; }
    public string Body { get; set; } = string.Empty;
    public string? AttachmentUrl { get; set; }
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// SenderUsername is ignored for admin messages, which always show the support label. All four
    /// sender properties switch on IsAdmin only.
    /// </summary>
    public string SenderLabel => IsAdmin ? "🛡 پشتیبانی" : SenderUsername;
    public string SenderColor => IsAdmin ? "#8B5CF6" : "#3B82F6";
    public string BubbleColor => IsAdmin ? "#1E293B" : "#0F172A";
    public string BorderColor => IsAdmin ? "#8B5CF6" : "#3B82F6";

    public string CreatedAtLocal => CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
}

/// <summary>
/// These counts are stored as given. TotalTickets is not summed from the other counts here.
/// </summary>
public sealed class SupportTicketStats
{
    public int OpenTickets { get; set; }
    public int InProgressTickets { get; set; }
    public int ResolvedTickets { get; set; }
    public int ClosedTickets { get; set; }
    public int UrgentTickets { get; set; }
    public int TotalTickets { get; set; }
}

public sealed class SupportTicketDetailDto
{
    public SupportTicketInfo Ticket { get; set; } = new();
    public List<SupportTicketMessageInfo> Messages { get; set; } = new();
}
