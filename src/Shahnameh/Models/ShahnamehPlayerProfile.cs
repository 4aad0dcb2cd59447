using System.IO;
using System.Text.Json;
using GalmeLin.APP.Helpers;
using GalmeLin.APP.Services;

namespace GalmeLin.APP.Shahnameh.Models;

/// <summary>
/// The saved Shahnameh profile, shahnameh_profile.json in the local data folder. Like
/// PahlevanPlayerData, fields missing from the file keep their initial values.
/// </summary>
public class ShahnamehPlayerProfile
{
    public ShahnamehCharacter SelectedCharacter { get; set; } = ShahnamehCharacter.Arash;
    public ArenaType ArenaPreference { get; set; } = ArenaType.Damavand;
    public int TotalWins { get; set; }
    public int TotalGames { get; set; }
    public int HighScore { get; set; }

    private static string FilePath => Path.Combine(PathHelper.DataDirectory, "shahnameh_profile.json");

    /// <summary>
    /// Free heroes are always open, Unlock heroes after UnlockWins wins, Premium heroes only while
    /// the server reports a Premium subscription. Event heroes stay locked: no event is running.
    /// </summary>
    public bool IsUnlocked(ShahnamehCharacter character)
    {
        var cfg = ShahnamehCharacterRegistry.Get(character);
        return cfg.Tier switch
        {
            CharacterTier.Free => true,
            CharacterTier.Unlock => TotalWins >= cfg.UnlockWins,
            CharacterTier.Premium => SubscriptionManager.Current.IsPremium,
            _ => false
        };
    }

    /// <summary>
    /// Never throws and never returns null: a missing or unreadable file gives a fresh profile.
    /// </summary>
    public static ShahnamehPlayerProfile Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return new ShahnamehPlayerProfile();
            return JsonSerializer.Deserialize<ShahnamehPlayerProfile>(File.ReadAllText(FilePath)) ?? new ShahnamehPlayerProfile();
        }
        catch (Exception ex)
        {
            AppLogger.Warning("Load Shahnameh profile failed: " + ex.Message, "GAME");
            return new ShahnamehPlayerProfile();
        }
    }

    public void Save()
    {
        try
        {
            PathHelper.EnsureDataDirectory();
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            AppLogger.Warning("Save Shahnameh profile failed: " + ex.Message, "GAME");
        }
    }
}
