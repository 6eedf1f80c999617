/*
 * Four values, All through Bounced, numbered zero to three; an unset field holds All.
 */
namespace JALLETO.App.Models;

public enum AllCampaignsTab
{
    All,
    Opened,
    Unopened,
    Bounced
}
