namespace GalmeLin.APP.Admin;

/// <summary>The action ModerationDialog asks a reason for: a warning, a timed mute, or a kick.</summary>
public enum ModerationMode
{
    Warn,
    Mute,
    Kick
}
