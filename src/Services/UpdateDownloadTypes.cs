/*
 * Types shared by the update download: two state enums, the progress snapshot sent with each
 * update, and a pause pair. PauseTokenSource holds a TaskCompletionSource while the download is
 * paused. PauseToken wraps the source, so a downloader can check IsPaused or await
 * WaitWhilePausedAsync. That wait completes at once when not paused, or when Resume completes the
 * held task.
 */
namespace GalmeLin.APP.Services;

/// <summary>
/// The update download as UpdateDownloadManager and its listeners see it.
/// </summary>
public enum DownloadPhase
{
    Idle,
    Connecting,
    Downloading,
    Resuming,
    Retrying,
    Paused,
    Completed,
    Failed,
    Cancelled
}

/// <summary>
/// The state UpdaterClient reports with each progress update.
/// </summary>
public enum DownloadState
{
    Connecting,
    Downloading,
    Resuming,
    Retrying,
    Completed,
    Failed
}

public sealed class DownloadProgress
{
    public DownloadState State { get; init; }

    public long BytesReceived { get; init; }

    public long? TotalBytes { get; init; }

    public double PercentComplete { get; init; }

    public double SpeedKBps { get; init; }

    public TimeSpan? Eta { get; init; }

    public int AttemptNumber { get; init; }

    public int MaxAttempts { get; init; }
}

/// <summary>
/// Read side of a <see cref="PauseTokenSource"/>. The default token is never paused.
/// </summary>
public readonly struct PauseToken
{
    private readonly PauseTokenSource? _source;

    public PauseToken(PauseTokenSource source)
    {
        _source = source;
    }

    public bool IsPaused => _source?.IsPaused ?? false;

    public Task WaitWhilePausedAsync(CancellationToken cancellationToken)
        => _source?.WaitWhilePausedAsync(cancellationToken) ?? Task.CompletedTask;
}

public sealed class PauseTokenSource
{
    private TaskCompletionSource? _paused;

    public PauseToken Token => new(this);

    public bool IsPaused => Volatile.Read(ref _paused) != null;

    public void Pause()
    {
        // A new source is installed only when none exists, so a second Pause keeps the first
        // source and its waiters.
        Interlocked.CompareExchange(
            ref _paused,
            new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously),
            null);
    }

    public void Resume()
    {
        // The held source is cleared and completed in one atomic swap. Its continuations were set
        // to run asynchronously, so waiters do not run inside Resume.
        Interlocked.Exchange(ref _paused, null)?.TrySetResult();
    }

    internal Task WaitWhilePausedAsync(CancellationToken cancellationToken)
        => Volatile.Read(ref _paused)?.Task.WaitAsync(cancellationToken) ?? Task.CompletedTask;
}
