namespace GalmeLin.APP.Services;

/// <summary>
/// Which backend to talk to. The setting GALMELIN_SERVER_URL, when set, is the one server and is
/// used without probing; otherwise the servers are probed in AuthClient's order (local,
/// Data\server.json "RoomServerUrl", LAN, public) and the first that answers is kept.
/// </summary>
public static class ServerEndpointProvider
{
    private const string LocalServerUrl = "http://127.0.0.1:5050/";
    private const string LanServerUrl = "http://10.0.0.3:5050/";
    private const string PublicServerUrl = "http://203.0.113.10:5050/";

    private static readonly SemaphoreSlim Lock = new(1, 1);
    private static string _cachedBaseUrl = string.Empty;

    /// <summary>GALMELIN_SERVER_URL as an http(s) base URL ending in "/", or null when unset.</summary>
    public static string? Override => Normalize(Environment.GetEnvironmentVariable("GALMELIN_SERVER_URL"));

    public static string CachedBaseUrl => Override ?? _cachedBaseUrl;

    /// <summary>The override when set, else the given fixed address (its trailing "/" kept as given).</summary>
    public static string Pick(string fallback)
        => Override is { } value ? (fallback.EndsWith('/') ? value : value.TrimEnd('/')) : fallback;

    /// <summary>The override alone when set, else the given list.</summary>
    public static string[] Candidates(params string[] defaults)
        => Override is { } value ? [Pick(defaults.Length > 0 ? defaults[0] : value)] : defaults;

    public static async Task<string?> ResolveAsync(CancellationToken ct = default)
    {
        if (Override is { } overrideUrl)
        {
            return overrideUrl;
        }

        if (_cachedBaseUrl.Length > 0)
        {
            return _cachedBaseUrl;
        }

        await Lock.WaitAsync(ct);
        try
        {
            if (_cachedBaseUrl.Length > 0)
            {
                return _cachedBaseUrl;
            }

            string configured = AuthClient.LoadConfiguredServerUrl();
            var candidates = new List<string> { LocalServerUrl };
            if (!string.IsNullOrWhiteSpace(configured) &&
                !configured.Equals(LocalServerUrl, StringComparison.OrdinalIgnoreCase) &&
                !configured.Equals(PublicServerUrl, StringComparison.OrdinalIgnoreCase))
            {
                candidates.Add(configured);
            }

            candidates.Add(LanServerUrl);
            candidates.Add(PublicServerUrl);

            foreach (var candidate in candidates)
            {
                ct.ThrowIfCancellationRequested();
                if (await AuthClient.IsServerAvailableAsync(candidate))
                {
                    _cachedBaseUrl = candidate;
                    AppLogger.Info($"Server endpoint: {candidate}", "SERVER");
                    return candidate;
                }
            }

            AppLogger.Warning("No GalmeLin server is reachable.", "SERVER");
            return null;
        }
        finally
        {
            Lock.Release();
        }
    }

    public static void Invalidate() => _cachedBaseUrl = string.Empty;

    private static string? Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) ||
            !Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return null;
        }

        var text = uri.ToString();
        return text.EndsWith('/') ? text : text + "/";
    }
}
