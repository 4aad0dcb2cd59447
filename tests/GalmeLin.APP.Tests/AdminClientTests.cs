/*
 * Tests the admin-side clients against FakeBackend, a local HTTP server whose handler maps each
 * request to a status and body and records the calls. Admin is the shared route table: the listed
 * routes succeed, the stats route returns 401, and anything else returns 500 with an error
 * message. One handler therefore reaches the success, expired-token and server-error paths. Each
 * test checks the parsed results and also what was sent: the method, the path with its query, the
 * JSON body and the Authorization header.
 */
using GalmeLin.APP.Services;
using Xunit;

namespace GalmeLin.APP.Tests;

public class AdminClientTests
{
    /// <summary>
    /// Matching is on the exact path and query. A change in parameter order or in which parameters
    /// are included makes a call fall through to the 500 branch.
    /// </summary>
    private static (int, object?) Admin(FakeBackend.Request r) => (r.Method, r.PathAndQuery) switch
    {
        ("GET", "/") => (200, "GalmeLin"),
        ("GET", "/admin/users?limit=100&offset=0&search=ros") =>
            (200, new { success = true, total = 1, count = 1, users = new[] { new { publicUserId = 7007, username = "rostam", role = "Admin", isActive = true } } }),
        ("POST", "/admin/users/7007/ban") or ("POST", "/admin/features/voice") or ("DELETE", "/admin/users/7007") => (200, new { success = true }),
        ("GET", "/admin/crashes/stats") => (200, new { success = true, totalCrashes = 3, unresolvedCrashes = 2 }),
        ("GET", "/admin/stats") => (401, null),
        _ => (500, new { error = "پایگاه داده در دسترس نیست" })
    };

    [Fact]
    public async Task Users_ban_feature_flag_and_crash_stats_reach_their_endpoints()
    {
        using var backend = new FakeBackend(Admin);
        var client = new AdminApiClient("tok-admin");

        var users = await client.GetUsersAsync("ros", null, 100, 0);
        Assert.True(users.IsSuccess, users.Error);
        Assert.Equal("rostam", users.Data!.Users.Single().Username);
        Assert.True((await client.BanUserAsync(7007)).IsSuccess);
        Assert.True((await client.DeleteUserAsync(7007)).IsSuccess);
        Assert.True((await client.SetFeatureFlagAsync("voice", false)).IsSuccess);
        var stats = await client.GetCrashStatsAsync();
        Assert.Equal((3, 2), (stats.Data!.TotalCrashes, stats.Data.UnresolvedCrashes));

        // The two POST calls are the ban and the feature flag, in that order. A ban with no reason
        // is expected to send an empty reason string, and the flag call sends enabled false.
        Assert.Equal(new[] { "{\"reason\":\"\"}", "{\"enabled\":false}" }, backend.Calls.Where(c => c.Method == "POST").Select(c => c.Body));
        Assert.All(backend.Calls, c => Assert.Equal("Bearer tok-admin", c.Authorization));
    }

    [Fact]
    public async Task Expired_token_and_server_error_give_their_messages()
    {
        using var backend = new FakeBackend(Admin);
        var client = new AdminApiClient("tok-admin");

        var expired = await client.GetStatsAsync();
        // GET /admin/stats returns 401 with no body, so the message comes from the status alone,
        // and the status code is kept on the result.
        Assert.Equal(("نشست کاربر منقضی شده است. لطفاً دوباره وارد شوید.", 401), (expired.Error, expired.StatusCode));
        var failed = await client.GetUsersAsync(null, null, 10, 0);
        // Null search and role arguments give /admin/users?limit=10&offset=0, which is not in the
        // table. The 500 error text is then expected after the client's own prefix.
        Assert.Equal(("دریافت فهرست کاربران ناموفق: پایگاه داده در دسترس نیست", 500), (failed.Error, failed.StatusCode));
    }

    [Fact]
    public async Task After_a_network_error_the_client_picks_the_server_again()
    {
        var client = new AdminApiClient("tok-admin");
        // The first call runs while a backend is up. Once that backend is disposed, the next call
        // cannot connect. A new backend then lets the same client instance succeed again.
        using (new FakeBackend(Admin))
            Assert.True((await client.GetCrashStatsAsync()).IsSuccess);

        Assert.Equal("ارتباط برقرار نشد.", (await client.GetCrashStatsAsync()).Error);

        using var again = new FakeBackend(Admin);
        var stats = await client.GetCrashStatsAsync();
        Assert.True(stats.IsSuccess, stats.Error);
    }

    [Fact]
    public async Task Permissions_are_read_from_auth_me()
    {
        string role = "Admin";
        string[] permissions = ["users.view"];
        using var backend = new FakeBackend(r => r.Authorization == "Bearer tok"
            ? (200, new { username = "rostam", role, permissions })
            : (401, null));
        // PermissionManager is a shared instance, so this test ends by clearing it. Load swaps the
        // captured role and permissions that the handler reads, then refreshes.
        var pm = PermissionManager.Instance;
        async Task Load(string newRole, params string[] newPermissions)
        {
            (role, permissions) = (newRole, newPermissions);
            Assert.True(await pm.RefreshAsync(backend.BaseUrl.TrimEnd('/'), "tok", default));
        }

        await Load("Admin", "users.view");
        // Has matches regardless of case (Users.View against users.view). An Admin role holding
        // only users.view gets neither users.ban nor super-admin.
        Assert.Equal((true, true, false, false), (pm.IsLoaded, pm.Has("Users.View"), pm.Has("users.ban"), pm.IsSuperAdmin));
        // A "*" permission is expected to grant any permission name.
        await Load("Moderator", "*");
        Assert.True(pm.Has("users.delete"));
        // SuperAdmin with no listed permissions is still expected to grant every permission.
        await Load("SuperAdmin");
        Assert.True(pm.Has("users.delete") && pm.HasAnyAdminAccess());
        // Player with no permissions has no admin access at all.
        await Load("Player");
        Assert.False(pm.HasAnyAdminAccess() || pm.Has("users.view"));

        // Any token other than tok gets 401, and RefreshAsync reports that as false.
        Assert.False(await pm.RefreshAsync(backend.BaseUrl, "expired", default));
        pm.Clear();
        Assert.False(pm.IsLoaded);
    }

    [Fact]
    public async Task Licence_keys_are_generated_and_revoked_by_the_server()
    {
        using var backend = new FakeBackend(r => (r.Method, r.PathAndQuery) switch
        {
            ("POST", "/admin/subscriptions/keys/generate") => (200, new { success = true, keys = new[] { new { id = 1, keyCode = "GL-AAAA" }, new { id = 2, keyCode = "GL-BBBB" } } }),
            ("POST", "/admin/subscriptions/keys/2/revoke") => (200, new { success = true }),
            _ => (403, new { error = "forbidden" })
        });
        using var client = new SubscriptionAdminClient(() => "tok");

        var keys = await client.GenerateKeysAsync(plan: "Premium", durationDays: 30, count: 2, type: "Gift", maxUses: 1, notes: null);
        Assert.Equal(new[] { "GL-AAAA", "GL-BBBB" }, keys!.Select(k => k.KeyCode));
        // The anonymous body keeps its property order and camelCase names, so the serialized JSON
        // can be checked as an exact fragment.
        Assert.Contains("\"durationDays\":30,\"count\":2", backend.Calls[0].Body);
        Assert.True(await client.RevokeKeyAsync(2, "revoked by admin"));
        // Key 3 hits the 403 branch, so SucceedsAsync gets no success envelope and returns false.
        Assert.False(await client.RevokeKeyAsync(3, "revoked by admin"));
        Assert.All(backend.Calls, c => Assert.Equal("Bearer tok", c.Authorization));
    }

    [Fact]
    public async Task System_logs_are_queried_as_the_page_asks_and_uptime_is_read()
    {
        using var backend = new FakeBackend(r => r.PathAndQuery switch
        {
            "/admin/system-logs?level=Error&limit=200&offset=0" => (200, new { success = true, data = new { total = 1, items = new[] { new { id = 9, level = "Error", message = "db down" } } } }),
            "/admin/uptime/summary" => (200, new { success = true, data = new { window24h = new { totalChecks = 4, upChecks = 3, uptimePercent = 75.0 } } }),
            _ => (500, null)
        });
        using var logs = new LogClient("tok");
        using var uptime = new UptimeClient("tok");

        // The query is expected to leave out the null category, search and dates, giving exactly
        // level, limit and offset.
        var page = await logs.QueryAsync(level: "Error", category: null!, search: null!, from: null, to: null, limit: 200, offset: 0);
        Assert.Equal("db down", page.Items.Single().Message);
        // An uptime of 75.0 is expected to display as 75.00%, with two decimals.
        Assert.Equal("75.00%", (await uptime.GetSummaryAsync())!.Window24h.UptimeDisplay);
        // The stats route is not mapped, so its 500 response comes back as null.
        Assert.Null(await logs.GetStatsAsync());
    }

    [Fact]
    public async Task Backups_are_listed_by_type()
    {
        using var backend = new FakeBackend(r => r.PathAndQuery == "/admin/backups?limit=200&type=Daily"
            ? (200, new { success = true, count = 1, backups = new[] { new { id = 5, filename = "db-daily.zip", sizeBytes = 2621440, type = "Daily" } } })
            : (404, null));
        using var client = new BackupClient("tok");

        var list = await client.ListAsync(type: "Daily", limit: 200);
        Assert.Equal(("db-daily.zip", "روزانه"), (list!.Backups.Single().Filename, list.Backups[0].TypeFa));
        // Without a type the path lacks &type=Daily, so the 404 branch gives null.
        Assert.Null(await client.ListAsync(type: null, limit: 200));
    }
}
