/*
 * Covers the saved games list kept by GameManager: saving, reloading, editing, deleting, path
 * handling and input checks. The constructor deletes the games file and writes an empty
 * executable, so each test starts with no games and an existing target. GameManager reads and
 * writes one shared file, so a test that saves must not expect entries left behind by another.
 */
using System.Text.Json;
using GalmeLin.APP.Models;
using GalmeLin.APP.Services;
using Xunit;

namespace GalmeLin.APP.Tests;

public class GameManagerTests
{
    private readonly GameManager _games;
    /// <summary>
    /// The file only has to exist, because SaveGame refuses an executable path that is not on disk.
    /// </summary>
    private readonly string _exe = Path.Combine(FakeBackend.DataHome, "Games", "shahnameh.exe");

    public GameManagerTests()
    {
        _games = new GameManager();
        GalmeLin.APP.Helpers.PathHelper.EnsureDataDirectory();
        // Deleting the games file here is what lets the last test assert that a refused save never
        // creates it.
        File.Delete(_games.GetGamesFilePath());
        Directory.CreateDirectory(Path.GetDirectoryName(_exe)!);
        File.WriteAllText(_exe, "");
    }

    [Fact]
    public void A_game_is_saved_reloaded_edited_by_id_and_deleted()
    {
        // The name is padded with spaces and the path wrapped in quotes, so a pass shows that both
        // are cleaned before storing.
        Assert.True(_games.SaveGame(new GameInfo { Id = "shahnameh", Name = " Shahnameh ", ExecutablePath = $"\"{_exe}\"" }, out var error), error);

        // A fresh GameManager reads the file from disk, which proves the entry was persisted and
        // not only held in memory.
        var saved = Assert.Single(new GameManager().GetGames());
        // Beyond the trimmed name and unquoted path, this checks two defaults: the working
        // directory becomes the executable's folder, and the VPN connection name is filled in.
        Assert.Equal(("Shahnameh", _exe, Path.GetDirectoryName(_exe), "GalmeLin-OpenVPN"),
            (saved.Name, saved.ExecutablePath, saved.WorkingDirectory, saved.VpnConnectionName));

        // Changing only the case of the Id still replaces the one entry instead of adding a
        // second, so ids match without regard to case.
        saved.Id = "SHAHNAMEH";
        saved.Name = "Shahnameh 2";
        Assert.True(_games.SaveGame(saved, out error), error);
        Assert.Equal("Shahnameh 2", Assert.Single(_games.GetGames()).Name);

        // Delete finds the game even with surrounding spaces and different case; a second delete
        // of the same id then fails with the not-found message.
        Assert.True(_games.DeleteGame(" shahnameh ", out error), error);
        Assert.Empty(_games.GetGames());
        Assert.False(_games.DeleteGame("shahnameh", out error));
        Assert.Equal("بازی موردنظر پیدا نشد.", error);
    }

    [Fact]
    public void A_game_in_the_program_folder_is_stored_relative_and_found_from_any_working_directory()
    {
        // The executable is placed under the program's own folder, which is where the relative
        // storage rule applies.
        var exe = Path.Combine(AppContext.BaseDirectory, "Games", "rostam.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
        File.WriteAllText(exe, "");
        var workingDirectory = Directory.GetCurrentDirectory();
        try
        {
            Assert.True(_games.SaveGame(new GameInfo { Id = "rostam", Name = "Rostam", ExecutablePath = exe }, out var error), error);
            // The stored text must not contain the base directory, so the path is written relative
            // to it.
            Assert.DoesNotContain(AppContext.BaseDirectory, File.ReadAllText(_games.GetGamesFilePath()));

            // The current directory is moved away so that a resolution against it would point
            // elsewhere; the result still matches, so ResolveExecutablePath joins the relative
            // path to the base directory.
            Directory.SetCurrentDirectory(FakeBackend.DataHome);
            Assert.Equal(exe, _games.ResolveExecutablePath(Assert.Single(_games.GetGames())));
        }
        finally
        {
            // The current directory is process-wide, so it is restored even when an assertion
            // throws, or later tests would resolve paths from the wrong place.
            Directory.SetCurrentDirectory(workingDirectory);
            File.Delete(exe);
        }
    }

    [Fact]
    public void A_missing_or_corrupt_games_file_reads_as_empty_is_not_overwritten_and_invalid_entries_are_skipped()
    {
        var file = _games.GetGamesFilePath();
        // With no file on disk, reading gives an empty list and writes an empty JSON array as the
        // new file.
        Assert.Empty(_games.GetGames());
        Assert.Equal("[]", File.ReadAllText(file));

        File.WriteAllText(file, "{ not json");
        Assert.Empty(_games.GetGames());
        // A file that cannot be parsed blocks saving, so a corrupt list is never replaced by one
        // holding only the new game.
        Assert.False(_games.SaveGame(new GameInfo { Id = "c", Name = "C", ExecutablePath = _exe }, out _));
        Assert.Equal("{ not json", File.ReadAllText(file));

        // Entry "a" has an empty name and is dropped on read, while the valid "b" survives, so one
        // bad entry does not hide the rest.
        File.WriteAllText(file, JsonSerializer.Serialize(new[]
        {
            new { Id = "a", Name = "", ExecutablePath = _exe },
            new { Id = "b", Name = "B", ExecutablePath = _exe }
        }));
        Assert.Equal("b", Assert.Single(_games.GetGames()).Id);
    }

    [Fact]
    public void A_blank_name_or_a_missing_exe_is_refused()
    {
        Assert.False(_games.SaveGame(new GameInfo { Id = "x", Name = " ", ExecutablePath = _exe }, out var error));
        Assert.Equal("نام بازی وارد نشده است.", error);

        var missing = Path.Combine(FakeBackend.DataHome, "missing.exe");
        Assert.False(_games.SaveGame(new GameInfo { Id = "x", Name = "X", ExecutablePath = missing }, out error));
        // The message puts a blank line between its text and the missing path.
        Assert.Equal("فایل بازی پیدا نشد:" + Environment.NewLine + Environment.NewLine + missing, error);
        // The constructor removed the file and both refused saves returned early, so nothing
        // created it again.
        Assert.False(File.Exists(_games.GetGamesFilePath()));
    }
}
