/*
 * Checks the static game registries, the saved player data of both games, the star and tier labels
 * of a character, and the sound settings. The Shahnameh unlock test also drives
 * SubscriptionManager against a fake server, because the Premium tier comes from the server's
 * answer. The data tests write under FakeBackend.DataHome, in the same GalmeLin/Data folder the
 * app reads from.
 */
using GalmeLin.APP.PahlevananDefense.Models;
using GalmeLin.APP.Services;
using GalmeLin.APP.Shahnameh.Models;
using Xunit;

namespace GalmeLin.APP.Tests;

public class GameModelsTests
{
    /// <summary>
    /// The load and save calls used here read and write the same folder, so files placed here are
    /// what they load.
    /// </summary>
    private static readonly string DataFolder = Path.Combine(FakeBackend.DataHome, "GalmeLin", "Data");

    [Fact]
    public void Registries_fall_back_hold_every_hero_once_and_leave_only_Arash_free()
    {
        var heroes = ShahnamehCharacterRegistry.AllOrdered().ToList();
        // Comparing the sorted types with every enum value proves each hero appears exactly once
        // and none is missing.
        Assert.Equal(Enum.GetValues<ShahnamehCharacter>(), heroes.Select(h => h.Type).Order());
        Assert.Equal(ShahnamehCharacter.Arash, Assert.Single(heroes, h => h.Tier == CharacterTier.Free).Type);
        // The list must already come out sorted by tier and then by wins needed; if it did,
        // reordering it leaves it unchanged.
        Assert.Equal(heroes.OrderBy(h => h.Tier).ThenBy(h => h.UnlockWins).Select(h => h.Type), heroes.Select(h => h.Type));
        Assert.All(heroes, h =>
        {
            // The cast goes through int, so every ShahnamehCharacter value must share its number
            // with the matching PahlevanHeroId for the names and emoji to line up.
            var pahlevan = PahlevanHeroRegistry.Get((PahlevanHeroId)(int)h.Type);
            Assert.Equal((pahlevan.NameFa, pahlevan.Emoji, pahlevan.AbilityNameFa), (h.NameFa, h.Emoji, h.AbilityNameFa));
            Assert.InRange(h.ProjectileSpeed, 0.1, 1.8);
            Assert.InRange(h.DamageMultiplier, 0.1, 2.5);
            // A hero that fires more than one shot must also have a spread angle above zero.
            Assert.True(h.ShotsPerAction == 1 || h.SpreadDegrees > 0);
        });
        // An unknown value such as 99 falls back to Arash instead of throwing; the hero, stage and
        // arena registries below follow the same rule.
        Assert.Equal(ShahnamehCharacter.Arash, ShahnamehCharacterRegistry.Get((ShahnamehCharacter)99).Type);

        Assert.Equal(14, PahlevanHeroRegistry.All.Length);
        Assert.Equal(PahlevanHeroId.Arash, Assert.Single(PahlevanHeroRegistry.All, h => h.UnlockCost == 0).Id);
        Assert.Equal(PahlevanHeroId.Arash, PahlevanHeroRegistry.Get((PahlevanHeroId)99).Id);
        // Asking for GreenDiv returns an entry whose Type is DivFoot, so the lookup maps that
        // value onto another enemy.
        Assert.Equal(PahlevanEnemyType.DivFoot, PahlevanEnemyRegistry.Get(PahlevanEnemyType.GreenDiv).Type);
        Assert.Equal(PahlevanStageId.Damavand, PahlevanStageRegistry.Get((PahlevanStageId)9).Id);
        Assert.Equal(ArenaType.Damavand, ShahnamehArenaRegistry.Get((ArenaType)9).Type);
        Assert.Equal(20, ShahnamehAchievementRegistry.All.Length);
        // An unknown achievement returns an entry named "?" rather than null.
        Assert.Equal("?", ShahnamehAchievementRegistry.Get((ShahnamehAchievement)99).NameFa);
    }

    [Fact]
    public void Pahlevan_player_data_loads_defaults_for_a_missing_or_corrupt_file_and_saves_heroes()
    {
        var file = Path.Combine(DataFolder, "pahlevanan_profile.json");
        Directory.CreateDirectory(DataFolder);
        File.Delete(file);
        // A missing file and an unparsable one both load the defaults, which start at 100 gold.
        Assert.Equal(100, PahlevanPlayerData.Load().Gold);
        File.WriteAllText(file, "{ broken");
        Assert.Equal(100, PahlevanPlayerData.Load().Gold);

        var data = new PahlevanPlayerData { Gold = 777 };
        Assert.True(data.GetHero(PahlevanHeroId.Arash).Unlocked);
        Assert.False(data.GetHero(PahlevanHeroId.Rostam).Unlocked);
        // After GetHero for Rostam, the save holds two entries (Arash and Rostam), so asking for a
        // hero adds a progress entry that is then saved.
        data.GetHero(PahlevanHeroId.Rostam).Level = 3;
        data.Save();

        var loaded = PahlevanPlayerData.Load();
        Assert.Equal((777, 2, 3), (loaded.Gold, loaded.Heroes.Count, loaded.GetHero(PahlevanHeroId.Rostam).Level));
        // A second Rostam entry is added by hand; GetHero still returns level 3, the entry already
        // in the list.
        loaded.Heroes.Add(new PahlevanHeroProgress { HeroId = PahlevanHeroId.Rostam, Level = 9 });
        Assert.Equal(3, loaded.GetHero(PahlevanHeroId.Rostam).Level);
    }

    [Fact]
    public async Task Shahnameh_profile_unlocks_by_tier_with_Premium_from_the_server()
    {
        var tier = "Premium";
        // The lambda captures the local tier, so changing it later changes what the next
        // subscription request gets back.
        using var backend = new FakeBackend(r => r.PathAndQuery == "/users/subscription"
            ? (200, new { success = true, tier, status = "Active" })
            : (404, null));
        // SubscriptionManager is static, so this setup also affects any other test that reads its
        // current state.
        SubscriptionManager.Initialize(() => "tok-1", null);
        var profile = new ShahnamehPlayerProfile();

        Assert.True(profile.IsUnlocked(ShahnamehCharacter.Arash));
        Assert.False(profile.IsUnlocked(ShahnamehCharacter.Rostam));
        // Setting TotalWins to exactly the hero's UnlockWins unlocks it, so the rule is at least
        // that many wins; Siavash still needs more.
        profile.TotalWins = ShahnamehCharacterRegistry.Get(ShahnamehCharacter.Rostam).UnlockWins;
        Assert.True(profile.IsUnlocked(ShahnamehCharacter.Rostam));
        Assert.False(profile.IsUnlocked(ShahnamehCharacter.Siavash));

        // Only after a forced refresh does the Premium answer take effect; it unlocks Zal but not
        // Zahhak.
        await SubscriptionManager.RefreshAsync(true);
        Assert.True(profile.IsUnlocked(ShahnamehCharacter.Zal));
        Assert.False(profile.IsUnlocked(ShahnamehCharacter.Zahhak));
        tier = "Free";
        // Going back to Free locks Zal again, so Premium access follows the latest server answer
        // and is not kept.
        await SubscriptionManager.RefreshAsync(true);
        Assert.False(profile.IsUnlocked(ShahnamehCharacter.Zal));
    }

    [Fact]
    public void Shahnameh_profile_saves_and_reloads_and_a_bad_file_gives_a_fresh_one()
    {
        var file = Path.Combine(DataFolder, "shahnameh_profile.json");
        new ShahnamehPlayerProfile { SelectedCharacter = ShahnamehCharacter.Rostam, ArenaPreference = ArenaType.ZahhakCastle, TotalWins = 4, TotalGames = 6, HighScore = 900 }.Save();
        // Enums are written as numbers, and the space after the colon shows the JSON is written
        // indented.
        Assert.Contains("\"ArenaPreference\": 3", File.ReadAllText(file));
        var loaded = ShahnamehPlayerProfile.Load();
        Assert.Equal((ShahnamehCharacter.Rostam, ArenaType.ZahhakCastle, 4, 6, 900),
            (loaded.SelectedCharacter, loaded.ArenaPreference, loaded.TotalWins, loaded.TotalGames, loaded.HighScore));

        // A file holding JSON null and an unparsable file both give a fresh profile, not a null
        // result or an exception.
        File.WriteAllText(file, "null");
        Assert.Equal(0, ShahnamehPlayerProfile.Load().TotalWins);
        File.WriteAllText(file, "{ broken");
        Assert.Equal(ShahnamehCharacter.Arash, ShahnamehPlayerProfile.Load().SelectedCharacter);
    }

    [Fact]
    public void Character_config_shows_stars_and_tier_labels()
    {
        // Damage 9 is capped at five stars, while the untouched speed shows the default of three.
        Assert.Equal(("●●●○○", "●●●●●"), (new ShahnamehCharacterConfig { DamageMultiplier = 9 }.SpeedStars, new ShahnamehCharacterConfig { DamageMultiplier = 9 }.DamageStars));
        // Speed 0.9 gives two stars, and a negative damage still shows one star, so the bar never
        // drops below one.
        Assert.Equal(("●●○○○", "●○○○○"), (new ShahnamehCharacterConfig { ProjectileSpeed = 0.9 }.SpeedStars, new ShahnamehCharacterConfig { DamageMultiplier = -1 }.DamageStars));
        // The unlock label includes UnlockWins (7 here), and an undefined tier shows "?".
        Assert.Equal(new[] { "🟢 رایگان", "🔓 بعد از 7 برد", "👑 Premium", "🎉 رویداد", "?" },
            new[] { CharacterTier.Free, CharacterTier.Unlock, CharacterTier.Premium, CharacterTier.Event, (CharacterTier)9 }
                .Select(t => new ShahnamehCharacterConfig { Tier = t, UnlockWins = 7 }.TierLabel));
    }

    [Fact]
    public void Sound_volume_is_read_clamped_cycles_through_mute_and_is_saved()
    {
        var file = Path.Combine(DataFolder, "sound_settings.json");
        Directory.CreateDirectory(DataFolder);
        // Index 7 is past the last level, so the service reads it as the loudest level, labelled
        // 100%.
        File.WriteAllText(file, "{ \"IsMuted\": false, \"VolumeLevelIndex\": 7 }");
        GameSoundService.Initialize();
        Assert.Equal(("🔊 100%", false), (GameSoundService.CurrentLabel, GameSoundService.IsMuted));

        // From the loudest level, the next step is mute, which sets Volume to 0 and saves IsMuted.
        GameSoundService.CycleVolume();
        Assert.Equal(("🔇 0%", true, 0.0), (GameSoundService.CurrentLabel, GameSoundService.IsMuted, GameSoundService.Volume));
        Assert.Contains("\"IsMuted\": true", File.ReadAllText(file));

        // After mute the cycle goes on at index 1 (volume 0.25), not index 0, and that index is
        // saved.
        GameSoundService.CycleVolume();
        Assert.Equal((1, false, 0.25), (GameSoundService.VolumeLevelIndex, GameSoundService.IsMuted, GameSoundService.Volume));
        Assert.Contains("\"VolumeLevelIndex\": 1", File.ReadAllText(file));
        // The service is static, so it is shut down to keep its state from leaking into other
        // tests.
        GameSoundService.Shutdown();
    }
}
