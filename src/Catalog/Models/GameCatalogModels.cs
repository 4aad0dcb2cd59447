namespace GalmeLin.APP.Catalog.Models;

/// <summary>One game of the server catalogue (games/catalog), as listed and as posted by the admin editor.</summary>
public sealed class GameCatalogEntry
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? NameFa { get; set; }
    public string? Genre { get; set; }
    public string? GenreFa { get; set; }

    /// <summary>0 means unknown.</summary>
    public int Year { get; set; }
    public string? Players { get; set; }
    public string? Publisher { get; set; }
    public string? TestedOn { get; set; }
    public string? Notes { get; set; }
    public string? DownloadUrl { get; set; }
    public string? Description { get; set; }
    public string? CoverUrl { get; set; }
    public int SortOrder { get; set; }
    public bool Featured { get; set; }
    public VpnSupport VpnSupport { get; set; } = new();

    /// <summary>NameFa when present, else Name.</summary>
    public string DisplayName => !string.IsNullOrWhiteSpace(NameFa) ? NameFa! : Name;

    /// <summary>The name DisplayName does not show: Name under a Persian title, else none.</summary>
    public string? SecondaryName => !string.IsNullOrWhiteSpace(NameFa) ? Name : null;

    public string GenreEmoji => (Genre ?? "").ToUpperInvariant() switch
    {
        "ACTION" => "⚔️",
        "SHOOTER" or "FPS" => "🔫",
        "RACING" => "🏎️",
        "SPORTS" => "⚽",
        "STRATEGY" or "RTS" => "🏰",
        "RPG" => "🧙",
        "MOBA" => "🛡️",
        "SANDBOX" => "🧱",
        _ => "🎮"
    };
}

/// <summary>Which VPN a game is tested with: PPTP ("یخی") and OpenVPN ("آتشین").</summary>
public sealed class VpnSupport
{
    public bool Pptp { get; set; }
    public bool OpenVpn { get; set; }
}

/// <summary>The body of GET games/catalog.</summary>
public sealed class GameCatalogDocument
{
    public string? Updated { get; set; }
    public List<GameCatalogEntry> Games { get; set; } = new();
}

public enum VpnFilter
{
    All,
    PptpOnly,
    OpenVpnOnly,
    Both
}
