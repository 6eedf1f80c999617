using System;
using System.Text.Json.Serialization;

namespace JALLETO.App.Models;

/// <summary>
/// One follow-up the scheduling server holds for a campaign: which step, to whom, when, and its
/// state there ("scheduled", "sent", "failed" or "cancelled").
/// </summary>
public class FollowUpStepStatus
{
    [JsonPropertyName("step_number")]
    public int StepNumber { get; set; }

    [JsonPropertyName("recipient_email")]
    public string RecipientEmail { get; set; } = string.Empty;

    [JsonPropertyName("scheduled_for")]
    public DateTime ScheduledForUtc { get; set; }

    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;
}
