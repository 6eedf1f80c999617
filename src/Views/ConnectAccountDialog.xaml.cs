/*
 * Dialog that collects an email address and App Password and connects the account through
 * EmailAccountService. Input is checked locally first, and only valid input reaches ConnectAsync.
 * On success it sets Connected and a true DialogResult, which closes the dialog. On failure it
 * stays open and shows the returned message.
 */
using System.Windows;
using System.Windows.Controls;
using JALLETO.App.Models;
using JALLETO.App.Services;

namespace JALLETO.App.Views
{
    public partial class ConnectAccountDialog : Window
    {
        private readonly AppSettings _appSettings;
        private readonly EmailAccountService _accountService;

        /// <summary>
        /// Set only after a successful connect, so callers can read it once the dialog has closed.
        /// </summary>
        public bool Connected { get; private set; }

        public ConnectAccountDialog(AppSettings appSettings, EmailAccountService accountService)
        {
            _appSettings = appSettings;
            _accountService = accountService;
            InitializeComponent();
        }

        private async void Connect_Click(object sender, RoutedEventArgs e)
        {
            string email = EmailBox.Text.Trim();
            string appPassword = PasswordBox.Password.Trim();

            // Only a minimal check: after trimming, any non-empty text containing '@' passes, for
            // example "a@b".
            if (string.IsNullOrWhiteSpace(email) || !email.Contains('@'))
            {
                ShowResult("Enter a valid email address.", isError: true);
                return;
            }
            // The trimmed password must be at least 8 characters, so a 7-character entry is
            // rejected before any network call.
            if (appPassword.Length < 8)
            {
                ShowResult("Enter the 16-character App Password (not your normal Gmail password).", isError: true);
                return;
            }

            // Disabling the button during the await prevents a second connect from starting. It is
            // re-enabled on both success and failure.
            ConnectButton.IsEnabled = false;
            ShowResult("Connecting...", isError: false);

            (bool success, string message) = await _accountService.ConnectAsync(_appSettings, email, appPassword);

            ConnectButton.IsEnabled = true;
            if (success)
            {
                Connected = true;
                // Setting DialogResult on a window opened with ShowDialog closes it and returns
                // true to the caller.
                DialogResult = true;
            }
            else
            {
                ShowResult("Connection failed: " + message, isError: true);
            }
        }

        private void ShowResult(string text, bool isError)
        {
            ResultText.Text = text;
            // Errors are drawn with the app's AccentPinkBrush resource and status text with
            // TextSecondaryBrush, both looked up in application resources.
            ResultText.Foreground = isError
                ? (System.Windows.Media.Brush)Application.Current.Resources["AccentPinkBrush"]
                : (System.Windows.Media.Brush)Application.Current.Resources["TextSecondaryBrush"];
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
