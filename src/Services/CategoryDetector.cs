/*
 * Harvests short category labels for a site from its homepage HTML, from its meta tags and from
 * its sitemap URLs. Homepage candidates come from anchors inside nav, header or menu-like
 * elements, from anchors whose path starts with category or categories, and from breadcrumb
 * trails; the sitemap pass reads loc entries and counts recurring first path segments. Every
 * source runs each candidate through LooksLikeCategory and then NormalizeCasing. CombineAndClean
 * removes case-insensitive duplicates and keeps at most ten, and CombineWithFallback turns to a
 * second list only when the first yields nothing. The class holds no mutable state; its static
 * fields are fixed lookup tables.
 */
using System.Text.RegularExpressions;
using HtmlAgilityPack;

namespace JALLETO.App.Services;

public static class CategoryDetector
{
    /// <summary>
    /// Matched against the whole trimmed text, case-insensitively, so "About Us" is rejected while
    /// "About our team" is not.
    /// </summary>
    private static readonly HashSet<string> StopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "home", "contact", "contact us", "about", "about us", "login", "log in", "sign in", "signin",
        "sign up", "signup", "register", "privacy", "privacy policy", "terms", "terms of service",
        "terms and conditions", "terms & conditions", "cookie policy", "cookies", "faq", "faqs",
        "search", "cart", "checkout", "my account", "account", "wishlist", "help", "support",
        "careers", "jobs", "press", "media kit", "sitemap", "disclaimer", "advertise",
        "advertise with us", "write for us", "subscribe", "newsletter", "rss", "feed", "menu",
        "close", "skip to content", "back to top", "page", "pages", "tag", "tags", "category",
        "categories", "author", "authors", "wp-content", "wp-admin", "wp-includes", "amp",
        "index", "archive", "archives", "cdn-cgi", "static", "assets", "images", "css", "js",
        "download", "downloads", "wp-json", "comments", "reply", "cookie", "signout", "sign out",
        "logout", "log out", "pricing", "learn more", "get started", "free trial", "book a demo",
        "request a demo", "contact sales", "customer support", "investor relations",
        "management team", "customer accounts", "premium support", "legal center", "join us",
        "register now",
    };

    /// <summary>Phrases that are CTAs below 26 characters and would otherwise slip through.</summary>
    private static readonly string[] CtaPrefixes =
    {
        "see all ", "see more", "all ", "download the ", "why choose", "start for free",
    };

    /// <summary>Known acronyms / abbreviations that should be uppercased instead of TitleCased.</summary>
    private static readonly HashSet<string> KnownAcronyms = new(StringComparer.OrdinalIgnoreCase)
    {
        "ai", "seo", "ux", "ui", "api", "faq", "diy", "b2b", "b2c", "usa", "uk", "nba", "nfl", "nhl",
        "mlb", "pc", "vr", "ar", "iot", "saas", "crm", "erp", "hr", "pr", "cpu", "gpu", "tv",
    };

    /// <summary>Guard against enormous sitemaps on very large publishers.</summary>
    private const int MaxSitemapUrlsToScan = 300;

    /// <summary>
    /// Keywords matched against class/id/role attributes that indicate a scope belongs to a language / region switcher;
    /// any anchors inside such scopes are skipped.
    /// </summary>
    private static readonly string[] NonContentScopeKeywords =
    {
        "locale", "region", "language", "country",
    };

    /// <summary>
    /// The anchor itself is depth 0, so the anchor and up to five of its ancestors are inspected.
    /// </summary>
    private const int NonContentScopeMaxDepth = 6;

    /// <returns>Flat list of raw candidate category texts harvested from the homepage only.</returns>
    public static List<string> ExtractFromHomepage(HtmlDocument homeDoc, string? host = null)
    {
        // Sources are appended in this order with no deduplication. CombineAndClean keeps the
        // first ten distinct entries, so nav links take precedence over path anchors and
        // breadcrumbs.
        var result = new List<string>();
        result.AddRange(ExtractNavLinks(homeDoc));
        result.AddRange(ExtractCategoryPathAnchors(homeDoc));
        result.AddRange(ExtractBreadcrumbs(homeDoc));

        // Drop candidates that contain the source-site brand token (e.g. "sportsgambler" for sportsgambler.com).
        var brand = ExtractBrandToken(host);
        // A null brand, from an empty host or a token shorter than three characters, leaves every
        // candidate in place. The match is a substring test, so any label containing the token is
        // dropped.
        if (brand is not null)
        {
            result = result
                .Where(r => !r.Contains(brand, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        return result;
    }

    /// <summary>
    /// Returns the leading brand token from a host name, e.g. "sportsgambler" for www.sportsgambler.com.
    /// Only tokens of 3+ characters are considered distinctive enough to use as a brand filter.
    /// </summary>
    private static string? ExtractBrandToken(string? host)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            return null;
        }
        var h = host!.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? host[4..] : host;
        var parts = h.Split('.');
        var brand = parts[0];
        return brand.Length >= 3 ? brand : null;
    }

    private static IEnumerable<string> ExtractNavLinks(HtmlDocument doc)
    {
        var anchors = new List<HtmlNode>();
        foreach (var scope in SelectNavScopeNodes(doc))
        {
            // A header that contains a nav is selected as two scopes, so the same anchor can be
            // collected twice; Distinct below removes these repeats by node reference.
            var inner = scope.SelectNodes(".//a");
            if (inner is not null) anchors.AddRange(inner);
        }

        foreach (var a in anchors.Distinct())
        {
            // Anchors in language or region switchers are skipped before their text is examined.
            if (IsInsideNonContentScope(a))
            {
                continue;
            }
            // InnerText includes the text of child elements, and DeEntitize turns entities such as
            // &amp; into characters before the checks run.
            var text = HtmlEntity.DeEntitize(a.InnerText)?.Trim() ?? string.Empty;
            if (!LooksLikeCategory(text)) continue;
            yield return NormalizeCasing(text);
        }
    }

    /// <summary>
    /// Walks up at most <see cref="NonContentScopeMaxDepth"/> ancestors checking each for locale/region/language/country tokens.
    /// </summary>
    private static bool IsInsideNonContentScope(HtmlNode node)
    {
        var cur = node;
        // The loop also stops at the document root, where ParentNode is null.
        for (var depth = 0; cur is not null && depth < NonContentScopeMaxDepth; depth++, cur = cur.ParentNode)
        {
            // Keywords are substring tests, so a class such as "regional-links" matches "region"
            // and hides every anchor beneath that element.
            var haystack = ((cur.GetAttributeValue("class", string.Empty)) + " " +
                            (cur.GetAttributeValue("id", string.Empty)) + " " +
                            (cur.GetAttributeValue("role", string.Empty))).ToLowerInvariant();
            if (NonContentScopeKeywords.Any(k => haystack.Contains(k)))
            {
                return true;
            }
        }
        return false;
    }

    private static List<HtmlNode> SelectNavScopeNodes(HtmlDocument doc)
    {
        var nodes = new List<HtmlNode>();

        foreach (var tag in new[] { "nav", "header" })
        {
            var tagMatches = doc.DocumentNode.SelectNodes($"//{tag}");
            if (tagMatches is not null) nodes.AddRange(tagMatches);
        }

        // Any element whose class, id or role contains "nav" or "menu" as a substring qualifies,
        // for example "navbar" or "menu-item".
        var attrMatches = doc.DocumentNode.SelectNodes("//*[@class or @id or @role]");
        if (attrMatches is not null)
        {
            foreach (var node in attrMatches)
            {
                var haystack = (node.GetAttributeValue("class", string.Empty) + " " +
                                node.GetAttributeValue("id", string.Empty) + " " +
                                node.GetAttributeValue("role", string.Empty)).ToLowerInvariant();
                if (haystack.Contains("nav") || haystack.Contains("menu"))
                {
                    nodes.Add(node);
                }
            }
        }

        // Removes nodes that were matched both by tag name and by attribute.
        return nodes.Distinct().ToList();
    }

    private static IEnumerable<string> ExtractCategoryPathAnchors(HtmlDocument doc)
    {
        // Every anchor on the page is scanned here, not only anchors inside navigation.
        var anchors = doc.DocumentNode.SelectNodes("//a[@href]");
        if (anchors is null)
        {
            yield break;
        }

        foreach (var a in anchors)
        {
            var href = a.GetAttributeValue("href", string.Empty);
            if (string.IsNullOrWhiteSpace(href))
            {
                continue;
            }

            if (!Uri.TryCreate(href, UriKind.RelativeOrAbsolute, out var uri))
            {
                continue;
            }

            // A relative Uri has no AbsolutePath, so the query and fragment are cut off by hand.
            // "/category/sports-news/?page=2" gives the segments category and sports-news.
            var path = uri.IsAbsoluteUri ? uri.AbsolutePath : href.Split('?', '#')[0];
            var segments = path.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
            // Both a section and a slug are needed; a bare "/category/" yields nothing.
            if (segments.Length < 2)
            {
                continue;
            }

            var section = segments[0];
            if (section.Equals("category", StringComparison.OrdinalIgnoreCase) ||
                section.Equals("categories", StringComparison.OrdinalIgnoreCase))
            {
                var text = HtmlEntity.DeEntitize(a.InnerText)?.Trim() ?? string.Empty;
                // Visible text is used when it passes the checks. Otherwise the slug is used with
                // hyphens turned into spaces: text longer than 25 characters on
                // "/category/sports-news" gives "sports news".
                var candidate = LooksLikeCategory(text) ? text : segments[1].Replace('-', ' ');
                // The slug can still fail the checks, for example when it contains digits.
                if (!LooksLikeCategory(candidate)) continue;
                yield return NormalizeCasing(candidate);
            }
        }
    }

    public static List<string> ExtractFromMetaTags(HtmlDocument doc)
    {
        var result = new List<string>();

        // translate lowercases the name in XPath 1.0, so "Keywords" and "KEYWORDS" both match.
        // Only the first matching meta element is read.
        var keywords = doc.DocumentNode
            .SelectSingleNode("//meta[translate(@name,'KEYWORDS','keywords')='keywords']")?
            .GetAttributeValue("content", (string?)null);
        if (!string.IsNullOrWhiteSpace(keywords))
        {
            // Comma-separated keywords are split and trimmed one by one; empty pieces are dropped
            // by RemoveEmptyEntries.
            result.AddRange(keywords.Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(s => HtmlEntity.DeEntitize(s)?.Trim() ?? string.Empty));
        }

        var articleSections = doc.DocumentNode.SelectNodes(
            "//meta[@property='article:section' or @property='og:article:section']");
        if (articleSections is not null)
        {
            foreach (var node in articleSections)
            {
                var section = node.GetAttributeValue("content", (string?)null);
                if (!string.IsNullOrWhiteSpace(section))
                {
                    result.Add(HtmlEntity.DeEntitize(section)?.Trim() ?? string.Empty);
                }
            }
        }

        // Values from both meta sources are filtered and recased together at the end.
        return result
            .Where(LooksLikeCategory)
            .Select(NormalizeCasing)
            .ToList();
    }

    private static IEnumerable<string> ExtractBreadcrumbs(HtmlDocument doc)
    {
        // translate makes the class and id tests case-insensitive. The itemtype test is exact and
        // accepts both the http and https forms of the schema.org type.
        var breadcrumbNodes = doc.DocumentNode.SelectNodes(
            "//*[contains(translate(@class,'BREADCRUMB','breadcrumb'),'breadcrumb') or " +
            "contains(translate(@id,'BREADCRUMB','breadcrumb'),'breadcrumb') or " +
            "@itemtype='https://schema.org/BreadcrumbList' or " +
            "@itemtype='http://schema.org/BreadcrumbList']");

        if (breadcrumbNodes is null)
        {
            yield break;
        }

        foreach (var crumb in breadcrumbNodes)
        {
            // Elements marked itemprop="name" are used only when the breadcrumb contains no
            // anchors at all.
            var links = crumb.SelectNodes(".//a") ?? crumb.SelectNodes(".//*[@itemprop='name']");
            if (links is null)
            {
                continue;
            }

            // Empty texts, such as those of icon-only links, are dropped before positions are
            // counted. For Home > Sports > Football > Article the loop yields Sports and Football;
            // a trail with fewer than three texts yields nothing.
            var texts = links.Select(l => HtmlEntity.DeEntitize(l.InnerText)?.Trim() ?? string.Empty)
                .Where(t => t.Length > 0)
                .ToList();

            // Skip the first crumb (site name / root) and the last (the current page); what remains are
            // intermediate path segments, which are the most likely category candidates.
            for (var i = 1; i < texts.Count - 1; i++)
            {
                if (!LooksLikeCategory(texts[i])) continue;
                yield return NormalizeCasing(texts[i]);
            }
        }
    }

    public static async Task<List<string>> ExtractFromSitemapAsync(
        string homeUrl,
        HttpFetchService fetch,
        CancellationToken ct)
    {
        // Any exception, including cancellation through ct, ends in an empty list instead of being
        // thrown.
        try
        {
            // ?? falls through only on null, so an empty body from sitemap.xml does not lead to
            // trying sitemap_index.xml.
            var sitemapContent = await fetch.GetStringWithFallbackAsync(CombineUrl(homeUrl, "/sitemap.xml"), ct).ConfigureAwait(false)
                                 ?? await fetch.GetStringWithFallbackAsync(CombineUrl(homeUrl, "/sitemap_index.xml"), ct).ConfigureAwait(false);

            if (string.IsNullOrWhiteSpace(sitemapContent))
            {
                return new List<string>();
            }

            // The capture excludes whitespace and '<', and only the first 300 entries are kept.
            var locLines = Regex.Matches(sitemapContent, @"<loc>\s*([^<\s]+)\s*</loc>", RegexOptions.IgnoreCase)
                .Select(m => m.Groups[1].Value)
                .Take(MaxSitemapUrlsToScan)
                .ToList();

            if (locLines.Count == 0)
            {
                return new List<string>();
            }

            // When every entry ends in .xml the file is treated as an index. The child sitemap
            // chosen is the first whose URL contains "categor", then the first containing "post",
            // then the first entry.
            if (locLines.All(l => l.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)))
            {
                var subSitemap = locLines.FirstOrDefault(l => l.Contains("categor", StringComparison.OrdinalIgnoreCase))
                                  ?? locLines.FirstOrDefault(l => l.Contains("post", StringComparison.OrdinalIgnoreCase))
                                  ?? locLines[0];
                var subContent = await fetch.GetStringWithFallbackAsync(subSitemap, ct).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(subContent))
                {
                    return new List<string>();
                }

                // The child's entries replace the index entries. Only one level is followed; .xml
                // entries inside the child are parsed as ordinary URLs.
                locLines = Regex.Matches(subContent, @"<loc>\s*([^<\s]+)\s*</loc>", RegexOptions.IgnoreCase)
                    .Select(m => m.Groups[1].Value)
                    .Take(MaxSitemapUrlsToScan)
                    .ToList();
            }

            var explicit_ = new List<string>();
            var pathCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            foreach (var u in locLines)
            {
                // Relative or malformed loc values are skipped.
                if (!Uri.TryCreate(u, UriKind.Absolute, out var uri))
                {
                    continue;
                }
                var segments = uri.AbsolutePath.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
                if (segments.Length < 2)
                {
                    continue;
                }

                // Explicit category paths are added once per URL, so duplicates are possible here;
                // CombineAndClean removes them later.
                if (segments[0].Equals("category", StringComparison.OrdinalIgnoreCase) ||
                    segments[0].Equals("categories", StringComparison.OrdinalIgnoreCase))
                {
                    var candidate = segments[1].Replace('-', ' ');
                    if (LooksLikeCategory(candidate))
                    {
                        explicit_.Add(NormalizeCasing(candidate));
                    }
                }
                else if (!IsDateLikeSegment(segments[0]))
                {
                    // The first segment counts as a section name only when it is not numeric like
                    // a date part, and only after it passes the category checks.
                    var prefix = segments[0].Replace('-', ' ');
                    if (LooksLikeCategory(prefix))
                    {
                        // Keys compare case-insensitively, so the casing seen first is kept as the
                        // key.
                        pathCounts[prefix] = pathCounts.GetValueOrDefault(prefix) + 1;
                    }
                }
            }

            // A prefix must occur in at least three URLs: "/news/a", "/news/b" and "/news/c" give
            // "News". Explicit categories come first in the result.
            var frequent = pathCounts.Where(kv => kv.Value >= 3).Select(kv => NormalizeCasing(kv.Key));
            return explicit_.Concat(frequent).ToList();
        }
        catch
        {
            return new List<string>();
        }
    }

    public static List<string> CombineWithFallback(
        IEnumerable<string> primary,
        IEnumerable<string> fallback)
    {
        var combined = CombineAndClean(primary);
        // The fallback is used only when the primary list is empty after cleaning, never to top up
        // a short list.
        return combined.Count > 0 ? combined : CombineAndClean(fallback);
    }

    public static List<string> CombineAndClean(IEnumerable<string> raw)
    {
        // Deduplication ignores case and keeps the first spelling seen.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var cleaned = new List<string>();

        foreach (var r in raw)
        {
            var trimmed = (r ?? string.Empty).Trim();
            if (trimmed.Length == 0) continue;
            if (!LooksLikeCategory(trimmed)) continue;
            if (!seen.Add(trimmed)) continue;

            cleaned.Add(trimmed);
            // Stops at ten entries; later candidates are not examined.
            if (cleaned.Count >= 10)
            {
                break;
            }
        }

        return cleaned;
    }

    private static bool LooksLikeCategory(string text)
    {
        text = text.Trim();
        // Allowed length after trimming is 1 to 25 characters.
        if (text.Length > 25 || text.Length == 0)
        {
            return false;
        }

        if (StopWords.Contains(text))
        {
            return false;
        }

        // Any digit rejects the text, which also rules out years and counts.
        if (text.Any(char.IsDigit))
        {
            return false;
        }

        // "http" anywhere in the text, or an '@', points to a URL or email address.
        if (text.Contains('@') || text.Contains("http", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (text.Contains('?'))
        {
            return false;
        }

        // Prefixes such as "See all sports" are rejected; the "all " prefix also rejects "All
        // Sports".
        if (CtaPrefixes.Any(p => text.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        var wordCount = text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
        // Texts of four or more words are rejected, for example "Best Places To Travel".
        if (wordCount > 3)
        {
            return false;
        }

        return true;
    }

    private static bool IsDateLikeSegment(string segment)
    {
        // Four-digit and one- or two-digit numeric segments count; a three-digit segment does not.
        if (segment.Length == 4 && segment.All(char.IsDigit))
        {
            return true;
        }

        if ((segment.Length == 1 || segment.Length == 2) && segment.All(char.IsDigit))
        {
            return true;
        }

        return false;
    }

    private static string NormalizeCasing(string text)
    {
        text = text.Trim();

        // A text that is a known acronym on its own is uppercased: "seo" gives "SEO".
        if (KnownAcronyms.Contains(text))
        {
            return text.ToUpperInvariant();
        }

        // Short text already in capitals, with at least one letter, is kept as written, so "CNN"
        // is not turned into "Cnn".
        if (text.Length <= 4 && text == text.ToUpperInvariant() && text.Any(char.IsLetter))
        {
            return text;
        }

        var parts = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var mapped = parts.Select(w =>
        {
            if (!KnownAcronyms.Contains(w))
            {
                // Every word after the first letter is lowercased, so "digital marketing seo"
                // becomes "Digital Marketing SEO" and "e-commerce" becomes "E-commerce".
                return char.ToUpperInvariant(w[0]) + w[1..].ToLowerInvariant();
            }
            return w.ToUpperInvariant();
        });
        return string.Join(' ', mapped);
    }

    private static string CombineUrl(string homeUrl, string path)
    {
        // Trailing slashes are trimmed so that a home URL ending in '/' and a path starting with
        // '/' meet at a single slash.
        return homeUrl.TrimEnd('/') + path;
    }
}
