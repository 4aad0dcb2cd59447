namespace GalmeLin.APP.Services;

// Wire DTOs of RoomClient (web JSON: camelCase names, matched ignoring case).

/// <summary>A room as the GET rooms list gives it.</summary>
public class RoomSummary
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? GameName { get; set; }
    public int PlayerCount { get; set; }
    public int MaxPlayers { get; set; }
    public bool IsPasswordProtected { get; set; }
    public bool GameStarted { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>One room with its players (GET rooms/{id}, and the answer of create, join, ready and start).</summary>
public sealed class RoomInfo : RoomSummary
{
    public string GameId { get; set; } = string.Empty;
    public List<RoomPlayerInfo> Players { get; set; } = [];
}

public sealed class RoomPlayerInfo
{
    public string Name { get; set; } = string.Empty;
    public bool IsHost { get; set; }
    public bool Ready { get; set; }

    /// <summary>"Online", "InGame"; anything else is shown as offline.</summary>
    public string Status { get; set; } = string.Empty;
    public string? VpnIp { get; set; }
}

public sealed class ChatMessage
{
    public string PlayerName { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public DateTime SentAt { get; set; }
}

public sealed class CreateRoomRequest
{
    public string Name { get; set; } = string.Empty;
    public string GameId { get; set; } = string.Empty;
    public string GameName { get; set; } = string.Empty;
    public string PlayerName { get; set; } = string.Empty;
    public int MaxPlayers { get; set; }
    public string? Password { get; set; }
}

/// <summary>The room and player that every room action names.</summary>
public class RoomPlayerRequest
{
    public string RoomId { get; set; } = string.Empty;
    public string PlayerName { get; set; } = string.Empty;
}

public sealed class JoinRoomRequest : RoomPlayerRequest
{
    public string? Password { get; set; }
}

public sealed class ReadyRoomRequest : RoomPlayerRequest
{
    public bool Ready { get; set; }
}

public sealed class StartRoomRequest : RoomPlayerRequest
{
}

public sealed class PresenceRequest : RoomPlayerRequest
{
    public string VpnIp { get; set; } = string.Empty;
}

public sealed class SendChatMessageRequest : RoomPlayerRequest
{
    public string Message { get; set; } = string.Empty;
}

public sealed class LeaveRoomRequest : RoomPlayerRequest
{
}
