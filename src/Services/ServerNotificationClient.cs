using System.Net.Http;
using System.Net.Http.Json;

namespace GalmeLin.APP.Services;

/// <summary>
/// The signed-in user's notifications on the server (GET users/notifications?afterId=…). It keeps
/// the highest id it has returned, so each call gives only the rows not yet fetched; a failed call
/// throws.
/// </summary>
public sealed class ServerNotificationClient
{
    private long _publicUserId;
    private long _lastId;

    public async Task<List<ServerNotificationItem>> GetNewAsync(string authToken, long publicUserId)
    {
        if (publicUserId != _publicUserId)
        {
            _publicUserId = publicUserId;
            _lastId = 0;
        }

        using var response = await BackendCall.SendAsync(HttpMethod.Get, $"users/notifications?afterId={_lastId}", authToken);
        response.EnsureSuccessStatusCode();

        var items = (await response.Content.ReadFromJsonAsync<ServerNotificationsResponse>())?.Notifications ?? [];
        if (items.Count > 0)
        {
            _lastId = Math.Max(_lastId, items.Max(item => item.Id));
        }

        return items;
    }
}

public sealed class ServerNotificationItem
{
    public long Id { get; set; }

    /// <summary>The NotificationType name as text.</summary>
    public string? Type { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public long RelatedPublicUserId { get; set; }
    public string? RelatedRoomId { get; set; }
}

public sealed class ServerNotificationsResponse
{
    public bool Success { get; set; }
    public List<ServerNotificationItem>? Notifications { get; set; }
}
