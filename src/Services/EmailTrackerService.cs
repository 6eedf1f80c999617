using System.Net.Http;
using System.Text;
using System.Text.Json;
using JALLETO.App.Models;

namespace JALLETO.App.Services;

/// <summary>
/// Client of the open-tracking server at <see cref="TrackingSettings.ServerBaseUrl"/>: registers
/// each tracked email after it is sent (or bounces) and reads back the emails, their opens and
/// excludes an email's opens. Every call carries the API key as <c>key=</c>. The server records
/// the opens itself when recipients fetch the <c>track.php</c> pixel.
/// </summary>
public class EmailTrackerService
{
    /// <summary>A request taking longer than 15 seconds is cancelled and counts as a failure.</summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Best-effort: a failed registration never stops a campaign, so only the caller's own
    /// cancellation is thrown.
    /// </summary>
    public async Task RegisterSentEmailAsync(TrackingSettings tracking, string trackingId, string campaignId, string accountEmail,
        string recipientEmail, string subject, CancellationToken ct, string status, string messageId, string sessionToken)
    {
        try
        {
            var body = JsonSerializer.Serialize(new
            {
                tracking_id = trackingId,
                campaign_id = campaignId,
                account_email = accountEmail,
                recipient_email = recipientEmail,
                subject,
                status,
                message_id = messageId,
                session_token = sessionToken,
            });
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var response = await Http.PostAsync(Url(tracking, "register.php"), content, ct);
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
        }
    }

    public Task<List<TrackedEmail>> GetCampaignEmailsAsync(TrackingSettings tracking, string campaignId) =>
        GetListAsync<TrackedEmail>(Url(tracking, "emails.php", ("campaign", campaignId)));

    public Task<List<TrackedEmail>> GetAccountEmailsAsync(TrackingSettings tracking, string accountEmail) =>
        GetListAsync<TrackedEmail>(Url(tracking, "emails.php", ("account", accountEmail)));

    /// <summary>
    /// Every campaign's emails sent within the range. Custom takes whole days, <paramref name="from"/>
    /// through <paramref name="to"/> inclusive; All time sends no bounds.
    /// </summary>
    public Task<List<AllCampaignsEmailRow>> GetAllEmailsAsync(TrackingSettings tracking, TimeRangeOption range, DateTime? from, DateTime? to, string sessionToken = "")
    {
        var now = DateTime.Now;
        DateTime? since = range switch
        {
            TimeRangeOption.Last24Hours => now.AddDays(-1),
            TimeRangeOption.Last7Days => now.AddDays(-7),
            TimeRangeOption.Last1Month => now.AddMonths(-1),
            TimeRangeOption.Last3Months => now.AddMonths(-3),
            TimeRangeOption.Last6Months => now.AddMonths(-6),
            TimeRangeOption.Custom => from?.Date,
            _ => null,
        };
        DateTime? until = range == TimeRangeOption.Custom ? to?.Date.AddDays(1) : null;
        return GetListAsync<AllCampaignsEmailRow>(Url(tracking, "emails.php",
            ("from", since?.ToUniversalTime().ToString("o")),
            ("to", until?.ToUniversalTime().ToString("o")),
            ("session_token", sessionToken)));
    }

    public Task<List<EmailOpenEvent>> GetEmailOpensAsync(TrackingSettings tracking, string trackingId) =>
        GetListAsync<EmailOpenEvent>(Url(tracking, "opens.php", ("id", trackingId)));

    /// <summary>Hides the email's recorded opens from its counts and the stats; false when the server refuses or can't be reached.</summary>
    public async Task<bool> ExcludeOpenAsync(TrackingSettings tracking, string trackingId)
    {
        try
        {
            using var content = new StringContent(JsonSerializer.Serialize(new { tracking_id = trackingId }), Encoding.UTF8, "application/json");
            using var response = await Http.PostAsync(Url(tracking, "exclude.php"), content);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>An unreachable server, an error status or an unreadable body all give an empty list.</summary>
    private static async Task<List<T>> GetListAsync<T>(string url)
    {
        try
        {
            using var response = await Http.GetAsync(url);
            if (!response.IsSuccessStatusCode) return new List<T>();
            return JsonSerializer.Deserialize<List<T>>(await response.Content.ReadAsStringAsync(), JsonOptions) ?? new List<T>();
        }
        catch
        {
            return new List<T>();
        }
    }

    /// <summary>Blank parameters are left out; every value is escaped.</summary>
    private static string Url(TrackingSettings tracking, string endpoint, params (string Name, string? Value)[] query)
    {
        var sb = new StringBuilder($"{tracking.ServerBaseUrl.TrimEnd('/')}/{endpoint}?key={Uri.EscapeDataString(tracking.ApiKey)}");
        foreach (var (name, value) in query)
        {
            if (!string.IsNullOrEmpty(value)) sb.Append($"&{name}={Uri.EscapeDataString(value)}");
        }
        return sb.ToString();
    }
}
