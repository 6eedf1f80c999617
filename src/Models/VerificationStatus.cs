namespace JALLETO.App.Models;

/// <summary>
/// Five values, Pending zero through Invalid four; an unset field holds Pending.
/// </summary>
public enum VerificationStatus
{
    Pending,
    Verifying,
    Valid,
    Risky,
    Invalid
}
