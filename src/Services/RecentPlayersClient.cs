/*
 * Fetches the players the signed-in user recently played with, and returns a
 * RecentPlayersClientResult holding either the players or a user-facing error message, so callers
 * never see exceptions. Server selection follows the same pattern as ProfileApiClient: an
 * override, or the first of two fixed servers that answers a probe, is cached in _baseUrl under a
 * lock. Here, though, the cache stays null when no server answers, so the request fails and every
 * later call probes again. An HttpRequestException also clears the cache.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace GalmeLin.APP.Services;

public sealed class RecentPlayersClient
{
    private const string LocalServerUrl = "http://127.0.0.1:5050/";
    private const string PublicServerUrl = "http://203.0.113.10:5050/";

    /// <summary>
    /// Used only for the real request, with a 10 second timeout. Probes create their own
    /// short-lived clients.
    /// </summary>
    private readonly HttpClient _httpClient;

    private string? _baseUrl;

    private readonly SemaphoreSlim _serverLock = new(1, 1);

    public RecentPlayersClient()
    {
        _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(10)
        };
    }

    public async Task<RecentPlayersClientResult> GetRecentPlayersAsync(
        string token,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return RecentPlayersClientResult.Failed(
                "نشست کاربر معتبر نیست.");
        }

        try
        {
            await EnsureServerSelectedAsync();

            // Read after selection. Null here means no override is set and neither probe
            // succeeded.
            var server = _baseUrl;

            if (string.IsNullOrWhiteSpace(server))
            {
                return RecentPlayersClientResult.Failed(
                    "ارتباط با سرور برقرار نشد.");
            }

            using var request = new HttpRequestMessage(
                HttpMethod.Get,
                $"{server}users/recent-players");

            request.Headers.Authorization =
                new AuthenticationHeaderValue(
                    "Bearer",
                    token.Trim());

            using var response = await _httpClient.SendAsync(
                request,
                cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    return RecentPlayersClientResult.Failed(
                        "نشست کاربر منقضی یا نامعتبر است.");
                }

                return RecentPlayersClientResult.Failed(
                    "دریافت بازیکنان اخیر ناموفق بود.");
            }

            var payload =
                await response.Content.ReadFromJsonAsync<RecentPlayersResponse>(
                    cancellationToken);

            // A 2xx response whose body is null, or whose success flag is false, is still reported
            // as a failure.
            if (payload == null || !payload.Success)
            {
                return RecentPlayersClientResult.Failed(
                    "پاسخ نامعتبر از سرور دریافت شد.");
            }

            // A missing players array becomes an empty list, so a successful result never carries
            // null Players.
            return RecentPlayersClientResult.Succeeded(
                payload.Players ?? []);
        }
        catch (OperationCanceledException)
        {
            // Also catches the client's own 10 second timeout, since TaskCanceledException derives
            // from OperationCanceledException. Neither cancellation nor timeout clears the cached
            // server.
            return RecentPlayersClientResult.Failed(
                "درخواست لغو شد.");
        }
        catch (HttpRequestException ex)
        {
            // Clears the choice so the next call probes the servers again.
            _baseUrl = null;
            AppLogger.Warning(
                $"Recent players request failed. Error='{ex.Message}'",
                "SOCIAL");

            return RecentPlayersClientResult.Failed(
                "ارتباط با سرور کافه‌بازی برقرار نشد.");
        }
        catch (Exception ex)
        {
            // Anything else, such as a deserialization error, is logged at error level and the
            // cached server is kept.
            AppLogger.Error(
                "Recent players request error.",
                "SOCIAL",
                ex);

            return RecentPlayersClientResult.Failed(
                "خطایی هنگام دریافت بازیکنان اخیر رخ داد.");
        }
    }

    /// <summary>
    /// Double-checked: an unlocked check returns early when a server is cached, and the check
    /// repeats under the lock in case another caller chose one meanwhile.
    /// </summary>
    private async Task EnsureServerSelectedAsync()
    {
        if (!string.IsNullOrWhiteSpace(_baseUrl))
            return;

        await _serverLock.WaitAsync();

        try
        {
            if (!string.IsNullOrWhiteSpace(_baseUrl))
                return;

            if (ServerEndpointProvider.Override is { } overrideUrl) { _baseUrl = overrideUrl; return; }

            if (await IsServerAvailableAsync(LocalServerUrl))
            {
                _baseUrl = LocalServerUrl;
                return;
            }

            if (await IsServerAvailableAsync(PublicServerUrl))
            {
                _baseUrl = PublicServerUrl;
                return;
            }

            // Leaves the cache empty, so the caller reports a connection failure and the next call
            // repeats both probes.
            _baseUrl = null;
        }
        finally
        {
            _serverLock.Release();
        }
    }

    /// <summary>
    /// Builds a new client with a 2 second timeout for each probe. Only a 2xx reply counts as
    /// available, and any exception counts as unavailable.
    /// </summary>
    private async Task<bool> IsServerAvailableAsync(string url)
    {
        try
        {
            using var client = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(2)
            };

            using var response = await client.GetAsync(url);

            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }
}

/// <summary>
/// One recent player, bound from JSON through explicit camelCase property names.
/// </summary>
public sealed class RecentPlayerClient
{
    [JsonPropertyName("publicUserId")]
    public long PublicUserId { get; set; }

    [JsonPropertyName("username")]
    public string Username { get; set; } = string.Empty;

    [JsonPropertyName("isActive")]
    public bool IsActive { get; set; }

    [JsonPropertyName("gameName")]
    public string GameName { get; set; } = string.Empty;

    [JsonPropertyName("roomId")]
    public string RoomId { get; set; } = string.Empty;

    [JsonPropertyName("lastPlayedAt")]
    public DateTime LastPlayedAt { get; set; }

    [JsonPropertyName("isFriend")]
    public bool IsFriend { get; set; }
}

internal sealed class RecentPlayersResponse
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("count")]
    public int Count { get; set; }

    [JsonPropertyName("players")]
    public List<RecentPlayerClient>? Players { get; set; }
}

/// <summary>
/// Setters are private, so Succeeded and Failed are the only ways to build one. A failure carries
/// an empty Players list, and a success an empty Error.
/// </summary>
public sealed class RecentPlayersClientResult
{
    public bool IsSuccess { get; private set; }

    public List<RecentPlayerClient> Players { get; private set; } = [];

    public string Error { get; private set; } = string.Empty;

    public static RecentPlayersClientResult Succeeded(
        List<RecentPlayerClient> players)
    {
        return new RecentPlayersClientResult
        {
            IsSuccess = true,
            Players = players
        };
    }

    public static RecentPlayersClientResult Failed(string error)
    {
        return new RecentPlayersClientResult
        {
            IsSuccess = false,
            Error = error
        };
    }
}
