/*
 * Fetches voice messages from the server into a local WAV cache, uploads a WAV file as a voice
 * message to either one user or one room, and plays one clip at a time through NAudio. Downloads
 * and uploads both use the injected RoomClient's authenticated send, and they report outcomes as
 * result records rather than exceptions, except that cancellation is rethrown. Playback state is
 * the output device, the reader and the current path. Play, pause, resume, stop, the
 * playback-stopped handler and Dispose all share that state, and every read or change of it
 * happens under one lock. Starting a new clip tears down the previous one first.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using NAudio.Wave;

namespace GalmeLin.APP.Services;

public sealed class VoiceMessageService : IDisposable
{
    private readonly RoomClient _roomClient;
    /// <summary>
    /// Non-null only while a clip is loaded. PlayAsync sets it together with _audioReader and
    /// _currentPlaybackFilePath, and StopPlaybackInternal or DisposePlaybackResources clears all
    /// three together.
    /// </summary>
    private WaveOut? _playbackOutput;
    private AudioFileReader? _audioReader;
    private string? _currentPlaybackFilePath;
    /// <summary>
    /// Guards the three playback fields, because the PlaybackStopped handler and the public
    /// playback calls all read and replace them.
    /// </summary>
    private readonly object _playbackSync = new();

    public VoiceMessageService(RoomClient roomClient)
    {
        _roomClient = roomClient ?? throw new ArgumentNullException(nameof(roomClient));
    }

    /// <summary>
    /// Returns the cached copy when it already passes IsValidCachedVoiceFile. Otherwise it
    /// downloads to a .tmp sibling, validates that file and only then moves it onto the cache path,
    /// so the cache file never holds a partial download. Failures come back as a failed result;
    /// cancellation is rethrown after the temp file is removed.
    /// </summary>
    public async Task<VoiceMessageDownloadResult> DownloadAsync(long voiceMessageId, string authToken, CancellationToken cancellationToken = default)
    {
        // Ids of zero or below are rejected before any disk or network work, because the id also
        // forms the cache file name.
        if (voiceMessageId <= 0)
        {
            return DownloadFailure("شناسه پیام صوتی نامعتبر است.");
        }

        if (string.IsNullOrWhiteSpace(authToken))
        {
            return DownloadFailure("نشست کاربر معتبر نیست.");
        }

        var cacheDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GalmeLin",
            "Data",
            "VoiceCache");

        // Id 42 becomes VoiceCache\42.wav. RemoveCachedVoiceMessage builds the same path on its
        // own, so the two must stay in step.
        var cachePath = Path.Combine(cacheDirectory, $"{voiceMessageId}.wav");

        try
        {
            // CreateDirectory does nothing when the folder exists, so it is called on every
            // download.
            Directory.CreateDirectory(cacheDirectory);
        }
        catch (Exception ex)
        {
            AppLogger.Error("Could not create voice cache directory.", "VOICE_MESSAGE", ex);
            return DownloadFailure("ایجاد پوشه کش پیام صوتی ناموفق بود.");
        }

        // A cache hit skips the network entirely and reports audio/wav, since there is no response
        // header to read.
        if (IsValidCachedVoiceFile(cachePath))
        {
            var existingInfo = new FileInfo(cachePath);
            return new VoiceMessageDownloadResult(
                true,
                string.Empty,
                voiceMessageId,
                cachePath,
                existingInfo.Length,
                "audio/wav");
        }

        // Writing to a side file keeps a half-written download from ever being picked up as the
        // cached clip.
        var tempPath = cachePath + ".tmp";

        try
        {
            // A .tmp file left by an earlier failed run would make the CreateNew open below throw,
            // so it is removed first.
            SafeDeleteFile(tempPath);

            using var response = await _roomClient.SendAuthenticatedAsync(
                HttpMethod.Get,
                $"voice-messages/{voiceMessageId}",
                authToken,
                null,
                cancellationToken);

            // The body is read as text only on failure, where it becomes the error message; on
            // success the content is left unread for the stream copy below.
            var error = response.IsSuccessStatusCode
                ? string.Empty
                : await response.Content.ReadAsStringAsync(cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                // An empty error body falls back to a message carrying the numeric status, e.g.
                // 404.
                return DownloadFailure(string.IsNullOrWhiteSpace(error)
                    ? $"دانلود پیام صوتی ناموفق بود. کد {(int)response.StatusCode}."
                    : error);
            }

            // Both streams are closed before validation, so the reader in IsValidCachedVoiceFile
            // can open the finished file.
            await using (var networkStream = await response.Content.ReadAsStreamAsync(cancellationToken))
            {
                await using (var fileStream = new FileStream(
                    tempPath,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None,
                    bufferSize: 81920,
                    useAsync: true))
                {
                    await networkStream.CopyToAsync(fileStream, cancellationToken);
                }
            }

            // The download gets the same format, size and length checks as a cache hit, so a wrong
            // or truncated file from the server is dropped instead of cached.
            if (!IsValidCachedVoiceFile(tempPath))
            {
                SafeDeleteFile(tempPath);
                return DownloadFailure("فایل صوتی دانلودشده معتبر نیست.");
            }

            // File.Move without overwrite throws if the target exists, so any older cache file is
            // removed first, including one that failed validation.
            SafeDeleteFile(cachePath);
            File.Move(tempPath, cachePath);

            var cachedInfo = new FileInfo(cachePath);

            // The media type comes from the response header when present and is audio/wav
            // otherwise.
            return new VoiceMessageDownloadResult(
                true,
                string.Empty,
                voiceMessageId,
                cachePath,
                cachedInfo.Length,
                response.Content.Headers.ContentType?.MediaType ?? "audio/wav");
        }
        catch (OperationCanceledException)
        {
            // On cancellation the partial temp file is still removed, but the exception reaches
            // the caller instead of becoming a failed result.
            SafeDeleteFile(tempPath);
            throw;
        }
        catch (HttpRequestException ex)
        {
            SafeDeleteFile(tempPath);
            AppLogger.Error("Voice message download request failed.", "VOICE_MESSAGE", ex);
            return DownloadFailure("ارتباط با سرور برای دانلود پیام صوتی برقرار نشد.");
        }
        catch (Exception ex)
        {
            // Any other error, such as a disk or move failure, is logged and turned into a generic
            // failed result.
            SafeDeleteFile(tempPath);
            AppLogger.Error("Voice message download failed.", "VOICE_MESSAGE", ex);
            return DownloadFailure("دانلود پیام صوتی ناموفق بود.");
        }
    }

    /// <summary>
    /// Returns true only when a file existed and was deleted. A bad id, a missing file or a delete
    /// error all give false.
    /// </summary>
    public bool RemoveCachedVoiceMessage(long voiceMessageId)
    {
        if (voiceMessageId <= 0)
        {
            return false;
        }

        var cachePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GalmeLin",
            "Data",
            "VoiceCache",
            $"{voiceMessageId}.wav");

        try
        {
            if (!File.Exists(cachePath))
            {
                return false;
            }

            File.Delete(cachePath);
            return true;
        }
        catch (Exception ex)
        {
            AppLogger.Error(
                "Could not remove cached voice message.",
                "VOICE_MESSAGE",
                ex);
            return false;
        }
    }

    /// <summary>
    /// Accepts only files from 45 bytes up to 5 MiB (5,242,880 bytes) that NAudio reads as 16 kHz
    /// mono 16-bit PCM lasting more than zero and at most 60 seconds. This is the same format and
    /// cap that VoiceRecorderService records with, and 44 bytes is the size of a bare canonical WAV
    /// header. Any exception while opening or parsing the file counts as invalid.
    /// </summary>
    private static bool IsValidCachedVoiceFile(string filePath)
    {
        try
        {
            if (!File.Exists(filePath))
            {
                return false;
            }

            var info = new FileInfo(filePath);

            if (info.Length <= 44 || info.Length > 5 * 1024 * 1024)
            {
                return false;
            }

            using var reader = new WaveFileReader(filePath);

            return reader.WaveFormat.Encoding == WaveFormatEncoding.Pcm &&
                   reader.WaveFormat.SampleRate == 16000 &&
                   reader.WaveFormat.Channels == 1 &&
                   reader.WaveFormat.BitsPerSample == 16 &&
                   reader.TotalTime > TimeSpan.Zero &&
                   reader.TotalTime <= TimeSpan.FromSeconds(60);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Best-effort delete used on every cleanup path of the download. A delete error is swallowed,
    /// so the caller sees the download's own outcome.
    /// </summary>
    private static void SafeDeleteFile(string filePath)
    {
        try
        {
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
        }
        catch
        {
            // Cleanup failure should not break the download operation.
        }
    }

    /// <summary>
    /// A failed download result carries id 0, an empty path and size 0, so callers must check the
    /// success flag before using those values.
    /// </summary>
    private static VoiceMessageDownloadResult DownloadFailure(string error)
    {
        return new VoiceMessageDownloadResult(
            false,
            error,
            0,
            string.Empty,
            0,
            string.Empty);
    }

    /// <summary>
    /// With no clip loaded the null-conditional yields null, which compares unequal to Playing, so
    /// the result is false.
    /// </summary>
    public bool IsPlaying
    {
        get
        {
            lock (_playbackSync)
            {
                return _playbackOutput?.PlaybackState == PlaybackState.Playing;
            }
        }
    }

    public bool IsPaused
    {
        get
        {
            lock (_playbackSync)
            {
                return _playbackOutput?.PlaybackState == PlaybackState.Paused;
            }
        }
    }

    /// <summary>
    /// Null when nothing is loaded. Stop, Dispose and the natural end of a clip all clear it.
    /// </summary>
    public string? CurrentPlaybackFilePath
    {
        get
        {
            lock (_playbackSync)
            {
                return _currentPlaybackFilePath;
            }
        }
    }


    /// <summary>
    /// Sends the WAV as multipart form data, with the file under the field audio plus exactly one
    /// destination field. The checks run in this order: token, path, file existence, destination,
    /// extension, and after the read, size.
    /// </summary>
    public async Task<VoiceMessageSendResult> UploadAsync(
        string filePath,
        string authToken,
        long? recipientUserId = null,
        string? roomId = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(authToken))
        {
            return Failure("نشست کاربر معتبر نیست.");
        }

        if (string.IsNullOrWhiteSpace(filePath))
        {
            return Failure("مسیر فایل صوتی خالی است.");
        }

        if (!File.Exists(filePath))
        {
            return Failure("فایل صوتی پیدا نشد.");
        }

        // A recipient counts only when its id is positive, and a room only when it is not blank.
        // For example, recipientUserId 0 with no room sets both flags false and fails the check
        // below.
        var hasRecipient = recipientUserId.HasValue && recipientUserId.Value > 0;
        var hasRoom = !string.IsNullOrWhiteSpace(roomId);

        // Equal flags mean both destinations or neither were given, and both cases are refused.
        if (hasRecipient == hasRoom)
        {
            return Failure("برای ارسال صوت باید دقیقاً یکی از مقصدهای کاربر یا اتاق مشخص شود.");
        }

        var extension = Path.GetExtension(filePath);

        // Only the extension is checked before reading; the bytes are checked only for size below.
        if (!extension.Equals(".wav", StringComparison.OrdinalIgnoreCase))
        {
            return Failure("فقط فایل WAV قابل ارسال است.");
        }

        byte[] fileBytes;

        try
        {
            // The whole file is read into memory, and ByteArrayContent then holds those bytes for
            // the request.
            fileBytes = await File.ReadAllBytesAsync(filePath, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            AppLogger.Error("Could not read voice message file.", "VOICE_MESSAGE", ex);
            return Failure("خواندن فایل صوتی ناموفق بود.");
        }

        // Uses the same bounds as the download cache check: more than 44 bytes and at most 5 MiB.
        if (fileBytes.Length <= 44)
        {
            return Failure("فایل صوتی معتبر نیست.");
        }

        if (fileBytes.Length > 5 * 1024 * 1024)
        {
            return Failure("حجم فایل صوتی بیشتر از 5 مگابایت است.");
        }

        using var fileContent = new ByteArrayContent(fileBytes);
        // The file part is always labelled audio/wav, and the file's own name is sent as the
        // part's filename.
        fileContent.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");

        using var multipart = new MultipartFormDataContent();
        multipart.Add(
            fileContent,
            "audio",
            Path.GetFileName(filePath));

        // hasRecipient is false in the else branch only when hasRoom is true, so the
        // null-forgiving operators in both branches hold.
        if (hasRecipient)
        {
            multipart.Add(
                new StringContent(recipientUserId!.Value.ToString()),
                "recipientUserId");
        }
        else
        {
            // The room id is trimmed before it is sent.
            multipart.Add(
                new StringContent(roomId!.Trim()),
                "roomId");
        }

        try
        {
            using var response = await _roomClient.SendAuthenticatedAsync(
                HttpMethod.Post,
                "voice-messages",
                authToken,
                multipart,
                cancellationToken);

            // The body is read in both outcomes: on failure as the error text, on success as JSON.
            var responseText = await response.Content.ReadAsStringAsync(cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                return Failure(string.IsNullOrWhiteSpace(responseText)
                    ? $"خطای سرور: {(int)response.StatusCode}"
                    : responseText);
            }

            // Case-insensitive matching lets camelCase server fields such as voiceMessageId bind
            // to the PascalCase properties.
            var payload = JsonSerializer.Deserialize<VoiceMessageUploadResponse>(
                responseText,
                new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

            // A 2xx reply still fails unless the payload reports success and carries a positive
            // id.
            if (payload is null || !payload.Success || payload.VoiceMessageId <= 0)
            {
                return Failure("پاسخ سرور برای پیام صوتی معتبر نیست.");
            }

            // Missing strings become empty, and a missing MIME type defaults to audio/wav.
            return new VoiceMessageSendResult(
                true,
                string.Empty,
                payload.VoiceMessageId,
                payload.SenderUserId,
                payload.RecipientUserId,
                payload.RoomId ?? string.Empty,
                payload.FileName ?? string.Empty,
                payload.FileSize,
                payload.DurationMs,
                payload.MimeType ?? "audio/wav");
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (HttpRequestException ex)
        {
            AppLogger.Error("Voice message upload request failed.", "VOICE_MESSAGE", ex);
            return Failure("ارتباط با سرور برای ارسال پیام صوتی برقرار نشد.");
        }
        catch (Exception ex)
        {
            AppLogger.Error("Voice message upload failed.", "VOICE_MESSAGE", ex);
            return Failure("ارسال پیام صوتی ناموفق بود.");
        }
    }

    /// <summary>
    /// Runs synchronously and returns a completed task, checking the token only once, before
    /// starting. Playback goes on after the method returns, and its end is handled by
    /// PlaybackOutput_PlaybackStopped.
    /// </summary>
    public Task<VoiceMessagePlaybackResult> PlayAsync(string filePath, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (string.IsNullOrWhiteSpace(filePath))
        {
            return Task.FromResult(PlaybackFailure("مسیر فایل صوتی خالی است."));
        }

        if (!File.Exists(filePath))
        {
            return Task.FromResult(PlaybackFailure("فایل صوتی برای پخش پیدا نشد."));
        }

        var extension = Path.GetExtension(filePath);

        if (!extension.Equals(".wav", StringComparison.OrdinalIgnoreCase))
        {
            return Task.FromResult(PlaybackFailure("فقط فایل WAV قابل پخش است."));
        }

        try
        {
            // The old clip is stopped and unsubscribed before the new objects are created, all
            // within one lock. Because of this, the property getters never see a half-switched
            // state.
            lock (_playbackSync)
            {
                StopPlaybackInternal();

                var reader = new AudioFileReader(filePath);
                var output = new WaveOut();

                // Init must come before Play. The handler is attached before Play, so even an
                // immediate stop is observed.
                output.Init(reader);
                output.PlaybackStopped += PlaybackOutput_PlaybackStopped;
                output.Play();

                // The fields are assigned only after every setup step has succeeded.
                _audioReader = reader;
                _playbackOutput = output;
                _currentPlaybackFilePath = filePath;
            }

            AppLogger.Info(
                $"Voice playback started. FileName={Path.GetFileName(filePath)}",
                "VOICE_MESSAGE");

            return Task.FromResult(new VoiceMessagePlaybackResult(true, string.Empty));
        }
        catch (Exception ex)
        {
            AppLogger.Error("Voice message playback failed.", "VOICE_MESSAGE", ex);

            // After a failure all playback state is cleared, so IsPlaying and
            // CurrentPlaybackFilePath read as idle.
            lock (_playbackSync)
            {
                StopPlaybackInternal();
            }

            return Task.FromResult(PlaybackFailure("پخش پیام صوتی ناموفق بود."));
        }
    }

    /// <summary>
    /// Only a device in the Playing state can be paused. Any other state returns a failed result
    /// rather than throwing.
    /// </summary>
    public VoiceMessagePlaybackResult PausePlayback()
    {
        try
        {
            lock (_playbackSync)
            {
                if (_playbackOutput is null ||
                    _playbackOutput.PlaybackState != PlaybackState.Playing)
                {
                    return PlaybackFailure("پخش فعالی برای توقف موقت وجود ندارد.");
                }

                _playbackOutput.Pause();
            }

            return new VoiceMessagePlaybackResult(true, string.Empty);
        }
        catch (Exception ex)
        {
            AppLogger.Error("Voice message pause failed.", "VOICE_MESSAGE", ex);
            return PlaybackFailure("توقف موقت پخش پیام صوتی ناموفق بود.");
        }
    }

    /// <summary>
    /// Only a device in the Paused state is restarted, by calling Play on the same device.
    /// </summary>
    public VoiceMessagePlaybackResult ResumePlayback()
    {
        try
        {
            lock (_playbackSync)
            {
                if (_playbackOutput is null ||
                    _playbackOutput.PlaybackState != PlaybackState.Paused)
                {
                    return PlaybackFailure("پیام صوتی در حالت توقف موقت نیست.");
                }

                _playbackOutput.Play();
            }

            return new VoiceMessagePlaybackResult(true, string.Empty);
        }
        catch (Exception ex)
        {
            AppLogger.Error("Voice message resume failed.", "VOICE_MESSAGE", ex);
            return PlaybackFailure("ادامه پخش پیام صوتی ناموفق بود.");
        }
    }

    /// <summary>
    /// Stopping when nothing is playing still succeeds, because StopPlaybackInternal ignores a null
    /// device.
    /// </summary>
    public VoiceMessagePlaybackResult StopPlayback()
    {
        try
        {
            lock (_playbackSync)
            {
                StopPlaybackInternal();
            }

            return new VoiceMessagePlaybackResult(true, string.Empty);
        }
        catch (Exception ex)
        {
            AppLogger.Error("Voice message stop playback failed.", "VOICE_MESSAGE", ex);
            return PlaybackFailure("توقف پخش پیام صوتی ناموفق بود.");
        }
    }

    /// <summary>
    /// Handles both the natural end of a clip and device errors. The sender check drops late events
    /// from a device that has already been replaced, so such an event cannot dispose the current
    /// clip.
    /// </summary>
    private void PlaybackOutput_PlaybackStopped(object? sender, StoppedEventArgs e)
    {
        if (e.Exception is not null)
        {
            AppLogger.Error(
                "Voice message playback stopped with an audio error.",
                "VOICE_MESSAGE",
                e.Exception);
        }

        lock (_playbackSync)
        {
            if (!ReferenceEquals(sender, _playbackOutput))
            {
                return;
            }

            DisposePlaybackResources();
        }
    }

    /// <summary>
    /// Unsubscribes before Stop, so a manual stop does not also run PlaybackOutput_PlaybackStopped.
    /// It then disposes the device, then the reader, and clears the path. Callers must hold
    /// _playbackSync.
    /// </summary>
    private void StopPlaybackInternal()
    {
        var output = _playbackOutput;

        if (output is not null)
        {
            output.PlaybackStopped -= PlaybackOutput_PlaybackStopped;

            try
            {
                output.Stop();
            }
            catch
            {
                // Ignore stop requests when no playback is active.
            }

            output.Dispose();
            _playbackOutput = null;
        }

        _audioReader?.Dispose();
        _audioReader = null;
        _currentPlaybackFilePath = null;
    }

    /// <summary>
    /// Used from the stopped handler. The fields are cleared first, then the captured device and
    /// reader are disposed, each in its own try so that one failure does not skip the other.
    /// </summary>
    private void DisposePlaybackResources()
    {
        var output = _playbackOutput;
        var reader = _audioReader;

        _playbackOutput = null;
        _audioReader = null;
        _currentPlaybackFilePath = null;

        try
        {
            if (output is not null)
            {
                output.PlaybackStopped -= PlaybackOutput_PlaybackStopped;
            }
        }
        catch
        {
            // Ignore cleanup failures.
        }

        try
        {
            output?.Dispose();
        }
        catch
        {
            // Ignore cleanup failures.
        }

        try
        {
            reader?.Dispose();
        }
        catch
        {
            // Ignore cleanup failures.
        }
    }

    /// <summary>
    /// Disposal only stops playback, which releases the device and the reader.
    /// </summary>
    public void Dispose()
    {
        lock (_playbackSync)
        {
            StopPlaybackInternal();
        }
    }

    private static VoiceMessagePlaybackResult PlaybackFailure(string error)
    {
        return new VoiceMessagePlaybackResult(false, error);
    }

    /// <summary>
    /// A failed upload result carries zeroed ids and sizes and empty strings.
    /// </summary>
    private static VoiceMessageSendResult Failure(string error)
    {
        return new VoiceMessageSendResult(
            false,
            error,
            0,
            0,
            0,
            string.Empty,
            string.Empty,
            0,
            0,
            string.Empty);
    }

    /// <summary>
    /// The JSON shape of the upload reply, bound case-insensitively. Numeric fields absent from the
    /// reply stay 0.
    /// </summary>
    private sealed class VoiceMessageUploadResponse
    {
        public bool Success { get; set; }

        public long VoiceMessageId { get; set; }

        public long SenderUserId { get; set; }

        public long RecipientUserId { get; set; }

        public string? RoomId { get; set; }

        public string? FileName { get; set; }

        public long FileSize { get; set; }

        public int DurationMs { get; set; }

        public string? MimeType { get; set; }
    }
}
