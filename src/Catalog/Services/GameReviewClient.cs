/*
 * Calls the backend's game review routes and turns every reply into a result object with IsSuccess
 * and a user-facing Error, so callers check a flag rather than status codes. All four public
 * methods go through SendAsync, which sends with BackendCall.TrySendAsync on one shared
 * HttpClient. SendAsync maps a null response, a 401, any other error status and unreadable JSON to
 * fixed Persian messages. Path builds each per-game route from the trimmed, escaped game id. The
 * private envelope classes mirror the response bodies, and a missing list or summary is replaced
 * by an empty one before it reaches the caller.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using GalmeLin.APP.Services;

namespace GalmeLin.APP.Catalog.Services;

/// <summary>
/// Players' reviews of catalogue games, keyed by the game id the catalogue window passes (the
/// trimmed game name). Reading works without a token; writing needs the session token.
/// </summary>
public sealed class GameReviewClient
{
    /// <summary>
    /// Static, so every instance shares one client and its connections. The ten-second timeout
    /// applies to every request this class sends.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    public async Task<GameReviewsClientResult> GetReviewsAsync(string gameId, string? token)
    {
        // A missing summary or review list becomes an empty object, so a successful result never
        // holds null for them. MyReview is passed through and may be null.
        var (body, error) = await SendAsync<ReviewsEnvelope>(HttpMethod.Get, Path(gameId), token);
        return body == null
            ? GameReviewsClientResult.Failed(error)
            : GameReviewsClientResult.Succeeded(body.Summary ?? new(), body.MyReview, body.Reviews ?? new());
    }

    public async Task<GameReviewActionClientResult> SubmitReviewAsync(string gameId, string token, int rating, string comment)
    {
        // A null comment is sent as an empty string. The body carries only rating and comment,
        // since the game id is in the path. The rating is not range-checked here.
        var (body, error) = await SendAsync<SuccessEnvelope>(HttpMethod.Post, Path(gameId), token, new { rating, comment = comment ?? string.Empty });
        // Any readable SuccessEnvelope body in a success response counts as success.
        return body == null ? GameReviewActionClientResult.Failed(error) : GameReviewActionClientResult.Succeeded();
    }

    public async Task<GameReviewActionClientResult> DeleteMyReviewAsync(string gameId, string token)
    {
        // Example: game id "Chess" gives the route games/Chess/reviews/me.
        var (body, error) = await SendAsync<SuccessEnvelope>(HttpMethod.Delete, Path(gameId) + "/me", token);
        return body == null ? GameReviewActionClientResult.Failed(error) : GameReviewActionClientResult.Succeeded();
    }

    /// <summary>Every game's summary, keyed by game id (ignoring case).</summary>
    public async Task<GameReviewSummariesClientResult> GetAllSummariesAsync()
    {
        // Sent with a null token, so it needs no session.
        var (body, error) = await SendAsync<SummariesEnvelope>(HttpMethod.Get, "games/reviews/summaries", null);
        // The server's dictionary is copied into one with an ordinal ignore-case comparer, so a
        // lookup for "chess" finds a key sent as "Chess". A missing dictionary becomes an empty
        // one.
        return body == null
            ? GameReviewSummariesClientResult.Failed(error)
            : GameReviewSummariesClientResult.Succeeded(new(body.Summaries ?? new(), StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Example: " Age of Empires " is trimmed, then escaped, giving
    /// games/Age%20of%20Empires/reviews.
    /// </summary>
    private static string Path(string gameId) => "games/" + Uri.EscapeDataString((gameId ?? string.Empty).Trim()) + "/reviews";

    private static async Task<(T? Body, string Error)> SendAsync<T>(HttpMethod method, string path, string? token, object? body = null) where T : class
    {
        // The response is disposed when SendAsync returns, after its content has been read. A null
        // response is reported as no connection to the server.
        using var response = await BackendCall.TrySendAsync(Http, method, path, token, body);
        if (response == null)
            return (null, "ارتباط با سرور برقرار نشد.");
        // A 401 is checked before any body is read, so an expired session always gets the sign-in
        // message, whatever the server sent with it.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
            return (null, "نشست کاربر منقضی شده است. لطفاً دوباره وارد شوید.");
        try
        {
            if (!response.IsSuccessStatusCode)
            {
                // Error bodies are read as RoomClientErrorResponse. A blank or missing Error falls
                // back to a generic server-error text.
                var failure = await response.Content.ReadFromJsonAsync<RoomClientErrorResponse>();
                return (null, string.IsNullOrWhiteSpace(failure?.Error) ? "خطای سرور" : failure.Error);
            }
            var result = await response.Content.ReadFromJsonAsync<T>();
            // A body that is the JSON literal null deserialises to null and is reported as an
            // invalid response.
            return result == null ? (null, "پاسخ نامعتبر از سرور.") : (result, string.Empty);
        }
        catch (JsonException)
        {
            // Malformed JSON keeps the status distinction: on a success status it is an invalid
            // response, otherwise a generic server error.
            return (null, response.IsSuccessStatusCode ? "پاسخ نامعتبر از سرور." : "خطای سرور");
        }
    }

    private sealed class SuccessEnvelope
    {
        public bool Success { get; set; }
    }

    private sealed class ReviewsEnvelope
    {
        public GameReviewSummaryClient? Summary { get; set; }
        public GameReviewItemClient? MyReview { get; set; }
        public List<GameReviewItemClient>? Reviews { get; set; }
    }

    private sealed class SummariesEnvelope
    {
        public Dictionary<string, GameReviewSummaryClient>? Summaries { get; set; }
    }
}

/// <summary>
/// The server's rating summary for one game, deserialised as sent. Nothing here computes the
/// average or the counts.
/// </summary>
public sealed class GameReviewSummaryClient
{
    public int ReviewCount { get; set; }
    public double AverageRating { get; set; }
    public int Rating1Count { get; set; }
    public int Rating2Count { get; set; }
    public int Rating3Count { get; set; }
    public int Rating4Count { get; set; }
    public int Rating5Count { get; set; }
}

public sealed class GameReviewItemClient
{
    public string? Username { get; set; }
    public int Rating { get; set; }
    public string? Comment { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
}

/// <summary>
/// The setters are private, so instances come only from Succeeded and Failed. A failed result still
/// holds an empty summary and list rather than null.
/// </summary>
public sealed class GameReviewsClientResult
{
    public bool IsSuccess { get; private set; }
    public string Error { get; private set; } = string.Empty;
    public GameReviewSummaryClient Summary { get; private set; } = new();
    public GameReviewItemClient? MyReview { get; private set; }
    public List<GameReviewItemClient> Reviews { get; private set; } = [];

    public static GameReviewsClientResult Succeeded(GameReviewSummaryClient summary, GameReviewItemClient? myReview, List<GameReviewItemClient> reviews)
        => new() { IsSuccess = true, Summary = summary, MyReview = myReview, Reviews = reviews };

    public static GameReviewsClientResult Failed(string error) => new() { Error = error };
}

/// <summary>
/// A failed action result has IsSuccess false and carries the message given to Failed.
/// </summary>
public sealed class GameReviewActionClientResult
{
    public bool IsSuccess { get; private set; }
    public string Error { get; private set; } = string.Empty;

    public static GameReviewActionClientResult Succeeded() => new() { IsSuccess = true };

    public static GameReviewActionClientResult Failed(string error) => new() { Error = error };
}

public sealed class GameReviewSummariesClientResult
{
    public bool IsSuccess { get; private set; }
    public string Error { get; private set; } = string.Empty;
    /// <summary>
    /// The default dictionary already ignores case, so a failed result can be searched the same way
    /// as a successful one.
    /// </summary>
    public Dictionary<string, GameReviewSummaryClient> Summaries { get; private set; } = new(StringComparer.OrdinalIgnoreCase);

    public static GameReviewSummariesClientResult Succeeded(Dictionary<string, GameReviewSummaryClient> summaries)
        => new() { IsSuccess = true, Summaries = summaries };

    public static GameReviewSummariesClientResult Failed(string error) => new() { Error = error };
}
