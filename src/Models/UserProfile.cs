using System.Text.Json.Serialization;

namespace GalmeLin.APP.Models;

/// <summary>
/// A profile as GET users/me/profile and users/{id}/profile return it, with the fallbacks the
/// profile windows show.
/// </summary>
public sealed class UserProfile
{
    public long PublicUserId { get; set; }
    public string Username { get; set; } = string.Empty;
    public string? DisplayName { get; set; }
    public string? Bio { get; set; }
    public string? StatusMessage { get; set; }
    public string? AvatarUrl { get; set; }
    public bool IsActive { get; set; }

    /// <summary>The join date as the server wrote it; ProfileWindow parses it.</summary>
    [JsonPropertyName("createdAt")]
    public string? CreatedAtRaw { get; set; }

    public string EffectiveDisplayName => string.IsNullOrWhiteSpace(DisplayName) ? Username : DisplayName.Trim();

    public string EffectiveStatus => string.IsNullOrWhiteSpace(StatusMessage) ? "بدون پیام وضعیت" : StatusMessage.Trim();

    public string EffectiveBio => string.IsNullOrWhiteSpace(Bio) ? "هنوز بیوگرافی ثبت نشده است." : Bio.Trim();

    public string Initial => EffectiveDisplayName.Length > 0 ? EffectiveDisplayName[..1].ToUpperInvariant() : "?";

    /// <summary>"" without an avatar; a relative avatar URL is resolved against the profile server.</summary>
    public string GetAbsoluteAvatarUrl(string baseUrl)
    {
        if (string.IsNullOrWhiteSpace(AvatarUrl))
        {
            return string.Empty;
        }

        return Uri.TryCreate(AvatarUrl, UriKind.Absolute, out var absolute) && absolute.Scheme.StartsWith("http", StringComparison.OrdinalIgnoreCase)
            ? absolute.ToString()
            : new Uri(new Uri(baseUrl), AvatarUrl.TrimStart('/')).ToString();
    }
}

public sealed class AvatarUploadResponse
{
    public bool Success { get; set; }
}

/// <summary>Body of PATCH users/me/profile.</summary>
public sealed class UpdateProfileRequest
{
    public string DisplayName { get; set; } = string.Empty;
    public string Bio { get; set; } = string.Empty;
    public string StatusMessage { get; set; } = string.Empty;
}
