/*
 * Holds one playable character's names, combat stats, special ability and unlock tier, and turns
 * the tier and two of the stats into short display strings.
 */
namespace GalmeLin.APP.Shahnameh.Models;

public class ShahnamehCharacterConfig
{
    public ShahnamehCharacter Type { get; init; }
    public string NameFa { get; init; } = "";
    public string NameEn { get; init; } = "";
    public string QuoteFa { get; init; } = "";
    public string WeaponFa { get; init; } = "";
    public string Emoji { get; init; } = "";

    // Combat stats
    public double ProjectileSpeed { get; init; } = 1.0;        // سرعت تیر
    public double ProjectileRadius { get; init; } = 6;         // اندازه تیر
    public double DamageMultiplier { get; init; } = 1.0;       // ضریب ضربه
    public int ShotsPerAction { get; init; } = 1;              // تعداد تیر در هر شلیک
    public double SpreadDegrees { get; init; } = 0;            // زاویه پخش
    public int PierceCount { get; init; } = 0;                 // تعداد دشمنانی که تیر از آن‌ها رد می‌شود
    public int CooldownMs { get; init; } = 500;                // فاصله تیراندازی

    // Special skill
    public string AbilityNameFa { get; init; } = "";
    public string AbilityEmoji { get; init; } = "⚡";
    public int AbilityCooldownMs { get; init; } = 6000;

    // Tier (unlock system)
    public CharacterTier Tier { get; init; } = CharacterTier.Free;
    public int UnlockWins { get; init; } = 0;

    /// <summary>
    /// Only the Unlock label shows UnlockWins; the other tiers ignore it, and a tier with no case
    /// here shows a question mark.
    /// </summary>
    public string TierLabel => Tier switch
    {
        CharacterTier.Free => "🟢 رایگان",
        CharacterTier.Unlock => $"🔓 بعد از {UnlockWins} برد",
        CharacterTier.Premium => "👑 Premium",
        CharacterTier.Event => "🎉 رویداد",
        _ => "?"
    };

    public string SpeedStars => MakeStars(ProjectileSpeed, 1.8);
    public string DamageStars => MakeStars(DamageMultiplier, 2.5);

    /// <summary>
    /// Scales value against max to a whole count of 1 to 5 filled dots and pads with empty ones:
    /// speed 1.0 gives 1.0 / 1.8 × 5 ≈ 2.78, which rounds to 3, so ●●●○○. Math.Round uses banker's
    /// rounding by default, so 0.9 / 1.8 × 5 = 2.5 gives 2; values above max clamp to 5 and values
    /// at or near zero clamp to 1.
    /// </summary>
    private static string MakeStars(double value, double max)
    {
        var norm = (int)Math.Round(value / max * 5);
        if (norm < 1) norm = 1;
        if (norm > 5) norm = 5;
        return new string('●', norm) + new string('○', 5 - norm);
    }
}
