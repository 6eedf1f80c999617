namespace JALLETO.App.Services;

/// <summary>
/// Three values, where Accepted is zero and the default, Rejected is one and Unknown is two.
/// </summary>
public enum SmtpProbeResult
{
    Accepted,
    Rejected,
    Unknown
}
