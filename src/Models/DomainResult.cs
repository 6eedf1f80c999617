/*
 * Holds the bindable result of looking up one domain, and regenerates its derived display texts
 * whenever the rating or source changes.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace JALLETO.App.Models;

public partial class DomainResult : ObservableObject
{
    [ObservableProperty]
    private string _domain = string.Empty;

    [ObservableProperty]
    private double? _domainRating;

    /// <summary>
    /// Shows at most one decimal, so 42.0 becomes "42" and 7.56 becomes "7.6", and a missing rating
    /// shows as empty text.
    /// </summary>
    public string DomainRatingLabel => DomainRating?.ToString("0.#") ?? string.Empty;

    /// <summary>
    /// The derived label has no field of its own, so this hook and OnSourceChanged raise its
    /// notification.
    /// </summary>
    partial void OnDomainRatingChanged(double? value) => OnPropertyChanged(nameof(DomainRatingLabel));

    [ObservableProperty]
    private string _bestEmail = string.Empty;

    [ObservableProperty]
    private string _sourcePageUrl = string.Empty;

    [ObservableProperty]
    private SourceLocation? _source;

    /// <summary>
    /// With no source set this is empty text rather than a label.
    /// </summary>
    public string SourceLabel => Source.HasValue ? SourceLocationDisplay.ToLabel(Source.Value) : string.Empty;

    partial void OnSourceChanged(SourceLocation? value) => OnPropertyChanged(nameof(SourceLabel));

    [ObservableProperty]
    private double _confidenceScore;

    [ObservableProperty]
    private VerificationStatus _verificationStatus;

    [ObservableProperty]
    private string _verificationNote = string.Empty;

    [ObservableProperty]
    private DiscoveryStatus _status;

    [ObservableProperty]
    private string _note = string.Empty;

    [ObservableProperty]
    private System.DateTime? _dateFound;

    [ObservableProperty]
    private int _candidatesFound;

    /// <summary>
    /// Assigning a new list raises a notification, but adding to or removing from the current list
    /// does not.
    /// </summary>
    [ObservableProperty]
    private List<string> _categories = new();
}
