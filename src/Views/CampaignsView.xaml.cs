/*
 * Forwards the detail-list buttons in the campaigns view to CampaignsViewModel commands. Each
 * handler passes the TrackedEmail bound to the clicked button as the command parameter.
 */
using System.Windows;
using System.Windows.Controls;
using JALLETO.App.Models;
using JALLETO.App.ViewModels;

namespace JALLETO.App.Views
{
    public partial class CampaignsView : UserControl
    {
        public CampaignsView()
        {
            InitializeComponent();
        }

        private void CopyDetailEmailButton_Click(object sender, RoutedEventArgs e)
        {
            // The email comes from the button's own DataContext, not from any selection. A type
            // mismatch on either side makes the click a no-op.
            if (sender is Button button &&
                button.DataContext is TrackedEmail email &&
                DataContext is CampaignsViewModel vm)
            {
                vm.CopyDetailEmailCommand.Execute(email);
            }
        }

        private void ViewDetailOpensButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button &&
                button.DataContext is TrackedEmail email &&
                DataContext is CampaignsViewModel vm)
            {
                vm.ShowDetailVisitsCommand.Execute(email);
            }
        }

        private void ExcludeDetailOpenButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button &&
                button.DataContext is TrackedEmail email &&
                DataContext is CampaignsViewModel vm)
            {
                vm.ExcludeDetailOpenCommand.Execute(email);
            }
        }
    }
}
