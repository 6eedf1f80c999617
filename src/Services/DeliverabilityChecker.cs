using HtmlAgilityPack;

namespace JALLETO.App.Services;

/// <summary>
/// Estimates whether Gmail would file a template under Promotions for heavy styling: many text
/// colours, fonts or sizes, images, many links, or little text beside the images. Runs on every
/// keystroke of the template editor, so it only reads the HTML it is given.
/// </summary>
public static class DeliverabilityChecker
{
    // The editor's HTML always carries one wrapper font, size and colour, so a plain body already
    // shows one colour, one font and one size. A link's colours (the anchor's and its text's) are
    // not counted.
    private const int MaxPlainColors = 2;
    private const int MaxPlainFonts = 2;
    private const int MaxPlainSizes = 2;
    private const int MaxPlainLinks = 3;
    private const int MinTextBesideImages = 100;

    /// <summary>The subject is not scored; the assessment is of the body's styling.</summary>
    public static DeliverabilityResult Assess(string subject, string bodyHtml, string plainText)
    {
        var doc = new HtmlDocument();
        doc.LoadHtml(bodyHtml ?? string.Empty);

        var colors = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var fonts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var sizes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var node in doc.DocumentNode.Descendants().Where(n => n.Attributes.Contains("style")))
        {
            var style = HtmlEntity.DeEntitize(node.GetAttributeValue("style", string.Empty));
            foreach (var declaration in style.Split(';'))
            {
                var parts = declaration.Split(':', 2);
                if (parts.Length != 2) continue;
                var value = parts[1].Trim();
                switch (parts[0].Trim().ToLowerInvariant())
                {
                    case "color": if (!node.AncestorsAndSelf("a").Any()) colors.Add(value); break;
                    case "font-family": fonts.Add(value); break;
                    case "font-size": sizes.Add(value); break;
                }
            }
        }

        var images = doc.DocumentNode.Descendants("img").Count();
        var links = doc.DocumentNode.Descendants("a").Count(a => a.Attributes.Contains("href"));

        var score = 100;
        var reasons = new List<string>();
        void Penalise(bool when, int points, string reason)
        {
            if (!when) return;
            score -= points;
            reasons.Add(reason);
        }

        Penalise(colors.Count > MaxPlainColors, 15, $"{colors.Count} text colours");
        Penalise(fonts.Count > MaxPlainFonts, 15, $"{fonts.Count} fonts");
        Penalise(sizes.Count > MaxPlainSizes, 10, $"{sizes.Count} font sizes");
        // Each image costs 10 points, at most 30.
        Penalise(images > 0, Math.Min(30, 10 * images), images == 1 ? "an image" : $"{images} images");
        Penalise(links > MaxPlainLinks, 10, $"{links} links");
        Penalise(images > 0 && (plainText ?? string.Empty).Trim().Length < MinTextBesideImages, 15, "little text beside the images");

        score = Math.Max(0, score);
        var risk = score >= 80 ? "low" : score >= 60 ? "medium" : "high";
        return new DeliverabilityResult(score, risk, risk != "low", reasons);
    }
}
