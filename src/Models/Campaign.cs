/*
 * Holds one email campaign's setup and its running delivery and engagement counters. The base
 * class and the source generator turn each marked field into a property that raises change
 * notifications, so bound views refresh. Changing SentCount also raises notifications for
 * ProgressDisplay and OpenRateDisplay, and changing UniqueOpenCount does the same for
 * OpenRateDisplay. The display strings are computed on each read rather than stored.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace JALLETO.App.Models;

public partial class Campaign : ObservableObject
{
    /// <summary>
    /// A new 32-character hex string without hyphens ("N" format) is made for each instance;
    /// deserialized data replaces it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "New Campaign";
    public DateTime CreatedDate { get; set; } = DateTime.Now;

    [ObservableProperty]
    private CampaignStatus _status;

    public string TemplateId { get; set; }
    public string ProspectListId { get; set; }
    public List<string> AccountEmails { get; set; } = new List<string>();
    /// <summary>
    /// Adding to or removing from these lists raises no change notification, so AccountsDisplay is
    /// not refreshed when AccountEmails changes.
    /// </summary>
    public List<string> SentToEmails { get; set; } = new List<string>();
    public List<string> ExcludedLeadEmails { get; set; } = new List<string>();
    public List<Lead> AdditionalLeads { get; set; } = new List<Lead>();
    public bool TrackingEnabled { get; set; }
    public bool FollowUpEnabled { get; set; }
    public DateTime? FollowUpFromDate { get; set; }
    public DateTime? FollowUpToDate { get; set; }
    public string FollowUpTemplateId { get; set; }
    public bool FollowUpServerSideEnabled { get; set; }
    public bool FollowUpServerSideSyncConfirmed { get; set; }

    /// <summary>Send From name override per account (account email -> alias).</summary>
    public Dictionary<string, string> FromAliasByAccount { get; set; } = new Dictionary<string, string>();

    // === Sending & Follow-up Configuration ===
    public int MinDelaySeconds { get; set; } = 10;
    /// <summary>
    /// Nothing here checks that MinDelaySeconds is at most MaxDelaySeconds.
    /// </summary>
    public int MaxDelaySeconds { get; set; } = 30;
    public List<FollowUpStep> FollowUpSteps { get; set; } = new List<FollowUpStep>();

    // === Snapshots ===
    public int TotalLeadsSnapshot { get; set; }

    // === Progress Tracking ===
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProgressDisplay))]
    [NotifyPropertyChangedFor(nameof(OpenRateDisplay))]
    private int _sentCount;

    /// <summary>
    /// These counters raise notifications only for themselves.
    /// </summary>
    [ObservableProperty] private int _bounceCount;
    [ObservableProperty] private int _operationalFailureCount;
    [ObservableProperty] private int _openCount;
    /// <summary>
    /// For example, 3 unique opens out of 8 sent gives OpenRateDisplay "37.5%", and zero sent gives
    /// "0%" instead of dividing by zero.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OpenRateDisplay))]
    private int _uniqueOpenCount;
    [ObservableProperty] private int _clickCount;
    [ObservableProperty] private int _uniqueClickCount;
    [ObservableProperty] private int _replyCount;

    // === Display Properties ===
    public string ProgressDisplay => $"{SentCount}/{TotalLeadsSnapshot} sent";

    /// <summary>
    /// An empty AccountEmails list shows a dash.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string AccountsDisplay => AccountEmails.Count > 0 ? string.Join(", ", AccountEmails) : "—";

    /// <summary>
    /// Starts as a dash until it is set.
    /// </summary>
    [ObservableProperty]
    [System.Text.Json.Serialization.JsonIgnore]
    private string _templateNameDisplay = "—";

    [ObservableProperty]
    [System.Text.Json.Serialization.JsonIgnore]
    private string _prospectListNameDisplay = "—";

    /// <summary>Open rate = unique opens / sent.</summary>
    public string OpenRateDisplay => $"{(SentCount == 0 ? 0.0 : 100.0 * UniqueOpenCount / SentCount):0.#}%";
}
