/*
 * Tunable weights for scoring found email addresses: fixed bonuses for a domain match, a good
 * prefix and a short local part, a list of good prefixes, and a per-source weight table, from
 * which MaxPossibleScore derives the top achievable total.
 */
using System.Linq;

namespace JALLETO.App.Models;

public class ScoringSettings
{
    public double DomainMatchBonus { get; set; } = 40.0;
    public double PrefixQualityBonus { get; set; } = 25.0;

    public double ShortLocalPartMaxBonus { get; set; } = 5.0;
    public int ShortLocalPartBaselineLength { get; set; } = 12;

    public List<string> GoodPrefixes { get; set; } = new()
    {
        "contact", "sales", "sale", "info", "hello", "hi", "admin", "support", "team", "office", "advertise", "advertising", "ads", "editor", "editorial", "write-for-us", "writeforus", "guestpost", "guest-post", "submissions", "outreach", "partner", "partnership", "partnerships", "media", "pr", "press", "enquiry", "enquiries", "inquiry", "inquiries", "hr"
    };

    public Dictionary<SourceLocation, double> SourceLocationWeights { get; set; } = new()
    {
        { SourceLocation.SpecificPageInput, 38.0 },
        { SourceLocation.HomepageFooter, 35.0 },
        { SourceLocation.HomepageHeaderNav, 30.0 },
        { SourceLocation.GuestPostPage, 32.0 },
        { SourceLocation.ContactOrAdvertisePage, 28.0 },
        { SourceLocation.AboutOrTeamPage, 22.0 },
        { SourceLocation.HomepageBody, 15.0 },
        { SourceLocation.DiscoveredInternalLink, 12.0 },
        { SourceLocation.LinkedInPage, 11.0 },
        { SourceLocation.LegalPage, 10.0 },
        { SourceLocation.FacebookPage, 9.0 },
        { SourceLocation.SitemapFallback, 8.0 }
    };

    /// <summary>
    /// Recomputed on each read; with the defaults, 40 + 25 + 5 + 38 (the highest source weight)
    /// gives 108, and an empty weight table adds 0 because Max would throw on an empty sequence.
    /// </summary>
    public double MaxPossibleScore =>
        DomainMatchBonus + PrefixQualityBonus + ShortLocalPartMaxBonus +
        (SourceLocationWeights.Count > 0 ? SourceLocationWeights.Values.Max() : 0.0);

    public static ScoringSettings CreateDefault() => new();
}
