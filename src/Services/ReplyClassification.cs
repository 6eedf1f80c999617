namespace JALLETO.App.Services;

/// <summary>
/// Coarse classification of an inbound reply. Drives both the UI line colour and the
/// thread-status auto-update rules.
/// </summary>
public enum ReplyClassification
{
    /// <summary>
    /// Accepted is value zero, so an unset classification reads as Accepted, not Other.
    /// </summary>
    Accepted,
    Rejected,
    Countered,
    Question,
    Other,
}
