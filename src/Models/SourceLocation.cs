namespace JALLETO.App.Models;

/// <summary>
/// Twelve values numbered zero to eleven in declared order; SpecificPageInput is zero, so an unset
/// field holds it.
/// </summary>
public enum SourceLocation
{
    SpecificPageInput,
    HomepageFooter,
    HomepageHeaderNav,
    HomepageBody,
    ContactOrAdvertisePage,
    AboutOrTeamPage,
    LegalPage,
    DiscoveredInternalLink,
    SitemapFallback,
    FacebookPage,
    LinkedInPage,
    GuestPostPage
}
