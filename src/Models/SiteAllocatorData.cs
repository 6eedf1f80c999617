/*
 * Stored data for allocating sites: the site collection, extra column names, header labels for the
 * six fixed columns, and a log of which site was sent for which client from which email account.
 */
using System.Collections.ObjectModel;

namespace JALLETO.App.Models;

public class SiteAllocatorData
{
    public ObservableCollection<Site> Sites { get; set; } = new();
    public List<string> CustomColumns { get; set; } = new();

    public string UrlColumnLabel { get; set; } = "SITE URL";
    public string DaColumnLabel { get; set; } = "DA";
    public string DrColumnLabel { get; set; } = "DR";
    public string TrafficColumnLabel { get; set; } = "TRAFFIC";
    public string NicheColumnLabel { get; set; } = "NICHE/CATEGORY";
    public string NotesColumnLabel { get; set; } = "NOTES";
    public List<SiteUsageLogEntry> UsageLog { get; set; } = new();
}

public class SiteUsageLogEntry
{
    public string SiteUrl { get; set; } = string.Empty;
    public string ClientName { get; set; } = string.Empty;
    public string EmailAccount { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to local time at construction.
    /// </summary>
    public DateTime SentAt { get; set; } = DateTime.Now;
}
