namespace JALLETO.App.Models;

/// <summary>
/// Five values numbered zero to four; the trailing comma adds no member.
/// </summary>
public enum EmailSenderTab
{
    SendingAccounts,
    Prospects,
    Templates,
    Campaigns,
    AllCampaigns,
}
