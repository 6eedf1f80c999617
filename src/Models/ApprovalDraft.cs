using System;
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace JALLETO.App.Models;

// A negotiation-hub entry: one publisher reply thread and the drafted response to it.
public partial class ApprovalDraft : ObservableObject
{
    /// <summary>
    /// Identifies the reply thread this draft belongs to.
    /// </summary>
    public string ThreadId { get; set; } = string.Empty;

    // The full back-and-forth thread; empty (not null) so the UI can bind
    // without null-checking.
    [JsonIgnore]
    public ObservableCollection<ThreadMessageDisplayItem> ThreadMessages { get; } = new();

    public string Domain { get; set; } = string.Empty;

    public string PublisherEmail { get; set; } = string.Empty;

    // The publisher reply this draft responds to, verbatim.
    public string OriginalReplyBody { get; set; } = string.Empty;

    public string OriginalReplySubject { get; set; } = string.Empty;

    public string IncomingMessageId { get; set; } = string.Empty;

    public DateTime LatestMessageDate { get; set; }

    [ObservableProperty]
    private string _suggestedResponse = string.Empty;

    [ObservableProperty]
    private string _classificationLabel = string.Empty;

    /// <summary>
    /// Typed as object and excluded from JSON, so it is lost when drafts are saved and reloaded.
    /// </summary>
    [JsonIgnore]
    public object? EngineResult { get; set; }

    /// <summary>
    /// Null means no offer was suggested, which is different from an offer of zero.
    /// </summary>
    [ObservableProperty]
    private decimal? _suggestedOfferAmount;

    [ObservableProperty]
    private bool _wasAiGenerated;

    [ObservableProperty]
    private bool _hasDraft;

    [ObservableProperty]
    private bool _isNewReply;

    /// <summary>
    /// Derived from HasDraft; the partial method below raises its change notification.
    /// </summary>
    public bool NoDraftYet => !HasDraft;

    // Drives the "No Draft Yet" badge visibility.
    partial void OnHasDraftChanged(bool value) => OnPropertyChanged(nameof(NoDraftYet));

    /// <summary>
    /// Selection is view state only and is never written out.
    /// </summary>
    [ObservableProperty]
    [property: JsonIgnore]
    private bool _isSelected;

    // True while this draft's AI-suggested reply is being generated.
    [ObservableProperty]
    [property: JsonIgnore]
    private bool _isGenerating;
}
