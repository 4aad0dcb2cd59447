/*
 * Wraps the admin subscription endpoints in typed async calls. Every call goes through ReadAsync,
 * which asks the token provider for a bearer token on each request. It sends the request through
 * BackendCall.TrySendAsync on this client's own HttpClient and reads the body as a small envelope
 * type. List and generate calls return the envelope's list, or null. Change calls return true only
 * when the envelope reports success. Filter turns the list filters into an optional query string,
 * and Dispose releases the HttpClient.
 */
using System.Net.Http;

namespace GalmeLin.APP.Services;

/// <summary>
/// Admin side of subscriptions: licence keys and users' subscriptions. Keys are made and revoked
/// by the server's admin endpoints only; this client never makes a key itself.
/// </summary>
public sealed class SubscriptionAdminClient : IDisposable
{
    /// <summary>
    /// The 15-second timeout applies to every admin call made by this instance.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// The provider is called on each request rather than once, so a token that changes after
    /// construction is still used.
    /// </summary>
    private readonly Func<string?> _bearerTokenProvider;

    public SubscriptionAdminClient(Func<string?> bearerTokenProvider) => _bearerTokenProvider = bearerTokenProvider;

    /// <summary>The server in use, shown in error text.</summary>
    public string BaseUrl => ServerEndpointProvider.CachedBaseUrl;

    /// <summary>The generated keys, or null when the server refused.</summary>
    public async Task<List<AdminLicenseKeyDto>?> GenerateKeysAsync(string plan, int durationDays, int count, string type, int maxUses, string? notes)
        => (await ReadAsync<KeysEnvelope>(HttpMethod.Post, "admin/subscriptions/keys/generate",
            new { plan, durationDays, count, type, maxUses, notes }))?.Keys;

    /// <summary>
    /// For example, status "active" with no tier gives the path
    /// admin/subscriptions/keys?status=active.
    /// </summary>
    public async Task<List<AdminLicenseKeyDto>?> ListKeysAsync(string? status, string? tier)
        => (await ReadAsync<KeysEnvelope>(HttpMethod.Get, "admin/subscriptions/keys" + Filter(status, tier)))?.Keys;

    public Task<bool> RevokeKeyAsync(long id, string reason)
        => SucceedsAsync($"admin/subscriptions/keys/{id}/revoke", new { reason });

    public async Task<List<AdminSubscriptionDto>?> ListSubscriptionsAsync(string? status, string? tier)
        => (await ReadAsync<SubscriptionsEnvelope>(HttpMethod.Get, "admin/subscriptions" + Filter(status, tier)))?.Subscriptions;

    public Task<bool> ExtendAsync(long userId, int days, string reason)
        => SucceedsAsync($"admin/subscriptions/{userId}/extend", new { days, reason });

    /// <summary>Returns the user to Free.</summary>
    public Task<bool> RevokeAsync(long userId, string reason)
        => SucceedsAsync($"admin/subscriptions/{userId}/revoke", new { reason });

    public void Dispose() => _http.Dispose();

    private async Task<T?> ReadAsync<T>(HttpMethod method, string path, object? body = null) where T : class
        => await BackendCall.ReadAsync<T>(await BackendCall.TrySendAsync(_http, method, path, _bearerTokenProvider(), body));

    /// <summary>
    /// A null from ReadAsync (a refused or unreadable response) and a Success of false both come
    /// out as false.
    /// </summary>
    private async Task<bool> SucceedsAsync(string path, object body)
        => (await ReadAsync<SuccessEnvelope>(HttpMethod.Post, path, body))?.Success == true;

    private static string Filter(string? status, string? tier)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(status)) parts.Add("status=" + Uri.EscapeDataString(status));
        if (!string.IsNullOrWhiteSpace(tier)) parts.Add("tier=" + Uri.EscapeDataString(tier));
        // Blank values are dropped. With status "a b" and tier "x", the result is
        // ?status=a%20b&tier=x. With neither value set, no question mark is added.
        return parts.Count == 0 ? "" : "?" + string.Join("&", parts);
    }

    private sealed class SuccessEnvelope
    {
        public bool Success { get; set; }
    }

    private sealed class KeysEnvelope
    {
        public List<AdminLicenseKeyDto>? Keys { get; set; }
    }

    private sealed class SubscriptionsEnvelope
    {
        public List<AdminSubscriptionDto>? Subscriptions { get; set; }
    }
}

public sealed class AdminLicenseKeyDto
{
    public long Id { get; set; }
    public string KeyCode { get; set; } = string.Empty;
}

public sealed class AdminSubscriptionDto
{
    public long UserId { get; set; }
    public string Username { get; set; } = string.Empty;
}
