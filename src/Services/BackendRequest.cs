using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace GalmeLin.APP.Services;

/// <summary>
/// One request to the backend that <see cref="ServerEndpointProvider"/> resolves, for the clients
/// that have no server picker of their own (reviews, subscriptions admin, backups).
/// </summary>
internal static class BackendRequest
{
    /// <summary>
    /// Sends <paramref name="path"/> with the bearer token and a JSON body. Null when no server
    /// answered (the endpoint is then probed again on the next call); any other status is returned.
    /// </summary>
    public static async Task<HttpResponseMessage?> SendAsync(HttpClient http, HttpMethod method, string path, string? token,
        object? body = null, HttpCompletionOption completion = HttpCompletionOption.ResponseContentRead)
    {
        try
        {
            string? baseUrl = await ServerEndpointProvider.ResolveAsync();
            if (baseUrl == null) return null;
            using var request = new HttpRequestMessage(method, baseUrl + path);
            if (!string.IsNullOrWhiteSpace(token))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.Trim());
            if (body != null)
                request.Content = JsonContent.Create(body);
            return await http.SendAsync(request, completion);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            ServerEndpointProvider.Invalidate();
            AppLogger.Warning($"{method} {path} failed: {ex.Message}", "SERVER");
            return null;
        }
    }

    /// <summary>The JSON body of a 2xx answer, else null. Disposes the response.</summary>
    public static async Task<T?> ReadAsync<T>(HttpResponseMessage? response) where T : class
    {
        using (response)
        {
            if (response is not { IsSuccessStatusCode: true })
            {
                if (response != null)
                    AppLogger.Warning($"{response.RequestMessage?.RequestUri?.AbsolutePath} answered {(int)response.StatusCode}", "SERVER");
                return null;
            }

            try { return await response.Content.ReadFromJsonAsync<T>(); }
            catch (JsonException ex)
            {
                AppLogger.Warning($"Invalid JSON from {response.RequestMessage?.RequestUri?.AbsolutePath}: {ex.Message}", "SERVER");
                return null;
            }
        }
    }
}
