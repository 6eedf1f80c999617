using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JALLETO.App.Models;
using JALLETO.App.Services;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;

namespace JALLETO.App.ViewModels;

/// <summary>
/// ViewModel for the standalone All Campaigns window. Fetches the tracked emails of
/// every campaign for the selected time range. Live-filters client-side on the
/// Tab selector (All / Opened / Unopened / Bounced), the Find box, the Min Opens
/// text box and the checked sending accounts.
/// </summary>
public partial class AllCampaignsViewModel : ObservableObject
{
    private readonly AppSettings _appSettings;
    private readonly string _sessionToken;
    private readonly EmailTrackerService _service;
    private readonly ObservableCollection<Campaign> _campaigns;
    private List<AllCampaignsEmailRow> _allRows = [];
    // Bumped by each fetch, so only the latest one's rows are shown.
    private int _loadGeneration;

    /// <summary>
    /// Holds only the rows for the checked accounts, copied from _allRows; the tab, Find and Min
    /// Opens filters are applied by EmailsView on top of it.
    /// </summary>
    public ObservableCollection<AllCampaignsEmailRow> Emails { get; } = [];
    public ICollectionView EmailsView { get; }
    public ObservableCollection<SelectableAccount> AccountFilterOptions { get; } = [];

    [ObservableProperty] private string _accountFilterLabel = "All Accounts";
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _statusMessage = string.Empty;
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private string _minOpens = "0";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Is24Hours), nameof(Is7Days), nameof(Is1Month), nameof(Is3Months), nameof(Is6Months), nameof(IsAllTime), nameof(IsCustom))]
    private TimeRangeOption _selectedTimeRange = TimeRangeOption.Last7Days;

    // Display-only tabs at the top of the results grid.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsTabAll), nameof(IsTabOpened), nameof(IsTabUnopened), nameof(IsTabBounced))]
    private AllCampaignsTab _selectedTab;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AllTabHeader))]
    private int _allCount;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(OpenedTabHeader))]
    private int _openedCount;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(UnopenedTabHeader))]
    private int _unopenedCount;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(BouncedTabHeader))]
    private int _bouncedCount;
    [ObservableProperty] private int _filteredCount;

    // Opens-per-recipient, shown in the "Visits: X" pop-out.
    [ObservableProperty] private TrackedEmail? _visitsForEmail;
    [ObservableProperty] private bool _isVisitsOpen;
    public ObservableCollection<EmailOpenEvent> Visits { get; } = [];
    // Bumped by each ShowVisits call, so a fetch that returns after a newer one started is dropped.
    private int _visitsRun;

    public bool Is24Hours => SelectedTimeRange == TimeRangeOption.Last24Hours;
    public bool Is7Days => SelectedTimeRange == TimeRangeOption.Last7Days;
    public bool Is1Month => SelectedTimeRange == TimeRangeOption.Last1Month;
    public bool Is3Months => SelectedTimeRange == TimeRangeOption.Last3Months;
    public bool Is6Months => SelectedTimeRange == TimeRangeOption.Last6Months;
    public bool IsAllTime => SelectedTimeRange == TimeRangeOption.AllTime;
    public bool IsCustom => SelectedTimeRange == TimeRangeOption.Custom;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ApplyCustomRangeCommand)), NotifyPropertyChangedFor(nameof(CustomRangeError), nameof(HasCustomRangeError), nameof(CanApplyCustomRange))]
    private DateTime? _customFromDate;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ApplyCustomRangeCommand)), NotifyPropertyChangedFor(nameof(CustomRangeError), nameof(HasCustomRangeError), nameof(CanApplyCustomRange))]
    private DateTime? _customToDate;

    /// <summary>
    /// Only the date parts are compared, so the same day for From and To is a valid range.
    /// </summary>
    public string? CustomRangeError =>
        CustomFromDate.HasValue && CustomToDate.HasValue && CustomFromDate.Value.Date > CustomToDate.Value.Date
            ? "From Date must be before To Date."
            : null;

    public bool HasCustomRangeError => CustomRangeError is not null;

    public bool CanApplyCustomRange => CustomFromDate.HasValue && CustomToDate.HasValue && CustomRangeError is null;

    public bool IsTabAll => SelectedTab == AllCampaignsTab.All;
    public bool IsTabOpened => SelectedTab == AllCampaignsTab.Opened;
    public bool IsTabUnopened => SelectedTab == AllCampaignsTab.Unopened;
    public bool IsTabBounced => SelectedTab == AllCampaignsTab.Bounced;
    public string AllTabHeader => $"All ({AllCount})";
    public string OpenedTabHeader => $"Opened ({OpenedCount})";
    public string UnopenedTabHeader => $"Unopened ({UnopenedCount})";
    public string BouncedTabHeader => $"Bounced ({BouncedCount})";

    public AllCampaignsViewModel(AppSettings appSettings, EmailTrackerService service, ObservableCollection<Campaign> campaigns, string sessionToken = "")
    {
        _appSettings = appSettings;
        _service = service;
        _campaigns = campaigns;
        _sessionToken = sessionToken;

        // The filter reads SearchText, MinOpens and SelectedTab each time it runs, so changing any
        // of them has no effect until RefreshView is called.
        EmailsView = CollectionViewSource.GetDefaultView(Emails);
        EmailsView.Filter = o =>
        {
            if (o is not AllCampaignsEmailRow row) return false;
            if (SelectedTab == AllCampaignsTab.Opened && !row.IsOpened) return false;
            if (SelectedTab == AllCampaignsTab.Unopened && (row.IsOpened || row.IsBounced)) return false;
            if (SelectedTab == AllCampaignsTab.Bounced && !row.IsBounced) return false;
            // A Min Opens value that isn't an integer (empty, "abc") turns the threshold off
            // instead of hiding every row.
            if (int.TryParse(MinOpens, out int threshold) && row.OpenCount < threshold) return false;
            return string.IsNullOrWhiteSpace(SearchText) || row.RecipientEmail.Contains(SearchText, StringComparison.OrdinalIgnoreCase);
        };
    }

    partial void OnSearchTextChanged(string value) => RefreshView();

    partial void OnMinOpensChanged(string value) => RefreshView();

    partial void OnSelectedTimeRangeChanged(TimeRangeOption value)
    {
        // Choosing Custom doesn't fetch anything; the load waits for ApplyCustomRange once both
        // dates are set.
        if (value != TimeRangeOption.Custom)
            _ = LoadAsync();
    }

    partial void OnSelectedTabChanged(AllCampaignsTab value) => RefreshView();

    private void RefreshView()
    {
        EmailsView.Refresh();
        // This has to run after Refresh, because enumerating the view yields only the rows that
        // pass the current filter.
        FilteredCount = EmailsView.Cast<AllCampaignsEmailRow>().Count();
        RecountTabCounts();
    }

    // Recounts each tab's header from the full dataset, but only over rows that already
    // pass the Find (SearchText) and Min Opens filters -- so the tab counts stay
    // consistent with whatever the user has typed into those two boxes, the same
    // filtering the grid itself applies.
    private void RecountTabCounts()
    {
        // An unparsable Min Opens counts as 0 here, which matches the filter skipping the
        // threshold, as long as open counts are never negative.
        int minOpens = int.TryParse(MinOpens, out int threshold) ? threshold : 0;
        // Counts are taken from Emails, which is already cut to the checked accounts, and the tab
        // test is left out so each header shows its own total, not the selected tab's.
        var afterTextFilters = Emails
            .Where(e => e.OpenCount >= minOpens
                        && (string.IsNullOrWhiteSpace(SearchText) || e.RecipientEmail.Contains(SearchText, StringComparison.OrdinalIgnoreCase)))
            .ToList();

        AllCount = afterTextFilters.Count;
        OpenedCount = afterTextFilters.Count(e => e.IsOpened);
        UnopenedCount = afterTextFilters.Count(e => !e.IsOpened && !e.IsBounced);
        BouncedCount = afterTextFilters.Count(e => e.IsBounced);
    }

    public async Task LoadAsync()
    {
        // Clears the grid so data from before tracking was turned off doesn't stay on screen.
        if (!_appSettings.Tracking.IsConfigured)
        {
            StatusMessage = "Set a tracking server URL and API key in Settings > Tracking first.";
            Emails.Clear();
            RefreshView();
            return;
        }

        // A Custom range with missing or backwards dates can never produce a valid
        // range, so don't fire a doomed request for it.
        if (SelectedTimeRange == TimeRangeOption.Custom && !CanApplyCustomRange)
            return;

        IsLoading = true;
        var generation = ++_loadGeneration;
        var results = await _service.GetAllEmailsAsync(_appSettings.Tracking, SelectedTimeRange, CustomFromDate, CustomToDate, sessionToken: _sessionToken);
        // A slower, older fetch is dropped; the newer one fills the grid and clears IsLoading.
        if (generation != _loadGeneration) return;

        // Resolve each email's campaign id to the local campaign name for display.
        foreach (var row in results)
            row.CampaignName = _campaigns.FirstOrDefault(c => c.Id == row.CampaignId)?.Name ?? "(deleted campaign)";

        _allRows = results;

        // The options are built only while the list is empty, so later reloads keep the user's
        // checked boxes.
        if (AccountFilterOptions.Count == 0)
            RefreshAccountFilterOptions();

        ApplyAccountFilter();
        IsLoading = false;
        StatusMessage = results.Count == 0 ? "No tracked emails in this time range." : string.Empty;
    }

    private void RefreshAccountFilterOptions()
    {
        // Checked state is carried over by address, case-insensitively, because the option objects
        // are recreated.
        var previouslyChecked = AccountFilterOptions.Where(a => a.IsSelected).Select(a => a.Account.EmailAddress).ToHashSet(StringComparer.OrdinalIgnoreCase);
        AccountFilterOptions.Clear();
        foreach (var acc in _appSettings.EmailAccounts)
            AccountFilterOptions.Add(new SelectableAccount { Account = acc, IsSelected = previouslyChecked.Contains(acc.EmailAddress) });
    }

    [RelayCommand]
    private void ApplyAccountFilter()
    {
        var selected = AccountFilterOptions.Where(a => a.IsSelected).ToList();
        AccountFilterLabel = selected.Count switch
        {
            0 => "All Accounts",
            1 => selected[0].Account.EmailAddress,
            _ => $"{selected.Count} accounts selected"
        };

        var checkedEmails = selected.Select(a => a.Account.EmailAddress).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // No checked accounts means no account filter, so every fetched row is shown.
        var filtered = checkedEmails.Count == 0
            ? _allRows
            : _allRows.Where(r => checkedEmails.Contains(r.AccountEmail)).ToList();

        // Emails is rebuilt row by row instead of being replaced, because EmailsView is bound to
        // this collection instance.
        Emails.Clear();
        foreach (var row in filtered) Emails.Add(row);
        // Refreshes the view and recomputes both the filtered count and the tab counts for the new
        // row set.
        RefreshView();
    }

    [RelayCommand]
    private void ClearAccountFilter()
    {
        foreach (var opt in AccountFilterOptions)
            opt.IsSelected = false;
        ApplyAccountFilter();
    }

    [RelayCommand] private void ShowTabAll() => SelectedTab = AllCampaignsTab.All;
    [RelayCommand] private void ShowTabOpened() => SelectedTab = AllCampaignsTab.Opened;
    [RelayCommand] private void ShowTabUnopened() => SelectedTab = AllCampaignsTab.Unopened;
    [RelayCommand] private void ShowTabBounced() => SelectedTab = AllCampaignsTab.Bounced;

    [RelayCommand] private void SetRange24Hours() => SelectedTimeRange = TimeRangeOption.Last24Hours;
    [RelayCommand] private void SetRange7Days() => SelectedTimeRange = TimeRangeOption.Last7Days;
    [RelayCommand] private void SetRange1Month() => SelectedTimeRange = TimeRangeOption.Last1Month;
    [RelayCommand] private void SetRange3Months() => SelectedTimeRange = TimeRangeOption.Last3Months;
    [RelayCommand] private void SetRange6Months() => SelectedTimeRange = TimeRangeOption.Last6Months;
    [RelayCommand] private void SetRangeAllTime() => SelectedTimeRange = TimeRangeOption.AllTime;
    [RelayCommand] private void SetRangeCustom() => SelectedTimeRange = TimeRangeOption.Custom;

    // Applies the From/To date pickers as a Custom range -- a re-fetch, not a
    // client-side cut. Doubles as a re-run for any Custom range.
    [RelayCommand(CanExecute = nameof(CanApplyCustomRange))]
    private async Task ApplyCustomRange() => await LoadAsync();

    [RelayCommand]
    private void CopyAll()
    {
        // Copies only the visible rows, in view order, after all filters are applied.
        var allEmails = EmailsView.Cast<AllCampaignsEmailRow>().Select(e => e.RecipientEmail).ToList();
        // With nothing visible, the clipboard is left as it was.
        if (allEmails.Count == 0) return;
        ClipboardHelper.SetText(string.Join(Environment.NewLine, allEmails));
    }

    [RelayCommand]
    private void CopyOne(AllCampaignsEmailRow email)
    {
        if (email is null) return;
        ClipboardHelper.SetText(email.RecipientEmail);
    }

    [RelayCommand]
    private async Task ShowVisits(TrackedEmail email)
    {
        if (email is null || string.IsNullOrWhiteSpace(email.TrackingId)) return;
        var run = ++_visitsRun;
        VisitsForEmail = email;
        // The pop-out opens and is cleared before the fetch, so it shows an empty list while the
        // opens load.
        IsVisitsOpen = true;
        Visits.Clear();
        var opens = await _service.GetEmailOpensAsync(_appSettings.Tracking, email.TrackingId);
        // A pop-out closed or reopened meanwhile gets none of this fetch's open events.
        if (run != _visitsRun || VisitsForEmail != email) return;
        foreach (var o in opens) Visits.Add(o);
    }

    [RelayCommand]
    private void CloseVisits()
    {
        IsVisitsOpen = false;
        VisitsForEmail = null;
        Visits.Clear();
    }

    // Asks the tracking service to exclude this one recipient's recorded opens and,
    // on success, re-fetches this window's data in place.
    [RelayCommand]
    private async Task ExcludeOpen(AllCampaignsEmailRow email)
    {
        if (email is null || string.IsNullOrWhiteSpace(email.TrackingId)) return;
        bool success = await _service.ExcludeOpenAsync(_appSettings.Tracking, email.TrackingId);
        // The reload runs with the same time range, and the account, tab, Find and Min Opens
        // filters are reapplied to the new data.
        if (success) await LoadAsync();
    }
}
