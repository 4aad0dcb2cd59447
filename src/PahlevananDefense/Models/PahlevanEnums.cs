namespace GalmeLin.APP.PahlevananDefense.Models
{
    // The profile stores these as numbers: add new values at the end only.

    /// <summary>
    /// The first nine have rows in PahlevanEnemyRegistry; the rest fall back to DivFoot there.
    /// </summary>
    public enum PahlevanEnemyType
    {
        DivFoot,
        DivRider,
        DivGiant,
        PoisonSnake,
        FlyingDiv,
        WhiteDiv,
        Dragon,
        ZahhakBoss,
        Ahriman,
        GreenDiv,
        DivJadugeri,
        BlackDiv,
        DivSefeed,
        AhripaneKhoshnood,
        AhripaneBadkhim
    }

    /// <summary>
    /// The same roster, in the same order, as ShahnamehCharacter.
    /// </summary>
    public enum PahlevanHeroId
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

    public enum PahlevanStageId
    {
        Damavand,
        Alborz,
        Persepolis,
        ZahhakCastle
    }

    public enum PahlevanUpgradeType
    {
        BaseHp,
        GoldRate,
        HeroDamage,
        HeroAttackSpeed,
        HeroLevel
    }

    public enum HeroRole
    {
        RangedDPS,
        Tank,
        MeleeDPS,
        Assassin,
        AOE,
        Support
    }
}
