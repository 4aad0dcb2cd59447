/*
 * Tests the catalogue, review and catalogue-admin clients against FakeBackend. The first test
 * disposes its backend partway through, to show that a failed refresh keeps the previous game
 * list. The review test stores each posted body and serves the stored bodies back as the review
 * list and summary. The admin test echoes a saved entry back with an id that the client did not
 * send.
 */
using GalmeLin.APP.Catalog.Services;
using Xunit;

namespace GalmeLin.APP.Tests;

public class CatalogClientTests
{
    [Fact]
    public async Task Catalogue_keeps_the_last_list_when_the_server_is_down()
    {
        // This backend is not in a using block. It is disposed by hand after the first refresh, so
        // the second refresh finds no server.
        var backend = new FakeBackend(r => r.PathAndQuery == "/games/catalog"
            ? (200, new { updated = "2026-12-01", games = new[] { new { id = "cs16", name = "Counter-Strike", nameFa = "کانتر استرایک", vpnSupport = new { pptp = true } } } })
            : (404, null));
        var catalog = new GameCatalogClient(backend.BaseUrl);

        Assert.True(await catalog.RefreshAsync());
        backend.Dispose();
        Assert.False(await catalog.RefreshAsync());

        var game = catalog.Games.Single();
        // nameFa becomes DisplayName and name becomes SecondaryName. openVpn is absent from the
        // JSON, so it reads as false.
        Assert.Equal(("کانتر استرایک", "Counter-Strike", true, false), (game.DisplayName, game.SecondaryName, game.VpnSupport.Pptp, game.VpnSupport.OpenVpn));
        Assert.Equal("2026-12-01", catalog.Updated);
    }

    [Fact]
    public async Task A_submitted_review_is_listed_and_counted()
    {
        var stored = new List<string>();
        // The GET builds raw JSON from the stored POST bodies, so the listed rating and comment
        // are exactly what the client sent.
        using var backend = new FakeBackend(r => (r.Method, r.PathAndQuery, r.Authorization) switch
        {
            ("POST", "/games/Counter-Strike/reviews", "Bearer tok") => (200, new { success = Add(stored, r.Body) }),
            ("POST", _, _) => (401, null),
            ("GET", "/games/Counter-Strike/reviews", _) => (200, "{\"summary\":{\"reviewCount\":" + stored.Count + "},\"reviews\":[" + string.Join(",", stored) + "]}"),
            ("GET", "/games/reviews/summaries", _) => (200, new { summaries = new Dictionary<string, object> { ["Counter-Strike"] = new { reviewCount = stored.Count } } }),
            _ => (404, null)
        });
        var client = new GameReviewClient();

        // The trailing space in the game name must be trimmed before it goes into the path,
        // because only /games/Counter-Strike/reviews is accepted.
        var submitted = await client.SubmitReviewAsync("Counter-Strike ", "tok", 4, "عالی");
        Assert.True(submitted.IsSuccess, submitted.Error);
        var listed = await client.GetReviewsAsync("Counter-Strike", null);
        Assert.Equal((1, 4, "عالی"), (listed.Summary.ReviewCount, listed.Reviews.Single().Rating, listed.Reviews[0].Comment));
        // The summary is looked up with a lowercase key, so the dictionary is expected to compare
        // game names without regard to case.
        Assert.Equal(1, (await client.GetAllSummariesAsync()).Summaries["counter-strike"].ReviewCount);

        // A token other than tok sends POSTs to the 401 branch.
        Assert.Equal("نشست کاربر منقضی شده است. لطفاً دوباره وارد شوید.", (await client.SubmitReviewAsync("Counter-Strike", "old", 5, "")).Error);
    }

    [Fact]
    public async Task Admin_lists_saves_and_deletes_catalogue_games()
    {
        using var backend = new FakeBackend(r => (r.Method, r.PathAndQuery) switch
        {
            ("GET", "/games/catalog") => (200, new { games = new[] { new { id = "cs16", name = "Counter-Strike" } } }),
            ("POST", "/admin/games/catalog") => (200, r.Body.Replace("\"Id\":\"\"", "\"Id\":\"dota\"")),
            ("DELETE", "/admin/games/catalog/cs16") => (200, null),
            _ => (404, null)
        });
        var client = new GameCatalogAdminClient(backend.BaseUrl);
        client.SetToken("tok-admin");

        Assert.Equal("cs16", (await client.GetCatalogAsync())!.Games.Single().Id);
        var saved = await client.UpsertAsync(new GalmeLin.APP.Catalog.Models.GameCatalogEntry { Name = "Dota", Year = 2003 });
        Assert.Equal(("dota", 2003), (saved!.Id, saved.Year));
        Assert.True(await client.DeleteAsync("cs16"));
        // A DELETE of any other id falls through to 404, and DeleteAsync reports that as false.
        Assert.False(await client.DeleteAsync("missing"));
        Assert.All(backend.Calls, c => Assert.Equal("Bearer tok-admin", c.Authorization));
    }

    /// <summary>
    /// Returns true so that it can sit inside the anonymous success object, while storing the body
    /// as a side effect.
    /// </summary>
    private static bool Add(List<string> stored, string body)
    {
        stored.Add(body);
        return true;
    }
}
