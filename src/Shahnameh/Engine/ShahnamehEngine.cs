using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace GalmeLin.APP.Shahnameh.Engine
{
    public enum MeteorType
    {
        Normal,
        Golden,
        Large,
        Boss
    }

    /// <summary>
    /// None marks a meteor that is not a boss.
    /// </summary>
    public enum BossType
    {
        None,
        WhiteDiv,
        Dragon,
        Zahhak,
        Ahriman
    }

    public enum PowerUpType
    {
        JamshidCup,
        KavehBanner,
        SimorghFeather
    }

    /// <summary>
    /// A falling meteor or a boss; ShahnamehGamePlay moves it and applies every rule. Velocity is
    /// in pixels per second.
    /// </summary>
    public class ShahnamehMeteor
    {
        public FrameworkElement Shape { get; set; } = null!;
        public MeteorType Type { get; set; }
        public BossType BossKind { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Vx { get; set; }
        public double Vy { get; set; }
        public double Radius { get; set; }
        public double BaseX { get; set; }
        public double RotationSpeed { get; set; }
        public double CurrentRotation { get; set; }
        public int Hp { get; set; }
        public int MaxHp { get; set; }
        public int Damage { get; set; }
        public int ScoreValue { get; set; }
        public int CurrentPhase { get; set; }
        public TextBlock? HpLabel { get; set; }
    }

    /// <summary>
    /// A shot. Velocity is in pixels per 1/60 s. A new shot is alive, and its trail is drawn in
    /// the default projectile colour unless TrailColor is set.
    /// </summary>
    public class ShahnamehProjectile
    {
        public FrameworkElement Shape { get; set; } = null!;
        public double X { get; set; }
        public double Y { get; set; }
        public double Vx { get; set; }
        public double Vy { get; set; }
        public double Radius { get; set; }
        public int Damage { get; set; }
        public int PierceRemaining { get; set; }
        public bool IsAlive { get; set; } = true;
        public Color TrailColor { get; set; } = Color.FromRgb(196, 181, 253);
        public List<Line> TrailSegments { get; } = new();
    }

    public class ShahnamehPowerUp
    {
        public PowerUpType Type { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Vx { get; set; }
        public double Vy { get; set; }
        public double Radius { get; set; }
        public FrameworkElement? Shape { get; set; }
        public bool IsCollected { get; set; }

        public string GetEmoji() => Type switch
        {
            PowerUpType.JamshidCup => "🏆",
            PowerUpType.KavehBanner => "🚩",
            _ => "🪶"
        };

        public string GetNameFa() => Type switch
        {
            PowerUpType.JamshidCup => "جام جم",
            PowerUpType.KavehBanner => "درفش کاویانی",
            _ => "پر سیمرغ"
        };
    }

    /// <summary>
    /// How a match ended, handed to the host panel by GameEnded.
    /// </summary>
    public class ShahnamehGameResult
    {
        public bool Victory { get; set; }
        public int FinalScore { get; set; }
        public int FinalWave { get; set; }
        public double EarthHpRemaining { get; set; }
        public int MeteorsDestroyed { get; set; }
        public bool UsedRevival { get; set; }
        public int MaxCombo { get; set; }
    }
}
