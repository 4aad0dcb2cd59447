/*
 * Covers the update service and the singleton UpdateDownloadManager. Serve streams one random
 * 300,000-byte package and can cut the first answer off halfway, honour a resume range, or send no
 * length. DownloadAsync starts a download and waits for its first final phase, and the tests then
 * compare the saved file with the package and check which ranges were asked for.
 */
using System.Net;
using System.Security.Cryptography;
using GalmeLin.APP.Services;
using Xunit;

namespace GalmeLin.APP.Tests;

public class UpdateTests
{
    /// <summary>
    /// Random bytes make the SHA-256 unique to this package, so a hash match really means the whole
    /// file was received.
    /// </summary>
    private static readonly byte[] Package = RandomNumberGenerator.GetBytes(300_000);

    /// <summary>Serves the package, honouring "Range: bytes=N-"; with breakOff the first answer stops halfway; chunked sends no length.</summary>
    private static (int, object?) Serve(FakeBackend.Request r, List<string> ranges, bool breakOff, bool chunked = false) => r.PathAndQuery == "/"
        ? (200, "GalmeLin")
        : (200, (Action<HttpListenerContext>)(c =>
        {
            // Every request records its Range header, or an empty string when there is none, so
            // tests can count requests and see where each resumed.
            var range = c.Request.Headers["Range"];
            ranges.Add(range ?? "");
            // The slice drops "bytes=" and the trailing dash: "bytes=150000-" gives 150000.
            int from = range == null ? 0 : int.Parse(range[6..^1]);
            if (range != null)
            {
                c.Response.StatusCode = 206;
                // With from = 150000 this reads "bytes 150000-299999/300000".
                c.Response.AddHeader("Content-Range", $"bytes {from}-{Package.Length - 1}/{Package.Length}");
            }

            if (chunked)
                c.Response.SendChunked = true;
            else
                c.Response.ContentLength64 = Package.Length - from;
            // Only the very first request breaks off, after 150,000 bytes, so the resumed request
            // asks from a point above zero and gets the rest.
            if (breakOff && ranges.Count == 1)
            {
                c.Response.OutputStream.Write(Package, 0, Package.Length / 2);
                Thread.Sleep(300); // let the client read the half before the connection is reset
                c.Response.Abort();
                return;
            }

            c.Response.OutputStream.Write(Package, from, Package.Length - from);
        }));

    private static async Task<DownloadPhase> DownloadAsync(UpdateCheckResponse info)
    {
        var manager = UpdateDownloadManager.Instance;
        // Continuations run asynchronously so the awaiting test does not continue inside the
        // manager's event call.
        var done = new TaskCompletionSource<DownloadPhase>(TaskCreationOptions.RunContinuationsAsynchronously);
        EventHandler<DownloadPhase> onPhase = (_, phase) =>
        {
            if (phase is DownloadPhase.Completed or DownloadPhase.Failed or DownloadPhase.Cancelled)
            {
                // TrySetResult ignores a second final phase instead of throwing.
                done.TrySetResult(phase);
            }
        };

        manager.PhaseChanged += onPhase;
        try
        {
            Assert.True(manager.Start(info));
            // The wait gives up with a TimeoutException after 60 seconds, so a stuck download
            // fails the test instead of hanging it.
            return await done.Task.WaitAsync(TimeSpan.FromSeconds(60));
        }
        finally
        {
            // The manager is a single shared instance, so the handler is removed for the next
            // test.
            manager.PhaseChanged -= onPhase;
        }
    }

    [Fact]
    public async Task Update_check_reports_an_update_none_or_a_server_error()
    {
        object answer = new { success = true, updateAvailable = true, latestVersion = "2.0.0", mandatory = true };
        int status = 200;
        // Both status and answer are captured, so reassigning them changes the next reply.
        using var backend = new FakeBackend(r => r.PathAndQuery == "/" ? (200, "GalmeLin") : (status, answer));
        using var updates = new UpdateService();

        var available = await updates.CheckAsync();
        Assert.True(available.IsSuccess, available.Error);
        Assert.Equal((true, "2.0.0", true), (available.UpdateAvailable, available.LatestVersion, available.Mandatory));
        // The check sends the running program's version in the query.
        Assert.Equal("/updater/check?version=" + UpdateService.GetCurrentVersion(), backend.Calls[0].PathAndQuery);

        answer = new { success = true, updateAvailable = false };
        var none = await updates.CheckAsync();
        Assert.True(none.IsSuccess && !none.UpdateAvailable);

        status = 500;
        var failed = await updates.CheckAsync();
        Assert.False(failed.IsSuccess);
        // A 500 is reported as an invalid server answer.
        Assert.Equal("پاسخ نامعتبر از سرور.", failed.Error);
    }

    [Fact]
    public async Task A_download_from_a_known_host_goes_to_the_set_server_resumes_after_a_break_and_is_kept_when_the_sha256_matches()
    {
        var ranges = new List<string>();
        using var backend = new FakeBackend(r => Serve(r, ranges, breakOff: true));
        var info = new UpdateCheckResponse
        {
            LatestVersion = "9.0.1",
            Url = "http://127.0.0.1:5050/updates/GalmeLin.APP.exe",
            Sha256 = Convert.ToHexString(SHA256.HashData(Package))
        };

        Assert.Equal(DownloadPhase.Completed, await DownloadAsync(info));
        var path = UpdateDownloadManager.Instance.DownloadedExePath!;
        Assert.Equal(Package, File.ReadAllBytes(path));
        // Two requests: the broken first one, then a resume with a non-zero start, after which the
        // joined file matches the package.
        Assert.Equal(2, ranges.Count);
        Assert.Matches("^bytes=[1-9][0-9]*-$", ranges[1]);
        File.Delete(path);
    }

    [Fact]
    public async Task A_package_sent_without_a_length_is_complete_when_its_stream_ends()
    {
        var ranges = new List<string>();
        using var backend = new FakeBackend(r => Serve(r, ranges, breakOff: false, chunked: true));
        var info = new UpdateCheckResponse
        {
            LatestVersion = "9.0.3",
            Url = backend.BaseUrl + "updates/GalmeLin.APP.exe",
            Sha256 = Convert.ToHexString(SHA256.HashData(Package))
        };

        Assert.Equal(DownloadPhase.Completed, await DownloadAsync(info));
        var path = UpdateDownloadManager.Instance.DownloadedExePath!;
        Assert.Equal(Package, File.ReadAllBytes(path));
        // One request with no Range header, so a stream with no length was taken as complete when
        // it ended.
        Assert.Equal("", Assert.Single(ranges));
        File.Delete(path);
    }

    [Fact]
    public async Task A_package_with_another_sha256_is_deleted_and_the_download_fails()
    {
        using var backend = new FakeBackend(r => Serve(r, new List<string>(), breakOff: false));
        var info = new UpdateCheckResponse
        {
            LatestVersion = "9.0.2",
            Url = backend.BaseUrl + "updates/GalmeLin.APP.exe",
            Sha256 = new string('0', 64)
        };

        // The digest given does not match the package, so the download ends as Failed.
        Assert.Equal(DownloadPhase.Failed, await DownloadAsync(info));
        Assert.Equal("دانلود ناموفق بود. لطفاً دوباره تلاش کنید.", UpdateDownloadManager.Instance.LastError);
        // The rejected file is gone from its temp path.
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "GalmeLin-Update", "GalmeLin.APP.9.0.2.new.exe")));
    }
}
