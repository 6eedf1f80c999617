/*
 * Turns button clicks in the all-campaigns list into commands on the AllCampaignsViewModel. Each
 * row button finds its email row through its own DataContext and the view model through the
 * control's DataContext, then runs the matching command with that row. The two account-filter
 * buttons run their commands with no argument and then uncheck AccountFilterToggle.
 */
using System.Windows;
using System.Windows.Controls;
using JALLETO.App.Models;
using JALLETO.App.ViewModels;

namespace JALLETO.App.Views
{
    public partial class AllCampaignsView : UserControl
    {
        public AllCampaignsView()
        {
            InitializeComponent();
        }

        private void CopyEmailButton_Click(object sender, RoutedEventArgs e)
        {
            // The button's DataContext is the templated row it sits in. If it isn't an
            // AllCampaignsEmailRow, or no AllCampaignsViewModel is attached, the click does
            // nothing.
            if (sender is Button button &&
                button.DataContext is AllCampaignsEmailRow row &&
                DataContext is AllCampaignsViewModel vm)
            {
                vm.CopyOneCommand.Execute(row);
            }
        }

        private void ViewOpensButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button &&
                button.DataContext is AllCampaignsEmailRow row &&
                DataContext is AllCampaignsViewModel vm)
            {
                // AllCampaignsEmailRow inherits TrackedEmail, so no override needed.
                vm.ShowVisitsCommand.Execute(row);
            }
        }

        private void ExcludeOpenButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button &&
                button.DataContext is AllCampaignsEmailRow row &&
                DataContext is AllCampaignsViewModel vm)
            {
                vm.ExcludeOpenCommand.Execute(row);
            }
        }

        private void ApplyAccountFilterButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is AllCampaignsViewModel vm)
            {
                vm.ApplyAccountFilterCommand.Execute(null);
            }
            // This runs even when no view model is attached, so the toggle is always unchecked
            // after Apply.
            AccountFilterToggle.IsChecked = false;
        }

        private void ClearAccountFilterButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is AllCampaignsViewModel vm)
            {
                vm.ClearAccountFilterCommand.Execute(null);
            }
            // Same as Apply: the toggle is unchecked whether or not the clear command ran.
            AccountFilterToggle.IsChecked = false;
        }
    }
}
