/*
 * A client for game rooms. It uses REST calls to create, look up and delete rooms, and a SignalR
 * hub connection to "/hubs/minigame" whose server messages are re-raised as C# events.
 * ConnectAsync must run first: JoinRoomAsync, ReadyAsync and ClaimHitAsync go through
 * EnsureConnected and throw when the hub is not Connected, while ShootAsync tries one reconnect
 * and never throws. The shared state is _hub, which ConnectAsync replaces and DisposeAsync clears,
 * plus CurrentRoomId, which JoinRoomAsync sets and LeaveRoomAsync clears.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using GalmeLin.APP.Services;

namespace GalmeLin.APP.Services;

public class MiniGameNetworkClient : IAsyncDisposable
{
    private readonly string _baseUrl;
    private readonly string _token;
    private HubConnection? _hub;

    public event Action<MgPlayerInfo>? OnPlayerJoined;
    public event Action<int>? OnPlayerLeft;
    public event Action<int, bool>? OnPlayerReady;
    public event Action<int>? OnCountdown;
    public event Action<MgGameStartInfo>? OnGameStarted;
    public event Action<MgParticleInfo>? OnParticleSpawn;
    public event Action<string, int, int>? OnParticleDespawn;
    public event Action<MgScoreUpdate>? OnScoreUpdate;
    public event Action<MgShotInfo>? OnEnemyShot;
    public event Action<MgGameOverInfo>? OnGameOver;
    public event Action<string, string>? OnError;
    public event Action<Exception?>? OnDisconnected;

    public bool IsConnected => _hub?.State == HubConnectionState.Connected;
    public MgPlayerInfo? Me { get; set; }
    public string? CurrentRoomId { get; set; }

    public MiniGameNetworkClient(string baseUrl, string token)
    {
        // A trailing '/' is removed so that the paths built later, such as
        // $"{_baseUrl}/hubs/minigame", don't end up with a double slash.
        _baseUrl = baseUrl.TrimEnd('/');
        _token = token;
    }

    // ---------- REST ----------

    private HttpClient CreateHttp() => new()
    {
        BaseAddress = new Uri(_baseUrl),
        Timeout = TimeSpan.FromSeconds(10),
        DefaultRequestHeaders = { Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _token) }
    };

    public async Task<string> CreateRoomAsync(CancellationToken ct = default)
    {
        // Each REST call builds its own HttpClient with a 10-second timeout and the bearer token,
        // then disposes it when the method ends.
        using var http = CreateHttp();
        // Posts with no body; the room id comes back in the JSON response.
        var resp = await http.PostAsync("/minigame/rooms", null, ct);
        resp.EnsureSuccessStatusCode();
        var data = await resp.Content.ReadFromJsonAsync<CreateRoomResponse>(ct);
        // A null body or a null RoomId throws. A response with no roomId field still returns "",
        // because the DTO defaults RoomId to an empty string.
        return data?.RoomId ?? throw new Exception("Empty roomId");
    }

    public async Task<RoomInfoResponse?> GetRoomAsync(string roomId, CancellationToken ct = default)
    {
        using var http = CreateHttp();
        // Escaping keeps characters such as '/' or spaces inside a single path segment.
        var resp = await http.GetAsync($"/minigame/rooms/{Uri.EscapeDataString(roomId)}", ct);
        // Any non-success status gives null instead of an exception. Network failures and timeouts
        // still throw.
        if (!resp.IsSuccessStatusCode) return null;
        return await resp.Content.ReadFromJsonAsync<RoomInfoResponse>(ct);
    }

    /// <summary>
    /// The request carries only the bearer token and no room id. Both exceptions and non-success
    /// statuses are ignored.
    /// </summary>
    public async Task DeleteRoomAsync(CancellationToken ct = default)
    {
        try
        {
            using var http = CreateHttp();
            await http.DeleteAsync("/minigame/rooms", ct);
        }
        catch { /* best effort */ }
    }

    // ---------- SignalR ----------

    public async Task ConnectAsync(CancellationToken ct = default)
    {
        // While a hub object exists and is not disconnected, this does nothing. A disconnected
        // hub is disposed and replaced by a new one.
        if (_hub != null)
        {
            // Hubs in the Connecting or Reconnecting state also return here, so no second hub is
            // ever built beside a live one.
            if (_hub.State != HubConnectionState.Disconnected) return;
            try { await _hub.DisposeAsync(); } catch { }
            _hub = null;
        }

        // Automatic reconnect retries after 0, 2 and 5 seconds. Once those retries are used up,
        // the hub closes and Closed fires.
        _hub = new HubConnectionBuilder()
            .WithUrl($"{_baseUrl}/hubs/minigame", opts =>
            {
                // The provider returns the same token, captured when the client was built, on
                // every connection attempt.
                opts.AccessTokenProvider = () => Task.FromResult<string?>(_token);
            })
            .WithAutomaticReconnect(new[] { TimeSpan.Zero, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5) })
            .Build();

        // Each hub method name and its argument types and order must match what the server sends,
        // or the message does not reach the event.
        _hub.On<MgPlayerInfo>("PlayerJoined", p => OnPlayerJoined?.Invoke(p));
        _hub.On<int>("PlayerLeft", id => OnPlayerLeft?.Invoke(id));
        _hub.On<int, bool>("PlayerReady", (id, rdy) => OnPlayerReady?.Invoke(id, rdy));
        _hub.On<int>("Countdown", s => OnCountdown?.Invoke(s));
        _hub.On<MgGameStartInfo>("GameStarted", info => OnGameStarted?.Invoke(info));
        _hub.On<MgParticleInfo>("ParticleSpawn", p => OnParticleSpawn?.Invoke(p));
        _hub.On<string, int, int>("ParticleDespawn", (id, slot, pts) => OnParticleDespawn?.Invoke(id, slot, pts));
        _hub.On<MgScoreUpdate>("ScoreUpdate", s => OnScoreUpdate?.Invoke(s));
        _hub.On<MgShotInfo>("EnemyShot", s => OnEnemyShot?.Invoke(s));
        _hub.On<MgGameOverInfo>("GameOver", o => OnGameOver?.Invoke(o));
        _hub.On<string, string>("Error", (c, m) => OnError?.Invoke(c, m));

        // Reconnecting and Closed both raise OnDisconnected, so subscribers hear about temporary
        // drops and final ones alike. Reconnected raises nothing, so no event reports recovery.
        _hub.Reconnecting += ex => { OnDisconnected?.Invoke(ex); return Task.CompletedTask; };
        _hub.Reconnected += _ => Task.CompletedTask;
        _hub.Closed += ex => { OnDisconnected?.Invoke(ex); return Task.CompletedTask; };

        // If StartAsync throws, _hub stays assigned in the Disconnected state, and the next
        // ConnectAsync disposes and rebuilds it.
        await _hub.StartAsync(ct);
    }

    public async Task JoinRoomAsync(string roomId)
    {
        EnsureConnected();
        CurrentRoomId = roomId;
        // The null-forgiving operator relies on EnsureConnected having thrown for a null hub.
        await _hub!.InvokeAsync("JoinRoom", roomId);
    }

    public async Task ReadyAsync()
    {
        EnsureConnected();
        await _hub!.InvokeAsync("Ready");
    }

    public async Task ShootAsync(double x, double y, double vx, double vy)
    {
        try
        {
            // If the hub is still Connecting or Reconnecting, ConnectAsync returns at once, and
            // the second check below skips the shot.
            if (_hub == null || _hub.State != HubConnectionState.Connected)
            {
                AppLogger.Warning("[SHOOT-TX] Hub not connected, attempting reconnect...", "MINIGAME");
                try { await ConnectAsync(); } catch { }
            }
            if (_hub == null || _hub.State != HubConnectionState.Connected)
            {
                AppLogger.Warning("[SHOOT-TX] Still disconnected, skipping shot (no crash)", "MINIGAME");
                return;
            }

            await _hub.InvokeAsync("Shoot", new MgShotInfo { X = x, Y = y, Vx = vx, Vy = vy });
            // F1 formats with one decimal, so vx = 3.14159 logs as "3.1".
            AppLogger.Info($"[SHOOT-TX] Sent OK v=({vx:F1},{vy:F1})", "MINIGAME");
        }
        catch (Exception ex)
        {
            AppLogger.Warning($"[SHOOT-TX] Failed (non-fatal): {ex.Message}", "MINIGAME");
        }
    }

    public async Task ClaimHitAsync(string particleId, int mySlot)
    {
        EnsureConnected();
        await _hub!.InvokeAsync("ClaimHit", particleId, mySlot);
    }

    public async Task LeaveRoomAsync()
    {
        if (_hub == null) return;
        // A failed invoke is ignored and CurrentRoomId is cleared anyway. When _hub is null, the
        // method returns early and CurrentRoomId is left unchanged.
        try { await _hub.InvokeAsync("LeaveRoom"); } catch { }
        CurrentRoomId = null;
    }

    private void EnsureConnected()
    {
        if (_hub == null || _hub.State != HubConnectionState.Connected)
            throw new InvalidOperationException("Hub not connected. Call ConnectAsync() first.");
    }

    public async ValueTask DisposeAsync()
    {
        if (_hub != null)
        {
            // Event subscribers live on this object, not on the hub, so they survive if
            // ConnectAsync is called again later to build a new hub.
            try { await _hub.DisposeAsync(); } catch { }
            _hub = null;
        }
    }

    // ---------- Response DTOs ----------

    private class CreateRoomResponse { public string RoomId { get; set; } = ""; }
    public class RoomInfoResponse
    {
        public string RoomId { get; set; } = "";
        public string State { get; set; } = "";
        /// <summary>
        /// Host and Guest are null when that seat is empty or the server leaves the field out.
        /// </summary>
        public RoomPlayerDto? Host { get; set; }
        public RoomPlayerDto? Guest { get; set; }
        public bool IsFull { get; set; }
    }
    public class RoomPlayerDto
    {
        public int? UserId { get; set; }
        public string? Username { get; set; }
    }
}
