namespace GalmeLin.APP.Services;

/// <summary>
/// Per-game compatibility fixes. This build starts no PowerShell helper of its own, so on exit
/// there is nothing left for <see cref="KillAllActivePowerShellHelpers"/> to stop.
/// </summary>
public sealed class GameCompatibilityService
{
    public static void KillAllActivePowerShellHelpers()
    {
    }
}
