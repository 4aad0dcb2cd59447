using GalmeLin.APP.PahlevananDefense.Models;

namespace GalmeLin.APP.Shahnameh.Models;

/// <summary>
/// The 14 heroes of the Shahnameh game. Names, emoji and abilities come from PahlevanHeroRegistry,
/// which holds the same roster in the same order; the combat stats stay within the five-star
/// maxima of ShahnamehCharacterConfig (speed 1.8, damage 2.5).
/// </summary>
public static class ShahnamehCharacterRegistry
{
    /// <summary>
    /// Builds a new instance on every call; unknown values fall back to Arash.
    /// </summary>
    public static ShahnamehCharacterConfig Get(ShahnamehCharacter c) => c switch
    {
        //                                weapon, quote, speed, damage, shots, spread, pierce, cooldown ms, tier, wins
        ShahnamehCharacter.Arash => Make(c, "کمان", "جانم را در این تیر می‌گذارم.", 1.6, 1.0, 1, 0, 1, 400, CharacterTier.Free),
        ShahnamehCharacter.Rostam => Make(c, "گرز", "تا رستم هست، ایران پابرجاست.", 1.0, 2.0, 1, 0, 0, 650, CharacterTier.Unlock, 1),
        ShahnamehCharacter.Kiumars => Make(c, "سنگ", "آتش از دل سنگ برمی‌خیزد.", 0.9, 1.5, 1, 0, 0, 550, CharacterTier.Unlock, 2),
        ShahnamehCharacter.Kaveh => Make(c, "پتک آهنگری", "درفش ما پرچم مردم است.", 1.0, 1.8, 1, 0, 0, 600, CharacterTier.Unlock, 3),
        ShahnamehCharacter.Gordafarid => Make(c, "شمشیر و کمان", "دژ سپید را به دشمن نمی‌سپارم.", 1.4, 1.0, 2, 10, 0, 450, CharacterTier.Unlock, 5),
        ShahnamehCharacter.Esfandiar => Make(c, "نیزه", "تن من رویین است.", 1.2, 1.5, 1, 0, 1, 550, CharacterTier.Unlock, 8),
        ShahnamehCharacter.Bahram => Make(c, "کمان شکار", "هیچ شکاری از تیرم نمی‌گریزد.", 1.8, 1.25, 1, 0, 2, 450, CharacterTier.Unlock, 12),
        ShahnamehCharacter.Fereydoun => Make(c, "گرز گاوسر", "ضحاک را به بند می‌کشم.", 1.0, 2.5, 1, 0, 0, 700, CharacterTier.Unlock, 16),
        ShahnamehCharacter.Sohrab => Make(c, "نیزه", "نام پدر را بلند خواهم کرد.", 1.5, 1.5, 1, 0, 0, 500, CharacterTier.Unlock, 20),
        ShahnamehCharacter.Siavash => Make(c, "آتش", "از آتش پاک بیرون می‌آیم.", 1.3, 1.2, 3, 20, 0, 550, CharacterTier.Unlock, 25),
        ShahnamehCharacter.Zal => Make(c, "کمان", "سیمرغ پشتیبان من است.", 1.4, 1.2, 2, 8, 1, 450, CharacterTier.Premium),
        ShahnamehCharacter.Jamshid => Make(c, "جام جهان‌نما", "جهان در جام من پیداست.", 1.2, 1.5, 3, 24, 0, 600, CharacterTier.Premium),
        ShahnamehCharacter.Simorgh => Make(c, "پَر", "بر فراز البرز نگهبانم.", 1.7, 1.0, 3, 30, 0, 450, CharacterTier.Premium),
        ShahnamehCharacter.Zahhak => Make(c, "مارهای شانه", "ماران من سیر نمی‌شوند.", 1.1, 2.0, 2, 16, 0, 600, CharacterTier.Event),
        _ => Get(ShahnamehCharacter.Arash)
    };

    /// <summary>
    /// Every hero once, by tier and then by the wins it needs.
    /// </summary>
    public static IEnumerable<ShahnamehCharacterConfig> AllOrdered() =>
        Enum.GetValues<ShahnamehCharacter>().Select(Get).OrderBy(c => c.Tier).ThenBy(c => c.UnlockWins);

    private static ShahnamehCharacterConfig Make(ShahnamehCharacter type, string weaponFa, string quoteFa, double speed,
        double damage, int shots, double spread, int pierce, int cooldownMs, CharacterTier tier, int unlockWins = 0)
    {
        var hero = PahlevanHeroRegistry.Get((PahlevanHeroId)type);
        return new ShahnamehCharacterConfig
        {
            Type = type,
            NameFa = hero.NameFa,
            NameEn = type.ToString(),
            QuoteFa = quoteFa,
            WeaponFa = weaponFa,
            Emoji = hero.Emoji,
            ProjectileSpeed = speed,
            DamageMultiplier = damage,
            ShotsPerAction = shots,
            SpreadDegrees = spread,
            PierceCount = pierce,
            CooldownMs = cooldownMs,
            AbilityNameFa = hero.AbilityNameFa,
            AbilityEmoji = hero.AbilityEmoji,
            Tier = tier,
            UnlockWins = unlockWins
        };
    }
}
