using System.Collections.Concurrent;

namespace JALLETO.App.Services;

/// <summary>
/// One scan's memory of fetched pages, keyed by address: a page that several links or domains of
/// the scan lead to is fetched once. A new instance per scan, so nothing outlives it.
/// </summary>
public class DiscoveryCacheService
{
    private readonly ConcurrentDictionary<string, Task<HttpFetchService.FetchResult>> _pages = new();

    /// <summary>The cached fetch of <paramref name="url"/>, or the one <paramref name="fetch"/> starts now.</summary>
    public Task<HttpFetchService.FetchResult> GetOrAddPageAsync(string url, Func<string, Task<HttpFetchService.FetchResult>> fetch)
        => _pages.GetOrAdd(url, fetch);
}
