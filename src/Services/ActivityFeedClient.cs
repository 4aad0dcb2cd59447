/*
 * Fetches the friends' activity feed through BackendCall.GetAsync and wraps it in
 * ActivityFeedClientResult, so a window reads IsSuccess and then either Entries or a Persian
 * Error, and never catches an exception.
 */
namespace GalmeLin.APP.Services;

/// <summary>
/// The friends' activity feed (GET users/activity-feed): who came online, went into a game or
/// accepted a friend request.
/// </summary>
public sealed class ActivityFeedClient
{
    public async Task<ActivityFeedClientResult> GetFeedAsync(string token)
    {
        // GetAsync answers without a request when the token is blank, turns a 401 or other failed
        // status into Persian text, and treats a body whose Success is false as invalid.
        var (payload, error) = await BackendCall.GetAsync<ActivityFeedResponse>(
            "users/activity-feed", token, "دریافت فعالیت دوستان ناموفق بود.", response => response.Success);
        // Entries can be missing from the JSON, so null becomes an empty list and a successful
        // result never holds a null list.
        return payload is null ? ActivityFeedClientResult.Failed(error) : ActivityFeedClientResult.Succeeded(payload.Entries ?? []);
    }
}

public sealed class ActivityFeedItemClient
{
    /// <summary>"FriendOnline", "FriendInGame", "FriendAccepted" or another event name.</summary>
    public string Type { get; set; } = string.Empty;
    public string ActorUsername { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string? GameName { get; set; }
    public DateTime CreatedAtUtc { get; set; }
}

public sealed class ActivityFeedResponse
{
    public bool Success { get; set; }
    public List<ActivityFeedItemClient>? Entries { get; set; }
}

public sealed class ActivityFeedClientResult
{
    public bool IsSuccess { get; private set; }
    public string Error { get; private set; } = string.Empty;
    public List<ActivityFeedItemClient> Entries { get; private set; } = [];

    public static ActivityFeedClientResult Succeeded(List<ActivityFeedItemClient> entries) => new() { IsSuccess = true, Entries = entries };

    public static ActivityFeedClientResult Failed(string error) => new() { Error = error };
}
