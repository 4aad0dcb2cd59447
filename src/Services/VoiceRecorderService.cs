/*
 * Records microphone audio to a temporary WAV file in a fixed 16 kHz mono 16-bit PCM format, with
 * a 60-second cap. StartRecording opens the capture device and file writer and launches a timer
 * task, and each captured buffer is appended under a lock. A user stop, a cancel, the limit and a
 * capture error all normally end through the device's stopped callback. That callback closes the
 * writer and completes the task returned by StopRecordingAsync or CancelRecordingAsync. When the
 * limit ends a take, the finished path is held until the next StopRecordingAsync collects it. All
 * recorder state is shared under _sync, and only one take can be active at a time.
 */
using System.IO;
using NAudio.Wave;

namespace GalmeLin.APP.Services;

public sealed class VoiceRecorderService : IDisposable
{
    /// <summary>
    /// These values must agree with the checks in ValidateRecording and with the download cache
    /// check in VoiceMessageService.
    /// </summary>
    private const int SampleRate = 16_000;
    private const int BitsPerSample = 16;
    private const int Channels = 1;
    private const int MaxDurationSeconds = 60;

    private readonly object _sync = new();

    private WaveIn? _waveIn;
    private WaveFileWriter? _writer;
    private string? _currentFilePath;
    private DateTime _recordingStartedAtUtc;
    /// <summary>
    /// Created for each take; cancelling it ends the limit timer when the take finishes first.
    /// </summary>
    private CancellationTokenSource? _recordingTimeoutCts;
    /// <summary>
    /// StopRecordingAsync and CancelRecordingAsync share it through ??=, so repeated calls made
    /// before the device stops all await the same completion. OnRecordingStopped takes it and
    /// clears it.
    /// </summary>
    private TaskCompletionSource<string?>? _stopped;
    // A clip the 60 s limit stopped, kept for the next StopRecordingAsync as if the user had stopped it.
    private string? _unsentFilePath;
    /// <summary>
    /// Set only by the limit timer. It tells OnRecordingStopped to park the path in _unsentFilePath
    /// instead of just handing it off.
    /// </summary>
    private bool _stoppingAtLimit;
    /// <summary>
    /// Set by CancelRecordingAsync so that OnRecordingStopped deletes the file.
    /// CleanupRecordingResources clears it.
    /// </summary>
    private bool _cancelling;

    /// <summary>
    /// The device and the writer are set together and cleared together, so both must be present.
    /// </summary>
    public bool IsRecording
    {
        get
        {
            lock (_sync)
            {
                return _waveIn is not null && _writer is not null;
            }
        }
    }

    /// <summary>True while recording, and while a clip the limit stopped waits for StopRecordingAsync.</summary>
    public bool HasPendingRecording
    {
        get
        {
            lock (_sync)
            {
                return IsRecording || _unsentFilePath is not null;
            }
        }
    }

    public string? CurrentFilePath
    {
        get
        {
            lock (_sync)
            {
                return _currentFilePath;
            }
        }
    }

    /// <summary>
    /// Measures wall-clock time since the start, not audio written. It is clamped at zero if the
    /// clock moves back, and it is zero when idle.
    /// </summary>
    public TimeSpan CurrentDuration
    {
        get
        {
            lock (_sync)
            {
                if (_waveIn is null || _writer is null)
                {
                    return TimeSpan.Zero;
                }

                var duration = DateTime.UtcNow - _recordingStartedAtUtc;
                return duration < TimeSpan.Zero ? TimeSpan.Zero : duration;
            }
        }
    }

    public event EventHandler<TimeSpan>? DurationChanged;
    public event EventHandler<string>? RecordingStopped;
    public event EventHandler<Exception>? RecordingError;

    /// <summary>
    /// Returns the new file path. It throws when a take is already active; a parked limit clip does
    /// not block a new start.
    /// </summary>
    public string StartRecording()
    {
        lock (_sync)
        {
            if (_waveIn is not null || _writer is not null)
            {
                throw new InvalidOperationException("A voice recording is already in progress.");
            }

            var filePath = CreateTemporaryFilePath();

            try
            {
                // A 100 ms buffer means DataAvailable fires about ten times a second. At 32,000
                // bytes per second that is about 3,200 bytes per buffer.
                var waveIn = new WaveIn
                {
                    WaveFormat = new WaveFormat(SampleRate, BitsPerSample, Channels),
                    BufferMilliseconds = 100
                };

                var writer = new WaveFileWriter(filePath, waveIn.WaveFormat);

                waveIn.DataAvailable += OnDataAvailable;
                waveIn.RecordingStopped += OnRecordingStopped;

                _waveIn = waveIn;
                _writer = writer;
                _currentFilePath = filePath;
                _recordingStartedAtUtc = DateTime.UtcNow;

                // The timer is fire-and-forget and its token is the only link back to it, so
                // cancelling this source is what ends it early.
                _recordingTimeoutCts = new CancellationTokenSource();
                var timeoutToken = _recordingTimeoutCts.Token;

                _ = EnforceMaximumDurationAsync(timeoutToken);

                AppLogger.Info($"Voice recording started. File='{filePath}'", "VOICE_RECORDER");
                // Capture starts last, so all fields are in place before the first buffer arrives.
                waveIn.StartRecording();

                return filePath;
            }
            catch (Exception ex)
            {
                // Undoes any partial setup, including the timer and the empty file. RecordingError
                // then fires and the exception is rethrown.
                CleanupRecordingResources(deleteFile: true);
                AppLogger.Error("Could not start voice recording.", "VOICE_RECORDER", ex);
                RecordingError?.Invoke(this, ex);
                throw;
            }
        }
    }

    /// <summary>
    /// Completes with the path once OnRecordingStopped has closed the writer, so the file is
    /// complete and no longer locked. When the limit stopped the recording, the finished clip is
    /// returned once. Returns null when nothing is recording, stopping fails or capture ended with
    /// an error.
    /// </summary>
    public Task<string?> StopRecordingAsync()
    {
        lock (_sync)
        {
            // With no active device, the parked limit clip is handed out once and then cleared, so
            // a second call returns null.
            if (_waveIn is null)
            {
                var unsent = _unsentFilePath;
                _unsentFilePath = null;
                return Task.FromResult(unsent);
            }

            try
            {
                // A stop asked for here takes the clip, even when the limit began the stop.
                _stoppingAtLimit = false;
                _stopped ??= new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
                // StopRecording only requests the stop. The path arrives when OnRecordingStopped
                // completes _stopped.
                _waveIn.StopRecording();
                return _stopped.Task;
            }
            catch (Exception ex)
            {
                AppLogger.Error("Could not stop voice recording.", "VOICE_RECORDER", ex);
                RecordingError?.Invoke(this, ex);
                // If the stop request fails, the file is deleted and the caller gets null.
                CleanupRecordingResources(deleteFile: true);

                return Task.FromResult<string?>(null);
            }
        }
    }

    /// <summary>
    /// Completes once OnRecordingStopped has run, so IsRecording is false by then. The file is
    /// deleted and RecordingStopped does not fire. A clip the limit stopped and no stop has taken
    /// is deleted.
    /// </summary>
    public Task CancelRecordingAsync()
    {
        lock (_sync)
        {
            if (_waveIn is null)
            {
                // With nothing recording, only a parked limit clip can remain, and it is deleted
                // here.
                CleanupTemporaryFile(_unsentFilePath);
                _unsentFilePath = null;
                return Task.CompletedTask;
            }

            // Clearing _stoppingAtLimit keeps the clip from being parked, and _cancelling makes
            // OnRecordingStopped delete it.
            _stoppingAtLimit = false;
            _cancelling = true;

            try
            {
                _stopped ??= new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
                _waveIn.StopRecording();
                return _stopped.Task;
            }
            catch (Exception ex)
            {
                AppLogger.Warning(
                    $"Recorder stop during cancel failed: {ex.Message}",
                    "VOICE_RECORDER");

                // If the stop request throws, cleanup happens here and the returned task is
                // already complete.
                CleanupRecordingResources(deleteFile: true);
            }

            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// The checks run in order and stop at the first failure, and outputs not yet filled keep their
    /// zero defaults. For example, a 44-byte file sets fileSizeBytes to 44 and fails before any
    /// parsing.
    /// </summary>
    public bool ValidateRecording(
        string filePath,
        out TimeSpan duration,
        out long fileSizeBytes,
        out string error)
    {
        duration = TimeSpan.Zero;
        fileSizeBytes = 0;
        error = string.Empty;

        if (string.IsNullOrWhiteSpace(filePath))
        {
            error = "Recording file path is empty.";
            return false;
        }

        string fullPath;

        try
        {
            // Resolves relative paths; a malformed path throws and is reported as invalid.
            fullPath = Path.GetFullPath(filePath);
        }
        catch (Exception ex)
        {
            error = "Recording file path is invalid.";
            AppLogger.Warning($"Recording validation path error: {ex.Message}", "VOICE_RECORDER");
            return false;
        }

        if (!File.Exists(fullPath))
        {
            error = "Recording file does not exist.";
            return false;
        }

        if (!string.Equals(Path.GetExtension(fullPath), ".wav", StringComparison.OrdinalIgnoreCase))
        {
            error = "Recording file must be a WAV file.";
            return false;
        }

        try
        {
            var fileInfo = new FileInfo(fullPath);
            fileSizeBytes = fileInfo.Length;

            if (fileSizeBytes <= 44)
            {
                error = "Recording file is empty or invalid.";
                return false;
            }

            using var reader = new WaveFileReader(fullPath);
            var format = reader.WaveFormat;

            if (format.SampleRate != SampleRate ||
                format.BitsPerSample != BitsPerSample ||
                format.Channels != Channels ||
                format.Encoding != WaveFormatEncoding.Pcm)
            {
                error = "Recording format is invalid. Expected mono 16-bit PCM 16 kHz.";
                return false;
            }

            // TotalTime follows from the data length and the byte rate, so the byte cap in
            // OnDataAvailable keeps a clip ended by the limit within the limit.
            duration = reader.TotalTime;

            if (duration <= TimeSpan.Zero)
            {
                error = "Recording duration is invalid.";
                return false;
            }

            // Exactly 60 seconds passes; only a longer clip fails.
            if (duration > TimeSpan.FromSeconds(MaxDurationSeconds))
            {
                error = $"Recording cannot exceed {MaxDurationSeconds} seconds.";
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            error = "Could not validate the recording.";
            AppLogger.Error("Voice recording validation failed.", "VOICE_RECORDER", ex);
            return false;
        }
    }

    /// <summary>
    /// A missing file counts as cleaned, and delete errors are logged rather than thrown.
    /// </summary>
    public void CleanupTemporaryFile(string? filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return;
        }

        try
        {
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }

            AppLogger.Debug($"Temporary voice file cleaned: '{filePath}'", "VOICE_RECORDER");
        }
        catch (Exception ex)
        {
            AppLogger.Warning(
                $"Could not delete temporary voice file: {ex.Message}",
                "VOICE_RECORDER");
        }
    }

    /// <summary>
    /// Waits 60 seconds unless cancelled. Task.Delay throws on cancellation, which lands in the
    /// catch below, so the IsCancellationRequested check only covers a cancel that arrives right
    /// after the delay finishes.
    /// </summary>
    private async Task EnforceMaximumDurationAsync(CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(MaxDurationSeconds), cancellationToken);

            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            AppLogger.Info(
                "Maximum voice recording duration reached. Stopping recording.",
                "VOICE_RECORDER");

            lock (_sync)
            {
                // Set after the call, which clears it; OnRecordingStopped keeps the clip for the
                // next StopRecordingAsync.
                _ = StopRecordingAsync();
                _stoppingAtLimit = _waveIn is not null;
            }
        }
        catch (OperationCanceledException)
        {
            // Recording ended normally before the timeout.
        }
        catch (Exception ex)
        {
            AppLogger.Error(
                "Voice recording duration monitor failed.",
                "VOICE_RECORDER",
                ex);
        }
    }

    /// <summary>
    /// A null writer means the take is being torn down, so late buffers are ignored.
    /// </summary>
    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        lock (_sync)
        {
            try
            {
                if (_writer is null)
                {
                    return;
                }

                // Audio past 60 s (the stop lands a little late) is dropped, so a clip the limit
                // stopped still passes ValidateRecording.
                var room = (long)_writer.WaveFormat.AverageBytesPerSecond * MaxDurationSeconds - _writer.Length;
                // At 32,000 bytes per second the cap is 1,920,000 bytes. With 1,918,400 bytes
                // written and a 3,200-byte buffer, room is 1,600 and only that much is written.
                // Once the cap is reached, room is zero or negative and the clamp writes nothing.
                _writer.Write(e.Buffer, 0, (int)Math.Clamp(room, 0, e.BytesRecorded));
                _writer.Flush();

                // DurationChanged is raised while _sync is held, so handlers run under the lock.
                DurationChanged?.Invoke(this, CurrentDuration);
            }
            catch (Exception ex)
            {
                AppLogger.Error("Could not write recorded audio data.", "VOICE_RECORDER", ex);
                RecordingError?.Invoke(this, ex);

                try
                {
                    // A write error ends the take through the normal stopped callback. If even the
                    // stop request throws, resources are released here.
                    _waveIn?.StopRecording();
                }
                catch
                {
                    CleanupRecordingResources(deleteFile: true);
                }
            }
        }
    }

    /// <summary>
    /// The single exit point for a device stop. The normal path raises RecordingStopped after
    /// releasing _sync. _stopped runs continuations asynchronously, so awaiting code never runs
    /// inline under the lock.
    /// </summary>
    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        string? filePath;
        TaskCompletionSource<string?>? stopped;

        lock (_sync)
        {
            filePath = _currentFilePath;
            stopped = _stopped;
            // Taken and cleared first, so a later stop creates a fresh completion source.
            _stopped = null;

            // A cancel discards the file and skips RecordingStopped.
            if (_cancelling)
            {
                CleanupRecordingResources(deleteFile: true);
                stopped?.TrySetResult(null);
                return;
            }

            // A capture error discards the file, and the awaiting stop call receives null.
            if (e.Exception is not null)
            {
                AppLogger.Error(
                    "Audio capture stopped with an error.",
                    "VOICE_RECORDER",
                    e.Exception);

                RecordingError?.Invoke(this, e.Exception);
                CleanupRecordingResources(deleteFile: true);
                stopped?.TrySetResult(null);
                return;
            }

            try
            {
                _writer?.Dispose();
                _writer = null;

                _waveIn?.Dispose();
                _waveIn = null;

                // Cancelling the timer here ends EnforceMaximumDurationAsync early when the user
                // stops first.
                _recordingTimeoutCts?.Cancel();
                _recordingTimeoutCts?.Dispose();
                _recordingTimeoutCts = null;

                _recordingStartedAtUtc = default;

                // Only a stop begun by the limit parks the path, and a user stop clears any parked
                // one. _currentFilePath is left as is, so CurrentFilePath still reports the last
                // file.
                _unsentFilePath = _stoppingAtLimit ? filePath : null;
                _stoppingAtLimit = false;
            }
            catch (Exception ex)
            {
                AppLogger.Error("Could not finalize voice recording.", "VOICE_RECORDER", ex);
                CleanupRecordingResources(deleteFile: true);
                RecordingError?.Invoke(this, ex);
                stopped?.TrySetResult(null);
                return;
            }
        }

        // RecordingStopped also fires for stops begun by the limit, even though their path is also
        // parked.
        if (!string.IsNullOrWhiteSpace(filePath))
        {
            RecordingStopped?.Invoke(this, filePath);
            AppLogger.Info($"Voice recording stopped. File='{filePath}'", "VOICE_RECORDER");
        }

        stopped?.TrySetResult(filePath);
    }

    /// <summary>
    /// Names each file with a random GUID in N format (32 hex digits, no dashes), so names do not
    /// collide in practice.
    /// </summary>
    private string CreateTemporaryFilePath()
    {
        var directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GalmeLin",
            "Data",
            "VoiceTemp");

        Directory.CreateDirectory(directory);

        return Path.Combine(directory, $"{Guid.NewGuid():N}.wav");
    }

    /// <summary>
    /// Resets every field to idle, including the parked clip and both flags. When asked, it then
    /// deletes the current file outside the lock. It takes _sync itself, and the lock is reentrant,
    /// so callers already holding it can call it.
    /// </summary>
    private void CleanupRecordingResources(bool deleteFile)
    {
        string? filePath;

        lock (_sync)
        {
            filePath = _currentFilePath;

            try
            {
                _writer?.Dispose();
            }
            catch
            {
                // Ignore cleanup failures.
            }

            try
            {
                _waveIn?.Dispose();
            }
            catch
            {
                // Ignore cleanup failures.
            }

            try
            {
                _recordingTimeoutCts?.Cancel();
                _recordingTimeoutCts?.Dispose();
            }
            catch
            {
                // Ignore cleanup failures.
            }

            _writer = null;
            _waveIn = null;
            _recordingTimeoutCts = null;
            _currentFilePath = null;
            _recordingStartedAtUtc = default;
            _unsentFilePath = null;
            _stoppingAtLimit = false;
            _cancelling = false;
        }

        if (deleteFile && !string.IsNullOrWhiteSpace(filePath))
        {
            CleanupTemporaryFile(filePath);
        }
    }

    /// <summary>
    /// Requests a device stop first, then cleans up in any case, deleting the current file.
    /// </summary>
    public void Dispose()
    {
        try
        {
            lock (_sync)
            {
                if (_waveIn is not null)
                {
                    try
                    {
                        _waveIn.StopRecording();
                    }
                    catch
                    {
                        // Ignore stop failures during disposal.
                    }
                }
            }
        }
        catch
        {
            // Ignore cleanup failures.
        }

        CleanupRecordingResources(deleteFile: true);

        GC.SuppressFinalize(this);
    }
}
