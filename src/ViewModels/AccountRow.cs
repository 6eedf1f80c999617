using CommunityToolkit.Mvvm.ComponentModel;
using JALLETO.App.Models;

namespace JALLETO.App.ViewModels;

/// <summary>
/// Per-account row shown during a launch. Lets the user override quota and assign
/// a template/list per account instead of using one shared mailing list.
/// </summary>
public partial class AccountRow : ObservableObject
{
    /// <summary>
    /// Init-only and not observable, so it must be set when the row is created and the view never
    /// sees it change.
    /// </summary>
    public EmailAccount Account { get; init; } = null!;

    [ObservableProperty] private Campaign _campaign = null!;

    [ObservableProperty] private string _templateName = "—";
    [ObservableProperty] private string _listName = "—";
    [ObservableProperty] private int _effectiveDailyLimit;
    [ObservableProperty] private string _statusText = "Idle";
    [ObservableProperty] private int _sentToday;
}
