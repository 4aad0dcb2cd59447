/*
 * Downloads the public game catalog and maps each server record to a GameCatalogEntry.
 * GetGamesAsync walks the base URLs that ServerEndpointProvider.Candidates builds from the fixed
 * ServerUrls list, and returns the first list it can read. A non-2xx status, a missing envelope or
 * Games array, a timeout or a connection error moves it on to the next candidate. Null means no
 * candidate produced a list.
 */
using System.Net.Http;
using System.Net.Http.Json;
using GalmeLin.APP.Catalog.Models;
using GalmeLin.APP.Models;

namespace GalmeLin.APP.Services;
public sealed class PublicGamesClient
{
    /// <summary>
    /// Given to ServerEndpointProvider.Candidates to build the sequence of servers tried.
    /// </summary>
    private static readonly string[] ServerUrls =
    {
        "http://127.0.0.1:5050/",
        "http://10.0.0.3:5050/",
        "http://203.0.113.10:5050/"
    };
    /// <summary>
    /// Case-insensitive matching lets the envelope and game records bind whatever property casing
    /// the server's JSON uses.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions =
        new()
        {
            PropertyNameCaseInsensitive = true
        };

    public async Task<List<GameCatalogEntry>?> GetGamesAsync(
        CancellationToken ct = default)
    {
        foreach (var url in ServerEndpointProvider.Candidates(ServerUrls))
        {
            try
            {
                // A fresh client per candidate gives each server its own 3 second limit, so one
                // slow server costs at most that before the next is tried.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
                // ResponseHeadersRead returns once headers arrive, so the JSON reader below
                // streams the body instead of waiting for it to be buffered.
                using var resp = await http.GetAsync(url + "games", HttpCompletionOption.ResponseHeadersRead, ct);
                if (!resp.IsSuccessStatusCode) continue;
                var envelope = await resp.Content.ReadFromJsonAsync<GamesEnvelope>(JsonOptions, ct);
                if (envelope == null) continue;
                var dtos = envelope.Games;
                if (dtos == null) continue;

                var list = new List<GameCatalogEntry>(dtos.Count);
                foreach (var d in dtos)
                {
                    // Records without a name are dropped. Missing optional text fields become
                    // empty strings and a missing year becomes 0.
                    if (string.IsNullOrWhiteSpace(d.Name)) continue;
                    list.Add(new GameCatalogEntry
                    {
                        Id = d.GameId,
                        Name = d.Name,
                        NameFa = d.NameFa ?? "",
                        Genre = d.Genre ?? "",
                        GenreFa = d.GenreFa ?? "",
                        Year = d.Year ?? 0,
                        Players = d.Players ?? "",
                        Publisher = d.Publisher ?? "",
                        TestedOn = d.TestedOn ?? "",
                        VpnSupport = new VpnSupport { Pptp = d.VpnPptp, OpenVpn = d.VpnOpenVpn },
                        Notes = d.Notes ?? ""
                    });
                }
                return list;
            }
            catch (TaskCanceledException) { /* timeout → try next */ }
            catch (HttpRequestException) { /* server down → try next */ }
            catch (Exception ex)
            {
                // Other errors, such as malformed JSON, are logged and the loop moves on. The
                // logging call has its own catch so a logger failure cannot escape the loop.
                try { AppLogger.Warning($"PublicGamesClient ({url}) failed: {ex.Message}", "CATALOG"); } catch { }
            }
        }
        // Reached when every candidate failed. A cancelled ct also ends here, because each attempt
        // throws TaskCanceledException, which the loop catches.
        return null;
    }


    /// <summary>
    /// Mirrors the response wrapper. GetGamesAsync reads only Games.
    /// </summary>
    private sealed class GamesEnvelope
    {
        public bool Success { get; set; }
        public int Count { get; set; }
        public List<AdminGameInfo>? Games { get; set; }
    }
}
