namespace GalmeLin.APP.Services;

/// <summary>A game review as the admin moderation list shows it (admin/game-reviews).</summary>
public sealed class AdminGameReviewInfo
{
    public long Id { get; set; }
    public string Username { get; set; } = string.Empty;
    public string GameId { get; set; } = string.Empty;
    public int Rating { get; set; }
    public string? Comment { get; set; }
    public string? AdminReply { get; set; }
    public string ModerationStatus { get; set; } = "Pending";

    /// <summary>Whether the reviewer's account is active (false when banned).</summary>
    public bool UserIsActive { get; set; } = true;

    public string ModerationStatusFa => ModerationStatus.ToLowerInvariant() switch
    {
        "pending" => "در انتظار بررسی",
        "approved" => "تأییدشده",
        "rejected" => "ردشده",
        _ => ModerationStatus
    };

    public string UserStateText => UserIsActive ? "فعال" : "بن";
}
