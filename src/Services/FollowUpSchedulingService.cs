using System.Net.Http;
using System.Text;
using System.Text.Json;
using JALLETO.App.Models;

namespace JALLETO.App.Services;

/// <summary>
/// Client of the follow-up scheduling server, which keeps an account's app password and sends the
/// scheduled follow-ups itself, so they go out while the app is closed. Requests are JSON POSTs
/// to <c>{base}/{name}.php</c> carrying the session token, like the licensing API.
/// </summary>
public class FollowUpSchedulingService
{
    public const string DefaultBaseUrl = "https://followup.example/followup";

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly string _baseUrl;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>Trimming the trailing slash keeps "{base}/{endpoint}" from producing a double slash.</summary>
    public FollowUpSchedulingService(string baseUrl = DefaultBaseUrl) => _baseUrl = baseUrl.TrimEnd('/');

    /// <summary>Hands the account's app password to the server; true once the server has stored it.</summary>
    public async Task<bool> SyncCredentialAsync(string sessionToken, string accountEmail, string appPassword, CancellationToken ct) =>
        await PostForSuccessAsync("followup_credential.php", new { session_token = sessionToken, account_email = accountEmail, app_password = appPassword }, ct);

    /// <summary>Deletes the account's stored password on the server, which cancels its pending follow-ups.</summary>
    public async Task<bool> RevokeCredentialAsync(string sessionToken, string accountEmail, CancellationToken ct = default) =>
        await PostForSuccessAsync("followup_revoke.php", new { session_token = sessionToken, account_email = accountEmail }, ct);

    /// <summary>
    /// Best-effort, like the tracker registration: a follow-up the server doesn't take never stops
    /// the campaign, so only the caller's own cancellation is thrown.
    /// </summary>
    public async Task ScheduleFollowUpAsync(string sessionToken, string accountEmail, string recipientEmail, string subject, string htmlBody,
        string plainBody, DateTime scheduledForUtc, int stepNumber, string campaignId, string? trackingId, CancellationToken ct)
    {
        await PostForSuccessAsync("followup_schedule.php", new
        {
            session_token = sessionToken,
            account_email = accountEmail,
            recipient_email = recipientEmail,
            subject,
            html_body = htmlBody,
            plain_body = plainBody,
            scheduled_for = scheduledForUtc.ToString("o"),
            step_number = stepNumber,
            campaign_id = campaignId,
            tracking_id = trackingId,
        }, ct);
    }

    /// <summary>The campaign's follow-ups with their state on the server; empty when it can't be reached.</summary>
    public async Task<List<FollowUpStepStatus>> GetCampaignFollowUpsAsync(string sessionToken, string campaignId, CancellationToken ct)
    {
        using var doc = await PostAsync("followup_status.php", new { session_token = sessionToken, campaign_id = campaignId }, ct);
        if (doc is null || !doc.RootElement.TryGetProperty("steps", out var steps)) return new List<FollowUpStepStatus>();
        return steps.Deserialize<List<FollowUpStepStatus>>(JsonOptions) ?? new List<FollowUpStepStatus>();
    }

    private async Task<bool> PostForSuccessAsync(string endpoint, object body, CancellationToken ct)
    {
        using var doc = await PostAsync(endpoint, body, ct);
        return doc is not null && doc.RootElement.TryGetProperty("success", out var success) && success.ValueKind == JsonValueKind.True;
    }

    /// <summary>
    /// Null when the server can't be reached or answers with something other than JSON; only the
    /// caller's own cancellation is thrown.
    /// </summary>
    private async Task<JsonDocument?> PostAsync(string endpoint, object body, CancellationToken ct)
    {
        try
        {
            using var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            using var response = await _http.PostAsync($"{_baseUrl}/{endpoint}", content, ct);
            var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            if (doc.RootElement.ValueKind == JsonValueKind.Object) return doc;
            doc.Dispose();
            return null;
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return null;
        }
    }
}
