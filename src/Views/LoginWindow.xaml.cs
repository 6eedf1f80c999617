/*
 * Validates the username and activation key, then calls LicensingService.ActivateAsync. On a
 * success response it builds a LicensingSession into Result and closes with DialogResult true. Any
 * other outcome keeps the window open and shows an error, and the inputs stay disabled while the
 * request is pending.
 */
using System;
using System.Diagnostics;
using System.Windows;
using JALLETO.App.Models;
using JALLETO.App.Services;

namespace JALLETO.App.Views;

/// <summary>
/// Modal login screen. On successful activation it produces a LicensingSession.
/// </summary>
public partial class LoginWindow : Window
{
    public LicensingSession? Result { get; private set; }

    public LoginWindow()
    {
        InitializeComponent();
    }

    private async void Submit_Click(object sender, RoutedEventArgs e)
    {
        // Both fields are trimmed first, so input made only of whitespace is rejected as empty.
        var username = UsernameBox.Text.Trim();
        var key = ActivationKeyBox.Text.Trim();

        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(key))
        {
            ShowError("Please enter your username and activation key.");
            return;
        }

        var licensing = new LicensingService("https://vendor.example/licensing");

        HideError();
        SetBusy(true);

        try
        {
            var response = await licensing.ActivateAsync(username, key);
            // Success needs both the status "success" and a non-null session token. A null
            // response falls through to the generic failure message.
            if (response?.Status == "success" && response.SessionToken != null)
            {
                // A missing email becomes an empty string, and a missing plan defaults to "free".
                Result = new LicensingSession(
                    response.SessionToken,
                    response.Email ?? "",
                    response.CreditsBalance,
                    response.Plan ?? "free");
                DialogResult = true;
                return;
            }

            var msg = response?.Error ?? "Activation failed. Check your username and activation key.";
            ShowError(msg);
        }
        catch (Exception ex)
        {
            ShowError("Couldn't reach the server: " + ex.Message);
        }
        finally
        {
            // This runs on every path, including the early return on success, so the inputs are
            // always re-enabled.
            SetBusy(false);
        }
    }

    private void OpenAccountPage_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo("https://vendor.example/account/") { UseShellExecute = true });
        }
        catch { }
    }

    private void SetBusy(bool busy)
    {
        SubmitButton.IsEnabled = !busy;
        UsernameBox.IsEnabled = !busy;
        ActivationKeyBox.IsEnabled = !busy;
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void HideError() => ErrorText.Visibility = Visibility.Collapsed;
}
