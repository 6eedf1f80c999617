namespace JALLETO.App.Models;

/// <summary>
/// Five values from Draft, zero, to Cancelled, four; an unset field holds Draft.
/// </summary>
public enum CampaignStatus
{
    Draft,
    Sending,
    Paused,
    Completed,
    Cancelled
}
