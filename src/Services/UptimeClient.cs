/*
 * Fetches the latest uptime summary from an admin HTTP API using a bearer token. Every failure,
 * whether a non-success status, a timeout, an exception or an empty body, becomes a null result.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using GalmeLin.APP.Models;

namespace GalmeLin.APP.Services;

/// <summary>
/// Lightweight client for the private Admin Uptime API
/// (port 5050, base path /admin/uptime).
/// </summary>
public sealed class UptimeClient : IDisposable
{
    /// <summary>
    /// Resolved through ServerEndpointProvider.Pick with a fixed default, and read once when the
    /// HttpClient is built.
    /// </summary>
    private static string BaseUrl => ServerEndpointProvider.Pick("http://10.0.0.3:5050");
    private readonly HttpClient _http;
    private readonly string _token;

    public UptimeClient(string token)
    {
        // A null token becomes an empty string, so the Bearer header can still be built.
        _token = token ?? string.Empty;
        _http = new HttpClient
        {
            BaseAddress = new Uri(BaseUrl),
            Timeout = TimeSpan.FromSeconds(5)
        };
    }

    /// <summary>
    /// Returns the latest authoritative uptime snapshot, or null on failure.
    /// </summary>
    public async Task<UptimeSummaryDto?> GetSummaryAsync()
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, "/admin/uptime/summary");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);

            using var resp = await _http.SendAsync(req);
            if (!resp.IsSuccessStatusCode)
                return null;

            // The body is unwrapped from a success/data envelope, and only Data is returned.
            var env = await resp.Content.ReadFromJsonAsync<Envelope<UptimeSummaryDto>>();
            return env?.Data;
        }
        catch
        {
            return null;
        }
    }

    public void Dispose() => _http.Dispose();

    private sealed class Envelope<T>
    {
        [System.Text.Json.Serialization.JsonPropertyName("success")]
        public bool Success { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("data")]
        public T? Data { get; set; }
    }
}
