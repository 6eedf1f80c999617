using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using JALLETO.App.Models;

namespace JALLETO.App.ViewModels;

/// <summary>
/// Wrapper for EmailAccount in the selection list.
/// Tracks the check state and the chosen From address.
/// </summary>
public partial class SelectableAccount : ObservableObject
{
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private FromAddressOption _selectedFromOption;

    public EmailAccount Account { get; init; } = null!;

    /// <summary>
    /// Computed on read and never raised through PropertyChanged, so a binding keeps the value it
    /// read even after FromOptions changes. One option or none means there is no choice to show.
    /// </summary>
    public bool HasFromOptions => FromOptions.Count > 1;

    /// <summary>From addresses offered for this sender. A single option means
    /// "no choice".</summary>
    public ObservableCollection<FromAddressOption> FromOptions { get; } = new();
}

public class FromAddressOption
{
    // The combo box shows the display text; only the address sends mail.
    // Keeping display as a string lets the caller format it as needed.
    public string Address { get; init; } = null!;
    public string Display { get; init; } = string.Empty;
    /// <summary>
    /// A combo box with no DisplayMemberPath shows ToString, so an empty Display shows as a blank
    /// entry.
    /// </summary>
    public override string ToString() => Display;
}
