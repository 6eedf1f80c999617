/*
 * Code-behind for a user control that saves the bound view model's accounts whenever its warm-up
 * dropdown selection changes.
 */
using System.Windows.Controls;
using JALLETO.App.ViewModels;

namespace JALLETO.App.Views;

public partial class SendingAccountsView : UserControl
{
    public SendingAccountsView()
    {
        InitializeComponent();
    }

    private void WarmupCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Persist immediately when the user changes the dropdown.
        if (DataContext is not SendingAccountsViewModel vm)
        {
            // Without a SendingAccountsViewModel as DataContext, nothing is saved.
            return;
        }

        vm.PersistAccountsCommand.Execute(null);
    }
}
