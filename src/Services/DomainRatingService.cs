namespace JALLETO.App.Services;

/// <summary>
/// Domain Rating lookups through the licensing server (<see cref="LicensingService.GetDomainRatingsAsync"/>,
/// dr.php) for the signed-in session.
/// </summary>
public class DomainRatingService
{
    private readonly LicensingService _licensing;
    private readonly string _sessionToken;

    public DomainRatingService(LicensingService licensing, string sessionToken)
    {
        _licensing = licensing;
        _sessionToken = sessionToken;
    }

    /// <summary>
    /// The bare host a rating is kept under: lower-case, without scheme, "www.", port, path or a
    /// trailing dot. "https://www.Example.com/contact" gives "example.com".
    /// </summary>
    public static string Normalize(string domain)
    {
        var d = (domain ?? string.Empty).Trim().ToLowerInvariant();
        var scheme = d.IndexOf("://", StringComparison.Ordinal);
        if (scheme >= 0) d = d[(scheme + 3)..];
        d = d.Split('/', '?', '#')[0].Split(':')[0].TrimEnd('.');
        return d.StartsWith("www.", StringComparison.Ordinal) ? d[4..] : d;
    }

    /// <summary>
    /// Ratings keyed by <see cref="Normalize"/>d domain, for the domains the server rated. One request
    /// for all of them; a refused request gives an empty map and a failed one throws.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, double>> GetRatingsAsync(IEnumerable<string> domains)
    {
        var list = domains.Select(Normalize).Where(d => d.Length > 0).Distinct().ToList();
        var ratings = new Dictionary<string, double>();
        if (list.Count == 0) return ratings;

        var response = await _licensing.GetDomainRatingsAsync(_sessionToken, list, CancellationToken.None).ConfigureAwait(false);
        if (response is { Success: true })
            foreach (var (domain, rating) in response.Ratings)
                ratings[Normalize(domain)] = rating;
        return ratings;
    }
}
