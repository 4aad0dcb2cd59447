using System.IO;
using System.Text.Json;
using GalmeLin.APP.Helpers;

namespace GalmeLin.APP.Services;

/// <summary>
/// The per-game profile database, game_profiles.json in the local data folder (a JSON array or
/// object with one entry a profile), preloaded when the service is created.
/// </summary>
public sealed class GameProfileService
{
    public GameProfileService()
    {
        ProfilesPath = Path.Combine(PathHelper.DataDirectory, "game_profiles.json");
        try
        {
            if (File.Exists(ProfilesPath))
            {
                using var document = JsonDocument.Parse(File.ReadAllText(ProfilesPath));
                var root = document.RootElement;
                ProfileCount = root.ValueKind switch
                {
                    JsonValueKind.Array => root.GetArrayLength(),
                    JsonValueKind.Object => root.EnumerateObject().Count(),
                    _ => 0,
                };
            }
        }
        catch (Exception ex)
        {
            AppLogger.Warning($"Game profiles could not be read. Path='{ProfilesPath}' Error='{ex.Message}'", "GAME");
        }
    }

    public int ProfileCount { get; }

    public string ProfilesPath { get; }

    /// <summary>This build starts no PowerShell helper for a profile, so there is nothing to stop.</summary>
    public static void KillAllActivePowerShellHelpers()
    {
    }
}
