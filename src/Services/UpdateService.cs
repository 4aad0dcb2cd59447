/*
 * Turns the running assembly's version into an update flow: check the server, download the new exe
 * into a shared temp subfolder, optionally compare its SHA256, then hand over to a generated
 * PowerShell script that swaps the exe after this process exits. The calls are meant to run in
 * order: CheckAsync, then DownloadUpdateAsync with the returned info, then LaunchUpdater with the
 * downloaded path, after which the app shuts down. The owned UpdaterClient is the only shared
 * state, and once Dispose runs every public instance method throws ObjectDisposedException.
 */
using System.IO;

namespace GalmeLin.APP.Services;

/// <summary>
/// High-level facade over UpdaterClient.
/// 
/// Responsibilities:
/// - Check the server for updates
/// - Download the package to a temp folder
/// - Verify against server-provided SHA256 (if present)
/// - Launch the external updater script (which waits for the app to exit,
///   replaces the exe with retries, then relaunches)
/// </summary>
public sealed class UpdateService : IDisposable
{
    /// <summary>
    /// Created in the constructor and owned by this service; Dispose releases it.
    /// </summary>
    private readonly UpdaterClient _client;
    private bool _disposed;

    public UpdateService()
    {
        _client = new UpdaterClient();
    }

    public static string GetCurrentVersion()
    {
        try
        {
            var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            return v?.ToString(3) ?? "1.0.0";
        }
        catch
        {
            return "1.0.0";
        }
    }

    public Task<UpdateCheckResponse> CheckAsync(
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        var current = GetCurrentVersion();
        return _client.CheckForUpdateAsync(current, cancellationToken);
    }

    /// <summary>
    /// Downloads the package to the user's temp folder and returns the full path,
    /// or null if the download or integrity check failed.
    /// </summary>
    public async Task<string?> DownloadUpdateAsync(
        UpdateCheckResponse info,
        IProgress<DownloadProgress>? progress = null,
        PauseToken pauseToken = default,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        if (info == null || string.IsNullOrWhiteSpace(info.Url))
            return null;

        // The same fixed folder is used for every download; CreateDirectory does nothing if it
        // already exists.
        var tempDir = Path.Combine(Path.GetTempPath(), "GalmeLin-Update");
        Directory.CreateDirectory(tempDir);

        // The file name carries the server's version, e.g. LatestVersion "2.5.0" gives
        // GalmeLin.APP.2.5.0.new.exe.
        var destPath = Path.Combine(
            tempDir,
            $"GalmeLin.APP.{info.LatestVersion}.new.exe");

        var ok = await _client.DownloadFileAsync(
            info.Url, destPath, progress, pauseToken, cancellationToken);

        // Both the client's success flag and the file's presence are required before the file is
        // trusted any further.
        if (!ok || !File.Exists(destPath))
            return null;

        // Optional integrity check
        if (!string.IsNullOrWhiteSpace(info.Sha256))
        {
            var actual = await ComputeSha256Async(destPath);
            // ComputeSha256Async returns lowercase hex, so the comparison ignores case to accept
            // an uppercase server value. On a mismatch the file is deleted, any deletion error is
            // ignored, and null is returned.
            if (!string.Equals(actual, info.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                AppLogger.Warning(
                    $"SHA256 mismatch. Expected={info.Sha256}, Actual={actual}",
                    "UPDATER");

                try { File.Delete(destPath); } catch { }
                return null;
            }
        }

        return destPath;
    }

    /// <summary>
    /// Launches the external updater script (in a Windows-only PowerShell session,
    /// via a one-off elevation). The script:
    /// 1. Waits for current exe process to exit (max 60s)
    /// 2. Replaces the exe with retries (15 x 700ms)
    /// 3. Relaunches the new exe
    /// The current app MUST shutdown after calling this.
    /// </summary>
    public bool LaunchUpdater(string newExePath)
    {
        ThrowIfDisposed();
        try
        {
            // This path is the file the script will replace and relaunch, so without it there is
            // nothing to target.
            var currentExePath = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(currentExePath))
            {
                AppLogger.Warning("Cannot determine current exe path.", "UPDATER");
                return false;
            }

            // A GUID in "N" format gives each launch its own script name, and the script deletes
            // itself when it finishes.
            var scriptPath = Path.Combine(
                Path.GetTempPath(),
                $"GalmeLin-Update-{Guid.NewGuid():N}.ps1");

            var script = BuildUpdaterScript(currentExePath, newExePath);
            // The UTF-8 byte order mark lets Windows PowerShell read non-ASCII characters in the
            // embedded paths as UTF-8.
            File.WriteAllText(scriptPath, script, new System.Text.UTF8Encoding(true));

            // UseShellExecute must be true for the "runas" verb to take effect. If the user
            // declines the elevation prompt, Process.Start throws, and the catch below turns that
            // into false.
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"{scriptPath}\"",
                Verb = "runas", // elevate
                UseShellExecute = true
            };

            // True only means the script process was started; the wait, replace and relaunch
            // outcome is never reported back.
            System.Diagnostics.Process.Start(psi);
            return true;
        }
        catch (Exception ex)
        {
            AppLogger.Error("LaunchUpdater failed.", "UPDATER", ex);
            return false;
        }
    }

    private static string BuildUpdaterScript(
        string currentExePath,
        string newExePath)
    {
        // Escape single quotes for safe embedding in PowerShell string literals
        var oldExe = currentExePath.Replace("'", "''");
        // For example, C:\App's\x.exe becomes C:\App''s\x.exe inside the quoted literal.
        var newExe = newExePath.Replace("'", "''");

        // Braces are doubled because this is an interpolated string. The script finds processes by
        // the name GalmeLin.APP, not by path, and force-stops any still running after 60 seconds.
        // Replacement is tried up to 15 times with 700 ms pauses, about 10.5 seconds of waiting,
        // and the app is relaunched only if the move succeeded.
        return $@"
$ErrorActionPreference = 'Continue'
$AppPath  = '{oldExe}'
$NewFile  = '{newExe}'
$AppName  = 'GalmeLin.APP'

# --- Wait for app to exit (max 60s) ---
$maxWait = 60
$elapsed = 0
while ($elapsed -lt $maxWait) {{
    $proc = Get-Process -Name $AppName -ErrorAction SilentlyContinue
    if (-not $proc) {{ break }}
    Start-Sleep -Seconds 1
    $elapsed++
}}

# --- Kill any remaining process ---
Get-Process -Name $AppName -ErrorAction SilentlyContinue |
    Stop-Process -Force -ErrorAction SilentlyContinue

Start-Sleep -Seconds 2

# --- Replace exe with retries ---
$replaced = $false
for ($i = 0; $i -lt 15; $i++) {{
    try {{
        if (Test-Path $AppPath) {{
            Remove-Item -Path $AppPath -Force -ErrorAction Stop
        }}
        Move-Item -Path $NewFile -Destination $AppPath -Force -ErrorAction Stop
        $replaced = $true
        break
    }} catch {{
        Start-Sleep -Milliseconds 700
    }}
}}

# --- Relaunch if successful ---
if ($replaced) {{
    Start-Process -FilePath $AppPath
}}

# --- Self-delete ---
Start-Sleep -Seconds 2
Remove-Item -Path $PSCommandPath -Force -ErrorAction SilentlyContinue
";
    }

    /// <summary>
    /// Reads the file through an asynchronous 80 KiB-buffered stream that allows other readers
    /// while hashing.
    /// </summary>
    private static async Task<string> ComputeSha256Async(string filePath)
    {
        using var sha = System.Security.Cryptography.SHA256.Create();
        await using var stream = new FileStream(
            filePath, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: 81_920, useAsync: true);

        var hash = await sha.ComputeHashAsync(stream);
        // Each byte becomes two lowercase hex digits, so the 32-byte hash yields a 64-character
        // string, and a byte 0x0A becomes "0a".
        var sb = new System.Text.StringBuilder(hash.Length * 2);
        foreach (var b in hash)
            sb.Append(b.ToString("x2"));
        return sb.ToString();
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(UpdateService));
    }

    public void Dispose()
    {
        // Repeated calls return early, and exceptions from disposing the client are swallowed.
        if (_disposed) return;
        try { _client?.Dispose(); } catch { }
        _disposed = true;
        GC.SuppressFinalize(this);
    }
}
