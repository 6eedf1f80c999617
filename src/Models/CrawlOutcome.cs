using System.Collections.Generic;

namespace JALLETO.App.Models;

/// <summary>Single-domain crawl result.</summary>
public record CrawlOutcome(
    DiscoveryStatus Status,
    ScoredEmail? Best,
    int CandidatesFound,
    string? Note,
    IReadOnlyList<ScoredEmail>? All = null,
    IReadOnlyList<string>? Categories = null);
