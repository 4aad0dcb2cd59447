/*
 * Two presence calls to the backend, plus a loop that repeats one of them. GetFriendsPresenceAsync
 * turns the backend's payload or error into a FriendsPresenceClientResult. SendHeartbeatAsync
 * reports success only as a bool. PresenceHeartbeatService owns a CancellationTokenSource: Start
 * launches a loop it does not await, which sends one heartbeat at once and then one per timer
 * tick. Stop cancels and drops the source, so Start can run again afterwards.
 */
using System.Net.Http;

namespace GalmeLin.APP.Services;

/// <summary>
/// Friends' online state (GET users/friends/presence) and the signed-in user's own "online"
/// heartbeat (POST users/presence/heartbeat).
/// </summary>
public sealed class PresenceClient
{
    public async Task<FriendsPresenceClientResult> GetFriendsPresenceAsync(string token)
    {
        var (payload, error) = await BackendCall.GetAsync<FriendsPresenceResponse>(
            "users/friends/presence", token, "دریافت وضعیت دوستان ناموفق بود.", response => response.Success);
        // A null payload means the call failed. A successful payload with no Friends array still
        // counts as success, with an empty list.
        return payload is null ? FriendsPresenceClientResult.Failed(error) : FriendsPresenceClientResult.Succeeded(payload.Friends ?? []);
    }

    public async Task<bool> SendHeartbeatAsync(string token, CancellationToken cancellationToken = default)
    {
        // Cancellation is left to propagate so that the heartbeat loop can stop. Any other failure
        // is logged and returned as false, so one lost heartbeat never ends the loop.
        try
        {
            using var response = await BackendCall.SendAsync(HttpMethod.Post, "users/presence/heartbeat", token, cancellationToken: cancellationToken);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            AppLogger.Warning($"Presence heartbeat failed. Error='{ex.Message}'", "PRESENCE");
            return false;
        }
    }
}

/// <summary>
/// Sends the heartbeat for one signed-in token at Start and every 30 seconds after, until Stop.
/// </summary>
public sealed class PresenceHeartbeatService : IDisposable
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);

    private readonly PresenceClient _presenceClient;
    private readonly string _token;
    private CancellationTokenSource? _cts;

    public PresenceHeartbeatService(PresenceClient presenceClient, string token)
    {
        _presenceClient = presenceClient ?? throw new ArgumentNullException(nameof(presenceClient));
        _token = token;
    }

    public void Start()
    {
        // Start does nothing if it is already running or there is no token to send, so calling it
        // twice never starts a second loop.
        if (_cts is not null || string.IsNullOrWhiteSpace(_token))
        {
            return;
        }

        _cts = new CancellationTokenSource();
        // The task is discarded without being awaited. RunAsync catches its own cancellation, and
        // SendHeartbeatAsync absorbs other exceptions.
        _ = RunAsync(_cts.Token);
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        // PeriodicTimer does not tick at once. The do-while therefore sends the first heartbeat
        // immediately and then waits 30 seconds before each later send.
        using var timer = new PeriodicTimer(Interval);
        try
        {
            do
            {
                await _presenceClient.SendHeartbeatAsync(_token, cancellationToken);
            }
            while (await timer.WaitForNextTickAsync(cancellationToken));
        }
        catch (OperationCanceledException)
        {
            // Stopped.
        }
    }

    public void Stop()
    {
        // Cancel ends the pending WaitForNextTickAsync or heartbeat inside RunAsync with
        // OperationCanceledException. Setting the field to null lets a later Start create a fresh
        // loop.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
    }

    public void Dispose() => Stop();
}

public sealed class FriendPresenceClient
{
    public long PublicUserId { get; set; }
    public bool IsOnline { get; set; }
    public bool IsInGame { get; set; }
    public string? CurrentGame { get; set; }
}

public sealed class FriendsPresenceResponse
{
    public bool Success { get; set; }
    public List<FriendPresenceClient>? Friends { get; set; }
}

public sealed class FriendsPresenceClientResult
{
    public bool IsSuccess { get; private set; }
    public string Error { get; private set; } = string.Empty;
    public List<FriendPresenceClient> Friends { get; private set; } = [];

    /// <summary>
    /// Failed leaves IsSuccess false and Friends as an empty list, so callers can read Friends
    /// without a null check.
    /// </summary>
    public static FriendsPresenceClientResult Succeeded(List<FriendPresenceClient> friends) => new() { IsSuccess = true, Friends = friends };

    public static FriendsPresenceClientResult Failed(string error) => new() { Error = error };
}
