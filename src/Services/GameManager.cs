using System.IO;
using System.Text;
using System.Text.Json;
using GalmeLin.APP.Helpers;
using GalmeLin.APP.Models;

namespace GalmeLin.APP.Services;

/// <summary>
/// Central game catalog manager.
///
/// Responsibilities:
/// - Read/write games.json
/// - Validate game definitions
/// - Validate executable folders
/// - Normalize portable paths
/// - Resolve runtime absolute paths
/// - Resolve game icon paths
/// </summary>
public class GameManager
{
    // ========================================================
    // Fields
    // ========================================================

    private readonly string _gamesFile;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    // ========================================================
    // Constructor
    // ========================================================

    public GameManager()
    {
        _gamesFile = PathHelper.GamesFilePathValue;
    }

    // ========================================================
    // Public API
    // ========================================================

    public List<GameInfo> GetGames()
    {
        try
        {
            PathHelper.EnsureDataDirectory();

            if (!File.Exists(_gamesFile))
            {
                CreateEmptyGamesFile();
                return new List<GameInfo>();
            }

            var json = File.ReadAllText(_gamesFile, Encoding.UTF8);

            if (string.IsNullOrWhiteSpace(json))
            {
                return new List<GameInfo>();
            }

            var games = JsonSerializer.Deserialize<List<GameInfo>>(
                json,
                JsonOptions);

            if (games == null || games.Count == 0)
            {
                return new List<GameInfo>();
            }

            var validGames = new List<GameInfo>();

            foreach (var game in games)
            {
                if (game == null)
                {
                    continue;
                }

                ApplyDefaults(game);

                game.Id = GalmeLin.APP.Helpers.TextHelper.Clean(game.Id);
                game.Name = GalmeLin.APP.Helpers.TextHelper.Clean(game.Name);
                game.Description = GalmeLin.APP.Helpers.TextHelper.Clean(game.Description);

                game.ExecutablePath =
                    PathHelper.Normalize(game.ExecutablePath);

                game.WorkingDirectory =
                    PathHelper.NormalizeWorkingDirectory(
                        game.WorkingDirectory,
                        game.ExecutablePath);

                game.IconPath =
                    PathHelper.NormalizeOptional(game.IconPath);

                if (!IsValidGameDefinition(game))
                {
                    AppLogger.Warning(
                        $"Invalid game definition skipped. " +
                        $"Id='{game.Id}', " +
                        $"Name='{game.Name}', " +
                        $"Executable='{game.ExecutablePath}'",
                        "GAME");

                    continue;
                }

                validGames.Add(game);
            }

            return validGames;
        }
        catch (JsonException ex)
        {
            AppLogger.Error(
                $"Invalid games.json: {ex}",
                "GAME");

            return new List<GameInfo>();
        }
        catch (Exception ex)
        {
            AppLogger.Error(
                $"GetGames failed: {ex}",
                "GAME");

            return new List<GameInfo>();
        }
    }

    public bool SaveGame(
        GameInfo game,
        out string error)
    {
        error = string.Empty;

        try
        {
            PathHelper.EnsureDataDirectory();

            if (game == null)
            {
                error = "اطلاعات بازی نامعتبر است.";
                return false;
            }

            ApplyDefaults(game);

            game.Id = GalmeLin.APP.Helpers.TextHelper.Clean(game.Id);
            game.Name = GalmeLin.APP.Helpers.TextHelper.Clean(game.Name);
            game.Description = GalmeLin.APP.Helpers.TextHelper.Clean(game.Description);

            game.ExecutablePath =
                PathHelper.Normalize(game.ExecutablePath);

            game.Arguments =
                game.Arguments?.Trim() ?? string.Empty;

            game.WorkingDirectory =
                PathHelper.NormalizeWorkingDirectory(
                    game.WorkingDirectory,
                    game.ExecutablePath);

            game.IconPath =
                PathHelper.NormalizeOptional(game.IconPath);

            if (string.IsNullOrWhiteSpace(game.Id))
            {
                error = "شناسه بازی وارد نشده است.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(game.Name))
            {
                error = "نام بازی وارد نشده است.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(game.ExecutablePath))
            {
                error = "مسیر فایل اجرایی بازی وارد نشده است.";
                return false;
            }

            if (!File.Exists(game.ExecutablePath))
            {
                error =
                    "فایل بازی پیدا نشد:" +
                    Environment.NewLine +
                    Environment.NewLine +
                    game.ExecutablePath;

                return false;
            }

            if (!string.IsNullOrWhiteSpace(game.WorkingDirectory) &&
                !Directory.Exists(game.WorkingDirectory))
            {
                error =
                    "پوشه اجرای بازی پیدا نشد:" +
                    Environment.NewLine +
                    Environment.NewLine +
                    game.WorkingDirectory;

                return false;
            }

            if (!string.IsNullOrWhiteSpace(game.IconPath) &&
                !File.Exists(game.IconPath))
            {
                AppLogger.Warning(
                    "Icon file not found. Continuing without icon. " +
                    $"Path='{game.IconPath}'",
                    "GAME");

                game.IconPath = string.Empty;
            }

            if (!IsSupportedProtocol(game.VpnProtocol))
            {
                error =
                    $"پروتکل VPN '{game.VpnProtocol}' پشتیبانی نمی\u200Cشود.";

                return false;
            }

            game.ExecutablePath =
                PathHelper.ToStoredPath(game.ExecutablePath);

            game.WorkingDirectory =
                PathHelper.ToStoredPath(game.WorkingDirectory);

            game.IconPath =
                PathHelper.ToStoredPath(game.IconPath);

            var games = ReadAllGames();

            var index = games.FindIndex(x =>
                x != null &&
                string.Equals(
                    x.Id,
                    game.Id,
                    StringComparison.OrdinalIgnoreCase));

            if (index >= 0)
            {
                games[index] = game;
            }
            else
            {
                games.Add(game);
            }

            WriteGamesFile(games);

            return true;
        }
        catch (Exception ex)
        {
            AppLogger.Error(
                $"SaveGame failed: {ex}",
                "GAME");

            error = ex.Message;

            return false;
        }
    }

    public bool DeleteGame(
        string gameId,
        out string error)
    {
        error = string.Empty;

        try
        {
            PathHelper.EnsureDataDirectory();

            var cleanedGameId =
                GalmeLin.APP.Helpers.TextHelper.Clean(gameId);

            if (string.IsNullOrWhiteSpace(cleanedGameId))
            {
                error = "شناسه بازی مشخص نشده است.";
                return false;
            }

            var games = ReadAllGames();

            var index = games.FindIndex(x =>
                x != null &&
                string.Equals(
                    x.Id,
                    cleanedGameId,
                    StringComparison.OrdinalIgnoreCase));

            if (index < 0)
            {
                error = "بازی موردنظر پیدا نشد.";
                return false;
            }

            games.RemoveAt(index);

            WriteGamesFile(games);

            return true;
        }
        catch (Exception ex)
        {
            AppLogger.Error(
                $"DeleteGame failed: {ex}",
                "GAME");

            error = ex.Message;
            return false;
        }
    }

    public bool GameExecutableExists(GameInfo game)
    {
        if (game == null)
        {
            return false;
        }

        var path = ResolveExecutablePath(game);

        return !string.IsNullOrWhiteSpace(path) &&
               File.Exists(path);
    }

    public string ResolveExecutablePath(GameInfo game)
    {
        if (game == null)
        {
            return string.Empty;
        }

        return PathHelper.GetAbsoluteStoredPath(
            game.ExecutablePath);
    }

    public string ResolveWorkingDirectory(GameInfo game)
    {
        if (game == null)
        {
            return string.Empty;
        }

        var exePath = ResolveExecutablePath(game);

        return PathHelper.NormalizeWorkingDirectory(
            game.WorkingDirectory,
            exePath);
    }

    public string ResolveIconPath(GameInfo game)
    {
        if (game == null)
        {
            return string.Empty;
        }

        return PathHelper.GetAbsoluteStoredPath(
            game.IconPath);
    }

    public string GetGamesFilePath()
    {
        return _gamesFile;
    }

    // ========================================================
    // Private Helpers
    // ========================================================

    private List<GameInfo> ReadAllGames()
    {
        try
        {
            if (!File.Exists(_gamesFile))
            {
                return new List<GameInfo>();
            }

            var json = File.ReadAllText(
                _gamesFile,
                Encoding.UTF8);

            if (string.IsNullOrWhiteSpace(json))
            {
                return new List<GameInfo>();
            }

            return JsonSerializer.Deserialize<List<GameInfo>>(
                       json,
                       JsonOptions)
                   ?? new List<GameInfo>();
        }
        catch (JsonException ex)
        {
            AppLogger.Error(
                $"ReadAllGames JSON error: {ex}",
                "GAME");

            throw;
        }
        catch (Exception ex)
        {
            AppLogger.Error(
                $"ReadAllGames failed: {ex}",
                "GAME");

            throw;
        }
    }

    private void WriteGamesFile(List<GameInfo> games)
    {
        var json = JsonSerializer.Serialize(
            games,
            JsonOptions);

        var tempFile =
            _gamesFile + ".tmp";

        File.WriteAllText(
            tempFile,
            json,
            new UTF8Encoding(false));

        if (File.Exists(_gamesFile))
        {
            File.Replace(
                tempFile,
                _gamesFile,
                null);
        }
        else
        {
            File.Move(
                tempFile,
                _gamesFile);
        }
    }

    private static bool IsValidGameDefinition(GameInfo game)
    {
        return !string.IsNullOrWhiteSpace(game.Id)
               && !string.IsNullOrWhiteSpace(game.Name)
               && !string.IsNullOrWhiteSpace(game.ExecutablePath);
    }

    private static void ApplyDefaults(GameInfo game)
    {
        if (string.IsNullOrWhiteSpace(game.Description))
        {
            game.Description = "بازی نصب شده در کافه\u200Cبازی";
        }

        if (string.IsNullOrWhiteSpace(game.VpnConnectionName))
        {
            game.VpnConnectionName = "GalmeLin-OpenVPN";
        }

        if (string.IsNullOrWhiteSpace(game.VpnServerAddress))
        {
            game.VpnServerAddress = "203.0.113.10";
        }

        if (string.IsNullOrWhiteSpace(game.VpnProtocol))
        {
            game.VpnProtocol = "OpenVPN";
        }
    }

    private static bool IsSupportedProtocol(string protocol)
    {
        if (string.IsNullOrWhiteSpace(protocol))
        {
            return false;
        }

        if (protocol.Equals(
                "OpenVPN",
                StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return protocol.Equals("PPTP", StringComparison.OrdinalIgnoreCase)
               || protocol.Equals("L2TP", StringComparison.OrdinalIgnoreCase)
               || protocol.Equals("SSTP", StringComparison.OrdinalIgnoreCase)
               || protocol.Equals("IKEv2", StringComparison.OrdinalIgnoreCase);
    }

    private void CreateEmptyGamesFile()
    {
        File.WriteAllText(
            _gamesFile,
            "[]",
            new UTF8Encoding(false));
    }
}
