/*
 * Routes clicks from buttons inside templated rows to commands on the view model's EmailTracker,
 * and passes the row's bound item as the command parameter. Each handler acts only when the
 * button's DataContext has the expected item type and the control's DataContext is an
 * EmailSenderViewModel. Otherwise the click is ignored.
 */
#nullable enable

using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using JALLETO.App.Models;
using JALLETO.App.Services;
using JALLETO.App.ViewModels;

namespace JALLETO.App.Views;

public partial class EmailSenderView : System.Windows.Controls.UserControl
{
    public EmailSenderView()
    {
        InitializeComponent();
    }

    private void AccountButton_Click(object sender, RoutedEventArgs e)
    {
        // The button's DataContext is the template item, an AccountPickerRow, so the command
        // receives the row's Account rather than the row itself.
        if (sender is Button b && b.DataContext is AccountPickerRow row && DataContext is EmailSenderViewModel vm)
            vm.EmailTracker.SelectAccountCommand.Execute(row.Account);
    }

    private void CopyTrackedEmailButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button b && b.DataContext is TrackedEmail tr && DataContext is EmailSenderViewModel vm)
            vm.EmailTracker.CopyTrackedEmailCommand.Execute(tr);
    }

    private void ViewOpensButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button b && b.DataContext is TrackedEmail tr && DataContext is EmailSenderViewModel vm)
            vm.EmailTracker.ShowVisitsCommand.Execute(tr);
    }

    private void ExcludeOpenButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button b && b.DataContext is TrackedEmail tr && DataContext is EmailSenderViewModel vm)
            vm.EmailTracker.ExcludeOpenCommand.Execute(tr);
    }
}
