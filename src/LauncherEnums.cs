namespace GalmeLin.APP;

/// <summary>The kinds of target in the archery mini-game; Normal is the default.</summary>
public enum ParticleType
{
    Normal,
    Golden,
    Bomb,
    Ice,
    Spaceship,
}

/// <summary>The archery mini-game's modes; Normal is the default of a new window.</summary>
public enum GameMode
{
    Normal,
    Survival,
    Zen,
    BossRush,
}

/// <summary>The main window's theme: Neutral (cosmic), Fire (OpenVPN up) or Ice (PPTP up).</summary>
public enum EnvironmentState
{
    Neutral,
    Fire,
    Ice,
}
