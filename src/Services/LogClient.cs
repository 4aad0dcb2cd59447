/*
 * Wraps authenticated HTTP calls to the backend's system-log endpoints: a filtered, paged log
 * query, a stats read and a cleanup of old entries. Each instance owns one HttpClient with a
 * 5-second timeout, built against the address ServerEndpointProvider.Pick returns at construction,
 * and sends the stored token as a Bearer header on every request. Every method turns a non-success
 * status or any exception into null or 0, so callers cannot tell a failure from an empty result.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading.Tasks;
using System.Text.Json.Serialization;
using GalmeLin.APP.Models;

namespace GalmeLin.APP.Services
{
    /// <summary>
    /// Queries the backend system-log endpoints.
    /// </summary>
    public sealed class LogClient : IDisposable
    {
        /// <summary>
        /// Evaluated on each read, but the constructor reads it only once, so later values do not
        /// reach an existing client.
        /// </summary>
        private static string BaseUrl => ServerEndpointProvider.Pick("http://10.0.0.3:5050");
        private readonly HttpClient _http;
        private readonly string _token;

        public LogClient(string token)
        {
            // A null token becomes empty, so the Bearer header is still sent, with an empty value.
            _token = token ?? "";
            _http = new HttpClient { BaseAddress = new Uri(BaseUrl), Timeout = TimeSpan.FromSeconds(5) };
        }

        /// <summary>
        /// Matches responses shaped as a success flag plus data; the methods return only Data.
        /// </summary>
        private sealed class Envelope<T>
        {
            [JsonPropertyName("success")] public bool Success { get; set; }
            [JsonPropertyName("data")]    public T   Data { get; set; }
        }

        public async Task<LogPageDto> QueryAsync(string level, string category,
            string search, DateTime? from, DateTime? to, int limit = 100, int offset = 0)
        {
            try
            {
                // Only non-empty filters go into the query, while limit and offset always do:
                // level "error" alone gives ?level=error&limit=100&offset=0.
                var parts = new List<string>();
                if (!string.IsNullOrEmpty(level))    parts.Add("level=" + Uri.EscapeDataString(level));
                if (!string.IsNullOrEmpty(category)) parts.Add("category=" + Uri.EscapeDataString(category));
                if (!string.IsNullOrEmpty(search))   parts.Add("search=" + Uri.EscapeDataString(search));
                // The timestamps carry no time zone designator, whatever the DateTime's Kind.
                if (from.HasValue) parts.Add("from=" + from.Value.ToString("yyyy-MM-ddTHH:mm:ss"));
                if (to.HasValue)   parts.Add("to="   + to.Value.ToString("yyyy-MM-ddTHH:mm:ss"));
                parts.Add($"limit={limit}");
                parts.Add($"offset={offset}");
                using var req = new HttpRequestMessage(HttpMethod.Get, "/admin/system-logs?" + string.Join("&", parts));
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
                using var resp = await _http.SendAsync(req);
                if (!resp.IsSuccessStatusCode) return null;
                var env = await resp.Content.ReadFromJsonAsync<Envelope<LogPageDto>>();
                return env?.Data;
            }
            catch { return null; }
        }

        public async Task<LogStatsDto> GetStatsAsync()
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, "/admin/system-logs/stats");
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
                using var resp = await _http.SendAsync(req);
                if (!resp.IsSuccessStatusCode) return null;
                var env = await resp.Content.ReadFromJsonAsync<Envelope<LogStatsDto>>();
                return env?.Data;
            }
            catch { return null; }
        }

        public async Task<int> CleanupAsync(int days = 30)
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Delete, $"/admin/system-logs/cleanup?days={days}");
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
                using var resp = await _http.SendAsync(req);
                if (!resp.IsSuccessStatusCode) return 0;
                // Cleanup reads a top-level deleted count instead of a data envelope; the default
                // of 30 sends ?days=30.
                var doc = await resp.Content.ReadFromJsonAsync<CleanupEnvelope>();
                return doc?.Deleted ?? 0;
            }
            catch { return 0; }
        }

        private sealed class CleanupEnvelope
        {
            [JsonPropertyName("success")] public bool Success { get; set; }
            [JsonPropertyName("deleted")] public int Deleted { get; set; }
        }

        /// <summary>
        /// Disposing ends the owned HttpClient, and the instance cannot send requests afterwards.
        /// </summary>
        public void Dispose() => _http.Dispose();
    }
}
