using System.Linq;
using System.Threading;
using System.Windows;
using JALLETO.App.Models;
using JALLETO.App.Services;

namespace JALLETO.App.Views;

/// <summary>
/// "Manage sender aliases" — the UI half of <see cref="SenderAliasVerificationService"/>.
/// "Send Code" adds the address to the account profile and asks for a verification code
/// to be mailed to it; the user enters that code and "Verify" submits it. Verified
/// addresses are stored on the account.
/// </summary>
public partial class SenderAliasDialog : Window
{
    private readonly AppSettings _appSettings;

    // Persists the account's SenderAliases list.
    private readonly SettingsService _settingsService;

    private readonly EmailAccount _account;
    private readonly SenderAliasVerificationService _verification = new();

    // The alias whose code is currently being verified. "Send Code" captures or creates the
    // entry and holds it here, so "Verify" works off the object the code was sent for.
    private SenderAlias? _workingAlias;

    public SenderAliasDialog(AppSettings appSettings, SettingsService settingsService, EmailAccount account)
    {
        _appSettings = appSettings;
        _settingsService = settingsService;
        _account = account;
        InitializeComponent();
        AccountEmailRun.Text = account.EmailAddress;
        RefreshList();
    }

    private void RefreshList()
    {
        // Rebind rather than rely on the collection raising change notifications.
        AliasList.ItemsSource = null;
        AliasList.ItemsSource = _account.SenderAliases;
        // EmptyText shares the list's grid cell and shows only when there are no aliases.
        EmptyText.Visibility = _account.SenderAliases.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Locks the two action buttons while a network call runs so a second click
    /// can't start a concurrent exchange.</summary>
    private void SetBusy(bool busy)
    {
        SendCodeButton.IsEnabled = !busy;
        VerifyButton.IsEnabled = !busy;
    }

    /// <summary>Shows a status line; errors take the accent color, the rest the secondary
    /// text color.</summary>
    private void ShowStatus(string text, bool isError)
    {
        StatusText.Text = text;
        StatusText.Foreground = (System.Windows.Media.Brush)Application.Current.Resources[
            isError ? "AccentPinkBrush" : "TextSecondaryBrush"];
    }

    private async void SendCode_Click(object sender, RoutedEventArgs e)
    {
        var address = AliasBox.Text.Trim();
        // A loose shape check: any '@' and '.' anywhere pass, so "a.b@c" is accepted.
        if (string.IsNullOrWhiteSpace(address) || !address.Contains('@') || !address.Contains('.'))
        {
            ShowStatus("Enter a valid email address first.", isError: true);
            return;
        }

        if (address.Equals(_account.EmailAddress, System.StringComparison.OrdinalIgnoreCase))
        {
            ShowStatus("That is the account's own address — it is already the default From. Add a different address.", isError: true);
            return;
        }

        // Capture or create the entry in the account profile up front: everything below
        // drives off this one object, and the list shows the pending row while the user
        // waits for the email.
        var entry = _account.SenderAliases
            .FirstOrDefault(a => a.EmailAddress.Equals(address, System.StringComparison.OrdinalIgnoreCase));
        if (entry is not null && entry.IsVerified)
        {
            ShowStatus(address + " is already verified.", isError: false);
            return;
        }

        if (entry is null)
        {
            entry = new SenderAlias { EmailAddress = address };
            _account.SenderAliases.Add(entry);
            // Saved before any network call, so the pending entry stays in the profile even if
            // sending fails or the dialog is closed.
            _settingsService.Save(_appSettings);
            RefreshList();
        }

        _workingAlias = entry;

        SetBusy(true);
        ShowStatus("Sending a verification code to " + address + "...", isError: false);

        // No cancellation, so closing the dialog does not stop a send already in progress.
        var (ok, message) = await _verification.SendCodeAsync(_account, address, CancellationToken.None);

        SetBusy(false);
        ShowStatus(ok
            ? "Code sent to " + address + ". Enter it below and press Verify. (If the address routes to this account's inbox, the code email is already there.)"
            : "Could not send the code: " + message, isError: !ok);
    }

    private async void Verify_Click(object sender, RoutedEventArgs e)
    {
        // A pending alias from "Send Code" or a row's Verify button wins over the typed text, so
        // editing AliasBox after sending still verifies the alias the code was sent for.
        var entry = _workingAlias;
        if (entry is null)
        {
            // No code was sent from this screen — fall back to matching what's typed.
            var address = AliasBox.Text.Trim();
            entry = _account.SenderAliases
                .FirstOrDefault(a => a.EmailAddress.Equals(address, System.StringComparison.OrdinalIgnoreCase));
        }

        if (entry is null)
        {
            ShowStatus("First type the From address above and press \"Send Code\".", isError: true);
            return;
        }

        // Keep the matched entry so a retry after a wrong code doesn't depend on the typed
        // address.
        _workingAlias = entry;

        var code = CodeBox.Text.Trim();
        // Only emptiness is checked here.
        if (code.Length == 0)
        {
            ShowStatus("Enter the 6-digit code from the email.", isError: true);
            return;
        }

        SetBusy(true);
        ShowStatus("Code accepted — now checking that Gmail keeps this address as From (sending a test email to this account's inbox)...", isError: false);

        var (ok, message) = await _verification.VerifyAsync(_account, entry, code, CancellationToken.None);

        SetBusy(false);
        if (ok)
        {
            // The profile entry changed: persist it now.
            _settingsService.Save(_appSettings);
            RefreshList();
            CodeBox.Text = string.Empty;
        }

        ShowStatus(message, isError: !ok);
    }

    private void VerifyRow_Click(object sender, RoutedEventArgs e)
    {
        // Each row button's Tag is bound to its own SenderAlias, so the row's alias comes from
        // there.
        if (sender is not FrameworkElement fe || fe.Tag is not SenderAlias alias) return;
        _workingAlias = alias;
        // Fill the address box so "Send Code" finds this same entry by address.
        AliasBox.Text = alias.EmailAddress;
        CodeBox.Text = string.Empty;
        ShowStatus("Verifying " + alias.EmailAddress + ": press \"Send Code\" to get a code, enter it below, then press Verify.", isError: false);
        CodeBox.Focus();
    }

    private void RemoveRow_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not SenderAlias alias) return;
        _account.SenderAliases.Remove(alias);
        // Drop the reference so a later Verify can't act on an alias no longer in the account's
        // list.
        if (_workingAlias == alias) _workingAlias = null;
        _settingsService.Save(_appSettings);
        RefreshList();
        ShowStatus(alias.EmailAddress + " removed.", isError: false);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
