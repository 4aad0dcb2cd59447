/*
 * Wraps the server's user-profile endpoints: reading your own or another user's profile, updating
 * your profile fields, and uploading or deleting your avatar. Every public method first calls
 * EnsureServerSelectedAsync, which picks a base URL once and caches it in _baseUrl for all later
 * calls. The choice is an override from ServerEndpointProvider, or else the first of two fixed
 * servers that answers a probe. Transport failures and timeouts clear that cache through
 * ResetServerSelection, so the next call probes again. Failures are logged through AppLogger and
 * returned as null or false rather than thrown.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using GalmeLin.APP.Models;

namespace GalmeLin.APP.Services;

public sealed class ProfileApiClient
{
    /// <summary>
    /// Probed first. Also cached as the fallback when neither probe succeeds.
    /// </summary>
    private const string LocalServerUrl = "http://127.0.0.1:5050/";
    /// <summary>
    /// Tried only after the local probe fails.
    /// </summary>
    private const string PublicServerUrl = "http://203.0.113.10:5050/";

    /// <summary>
    /// One client serves both probes and real requests. Its 30 second timeout bounds every request,
    /// and probes add their own shorter limit on top.
    /// </summary>
    private readonly HttpClient _httpClient =
        new()
        {
            Timeout = TimeSpan.FromSeconds(30)
        };

    /// <summary>
    /// Lets only one caller run the probe sequence at a time, so concurrent first calls don't probe
    /// the servers twice.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    /// <summary>
    /// Null means no server has been chosen yet, or the choice was reset after a failure. Endpoint
    /// paths are appended directly, as in "users/me/profile", so the stored URL is expected to end
    /// with a slash.
    /// </summary>
    private string? _baseUrl;

    /// <summary>
    /// Reports the local URL while nothing is cached. Reading it never triggers a probe.
    /// </summary>
    public string BaseUrl => _baseUrl ?? LocalServerUrl;

    /// <summary>
    /// Double-checked: an unlocked check returns a cached URL at once. The same check repeats under
    /// the lock because another caller may have finished selection while this one waited.
    /// </summary>
    private async Task<string?> EnsureServerSelectedAsync()
    {
        if (!string.IsNullOrWhiteSpace(_baseUrl))
            return _baseUrl;

        await _lock.WaitAsync();

        try
        {
            if (!string.IsNullOrWhiteSpace(_baseUrl))
                return _baseUrl;

            // An override skips probing entirely and is cached like a probed result.
            if (ServerEndpointProvider.Override is { } overrideUrl) { _baseUrl = overrideUrl; return _baseUrl; }

            if (await IsServerAvailableAsync(LocalServerUrl))
            {
                _baseUrl = LocalServerUrl;
                return _baseUrl;
            }

            if (await IsServerAvailableAsync(PublicServerUrl))
            {
                _baseUrl = PublicServerUrl;
                return _baseUrl;
            }

            // Neither server answered, yet the local URL is cached anyway. Later calls use it
            // without probing until a failure resets it.
            _baseUrl = LocalServerUrl;
            return _baseUrl;
        }
        finally
        {
            // Releasing in finally keeps early returns and probe exceptions from leaving the lock
            // held, which would block every later selection.
            _lock.Release();
        }
    }

    /// <summary>
    /// Counts a server as up only when a GET to its root returns a 2xx status within 2 seconds. A
    /// timeout, connection error or any other exception yields false.
    /// </summary>
    private async Task<bool> IsServerAvailableAsync(string baseUrl)
    {
        try
        {
            using var cts =
                new CancellationTokenSource(
                    TimeSpan.FromSeconds(2));

            using var response =
                await _httpClient.GetAsync(
                    baseUrl,
                    cts.Token);

            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Clears the cache without taking the lock, so the next EnsureServerSelectedAsync call runs
    /// the probes again.
    /// </summary>
    private void ResetServerSelection()
    {
        _baseUrl = null;
    }

    /// <summary>
    /// Trims the token so surrounding whitespace or a trailing newline never reaches the header
    /// value.
    /// </summary>
    private static AuthenticationHeaderValue BuildAuth(string token)
    {
        return new AuthenticationHeaderValue(
            "Bearer",
            token.Trim());
    }

    /// <summary>
    /// Returns the caller's own profile. A blank token, a non-2xx status or any exception all give
    /// null.
    /// </summary>
    public async Task<UserProfile?> GetMyProfileAsync(
        string? token)
    {
        if (string.IsNullOrWhiteSpace(token))
            return null;

        var server =
            await EnsureServerSelectedAsync();

        if (string.IsNullOrWhiteSpace(server))
            return null;

        try
        {
            var uri =
                $"{server}users/me/profile";

            using var req =
                new HttpRequestMessage(
                    HttpMethod.Get,
                    uri);

            req.Headers.Authorization =
                BuildAuth(token);

            using var response =
                await _httpClient.SendAsync(req);

            if (!response.IsSuccessStatusCode)
            {
                AppLogger.Warning(
                    $"GetMyProfile failed. " +
                    $"Status={(int)response.StatusCode}",
                    "PROFILE");

                // A 401 also clears the server choice, so the next call re-probes before sending
                // again.
                if (response.StatusCode ==
                    System.Net.HttpStatusCode.Unauthorized)
                {
                    ResetServerSelection();
                }

                return null;
            }

            // A JSON body of null deserializes to null, which the caller cannot tell apart from a
            // failure.
            return
                await response.Content
                    .ReadFromJsonAsync<UserProfile>();
        }
        catch (Exception ex)
        {
            // Only transport errors and timeouts trigger re-selection; HttpClient reports its own
            // timeout as TaskCanceledException. Deserialization errors are logged without touching
            // the cached server.
            if (ex is HttpRequestException or TaskCanceledException)
                ResetServerSelection();

            AppLogger.Warning(
                $"GetMyProfile error: {ex.Message}",
                "PROFILE");

            return null;
        }
    }

    /// <summary>
    /// Looks up a profile by numeric id with no Authorization header. Ids of zero or below return
    /// null before any server selection or request.
    /// </summary>
    public async Task<UserProfile?> GetUserProfileAsync(
        long publicUserId)
    {
        if (publicUserId <= 0)
            return null;

        var server =
            await EnsureServerSelectedAsync();

        if (string.IsNullOrWhiteSpace(server))
            return null;

        try
        {
            var uri =
                $"{server}users/{publicUserId}/profile";

            using var response =
                await _httpClient.GetAsync(uri);

            if (!response.IsSuccessStatusCode)
            {
                AppLogger.Warning(
                    $"GetUserProfile failed. " +
                    $"PublicUserId={publicUserId}, " +
                    $"Status={(int)response.StatusCode}",
                    "PROFILE");

                return null;
            }

            return
                await response.Content
                    .ReadFromJsonAsync<UserProfile>();
        }
        catch (Exception ex)
        {
            if (ex is HttpRequestException or TaskCanceledException)
                ResetServerSelection();

            AppLogger.Warning(
                $"GetUserProfile error: {ex.Message}",
                "PROFILE");

            return null;
        }
    }

    /// <summary>
    /// Sends a PATCH with the three fields. Returns true for any 2xx status, and false for a blank
    /// token, a non-2xx status or an exception.
    /// </summary>
    public async Task<bool> UpdateMyProfileAsync(
        string? token,
        string displayName,
        string bio,
        string statusMessage)
    {
        if (string.IsNullOrWhiteSpace(token))
            return false;

        var server =
            await EnsureServerSelectedAsync();

        if (string.IsNullOrWhiteSpace(server))
            return false;

        try
        {
            var uri =
                $"{server}users/me/profile";

            // Serialized through JsonContent.Create, which writes the object as JSON with an
            // application/json content type.
            var payload =
                new UpdateProfileRequest
                {
                    DisplayName = displayName,
                    Bio = bio,
                    StatusMessage = statusMessage
                };

            using var req =
                new HttpRequestMessage(
                    HttpMethod.Patch,
                    uri);

            req.Headers.Authorization =
                BuildAuth(token);

            req.Content =
                JsonContent.Create(payload);

            using var response =
                await _httpClient.SendAsync(req);

            if (!response.IsSuccessStatusCode)
            {
                AppLogger.Warning(
                    $"UpdateMyProfile failed. " +
                    $"Status={(int)response.StatusCode}",
                    "PROFILE");

                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            if (ex is HttpRequestException or TaskCanceledException)
                ResetServerSelection();

            AppLogger.Warning(
                $"UpdateMyProfile error: {ex.Message}",
                "PROFILE");

            return false;
        }
    }

    /// <summary>
    /// Posts the file as multipart form data under the field name "file". A blank token or a path
    /// that doesn't exist returns null before a server is selected.
    /// </summary>
    public async Task<AvatarUploadResponse?> UploadAvatarAsync(
        string? token,
        string filePath)
    {
        if (string.IsNullOrWhiteSpace(token))
            return null;

        if (!File.Exists(filePath))
            return null;

        var server =
            await EnsureServerSelectedAsync();

        if (string.IsNullOrWhiteSpace(server))
            return null;

        try
        {
            var uri =
                $"{server}users/me/avatar";

            using var req =
                new HttpRequestMessage(
                    HttpMethod.Post,
                    uri);

            req.Headers.Authorization =
                BuildAuth(token);

            using var content =
                new MultipartFormDataContent();

            // Reads the whole file into memory. An IO error here falls into the general catch and
            // is logged without resetting the server choice.
            var fileContent =
                new ByteArrayContent(
                    await File.ReadAllBytesAsync(
                        filePath));

            // Lowercased so "PHOTO.JPG" maps to image/jpeg. Any extension other than png, jpg or
            // jpeg is sent as application/octet-stream.
            var ext =
                Path.GetExtension(filePath)
                    .ToLowerInvariant();

            var contentType =
                ext switch
                {
                    ".png" =>
                        "image/png",

                    ".jpg" or ".jpeg" =>
                        "image/jpeg",

                    _ =>
                        "application/octet-stream"
                };

            fileContent.Headers.ContentType =
                new MediaTypeHeaderValue(
                    contentType);

            content.Add(
                fileContent,
                "file",
                Path.GetFileName(filePath));

            req.Content = content;

            using var response =
                await _httpClient.SendAsync(req);

            if (!response.IsSuccessStatusCode)
            {
                // The response body is copied into the log so the server's stated reason for
                // rejecting the upload is kept.
                var body =
                    await response.Content
                        .ReadAsStringAsync();

                AppLogger.Warning(
                    $"UploadAvatar failed. " +
                    $"Status={(int)response.StatusCode}, " +
                    $"Body='{body}'",
                    "PROFILE");

                return null;
            }

            return
                await response.Content
                    .ReadFromJsonAsync<AvatarUploadResponse>();
        }
        catch (Exception ex)
        {
            if (ex is HttpRequestException or TaskCanceledException)
                ResetServerSelection();

            AppLogger.Warning(
                $"UploadAvatar error: {ex.Message}",
                "PROFILE");

            return null;
        }
    }

    /// <summary>
    /// Returns true only for a 2xx status. A non-success status returns false without a log entry,
    /// unlike the other methods.
    /// </summary>
    public async Task<bool> DeleteAvatarAsync(
        string? token)
    {
        if (string.IsNullOrWhiteSpace(token))
            return false;

        var server =
            await EnsureServerSelectedAsync();

        if (string.IsNullOrWhiteSpace(server))
            return false;

        try
        {
            var uri =
                $"{server}users/me/avatar";

            using var req =
                new HttpRequestMessage(
                    HttpMethod.Delete,
                    uri);

            req.Headers.Authorization =
                BuildAuth(token);

            using var response =
                await _httpClient.SendAsync(req);

            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            if (ex is HttpRequestException or TaskCanceledException)
                ResetServerSelection();

            AppLogger.Warning(
                $"DeleteAvatar error: {ex.Message}",
                "PROFILE");

            return false;
        }
    }
}
