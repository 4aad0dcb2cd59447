namespace GalmeLin.APP.Shahnameh.Models;

// The profile stores these as numbers: add new values at the end only.

/// <summary>
/// The same roster, in the same order, as PahlevanHeroId.
/// </summary>
public enum ShahnamehCharacter
{
    Arash,
    Rostam,
    Kiumars,
    Kaveh,
    Gordafarid,
    Esfandiar,
    Bahram,
    Fereydoun,
    Sohrab,
    Siavash,
    Zal,
    Jamshid,
    Simorgh,
    Zahhak
}

/// <summary>
/// How a hero is unlocked; ShahnamehPlayerProfile.IsUnlocked decides each one.
/// </summary>
public enum CharacterTier
{
    Free,
    Unlock,
    Premium,
    Event
}

public enum ArenaType
{
    Damavand,
    SimorghNest,
    Persepolis,
    ZahhakCastle
}

public enum ShahnamehAchievement
{
    FirstWin,
    FiveWins,
    TwentyWins,
    Wave10,
    Wave15,
    Wave20,
    KilledWhiteDiv,
    KilledDragon,
    KilledZahhak,
    KilledAhriman,
    Combo3,
    Combo5,
    Combo10,
    Destroy100,
    Score1000,
    Score5000,
    NoDamage,
    AllHeroes,
    AllArenas,
    FlawlessVictory
}
