using System.Text.Json.Serialization;

namespace JALLETO.App.Models;

// TrackedEmail-compatible row for the all-campaigns tracking response:
// adds campaign_id/account_email and the raw delivery status.
public class AllCampaignsEmailRow : TrackedEmail
{
    [JsonPropertyName("campaign_id")]
    public string CampaignId { get; set; } = string.Empty;

    [JsonPropertyName("account_email")]
    public string AccountEmail { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to "sent" when the key is absent, so a missing status never reads as bounced.
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; set; } = "sent";

    /// <summary>
    /// Carries no JSON name attribute, so the snake_case response keys never fill it.
    /// </summary>
    public string CampaignName { get; set; } = string.Empty;

    // Convenience display property on top of Status' raw value.
    public bool IsBounced => Status == "bounced";
}
