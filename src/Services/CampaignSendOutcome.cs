/*
 * Records one send attempt for a lead from an account, with success flag and error text.
 */
using JALLETO.App.Models;

namespace JALLETO.App.Services {
    public record CampaignSendOutcome(
        Lead Lead,
        string AccountEmail,
        bool Success,
        string Error,
        bool IsOperationalFailure = false);
}
