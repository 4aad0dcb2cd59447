using System.IO;
using System.Net.Http;
using GalmeLin.APP.Models;

namespace GalmeLin.APP.Services;

/// <summary>
/// The backend's database backups (admin/backups). Every call but DownloadAsync returns null or
/// false on failure; DownloadAsync throws, with the reason in its message.
/// </summary>
public sealed class BackupClient : IDisposable
{
    // Making and test-restoring a backup take a while on the server.
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(60) };
    private readonly string _token;

    public BackupClient(string token) => _token = token ?? string.Empty;

    /// <summary>The newest backups first; type is null (all), "Manual", "Daily", "Weekly" or "Monthly".</summary>
    public async Task<BackupListResponse?> ListAsync(string? type, int limit)
        => await ReadAsync<BackupListResponse>(HttpMethod.Get,
            $"admin/backups?limit={limit}" + (string.IsNullOrWhiteSpace(type) ? "" : "&type=" + Uri.EscapeDataString(type)));

    public Task<BackupCreateResponse?> CreateAsync(string type)
        => ReadAsync<BackupCreateResponse>(HttpMethod.Post, "admin/backups", new { type });

    public Task<BackupRestoreTestResponse?> TestRestoreAsync()
        => ReadAsync<BackupRestoreTestResponse>(HttpMethod.Post, "admin/backups/test-restore", new { });

    /// <summary>Deletes what the retention (7 daily, 4 weekly, 3 monthly) no longer keeps.</summary>
    public Task<BackupCleanupResponse?> CleanupAsync()
        => ReadAsync<BackupCleanupResponse>(HttpMethod.Post, "admin/backups/cleanup", new { });

    /// <summary>Writes backup <paramref name="id"/> to <paramref name="filePath"/>, reporting percent done.</summary>
    public async Task DownloadAsync(long id, string filePath, IProgress<long> progress)
    {
        using var response = await BackendCall.TrySendAsync(_http, HttpMethod.Get, $"admin/backups/{id}/download", _token,
                                 completion: HttpCompletionOption.ResponseHeadersRead)
                             ?? throw new HttpRequestException("ارتباط با سرور برقرار نشد.");
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"خطای سرور ({(int)response.StatusCode})");

        long? total = response.Content.Headers.ContentLength;
        await using var source = await response.Content.ReadAsStreamAsync();
        await using var target = File.Create(filePath);
        var buffer = new byte[81920];
        long written = 0;
        int read;
        while ((read = await source.ReadAsync(buffer)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read));
            written += read;
            if (total > 0) progress?.Report(written * 100 / total.Value);
        }
        progress?.Report(100);
        AppLogger.Info($"Backup {id} downloaded to {filePath} ({written} bytes)", "ADMIN");
    }

    public async Task<bool> DeleteAsync(long id)
    {
        using var response = await BackendCall.TrySendAsync(_http, HttpMethod.Delete, $"admin/backups/{id}", _token);
        return response?.IsSuccessStatusCode == true;
    }

    public void Dispose() => _http.Dispose();

    private async Task<T?> ReadAsync<T>(HttpMethod method, string path, object? body = null) where T : class
        => await BackendCall.ReadAsync<T>(await BackendCall.TrySendAsync(_http, method, path, _token, body));
}
