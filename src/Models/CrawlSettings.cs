/*
 * Crawl limits: concurrent domains, per-request timeout in seconds, and an optional delay in
 * milliseconds.
 */
namespace JALLETO.App.Models;

public class CrawlSettings
{
    public int MaxConcurrentDomains { get; set; } = 8;
    public int RequestTimeoutSeconds { get; set; } = 15;
    public int PoliteDelayMs { get; set; } = 500;

    public static CrawlSettings CreateDefault() => new();

    public bool UsePoliteDelay { get; set; }
}
