using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using JALLETO.App.Messages;
using JALLETO.App.Models;
using JALLETO.App.Services;
using JALLETO.App.Views;

namespace JALLETO.App.ViewModels;

/// <summary>
/// "Sending Accounts" sub-tab of the Outreach module — lists existing mailboxes with an "Add Account"
/// button that opens <see cref="ConnectAccountDialog"/>, plus a per-account "Manage Aliases" action
/// (<see cref="SenderAliasDialog"/>). Removal is available per row.
/// </summary>
public partial class SendingAccountsViewModel : ObservableObject
{
    private readonly AppSettings _appSettings;
    private readonly SettingsService _settingsService;
    private readonly EmailAccountService _accountService;
    private readonly string _sessionToken;
    private readonly FollowUpSchedulingService _followUpScheduling = new();

    /// <summary>Paid-tier gating (<see cref="CreditService.IsPaid"/>) — null when not supplied.</summary>
    private readonly CreditService? _credits;

    /// <summary>Remote config — its free-plan account limit gates the Free-plan account cap.</summary>
    private readonly RemoteConfigService? _remoteConfig;

    /// <summary>
    /// Only the first three arguments are required. Without credits or remote config, the Free-plan
    /// cap in AddAccount is never applied and the limit caption falls back to "Set by your plan".
    /// </summary>
    public SendingAccountsViewModel(AppSettings appSettings, SettingsService settingsService, EmailAccountService accountService,
        string sessionToken = "", CreditService? credits = null, RemoteConfigService? remoteConfig = null)
    {
        _appSettings = appSettings;
        _settingsService = settingsService;
        _accountService = accountService;
        _sessionToken = sessionToken;
        _credits = credits;
        _remoteConfig = remoteConfig;
        // Fill the list from settings before subscribing, so the tab already shows accounts on
        // first display.
        Refresh();

        // Re-populate whenever an account is connected/disconnected from anywhere else in the app.
        WeakReferenceMessenger.Default.Register<AccountsChangedMessage>(this, (_, _) => Refresh());

        // Refresh the Daily Send Limit caption whenever the remote config is updated.
        if (_remoteConfig != null)
        {
            _remoteConfig.ConfigUpdated += () => OnPropertyChanged(nameof(DailySendingLimitLabel));
        }
    }

    /// <summary>
    /// Refresh adds the same EmailAccount instances held in settings, so inline edits change
    /// settings directly and PersistAccounts only needs to save.
    /// </summary>
    public ObservableCollection<EmailAccount> Accounts { get; } = new();

    /// <summary>Options for each account's Warmup-status dropdown.</summary>
    public WarmupStatus[] WarmupStatusOptions { get; } = { WarmupStatus.NotStarted, WarmupStatus.WarmingUp, WarmupStatus.Warmed };

    [ObservableProperty] private string _statusMessage = "Connect the mailboxes you'll send campaigns from.";

    /// <summary>
    /// Caption for the "Daily sending limit" row — a number + plan label (Free/Pro), or
    /// "Set by your plan" if the configured value is missing/non-positive.
    /// </summary>
    public string DailySendingLimitLabel
    {
        get
        {
            var limit = _remoteConfig?.Config.Limits.DailySendingLimitPerAccount;
            // A null limit means no remote config was supplied. With a limit of 50 and a paid
            // account, the caption reads "50/day (Pro plan)".
            if (limit == null || limit <= 0) return "Set by your plan";
            var plan = (_credits?.IsPaid ?? false) ? "Pro" : "Free";
            return $"{limit}/day ({plan} plan)";
        }
    }

    public void Refresh()
    {
        Accounts.Clear();
        foreach (var account in _appSettings.EmailAccounts)
        {
            Accounts.Add(account);
        }
    }

    [RelayCommand]
    private void AddAccount()
    {
        // Free-plan cap on the number of sending accounts.
        if (_credits != null && _remoteConfig != null && !_credits.IsPaid
            && _appSettings.EmailAccounts.Count >= _remoteConfig.Config.Limits.MaxSendingAccountsFree)
        {
            // The check uses >=, so with a limit of 2, a Free user holding 2 accounts is blocked
            // from adding a third. A limit of 0 blocks every add.
            new LockedFeatureDialog(
                "Pro Feature",
                "You've reached your account limit for the Free plan. Upgrade to Pro for unlimited sending accounts.",
                "🔒",
                isUpgrade: true,
                actionButtonText: "Upgrade to Pro",
                actionUrl: "https://vendor.example/pricing/")
            { Owner = Application.Current.MainWindow }.ShowDialog();
            return;
        }

        var dialog = new ConnectAccountDialog(_appSettings, _accountService) { Owner = Application.Current.MainWindow };
        // Settings are saved only when the dialog returns true. A cancelled dialog persists
        // nothing here.
        if (dialog.ShowDialog() == true)
        {
            _settingsService.Save(_appSettings);
            Refresh();
            StatusMessage = "Account connected.";
            WeakReferenceMessenger.Default.Send(new AccountsChangedMessage());
        }
    }

    [RelayCommand]
    private void ManageAliases(EmailAccount? account)
    {
        if (account == null) return;
        var dialog = new SenderAliasDialog(_appSettings, _settingsService, account) { Owner = Application.Current.MainWindow };
        // Refresh runs whatever the dialog result, because the dialog holds the settings service
        // and may already have saved its changes.
        dialog.ShowDialog();
        // Re-bind the account rows so alias changes made in the dialog show up.
        Refresh();
    }

    [RelayCommand]
    private async Task RemoveAccount(EmailAccount? account)
    {
        if (account == null) return;

        // Revoke the server-side follow-up credential too, so removing the local entry
        // doesn't leave it active on the server.
        if (account.FollowUpCredentialSynced)
        {
            // Only accounts whose credential was synced call the server. This runs before the
            // local entry is removed, and a failed revoke keeps the entry so removal can be retried.
            if (!await _followUpScheduling.RevokeCredentialAsync(_sessionToken, account.EmailAddress))
            {
                StatusMessage = "Couldn't reach the server to revoke this account's Auto Follow-Up — try removing it again in a moment.";
                return;
            }
        }

        _accountService.RemoveAccount(_appSettings, account.EmailAddress);
        _settingsService.Save(_appSettings);
        Refresh();
        StatusMessage = "Account removed.";
        WeakReferenceMessenger.Default.Send(new AccountsChangedMessage());
    }

    /// <summary>Disables server-side Auto Follow-Up for this mailbox without removing it.</summary>
    [RelayCommand]
    private async Task RevokeFollowUp(EmailAccount? account)
    {
        // Unsynced accounts have nothing on the server to revoke, so the command does nothing for
        // them.
        if (account == null || !account.FollowUpCredentialSynced) return;
        StatusMessage = $"Disabling server-side Auto Follow-Up for {account.EmailAddress}...";
        var ok = await _followUpScheduling.RevokeCredentialAsync(_sessionToken, account.EmailAddress);
        if (ok)
        {
            // The flag is cleared and saved only after the server confirms. On failure, the
            // account stays marked as synced so the action can be tried again.
            account.FollowUpCredentialSynced = false;
            _settingsService.Save(_appSettings);
            Refresh();
            StatusMessage = $"Server-side Auto Follow-Up disabled for {account.EmailAddress} — any pending scheduled follow-ups for it were cancelled.";
        }
        else
        {
            StatusMessage = "Couldn't reach the server to disable this — try again in a moment.";
        }
    }

    /// <summary>Persists inline account edits to the settings.</summary>
    [RelayCommand]
    private void PersistAccounts() => _settingsService.Save(_appSettings);
}
