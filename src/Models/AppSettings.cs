/*
 * Root of the user settings: sending accounts, the last-used delay range, data folders and one
 * section object per feature. Every property has a default, so a new instance is complete, and
 * both folder paths resolve under the user's roaming application-data directory when the object is
 * built.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace JALLETO.App.Models;

public class AppSettings
{
    public List<EmailAccount> EmailAccounts { get; set; } = new();

    /// <summary>
    /// Defaults form a 10 to 30 second range; the two ends are stored as independent values.
    /// </summary>
    public int LastUsedMinDelaySeconds { get; set; } = 10;

    public int LastUsedMaxDelaySeconds { get; set; } = 30;

    public string EmailHistoryFolderPath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "JALLETO",
        "email_history");

    public string CampaignDataFolderPath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "JALLETO",
        "campaign_data");

    /// <summary>
    /// Sections with a CreateDefault factory take their defaults from it, while Ai, Tracking and
    /// Update use plain constructors.
    /// </summary>
    public ScoringSettings Scoring { get; set; } = ScoringSettings.CreateDefault();

    public CrawlSettings Crawl { get; set; } = CrawlSettings.CreateDefault();

    public AiSettings Ai { get; set; } = new();

    public NegotiationSettings Negotiation { get; set; } = NegotiationSettings.CreateDefault();

    public OutreachSettings Outreach { get; set; } = OutreachSettings.CreateDefault();

    public TrackingSettings Tracking { get; set; } = new();

    // Email Tracker "New Opens" badge: last total open count the user
    // acknowledged. 0 default = "never marked seen".
    public int EmailTrackerLastSeenOpenTotal { get; set; }

    // Per-account "already-seen" open totals, keyed by account email address.
    public Dictionary<string, int> EmailTrackerLastSeenOpenTotalPerAccount { get; set; } = new();

    public UpdateSettings Update { get; set; } = new();
}
