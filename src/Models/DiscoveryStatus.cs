namespace JALLETO.App.Models;

/// <summary>
/// Five values from Pending, zero, to InvalidDomain, four; an unset field holds Pending.
/// </summary>
public enum DiscoveryStatus
{
    Pending,
    Scanning,
    Found,
    NotFound,
    InvalidDomain
}
