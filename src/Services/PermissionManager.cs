using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace GalmeLin.APP.Services;

/// <summary>
/// The signed-in user's server-side role and permissions, read from auth/me. Once loaded it is the
/// source the admin panel trusts; SuperAdmin and "*" grant every permission.
/// </summary>
public sealed class PermissionManager
{
    private static readonly HttpClient Http = new();

    public static PermissionManager Instance { get; } = new();

    private PermissionManager() { }

    public bool IsLoaded { get; private set; }
    public bool IsSuperAdmin { get; private set; }
    public IReadOnlyList<string> Permissions { get; private set; } = Array.Empty<string>();

    public bool Has(string permission) =>
        IsSuperAdmin || Permissions.Any(p => p == "*" || p.Equals(permission, StringComparison.OrdinalIgnoreCase));

    /// <summary>Any permission at all is an admin permission: players are given none.</summary>
    public bool HasAnyAdminAccess() => IsSuperAdmin || Permissions.Count > 0;

    /// <summary>Returns true when the server answered auth/me for this token and the state was loaded.</summary>
    public async Task<bool> RefreshAsync(string baseUrl, string? token, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(token)) return false;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, baseUrl.TrimEnd('/') + "/auth/me");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.Trim());
            using var resp = await Http.SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode) return false;
            var me = await resp.Content.ReadFromJsonAsync<CurrentUserResponse>(ct);
            if (me == null) return false;

            Permissions = (me.Permissions ?? new List<string>()).ToArray();
            IsSuperAdmin = string.Equals(me.Role, "SuperAdmin", StringComparison.OrdinalIgnoreCase);
            IsLoaded = true;
            AppLogger.Info($"Permissions loaded: role={me.Role}, count={Permissions.Count}", "RBAC");
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            AppLogger.Warning($"Permissions refresh from {baseUrl} failed: {ex.Message}", "RBAC");
            return false;
        }
    }

    /// <summary>Forgets the loaded state (logout).</summary>
    public void Clear()
    {
        IsLoaded = false;
        IsSuperAdmin = false;
        Permissions = Array.Empty<string>();
    }
}
