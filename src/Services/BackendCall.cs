using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace GalmeLin.APP.Services;

/// <summary>
/// A bearer-token request to the backend, for the clients that have no server picker of their
/// own: GALMELIN_SERVER_URL when set, else the given base URL, else the server
/// ServerEndpointProvider picks. A failed connection makes the next call pick again.
/// </summary>
internal static class BackendCall
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    public static async Task<HttpResponseMessage> SendAsync(
        HttpMethod method,
        string path,
        string? token,
        object? body = null,
        string? baseUrl = null,
        CancellationToken cancellationToken = default,
        HttpClient? http = null,
        HttpCompletionOption completion = HttpCompletionOption.ResponseContentRead)
    {
        string root = ServerEndpointProvider.Override
            ?? baseUrl
            ?? await ServerEndpointProvider.ResolveAsync(cancellationToken)
            ?? throw new HttpRequestException("No GalmeLin server is available.");

        using var request = new HttpRequestMessage(method, root.TrimEnd('/') + "/" + path);
        if (!string.IsNullOrWhiteSpace(token))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.Trim());
        }

        if (body is not null)
        {
            request.Content = JsonContent.Create(body);
        }

        try
        {
            return await (http ?? Http).SendAsync(request, completion, cancellationToken);
        }
        catch (HttpRequestException)
        {
            ServerEndpointProvider.Invalidate();
            throw;
        }
    }

    /// <summary>
    /// <see cref="SendAsync"/> that answers null when no server answered (the endpoint is then
    /// probed again on the next call); any other status is returned.
    /// </summary>
    public static async Task<HttpResponseMessage?> TrySendAsync(HttpClient http, HttpMethod method, string path, string? token,
        object? body = null, HttpCompletionOption completion = HttpCompletionOption.ResponseContentRead)
    {
        try
        {
            return await SendAsync(method, path, token, body, http: http, completion: completion);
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
            catch (System.Text.Json.JsonException ex)
            {
                AppLogger.Warning($"Invalid JSON from {response.RequestMessage?.RequestUri?.AbsolutePath}: {ex.Message}", "SERVER");
                return null;
            }
        }
    }

    /// <summary>
    /// GET a response that says whether it succeeded; a failure comes back as Persian text, as the
    /// social windows show it, and never as an exception.
    /// </summary>
    public static async Task<(TResponse? Payload, string Error)> GetAsync<TResponse>(
        string path,
        string token,
        string failedMessage,
        Func<TResponse, bool> succeeded)
        where TResponse : class
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return (null, "نشست کاربر معتبر نیست.");
        }

        try
        {
            using var response = await SendAsync(HttpMethod.Get, path, token);
            if (!response.IsSuccessStatusCode)
            {
                return (null, response.StatusCode == HttpStatusCode.Unauthorized ? "نشست کاربر منقضی یا نامعتبر است." : failedMessage);
            }

            var payload = await response.Content.ReadFromJsonAsync<TResponse>();
            return payload is not null && succeeded(payload) ? (payload, string.Empty) : (null, "پاسخ نامعتبر از سرور دریافت شد.");
        }
        catch (Exception ex)
        {
            AppLogger.Warning($"GET {path} failed. Error='{ex.Message}'", "SOCIAL");
            return (null, "ارتباط با سرور برقرار نشد.");
        }
    }
}
