/*
 * Covers IntegrityChecker.VerifyAsync: the launcher is refused only when the server answers and
 * says the hash is wrong. A server error or a server that cannot be reached lets the program run,
 * and ServerVerified tells whether the server actually answered.
 */
using GalmeLin.APP.Security;
using Xunit;

namespace GalmeLin.APP.Tests;

public class IntegrityCheckerTests
{
    [Fact]
    public async Task Only_a_server_confirmed_mismatch_refuses_the_launcher()
    {
        using var backend = new FakeBackend(_ => (200, new { valid = true }));
        var valid = await IntegrityChecker.VerifyAsync(backend.BaseUrl, "1.2.3");
        Assert.True(valid.IsValid && valid.ServerVerified);
        // The request carries the version and the locally computed hash, and ActualHash is the
        // value sent.
        Assert.StartsWith("/integrity/verify?version=1.2.3&hash=" + valid.ActualHash, backend.Requests[0].PathAndQuery);

        // Respond is swapped on the running backend, so later calls get the new answer without
        // restarting it.
        backend.Respond = _ => (200, new { valid = false, expectedHash = "ABC" });
        var invalid = await IntegrityChecker.VerifyAsync(backend.BaseUrl, "1.2.3");
        Assert.False(invalid.IsValid);
        Assert.True(invalid.ServerVerified);
        Assert.Equal("ABC", invalid.ExpectedHash);

        // A 500 counts as no answer, so the check passes.
        backend.Respond = _ => (500, "boom");
        Assert.True((await IntegrityChecker.VerifyAsync(backend.BaseUrl, "1.2.3")).IsValid);
    }

    [Fact]
    public async Task Server_down_lets_the_program_run()
    {
        // FreePort gives a port with nothing listening, so the connection fails and the result is
        // valid but not verified.
        var result = await IntegrityChecker.VerifyAsync($"http://127.0.0.1:{FakeBackend.FreePort()}", "1.2.3");
        Assert.True(result.IsValid);
        Assert.False(result.ServerVerified);
    }
}
