/*
 * Wraps one HttpClient rooted at a base URL for catalog admin calls: reading the catalog,
 * upserting and deleting entries, and downloading, uploading and deleting cover images. Each
 * authenticated request reads _token when it is built, so SetToken takes effect from the next call
 * on. Non-success status codes come back as null or false instead of exceptions. Only
 * DownloadCoverAsync also catches thrown exceptions, so timeouts and network errors still escape
 * from the other methods. JSON is read and written with case-insensitive property matching.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using GalmeLin.APP.Catalog.Models;

namespace GalmeLin.APP.Catalog.Services;

public class GameCatalogAdminClient
{
    private readonly HttpClient _http;
    /// <summary>
    /// Empty until SetToken is called; Make and the hand-built cover requests read it anew on every
    /// request.
    /// </summary>
    private string _token = "";

    public GameCatalogAdminClient(string apiBaseUrl)
    {
        // A trailing slash is forced so that relative paths append to the base path instead of
        // replacing its last segment; a base ending in /api becomes /api/, and "games/catalog"
        // then resolves under it.
        _http = new HttpClient
        {
            BaseAddress = new Uri(apiBaseUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(5)
        };
    }

    public void SetToken(string token) => _token = token;

    /// <summary>Create an HttpRequestMessage with the Bearer token already applied.</summary>
    private HttpRequestMessage Make(HttpMethod m, string path, object? body = null)
    {
        var req = new HttpRequestMessage(m, path);
        // Set here so that every JSON-based call carries the current token without repeating
        // header code.
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        if (body != null)
            req.Content = JsonContent.Create(body, options: JsonOpts);
        return req;
    }

    public async Task<GameCatalogDocument?> GetCatalogAsync()
    {
        var resp = await _http.SendAsync(Make(HttpMethod.Get, "games/catalog"));
        if (!resp.IsSuccessStatusCode) return null;
        return await resp.Content.ReadFromJsonAsync<GameCatalogDocument>(JsonOpts);
    }

    public async Task<GameCatalogEntry?> UpsertAsync(GameCatalogEntry entry)
    {
        var resp = await _http.SendAsync(Make(HttpMethod.Post, "admin/games/catalog", entry));
        if (!resp.IsSuccessStatusCode) return null;
        return await resp.Content.ReadFromJsonAsync<GameCatalogEntry>(JsonOpts);
    }

    public async Task<bool> DeleteAsync(string id)
    {
        // The id is escaped so that a slash or space in it stays inside a single path segment.
        var resp = await _http.SendAsync(Make(HttpMethod.Delete, "admin/games/catalog/" + Uri.EscapeDataString(id)));
        return resp.IsSuccessStatusCode;
    }

    public async Task<byte[]?> DownloadCoverAsync(string coverUrl)
    {
        if (string.IsNullOrWhiteSpace(coverUrl)) return null;
        // A leading slash is removed because a rooted path would resolve against the host root and
        // drop the base path segment.
        var path     = coverUrl.StartsWith("/") ? coverUrl[1..] : coverUrl;
        try
        {
            // Unlike the other calls, this goes through GetAsync and sends no Authorization
            // header.
            var resp = await _http.GetAsync(path);
            if (!resp.IsSuccessStatusCode) return null;
            return await resp.Content.ReadAsByteArrayAsync();
        }
        catch { return null; }
    }

    public async Task<bool> UploadCoverAsync(string gameId, byte[] imageBytes, string fileName)
    {
        if (imageBytes == null || imageBytes.Length == 0) return false;
        // The extension is lowercased so that ".PNG" maps to image/png; any unlisted or missing
        // extension is sent as application/octet-stream.
        var ext = Path.GetExtension(fileName).ToLowerInvariant();
        var contentType = ext switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png"            => "image/png",
            ".webp"           => "image/webp",
            _                 => "application/octet-stream"
        };

        // Built by hand rather than through Make because the body is raw bytes with an explicit
        // content type, not JSON.
        var req = new HttpRequestMessage(HttpMethod.Post,
            "admin/games/catalog/" + Uri.EscapeDataString(gameId) + "/cover");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        req.Content = new ByteArrayContent(imageBytes);
        req.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType);

        return (await _http.SendAsync(req)).IsSuccessStatusCode;
    }

    public async Task<bool> DeleteCoverAsync(string gameId)
    {
        var req = new HttpRequestMessage(HttpMethod.Delete,
            "admin/games/catalog/" + Uri.EscapeDataString(gameId) + "/cover");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        return (await _http.SendAsync(req)).IsSuccessStatusCode;
    }

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true
    };
}
