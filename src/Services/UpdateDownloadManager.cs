/*
 * Runs at most one update download at a time in the background and exposes its state to the rest
 * of the app through one shared instance. Start records the request, creates fresh cancel and
 * pause sources, and launches a task that drives UpdateService.DownloadUpdateAsync. That task maps
 * worker progress onto Phase and ends with Completed, Failed or Cancelled, setting
 * DownloadedExePath or LastError. Pause, Resume and Cancel act on the same sources under _sync, so
 * the UI and the task share Phase through that lock.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace GalmeLin.APP.Services;

public sealed class UpdateDownloadManager : IDisposable
{
    /// <summary>
    /// Dispose on this shared instance makes every later Start return false.
    /// </summary>
    public static UpdateDownloadManager Instance { get; } = new UpdateDownloadManager();

    public event EventHandler<DownloadProgress>? ProgressChanged;
    public event EventHandler<DownloadPhase>? PhaseChanged;

    /// <summary>
    /// Guards Phase and the start, pause, resume and cancel steps; the download work itself runs
    /// outside it.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Created by the running task and disposed and cleared in its finally block; Dispose may also
    /// dispose it while a download runs.
    /// </summary>
    private UpdateService? _updateService;
    private CancellationTokenSource? _cts;
    private PauseTokenSource? _pause;
    private UpdateCheckResponse? _currentInfo;
    private bool _disposed;

    /// <summary>
    /// Starts at Idle and changes only through SetPhase.
    /// </summary>
    public DownloadPhase Phase { get; private set; } = DownloadPhase.Idle;
    public DownloadProgress? LastProgress { get; private set; }
    /// <summary>
    /// Cleared at each Start and set only when the task gets a non-blank path, just before
    /// Completed is published.
    /// </summary>
    public string? DownloadedExePath { get; private set; }
    /// <summary>
    /// Cleared at each Start; holds a user-facing message once the task ends in Failed or
    /// Cancelled.
    /// </summary>
    public string? LastError { get; private set; }

    /// <summary>
    /// The check and the change are made under _sync, but PhaseChanged is raised after it is
    /// released: its handlers wait for the UI thread, which may itself be waiting for _sync in
    /// Pause, Resume or Cancel while the download task sets a phase. With whileBusy, a download
    /// that is paused or has finished keeps its phase.
    /// </summary>
    private void SetPhase(DownloadPhase phase, bool whileBusy = false)
    {
        lock (_sync)
        {
            if (Phase == phase || (whileBusy && (!IsBusy || IsPaused)))
                return;

            Phase = phase;
        }

        PhaseChanged?.Invoke(this, phase);
    }

    /// <summary>
    /// Paused counts as busy, so Start refuses a new download while one is paused; Idle, Completed,
    /// Failed and Cancelled let Start run again.
    /// </summary>
    public bool IsBusy =>
        Phase is DownloadPhase.Connecting or
                 DownloadPhase.Downloading or
                 DownloadPhase.Resuming or
                 DownloadPhase.Retrying or
                 DownloadPhase.Paused;

    public bool IsPaused => Phase == DownloadPhase.Paused;

    /// <summary>
    /// Returns false with no side effects when disposed or busy; otherwise it returns true at once,
    /// before any network work, and the outcome arrives later through PhaseChanged.
    /// </summary>
    public bool Start(UpdateCheckResponse info)
    {
        lock (_sync)
        {
            if (_disposed)
                return false;

            if (IsBusy)
                return false;

            _currentInfo = info;
            DownloadedExePath = null;
            LastError = null;

            _cts = new CancellationTokenSource();
            _pause = new PauseTokenSource();
            // Raised while Start still holds _sync; the nested lock inside SetPhase succeeds
            // because C# locks are reentrant on the same thread.
            SetPhase(DownloadPhase.Connecting);

            _ = Task.Run(async () =>
            {
                _updateService = new UpdateService();
                try
                {
                    // Built inside Task.Run, where there is no synchronization context, so each
                    // report runs on a thread-pool thread, in no guaranteed order, and possibly
                    // after the task has finished.
                    var progress = new Progress<DownloadProgress>(p =>
                    {
                        // Publish the progress numbers before the phase is touched,
                        // so listeners see the latest figures first.
                        LastProgress = p;
                        ProgressChanged?.Invoke(this, p);

                        // A late progress event must not pull a paused or finished
                        // download back into an active phase.
                        if (Phase == DownloadPhase.Paused)
                            return;

                        // Map the worker's reported state onto the shared phase.
                        switch (p.State)
                        {
                            // Worker Completed and Failed reports match no case here; the final
                            // phase comes only from the task's own result below.
                            case DownloadState.Connecting:
                                SetPhase(DownloadPhase.Connecting, whileBusy: true);
                                break;
                            case DownloadState.Downloading:
                                SetPhase(DownloadPhase.Downloading, whileBusy: true);
                                break;
                            case DownloadState.Resuming:
                                SetPhase(DownloadPhase.Resuming, whileBusy: true);
                                break;
                            case DownloadState.Retrying:
                                SetPhase(DownloadPhase.Retrying, whileBusy: true);
                                break;
                        }
                    });

                    var path = await _updateService.DownloadUpdateAsync(
                        info,
                        progress,
                        _pause.Token,
                        _cts.Token);

                    if (string.IsNullOrWhiteSpace(path))
                    {
                        LastError = "دانلود ناموفق بود. لطفاً دوباره تلاش کنید.";
                        SetPhase(DownloadPhase.Failed);
                        return;
                    }

                    DownloadedExePath = path;
                    SetPhase(DownloadPhase.Completed);
                }
                catch (OperationCanceledException)
                {
                    // A cancel from Cancel or Dispose surfaces here and ends as Cancelled rather
                    // than Failed.
                    LastError = "دانلود لغو شد.";
                    SetPhase(DownloadPhase.Cancelled);
                }
                catch (Exception ex)
                {
                    LastError = ExceptionTranslator.Translate(ex);
                    AppLogger.Error("UpdateDownloadManager download failed.", "UPDATER", ex);
                    SetPhase(DownloadPhase.Failed);
                }
                finally
                {
                    // Disposal errors are swallowed so they cannot replace the phase already set.
                    try
                    {
                        _updateService?.Dispose();
                    }
                    catch
                    {
                        // Ignore dispose failures.
                    }

                    _updateService = null;
                }
            });

            return true;
        }
    }

    /// <summary>
    /// Works from any active phase. Once Paused is set, progress reports leave the phase alone
    /// until Resume.
    /// </summary>
    public void Pause()
    {
        lock (_sync)
        {
            if (!IsBusy || IsPaused)
                return;

            _pause?.Pause();
            SetPhase(DownloadPhase.Paused);
            AppLogger.Info("Update download paused by user.", "UPDATER");
        }
    }

    /// <summary>
    /// Always moves to Downloading, even if the worker was connecting or retrying when paused; the
    /// next progress report restores the real phase.
    /// </summary>
    public void Resume()
    {
        lock (_sync)
        {
            if (!IsPaused)
                return;

            _pause?.Resume();
            SetPhase(DownloadPhase.Downloading);
            AppLogger.Info("Update download resumed by user.", "UPDATER");
        }
    }

    /// <summary>
    /// Only signals the token; the phase changes later, when the task observes the cancel, so
    /// IsBusy can stay true briefly after this returns.
    /// </summary>
    public void Cancel()
    {
        lock (_sync)
        {
            try
            {
                _cts?.Cancel();
            }
            catch
            {
                // CancellationTokenSource may already be disposed.
            }
        }
    }

    /// <summary>
    /// Cancels any running download and releases its sources; _disposed stays set, so a second call
    /// does nothing and Start refuses from then on.
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
                return;

            _disposed = true;

            try
            {
                _cts?.Cancel();
            }
            catch
            {
                // Ignore cancellation failures.
            }

            try
            {
                _cts?.Dispose();
            }
            catch
            {
                // Ignore dispose failures.
            }

            try
            {
                _updateService?.Dispose();
            }
            catch
            {
                // Ignore dispose failures.
            }

            _cts = null;
            _updateService = null;
        }
    }
}
