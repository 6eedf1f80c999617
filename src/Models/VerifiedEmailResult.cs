using CommunityToolkit.Mvvm.ComponentModel;

namespace JALLETO.App.Models;

/// <summary>One row of the email verifier: an address and the outcome of its MX and SMTP checks.</summary>
public partial class VerifiedEmailResult : ObservableObject
{
    public string Email { get; init; } = string.Empty;

    /// <summary>Everything after the last '@', lower-cased; empty for an address without one.</summary>
    public string Domain => Email.Contains('@') ? Email[(Email.LastIndexOf('@') + 1)..].Trim().ToLowerInvariant() : string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsChecked))]
    private VerificationStatus _status;

    [ObservableProperty]
    private bool _hasMxRecord;

    [ObservableProperty]
    private bool _smtpAccepted;

    [ObservableProperty]
    private bool _isRole;

    [ObservableProperty]
    private double _riskScore;

    [ObservableProperty]
    private string _note = string.Empty;

    [ObservableProperty]
    private System.DateTime? _dateVerified;

    /// <summary>True once the row has a verdict (Valid, Risky or Invalid), i.e. its MX, SMTP and risk values mean something.</summary>
    public bool IsChecked => Status is VerificationStatus.Valid or VerificationStatus.Risky or VerificationStatus.Invalid;
}
