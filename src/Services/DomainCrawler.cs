using System.Text.RegularExpressions;
using HtmlAgilityPack;
using JALLETO.App.Models;

namespace JALLETO.App.Services;

/// <summary>
/// Finds one site's contact emails: the homepage (footer, header/nav, body), the page given in the
/// input when it is a URL with a path, the internal pages a <see cref="SourceLocation"/> names
/// (write-for-us, contact/advertise, about/team, legal) and, when those give nothing, the matching
/// pages the sitemap lists. Every address is scored by <see cref="EmailScorer"/>.
/// </summary>
public class DomainCrawler
{
    /// <summary>Named internal pages followed per site, at most two of each kind.</summary>
    private const int MaxNamedPages = 8;
    private const int MaxPagesPerKind = 2;
    private const int MaxSitemapPages = 3;

    private static readonly Regex EmailRegex = new(
        @"[A-Za-z0-9._%+-]+@[A-Za-z0-9-]+(?:\.[A-Za-z0-9-]+)*\.[A-Za-z]{2,24}", RegexOptions.Compiled);

    private static readonly Regex SitemapLocRegex = new(@"<loc>\s*([^<\s]+)\s*</loc>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>"logo@2x.png" looks like an address; these endings are file names, not domains.</summary>
    private static readonly string[] FileEndings = { ".png", ".jpg", ".jpeg", ".gif", ".webp", ".svg", ".avif", ".ico", ".css", ".js" };

    /// <summary>Which internal page a link leads to, by words in its address or text; the first kind that matches wins.</summary>
    private static readonly (SourceLocation Source, string[] Keywords)[] PageKinds =
    {
        (SourceLocation.GuestPostPage, new[] { "write-for-us", "write for us", "writeforus", "guest-post", "guest post", "guestpost", "contribut", "submission" }),
        (SourceLocation.ContactOrAdvertisePage, new[] { "contact", "advertis", "sponsor", "media-kit", "media kit", "partner", "work-with-us", "work with us" }),
        (SourceLocation.AboutOrTeamPage, new[] { "about", "team", "staff", "masthead", "who-we-are", "who we are" }),
        (SourceLocation.LegalPage, new[] { "privacy", "terms", "legal", "imprint", "impressum", "disclaimer" }),
    };

    private readonly HttpFetchService _fetch;
    private readonly EmailScorer _scorer;
    private readonly CrawlSettings _settings;
    private readonly DiscoveryCacheService _cache;

    public DomainCrawler(HttpFetchService fetch, EmailScorer scorer, CrawlSettings settings, DiscoveryCacheService cache)
    {
        _fetch = fetch;
        _scorer = scorer;
        _settings = settings;
        _cache = cache;
    }

    /// <summary>
    /// A site whose homepage cannot be fetched is InvalidDomain, with the failure reason in Note. A
    /// site with addresses is Found with the best one; Find All Emails also lists every address,
    /// best first, while Best Match Only skips the pages whose addresses could not outscore the
    /// best one known. Cancellation throws.
    /// </summary>
    public async Task<CrawlOutcome> CrawlAsync(string domain, ScanMode mode, CancellationToken ct)
    {
        var input = domain.Trim();
        if (!input.Contains("://"))
            input = "https://" + input;
        if (!Uri.TryCreate(input, UriKind.Absolute, out var inputUri)
            || (inputUri.Scheme != Uri.UriSchemeHttp && inputUri.Scheme != Uri.UriSchemeHttps))
            return new CrawlOutcome(DiscoveryStatus.InvalidDomain, null, 0, $"{FetchFailureReason.InvalidFormat}: not a domain or URL");

        var home = await FetchAsync(inputUri.GetLeftPart(UriPartial.Authority) + "/", ct).ConfigureAwait(false);
        if (home.Body is null)
            return new CrawlOutcome(DiscoveryStatus.InvalidDomain, null, 0, $"Homepage unreachable ({home.FailureReason}): {home.FailureDetail}");

        var baseUri = new Uri(home.Url);
        var homeUrl = baseUri.GetLeftPart(UriPartial.Authority);
        var found = new Dictionary<string, ScoredEmail>(StringComparer.OrdinalIgnoreCase);
        void Add(IEnumerable<(string Email, SourceLocation Source)> emails, string pageUrl)
        {
            foreach (var (email, source) in emails)
            {
                var scored = _scorer.Score(email, source, pageUrl, baseUri.Host);
                if (!found.TryGetValue(email, out var seen) || scored.RawScore > seen.RawScore)
                    found[email] = scored;
            }
        }

        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { Normalize(baseUri) };
        if (inputUri.AbsolutePath.Length > 1 && visited.Add(Normalize(inputUri)))
        {
            var page = await FetchAsync(inputUri.ToString(), ct).ConfigureAwait(false);
            if (page.Body is not null)
                Add(ExtractEmails(Load(page.Body), _ => SourceLocation.SpecificPageInput), page.Url);
        }

        var homeDoc = Load(home.Body);
        Add(ExtractEmails(homeDoc, HomepageSection), home.Url);

        var primary = CategoryDetector.ExtractFromHomepage(homeDoc, baseUri.Host)
            .Concat(CategoryDetector.ExtractFromMetaTags(homeDoc)).ToList();
        var fallback = CategoryDetector.CombineAndClean(primary).Count > 0
            ? new List<string>()
            : await CategoryDetector.ExtractFromSitemapAsync(homeUrl, _fetch, ct).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
        var categories = CategoryDetector.CombineWithFallback(primary, fallback);

        bool Done(SourceLocation next) => mode == ScanMode.BestMatchOnly && found.Values.Any(e => e.RawScore > _scorer.MaxScoreFrom(next));

        var links = (homeDoc.DocumentNode.SelectNodes("//a[@href]") ?? Enumerable.Empty<HtmlNode>())
            .Select(a => (Uri: InternalLink(baseUri, a.GetAttributeValue("href", string.Empty)), Text: HtmlEntity.DeEntitize(a.InnerText) ?? string.Empty))
            .Where(l => l.Uri is not null)
            .Select(l => (Url: l.Uri!, Kind: KindOf(l.Uri!.AbsolutePath + " " + l.Text)))
            .Where(l => l.Kind is not null && !visited.Contains(Normalize(l.Url)))
            .DistinctBy(l => Normalize(l.Url))
            .GroupBy(l => l.Kind!.Value)
            .OrderBy(g => Array.FindIndex(PageKinds, k => k.Source == g.Key))
            .SelectMany(g => g.Take(MaxPagesPerKind))
            .Take(MaxNamedPages)
            .ToList();

        foreach (var (url, kind) in links)
        {
            if (Done(kind!.Value)) continue;
            visited.Add(Normalize(url));
            var page = await FetchAsync(url.ToString(), ct).ConfigureAwait(false);
            if (page.Body is not null)
                Add(ExtractEmails(Load(page.Body), _ => kind!.Value), page.Url);
        }

        if (found.Count == 0)
        {
            foreach (var url in await SitemapPagesAsync(homeUrl, baseUri, visited, ct).ConfigureAwait(false))
            {
                if (Done(SourceLocation.SitemapFallback)) break;
                var page = await FetchAsync(url.ToString(), ct).ConfigureAwait(false);
                if (page.Body is not null)
                    Add(ExtractEmails(Load(page.Body), _ => SourceLocation.SitemapFallback), page.Url);
            }
        }

        var ranked = found.Values.OrderByDescending(e => e.RawScore).ToList();
        return ranked.Count == 0
            ? new CrawlOutcome(DiscoveryStatus.NotFound, null, 0, "No email address found on the site", null, categories)
            : new CrawlOutcome(DiscoveryStatus.Found, ranked[0], ranked.Count, null,
                mode == ScanMode.FindAllEmails ? ranked : null, categories);
    }

    /// <summary>Every fetch goes through the scan's cache, after the polite delay when that is on.</summary>
    private Task<HttpFetchService.FetchResult> FetchAsync(string url, CancellationToken ct)
        => _cache.GetOrAddPageAsync(url, async u =>
        {
            if (_settings.UsePoliteDelay && _settings.PoliteDelayMs > 0)
                await Task.Delay(Random.Shared.Next(_settings.PoliteDelayMs / 2, _settings.PoliteDelayMs + 1), ct).ConfigureAwait(false);
            return await _fetch.FetchWithFallbackAsync(u, ct).ConfigureAwait(false);
        });

    /// <summary>
    /// Pages the sitemap (or the first child of a sitemap index, preferring a "page" one) lists
    /// whose address names a page kind, not yet visited.
    /// </summary>
    private async Task<List<Uri>> SitemapPagesAsync(string homeUrl, Uri baseUri, HashSet<string> visited, CancellationToken ct)
    {
        var xml = (await FetchAsync(homeUrl + "/sitemap.xml", ct).ConfigureAwait(false)).Body
                  ?? (await FetchAsync(homeUrl + "/sitemap_index.xml", ct).ConfigureAwait(false)).Body;
        var locs = xml is null ? new List<string>() : SitemapLocRegex.Matches(xml).Select(m => m.Groups[1].Value).ToList();
        if (locs.Count > 0 && locs.All(l => l.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)))
        {
            var child = locs.FirstOrDefault(l => l.Contains("page", StringComparison.OrdinalIgnoreCase)) ?? locs[0];
            xml = (await FetchAsync(child, ct).ConfigureAwait(false)).Body;
            locs = xml is null ? new List<string>() : SitemapLocRegex.Matches(xml).Select(m => m.Groups[1].Value).ToList();
        }

        return locs
            .Select(l => InternalLink(baseUri, l))
            .Where(u => u is not null && KindOf(u.AbsolutePath) is not null && visited.Add(Normalize(u)))
            .Take(MaxSitemapPages)
            .ToList()!;
    }

    private static HtmlDocument Load(string html)
    {
        var doc = new HtmlDocument();
        doc.LoadHtml(html);
        return doc;
    }

    /// <summary>
    /// Addresses from mailto links and from the visible text (not scripts or styles), lower-cased,
    /// each with the place <paramref name="sourceOf"/> gives for the node it was found in.
    /// </summary>
    private static IEnumerable<(string Email, SourceLocation Source)> ExtractEmails(HtmlDocument doc, Func<HtmlNode, SourceLocation> sourceOf)
    {
        foreach (var a in doc.DocumentNode.SelectNodes("//a[starts-with(translate(@href,'MAILTO','mailto'),'mailto:')]") ?? Enumerable.Empty<HtmlNode>())
        {
            var target = Uri.UnescapeDataString(HtmlEntity.DeEntitize(a.GetAttributeValue("href", string.Empty))[7..].Split('?')[0]);
            foreach (Match m in EmailRegex.Matches(target))
                if (Clean(m.Value) is { } email) yield return (email, sourceOf(a));
        }

        foreach (var text in doc.DocumentNode.SelectNodes("//text()[not(ancestor::script) and not(ancestor::style)]") ?? Enumerable.Empty<HtmlNode>())
        {
            foreach (Match m in EmailRegex.Matches(HtmlEntity.DeEntitize(text.InnerText) ?? string.Empty))
                if (Clean(m.Value) is { } email) yield return (email, sourceOf(text));
        }
    }

    private static string? Clean(string match)
    {
        var email = match.Trim('.').ToLowerInvariant();
        return FileEndings.Any(e => email.EndsWith(e, StringComparison.Ordinal)) ? null : email;
    }

    /// <summary>
    /// Footer, then header/nav, by tag or by a class/id naming them below &lt;body&gt; (whose classes
    /// describe the whole page); anything else is the body.
    /// </summary>
    private static SourceLocation HomepageSection(HtmlNode node)
    {
        var headerOrNav = false;
        for (var n = node; n is not null && n.Name is not ("body" or "html"); n = n.ParentNode)
        {
            var marks = (n.GetAttributeValue("class", string.Empty) + " " + n.GetAttributeValue("id", string.Empty)).ToLowerInvariant();
            if (n.Name == "footer" || marks.Contains("footer"))
                return SourceLocation.HomepageFooter;
            headerOrNav |= n.Name is "header" or "nav" || marks.Contains("header") || marks.Contains("nav");
        }
        return headerOrNav ? SourceLocation.HomepageHeaderNav : SourceLocation.HomepageBody;
    }

    private static SourceLocation? KindOf(string text)
    {
        var haystack = text.ToLowerInvariant();
        foreach (var (source, keywords) in PageKinds)
            if (keywords.Any(haystack.Contains))
                return source;
        return null;
    }

    /// <summary>The link as an absolute http(s) address on the same site (ignoring "www."), or null.</summary>
    private static Uri? InternalLink(Uri baseUri, string href)
    {
        if (string.IsNullOrWhiteSpace(href) || !Uri.TryCreate(baseUri, HtmlEntity.DeEntitize(href.Trim()), out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return null;
        static string Bare(string h) => h.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? h[4..] : h;
        return string.Equals(Bare(uri.Host), Bare(baseUri.Host), StringComparison.OrdinalIgnoreCase) ? uri : null;
    }

    /// <summary>A page's identity for "already visited": host and path, without scheme, "www.", query or fragment.</summary>
    private static string Normalize(Uri uri)
    {
        var host = uri.Host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? uri.Host[4..] : uri.Host;
        return host + (uri.IsDefaultPort ? string.Empty : ":" + uri.Port) + uri.AbsolutePath.TrimEnd('/');
    }
}
