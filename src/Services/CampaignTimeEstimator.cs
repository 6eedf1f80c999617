namespace JALLETO.App.Services;

/// <summary>
/// Pure estimator for how long a campaign send will take, given the lead count, the selected
/// account count, the per-lead randomized delay range (seconds), and an optional per-account
/// daily sending limit. Kept side-effect-free so it can be unit-tested without UI.
/// </summary>
public static class CampaignTimeEstimator
{
    /// <summary>
    /// Returns a human-readable estimate, or <see cref="string.Empty"/> when the lead count is
    /// zero (so an unloaded/cleared lead list shows no estimate rather than a fake one).
    /// When a daily limit is given and more leads remain than the combined capacity for today,
    /// this reports roughly how many days the campaign spans (daily limit interaction) instead
    /// of a misleadingly short intra-session delay total.
    /// </summary>
    public static string Estimate(
        int recipientCount,
        int selectedAccountCount,
        int minDelaySeconds,
        int maxDelaySeconds,
        int? dailyLimitPerAccount)
    {
        if (recipientCount <= 0)
        {
            return string.Empty;
        }

        // Zero selected accounts is treated as one so the per-day division stays valid.
        var accounts = Math.Max(1, selectedAccountCount);

        // A null or non-positive limit skips the multi-day check.
        if (dailyLimitPerAccount is > 0)
        {
            var perDay = dailyLimitPerAccount.Value * accounts;
            if (recipientCount > perDay)
            {
                // Example: 250 leads, limit 50 and 2 accounts give 100 per day, so ceil(2.5) = 3
                // days.
                var days = (int)Math.Ceiling(recipientCount / (double)perDay);
                return $"Estimated completion: spans {days} day{(days == 1 ? "" : "s")} " +
                       $"due to the daily sending limit ({perDay}/day combined across {accounts} account{(accounts == 1 ? "" : "s")})";
            }
        }

        // No staggering sleep happens before the very first recipient in a session.
        var averageDelay = (minDelaySeconds + maxDelaySeconds) / 2.0;
        // Example: 11 recipients at 30–60 s give 10 × 45 = 450 s, shown as "8 minutes".
        var totalSeconds = Math.Max(0, recipientCount - 1) * averageDelay;
        return "Estimated completion: ~" + FormatDuration(totalSeconds);
    }

    private static string FormatDuration(double totalSeconds)
    {
        var seconds = (int)Math.Round(totalSeconds);
        if (seconds < 60)
        {
            // A single recipient has 0 s of delay but still shows "1 second".
            seconds = Math.Max(1, seconds);
            return $"{seconds} second{(seconds == 1 ? "" : "s")}";
        }

        // Minutes are rounded from the raw total, so 89 s shows "1 minute".
        var minutes = (int)Math.Round(totalSeconds / 60.0);
        if (minutes < 60)
        {
            return $"{minutes} minute{(minutes == 1 ? "" : "s")}";
        }

        var hours = minutes / 60;
        var remMinutes = minutes % 60;
        if (hours < 24)
        {
            return remMinutes == 0
                ? $"{hours} hour{(hours == 1 ? "" : "s")}"
                : $"{hours} hour{(hours == 1 ? "" : "s")} {remMinutes} minute{(remMinutes == 1 ? "" : "s")}";
        }

        // Past a day the minutes are dropped. 1530 minutes shows "1 day 1 hour".
        var days = hours / 24;
        var remHours = hours % 24;
        return remHours == 0
            ? $"{days} day{(days == 1 ? "" : "s")}"
            : $"{days} day{(days == 1 ? "" : "s")} {remHours} hour{(remHours == 1 ? "" : "s")}";
    }
}
