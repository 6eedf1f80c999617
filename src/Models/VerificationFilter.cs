namespace JALLETO.App.Models;

/// <summary>
/// Four values, All zero through Invalid three; an unset field holds All.
/// </summary>
public enum VerificationFilter
{
    All,
    Valid,
    Risky,
    Invalid
}
