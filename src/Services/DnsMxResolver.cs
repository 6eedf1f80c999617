using DnsClient;

namespace JALLETO.App.Services;

/// <summary>Looks up a domain's mail exchangers through the system's DNS resolver.</summary>
public class DnsMxResolver
{
    /// <summary>One MX record: <see cref="Exchange"/> is the host name to connect to on port 25.</summary>
    public record MxRecord(string Exchange, int Preference);

    private readonly LookupClient _lookup = new();

    /// <summary>
    /// The domain's MX records, most preferred (lowest value) first. A domain that does not exist or
    /// has no MX records gives an empty list; a failed lookup (no DNS answer) throws, a cancelled one
    /// OperationCanceledException.
    /// </summary>
    public async Task<IReadOnlyList<MxRecord>> ResolveAsync(string domain, CancellationToken ct)
    {
        IDnsQueryResponse response;
        try
        {
            response = await _lookup.QueryAsync(domain, QueryType.MX, cancellationToken: ct).ConfigureAwait(false);
        }
        catch (DnsResponseException) when (ct.IsCancellationRequested)
        {
            // DnsClient reports a cancelled lookup as a failed one.
            throw new OperationCanceledException(ct);
        }
        return response.Answers.MxRecords()
            .Select(r => new MxRecord(r.Exchange.Value.TrimEnd('.'), r.Preference))
            .Where(r => r.Exchange.Length > 0)
            .OrderBy(r => r.Preference)
            .ToList();
    }
}
