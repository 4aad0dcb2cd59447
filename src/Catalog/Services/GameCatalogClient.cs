using System.Net.Http;
using GalmeLin.APP.Catalog.Models;
using GalmeLin.APP.Services;

namespace GalmeLin.APP.Catalog.Services;

/// <summary>
/// The public game catalogue: fetched through the same games/catalog call as the admin client and
/// kept between refreshes, so a failed refresh leaves the last good list in place.
/// </summary>
public sealed class GameCatalogClient
{
    private readonly GameCatalogAdminClient _client;

    public GameCatalogClient(string apiBaseUrl) => _client = new GameCatalogAdminClient(apiBaseUrl);

    public IReadOnlyList<GameCatalogEntry> Games { get; private set; } = Array.Empty<GameCatalogEntry>();

    public string Updated { get; private set; } = "—";

    /// <summary>True when the server answered with a catalogue; false keeps the last list.</summary>
    public async Task<bool> RefreshAsync()
    {
        try
        {
            var document = await _client.GetCatalogAsync();
            if (document == null) return false;
            Games = document.Games ?? new List<GameCatalogEntry>();
            Updated = string.IsNullOrWhiteSpace(document.Updated) ? "—" : document.Updated;
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            AppLogger.Warning($"Catalog refresh failed: {ex.Message}", "CATALOG");
            return false;
        }
    }

    public Task<byte[]?> DownloadCoverAsync(string coverUrl) => _client.DownloadCoverAsync(coverUrl);
}
