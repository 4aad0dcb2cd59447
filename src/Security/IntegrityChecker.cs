/*
 * Hashes the running executable with SHA-256 and asks a server whether that hash is expected for a
 * given version, folding every outcome into an IntegrityResult. ComputeSelfHash is the local step,
 * and VerifyAsync always calls it first. VerifyAsync then sends the hash in a query string and
 * reads "valid" and "expectedHash" from the JSON reply. Only a reply that parses sets
 * ServerVerified. Self-hash failures, non-success HTTP status and thrown exceptions each return
 * IsValid true with ServerVerified false and the cause in Reason.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;

namespace GalmeLin.APP.Security;

/// <summary>
/// Local SHA256 self-hash + optional server cross-check.
/// </summary>
public static class IntegrityChecker
{
    /// <summary>
    /// One client is shared by every check; the 3-second timeout turns a slow server into an
    /// exception, which the catch in VerifyAsync reports as a network failure.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(3) };

    public sealed class IntegrityResult
    {
        public bool IsValid { get; init; }
        public bool ServerVerified { get; init; }  // false = offline, true = server-checked
        public string? ActualHash { get; init; }
        public string? ExpectedHash { get; init; }
        public string? Reason { get; init; }
    }

    /// <summary>Local SHA256 of the running executable.</summary>
    public static string ComputeSelfHash()
    {
        // MainModule can be null, and the throw turns that into an exception that VerifyAsync
        // catches and reports through Reason.
        var exePath = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName
            ?? throw new InvalidOperationException("Cannot resolve EXE path");
        using var sha = SHA256.Create();
        // FileShare.ReadWrite lets the open succeed even if another handle already has the file
        // open for reading or writing.
        using var fs = new FileStream(exePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // A 32-byte SHA-256 digest becomes 64 uppercase hex characters; hex needs no URL escaping,
        // which is why only the version is escaped below.
        return Convert.ToHexString(sha.ComputeHash(fs));
    }

    /// <summary>
    /// Server cross-check with 3s timeout. Returns IsValid=true on any network error
    /// (offline-friendly).
    /// </summary>
    public static async Task<IntegrityResult> VerifyAsync(string serverBaseUrl, string version)
    {
        string actualHash;
        try { actualHash = ComputeSelfHash(); }
        catch (Exception ex) { return new IntegrityResult { IsValid = true, ServerVerified = false, Reason = "Self-hash failed: " + ex.Message }; }

        try
        {
            // TrimEnd stops a base URL ending in "/" from producing a double slash before the
            // path.
            var url = $"{serverBaseUrl.TrimEnd('/')}/integrity/verify?version={Uri.EscapeDataString(version)}&hash={actualHash}";
            using var response = await _http.GetAsync(url).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return new IntegrityResult { IsValid = true, ServerVerified = false, ActualHash = actualHash, Reason = $"HTTP {(int)response.StatusCode}" };

            using var doc = JsonDocument.Parse(
                await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            var root = doc.RootElement;
            // A missing "valid" property counts as invalid; a non-boolean value makes GetBoolean
            // throw, which lands in the catch and returns the network-failure result.
            var valid = root.TryGetProperty("valid", out var v) && v.GetBoolean();
            var expected = root.TryGetProperty("expectedHash", out var e) ? e.GetString() : null;

            return new IntegrityResult
            {
                IsValid = valid,
                ServerVerified = true,
                ActualHash = actualHash,
                ExpectedHash = expected,
                Reason = valid ? null : "Hash mismatch — tampered",
            };
        }
        catch (Exception ex)
        {
            return new IntegrityResult { IsValid = true, ServerVerified = false, ActualHash = actualHash, Reason = "Network: " + ex.Message };
        }
    }

    /// <summary>
    /// A 64-character hash becomes its first 16 characters plus "..."; a hash shorter than 16 is
    /// returned unchanged, and null becomes "—".
    /// </summary>
    public static string Short(string? hash)
        => string.IsNullOrEmpty(hash) || hash.Length < 16 ? hash ?? "—" : hash[..16] + "...";
}
