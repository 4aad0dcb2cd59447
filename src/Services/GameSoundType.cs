namespace GalmeLin.APP.Services;

/// <summary>
/// The sounds GameSoundService synthesises, one generator each.
/// </summary>
public enum GameSoundType
{
    BowDraw,
    BowRelease,
    ArrowFly,
    HitNormal,
    HitGolden,
    HitBomb,
    HitIce,
    Critical,
    Combo,
    Danger,
    NewRecord,
    GameOver
}
