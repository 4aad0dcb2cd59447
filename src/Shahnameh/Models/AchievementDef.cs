/*
 * Maps each achievement enum value to a display record of an emoji plus a Persian name and
 * description, and exposes a fixed list of those records for display. Get builds a fresh
 * AchievementDef on every call from a switch, so two calls for the same value give distinct
 * objects that compare unequal by reference. All is filled once, when the registry class is first
 * used, by calling Get for twenty listed values in a set order: wins, waves, boss kills, combos,
 * destroyed count, score, no-damage, collection and flawless victory.
 */
namespace GalmeLin.APP.Shahnameh.Models;

/// <summary>
/// Display data for one achievement; the properties are init-only, so a record cannot change once
/// built, and the text fields default to empty strings rather than null.
/// </summary>
public class AchievementDef
{
    /// <summary>
    /// Echoes the value the record was built for, so a caller holding only the record can still
    /// tell which achievement it describes.
    /// </summary>
    public ShahnamehAchievement Id { get; init; }
    public string Emoji { get; init; } = "";
    public string NameFa { get; init; } = "";
    public string DescFa { get; init; } = "";
}

public static class ShahnamehAchievementRegistry
{
    /// <summary>
    /// Returns a new record for any value; a value with no case here does not throw but yields a
    /// placeholder whose emoji, name and description are all a question mark, while still carrying
    /// the requested Id.
    /// </summary>
    public static AchievementDef Get(ShahnamehAchievement a) => a switch
    {
        ShahnamehAchievement.FirstWin => new AchievementDef { Id = a, Emoji = "🏆", NameFa = "اولین برد", DescFa = "اولین بار برنده شو" },
        ShahnamehAchievement.FiveWins => new AchievementDef { Id = a, Emoji = "🥉", NameFa = "۵ برد", DescFa = "۵ بار برنده شو" },
        ShahnamehAchievement.TwentyWins => new AchievementDef { Id = a, Emoji = "🥇", NameFa = "۲۰ برد", DescFa = "۲۰ بار برنده شو" },
        
        ShahnamehAchievement.Wave10 => new AchievementDef { Id = a, Emoji = "🌊", NameFa = "موج ۱۰", DescFa = "به موج ۱۰ برس" },
        ShahnamehAchievement.Wave15 => new AchievementDef { Id = a, Emoji = "🌊", NameFa = "موج ۱۵", DescFa = "به موج ۱۵ برس" },
        ShahnamehAchievement.Wave20 => new AchievementDef { Id = a, Emoji = "🌊", NameFa = "موج ۲۰", DescFa = "به موج ۲۰ برس" },
        
        ShahnamehAchievement.KilledWhiteDiv => new AchievementDef { Id = a, Emoji = "👹", NameFa = "کشتن دیو سپید", DescFa = "دیو سپید را نابود کن" },
        ShahnamehAchievement.KilledDragon => new AchievementDef { Id = a, Emoji = "🐉", NameFa = "کشتن اژدها", DescFa = "اژدها را نابود کن" },
        ShahnamehAchievement.KilledZahhak => new AchievementDef { Id = a, Emoji = "🐍", NameFa = "کشتن ضحاک", DescFa = "ضحاک را نابود کن" },
        ShahnamehAchievement.KilledAhriman => new AchievementDef { Id = a, Emoji = "😈", NameFa = "کشتن اهریمن", DescFa = "اهریمن را نابود کن" },
        
        ShahnamehAchievement.Combo3 => new AchievementDef { Id = a, Emoji = "🔥", NameFa = "Combo ×۳", DescFa = "به combo ×۳ برس" },
        ShahnamehAchievement.Combo5 => new AchievementDef { Id = a, Emoji = "🔥", NameFa = "Combo ×۵", DescFa = "به combo ×۵ برس" },
        ShahnamehAchievement.Combo10 => new AchievementDef { Id = a, Emoji = "🔥", NameFa = "Combo ×۱۰", DescFa = "به combo ×۱۰ برس" },
        
        ShahnamehAchievement.Destroy100 => new AchievementDef { Id = a, Emoji = "🪨", NameFa = "۱۰۰ شهاب", DescFa = "در یک بازی ۱۰۰ شهاب نابود کن" },
        
        ShahnamehAchievement.Score1000 => new AchievementDef { Id = a, Emoji = "⭐", NameFa = "۱۰۰۰ امتیاز", DescFa = "در یک بازی ۱۰۰۰ امتیاز بگیر" },
        ShahnamehAchievement.Score5000 => new AchievementDef { Id = a, Emoji = "💫", NameFa = "۵۰۰۰ امتیاز", DescFa = "در یک بازی ۵۰۰۰ امتیاز بگیر" },
        
        ShahnamehAchievement.NoDamage => new AchievementDef { Id = a, Emoji = "🛡️", NameFa = "بی‌آسیب", DescFa = "بدون آسیب دیدن به پایان برس" },
        
        ShahnamehAchievement.AllHeroes => new AchievementDef { Id = a, Emoji = "⚔️", NameFa = "همه پهلوانان", DescFa = "با هر ۱۴ پهلوان بازی کن" },
        ShahnamehAchievement.AllArenas => new AchievementDef { Id = a, Emoji = "🏟️", NameFa = "همه آرناها", DescFa = "در ۴ آرنا بازی کن" },
        
        ShahnamehAchievement.FlawlessVictory => new AchievementDef { Id = a, Emoji = "👑", NameFa = "پیروزی بی‌نقص", DescFa = "بدون revival پیروز شو" },
        
        _ => new AchievementDef { Id = a, Emoji = "?", NameFa = "?", DescFa = "?" }
    };
    
    /// <summary>
    /// Built from Get at type initialization and held as one shared array, so the order written
    /// here is the order callers see; an enum value left out of this list never appears here, even
    /// though Get still answers for it.
    /// </summary>
    public static AchievementDef[] All { get; } =
    {
        Get(ShahnamehAchievement.FirstWin), Get(ShahnamehAchievement.FiveWins), Get(ShahnamehAchievement.TwentyWins),
        Get(ShahnamehAchievement.Wave10), Get(ShahnamehAchievement.Wave15), Get(ShahnamehAchievement.Wave20),
        Get(ShahnamehAchievement.KilledWhiteDiv), Get(ShahnamehAchievement.KilledDragon),
        Get(ShahnamehAchievement.KilledZahhak), Get(ShahnamehAchievement.KilledAhriman),
        Get(ShahnamehAchievement.Combo3), Get(ShahnamehAchievement.Combo5), Get(ShahnamehAchievement.Combo10),
        Get(ShahnamehAchievement.Destroy100),
        Get(ShahnamehAchievement.Score1000), Get(ShahnamehAchievement.Score5000),
        Get(ShahnamehAchievement.NoDamage),
        Get(ShahnamehAchievement.AllHeroes), Get(ShahnamehAchievement.AllArenas),
        Get(ShahnamehAchievement.FlawlessVictory)
    };
}
