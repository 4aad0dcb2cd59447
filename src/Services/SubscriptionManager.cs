using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace GalmeLin.APP.Services;

/// <summary>
/// The signed-in user's subscription as the server reports it (GET users/subscription) and licence
/// key redemption (POST users/subscription/redeem). Only the server decides the tier: Current
/// starts as Free and changes only from a server answer.
/// </summary>
public static class SubscriptionManager
{
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(5);

    private static Func<string?> _tokenProvider = () => CrashReporter.TokenProvider();
    private static string? _baseUrl;
    private static DateTime _lastRefreshUtc;

    public static SubscriptionInfoDto Current { get; private set; } = new();

    /// <summary>Raised after each successful refresh, on the thread that ran it.</summary>
    public static event Action<SubscriptionInfoDto>? SubscriptionChanged;

    public static string StatusDisplayName => Current.Status switch
    {
        "Active" => "فعال",
        "Grace" => "دوره تنفس",
        "Cancelled" => "لغو شده",
        "Expired" => "منقضی شده",
        _ => Current.Status
    };

    /// <summary>
    /// Null keeps the defaults: the token of the signed-in user (App hands it to
    /// CrashReporter.TokenProvider) and the server ServerEndpointProvider picks.
    /// </summary>
    public static void Initialize(Func<string?>? tokenProvider, string? baseUrl)
    {
        _tokenProvider = tokenProvider ?? (() => CrashReporter.TokenProvider());
        _baseUrl = string.IsNullOrWhiteSpace(baseUrl) ? null : baseUrl;
    }

    /// <summary>
    /// Without force, a refresh within five minutes of the last one does nothing. A failure keeps
    /// Current as it is and never throws.
    /// </summary>
    public static async Task RefreshAsync(bool force)
    {
        var token = _tokenProvider();
        if ((!force && DateTime.UtcNow - _lastRefreshUtc < RefreshInterval) || string.IsNullOrWhiteSpace(token))
        {
            return;
        }

        try
        {
            using var response = await BackendCall.SendAsync(HttpMethod.Get, "users/subscription", token, baseUrl: _baseUrl);
            var info = response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<SubscriptionInfoDto>() : null;
            if (info is not { Success: true })
            {
                AppLogger.Warning($"Subscription refresh failed. Status={(int)response.StatusCode}", "SUBSCRIPTION");
                return;
            }

            _lastRefreshUtc = DateTime.UtcNow;
            Current = info;
            AppLogger.Info($"Subscription: Tier={info.Tier}, Status={info.Status}", "SUBSCRIPTION");
            SubscriptionChanged?.Invoke(info);
        }
        catch (Exception ex)
        {
            AppLogger.Warning($"Subscription refresh failed. Error='{ex.Message}'", "SUBSCRIPTION");
        }
    }

    /// <summary>The server checks the key; on success Current is refreshed from the server.</summary>
    public static async Task<RedeemResultDto> RedeemAsync(string keyCode)
    {
        var token = _tokenProvider();
        if (string.IsNullOrWhiteSpace(token))
        {
            return new RedeemResultDto { Error = "نشست کاربر معتبر نیست. دوباره وارد حساب شوید." };
        }

        try
        {
            using var response = await BackendCall.SendAsync(
                HttpMethod.Post,
                "users/subscription/redeem",
                token,
                new RedeemRequest { KeyCode = keyCode.Trim() },
                _baseUrl);
            var result = await response.Content.ReadFromJsonAsync<RedeemResultDto>();
            if (response.IsSuccessStatusCode && result is { Success: true })
            {
                await RefreshAsync(true);
                return result;
            }

            return new RedeemResultDto { Error = result?.Error ?? $"فعال‌سازی کد ناموفق بود. کد {(int)response.StatusCode}." };
        }
        catch (JsonException)
        {
            return new RedeemResultDto { Error = "پاسخ نامعتبر از سرور دریافت شد." };
        }
        catch (Exception ex)
        {
            AppLogger.Warning($"Redeem request failed. Error='{ex.Message}'", "SUBSCRIPTION");
            return new RedeemResultDto { Error = "ارتباط با سرور برقرار نشد." };
        }
    }
}
