/*
 * Shows a modal message with a title, text and icon, and tints the icon badge amber for upgrade
 * prompts and grey otherwise. It can also show an action button that opens a URL through the shell
 * and then closes the dialog.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;

namespace JALLETO.App.Views;

public partial class LockedFeatureDialog : Window
{
    private readonly string? _actionUrl;

    public LockedFeatureDialog(
        string title,
        string message,
        string icon,
        bool isUpgrade,
        string? actionButtonText = null,
        string? actionUrl = null)
    {
        InitializeComponent();

        TitleText.Text = title;
        MessageText.Text = message;
        IconText.Text = icon;
        _actionUrl = actionUrl;

        // Color the icon badge based on type
        IconBadge.Background = isUpgrade
            ? new SolidColorBrush(Color.FromArgb(0x22, 0xFD, 0xA6, 0x02))   // amber
            : new SolidColorBrush(Color.FromArgb(0x22, 0x98, 0xA2, 0xB3));  // muted

        // This is the only place the button is made visible, and it needs both the button text and
        // the URL.
        if (actionButtonText != null && actionUrl != null)
        {
            ActionBtn.Content    = actionButtonText;
            ActionBtn.Visibility = Visibility.Visible;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Action_Click(object sender, RoutedEventArgs e)
    {
        if (_actionUrl != null)
            Process.Start(new ProcessStartInfo(_actionUrl) { UseShellExecute = true });
        Close();
    }
}
