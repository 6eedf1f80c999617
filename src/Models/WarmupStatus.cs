namespace JALLETO.App.Models;

/// <summary>
/// Controlled-ramp status for an <see cref="EmailAccount"/>.
/// Tracks position in the warmup ladder:
/// <list type="bullet">
///   <item>NotStarted — manually opted out, daily cap is flat</item>
///   <item>WarmingUp — actively in the ramp; cap follows the schedule until it reaches the steady ceiling</item>
///   <item>Warmed — reached the final step of the ramp; cap is the steady-state ceiling</item>
/// </list>
/// </summary>
public enum WarmupStatus
{
    /// <summary>
    /// NotStarted is value zero, so a never-assigned status reads as NotStarted, which the summary
    /// treats as a flat cap.
    /// </summary>
    NotStarted,
    WarmingUp,
    Warmed
}
