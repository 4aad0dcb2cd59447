namespace GalmeLin.APP.Models;

/// <summary>
/// The kind of a local notification. notifications.json stores it as a number, so each value is
/// fixed: a new kind goes at the end with the next number.
/// </summary>
public enum NotificationType
{
    FriendRequest = 0,
    FriendAccepted = 1,
    FriendRejected = 2,
    RoomInvitation = 3,
    RoomInvitationAccepted = 4,
    RoomInvitationRejected = 5,
    RoomEvent = 6,
    PrivateMessage = 7,
    FriendOnline = 8,
    FriendInGame = 9,
    System = 10
}

/// <summary>
/// One entry of the local notification store (NotificationService, notifications.json).
/// </summary>
public sealed class NotificationItem
{
    public Guid Id { get; set; }
    public NotificationType Type { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public DateTime CreatedAtUtc { get; set; }
    public bool IsRead { get; set; }
    public string? RelatedId { get; set; }
    public long RelatedPublicUserId { get; set; }
    public string? RelatedRoomId { get; set; }
}
