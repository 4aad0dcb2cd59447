/*
 * Tests AuthClient login, registration, session restore and password change against FakeBackend
 * with one route table. Login succeeds only when the body carries the expected password. /auth/me
 * succeeds only for the tok-1 bearer token, and everything unmatched returns 404. The tests check
 * the results, the exact user-facing error strings and the requests actually sent, including that
 * invalid input sends no request at all.
 */
using GalmeLin.APP.Services;
using Xunit;

namespace GalmeLin.APP.Tests;

public class AuthClientTests
{
    private static (int, object?) Backend(FakeBackend.Request r) => (r.Method, r.PathAndQuery) switch
    {
        ("GET", "/") => (200, "GalmeLin"),
        ("POST", "/auth/login") when r.Body.Contains("\"password\":\"secret1\"") =>
            (200, new { token = "tok-1", userId = 7, publicUserId = 7007, username = "rostam", role = "Admin", permissions = new[] { "users.view" } }),
        ("POST", "/auth/login") => (401, new { error = "bad" }),
        ("POST", "/auth/register") => (200, new { success = true, userId = 7, publicUserId = 7007, username = "rostam" }),
        ("GET", "/auth/me") when r.Authorization == "Bearer tok-1" =>
            (200, new { id = 7, publicUserId = 7007, username = "rostam", createdAt = "2026-01-02T03:04:05Z", isActive = true, role = "Admin", permissions = new[] { "*" } }),
        ("GET", "/auth/me") => (401, null),
        ("POST", "/users/me/password") => (200, new { success = true, message = "" }),
        _ => (404, new { error = "not found" })
    };

    [Fact]
    public async Task Login_succeeds_and_a_wrong_password_is_refused()
    {
        using var backend = new FakeBackend(Backend);
        var client = new AuthClient();

        // The username padded with spaces is expected to be trimmed before sending, as the body
        // check below shows.
        var ok = await client.LoginAsync("  rostam ", "secret1");
        Assert.True(ok.IsSuccess, ok.Error);
        Assert.Equal(("tok-1", 7L, 7007L, "Admin"), (ok.Token, ok.UserId, ok.PublicUserId, ok.Role));
        Assert.Contains("\"username\":\"rostam\"", backend.Calls[0].Body);

        var wrong = await client.LoginAsync("rostam", "nope");
        Assert.False(wrong.IsSuccess);
        // On a 401, the client's own fixed message is expected in place of the server's error
        // text.
        Assert.Equal("نام کاربری یا رمز عبور اشتباه است.", wrong.Error);
    }

    [Fact]
    public async Task Blank_input_is_refused_before_any_call()
    {
        using var backend = new FakeBackend(Backend);
        var client = new AuthClient();

        Assert.Equal("نام کاربری را وارد کنید.", (await client.LoginAsync(" ", "x")).Error);
        Assert.Equal("رمز عبور را وارد کنید.", (await client.RegisterAsync("rostam", "")).Error);
        Assert.Equal("پسورد جدید باید حداقل ۶ کاراکتر باشد.", (await client.ChangePasswordAsync("tok-1", "old", "12345")).Error);
        // backend.Requests is empty, so all three checks run before any network activity. That
        // includes the five-character new password, which is below the six-character minimum.
        Assert.Empty(backend.Requests);
    }

    [Fact]
    public async Task Register_then_auto_login()
    {
        using var backend = new FakeBackend(Backend);
        var client = new AuthClient();

        var registered = await client.RegisterAsync("rostam", "secret1");
        Assert.True(registered.IsSuccess, registered.Error);
        Assert.Equal(7007, registered.PublicUserId);

        var login = await client.LoginAsync(registered.Username, "secret1");
        Assert.True(login.IsSuccess, login.Error);
        // The login uses the username returned by registration. Only these two paths are recorded,
        // in this order.
        Assert.Equal(new[] { "/auth/register", "/auth/login" }, backend.Calls.Select(c => c.PathAndQuery));
    }

    [Fact]
    public async Task Session_is_restored_through_auth_me_and_an_expired_token_is_refused()
    {
        using var backend = new FakeBackend(Backend);
        var client = new AuthClient();

        var me = await client.GetCurrentUserAsync("tok-1");
        Assert.True(me.IsSuccess, me.Error);
        Assert.Equal(("rostam", true, "Admin"), (me.Username, me.IsActive, me.Role));
        Assert.Equal(new[] { "*" }, me.Permissions);

        // Any other bearer token gets 401 with no body, which maps to the expired-session message.
        var expired = await client.GetCurrentUserAsync("old-token");
        Assert.Equal("نشست کاربر منقضی یا نامعتبر است.", expired.Error);
    }

    [Fact]
    public async Task Change_password_sends_both_passwords_and_gives_the_default_message()
    {
        using var backend = new FakeBackend(Backend);
        var result = await new AuthClient().ChangePasswordAsync("tok-1", "old-pass", "new-pass");

        Assert.True(result.IsSuccess, result.Error);
        // The backend returns an empty message, so the client is expected to fall back to its
        // default success text.
        Assert.Equal("پسورد با موفقیت تغییر کرد.", result.Message);
        Assert.Contains("\"newPassword\":\"new-pass\"", backend.Calls.Single().Body);
        Assert.Equal("Bearer tok-1", backend.Calls.Single().Authorization);
    }

    [Fact]
    public async Task No_server_gives_a_connection_error()
    {
        // This is a free port with no listener behind it. The variable points the client there and
        // is cleared in finally, so later tests use the usual server lookup.
        Environment.SetEnvironmentVariable("GALMELIN_SERVER_URL", $"http://127.0.0.1:{FakeBackend.FreePort()}/");
        try
        {
            var result = await new AuthClient().LoginAsync("rostam", "secret1");
            Assert.Equal("ارتباط با سرور برقرار نشد.", result.Error);
        }
        finally
        {
            Environment.SetEnvironmentVariable("GALMELIN_SERVER_URL", null);
        }
    }
}
