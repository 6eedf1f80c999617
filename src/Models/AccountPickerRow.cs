using CommunityToolkit.Mvvm.ComponentModel;

namespace JALLETO.App.Models;

// Wraps EmailAccount with view-local state for the account picker.
public partial class AccountPickerRow : ObservableObject
{
    public AccountPickerRow(EmailAccount account)
    {
        Account = account;
    }

    public EmailAccount Account { get; }

    /// <summary>
    /// Observable so the picker updates this count in place; Account itself is fixed at
    /// construction.
    /// </summary>
    [ObservableProperty]
    private int _newOpensCount;
}
