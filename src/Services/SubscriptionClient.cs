/*
 * Defines the JSON shapes for subscription status, key redemption and feature lists, plus a
 * catalog of feature keys with display names and icons, and a client for a user's support tickets.
 * Every ticket call first picks a reachable server under a lock and caches that choice on one
 * shared HttpClient. It then sends a bearer-authenticated request and unwraps a {success, ...}
 * envelope into an AdminResult. Non-success statuses go through MapErrorAsync, timeouts and
 * connection errors reset the cached server so the next call probes again, and any other exception
 * is logged. The async methods report every failure through AdminResult instead of throwing.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using GalmeLin.APP.Models;

namespace GalmeLin.APP.Services;

// ── DTOs ──────────────────────────────────────────────────────────────────────

public sealed class SubscriptionInfoDto
{
    /// <summary>
    /// Each property maps to a fixed camelCase JSON key, so renaming a property does not change the
    /// wire format.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("success")]
    public bool Success { get; set; }

    /// <summary>
    /// Tier and Status keep these defaults when the response omits the keys, so a missing tier
    /// reads as Free and a missing status as Active.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("tier")]
    public string Tier { get; set; } = "Free";

    [System.Text.Json.Serialization.JsonPropertyName("status")]
    public string Status { get; set; } = "Active";

    /// <summary>
    /// A missing date key leaves DateTime.MinValue, since the property has no other default.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("startDate")]
    public DateTime StartDate { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("endDate")]
    public DateTime EndDate { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("daysRemaining")]
    public int DaysRemaining { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("inGracePeriod")]
    public bool InGracePeriod { get; set; }

    /// <summary>
    /// Starts empty, so callers can enumerate it without a null check when the features key is
    /// absent.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("features")]
    public List<string> Features { get; set; } = new();

    /// <summary>
    /// Computed and not serialized: true for tier Premium in any letter case unless the status is
    /// Cancelled. For example, Tier "premium" with Status "Grace" gives true, and Tier "Premium"
    /// with Status "cancelled" gives false.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsPremium => string.Equals(Tier, "Premium", StringComparison.OrdinalIgnoreCase)
                              && !string.Equals(Status, "Cancelled", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True only for status Active or Grace, case-insensitively; it ignores Tier, so a Free account
    /// with status Active also counts.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsActiveOrGrace => string.Equals(Status, "Active", StringComparison.OrdinalIgnoreCase)
                                 || string.Equals(Status, "Grace",  StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Error is the only nullable field, so it stays null when the response has no error key, while
/// Tier and Message default to empty strings.
/// </summary>
public sealed class RedeemResultDto
{
    [System.Text.Json.Serialization.JsonPropertyName("success")]
    public bool Success { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("tier")]
    public string Tier { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("endDate")]
    public DateTime EndDate { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("daysAdded")]
    public int DaysAdded { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("error")]
    public string? Error { get; set; }
}

/// <summary>
/// Tier and feature keys on their own; Features starts empty when the key is absent.
/// </summary>
public sealed class SubscriptionFeaturesDto
{
    [System.Text.Json.Serialization.JsonPropertyName("success")]
    public bool Success { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("tier")]
    public string Tier { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("features")]
    public List<string> Features { get; set; } = new();
}

/// <summary>
/// Generic outcome with optional message or error text; both strings stay null when the keys are
/// absent.
/// </summary>
public sealed class SubscriptionActionResultDto
{
    [System.Text.Json.Serialization.JsonPropertyName("success")]
    public bool Success { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("message")]
    public string? Message { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("error")]
    public string? Error { get; set; }
}

/// <summary>
/// Serialized as an object with a single keyCode property; KeyCode defaults to empty rather than
/// null.
/// </summary>
public sealed class RedeemRequest
{
    [System.Text.Json.Serialization.JsonPropertyName("keyCode")]
    public string KeyCode { get; set; } = string.Empty;
}

/// <summary>
/// GetDisplayName and GetIcon switch on these exact constant strings, so a key must match exactly,
/// including letter case, to get its label or icon.
/// </summary>
public static class Features
{
    public const string RoomCreate             = "room.create";
    public const string FriendLimit50          = "friend.limit.50";
    public const string VoiceNormal            = "voice.normal";
    public const string ChatPrivateLimited     = "chat.private.limited";
    public const string MinigameBasic          = "minigame.basic";
    public const string ProfileBasic           = "profile.basic";
    public const string SupportNormal          = "support.normal";

    /// <summary>
    /// Only the keys from here down have labels in GetDisplayName; the group above falls through to
    /// its default.
    /// </summary>
    public const string RoomCreateUnlimited    = "room.create.unlimited";
    public const string FriendLimit500         = "friend.limit.500";
    public const string VoiceHd                = "voice.hd";
    public const string ChatPrivateUnlimited   = "chat.private.unlimited";
    public const string MinigameSkinsAll       = "minigame.skins.all";
    public const string MinigameGhost          = "minigame.ghost";
    public const string MinigameEndless        = "minigame.endless";
    public const string MinigameBossrush       = "minigame.bossrush";
    public const string AdsHidden              = "ads.hidden";
    public const string BadgePremium           = "badge.premium";
    public const string SupportPriority        = "support.priority";
    public const string TournamentCreate       = "tournament.create";
    public const string InviteCustom           = "invite.custom";
    public const string ProfileAvatar          = "profile.avatar";
    public const string ProfileBanner          = "profile.banner";
    public const string ProfileCustomColor     = "profile.customcolor";
    public const string MultiDevice3           = "multi.device.3";

    /// <summary>
    /// Returns a Persian label for the second group of keys. Any other key, including the first
    /// group such as voice.normal and unknown keys, comes back unchanged.
    /// </summary>
    public static string GetDisplayName(string featureKey) => featureKey switch
    {
        RoomCreateUnlimited  => "ساخت اتاق نامحدود",
        FriendLimit500       => "۵۰۰ دوست",
        VoiceHd              => "صدای HD",
        ChatPrivateUnlimited => "چت خصوصی نامحدود",
        MinigameSkinsAll     => "همه اسکین‌های مینی‌گیم",
        MinigameGhost        => "Ghost Mode مینی‌گیم",
        MinigameEndless      => "Endless Mode مینی‌گیم",
        MinigameBossrush     => "Boss Rush Mode مینی‌گیم",
        AdsHidden            => "بدون تبلیغات",
        BadgePremium         => "نشان Premium",
        SupportPriority      => "پشتیبانی اولویت‌دار",
        TournamentCreate     => "ساخت تورنمنت",
        InviteCustom         => "لینک دعوت اختصاصی",
        ProfileAvatar        => "آواتار سفارشی",
        ProfileBanner        => "Banner سفارشی",
        ProfileCustomColor   => "رنگ نام سفارشی",
        MultiDevice3         => "ورود از ۳ دستگاه",
        _                    => featureKey
    };

    /// <summary>
    /// Returns one emoji per feature area. Keys not listed, namely SupportNormal, SupportPriority,
    /// InviteCustom, MultiDevice3 and unknown keys, get the default sparkle.
    /// </summary>
    public static string GetIcon(string featureKey) => featureKey switch
    {
        VoiceHd or VoiceNormal                                    => "🎤",
        MinigameSkinsAll or MinigameGhost or MinigameBasic
            or MinigameEndless or MinigameBossrush                => "🏹",
        AdsHidden                                                 => "🚫",
        ProfileBanner or BadgePremium or ProfileCustomColor       => "🎨",
        FriendLimit500 or FriendLimit50                           => "👥",
        ChatPrivateLimited or ChatPrivateUnlimited                => "💬",
        RoomCreate or RoomCreateUnlimited                         => "🏠",
        TournamentCreate                                          => "🏆",
        ProfileAvatar                                             => "🖼",
        _                                                         => "✨"
    };
}



// ── Support Ticket Client ──────────────────────────────────────────────────

public sealed class SupportTicketClient
{
    /// <summary>
    /// Candidate base URLs for EnsureServerSelectedAsync. Each ends with a slash, so a relative
    /// path such as users/tickets is appended after the port instead of replacing the last path
    /// segment.
    /// </summary>
    private const string LocalServerUrl = "http://127.0.0.1:5050/";
    private const string LanServerUrl = "http://10.0.0.3:5050/";
    private const string PublicServerUrl = "http://203.0.113.10:5050/";

    /// <summary>
    /// Case-insensitive matching lets camelCase response keys such as success and tickets bind to
    /// the PascalCase envelope properties, which carry no JsonPropertyName attributes.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Each envelope mirrors one endpoint's response. Callers treat Success false, or a missing
    /// required payload, as an invalid response.
    /// </summary>
    private sealed class EnvelopeTickets
    {
        public bool Success { get; set; }
        /// <summary>
        /// Null when the response omits tickets; GetMyTicketsAsync turns that into an empty list.
        /// </summary>
        public List<SupportTicketInfo>? Tickets { get; set; }
        public int Count { get; set; }
    }

    private sealed class EnvelopeTicketSingle
    {
        public bool Success { get; set; }
        public SupportTicketInfo? Ticket { get; set; }
    }

    private sealed class EnvelopeTicketDetail
    {
        public bool Success { get; set; }
        public SupportTicketInfo? Ticket { get; set; }
        /// <summary>
        /// May be null, in which case GetMyTicketDetailAsync substitutes an empty list, whereas a
        /// null Ticket fails the call.
        /// </summary>
        public List<SupportTicketMessageInfo>? Messages { get; set; }
    }

    private sealed class EnvelopeTicketReply
    {
        public bool Success { get; set; }
        public SupportTicketMessageInfo? Message { get; set; }
    }

    /// <summary>
    /// Rejects null, empty or whitespace tokens and stores the token trimmed, because it is sent as
    /// is in every Authorization header. The client starts with no BaseAddress; the first request
    /// chooses one.
    /// </summary>
    public SupportTicketClient(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            throw new ArgumentException("Token is required.", nameof(token));
        }
        _token = token.Trim();
        // Each request is limited to five seconds; exceeding it surfaces as TaskCanceledException,
        // which the methods map to the timeout message.
        _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
    }

    /// <summary>GET users/tickets — inbox of all my tickets.</summary>
    public async Task<AdminResult<List<SupportTicketInfo>>> GetMyTicketsAsync(CancellationToken ct = default)
    {
        // The catches below map timeouts (and a cancelled ct) and connection errors to fixed
        // messages after resetting the server choice. Anything else, including malformed JSON, is
        // logged under SUPPORT and reported as a generic failure with status 0.
        try
        {
            // Server selection must come first, because BuildRequest uses a relative path that
            // only resolves against the BaseAddress set here. If no server answers, this throws
            // HttpRequestException, which lands in the connection catch.
            await EnsureServerSelectedAsync(ct);
            using var req = BuildRequest(HttpMethod.Get, "users/tickets");
            using var resp = await _httpClient.SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode)
            {
                return await MapErrorAsync<List<SupportTicketInfo>>(resp, "دریافت تیکت‌ها");
            }

            // Only a parsed envelope with success true counts; a 2xx response with success false
            // still fails, with status 0.
            var envelope = await resp.Content.ReadFromJsonAsync<EnvelopeTickets>(JsonOptions, ct);
            if (envelope is null || !envelope.Success)
            {
                return AdminResult<List<SupportTicketInfo>>.Failed("پاسخ نامعتبر از سرور.", 0);
            }
            // An absent tickets array gives an empty list, so a successful result never carries
            // null.
            return AdminResult<List<SupportTicketInfo>>.Succeeded(envelope.Tickets ?? new List<SupportTicketInfo>());
        }
        catch (TaskCanceledException) { await ResetServerAsync(); return AdminResult<List<SupportTicketInfo>>.Failed("زمان درخواست به پایان رسید.", 0); }
        catch (HttpRequestException) { await ResetServerAsync(); return AdminResult<List<SupportTicketInfo>>.Failed("ارتباط برقرار نشد.", 0); }
        catch (Exception ex)
        {
            AppLogger.Error("GetMyTicketsAsync failed", "SUPPORT", ex);
            return AdminResult<List<SupportTicketInfo>>.Failed("خطای غیرمنتظره.", 0);
        }
    }

    /// <summary>GET users/tickets/{id} — single ticket + full message history.</summary>
    public async Task<AdminResult<SupportTicketDetailDto>> GetMyTicketDetailAsync(long ticketId, CancellationToken ct = default)
    {
        try
        {
            await EnsureServerSelectedAsync(ct);
            // A 404 for an unknown id becomes the not-found message in MapErrorAsync.
            using var req = BuildRequest(HttpMethod.Get, $"users/tickets/{ticketId}");
            using var resp = await _httpClient.SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode)
            {
                return await MapErrorAsync<SupportTicketDetailDto>(resp, "دریافت جزئیات تیکت");
            }

            var envelope = await resp.Content.ReadFromJsonAsync<EnvelopeTicketDetail>(JsonOptions, ct);
            // Ticket is required here, while Messages has a fallback.
            if (envelope is null || !envelope.Success || envelope.Ticket is null)
            {
                return AdminResult<SupportTicketDetailDto>.Failed("پاسخ نامعتبر از سرور.", 0);
            }
            return AdminResult<SupportTicketDetailDto>.Succeeded(new SupportTicketDetailDto
            {
                Ticket = envelope.Ticket,
                Messages = envelope.Messages ?? new List<SupportTicketMessageInfo>()
            });
        }
        catch (TaskCanceledException) { await ResetServerAsync(); return AdminResult<SupportTicketDetailDto>.Failed("زمان درخواست به پایان رسید.", 0); }
        catch (HttpRequestException) { await ResetServerAsync(); return AdminResult<SupportTicketDetailDto>.Failed("ارتباط برقرار نشد.", 0); }
        catch (Exception ex)
        {
            AppLogger.Error($"GetMyTicketDetailAsync({ticketId}) failed", "SUPPORT", ex);
            return AdminResult<SupportTicketDetailDto>.Failed("خطای غیرمنتظره.", 0);
        }
    }

    /// <summary>POST users/tickets — create a new support ticket.</summary>
    public async Task<AdminResult<SupportTicketInfo>> CreateTicketAsync(
        string title, string category, string priority, string body,
        CancellationToken ct = default)
    {
        // Title and body are checked before any network work, so blank input fails at once with
        // status 0 and skips server selection. Category and priority are sent unchecked.
        if (string.IsNullOrWhiteSpace(title))
        {
            return AdminResult<SupportTicketInfo>.Failed("عنوان تیکت الزامی است.", 0);
        }
        if (string.IsNullOrWhiteSpace(body))
        {
            return AdminResult<SupportTicketInfo>.Failed("متن تیکت الزامی است.", 0);
        }

        try
        {
            await EnsureServerSelectedAsync(ct);
            using var req = BuildRequest(HttpMethod.Post, "users/tickets");
            // JsonContent.Create serializes the anonymous object with web defaults, producing
            // title, category, priority, body and an explicit null attachmentUrl.
            req.Content = JsonContent.Create(new
            {
                title,
                category,
                priority,
                body,
                attachmentUrl = (string?)null
            });
            using var resp = await _httpClient.SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode)
            {
                return await MapErrorAsync<SupportTicketInfo>(resp, "ثبت تیکت");
            }
            var envelope = await resp.Content.ReadFromJsonAsync<EnvelopeTicketSingle>(JsonOptions, ct);
            if (envelope is null || !envelope.Success || envelope.Ticket is null)
            {
                return AdminResult<SupportTicketInfo>.Failed("پاسخ نامعتبر از سرور.", 0);
            }
            return AdminResult<SupportTicketInfo>.Succeeded(envelope.Ticket);
        }
        catch (TaskCanceledException) { await ResetServerAsync(); return AdminResult<SupportTicketInfo>.Failed("زمان درخواست به پایان رسید.", 0); }
        catch (HttpRequestException) { await ResetServerAsync(); return AdminResult<SupportTicketInfo>.Failed("ارتباط برقرار نشد.", 0); }
        catch (Exception ex)
        {
            AppLogger.Error("CreateTicketAsync failed", "SUPPORT", ex);
            return AdminResult<SupportTicketInfo>.Failed("خطای غیرمنتظره.", 0);
        }
    }

    /// <summary>POST users/tickets/{id}/messages — append a reply.</summary>
    public async Task<AdminResult<SupportTicketMessageInfo>> SendMessageAsync(
        long ticketId, string body, CancellationToken ct = default)
    {
        // Blank replies fail locally with status 0 before any request is made.
        if (string.IsNullOrWhiteSpace(body))
        {
            return AdminResult<SupportTicketMessageInfo>.Failed("متن پیام الزامی است.", 0);
        }

        try
        {
            await EnsureServerSelectedAsync(ct);
            using var req = BuildRequest(HttpMethod.Post, $"users/tickets/{ticketId}/messages");
            // Same body shape as ticket creation without the title, category and priority fields,
            // with attachmentUrl always null.
            req.Content = JsonContent.Create(new { body, attachmentUrl = (string?)null });
            using var resp = await _httpClient.SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode)
            {
                return await MapErrorAsync<SupportTicketMessageInfo>(resp, "ارسال پیام");
            }
            var envelope = await resp.Content.ReadFromJsonAsync<EnvelopeTicketReply>(JsonOptions, ct);
            // A reply counts only when the envelope holds the created message.
            if (envelope is null || !envelope.Success || envelope.Message is null)
            {
                return AdminResult<SupportTicketMessageInfo>.Failed("پاسخ نامعتبر از سرور.", 0);
            }
            return AdminResult<SupportTicketMessageInfo>.Succeeded(envelope.Message);
        }
        catch (TaskCanceledException) { await ResetServerAsync(); return AdminResult<SupportTicketMessageInfo>.Failed("زمان درخواست به پایان رسید.", 0); }
        catch (HttpRequestException) { await ResetServerAsync(); return AdminResult<SupportTicketMessageInfo>.Failed("ارتباط برقرار نشد.", 0); }
        catch (Exception ex)
        {
            AppLogger.Error($"SendMessageAsync({ticketId}) failed", "SUPPORT", ex);
            return AdminResult<SupportTicketMessageInfo>.Failed("خطای غیرمنتظره.", 0);
        }
    }

    /// <summary>
    /// Creates a request with a path relative to the HttpClient's BaseAddress and a Bearer header
    /// carrying the trimmed token. The caller disposes the message, and it must run after
    /// EnsureServerSelectedAsync, because HttpClient rejects a relative URI when it has no base.
    /// </summary>
    private HttpRequestMessage BuildRequest(HttpMethod method, string path)
    {
        return new HttpRequestMessage(method, path)
        {
            Headers =
            {
                Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _token)
            }
        };
    }

    /// <summary>
    /// Turns a non-success response into a failed result that carries the HTTP status. 401 and 404
    /// get fixed messages without reading the body, and the 404 text names a ticket for every
    /// operation. Example: a 400 response with body {"error":"x"} from CreateTicketAsync yields the
    /// operation label, the failure word, a colon and x, with status 400.
    /// </summary>
    private async Task<AdminResult<T>> MapErrorAsync<T>(HttpResponseMessage resp, string operation)
    {
        var statusCode = (int)resp.StatusCode;
        if (statusCode == 401)
        {
            return AdminResult<T>.Failed("نشست منقضی شده است.", statusCode);
        }
        if (statusCode == 404)
        {
            return AdminResult<T>.Failed("تیکت پیدا نشد.", statusCode);
        }
        string body = string.Empty;
        try
        {
            // Read failures are swallowed so that the error path itself cannot throw; the body
            // then stays empty and the default text is used.
            body = await resp.Content.ReadAsStringAsync();
        }
        catch
        {
            // ignored
        }

        // Backend returns { error: "..." } on validation failures.
        var message = "خطای سرور";
        if (!string.IsNullOrWhiteSpace(body))
        {
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(body);
                // Requires an object root and a string-valued error property; an array root, a
                // numeric error or a missing key all keep the default text.
                if (doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("error", out var errEl)
                    && errEl.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    message = errEl.GetString() ?? message;
                }
            }
            catch
            {
                // body isn't JSON — keep default message
            }
        }
        return AdminResult<T>.Failed($"{operation} ناموفق: {message}", statusCode);
    }

    /// <summary>
    /// _httpClient is not readonly because ResetServerAsync swaps in a fresh instance. BaseAddress
    /// and _serverSelected together record the chosen server, and _serverLock serializes selection
    /// and reset.
    /// </summary>
    private HttpClient _httpClient;
    private readonly string _token;
    private bool _serverSelected;
    private readonly SemaphoreSlim _serverLock = new(1, 1);

    /// <summary>
    /// The fast path returns without locking once a server is chosen. Otherwise, under the lock, it
    /// rechecks, because another caller may have finished selection while this one waited. It then
    /// probes candidates in a fixed order: the override, loopback, the configured URL, the LAN
    /// fallback and the public fallback. The first candidate whose root answers with a success
    /// status becomes the BaseAddress.
    /// </summary>
    private async Task EnsureServerSelectedAsync(CancellationToken ct)
    {
        if (_serverSelected && _httpClient.BaseAddress is not null)
        {
            return;
        }

        await _serverLock.WaitAsync(ct);
        try
        {
            if (_serverSelected && _httpClient.BaseAddress is not null)
            {
                return;
            }

            // When ServerEndpointProvider.Override has a value, it is the only candidate; if it
            // does not answer, the call throws instead of falling back to the other URLs.
            if (ServerEndpointProvider.Override is { } overrideUrl) { if (!await IsServerAvailableAsync(overrideUrl)) throw new HttpRequestException("The GalmeLin server at GALMELIN_SERVER_URL is not available."); _httpClient.BaseAddress = new Uri(overrideUrl); _serverSelected = true; return; }

            // Loopback is probed before the configured URL, so a responding local server wins over
            // the configured and fallback servers.
            if (await IsServerAvailableAsync(LocalServerUrl))
            {
                _httpClient.BaseAddress = new Uri(LocalServerUrl);
                _serverSelected = true;
                return;
            }

            // Yields an absolute http or https URL normalized by Uri, or an empty string when the
            // file, key or value is unusable.
            var configuredServerUrl = LoadConfiguredServerUrl();
            // Skips the configured URL when it is empty or equal to the loopback or public
            // constant, ignoring case, since those are probed on their own. Because the value is
            // Uri-normalized, a configured loopback URL written without its trailing slash still
            // matches the constant.
            var isConfiguredSeparateFromFallbacks =
                !string.IsNullOrWhiteSpace(configuredServerUrl)
                && !string.Equals(configuredServerUrl, LocalServerUrl, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(configuredServerUrl, PublicServerUrl, StringComparison.OrdinalIgnoreCase);

            if (isConfiguredSeparateFromFallbacks && await IsServerAvailableAsync(configuredServerUrl))
            {
                _httpClient.BaseAddress = new Uri(configuredServerUrl);
                _serverSelected = true;
                return;
            }

            if (await IsServerAvailableAsync(LanServerUrl))
            {
                _httpClient.BaseAddress = new Uri(LanServerUrl);
                _serverSelected = true;
                return;
            }

            if (await IsServerAvailableAsync(PublicServerUrl))
            {
                _httpClient.BaseAddress = new Uri(PublicServerUrl);
                _serverSelected = true;
                return;
            }

            // Clearing both fields keeps the fast path from treating a stale address as selected.
            _serverSelected = false;
            _httpClient.BaseAddress = null;
            throw new HttpRequestException("No server available.");
        }
        finally
        {
            _serverLock.Release();
        }
    }

    /// <summary>
    /// Replaces the HttpClient instead of clearing BaseAddress, because HttpClient does not allow
    /// changing BaseAddress after it has sent a request. The new client has the same five-second
    /// timeout and no BaseAddress, so the next call reruns selection. The lock is taken without a
    /// token, so a reset cannot be cancelled.
    /// </summary>
    private async Task ResetServerAsync()
    {
        await _serverLock.WaitAsync();
        try
        {
            _serverSelected = false;
            _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        }
        finally
        {
            _serverLock.Release();
        }
    }

    /// <summary>
    /// Probes with a GET on the base URL itself, using a throwaway client with a two-second
    /// timeout. Only a 2xx response counts, and any exception returns false. Without an override up
    /// to four probes run, so when every candidate times out, selection takes about eight seconds.
    /// </summary>
    private static async Task<bool> IsServerAvailableAsync(string url)
    {
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
            using var response = await client.GetAsync($"{url}");
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Reads RoomServerUrl from Data/server.json under the application's base directory. A missing
    /// file, invalid JSON, a non-object root, a missing, non-string or blank value, a relative URL,
    /// or a scheme other than http or https all yield an empty string; the exceptions some of these
    /// raise are caught below.
    /// </summary>
    private static string LoadConfiguredServerUrl()
    {
        try
        {
            var serverConfigPath = System.IO.Path.Combine(AppContext.BaseDirectory, "Data", "server.json");
            if (!System.IO.File.Exists(serverConfigPath))
            {
                return string.Empty;
            }

            using var document = System.Text.Json.JsonDocument.Parse(
                System.IO.File.ReadAllText(serverConfigPath));

            if (!document.RootElement.TryGetProperty("RoomServerUrl", out var roomServerElement))
            {
                return string.Empty;
            }

            var configuredValue = roomServerElement.GetString();
            if (string.IsNullOrWhiteSpace(configuredValue))
            {
                return string.Empty;
            }

            // Trimmed before parsing, so surrounding whitespace in the file does not reject an
            // otherwise valid URL.
            configuredValue = configuredValue.Trim();
            if (!Uri.TryCreate(configuredValue, UriKind.Absolute, out var uri))
            {
                return string.Empty;
            }

            if (!uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
                !uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }

            // Returns the normalized form, which the caller compares against the fallback
            // constants.
            return uri.ToString();
        }
        catch
        {
            return string.Empty;
        }
    }
}
