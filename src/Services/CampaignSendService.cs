/*
 * Sends one email per lead, rotating through the selected accounts and pausing a random number of
 * seconds between sends. Before the loop it builds a per-account map of what may still be sent
 * today. That map comes from the licensing service, or from each account's own daily limit when
 * the call fails or lists no accounts, and every successful send lowers it and is reported back.
 * Subject and bodies come from replacing {{Field}} placeholders with the lead's values. When
 * tracking is on, links are routed through a click endpoint and a hidden pixel is appended. A
 * credits run, when credits are used, is opened before the loop and closed in a finally block with
 * the sent and failed totals.
 */
using System.Text.RegularExpressions;
using HtmlAgilityPack;
using JALLETO.App.Models;

namespace JALLETO.App.Services;

/// <summary>Sends a campaign from a lead list, rotating selected accounts with a randomised per-recipient delay.</summary>
public class CampaignSendService
{
    private readonly SmtpMailService _smtp;
    /// <summary>
    /// A null credits service turns off both the balance check and per-send consumption; a null
    /// tracker turns off sent/bounce registration.
    /// </summary>
    private readonly CreditService? _credits;
    private readonly EmailTrackerService? _tracker;
    private readonly LicensingService _licensing;
    private readonly string _sessionToken;
    public CampaignSendService(SmtpMailService smtp, CreditService? credits = null, EmailTrackerService? tracker = null, string sessionToken = "", LicensingService? licensing = null)
    {
        _smtp = smtp;
        _credits = credits;
        _tracker = tracker;
        _sessionToken = sessionToken;

        // The daily limit is counted in server capacity units, so sends are reported to the licensing backend.
        _licensing = licensing ?? new LicensingService("https://licence-server.example/licensing");
    }

    /// <summary>An HTML template gets its values HTML-encoded, so a lead's text can't add or break markup.</summary>
    public static string MergeTemplate(string template, Lead lead, bool encodeHtml = false) =>
        PlaceholderPattern.Replace(template, match =>
        {
            // For "{{ First Name }}" the captured group is "First Name"; what an unknown field
            // name yields is left to Lead.GetField.
            var value = lead.GetField(match.Groups[1].Value.Trim());
            return encodeHtml ? System.Net.WebUtility.HtmlEncode(value) : value;
        });

    public async Task RunAsync(
        List<Lead> leads,
        List<EmailAccount> accounts,
        string subjectTemplate,
        string htmlBodyTemplate,
        string plainBodyTemplate,
        int minDelaySeconds,
        int maxDelaySeconds,
        bool trackingEnabled,
        TrackingSettings tracking,
        string campaignId,
        Action<CampaignSendOutcome> onProgress,
        CancellationToken ct,
        FollowUpSchedule? followUp = null,
        Action<string>? onAccountLimitReached = null,
        IReadOnlyDictionary<string, string>? fromAliasByAccount = null)
    {
        // Returns before any credits run is started, so an empty input produces no progress
        // callbacks and no run record.
        if (accounts.Count == 0 || leads.Count == 0)
        {
            return;
        }

        // Keyed by EmailAddress; the lookups below rely on every selected account's address being
        // a key.
        var remainingByAccount = await ResolveRemainingTodayAsync(accounts, ct);
        // Ensures onAccountLimitReached fires at most once per account in a run, even though the
        // remaining count can be checked again later.
        var reportedExhausted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Shared across leads, so rotation resumes where the previous lead stopped. With accounts
        // A, B, C and A exhausted: lead 1 probes A then takes B, lead 2 takes C, lead 3 probes A
        // again and takes B.
        var accountIndex = 0;
        var isFirst = true;
        var runId = _credits is not null ? await _credits.StartRunAsync("sender") : (int?)null;
        var sentCount = 0;
        var failedCount = 0;
        try
        {
            foreach (var lead in leads)
            {
                ct.ThrowIfCancellationRequested();
                // Checked before each lead; when the balance runs out, this lead gets one failure
                // outcome and the run stops, so later leads are never reported; the finally block
                // still closes the credits run.
                if (_credits is not null && !_credits.HasCredits)
                {
                    onProgress(new CampaignSendOutcome(lead, string.Empty, false, $"Insufficient credits — {_credits.CreditsBalance:0.#} remaining. Upgrade to Pro for 6000 credits/month.", true));
                    return;
                }

                // Pick the next account (round-robin, skipping exhausted ones).
                EmailAccount? account = null;
                // Probes at most one full cycle of accounts, so the loop ends even when every
                // account is exhausted.
                for (var i = 0; i < accounts.Count; i++)
                {
                    var candidate = accounts[accountIndex % accounts.Count];
                    accountIndex++;
                    if (remainingByAccount[candidate.EmailAddress] > 0)
                    {
                        account = candidate;
                        break;
                    }
                }

                if (account is null)
                {
                    // The loop continues rather than stopping, so each remaining lead receives
                    // this same outcome.
                    onProgress(new CampaignSendOutcome(lead, string.Empty, false, "All selected accounts have reached their daily limit", true));
                    continue;
                }

                // No pause before the first lead that actually gets an account; the pause applies
                // after failed sends as well as successful ones.
                if (!isFirst)
                {
                    // The upper bound of Random.Next is exclusive, hence the +1. With min 5 and
                    // max 10 the wait is 5 to 10 seconds; with min 10 and max 3 it is always 10;
                    // the lower bound is never below 1. Cancellation during the wait throws out of
                    // the loop.
                    var delay = Random.Shared.Next(Math.Max(1, minDelaySeconds), Math.Max(minDelaySeconds, maxDelaySeconds) + 1);
                    await Task.Delay(delay * 1000, ct);
                }

                isFirst = false;
                var subject = MergeTemplate(subjectTemplate, lead);
                // Only the HTML body gets encoded values; subject and plain text receive the
                // lead's raw text.
                var html = MergeTemplate(htmlBodyTemplate, lead, encodeHtml: true);
                var plain = MergeTemplate(plainBodyTemplate, lead);

                string? trackingId = null;
                if (trackingEnabled && tracking.IsConfigured)
                {
                    // A fresh 32-hex-digit ID per recipient ties the pixel, the click links, the
                    // tracker record and any follow-ups to this one message.
                    trackingId = Guid.NewGuid().ToString("N");
                    html = RewriteLinksForClickTracking(html, tracking, campaignId, trackingId);
                    html = AppendTrackingPixel(html, tracking, campaignId, trackingId);
                }

                // The last argument is null unless a verified alias is configured for this
                // account.
                var result = await _smtp.SendHtmlAsync(account, lead.Email, subject, plain, html, ct, ResolveFromAddress(account, fromAliasByAccount));

                // An operational/network/auth failure (timeout, proxy, login, DNS, ...) never reached the
                // recipient's mailbox, so it is NOT a bounce: it is not registered as "bounced" with the
                // tracker and is flagged on the outcome.
                var isOperationalFailure = !result.Success && IsOperationalSendFailure(result.Error);

                if (result.Success)
                {
                    // The run-local budget and the account's own date/count are both updated. If
                    // LastSendDate was yesterday with count 40, the count restarts at 1.
                    remainingByAccount[account.EmailAddress] -= 1;
                    var previousCount = account.LastSendDate?.Date == DateTime.Today ? account.LastSendCount : 0;
                    account.LastSendDate = DateTime.Today;
                    account.LastSendCount = previousCount + 1;
                    sentCount++;
                    if (_credits is not null)
                    {
                        // One "sent_email" unit is consumed per success only; failed sends cost
                        // nothing.
                        await _credits.ConsumeAsync("sent_email", runId);
                    }

                    // Also count it against the account's server capacity.
                    // Best-effort: a failed report must never stop the rest of the campaign.
                    try { await _licensing.ReportSendAsync(_sessionToken, account.EmailAddress, ct); }
                    catch { }

                    // Fires on the send that brings the budget to zero, and only once per account.
                    if (remainingByAccount[account.EmailAddress] <= 0 && reportedExhausted.Add(account.EmailAddress))
                    {
                        onAccountLimitReached?.Invoke($"Daily sending limit reached for {account.EmailAddress} — resuming tomorrow.");
                    }
                    if (trackingId is not null && _tracker is not null)
                    {
                        // Recorded as "sent" with the SMTP message ID, and only when a tracking ID
                        // was created for this message.
                        await _tracker.RegisterSentEmailAsync(tracking, trackingId, campaignId, account.EmailAddress, lead.Email, subject, ct, "sent", result.MessageId, _sessionToken);
                    }

                    if (followUp is not null)
                    {
                        // Follow-ups are scheduled only after a successful first send, from the
                        // same account, with each step's templates merged against this lead.
                        // trackingId is null when tracking is off.
                        foreach (var step in followUp.Steps)
                        {
                            var fuSubject = MergeTemplate(step.SubjectTemplate, lead);
                            var fuHtml = MergeTemplate(step.HtmlBodyTemplate, lead, encodeHtml: true);
                            var fuPlain = MergeTemplate(step.PlainBodyTemplate, lead);
                            await followUp.Service.ScheduleFollowUpAsync(followUp.SessionToken, account.EmailAddress, lead.Email, fuSubject, fuHtml, fuPlain, ResolveFollowUpScheduledFor(step), step.StepNumber, campaignId, trackingId, ct);
                        }
                    }
                }
                else
                {
                    failedCount++;
                    // Only non-operational failures are recorded as bounces, and only for tracked
                    // messages.
                    if (!isOperationalFailure && trackingId is not null && _tracker is not null)
                    {
                        await _tracker.RegisterSentEmailAsync(tracking, trackingId, campaignId, account.EmailAddress, lead.Email, subject, ct, "bounced", "", _sessionToken);
                    }
                }

                // For a success the operational flag is always false.
                onProgress(new CampaignSendOutcome(lead, account.EmailAddress, result.Success, result.Error, isOperationalFailure));
            }
        }
        finally
        {
            // Runs on normal completion, the credits early return, cancellation or any exception,
            // so the run is always closed with the counts reached so far.
            if (_credits is not null)
            {
                await _credits.EndRunAsync(runId, new { sent = sentCount, failed = failedCount });
            }
        }
    }

    /// <summary>
    /// Today's remaining budget per account, in the server's capacity units.
    /// When the server is unreachable or reports no accounts, falls back to the per-account DailyLimit.
    /// </summary>
    private async Task<Dictionary<string, int>> ResolveRemainingTodayAsync(List<EmailAccount> accounts, CancellationToken ct)
    {
        try
        {
            var response = await _licensing.GetSendingLimitStatusAsync(_sessionToken, accounts.Select(a => a.EmailAddress).ToList(), ct);
            // A null response or an empty account list falls through to the local fallback below.
            if (response?.Accounts is { Count: > 0 })
            {
                var byEmail = response.Accounts.ToDictionary(a => a.AccountEmail, a => a.Remaining, StringComparer.OrdinalIgnoreCase);
                // An account the server did not list gets the full response.Limit.
                return accounts.ToDictionary(a => a.EmailAddress, a => byEmail.TryGetValue(a.EmailAddress, out var r) ? r : response.Limit);
            }
        }
        catch
        {
            // Server unreachable — degrade to the per-account daily cap rather than failing the campaign outright.
        }

        // DailyLimit 50 with 20 sent today gives 30; a last send on another day gives 50; 60 sent
        // today gives 0 rather than a negative value.
        return accounts.ToDictionary(a => a.EmailAddress, a => Math.Max(0, a.DailyLimit - (a.LastSendDate?.Date == DateTime.Today ? a.LastSendCount : 0)));
    }

    /// <summary>
    /// Returns the verified alias to send this lead from, or <c>null</c> to send from the account's
    /// own address. Returns <c>null</c> (falls back to own address) when the alias is missing,
    /// unverified, or otherwise not registered on the account — so a bad per-row value can never
    /// produce a spoofed From address.
    /// </summary>
    private static string? ResolveFromAddress(EmailAccount account, IReadOnlyDictionary<string, string>? fromAliasByAccount)
    {
        // No map, no entry for this account, or a blank value all mean the account's own address
        // is used.
        if (fromAliasByAccount is null || !fromAliasByAccount.TryGetValue(account.EmailAddress, out var alias) || string.IsNullOrWhiteSpace(alias))
        {
            return null;
        }

        // The alias must match one of the account's verified SenderAliases, ignoring case.
        if (!account.SenderAliases.Any(a => a.IsVerified && a.EmailAddress.Equals(alias, StringComparison.OrdinalIgnoreCase)))
        {
            return null;
        }

        return alias;
    }

    /// <summary>
    /// Matches {{ name }} where the name uses letters, digits, underscores and spaces; spaces next
    /// to the braces fall outside the group. A token with any other character, such as a hyphen, is
    /// left in the text unchanged.
    /// </summary>
    private static readonly Regex PlaceholderPattern = new(@"\{\{\s*([A-Za-z0-9_ ]+?)\s*\}\}", RegexOptions.Compiled);

    /// <summary>
    /// Matched as case-insensitive substrings, so "Connection reset by peer" and "Operation timed
    /// out" both count as operational.
    /// </summary>
    private static readonly string[] OperationalFailureKeywords = new[] { "timed out", "timeout", "no saved app password", "authentication", "could not connect", "unable to connect", "network", "dns", "connection refused", "connection reset" };

    private static bool IsOperationalSendFailure(string? error)
    {
        // A failure with no error text is not operational, so it is treated as a bounce when
        // tracking is on.
        if (string.IsNullOrWhiteSpace(error))
        {
            return false;
        }

        return OperationalFailureKeywords.Any(k => error.Contains(k, StringComparison.OrdinalIgnoreCase));
    }

    private static DateTime ResolveFollowUpScheduledFor(FollowUpScheduleStep step)
    {
        if (step.IsExactMode && step.ExactDateTime.HasValue)
        {
            // An unspecified-kind value is treated as local time by ToUniversalTime.
            return step.ExactDateTime.Value.ToUniversalTime();
        }

        // DelayDays 2, DelayHours 3, DelayMinutes 0 schedules the step 2 days and 3 hours after
        // now.
        var target = DateTime.Now.AddDays(step.DelayDays).AddHours(step.DelayHours).AddMinutes(step.DelayMinutes);
        return target.ToUniversalTime();
    }

    private static string AppendTrackingPixel(string html, TrackingSettings tracking, string campaignId, string trackingId)
    {
        // Trimming the trailing slash keeps "/track.php" from becoming a double slash.
        var baseUrl = tracking.ServerBaseUrl.TrimEnd('/');
        var pixelUrl = $"{baseUrl}/track.php?id={trackingId}&campaign={Uri.EscapeDataString(campaignId)}";
        var pixel = $"<img src=\"{pixelUrl}\" width=\"1\" height=\"1\" style=\"display:none;border:0;\" alt=\"\"/>";
        return html + pixel;
    }

    private static string RewriteLinksForClickTracking(string html, TrackingSettings tracking, string campaignId, string trackingId)
    {
        try
        {
            var doc = new HtmlDocument();
            doc.LoadHtml(html);

            // HtmlAgilityPack returns null rather than an empty collection when nothing matches.
            var anchors = doc.DocumentNode.SelectNodes("//a[@href]");
            if (anchors is null)
            {
                return html;
            }

            var baseUrl = tracking.ServerBaseUrl.TrimEnd('/');
            foreach (var anchor in anchors)
            {
                // Decoding entities first turns &amp; into & so the URL is escaped once, not
                // twice.
                var href = HtmlEntity.DeEntitize(anchor.GetAttributeValue("href", string.Empty));
                // Relative links, fragments, mailto: and other schemes keep their original href.
                if (!href.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                    !href.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The whole original URL goes into the url parameter, escaped, so its own query
                // string survives intact.
                var tracked = $"{baseUrl}/click.php?id={Uri.EscapeDataString(trackingId)}&campaign={Uri.EscapeDataString(campaignId)}&url={Uri.EscapeDataString(href)}";
                anchor.SetAttributeValue("href", tracked);
            }

            return doc.DocumentNode.OuterHtml;
        }
        catch
        {
            // Any parse failure sends the message with its links untracked rather than failing the
            // send.
            return html;
        }
    }
}
