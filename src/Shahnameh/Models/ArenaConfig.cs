/*
 * Describes the look of each arena as colors, counts and sizes, and maps each arena type to a
 * fixed set of those values for the renderer to draw. Get builds a new ArenaConfig on each call,
 * and All is built once from Get for the four arena types in a set order. Colors are hex strings
 * that the renderer parses at draw time, so a malformed one only fails when that arena is drawn.
 */
namespace GalmeLin.APP.Shahnameh.Models;

/// <summary>
/// Every property default equals the value the Damavand entry sets, so an object built without
/// initializers looks like that arena.
/// </summary>
public class ArenaConfig
{
    public ArenaType Type { get; init; }
    public string NameFa { get; init; } = "";
    public string Emoji { get; init; } = "🏟️";
    
    // Sky gradient (from top to bottom)
    public string SkyTop { get; init; } = "#0A0A1F";
    /// <summary>
    /// The four sky colors become gradient stops at 0, 0.4, 0.7 and 1 of the canvas height.
    /// </summary>
    public string SkyMid1 { get; init; } = "#1A0A2E";
    public string SkyMid2 { get; init; } = "#2A0F3D";
    public string SkyBottom { get; init; } = "#0A0710";
    
    // Stars
    public int StarCount { get; init; } = 70;
    public string StarColor { get; init; } = "#FFFFFF";
    
    // Moon
    public string MoonColor { get; init; } = "#E5E7EB";
    /// <summary>
    /// Moon diameter in pixels; the renderer also sizes the moon's glow at 1.6 times this value.
    /// </summary>
    public double MoonSize { get; init; } = 80;
    /// <summary>
    /// Fraction of the canvas width where the moon's center sits: with 0.85 on an 800-pixel canvas
    /// and size 80, the left edge lands at 800 × 0.85 − 40 = 640.
    /// </summary>
    public double MoonXPercent { get; init; } = 0.85;
    /// <summary>
    /// Absolute top offset in pixels from the canvas top, not a fraction, so it does not scale with
    /// canvas height.
    /// </summary>
    public double MoonY { get; init; } = 50;
    
    // Mountains
    public string MountainColor { get; init; } = "#1F1A3D";
    public string SnowCapColor { get; init; } = "#E5E7EB";
    
    // Fog / mist
    public string FogColor { get; init; } = "#2A1F45";
    
    // Accent (for UI badge)
    public string AccentColor { get; init; } = "#8B5CF6";
    
    // Floating particles (empty = none)
    public string ParticleEmoji { get; init; } = "";
    public bool HasShootingStars { get; init; } = true;
}

public static class ShahnamehArenaRegistry
{
    /// <summary>
    /// An arena type without its own case falls back to Damavand through a recursive call, so the
    /// returned Type reads Damavand rather than the requested value.
    /// </summary>
    public static ArenaConfig Get(ArenaType t) => t switch
    {
        ArenaType.Damavand => new ArenaConfig
        {
            Type = ArenaType.Damavand,
            NameFa = "کوه دماوند",
            Emoji = "🏔️",
            SkyTop = "#0A0A1F", SkyMid1 = "#1A0A2E", SkyMid2 = "#2A0F3D", SkyBottom = "#0A0710",
            StarCount = 70, StarColor = "#FFFFFF",
            MoonColor = "#E5E7EB", MoonSize = 80, MoonXPercent = 0.85, MoonY = 50,
            MountainColor = "#1F1A3D", SnowCapColor = "#E5E7EB",
            FogColor = "#2A1F45",
            AccentColor = "#8B5CF6",
            ParticleEmoji = "",   // no particles
            HasShootingStars = true
        },
        ArenaType.SimorghNest => new ArenaConfig
        {
            Type = ArenaType.SimorghNest,
            NameFa = "آشیان سیمرغ",
            Emoji = "🪶",
            SkyTop = "#0B3D4F", SkyMid1 = "#1A6B7A", SkyMid2 = "#F4A460", SkyBottom = "#2A1F3D",
            StarCount = 40, StarColor = "#FEF3C7",
            MoonColor = "#FCD34D", MoonSize = 100, MoonXPercent = 0.70, MoonY = 60,
            MountainColor = "#1A3D4D", SnowCapColor = "#FEF3C7",
            FogColor = "#3D5A6B",
            AccentColor = "#FBBF24",
            ParticleEmoji = "🪶",  // feathers
            HasShootingStars = false
        },
        ArenaType.Persepolis => new ArenaConfig
        {
            Type = ArenaType.Persepolis,
            NameFa = "تخت جمشید",
            Emoji = "🏛️",
            SkyTop = "#1A0B2E", SkyMid1 = "#2D1B4E", SkyMid2 = "#4A2A5E", SkyBottom = "#0F0A1A",
            StarCount = 50, StarColor = "#FDE68A",
            MoonColor = "#F59E0B", MoonSize = 90, MoonXPercent = 0.75, MoonY = 55,
            MountainColor = "#3D2F1F", SnowCapColor = "#FDE68A",
            FogColor = "#4D3D2F",
            AccentColor = "#F59E0B",
            ParticleEmoji = "🏆",  // trophies
            HasShootingStars = true
        },
        ArenaType.ZahhakCastle => new ArenaConfig
        {
            Type = ArenaType.ZahhakCastle,
            NameFa = "قلعه ضحاک",
            Emoji = "🐍",
            SkyTop = "#2E0A0A", SkyMid1 = "#4A0F1A", SkyMid2 = "#6B1F2E", SkyBottom = "#0F0505",
            StarCount = 30, StarColor = "#FCA5A5",
            MoonColor = "#DC2626", MoonSize = 85, MoonXPercent = 0.80, MoonY = 50,
            MountainColor = "#1A0505", SnowCapColor = "#7F1D1D",
            FogColor = "#3D0F0F",
            AccentColor = "#DC2626",
            ParticleEmoji = "🐍",  // snakes
            HasShootingStars = false
        },
        _ => Get(ArenaType.Damavand)
    };
    
    /// <summary>
    /// Holds one instance per listed arena, created at type initialization and shared by all
    /// callers.
    /// </summary>
    public static ArenaConfig[] All { get; } =
    {
        Get(ArenaType.Damavand), Get(ArenaType.SimorghNest), Get(ArenaType.Persepolis), Get(ArenaType.ZahhakCastle)
    };
}
