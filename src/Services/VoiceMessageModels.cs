/*
 * Immutable results for sending, playing and downloading voice messages. Each carries a Success
 * flag and an optional Error, and every other field defaults to zero or an empty string when it is
 * not set, as on failure.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace GalmeLin.APP.Services;

public sealed record VoiceMessageSendResult(
    bool Success,
    string? Error = null,
    long VoiceMessageId = 0,
    long SenderUserId = 0,
    long RecipientUserId = 0,
    string RoomId = "",
    string FileName = "",
    long FileSize = 0,
    int DurationMs = 0,
    string MimeType = "");

public sealed record VoiceMessagePlaybackResult(bool Success, string? Error = null);

public sealed record VoiceMessageDownloadResult(
    bool Success,
    string? Error = null,
    long VoiceMessageId = 0,
    string FilePath = "",
    long FileSize = 0,
    string MimeType = "");
