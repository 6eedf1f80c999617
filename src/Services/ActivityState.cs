namespace JALLETO.App.Services;

/// <summary>
/// High-level activity state for the shared toast surfaced in the title bar area.
/// </summary>
public enum ActivityState
{
    /// <summary>
    /// Idle is value zero, so an unset activity state reads as Idle.
    /// </summary>
    Idle,
    Running,
    Success,
    Error,
}
