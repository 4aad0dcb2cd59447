/*
 * Static lookup tables turn enemy, hero and stage enum values into freshly built, init-only config
 * objects through switch expressions, each falling back to its first entry for values it does not
 * name, and expose fixed arrays of those configs built once when the class is first used.
 * PahlevanPlayerData is the mutable save profile: Load reads it from an indented JSON file under
 * the local application data folder and Save writes it back, and between the two GetHero fills in
 * missing per-hero progress using the hero registry's unlock cost. PahlevanUpgradeCost prices
 * upgrades as a linear function of the current level and reads hero unlock prices from the same
 * registry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace GalmeLin.APP.PahlevananDefense.Models
{
    /// <summary>
    /// Init-only enemy stats; the property defaults equal the DivFoot row in the registry below,
    /// and BossMiniWaveRequirement stays 0 for every non-boss entry.
    /// </summary>
    public class PahlevanEnemyConfig
    {
        public PahlevanEnemyType Type { get; init; }
        public string NameFa { get; init; } = "";
        public string Emoji { get; init; } = "👹";
        public int BaseHp { get; init; } = 30;
        public double Speed { get; init; } = 60;
        public int DamageToBase { get; init; } = 5;
        public int GoldReward { get; init; } = 5;
        public int ScoreReward { get; init; } = 10;
        public bool IsBoss { get; init; }
        public int BossMiniWaveRequirement { get; init; } = 0;
    }

    public static class PahlevanEnemyRegistry
    {
        /// <summary>
        /// Builds a new config object on every call rather than returning a cached one. Enum values
        /// not named in the switch recurse once into the DivFoot case, which is named, so the
        /// recursion ends. The four boss rows set IsBoss and a BossMiniWaveRequirement of 10, 15,
        /// 20 and 25, rising with their hit points.
        /// </summary>
        public static PahlevanEnemyConfig Get(PahlevanEnemyType t)
        {
            return t switch
            {
                PahlevanEnemyType.DivFoot => new PahlevanEnemyConfig { Type = t, NameFa = "دیو پیاده", Emoji = "👹", BaseHp = 30, Speed = 60, DamageToBase = 5, GoldReward = 5, ScoreReward = 10 },
                PahlevanEnemyType.DivRider => new PahlevanEnemyConfig { Type = t, NameFa = "دیو سواره", Emoji = "🐎", BaseHp = 60, Speed = 90, DamageToBase = 8, GoldReward = 10, ScoreReward = 20 },
                PahlevanEnemyType.DivGiant => new PahlevanEnemyConfig { Type = t, NameFa = "دیو غول", Emoji = "👺", BaseHp = 200, Speed = 40, DamageToBase = 20, GoldReward = 25, ScoreReward = 50 },
                PahlevanEnemyType.PoisonSnake => new PahlevanEnemyConfig { Type = t, NameFa = "مار سمی", Emoji = "🐍", BaseHp = 40, Speed = 110, DamageToBase = 6, GoldReward = 8, ScoreReward = 15 },
                PahlevanEnemyType.FlyingDiv => new PahlevanEnemyConfig { Type = t, NameFa = "دیو پرنده", Emoji = "🦇", BaseHp = 50, Speed = 120, DamageToBase = 10, GoldReward = 12, ScoreReward = 25 },
                PahlevanEnemyType.WhiteDiv => new PahlevanEnemyConfig { Type = t, NameFa = "دیو سپید", Emoji = "👹", BaseHp = 800, Speed = 35, DamageToBase = 40, GoldReward = 100, ScoreReward = 300, IsBoss = true, BossMiniWaveRequirement = 10 },
                PahlevanEnemyType.Dragon => new PahlevanEnemyConfig { Type = t, NameFa = "اژدها", Emoji = "🐉", BaseHp = 1500, Speed = 40, DamageToBase = 50, GoldReward = 200, ScoreReward = 500, IsBoss = true, BossMiniWaveRequirement = 15 },
                PahlevanEnemyType.ZahhakBoss => new PahlevanEnemyConfig { Type = t, NameFa = "ضحاک", Emoji = "🐲", BaseHp = 2500, Speed = 45, DamageToBase = 60, GoldReward = 400, ScoreReward = 1000, IsBoss = true, BossMiniWaveRequirement = 20 },
                PahlevanEnemyType.Ahriman => new PahlevanEnemyConfig { Type = t, NameFa = "اهریمن", Emoji = "😈", BaseHp = 5000, Speed = 50, DamageToBase = 100, GoldReward = 800, ScoreReward = 2000, IsBoss = true, BossMiniWaveRequirement = 25 },
                _ => Get(PahlevanEnemyType.DivFoot)
            };
        }

        /// <summary>
        /// Built once when the class is first used; these five non-boss configs are shared
        /// instances, separate from the objects later Get calls return.
        /// </summary>
        public static PahlevanEnemyConfig[] BasicEnemies { get; } =
        {
            Get(PahlevanEnemyType.DivFoot),
            Get(PahlevanEnemyType.DivRider),
            Get(PahlevanEnemyType.DivGiant),
            Get(PahlevanEnemyType.PoisonSnake),
            Get(PahlevanEnemyType.FlyingDiv)
        };

        /// <summary>
        /// Ordered by rising BossMiniWaveRequirement and hit points: WhiteDiv, Dragon, ZahhakBoss,
        /// Ahriman.
        /// </summary>
        public static PahlevanEnemyConfig[] Bosses { get; } =
        {
            Get(PahlevanEnemyType.WhiteDiv),
            Get(PahlevanEnemyType.Dragon),
            Get(PahlevanEnemyType.ZahhakBoss),
            Get(PahlevanEnemyType.Ahriman)
        };
    }

    /// <summary>
    /// Init-only hero stats; any property a registry row leaves out keeps the default shown, which
    /// for Role is RangedDPS.
    /// </summary>
    public class PahlevanHeroConfig
    {
        public PahlevanHeroId Id { get; init; }
        public string NameFa { get; init; } = "";
        public string Emoji { get; init; } = "⚔️";
        public HeroRole Role { get; init; } = HeroRole.RangedDPS;
        public int BaseHp { get; init; } = 100;
        public int BaseDamage { get; init; } = 10;
        public double BaseAttackSpeed { get; init; } = 1.0;
        public double BaseRange { get; init; } = 300;
        public int UnlockCost { get; init; } = 0;
        public string AbilityNameFa { get; init; } = "";
        public string AbilityEmoji { get; init; } = "";
        public int AbilityCooldownSec { get; init; } = 20;
    }

    public static class PahlevanHeroRegistry
    {
        /// <summary>
        /// Returns a fresh config per call, with unnamed enum values falling back to Arash. Arash
        /// is the only hero whose UnlockCost is 0, which makes it the only hero GetHero marks
        /// unlocked by default. Several Emoji strings append the U+FE0F variation selector so the
        /// symbol is drawn in emoji style.
        /// </summary>
        public static PahlevanHeroConfig Get(PahlevanHeroId id)
        {
            return id switch
            {
                PahlevanHeroId.Arash => new PahlevanHeroConfig { Id = id, NameFa = "آرش کمانگیر", Emoji = "🏹", Role = HeroRole.RangedDPS, BaseHp = 80, BaseDamage = 12, BaseAttackSpeed = 1.2, BaseRange = 400, UnlockCost = 0, AbilityNameFa = "تیر آرش", AbilityEmoji = "🏹", AbilityCooldownSec = 25 },
                PahlevanHeroId.Rostam => new PahlevanHeroConfig { Id = id, NameFa = "رستم", Emoji = "🗡\uFE0F", Role = HeroRole.Tank, BaseHp = 250, BaseDamage = 20, BaseAttackSpeed = 0.6, BaseRange = 200, UnlockCost = 100, AbilityNameFa = "گرز گاوسر", AbilityEmoji = "🔨", AbilityCooldownSec = 30 },
                PahlevanHeroId.Kiumars => new PahlevanHeroConfig { Id = id, NameFa = "کیومرث", Emoji = "🪨", Role = HeroRole.Tank, BaseHp = 200, BaseDamage = 15, BaseAttackSpeed = 0.7, BaseRange = 180, UnlockCost = 150, AbilityNameFa = "کشف آتش", AbilityEmoji = "🔥", AbilityCooldownSec = 20 },
                PahlevanHeroId.Kaveh => new PahlevanHeroConfig { Id = id, NameFa = "کاوه آهنگر", Emoji = "🔨", Role = HeroRole.MeleeDPS, BaseHp = 180, BaseDamage = 22, BaseAttackSpeed = 0.9, BaseRange = 200, UnlockCost = 250, AbilityNameFa = "قیام", AbilityEmoji = "🚩", AbilityCooldownSec = 35 },
                PahlevanHeroId.Gordafarid => new PahlevanHeroConfig { Id = id, NameFa = "گردآفرید", Emoji = "⚔\uFE0F", Role = HeroRole.MeleeDPS, BaseHp = 150, BaseDamage = 18, BaseAttackSpeed = 1.1, BaseRange = 220, UnlockCost = 300, AbilityNameFa = "نبرد دوسویه", AbilityEmoji = "⚔\uFE0F", AbilityCooldownSec = 18 },
                PahlevanHeroId.Esfandiar => new PahlevanHeroConfig { Id = id, NameFa = "اسفندیار", Emoji = "🛡\uFE0F", Role = HeroRole.Tank, BaseHp = 300, BaseDamage = 25, BaseAttackSpeed = 0.5, BaseRange = 250, UnlockCost = 400, AbilityNameFa = "رویین\u200Cتن", AbilityEmoji = "🛡\uFE0F", AbilityCooldownSec = 40 },
                PahlevanHeroId.Bahram => new PahlevanHeroConfig { Id = id, NameFa = "بهرام", Emoji = "🎯", Role = HeroRole.RangedDPS, BaseHp = 100, BaseDamage = 8, BaseAttackSpeed = 1.8, BaseRange = 380, UnlockCost = 350, AbilityNameFa = "شکار سلطنتی", AbilityEmoji = "🎯", AbilityCooldownSec = 22 },
                PahlevanHeroId.Fereydoun => new PahlevanHeroConfig { Id = id, NameFa = "فریدون", Emoji = "🪓", Role = HeroRole.MeleeDPS, BaseHp = 220, BaseDamage = 28, BaseAttackSpeed = 0.6, BaseRange = 240, UnlockCost = 500, AbilityNameFa = "شکست ضحاک", AbilityEmoji = "🪓", AbilityCooldownSec = 32 },
                PahlevanHeroId.Sohrab => new PahlevanHeroConfig { Id = id, NameFa = "سهراب", Emoji = "🗡\uFE0F", Role = HeroRole.Assassin, BaseHp = 160, BaseDamage = 30, BaseAttackSpeed = 0.9, BaseRange = 260, UnlockCost = 450, AbilityNameFa = "نیزه طوفانی", AbilityEmoji = "🗡\uFE0F", AbilityCooldownSec = 20 },
                PahlevanHeroId.Siavash => new PahlevanHeroConfig { Id = id, NameFa = "سیاوش", Emoji = "✨", Role = HeroRole.AOE, BaseHp = 130, BaseDamage = 20, BaseAttackSpeed = 1.0, BaseRange = 340, UnlockCost = 600, AbilityNameFa = "آزمون آتش", AbilityEmoji = "✨", AbilityCooldownSec = 28 },
                PahlevanHeroId.Zal => new PahlevanHeroConfig { Id = id, NameFa = "زال", Emoji = "🪶", Role = HeroRole.Support, BaseHp = 140, BaseDamage = 15, BaseAttackSpeed = 1.0, BaseRange = 320, UnlockCost = 650, AbilityNameFa = "پر سیمرغ", AbilityEmoji = "🪶", AbilityCooldownSec = 35 },
                PahlevanHeroId.Jamshid => new PahlevanHeroConfig { Id = id, NameFa = "جمشید", Emoji = "🏆", Role = HeroRole.AOE, BaseHp = 170, BaseDamage = 22, BaseAttackSpeed = 0.8, BaseRange = 360, UnlockCost = 700, AbilityNameFa = "جام جهان\u200Cنما", AbilityEmoji = "🏆", AbilityCooldownSec = 30 },
                PahlevanHeroId.Simorgh => new PahlevanHeroConfig { Id = id, NameFa = "سیمرغ", Emoji = "🦅", Role = HeroRole.Support, BaseHp = 150, BaseDamage = 18, BaseAttackSpeed = 1.3, BaseRange = 420, UnlockCost = 800, AbilityNameFa = "شفای زال", AbilityEmoji = "🦅", AbilityCooldownSec = 45 },
                PahlevanHeroId.Zahhak => new PahlevanHeroConfig { Id = id, NameFa = "ضحاک", Emoji = "🐍", Role = HeroRole.AOE, BaseHp = 200, BaseDamage = 26, BaseAttackSpeed = 0.7, BaseRange = 280, UnlockCost = 900, AbilityNameFa = "مارهای شانه", AbilityEmoji = "🐍", AbilityCooldownSec = 25 },
                _ => Get(PahlevanHeroId.Arash)
            };
        }

        /// <summary>
        /// All 14 heroes, built once in registry order; that order is not sorted by UnlockCost,
        /// since Esfandiar at 400 comes before Bahram at 350.
        /// </summary>
        public static PahlevanHeroConfig[] All { get; } =
        {
            Get(PahlevanHeroId.Arash),
            Get(PahlevanHeroId.Rostam),
            Get(PahlevanHeroId.Kiumars),
            Get(PahlevanHeroId.Kaveh),
            Get(PahlevanHeroId.Gordafarid),
            Get(PahlevanHeroId.Esfandiar),
            Get(PahlevanHeroId.Bahram),
            Get(PahlevanHeroId.Fereydoun),
            Get(PahlevanHeroId.Sohrab),
            Get(PahlevanHeroId.Siavash),
            Get(PahlevanHeroId.Zal),
            Get(PahlevanHeroId.Jamshid),
            Get(PahlevanHeroId.Simorgh),
            Get(PahlevanHeroId.Zahhak)
        };
    }

    /// <summary>
    /// Per-hero save record; Level starts at 1 and Unlocked at false unless GetHero sets it.
    /// </summary>
    public class PahlevanHeroProgress
    {
        public PahlevanHeroId HeroId { get; set; }
        public int Level { get; set; } = 1;
        public bool Unlocked { get; set; }
    }

    /// <summary>
    /// Save profile serialized as a whole by Save. Each initializer is also the value that a fresh
    /// profile, or a JSON file lacking that property, gets, since the deserializer runs the
    /// constructor and only overwrites properties present in the file.
    /// </summary>
    public class PahlevanPlayerData
    {
        public int Gold { get; set; } = 100;
        public int Gems { get; set; } = 0;
        public int HighScore { get; set; } = 0;
        public int HighestWave { get; set; } = 0;
        public PahlevanStageId LastStage { get; set; } = PahlevanStageId.Damavand;
        public List<PahlevanHeroProgress> Heroes { get; set; } = new();

        /// <summary>
        /// Upgrade levels start at 1; fed to PahlevanUpgradeCost.GetCost, level 1 yields each
        /// type's base price, such as 100 for BaseHp.
        /// </summary>
        public int BaseHpLevel { get; set; } = 1;
        public int HeroDamageLevel { get; set; } = 1;
        public int HeroAttackSpeedLevel { get; set; } = 1;
        public int GoldRateLevel { get; set; } = 1;

        public int PrestigeLevel { get; set; } = 0;
        public int TotalGoldEarned { get; set; } = 0;

        /// <summary>
        /// These stamps use local time from DateTime.Now, set when the object is constructed; a
        /// loaded file then replaces them with its stored values.
        /// </summary>
        public DateTime LastPlayed { get; set; } = DateTime.Now;
        public DateTime LastOfflineClaim { get; set; } = DateTime.Now;
        public int OfflineGold { get; set; } = 0;
        public DateTime LastClosed { get; set; } = DateTime.Now;

        /// <summary>
        /// Looks up the progress entry with a linear Find, which returns the first match if the
        /// list holds duplicates. When none exists it creates one at level 1, unlocked only if the
        /// registry's UnlockCost is 0, and appends it, so this getter changes Heroes; the new entry
        /// reaches disk only on the next Save.
        /// </summary>
        public PahlevanHeroProgress GetHero(PahlevanHeroId id)
        {
            var h = Heroes.Find(x => x.HeroId == id);
            if (h == null)
            {
                var cfg = PahlevanHeroRegistry.Get(id);
                h = new PahlevanHeroProgress { HeroId = id, Level = 1, Unlocked = cfg.UnlockCost == 0 };
                Heroes.Add(h);
            }
            return h;
        }

        /// <summary>
        /// Resolves LocalApplicationData/GalmeLin/Data/pahlevanan_profile.json and creates the Data
        /// folder on demand, so even a Load with no saved file leaves the folder behind.
        /// </summary>
        private static string GetPath()
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalmeLin", "Data");
            if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
            return Path.Combine(folder, "pahlevanan_profile.json");
        }

        /// <summary>
        /// A missing file, a file holding JSON null, and any exception from folder creation,
        /// reading or parsing all yield a default profile, so callers cannot tell a damaged file
        /// from a first run; a later Save writes over that same path. Default serializer options
        /// are used on both sides, so property names match what Save writes.
        /// </summary>
        public static PahlevanPlayerData Load()
        {
            try
            {
                var path = GetPath();
                if (!File.Exists(path)) return new PahlevanPlayerData();
                var json = File.ReadAllText(path);
                return JsonSerializer.Deserialize<PahlevanPlayerData>(json) ?? new PahlevanPlayerData();
            }
            catch { return new PahlevanPlayerData(); }
        }

        /// <summary>
        /// LastPlayed is stamped before serializing so the saved file carries it. WriteAllText
        /// replaces the whole file, and any failure in path setup, serialization or writing is
        /// swallowed, leaving the caller no signal.
        /// </summary>
        public void Save()
        {
            try
            {
                LastPlayed = DateTime.Now;
                var path = GetPath();
                var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(path, json);
            }
            catch { }
        }
    }

    /// <summary>
    /// Sky colors are hex strings in #RRGGBB form, and both enemy pools default to empty arrays
    /// rather than null.
    /// </summary>
    public class PahlevanStageConfig
    {
        public PahlevanStageId Id { get; init; }
        public string NameFa { get; init; } = "";
        public string Emoji { get; init; } = "🏔️";
        public string SkyTop { get; init; } = "#0A0A1F";
        public string SkyMid { get; init; } = "#1A0A2E";
        public string SkyBottom { get; init; } = "#2A0F3D";
        public int StartGold { get; init; } = 100;
        public int BaseHp { get; init; } = 1000;
        public PahlevanEnemyType[] BasicPool { get; init; } = Array.Empty<PahlevanEnemyType>();
        public PahlevanEnemyType[] BossPool { get; init; } = Array.Empty<PahlevanEnemyType>();
    }

    public static class PahlevanStageRegistry
    {
        /// <summary>
        /// Returns a fresh config per call; unnamed values fall back to Damavand. Down the four
        /// stages, starting gold and base hit points rise (100/1000, 250/1500, 500/2000 and
        /// 1000/3000), and each BossPool holds one boss whose BossMiniWaveRequirement grows in
        /// step: WhiteDiv 10, Dragon 15, ZahhakBoss 20, Ahriman 25.
        /// </summary>
        public static PahlevanStageConfig Get(PahlevanStageId id)
        {
            return id switch
            {
                PahlevanStageId.Damavand => new PahlevanStageConfig
                {
                    Id = id, NameFa = "دژ دماوند", Emoji = "🏔\uFE0F",
                    SkyTop = "#0A0A1F", SkyMid = "#1A0A2E", SkyBottom = "#2A0F3D",
                    StartGold = 100, BaseHp = 1000,
                    BasicPool = new[] { PahlevanEnemyType.DivFoot, PahlevanEnemyType.PoisonSnake },
                    BossPool = new[] { PahlevanEnemyType.WhiteDiv }
                },
                PahlevanStageId.Alborz => new PahlevanStageConfig
                {
                    Id = id, NameFa = "کوه البرز", Emoji = "⛰\uFE0F",
                    SkyTop = "#0B3D4F", SkyMid = "#1A6B7A", SkyBottom = "#2A1F3D",
                    StartGold = 250, BaseHp = 1500,
                    BasicPool = new[] { PahlevanEnemyType.DivFoot, PahlevanEnemyType.DivRider, PahlevanEnemyType.FlyingDiv },
                    BossPool = new[] { PahlevanEnemyType.Dragon }
                },
                PahlevanStageId.Persepolis => new PahlevanStageConfig
                {
                    Id = id, NameFa = "تخت جمشید", Emoji = "🏛\uFE0F",
                    SkyTop = "#1A0B2E", SkyMid = "#4A2A5E", SkyBottom = "#0F0A1A",
                    StartGold = 500, BaseHp = 2000,
                    BasicPool = new[] { PahlevanEnemyType.DivRider, PahlevanEnemyType.DivGiant, PahlevanEnemyType.FlyingDiv },
                    BossPool = new[] { PahlevanEnemyType.ZahhakBoss }
                },
                PahlevanStageId.ZahhakCastle => new PahlevanStageConfig
                {
                    Id = id, NameFa = "قلعه ضحاک", Emoji = "🐍",
                    SkyTop = "#2E0A0A", SkyMid = "#6B1F2E", SkyBottom = "#0F0505",
                    StartGold = 1000, BaseHp = 3000,
                    BasicPool = new[] { PahlevanEnemyType.DivGiant, PahlevanEnemyType.PoisonSnake, PahlevanEnemyType.FlyingDiv },
                    BossPool = new[] { PahlevanEnemyType.Ahriman }
                },
                _ => Get(PahlevanStageId.Damavand)
            };
        }

        /// <summary>
        /// The four stages, built once in the same order as the switch.
        /// </summary>
        public static PahlevanStageConfig[] All { get; } =
        {
            Get(PahlevanStageId.Damavand),
            Get(PahlevanStageId.Alborz),
            Get(PahlevanStageId.Persepolis),
            Get(PahlevanStageId.ZahhakCastle)
        };
    }

    public class PahlevanUpgradeCost
    {
        /// <summary>
        /// Cost is a per-type price times the current level: HeroDamage at level 3 costs 200 times
        /// 3, which is 600, and any type not named here uses 100 per level. No range is checked, so
        /// level 0 costs 0 and a negative level gives a negative cost; the int product is unchecked
        /// by default, so a HeroDamage level above 10,737,418 wraps.
        /// </summary>
        public static int GetCost(PahlevanUpgradeType type, int currentLevel)
        {
            return type switch
            {
                PahlevanUpgradeType.BaseHp => 100 * currentLevel,
                PahlevanUpgradeType.GoldRate => 150 * currentLevel,
                PahlevanUpgradeType.HeroDamage => 200 * currentLevel,
                PahlevanUpgradeType.HeroAttackSpeed => 200 * currentLevel,
                PahlevanUpgradeType.HeroLevel => 80 * currentLevel,
                _ => 100 * currentLevel
            };
        }

        /// <summary>
        /// Reads UnlockCost from a freshly built hero config, so it shares the registry's fallback
        /// to Arash, and Arash returns 0.
        /// </summary>
        public static int GetHeroUnlockCost(PahlevanHeroId heroId)
        {
            return PahlevanHeroRegistry.Get(heroId).UnlockCost;
        }
    }
}
