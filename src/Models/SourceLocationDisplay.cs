/*
 * Extension method that turns a SourceLocation into a readable label for display.
 */
namespace JALLETO.App.Models;

public static class SourceLocationDisplay
{
    /// <summary>
    /// A value with no arm falls back to ToString, which gives the enum name, or the number for an
    /// undefined value, so an enum member without a label still displays something.
    /// </summary>
    public static string ToLabel(this SourceLocation location) => location switch
    {
        SourceLocation.SpecificPageInput => "Input Page",
        SourceLocation.HomepageFooter => "Homepage Footer",
        SourceLocation.HomepageHeaderNav => "Homepage Header/Nav",
        SourceLocation.HomepageBody => "Homepage Body",
        SourceLocation.ContactOrAdvertisePage => "Contact/Advertise Page",
        SourceLocation.AboutOrTeamPage => "About/Team Page",
        SourceLocation.LegalPage => "Legal Page",
        SourceLocation.DiscoveredInternalLink => "Discovered Internal Link",
        SourceLocation.SitemapFallback => "Sitemap Fallback",
        SourceLocation.FacebookPage => "Facebook Page",
        SourceLocation.LinkedInPage => "LinkedIn Page",
        SourceLocation.GuestPostPage => "Guest Post/Write-for-Us Page",
        _ => location.ToString()
    };
}
