using System.Collections.ObjectModel;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using JALLETO.App.Messages;
using JALLETO.App.Models;
using JALLETO.App.Services;

namespace JALLETO.App.ViewModels;

/// <summary>
/// Header notification bell + slide-out Gmail-style panel. Step 1 lists every IMAP account
/// configured in Settings (with its unread-open count); step 2 lists the selected account's
/// tracked outgoing emails with Opened/Unopened status and their open-all-time count.
/// All counting lives in the tracker server — this VM only polls it.
///
/// Badge state is snapshot-per-account (total opens ever per email address, persisted across
/// restarts) so an opened email that scrolled out of the tracker's page can still
/// register a new open instead of being lost to an index watermark.
/// </summary>
public partial class EmailTrackerViewModel : ObservableObject
{
    private readonly AppSettings _appSettings;
    private readonly SettingsService _settingsService;
    private readonly EmailTrackerService _service;
    private readonly DispatcherTimer _pollTimer;

    // Last seen total of OPEN events across every tracked account — drives the header badge.
    private int _lastPolledTotalOpenCount;

    [ObservableProperty] private bool _isPanelOpen;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAccountListStep), nameof(IsEmailListStep))]
    private EmailAccount? _selectedAccount;

    [ObservableProperty] private int _newOpensBadgeCount;
    [ObservableProperty] private bool _isLoadingEmails;

    public System.ComponentModel.ICollectionView TrackedEmailsView { get; }

    /// <summary>"All (128)" / "Opened (36)" / "Unopened (27)" — mirrors the dashboard
    /// campaign-window tab strip. Counts mirror the All collection (full unfiltered set).</summary>
    public bool IsTabAll => SelectedTab == CampaignDetailEmailTab.All;
    public bool IsTabOpened => SelectedTab == CampaignDetailEmailTab.Opened;
    public bool IsTabUnopened => SelectedTab == CampaignDetailEmailTab.Unopened;

    public string AllTabHeader => $"All ({AllCount})";
    public string OpenedTabHeader => $"Opened ({OpenedCount})";
    public string UnopenedTabHeader => $"Unopened ({UnopenedCount})";

    /// <summary>Two-step navigation of the panel: with no account selected the account list
    /// shows; with one selected its tracked emails show. Setting the account back to null
    /// means "go back to the account list".</summary>
    public bool IsAccountListStep => SelectedAccount is null;
    public bool IsEmailListStep => SelectedAccount is not null;

    /// <summary>Every account configured under Settings → Email accounts, always present in
    /// the header list (showing 0 new opens when there are none). Rows are kept between
    /// polls so only their new-opens count changes on every poll.</summary>
    public ObservableCollection<AccountPickerRow> ConnectedAccounts { get; } = new();

    /// <summary>Tracked emails for the selected account (step 2), fetched from the
    /// tracker server on demand rather than held in memory across accounts.</summary>
    public ObservableCollection<TrackedEmail> TrackedEmails { get; } = new();

    [ObservableProperty] private string _emailSearchText = string.Empty;

    /// <summary>Dashboard-campaign-style Opened/Unopened flip, keyed off the server-computed
    /// per-email IsOpened flag. Changing it just refreshes the already-filtered view — it
    /// doesn't refetch from the tracker server.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTabAll), nameof(IsTabOpened), nameof(IsTabUnopened))]
    private CampaignDetailEmailTab _selectedTab = CampaignDetailEmailTab.All;

    /// <summary>Counts behind the All/Opened/Unopened tabs.</summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(AllTabHeader))] private int _allCount;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(OpenedTabHeader))] private int _openedCount;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(UnopenedTabHeader))] private int _unopenedCount;

    /// <summary>Number of tracked emails left after the tab and search filters, next to
    /// <see cref="TrackedEmails"/>.Count as the total.</summary>
    [ObservableProperty] private int _filteredCount;

    /// <summary>Opened_Time/Opened_Location detail view: shows every recorded
    /// open-event (first + repeats) for one tracked email.</summary>
    [ObservableProperty] private TrackedEmail? _visitsForEmail;
    [ObservableProperty] private bool _isVisitsOpen;
    public ObservableCollection<EmailOpenEvent> Visits { get; } = new();

    // Raised by every SelectAccount and ShowVisits call, so a fetch that returns after a newer
    // one started can tell that its result is stale.
    private int _selectAccountRun;
    private int _showVisitsRun;

    public EmailTrackerViewModel(
        AppSettings appSettings,
        SettingsService settingsService,
        EmailTrackerService service)
    {
        _appSettings = appSettings;
        _settingsService = settingsService;
        _service = service;

        TrackedEmailsView = System.Windows.Data.CollectionViewSource.GetDefaultView(TrackedEmails);
        // The tab and search filters both apply. A blank search matches every recipient, and the
        // All tab passes both IsOpened checks.
        TrackedEmailsView.Filter = o => o is TrackedEmail email
            && (SelectedTab != CampaignDetailEmailTab.Opened || email.IsOpened)
            && (SelectedTab != CampaignDetailEmailTab.Unopened || !email.IsOpened)
            && (string.IsNullOrWhiteSpace(EmailSearchText)
                || email.RecipientEmail.Contains(EmailSearchText, StringComparison.OrdinalIgnoreCase));

        RefreshAccounts();

        // Keeps this panel's account list in sync with Settings → Email accounts edits made
        // while the app is running.
        WeakReferenceMessenger.Default.Register<AccountsChangedMessage>(this, (_, _) => RefreshAccounts());

        // Polls the tracker server every 30s for the badge count + the open account's
        // tracked-email list.
        _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        // DispatcherTimer ticks on the UI thread, so PollAsync updates the bound collections
        // there.
        _pollTimer.Tick += async (_, _) => await PollAsync();
        _pollTimer.Start();
        // Fire-and-forget: a sync constructor can't await.
        _ = PollAsync();
    }

    partial void OnEmailSearchTextChanged(string value) => RefreshView();
    partial void OnSelectedTabChanged(CampaignDetailEmailTab value) => RefreshView();

    /// <summary>Recomputes <see cref="FilteredCount"/> after every filter/refresh change.</summary>
    private void RefreshView()
    {
        TrackedEmailsView.Refresh();
        // Enumerating the view yields only the items that pass the filter, so this is the filtered
        // count.
        FilteredCount = TrackedEmailsView.Cast<TrackedEmail>().Count();
    }

    /// <summary>Called once at construction and again whenever AccountsChangedMessage
    /// fires, so accounts saved under Settings → Email accounts mid-session show up here
    /// without restarting the app. Preserves the currently-selected account if it still
    /// exists.</summary>
    public void RefreshAccounts()
    {
        var previouslySelected = SelectedAccount?.EmailAddress;
        ConnectedAccounts.Clear();
        foreach (var a in _appSettings.EmailAccounts)
            ConnectedAccounts.Add(new AccountPickerRow(a));
        // Rows are rebuilt from scratch, so new-opens counts set on the old rows are gone. If the
        // previously selected address no longer exists, FirstOrDefault gives null and the panel
        // returns to the account list.
        if (previouslySelected is not null)
            SelectedAccount = ConnectedAccounts.Select(r => r.Account)
                .FirstOrDefault(a => a.EmailAddress.Equals(previouslySelected, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Trims and lowercases so the saved per-account keys match the case-insensitive address
    /// comparisons used elsewhere.
    /// </summary>
    private static string AccountKey(string email) => email.Trim().ToLowerInvariant();

    private async Task PollAsync()
    {
        // With tracking not configured or no accounts, nothing is polled, and the badge, rows and
        // email list keep their previous values.
        if (!_appSettings.Tracking.IsConfigured || ConnectedAccounts.Count == 0) return;

        // Iterates over a copy because each await yields to the dispatcher. An
        // AccountsChangedMessage handled meanwhile clears and refills ConnectedAccounts, and
        // changing a collection while it is being enumerated throws.
        var rows = ConnectedAccounts.ToList();
        // The selection is captured once, so the email list applied below belongs to whichever
        // account was selected when the poll started, and is only applied if that account is
        // still selected when the poll ends.
        var selectedEmail = SelectedAccount?.EmailAddress;
        var totalOpenCount = 0;
        List<TrackedEmail>? selectedAccountEmails = null;

        foreach (var row in rows)
        {
            var emails = await _service.GetAccountEmailsAsync(_appSettings.Tracking, row.Account.EmailAddress);
            var accountTotalOpens = emails.Sum(e => e.OpenCount);
            totalOpenCount += accountTotalOpens;

            // Per-account snapshot (not a shared index watermark): immune to a tracked
            // email that scrolls out of the tracker's bounded per-account history while
            // still being counted as a new open later.
            var accountOpenedBefore = _appSettings.EmailTrackerLastSeenOpenTotalPerAccount
                .GetValueOrDefault(AccountKey(row.Account.EmailAddress), 0);
            // New opens are the account's current total minus its saved baseline, e.g. 15 now and
            // 12 saved gives 3. If the server's total falls below the baseline, the count is
            // clamped to 0 rather than going negative.
            row.NewOpensCount = Math.Max(0, accountTotalOpens - accountOpenedBefore);

            if (selectedEmail is not null &&
                row.Account.EmailAddress.Equals(selectedEmail, StringComparison.OrdinalIgnoreCase))
                selectedAccountEmails = emails;
        }

        // Kept for ToggleBell and MarkAllAsRead, which save it as the global seen baseline.
        _lastPolledTotalOpenCount = totalOpenCount;

        if (selectedAccountEmails is not null
            && string.Equals(SelectedAccount?.EmailAddress, selectedEmail, StringComparison.OrdinalIgnoreCase))
        {
            // The list is replaced wholesale and the tab counts are recomputed from the full
            // fetched set, not from the filtered view.
            TrackedEmails.Clear();
            foreach (var t in selectedAccountEmails) TrackedEmails.Add(t);
            AllCount = selectedAccountEmails.Count;
            OpenedCount = selectedAccountEmails.Count(e => e.IsOpened);
            UnopenedCount = selectedAccountEmails.Count(e => !e.IsOpened);
            RefreshView();
        }

        // The badge is only recomputed while the panel is closed. While it is open, it stays at
        // the 0 set by ToggleBell.
        if (!IsPanelOpen)
            NewOpensBadgeCount = Math.Max(0, totalOpenCount - _appSettings.EmailTrackerLastSeenOpenTotal);
    }

    [RelayCommand]
    private void ToggleBell()
    {
        IsPanelOpen = !IsPanelOpen;
        if (IsPanelOpen)
        {
            NewOpensBadgeCount = 0;
            // The baseline is the total from the last poll, not a fresh one. Opens that arrived
            // since that poll stay above the baseline and show on the badge after closing.
            _appSettings.EmailTrackerLastSeenOpenTotal = _lastPolledTotalOpenCount;
            _settingsService.Save(_appSettings);
            return;
        }

        // Reset to the account list (not the previously drilled-in account's emails)
        // every time the panel closes.
        SelectedAccount = null;
        // Resetting the search text and tab also refreshes the view through their change handlers.
        TrackedEmails.Clear();
        EmailSearchText = string.Empty;
        SelectedTab = CampaignDetailEmailTab.All;
    }

    [RelayCommand]
    private async Task SelectAccount(EmailAccount? account)
    {
        if (account is null) return;
        var run = ++_selectAccountRun;
        SelectedAccount = account;
        IsLoadingEmails = true;
        TrackedEmails.Clear();

        var emails = await _service.GetAccountEmailsAsync(_appSettings.Tracking, account.EmailAddress);
        // Once the panel has closed or another selection has started, these emails are no longer
        // the ones shown; the newer selection sets the list, the counts and the loading flag.
        if (run != _selectAccountRun || SelectedAccount != account) return;
        foreach (var t in emails) TrackedEmails.Add(t);

        // Reading an account's emails counts as having seen its new opens — snapshot this
        // account's own per-account open-total.
        AllCount = emails.Count;
        OpenedCount = emails.Count(e => e.IsOpened);
        UnopenedCount = emails.Count(e => !e.IsOpened);
        RefreshView();

        IsLoadingEmails = false;
        // This account's baseline becomes its current open total, so its new-opens count reads 0
        // until more opens arrive.
        _appSettings.EmailTrackerLastSeenOpenTotalPerAccount[AccountKey(account.EmailAddress)] =
            emails.Sum(e => e.OpenCount);
        _settingsService.Save(_appSettings);

        var row = ConnectedAccounts.FirstOrDefault(r =>
            r.Account.EmailAddress.Equals(account.EmailAddress, StringComparison.OrdinalIgnoreCase));
        // The row is null if the account has left the list since it was selected.
        if (row is not null) row.NewOpensCount = 0;
    }

    [RelayCommand]
    private async Task MarkAllAsRead()
    {
        /* Fresh numbers first: every account's per-account snapshot is advanced by its own
           NewOpensCount as just computed by PollAsync, not set to the global total, so
           each account's baseline never exceeds its own open-event count. */
        await PollAsync();
        foreach (var row in ConnectedAccounts)
        {
            var key = AccountKey(row.Account.EmailAddress);
            var accountOpenedBefore = _appSettings.EmailTrackerLastSeenOpenTotalPerAccount.GetValueOrDefault(key, 0);
            // Baseline plus NewOpensCount equals the account's fresh total unless the count was
            // clamped. E.g. baseline 10 and total 7 gives 0 new, so the baseline stays 10 instead
            // of dropping.
            _appSettings.EmailTrackerLastSeenOpenTotalPerAccount[key] = accountOpenedBefore + row.NewOpensCount;
            row.NewOpensCount = 0;
        }
        // The global baseline uses the total from the PollAsync just awaited.
        _appSettings.EmailTrackerLastSeenOpenTotal = _lastPolledTotalOpenCount;
        NewOpensBadgeCount = 0;
        _settingsService.Save(_appSettings);
    }

    /// <summary>Per-account equivalent of MarkAllAsReadCommand — clears just this
    /// account's badge in the step-1 list and snapshots a new per-account baseline in
    /// AppSettings. The global badge stays untouched.</summary>
    [RelayCommand]
    private void MarkSelectedAccountAsRead()
    {
        if (SelectedAccount is null) return;

        // Uses the emails last loaded by SelectAccount or PollAsync, so the baseline is only as
        // fresh as that fetch.
        _appSettings.EmailTrackerLastSeenOpenTotalPerAccount[AccountKey(SelectedAccount.EmailAddress)] =
            TrackedEmails.Sum(e => e.OpenCount);
        _settingsService.Save(_appSettings);

        var row = ConnectedAccounts.FirstOrDefault(r =>
            r.Account.EmailAddress.Equals(SelectedAccount.EmailAddress, StringComparison.OrdinalIgnoreCase));
        if (row is not null) row.NewOpensCount = 0;
    }

    [RelayCommand]
    private void ShowTabAll() => SelectedTab = CampaignDetailEmailTab.All;

    [RelayCommand]
    private void ShowTabOpened() => SelectedTab = CampaignDetailEmailTab.Opened;

    [RelayCommand]
    private void ShowTabUnopened() => SelectedTab = CampaignDetailEmailTab.Unopened;

    /// <summary>Copies every email address currently in the filtered list
    /// (selected account's tracked emails, after the All/Opened/Unopened tab +
    /// search box filters above) to the clipboard, one per line.</summary>
    [RelayCommand]
    private void CopyAllTrackedEmails()
    {
        var addresses = TrackedEmailsView.Cast<TrackedEmail>()
            .Select(e => e.RecipientEmail)
            .ToList();
        // With nothing in the filtered list, the clipboard is left unchanged.
        if (addresses.Count == 0) return;
        ClipboardHelper.SetText(string.Join(Environment.NewLine, addresses));
    }

    /// <summary>Per-row counterpart of <see cref="CopyAllTrackedEmails"/> — copies just
    /// one tracked email's address.</summary>
    [RelayCommand]
    private void CopyTrackedEmail(TrackedEmail? email)
    {
        if (email is null) return;
        ClipboardHelper.SetText(email.RecipientEmail);
    }

    [RelayCommand]
    private async Task ShowVisits(TrackedEmail? email)
    {
        // Without a TrackingId there is nothing to look up on the tracker server.
        if (email is null || string.IsNullOrWhiteSpace(email.TrackingId)) return;
        // The visits view opens before the await, so it shows empty until the open events arrive.
        var run = ++_showVisitsRun;
        VisitsForEmail = email;
        IsVisitsOpen = true;
        Visits.Clear();
        var events = await _service.GetEmailOpensAsync(_appSettings.Tracking, email.TrackingId);
        // A visits view closed or reopened meanwhile gets none of this fetch's open events.
        if (run != _showVisitsRun || VisitsForEmail != email) return;
        foreach (var ev in events) Visits.Add(ev);
    }

    [RelayCommand]
    private void CloseVisits()
    {
        IsVisitsOpen = false;
        VisitsForEmail = null;
        Visits.Clear();
    }

    [RelayCommand]
    private async Task ExcludeOpen(TrackedEmail? email)
    {
        if (email is null || string.IsNullOrWhiteSpace(email.TrackingId)) return;
        // Re-polls only when the server reports success, so counts and lists reflect the excluded
        // open.
        if (await _service.ExcludeOpenAsync(_appSettings.Tracking, email.TrackingId))
            await PollAsync();
    }
}
