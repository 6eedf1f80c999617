/*
 * Holds one publisher negotiation thread as bindable state, where toolkit-generated properties
 * raise change notifications and StatusLabel is derived text kept in step with Status.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace JALLETO.App.Models;

public partial class DealThread : ObservableObject
{
    [ObservableProperty]
    private ThreadStatus _status;

    [ObservableProperty]
    private decimal? _publisherQuote;

    [ObservableProperty]
    private decimal? _lastOfferAmount;

    [ObservableProperty]
    private int _negotiationRound;

    public string StatusLabel => ThreadStatusDisplay.ToLabel(Status);

    /// <summary>
    /// Runs after the generated Status setter so that bound views also refresh StatusLabel.
    /// </summary>
    partial void OnStatusChanged(ThreadStatus value)
    {
        OnPropertyChanged(nameof(StatusLabel));
    }

    /// <summary>
    /// This is a plain property with no notification, and each new thread gets a fresh GUID as 32
    /// hex digits without hyphens.
    /// </summary>
    public string Id { get; set; } = System.Guid.NewGuid().ToString("N");

    [ObservableProperty]
    private string _domain = string.Empty;

    [ObservableProperty]
    private string _publisherEmail = string.Empty;

    [ObservableProperty]
    private string _accountEmail = string.Empty;

    [ObservableProperty]
    private string _subject = string.Empty;

    [ObservableProperty]
    private string _rootMessageId = string.Empty;

    [ObservableProperty]
    private System.DateTime _createdDate = System.DateTime.Now;

    [ObservableProperty]
    private System.DateTime _lastActivityDate = System.DateTime.Now;

    [ObservableProperty]
    private string _note = string.Empty;

    public List<ThreadMessage> Messages { get; set; } = new();
}
