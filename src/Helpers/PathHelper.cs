/*
 * Cleans up user-entered paths and converts them to and from the form kept in games.json.
 * Normalize strips quotes and whitespace, expands environment variables and resolves a relative
 * path against the program folder, not the current directory. ToStoredPath shortens results inside
 * that folder and GetAbsoluteStoredPath reverses it.
 */
using System.IO;

namespace GalmeLin.APP.Helpers;

/// <summary>
/// The local data folder (%LOCALAPPDATA%\GalmeLin\Data) and the portable paths stored in games.json:
/// a path under the program folder is stored relative to it, any other path stays absolute.
/// </summary>
public static class PathHelper
{
    /// <summary>
    /// Computed on every read, not cached.
    /// </summary>
    public static string DataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "GalmeLin",
        "Data");

    public static string GamesFilePathValue => Path.Combine(DataDirectory, "games.json");

    /// <summary>
    /// CreateDirectory also creates missing parent folders and does nothing if the folder exists.
    /// </summary>
    public static void EnsureDataDirectory() => Directory.CreateDirectory(DataDirectory);

    public static string Normalize(string? path)
    {
        // Outer whitespace, then surrounding quotes, then whitespace inside the quotes are
        // removed. Example: a value of space, quote, C:\x.exe, quote, space becomes C:\x.exe.
        var value = (path ?? string.Empty).Trim().Trim('"').Trim();
        if (value.Length == 0)
        {
            return string.Empty;
        }

        // Example: Games\x.exe becomes <program folder>\Games\x.exe. A rooted value is only
        // normalised.
        return Path.GetFullPath(Environment.ExpandEnvironmentVariables(value), AppContext.BaseDirectory);
    }

    public static string NormalizeOptional(string? path)
        => string.IsNullOrWhiteSpace(path) ? string.Empty : Normalize(path);

    public static string NormalizeWorkingDirectory(string? workingDirectory, string? executablePath)
    {
        if (!string.IsNullOrWhiteSpace(workingDirectory))
        {
            return Normalize(workingDirectory);
        }

        var exe = NormalizeOptional(executablePath);
        // With no working directory, the executable's folder is used. Example: C:\Games\x.exe
        // gives C:\Games; with no executable either, the result is empty.
        return exe.Length == 0 ? string.Empty : Path.GetDirectoryName(exe) ?? string.Empty;
    }

    public static string ToStoredPath(string? path)
    {
        var full = NormalizeOptional(path);
        if (full.Length == 0)
        {
            return string.Empty;
        }

        var baseDirectory = Path.GetFullPath(AppContext.BaseDirectory);
        var relative = Path.GetRelativePath(baseDirectory, full);

        // GetRelativePath returns a path starting with .. for a target outside the program folder,
        // or the full path for one on another drive, and both keep the absolute form. Example:
        // <program folder>\Games\x.exe is stored as Games\x.exe.
        return relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative)
            ? full
            : relative;
    }

    public static string GetAbsoluteStoredPath(string? storedPath)
    {
        var value = (storedPath ?? string.Empty).Trim().Trim('"').Trim();
        if (value.Length == 0)
        {
            return string.Empty;
        }

        // Variables are expanded before the rooted check, so a stored value starting with a
        // variable that expands to a rooted path is treated as absolute.
        value = Environment.ExpandEnvironmentVariables(value);
        return Path.IsPathRooted(value)
            ? Path.GetFullPath(value)
            : Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, value));
    }
}
