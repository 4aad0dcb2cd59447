/*
 * Game records for an admin screen. AdminGameInfo holds one game plus computed Persian labels.
 * GameCreateRequest and GameUpdateRequest carry the editable fields, and GameListResponse wraps a
 * list of AdminGameInfo with a count. The update request repeats the create fields except GameId,
 * so the identifier cannot be set through it, and neither request has Id or timestamps. The
 * computed properties only read the stored fields and keep no state of their own.
 */
namespace GalmeLin.APP.Models;

/// <summary>
/// مدل یک بازی در پاسخ API ادمین.
/// </summary>
public sealed class AdminGameInfo
{
    public long Id { get; set; }
    /// <summary>
    /// GameId and Name default to empty strings rather than null, so DisplayName returns an empty
    /// string, not null, when neither name is set.
    /// </summary>
    public string GameId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;

    public string? NameFa { get; set; }
    public string? Genre { get; set; }
    public string? GenreFa { get; set; }
    public int? Year { get; set; }
    public string? Players { get; set; }
    public string? Publisher { get; set; }
    public string? TestedOn { get; set; }

    /// <summary>
    /// The two VPN flags are independent. VpnSupportLabel maps each of their four combinations to
    /// its own label and shows a dash when both are false.
    /// </summary>
    public bool VpnPptp { get; set; }
    public bool VpnOpenVpn { get; set; }

    public string? Notes { get; set; }
    public string? IconUrl { get; set; }
    public string? CoverUrl { get; set; }

    public bool IsActive { get; set; }
    public int SortOrder { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }

    /// <summary>نام نمایشی: اگر NameFa هست، وگرنه Name.</summary>
    public string DisplayName =>
        !string.IsNullOrWhiteSpace(NameFa) ? NameFa! : Name;

    /// <summary>برچسب فارسی VPN.</summary>
    public string VpnSupportLabel =>
        VpnPptp && VpnOpenVpn ? "سرور یخی و آتشین" :
        VpnPptp               ? "سرور یخی" :
        VpnOpenVpn            ? "سرور آتشین" : "—";

    public string StatusLabel => IsActive ? "فعال" : "غیرفعال";
}

/// <summary>
/// درخواست ایجاد بازی جدید.
/// </summary>
public sealed class GameCreateRequest
{
    public string GameId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? NameFa { get; set; }
    public string? Genre { get; set; }
    public string? GenreFa { get; set; }
    public int? Year { get; set; }
    public string? Players { get; set; }
    public string? Publisher { get; set; }
    public string? TestedOn { get; set; }

    public bool VpnPptp { get; set; }
    public bool VpnOpenVpn { get; set; }

    public string? Notes { get; set; }
    public string? IconUrl { get; set; }
    public string? CoverUrl { get; set; }

    /// <summary>
    /// A new game starts active with sort order 100 unless the caller sets other values.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public int SortOrder { get; set; } = 100;
}

/// <summary>
/// درخواست ویرایش بازی.
/// </summary>
public sealed class GameUpdateRequest
{
    public string Name { get; set; } = string.Empty;
    public string? NameFa { get; set; }
    public string? Genre { get; set; }
    public string? GenreFa { get; set; }
    public int? Year { get; set; }
    public string? Players { get; set; }
    public string? Publisher { get; set; }
    public string? TestedOn { get; set; }

    public bool VpnPptp { get; set; }
    public bool VpnOpenVpn { get; set; }

    public string? Notes { get; set; }
    public string? IconUrl { get; set; }
    public string? CoverUrl { get; set; }

    public bool IsActive { get; set; } = true;
    public int SortOrder { get; set; } = 100;
}

public sealed class GameListResponse
{
    /// <summary>
    /// Count is set separately from Games and is not computed from the list, so the two can
    /// disagree.
    /// </summary>
    public int Count { get; set; }
    public List<AdminGameInfo> Games { get; set; } = new();
}
