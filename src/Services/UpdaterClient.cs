/*
 * Talks HTTP to the update server: it asks whether a newer version exists and downloads the update
 * file with host fallback, resume and retries. CheckForUpdateAsync resolves a base URL through
 * ServerEndpointProvider, sends one GET with a 10 second limit, and turns every failure into a
 * response built by Failed instead of throwing. DownloadFileAsync builds an ordered list of
 * alternative URLs and deletes any existing destination file before each one. It then hands each
 * URL to TryDownloadFromUrlAsync, which makes up to five attempts, resumes from the bytes already
 * on disk with a Range request, and waits between attempts through DelayBeforeRetry. Progress,
 * pause and cancel flow through the IProgress, PauseToken and CancellationToken the caller passes,
 * and one HttpClient serves all calls until Dispose.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;

namespace GalmeLin.APP.Services;

public sealed class UpdaterClient : IDisposable
{
    /// <summary>
    /// Backoff in seconds, picked by attempt number minus one and clamped to the last entry: the
    /// wait after attempt 1 is 2 seconds, after attempt 4 it is 20 seconds.
    /// </summary>
    private static readonly int[] RetryBackoffSeconds = { 2, 5, 10, 20, 30 };
    /// <summary>
    /// Host prefixes that BuildCandidateUrls recognises; a download URL starting with one of them
    /// is re-based onto each of the others as fallbacks.
    /// </summary>
    private static readonly string[] KnownServerUrls =
    {
        "http://127.0.0.1:5050",
        "http://10.0.0.3:5050",
        "http://203.0.113.41:5050"
    };

    /// <summary>
    /// Applies per candidate URL, so each host in the candidate list gets its own set of attempts.
    /// </summary>
    private const int MaxDownloadAttempts = 5;
    /// <summary>
    /// Limit in seconds for a single read that returns no data; it restarts for every read, so a
    /// slow but steady stream never trips it.
    /// </summary>
    private const int StuckTimeoutSeconds = 25;
    /// <summary>
    /// Used both as the file stream buffer and as the size of each network read.
    /// </summary>
    private const int DownloadBufferSize = 81920;

    private readonly HttpClient _httpClient;
    private bool _disposed;

    /// <summary>
    /// One handler and client serve every request. The 8 second ConnectTimeout limits each
    /// connection attempt, pooled connections are replaced after 5 minutes, and the 15 minute
    /// Timeout caps each SendAsync call.
    /// </summary>
    public UpdaterClient()
    {
        var socketsHandler = new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(8),
            PooledConnectionLifetime = TimeSpan.FromMinutes(5)
        };

        _httpClient = new HttpClient(socketsHandler)
        {
            Timeout = TimeSpan.FromMinutes(15)
        };
    }

    /// <summary>
    /// Read-only getter for the currently active base URL. Kept for callers that need
    /// to know which server URL the client is using.
    /// </summary>
    public string ResolvedBaseUrl => ServerEndpointProvider.CachedBaseUrl;

    /// <summary>
    /// Network and server problems never throw here; each becomes a response built by Failed, whose
    /// IsSuccess is false. Only a call after Dispose throws, because ThrowIfDisposed runs before
    /// the try.
    /// </summary>
    public async Task<UpdateCheckResponse?> CheckForUpdateAsync(
        string currentVersion,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();

        if (string.IsNullOrWhiteSpace(currentVersion))
            return UpdateCheckResponse.Failed("نسخه فعلی معتبر نیست.");

        try
        {
            // The path is appended with no separator, so the resolved base URL must end with a
            // slash.
            var baseUrl = await ServerEndpointProvider.ResolveAsync(cancellationToken);
            if (string.IsNullOrWhiteSpace(baseUrl))
                return UpdateCheckResponse.Failed("ارتباط با سرور برقرار نشد.");

            // The 10 second limit is linked to the caller's token, so a timeout and a caller
            // cancel both reach the OperationCanceledException handler and get the same message.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(10));

            using var request = new HttpRequestMessage(
                HttpMethod.Get,
                baseUrl + "updater/check?version=" + Uri.EscapeDataString(currentVersion));

            using var response = await _httpClient.SendAsync(request, timeoutCts.Token);
            if (!response.IsSuccessStatusCode)
                return UpdateCheckResponse.Failed("پاسخ نامعتبر از سرور.");

            // A JSON null body gives null here; malformed JSON throws and is handled by the
            // general catch.
            var update = await response.Content.ReadFromJsonAsync<UpdateCheckResponse>(timeoutCts.Token);
            if (update == null)
                return UpdateCheckResponse.Failed("پاسخ نامعتبر از سرور.");

            // A parsed reply never has Error set, because the serializer ignores it, so its
            // IsSuccess follows the server's success flag alone.
            return update;
        }
        catch (OperationCanceledException)
        {
            return UpdateCheckResponse.Failed("درخواست لغو شد.");
        }
        catch (ObjectDisposedException)
        {
            return UpdateCheckResponse.Failed("سرویس به‌روزرسانی بسته شده است.");
        }
        catch (HttpRequestException ex)
        {
            // Only transport-level failures invalidate the endpoint; timeouts, rejected status
            // codes and bad JSON leave it in place.
            ServerEndpointProvider.Invalidate();
            AppLogger.Warning(
                $"Update check failed. Error='{ex.Message}'",
                "UPDATER");
            return UpdateCheckResponse.Failed("ارتباط با سرور کافه‌بازی برقرار نشد.");
        }
        catch (Exception ex)
        {
            AppLogger.Error("Update check error.", "UPDATER", ex);
            return UpdateCheckResponse.Failed("خطا در بررسی نسخه.");
        }
    }

    /// <summary>
    /// Returns true as soon as one candidate URL yields the whole file. It returns false for blank
    /// input or when every candidate fails, and the same destination file is used for every
    /// candidate.
    /// </summary>
    public async Task<bool> DownloadFileAsync(
        string url,
        string destinationPath,
        IProgress<DownloadProgress>? progress = null,
        PauseToken? pauseToken = default,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();

        if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(destinationPath))
            return false;

        // Candidates put the cached base URL's host first; a URL on an unknown host yields only
        // itself.
        var candidateUrls = BuildCandidateUrls(url, ServerEndpointProvider.CachedBaseUrl);
        AppLogger.Info("Download candidates: " + string.Join(", ", candidateUrls), "UPDATER");

        foreach (var candidateUrl in candidateUrls)
        {
            // A cancel makes the previous candidate return false instead of throwing; this check
            // turns it into an OperationCanceledException before the next host is tried.
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                // Removed before every candidate, the first included, because
                // TryDownloadFromUrlAsync resumes from whatever bytes it finds; bytes from another
                // host or an earlier run are never extended. If the delete fails, the error is
                // ignored and that candidate resumes from the leftover file.
                if (System.IO.File.Exists(destinationPath))
                    System.IO.File.Delete(destinationPath);
            }
            catch { }

            AppLogger.Info("Trying download from " + candidateUrl, "UPDATER");

            var result = await TryDownloadFromUrlAsync(candidateUrl, destinationPath, progress, pauseToken, cancellationToken);
            if (result)
                return true;

            AppLogger.Warning("Download failed from " + candidateUrl + ", trying next host...", "UPDATER");
        }

        return false;
    }

    /// <summary>
    /// Builds a list of alternative download URLs by substituting each known server host.
    /// The already resolved host is tried first; duplicates are dropped so the same URL
    /// is never queued twice.
    /// </summary>
    private static string[] BuildCandidateUrls(string originalUrl, string resolvedBaseUrl)
    {
        if (string.IsNullOrWhiteSpace(originalUrl))
            return System.Array.Empty<string>();

        string? path = null;
        foreach (var server in KnownServerUrls)
        {
            // The first matching prefix wins and the remainder loses its leading slashes: a known
            // host followed by /files/a.exe gives the path files/a.exe.
            if (originalUrl.StartsWith(server, StringComparison.OrdinalIgnoreCase))
            {
                path = originalUrl[(server.Length)..].TrimStart('/');
                break;
            }
        }

        // A URL on any other host has no alternatives and is returned alone.
        if (path is null)
            return new[] { originalUrl };

        // GALMELIN_SERVER_URL, when set, stands in for every known host.
        if (ServerEndpointProvider.Override is { } overrideUrl)
            return new[] { overrideUrl + path };

        // Ordering example: with the cached base on host A and the original URL on host B, the
        // list is A/path, B/path, then the remaining known hosts; the known-host entries for A and
        // B are dropped as duplicates.
        var candidates = new List<string>(6);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Prefer the server the updater already works with (from last check).
        if (!string.IsNullOrWhiteSpace(resolvedBaseUrl))
            AddCandidate(resolvedBaseUrl.TrimEnd('/') + "/" + path, candidates, seen);

        // Then the server from the original URL.
        AddCandidate(originalUrl, candidates, seen);

        // Then every other known server.
        foreach (var server in KnownServerUrls)
            AddCandidate(server.TrimEnd('/') + "/" + path, candidates, seen);

        return candidates.ToArray();
    }

    /// <summary>
    /// Stores URLs without trailing slashes and compares them ignoring case, so URLs differing only
    /// in case or a final slash count once, in the spelling added first.
    /// </summary>
    private static void AddCandidate(string url, List<string> candidates, HashSet<string> seen)
    {
        if (string.IsNullOrWhiteSpace(url))
            return;

        var trimmed = url.TrimEnd('/');
        if (seen.Add(trimmed))
            candidates.Add(trimmed);
    }

    /// <summary>
    /// Downloads one URL in up to MaxDownloadAttempts attempts, each resuming from the bytes
    /// already in the destination file. It returns true once the file is complete, and false when
    /// attempts run out, on a cancel during an attempt or after disposal.
    /// </summary>
    private async Task<bool> TryDownloadFromUrlAsync(
        string url,
        string destinationPath,
        IProgress<DownloadProgress>? progress,
        PauseToken? pauseToken,
        CancellationToken cancellationToken)
    {
        // A bare file name has no folder part, so nothing is created and the file goes to the
        // working directory.
        var folder = System.IO.Path.GetDirectoryName(destinationPath);
        if (!string.IsNullOrWhiteSpace(folder))
            System.IO.Directory.CreateDirectory(folder);

        int attempt = 0;

        while (attempt < MaxDownloadAttempts)
        {
            attempt++;
            // This check sits outside the try, so a cancel seen here, including one swallowed by
            // DelayBeforeRetry, leaves the method as an exception rather than false.
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                // ---------- Pause / Resume ----------
                if (pauseToken != null && pauseToken.Value.IsPaused)
                {
                    AppLogger.Info("Download is paused, waiting before attempt...", "UPDATER");
                    await pauseToken.Value.WaitWhilePausedAsync(cancellationToken);
                }

                // ---------- Resume detection ----------
                long existingBytes = 0;
                // The file length is the resume point; if it cannot be read, the attempt starts
                // from zero and the file is recreated.
                if (System.IO.File.Exists(destinationPath))
                {
                    try { existingBytes = new System.IO.FileInfo(destinationPath).Length; }
                    catch { existingBytes = 0; }
                }

                // Report that we're about to open a connection. This runs on every
                // retry attempt too, so the user sees "Reconnecting" style messaging
                // instead of a frozen percent number.
                progress?.Report(new DownloadProgress
                {
                    State = DownloadState.Connecting,
                    AttemptNumber = attempt,
                    MaxAttempts = MaxDownloadAttempts,
                    BytesReceived = existingBytes
                });

                // ---------- HTTP request ----------
                using var request = new HttpRequestMessage(HttpMethod.Get, url);

                // Requests everything from existingBytes to the end: 4000 bytes on disk sends
                // bytes=4000-.
                if (existingBytes > 0)
                {
                    request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(existingBytes, null);
                    AppLogger.Info($"Download resuming from {existingBytes} bytes (attempt {attempt}/{MaxDownloadAttempts})", "UPDATER");
                }
                else
                {
                    AppLogger.Info($"Download starting (attempt {attempt}/{MaxDownloadAttempts})", "UPDATER");
                }

                using var response = await _httpClient.SendAsync(
                    request,
                    HttpCompletionOption.ResponseHeadersRead,
                    cancellationToken);

                // ---------- Validate response ----------
                if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.PartialContent)
                {
                    // A rejected status leaves the file untouched, so the next attempt asks to
                    // resume from the same length.
                    AppLogger.Warning($"Download failed with status {response.StatusCode}. Attempt {attempt}/{MaxDownloadAttempts}", "UPDATER");
                    if (attempt >= MaxDownloadAttempts)
                        return false;
                    await DelayBeforeRetry(attempt, progress, existingBytes, null, pauseToken, cancellationToken);
                    continue;
                }

                // Only a 206 answer counts as a resume; a 200 carries the whole file.
                bool isResuming = response.StatusCode == HttpStatusCode.PartialContent;

                // The server ignored Range and sent everything, so the partial file is dropped;
                // FileMode.Create below would truncate it anyway.
                if (existingBytes > 0 && !isResuming)
                {
                    AppLogger.Info("Server doesn't support Range. Restarting from zero.", "UPDATER");
                    existingBytes = 0;
                    try { System.IO.File.Delete(destinationPath); } catch { }
                }

                // Taken from the Content-Range total when present, else from Content-Length, which
                // for a 206 covers only the rest: 4000 bytes on disk plus a Content-Length of 6000
                // gives 10000. With neither header it stays null, and completion is judged by the
                // end of the stream.
                long? totalBytes = null;

                var contentRange = response.Content.Headers.ContentRange;
                if (contentRange?.Length != null)
                {
                    totalBytes = contentRange.Length.Value;
                }
                else if (response.Content.Headers.ContentLength is long contentLength)
                {
                    totalBytes = isResuming ? (existingBytes + contentLength) : contentLength;
                }

                // ---------- Open file ----------
                using var httpStream = await response.Content.ReadAsStreamAsync(cancellationToken);
                // Append continues the partial file on a 206, Create truncates it otherwise. These
                // using declarations end with the try block, so the file is flushed and closed
                // before any catch runs, and the next attempt sees its full length.
                using var fileStream = new System.IO.FileStream(
                    destinationPath,
                    isResuming ? System.IO.FileMode.Append : System.IO.FileMode.Create,
                    System.IO.FileAccess.Write,
                    System.IO.FileShare.None,
                    bufferSize: DownloadBufferSize,
                    useAsync: true);

                // Counts the whole file, not only this response, so percentages and the completion
                // check include the bytes already on disk.
                long totalRead = isResuming ? existingBytes : 0;
                var buffer = new byte[DownloadBufferSize];

                var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                TimeSpan lastReportTime = TimeSpan.Zero;
                long lastReportedBytes = totalRead;

                bool gotStuck = false;
                bool pausedThisAttempt = false;
                TimeSpan pauseStartTime = TimeSpan.Zero;
                TimeSpan totalPauseTime = TimeSpan.Zero;

                // ---------- Read loop ----------
                while (true)
                {
                    // Handle pause before each read
                    if (pauseToken != null && pauseToken.Value.IsPaused)
                    {
                        if (!pausedThisAttempt)
                        {
                            pausedThisAttempt = true;
                            pauseStartTime = stopwatch.Elapsed;
                            AppLogger.Info("Download paused by user.", "UPDATER");
                        }

                        // The response stream stays open during the wait; an error it raises on
                        // the next read is handled by the catch blocks below like any other failed
                        // attempt.
                        await pauseToken.Value.WaitWhilePausedAsync(cancellationToken);

                        if (pausedThisAttempt)
                        {
                            totalPauseTime += stopwatch.Elapsed - pauseStartTime;
                            pausedThisAttempt = false;
                            AppLogger.Info("Download resumed by user.", "UPDATER");

                            // Restarting the clock after a pause keeps the paused time out of the
                            // next speed and ETA figures.
                            stopwatch.Restart();
                            lastReportTime = TimeSpan.Zero;
                            lastReportedBytes = totalRead;
                        }
                    }

                    // Create a linked CTS that times out only on THIS read
                    using var stuckCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    // The per-read timer starts only after any pause wait, so time spent paused
                    // never counts as a stall.
                    stuckCts.CancelAfter(TimeSpan.FromSeconds(StuckTimeoutSeconds));

                    int read;
                    try
                    {
                        read = await httpStream.ReadAsync(buffer.AsMemory(0, buffer.Length), stuckCts.Token);
                    }
                    catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                    {
                        // The filter separates a stall from a real cancel: only the timer firing
                        // while the caller's token is untouched counts as stuck, and a real cancel
                        // goes to the outer handler, which returns false.
                        AppLogger.Warning($"Download stuck (no data for {StuckTimeoutSeconds}s). Attempt {attempt}/{MaxDownloadAttempts}. Downloaded: {totalRead} bytes.", "UPDATER");
                        gotStuck = true;
                        break;
                    }

                    // Zero bytes means the server closed the body normally.
                    if (read == 0) break;

                    // Written under the caller's token rather than the stall timer, so a slow disk
                    // is never reported as a stalled download.
                    await fileStream.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    totalRead += read;

                    // ---------- Throttled progress report ----------
                    var elapsed = stopwatch.Elapsed;
                    // Reports at most every 500 ms, with speed and ETA taken from the bytes since
                    // the last report: 1048576 bytes in 0.5 s is 2097152 bytes per second, shown
                    // as 2048 KB/s, and 10485760 bytes left at that rate give an ETA of 5 seconds.
                    if ((elapsed - lastReportTime).TotalMilliseconds >= 500)
                    {
                        long deltaBytes = totalRead - lastReportedBytes;
                        double deltaSeconds = (elapsed - lastReportTime).TotalSeconds;
                        double bytesPerSec = deltaSeconds > 0 ? deltaBytes / deltaSeconds : 0;
                        double kb = bytesPerSec / 1024.0;

                        TimeSpan? eta = null;
                        if (totalBytes.HasValue && bytesPerSec > 0 && totalBytes.Value > totalRead)
                        {
                            long remaining = totalBytes.Value - totalRead;
                            eta = TimeSpan.FromSeconds(remaining / bytesPerSec);
                        }

                        double percentage = 0;
                        // Stays 0 while the total is unknown.
                        if (totalBytes is > 0)
                            percentage = (double)totalRead / totalBytes.Value * 100.0;

                        progress?.Report(new DownloadProgress
                        {
                            BytesReceived = totalRead,
                            TotalBytes = totalBytes,
                            PercentComplete = percentage,
                            SpeedKBps = kb,
                            Eta = eta,
                            AttemptNumber = attempt,
                            MaxAttempts = MaxDownloadAttempts,
                            State = isResuming ? DownloadState.Resuming : DownloadState.Downloading
                        });

                        lastReportTime = elapsed;
                        lastReportedBytes = totalRead;
                    }
                }

                // ---------- Success ----------
                if ((totalBytes.HasValue && totalRead >= totalBytes.Value) || (!totalBytes.HasValue && !gotStuck))
                {
                    // Complete means the known total was reached, or, with no total, the stream
                    // ended without a stall; a clean end short of a known total falls through to
                    // another attempt.
                    AppLogger.Info($"Download complete. {totalRead} bytes in {stopwatch.Elapsed.TotalSeconds:0.0}s", "UPDATER");

                    progress?.Report(new DownloadProgress
                    {
                        BytesReceived = totalRead,
                        TotalBytes = totalBytes,
                        PercentComplete = 100,
                        SpeedKBps = 0,
                        Eta = TimeSpan.Zero,
                        AttemptNumber = attempt,
                        MaxAttempts = MaxDownloadAttempts,
                        State = DownloadState.Completed
                    });

                    return true;
                }

                // ---------- Partial download — retry ----------
                if (attempt >= MaxDownloadAttempts)
                {
                    // The last attempt ended short, so a Failed report goes out before giving up
                    // on this URL.
                    AppLogger.Warning($"Download failed after {MaxDownloadAttempts} attempts. Total: {totalRead} bytes", "UPDATER");

                    progress?.Report(new DownloadProgress
                    {
                        BytesReceived = totalRead,
                        TotalBytes = totalBytes,
                        PercentComplete = totalBytes is > 0 ? (double)totalRead / totalBytes.Value * 100.0 : 0,
                        SpeedKBps = 0,
                        Eta = null,
                        AttemptNumber = attempt,
                        MaxAttempts = MaxDownloadAttempts,
                        State = DownloadState.Failed
                    });

                    return false;
                }

                if (gotStuck)
                {
                    AppLogger.Info($"Retrying in a few seconds (attempt {attempt + 1}/{MaxDownloadAttempts})...", "UPDATER");
                }

                // The backoff report carries the bytes read so far, so the display keeps the
                // current figures during the wait.
                await DelayBeforeRetry(attempt, progress, totalRead, totalBytes, pauseToken, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // A cancel during the request, a read, a write or a pause wait ends this URL with
                // false rather than an exception. TaskCanceledException, which HttpClient raises
                // when its own Timeout expires during SendAsync, derives from
                // OperationCanceledException and also ends up here without a retry.
                return false;
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
            catch (HttpRequestException ex)
            {
                // Connection and protocol errors are retried; the backoff report shows zero bytes
                // even when part of the file is on disk.
                AppLogger.Warning($"Download HTTP error (attempt {attempt}/{MaxDownloadAttempts}): {ex.Message}", "UPDATER");
                if (attempt >= MaxDownloadAttempts)
                    return false;
                await DelayBeforeRetry(attempt, progress, 0, null, pauseToken, cancellationToken);
            }
            catch (Exception ex)
            {
                // Any other error, such as a file access failure, is logged and retried the same
                // way.
                AppLogger.Error($"Download error (attempt {attempt}/{MaxDownloadAttempts})", "UPDATER", ex);
                if (attempt >= MaxDownloadAttempts)
                    return false;
                await DelayBeforeRetry(attempt, progress, 0, null, pauseToken, cancellationToken);
            }
        }

        return false;
    }

    /// <summary>
    /// Growing backoff between download retries. Reports the retry state with the
    /// wait time as ETA, then waits in short slices so pause and cancel still work.
    /// </summary>
    private static async Task DelayBeforeRetry(
        int attempt,
        IProgress<DownloadProgress>? progress,
        long currentBytes,
        long? totalBytes,
        PauseToken? pauseToken,
        CancellationToken cancellationToken)
    {
        // Attempt 1 uses index 0 and waits 2 seconds; an attempt beyond the table's length reuses
        // its last entry.
        int idx = Math.Min(attempt - 1, RetryBackoffSeconds.Length - 1);
        int secondsToWait = RetryBackoffSeconds[idx];

        double percentage = 0;
        if (totalBytes is > 0)
            percentage = (double)currentBytes / totalBytes.Value * 100.0;

        // Initial retry report
        progress?.Report(new DownloadProgress
        {
            BytesReceived = currentBytes,
            TotalBytes = totalBytes,
            PercentComplete = percentage,
            SpeedKBps = 0,
            Eta = TimeSpan.FromSeconds(secondsToWait),
            AttemptNumber = attempt,
            MaxAttempts = MaxDownloadAttempts,
            State = DownloadState.Retrying
        });

        try
        {
            // Wait in poll intervals so pause/cancel still work during retry delay
            var remaining = secondsToWait * 1000;
            while (remaining > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (pauseToken != null && pauseToken.Value.IsPaused)
                {
                    await pauseToken.Value.WaitWhilePausedAsync(cancellationToken);
                }

                // Sleeps in slices of at most 200 ms, so a pause or cancel is noticed within that
                // time.
                var chunk = Math.Min(remaining, 200);
                await Task.Delay(chunk, cancellationToken);
                remaining -= chunk;
            }
        }
        catch (OperationCanceledException)
        {
            // Caller will handle
        }
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(UpdaterClient));
    }

    /// <summary>
    /// A second call does nothing; afterwards CheckForUpdateAsync and DownloadFileAsync throw
    /// ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;

        try
        {
            _httpClient?.Dispose();
        }
        catch
        {
            // Ignore disposal failures.
        }

        _disposed = true;
        GC.SuppressFinalize(this);
    }
}

/// <summary>
/// Reply of the update check, filled from the server's JSON by the property names below; Error and
/// IsSuccess are not part of the JSON.
/// </summary>
public sealed class UpdateCheckResponse
{
    [System.Text.Json.Serialization.JsonPropertyName("success")]
    public bool Success { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("updateAvailable")]
    public bool UpdateAvailable { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("currentVersion")]
    public string CurrentVersion { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("latestVersion")]
    public string LatestVersion { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("url")]
    public string Url { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("sizeBytes")]
    public long SizeBytes { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("releaseDate")]
    public string ReleaseDate { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("releaseNotes")]
    public string ReleaseNotes { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("mandatory")]
    public bool Mandatory { get; set; }

    /// <summary>
    /// False for a server reply whose success flag is false and for every response built by Failed.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsSuccess => Success && string.IsNullOrEmpty(Error);

    /// <summary>
    /// Set only by Failed, so it is empty for every reply parsed from JSON.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Error { get; private set; } = string.Empty;

    /// <summary>
    /// Builds a failed result that carries only the message; every other field keeps its default of
    /// false, zero or an empty string.
    /// </summary>
    public static UpdateCheckResponse Failed(string error)
    {
        return new UpdateCheckResponse
        {
            Success = false,
            Error = error
        };
    }
}
