using JALLETO.App.Models;

namespace JALLETO.App.Services;

/// <summary>
/// Scores a found address by the rules of <see cref="ScoringSettings"/>: a bonus when it is on the
/// site's own domain, one for a good role prefix (info@, contact@ …), a small one for a short local
/// part, plus the weight of the place it was found. Confidence is the score as a percentage of
/// <see cref="ScoringSettings.MaxPossibleScore"/>.
/// </summary>
public class EmailScorer
{
    private readonly ScoringSettings _settings;

    public EmailScorer(ScoringSettings settings) => _settings = settings;

    public ScoredEmail Score(string email, SourceLocation source, string sourcePageUrl, string siteHost)
    {
        var at = email.LastIndexOf('@');
        var local = at < 0 ? email : email[..at];

        double raw = 0;
        if (IsSameSite(email, siteHost))
            raw += _settings.DomainMatchBonus;

        // "info" and "info.uk" / "sales-team" / "editor_1" count; "information" does not.
        if (_settings.GoodPrefixes.Any(p => local.Equals(p, StringComparison.OrdinalIgnoreCase)
                || (local.StartsWith(p, StringComparison.OrdinalIgnoreCase) && local.Length > p.Length && local[p.Length] is '.' or '-' or '_')))
            raw += _settings.PrefixQualityBonus;

        // Full bonus for an empty local part, falling linearly to none at the baseline length.
        if (_settings.ShortLocalPartBaselineLength > 0)
            raw += _settings.ShortLocalPartMaxBonus
                   * Math.Clamp(1.0 - (double)local.Length / _settings.ShortLocalPartBaselineLength, 0.0, 1.0);

        raw += _settings.SourceLocationWeights.GetValueOrDefault(source);

        var max = _settings.MaxPossibleScore;
        var confidence = max > 0 ? Math.Clamp(raw / max * 100.0, 0.0, 100.0) : 0.0;
        return new ScoredEmail(email, source, sourcePageUrl, raw, confidence);
    }

    /// <summary>The highest score an address found in <paramref name="source"/> can reach.</summary>
    public double MaxScoreFrom(SourceLocation source) => _settings.DomainMatchBonus + _settings.PrefixQualityBonus
        + _settings.ShortLocalPartMaxBonus + _settings.SourceLocationWeights.GetValueOrDefault(source);

    /// <summary>
    /// True when the address's domain is the site's host, ignoring "www." and case, or one is a
    /// subdomain of the other (info@example.com on blog.example.com).
    /// </summary>
    public static bool IsSameSite(string email, string siteHost)
    {
        var domain = StripWww(email[(email.LastIndexOf('@') + 1)..]);
        var host = StripWww(siteHost);
        return domain.Length > 0 && host.Length > 0
               && (domain == host || domain.EndsWith("." + host, StringComparison.Ordinal) || host.EndsWith("." + domain, StringComparison.Ordinal));
    }

    private static string StripWww(string host)
    {
        host = host.Trim().TrimEnd('.').ToLowerInvariant();
        return host.StartsWith("www.", StringComparison.Ordinal) ? host[4..] : host;
    }
}
