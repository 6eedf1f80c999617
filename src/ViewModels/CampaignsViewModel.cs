using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JALLETO.App.Models;
using JALLETO.App.Services;

namespace JALLETO.App.ViewModels;

/// <summary>
/// Campaigns page — Analytics wired to the persisted campaign history, plus a
/// Name → Accounts → Template → List wizard that runs the campaign through CampaignSendService.
/// </summary>
public partial class CampaignsViewModel : ObservableObject
{
    private readonly AppSettings _appSettings;
    private readonly ProspectsViewModel _prospects;
    private readonly TemplatesViewModel _templates;
    private readonly CampaignStore _store;
    private readonly SettingsService _settingsService;
    private readonly CampaignSendService _sendService;
    private readonly ActivityLogService? _activityLog;
    private readonly EmailTrackerService _tracker;
    private readonly string _sessionToken;
    private readonly FollowUpSchedulingService _followUpScheduling;
    private readonly RemoteConfigService? _remoteConfig;
    /// <summary>
    /// One token source per running campaign id; Pause and Cancel look it up here.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> _runningSends = new();

    /// <summary>
    /// One client is shared by all stats requests. The 15-second timeout applies per request and
    /// campaigns are fetched one after another, so three unreachable campaigns can hold a refresh
    /// for about 45 seconds.
    /// </summary>
    private static readonly HttpClient TrackingHttpClient = new() { Timeout = TimeSpan.FromSeconds(15) };

    public ObservableCollection<Campaign> Campaigns { get; } = new();
    public ObservableCollection<AccountRow> AccountRows { get; } = new();
    public ObservableCollection<ChartBar> ChartBars { get; } = new();
    public ObservableCollection<TrackedEmail> DetailCampaignEmails { get; } = new();
    public ObservableCollection<FollowUpStepStatus> DetailFollowUpSteps { get; } = new();
    public ObservableCollection<EmailOpenEvent> DetailVisits { get; } = new();
    /// <summary>Drives the Campaign Detail Emails table (All/Opened/Unopened tabs + search). Filtering
    /// is purely client-side over <see cref="DetailCampaignEmails"/>.</summary>
    public ICollectionView DetailCampaignEmailsView { get; }

    [ObservableProperty] private Campaign? _selectedAnalyticsCampaign;
    [ObservableProperty] private int _totalSent;
    [ObservableProperty] private int _openCount;
    [ObservableProperty] private int _bounceCount;
    [ObservableProperty] private int _clickCount;
    [ObservableProperty] private int _availableTemplatesCount;
    [ObservableProperty] private int _totalProspectsCount;
    [ObservableProperty] private int _integratedAccountsCount;

    [ObservableProperty] private bool _isCampaignDetailOpen;
    [ObservableProperty] private Campaign? _detailCampaign;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDetailAllTab))]
    [NotifyPropertyChangedFor(nameof(IsDetailOpenedTab))]
    [NotifyPropertyChangedFor(nameof(IsDetailUnopenedTab))]
    private CampaignDetailEmailTab _detailTab = CampaignDetailEmailTab.All;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(DetailAllTabHeader))] private int _detailAllCount;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(DetailOpenedTabHeader))] private int _detailOpenedCount;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(DetailNotOpenedTabHeader))] private int _detailUnopenedCount;
    [ObservableProperty] private bool _isLoadingDetailEmails;
    [ObservableProperty] private string _detailEmailSearchText = string.Empty;
    [ObservableProperty] private TrackedEmail? _detailVisitsForEmail;
    [ObservableProperty] private bool _isDetailVisitsOpen;
    /// <summary>Raised by every ShowDetailVisits call, so a fetch that returns after a newer one
    /// started can tell that its open events are stale.</summary>
    private int _detailVisitsRun;
    [ObservableProperty] private int _detailFilteredCount;

    public bool IsDetailAllTab => DetailTab == CampaignDetailEmailTab.All;
    public bool IsDetailOpenedTab => DetailTab == CampaignDetailEmailTab.Opened;
    public bool IsDetailUnopenedTab => DetailTab == CampaignDetailEmailTab.Unopened;
    public string DetailAllTabHeader => $"All ({DetailAllCount})";
    public string DetailOpenedTabHeader => $"Opened ({DetailOpenedCount})";
    public string DetailNotOpenedTabHeader => $"Unopened ({DetailUnopenedCount})";

    // Floating global sending indicator — visible from any tab while a campaign is running.
    [ObservableProperty] private bool _isAnySending;
    [ObservableProperty] private string _sendingCampaignLabel = "Idle — no campaign sending";
    [ObservableProperty] private string _statusMessage = "No campaigns yet — click \"+ New Campaign\" to set one up.";

    // Wizard state.
    [ObservableProperty] private bool _isWizardOpen;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(WizardStepTitle))] private int _wizardStep = 1;
    [ObservableProperty] private string _wizardCampaignName = string.Empty;
    [ObservableProperty] private EmailTemplate? _wizardSelectedTemplate;
    [ObservableProperty] private ProspectList? _wizardSelectedList;
    [ObservableProperty] private string _wizardNewLeadInput = string.Empty;
    /// <summary>True when the wizard was opened via Resume rather than Edit/Restart — the
    /// campaign's already-sent leads are skipped either way, but this flag is what switches the
    /// wizard's confirm button/wording to "Confirm & Resume Campaign" so it's obvious the action
    /// continues an existing campaign rather than starting a new one.</summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(WizardConfirmButtonText))]
    [NotifyPropertyChangedFor(nameof(WizardConfirmFootnote))]
    private bool _wizardIsResumeContext;

    /// <summary>The status of the existing campaign being edited or resumed when the wizard
    /// opened; null for a brand-new campaign or a restart. "Save as Draft" is offered only when
    /// this is null or Draft.</summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(WizardCanSaveAsDraft))]
    private CampaignStatus? _wizardOriginalStatus;

    public string WizardConfirmButtonText => WizardIsResumeContext
        ? "Confirm & Resume Campaign"
        : "Confirm & Start Campaign";

    public string WizardConfirmFootnote => WizardIsResumeContext
        ? "Already-sent leads are skipped automatically — nothing resumes until you click Confirm & Resume below."
        : "Nothing sends until you click Confirm & Start below.";

    public bool WizardCanSaveAsDraft => WizardOriginalStatus is null or CampaignStatus.Draft;
    public ObservableCollection<Lead> WizardLeads { get; } = new();
    [ObservableProperty] private int _wizardMinDelay = 10;
    [ObservableProperty] private int _wizardMaxDelay = 30;
    [ObservableProperty] private string _wizardEstimatedCompletionText = string.Empty;
    [ObservableProperty] private bool _wizardTrackingEnabled;
    [ObservableProperty] private bool _wizardFollowUpEnabled;
    [ObservableProperty] private DateTime _wizardFollowUpFrom = DateTime.Today.AddDays(-7);
    [ObservableProperty] private DateTime _wizardFollowUpTo = DateTime.Today;
    [ObservableProperty] private EmailTemplate? _wizardFollowUpTemplate;
    [ObservableProperty] private bool _wizardFollowUpServerSideEnabled;
    [ObservableProperty] private string _wizardValidationMessage = string.Empty;

    /// <summary>
    /// Null means the wizard builds a new campaign. Edit and Resume set it to the id of the
    /// campaign to overwrite.
    /// </summary>
    private string? _editingCampaignId;

    public string WizardStepTitle => WizardStep switch
    {
        1 => "1. Name & Sending Accounts",
        2 => "2. Email Template",
        3 => "3. Prospect List",
        4 => "4. Sending Timing",
        5 => "5. Tracking",
        6 => "6. Auto Follow-Up",
        _ => "7. Review & Confirm",
    };

    /// <summary>Recomputes "estimated campaign completion" every time any input that affects send
    /// timing changes — lead count, selected account count, or either delay value. The
    /// daily-per-account cap comes from remote config when it is available.</summary>
    private void RecomputeWizardEstimate()
    {
        int selectedAccountCount = WizardAccounts.Count(a => a.IsSelected);
        WizardEstimatedCompletionText = CampaignTimeEstimator.Estimate(
            WizardLeads.Count, selectedAccountCount, WizardMinDelay, WizardMaxDelay,
            _remoteConfig?.Config.Limits.DailySendingLimitPerAccount);
    }

    public ObservableCollection<FollowUpStepEditor> WizardFollowUpSteps { get; } = new();
    /// <summary>At most four follow-up steps can exist.</summary>
    public bool CanAddFollowUpStep => WizardFollowUpSteps.Count < 4;
    public bool IsFollowUpStepLimitReached => !CanAddFollowUpStep;

    public ObservableCollection<SelectableAccount> WizardAccounts { get; } = new();
    public ObservableCollection<EmailTemplate> AvailableTemplates => _templates.Templates;
    public ObservableCollection<ProspectList> AvailableLists => _prospects.Lists;

    public CampaignsViewModel(AppSettings appSettings, ProspectsViewModel prospects, TemplatesViewModel templates, CampaignStore store, SettingsService settingsService, CampaignSendService sendService, ActivityLogService? activityLog = null, EmailTrackerService? tracker = null, string sessionToken = "", RemoteConfigService? remoteConfig = null)
    {
        _appSettings = appSettings;
        _prospects = prospects;
        _templates = templates;
        _store = store;
        _settingsService = settingsService;
        _sendService = sendService;
        _activityLog = activityLog;
        _tracker = tracker ?? new EmailTrackerService();
        _sessionToken = sessionToken;
        _remoteConfig = remoteConfig;
        // The account rows show the effective daily limit, which comes from remote config —
        // rebuild them whenever the config changes.
        if (_remoteConfig != null)
        {
            _remoteConfig.ConfigUpdated += () => RefreshAccountRows();
        }
        _followUpScheduling = new FollowUpSchedulingService();
        // GetDefaultView returns the collection's shared default view, so this filter applies to
        // any control bound straight to DetailCampaignEmails, not only to this property.
        DetailCampaignEmailsView = CollectionViewSource.GetDefaultView(DetailCampaignEmails);
        DetailCampaignEmailsView.Filter = o =>
        {
            // Tab and search combine. A blank search matches every row on the current tab, and the
            // match is a case-insensitive substring of the recipient address.
            if (o is not TrackedEmail email) return false;
            if (DetailTab == CampaignDetailEmailTab.Opened && !email.IsOpened) return false;
            if (DetailTab == CampaignDetailEmailTab.Unopened && email.IsOpened) return false;
            return string.IsNullOrWhiteSpace(DetailEmailSearchText) || email.RecipientEmail.Contains(DetailEmailSearchText, StringComparison.OrdinalIgnoreCase);
        };
        // Any add, remove or clear of leads updates the estimate.
        WizardLeads.CollectionChanged += (_, _) => RecomputeWizardEstimate();
        WizardAccounts.CollectionChanged += (_, e) =>
        {
            // Each newly added SelectableAccount's own IsSelected (toggled by the wizard's
            // checkbox) needs to retrigger the estimate too — the collection's own
            // CollectionChanged only fires for add/remove/clear, not element property changes.
            if (e.NewItems is not null)
                foreach (SelectableAccount account in e.NewItems)
                    account.PropertyChanged += (_, _) => RecomputeWizardEstimate();
            // Also covers Clear, which reports no NewItems.
            RecomputeWizardEstimate();
        };

        // Restore persisted campaign history — anything left as Sending means the app was
        // closed mid-campaign (the send loop runs in-process, not as a background service), so
        // mark it Paused rather than leaving a campaign that will never actually progress.
        List<Campaign> loaded = _store.Load();
        // Saved only when a status actually changed.
        bool reconciled = false;
        foreach (Campaign c in loaded)
        {
            if (c.Status == CampaignStatus.Sending)
            {
                c.Status = CampaignStatus.Paused;
                reconciled = true;
            }
            Campaigns.Add(c);
        }
        if (reconciled)
            _store.Save(Campaigns);

        Refresh();

        // Restore open counts from the tracking server once if any restored campaign has
        // tracking enabled.
        if (Campaigns.Any(c => c.TrackingEnabled))
            _ = RefreshOpenStats(silent: false);

        // Periodic silent refresh while the app is open — nothing automatically triggers one when
        // a campaign finishes (the send loop and the tracking server are fully decoupled), so
        // without this an already-open dashboard would never update on its own.
        _openStatsTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(2) };
        _openStatsTimer.Tick += (_, _) =>
        {
            // Checked here so a tick with nothing to fetch never calls RefreshOpenStats.
            if (Campaigns.Any(c => c.TrackingEnabled) && _appSettings.Tracking.IsConfigured)
                _ = RefreshOpenStats(silent: true);
        };
        _openStatsTimer.Start();
    }

    private readonly System.Windows.Threading.DispatcherTimer _openStatsTimer;

    partial void OnSelectedAnalyticsCampaignChanged(Campaign? value)
    {
        RefreshStatCards();
        RefreshChart();
    }

    partial void OnDetailTabChanged(CampaignDetailEmailTab value) => RefreshDetailEmailsView();

    partial void OnDetailEmailSearchTextChanged(string value) => RefreshDetailEmailsView();

    partial void OnWizardSelectedListChanged(ProspectList? value)
    {
        WizardLeads.Clear();
        // A null list leaves the wizard with no leads.
        if (value is null) return;
        foreach (Lead lead in value.Leads)
            WizardLeads.Add(lead);
    }

    partial void OnWizardMinDelayChanged(int value) => RecomputeWizardEstimate();

    partial void OnWizardMaxDelayChanged(int value) => RecomputeWizardEstimate();

    public void Refresh()
    {
        EnsureAnalyticsCampaignSelected();
        RefreshStatCards();
        RefreshChart();
        RefreshAccountRows();
        RefreshCampaignHistoryDisplay();
        RefreshSendingIndicator();
    }

    private void EnsureAnalyticsCampaignSelected()
    {
        // Keeps the current selection while it still exists; otherwise the first campaign, or null
        // when there are none.
        if (SelectedAnalyticsCampaign is not null && Campaigns.Contains(SelectedAnalyticsCampaign))
            return;
        SelectedAnalyticsCampaign = Campaigns.FirstOrDefault();
    }

    private void RefreshSendingIndicator()
    {
        Campaign? sending = Campaigns.FirstOrDefault(c => c.Status == CampaignStatus.Sending);
        IsAnySending = sending is not null;
        SendingCampaignLabel = sending is not null ? $"Sending: {sending.Name}" : "Idle — no campaign sending";
    }

    private void RefreshStatCards()
    {
        Campaign? c = SelectedAnalyticsCampaign;
        TotalSent = c?.SentCount ?? 0;
        OpenCount = c?.UniqueOpenCount ?? 0;
        BounceCount = c?.BounceCount ?? 0;
        ClickCount = c?.ClickCount ?? 0;
        AvailableTemplatesCount = _templates.Templates.Count;
        TotalProspectsCount = _prospects.Lists.Sum(l => l.Leads.Count);
        IntegratedAccountsCount = _appSettings.EmailAccounts.Count(a => a.IsConnected);
    }

    private void RefreshChart()
    {
        Campaign? c = SelectedAnalyticsCampaign;
        int sent = c?.SentCount ?? 0;
        // Percentages are of successful sends, and 0 when nothing was sent. Example: 50 unique
        // opens of 200 sent is 25. Bounces are not part of SentCount, so 30 bounces against 20
        // sent gives 150.
        double Pct(int n) => sent == 0 ? 0 : 100.0 * n / sent;
        double openPct = Pct(c?.UniqueOpenCount ?? 0);
        double bouncePct = Pct(c?.BounceCount ?? 0);
        double clickPct = Pct(c?.ClickCount ?? 0);

        ChartBars.Clear();
        ChartBars.Add(new ChartBar { Label = "Open", Percentage = openPct, Color = (Color)ColorConverter.ConvertFromString("#4A6CF7") });
        ChartBars.Add(new ChartBar { Label = "Bounce", Percentage = bouncePct, Color = (Color)ColorConverter.ConvertFromString("#EF4B62") });
        ChartBars.Add(new ChartBar { Label = "Click", Percentage = clickPct, Color = (Color)ColorConverter.ConvertFromString("#FDA602") });
    }

    private void RefreshDetailEmailsView()
    {
        DetailCampaignEmailsView.Refresh();
        // Counted after Refresh so it reflects the filter just applied.
        DetailFilteredCount = DetailCampaignEmailsView.Cast<TrackedEmail>().Count();
    }

    [RelayCommand]
    private void ShowDetailAllTab() => DetailTab = CampaignDetailEmailTab.All;
    [RelayCommand]
    private void ShowDetailOpenedTab() => DetailTab = CampaignDetailEmailTab.Opened;
    [RelayCommand]
    private void ShowDetailUnopenedTab() => DetailTab = CampaignDetailEmailTab.Unopened;

    [RelayCommand]
    private void CopyDetailEmails()
    {
        // Clipboard.SetText only accepts a single string — joined with newlines (one per row, not
        // comma-separated) so it pastes cleanly into an email client's To:/Cc:/Bcc: field or a
        // spreadsheet column as-is, with no further cleanup needed.
        List<string> emails = DetailCampaignEmailsView.Cast<TrackedEmail>().Select(e => e.RecipientEmail).ToList();
        // With no visible rows the clipboard is left unchanged.
        if (emails.Count == 0) return;
        Services.ClipboardHelper.SetText(string.Join(Environment.NewLine, emails));
    }

    [RelayCommand]
    private void CopyDetailEmail(TrackedEmail? email)
    {
        if (email is null) return;
        Services.ClipboardHelper.SetText(email.RecipientEmail);
    }

    [RelayCommand]
    private async Task ShowDetailVisits(TrackedEmail? email)
    {
        // Without a tracking id there is nothing to query, so the visits panel stays closed.
        if (email is null || string.IsNullOrWhiteSpace(email.TrackingId)) return;
        int run = ++_detailVisitsRun;
        DetailVisitsForEmail = email;
        IsDetailVisitsOpen = true;
        DetailVisits.Clear();
        List<EmailOpenEvent> opens = await _tracker.GetEmailOpensAsync(_appSettings.Tracking, email.TrackingId);
        // A visits panel closed or reopened meanwhile gets none of this fetch's open events.
        if (run != _detailVisitsRun || DetailVisitsForEmail != email) return;
        foreach (EmailOpenEvent o in opens) DetailVisits.Add(o);
    }

    [RelayCommand]
    private void CloseDetailVisits()
    {
        IsDetailVisitsOpen = false;
        DetailVisitsForEmail = null;
        DetailVisits.Clear();
    }

    [RelayCommand]
    private async Task ExcludeDetailOpen(TrackedEmail? email)
    {
        if (email is null || string.IsNullOrWhiteSpace(email.TrackingId) || DetailCampaign is null) return;
        bool ok = await _tracker.ExcludeOpenAsync(_appSettings.Tracking, email.TrackingId);
        // On failure nothing is reloaded.
        if (!ok) return;
        // Re-load the detail panel's own list + the campaign's own aggregate counts so the
        // table's row + the stat cards both reflect the now-hidden open immediately.
        await RefreshDetailCampaignEmailsAsync(DetailCampaign);
        await RefreshOpenStats(silent: true);
    }

    [RelayCommand]
    private async Task OpenCampaignDetail(Campaign? campaign)
    {
        if (campaign is null) return;
        DetailCampaign = campaign;
        IsCampaignDetailOpen = true;
        DetailTab = CampaignDetailEmailTab.All;
        DetailEmailSearchText = string.Empty;
        DetailCampaignEmails.Clear();
        DetailAllCount = 0;
        DetailOpenedCount = 0;
        DetailUnopenedCount = 0;
        IsLoadingDetailEmails = false;
        CloseDetailVisits();
        DetailFollowUpSteps.Clear();

        // Follow-up status is only loaded when the campaign uses server-side follow-ups and
        // their credential sync was confirmed.
        if (campaign.FollowUpServerSideEnabled && campaign.FollowUpServerSideSyncConfirmed)
        {
            List<FollowUpStepStatus> followUps = await _followUpScheduling.GetCampaignFollowUpsAsync(_sessionToken, campaign.Id, CancellationToken.None);
            // A panel closed or switched to another campaign meanwhile gets none of this campaign's data.
            if (!IsCampaignDetailOpen || DetailCampaign != campaign) return;
            foreach (FollowUpStepStatus step in followUps)
                DetailFollowUpSteps.Add(step);
        }

        await RefreshDetailCampaignEmailsAsync(campaign);
    }

    private async Task RefreshDetailCampaignEmailsAsync(Campaign campaign)
    {
        // When tracking is off or no server is set, the table stays as the caller left it, which
        // after OpenCampaignDetail is empty with zero counts.
        if (!campaign.TrackingEnabled || !_appSettings.Tracking.IsConfigured) return;
        IsLoadingDetailEmails = true;
        DetailCampaignEmails.Clear();
        List<TrackedEmail> emails = await _tracker.GetCampaignEmailsAsync(_appSettings.Tracking, campaign.Id);
        // A panel closed or switched to another campaign meanwhile gets none of these emails; the
        // campaign opened since sets its own list and loading flag.
        if (!IsCampaignDetailOpen || DetailCampaign != campaign) return;
        foreach (TrackedEmail e in emails) DetailCampaignEmails.Add(e);
        DetailAllCount = emails.Count;
        DetailOpenedCount = emails.Count(e => e.IsOpened);
        DetailUnopenedCount = emails.Count(e => !e.IsOpened);
        RefreshDetailEmailsView();
        IsLoadingDetailEmails = false;
    }

    [RelayCommand]
    private void CloseCampaignDetail()
    {
        IsCampaignDetailOpen = false;
        DetailCampaignEmails.Clear();
        DetailFollowUpSteps.Clear();
        CloseDetailVisits();
    }

    private void RefreshAccountRows()
    {
        AccountRows.Clear();
        foreach (EmailAccount account in _appSettings.EmailAccounts)
        {
            // An account shows at most one campaign: the first Sending or Paused one that lists
            // it, matched case-insensitively.
            Campaign? campaign = Campaigns.FirstOrDefault(c =>
                (c.Status == CampaignStatus.Sending || c.Status == CampaignStatus.Paused)
                && c.AccountEmails.Contains(account.EmailAddress, StringComparer.OrdinalIgnoreCase));
            AccountRow row = new()
            {
                Account = account,
                Campaign = campaign,
            };
            if (campaign is not null)
            {
                row.TemplateName = _templates.Templates.FirstOrDefault(t => t.Id == campaign.TemplateId)?.Name ?? "—";
                row.ListName = _prospects.Lists.FirstOrDefault(l => l.Id == campaign.ProspectListId)?.Name ?? "—";
                row.StatusText = campaign.Status.ToString();
            }
            int? remoteDaily = _remoteConfig?.Config.Limits.DailySendingLimitPerAccount;
            // A remote limit of 0 or less, or no remote config, falls back to the account's own
            // DailyLimit.
            row.EffectiveDailyLimit = remoteDaily is > 0 ? remoteDaily.Value : account.DailyLimit;
            // LastSendCount belongs to LastSendDate, so a count from any earlier day shows as 0
            // sent today.
            row.SentToday = account.LastSendDate?.Date == DateTime.Today ? account.LastSendCount : 0;
            AccountRows.Add(row);
        }
    }

    private void RefreshCampaignHistoryDisplay()
    {
        // Resolve template/list names for display without changing the schema — campaigns persist
        // raw ids, but the history list column wants readable names.
        foreach (Campaign c in Campaigns)
        {
            c.TemplateNameDisplay = _templates.Templates.FirstOrDefault(t => t.Id == c.TemplateId)?.Name ?? "—";
            c.ProspectListNameDisplay = _prospects.Lists.FirstOrDefault(l => l.Id == c.ProspectListId)?.Name ?? "—";
        }
    }

    private void PersistCampaigns() => _store.Save(Campaigns);

    /// <summary>Builds one selectable row for the wizard's account step, wired to the account's
    /// own verified alias list. When editing an existing campaign, <paramref name="campaign"/>'s own
    /// <see cref="Campaign.FromAliasByAccount"/> pre-selects this account's previously chosen
    /// sender identity instead of always defaulting back to the bare login address.</summary>
    private SelectableAccount BuildSelectableAccount(EmailAccount account, Campaign? campaign = null)
    {
        SelectableAccount row = new() { Account = account };
        row.FromOptions.Add(new FromAddressOption { Address = null, Display = $"From: {account.EmailAddress} (default)" });
        foreach (SenderAlias alias in account.SenderAliases.Where(a => a.IsVerified))
            row.FromOptions.Add(new FromAddressOption { Address = alias.EmailAddress, Display = $"From: {alias.EmailAddress}" });
        // Looked up by the account's login address. The null-Address default option never matches,
        // so a missing or deleted alias falls through to FromOptions[0].
        string? savedAlias = campaign is not null ? campaign.FromAliasByAccount.GetValueOrDefault(account.EmailAddress) : null;
        row.SelectedFromOption = row.FromOptions.FirstOrDefault(o =>
            o.Address is not null && o.Address.Equals(savedAlias, StringComparison.OrdinalIgnoreCase))
            ?? row.FromOptions[0]; // No valid saved pick (never set, or the alias was since deleted) → bare login address fallback.
        return row;
    }

    /// <summary>Opens the guided wizard for a brand-new campaign.</summary>
    [RelayCommand]
    private void OpenNewCampaignWizard()
    {
        _editingCampaignId = null;
        WizardIsResumeContext = false;
        WizardOriginalStatus = null; // Brand-new campaign.
        // Example: with 3 existing campaigns the default name is "Campaign 4".
        WizardCampaignName = $"Campaign {Campaigns.Count + 1}";
        WizardAccounts.Clear();
        foreach (EmailAccount account in _appSettings.EmailAccounts.Where(a => a.IsConnected))
            WizardAccounts.Add(BuildSelectableAccount(account));
        WizardSelectedTemplate = AvailableTemplates.FirstOrDefault();
        // Setting the list fills WizardLeads through OnWizardSelectedListChanged. That handler does
        // not fire when the same list is still selected from an earlier wizard, so it is called
        // here as well to drop that wizard's added or removed leads.
        WizardSelectedList = AvailableLists.FirstOrDefault();
        OnWizardSelectedListChanged(WizardSelectedList);
        WizardMinDelay = _appSettings.LastUsedMinDelaySeconds;
        WizardMaxDelay = _appSettings.LastUsedMaxDelaySeconds;
        WizardTrackingEnabled = false;
        WizardFollowUpEnabled = false;
        WizardFollowUpFrom = DateTime.Today.AddDays(-7);
        WizardFollowUpTo = DateTime.Today;
        WizardFollowUpTemplate = null;
        WizardFollowUpServerSideEnabled = false;
        WizardFollowUpSteps.Clear();
        WizardFollowUpSteps.Add(new FollowUpStepEditor { DelayDays = 3 }); // Sensible default first step.
        // These two properties read the step count directly and are not tied to the collection, so
        // they have to be raised by hand after every add or remove.
        OnPropertyChanged(nameof(CanAddFollowUpStep));
        OnPropertyChanged(nameof(IsFollowUpStepLimitReached));
        WizardValidationMessage = string.Empty;
        WizardStep = 1;
        IsWizardOpen = true;
        RecomputeWizardEstimate();
    }

    [RelayCommand]
    private void EditCampaign(Campaign? campaign)
    {
        if (campaign is null) return;
        _editingCampaignId = campaign.Id;
        PrefillWizardFrom(campaign);
    }

    [RelayCommand]
    private void RestartCampaign(Campaign? campaign)
    {
        if (campaign is null) return;
        _editingCampaignId = null; // Restart forks a fresh campaign rather than overwriting the original.
        PrefillWizardFrom(campaign);
    }

    private void PrefillWizardFrom(Campaign campaign, bool isResume = false)
    {
        WizardIsResumeContext = isResume;
        WizardOriginalStatus = _editingCampaignId is null ? null : campaign.Status; // A restart is treated as a new campaign; Edit/Resume keep the original status.
        WizardCampaignName = campaign.Name;
        WizardAccounts.Clear();
        foreach (EmailAccount account in _appSettings.EmailAccounts.Where(a => a.IsConnected))
        {
            SelectableAccount row = BuildSelectableAccount(account, campaign);
            // Selection restores the campaign's accounts. Accounts that are no longer connected
            // are not offered, so they drop out of the campaign if it is saved again.
            row.IsSelected = campaign.AccountEmails.Contains(account.EmailAddress, StringComparer.OrdinalIgnoreCase);
            WizardAccounts.Add(row);
        }
        WizardSelectedTemplate = AvailableTemplates.FirstOrDefault(t => t.Id == campaign.TemplateId);
        WizardSelectedList = AvailableLists.FirstOrDefault(l => l.Id == campaign.ProspectListId);
        // Setting WizardSelectedList above has already filled WizardLeads with every lead of the
        // list through OnWizardSelectedListChanged. It is cleared here so excluded leads are
        // dropped, and because that handler does not fire when the same list was already selected.
        WizardLeads.Clear();
        if (WizardSelectedList is not null)
        {
            foreach (Lead lead in WizardSelectedList.Leads)
            {
                if (!campaign.ExcludedLeadEmails.Contains(lead.Email, StringComparer.OrdinalIgnoreCase))
                    WizardLeads.Add(lead);
            }
        }
        foreach (Lead added in campaign.AdditionalLeads)
            WizardLeads.Add(added);
        WizardMinDelay = campaign.MinDelaySeconds;
        WizardMaxDelay = campaign.MaxDelaySeconds;
        WizardTrackingEnabled = campaign.TrackingEnabled;
        WizardFollowUpEnabled = campaign.FollowUpEnabled;
        WizardFollowUpFrom = campaign.FollowUpFromDate ?? DateTime.Today.AddDays(-7);
        WizardFollowUpTo = campaign.FollowUpToDate ?? DateTime.Today;
        WizardFollowUpTemplate = AvailableTemplates.FirstOrDefault(t => t.Id == campaign.FollowUpTemplateId);
        WizardFollowUpServerSideEnabled = campaign.FollowUpServerSideEnabled;
        WizardFollowUpSteps.Clear();
        if (campaign.FollowUpSteps.Count > 0)
        {
            foreach (FollowUpStep step in campaign.FollowUpSteps)
            {
                WizardFollowUpSteps.Add(new FollowUpStepEditor
                {
                    IsExactMode = step.IsExactMode,
                    DelayDays = step.DelayDays,
                    DelayHours = step.DelayHours,
                    DelayMinutes = step.DelayMinutes,
                    ExactDate = step.ExactDateTime?.Date ?? DateTime.Today.AddDays(1),
                    ExactTimeText = step.ExactDateTime?.ToString("HH:mm") ?? "09:00",
                    Template = step.TemplateId is not null ? AvailableTemplates.FirstOrDefault(t => t.Id == step.TemplateId) : null,
                });
            }
        }
        else
        {
            WizardFollowUpSteps.Add(new FollowUpStepEditor { DelayDays = 3 });
        }
        OnPropertyChanged(nameof(CanAddFollowUpStep));
        OnPropertyChanged(nameof(IsFollowUpStepLimitReached));
        WizardValidationMessage = string.Empty;
        WizardStep = 1;
        IsWizardOpen = true;
        RecomputeWizardEstimate();
    }

    [RelayCommand]
    private void AddWizardLead()
    {
        if (string.IsNullOrWhiteSpace(WizardNewLeadInput)) return;
        (string domain, string email) = EmailListParser.ParseDomainEmail(WizardNewLeadInput);
        // Input the parser cannot turn into an address is ignored.
        if (string.IsNullOrWhiteSpace(email)) return;
        // Duplicates are compared case-insensitively and ignored. The input is only cleared after
        // a successful add, so it stays visible otherwise.
        if (WizardLeads.Any(l => l.Email.Equals(email, StringComparison.OrdinalIgnoreCase))) return;
        WizardLeads.Add(new Lead { Email = email, Domain = domain });
        WizardNewLeadInput = string.Empty;
    }

    [RelayCommand]
    private void RemoveWizardLead(Lead? lead)
    {
        if (lead is not null) WizardLeads.Remove(lead);
    }

    [RelayCommand]
    private void WizardNext()
    {
        if (WizardStep < 7) WizardStep++;
    }

    [RelayCommand]
    private void WizardBack()
    {
        if (WizardStep > 1) WizardStep--;
    }

    [RelayCommand]
    private void WizardCancel() => IsWizardOpen = false;

    [RelayCommand]
    private void AddFollowUpStep()
    {
        if (!CanAddFollowUpStep) return;
        // A new step's default delay depends on its position: 3 days for the first follow-up,
        // then 7, 14 and 21 days.
        int defaultDelayDays = WizardFollowUpSteps.Count switch
        {
            0 => 3,
            1 => 7,
            2 => 14,
            _ => 21,
        };
        WizardFollowUpSteps.Add(new FollowUpStepEditor { DelayDays = defaultDelayDays });
        OnPropertyChanged(nameof(CanAddFollowUpStep));
        OnPropertyChanged(nameof(IsFollowUpStepLimitReached));
    }

    [RelayCommand]
    private void RemoveFollowUpStep(FollowUpStepEditor? step)
    {
        if (step is null) return;
        WizardFollowUpSteps.Remove(step);
        OnPropertyChanged(nameof(CanAddFollowUpStep));
        OnPropertyChanged(nameof(IsFollowUpStepLimitReached));
    }

    /// <summary>Shared wizard validation + campaign construction used by both "Save as Draft"
    /// (no send) and "Confirm &amp; Start" (send immediately).</summary>
    private bool TryBuildCampaignFromWizard(out Campaign? campaign, out List<string> selectedAccounts, out bool isNew)
    {
        selectedAccounts = WizardAccounts.Where(a => a.IsSelected).Select(a => a.Account.EmailAddress).ToList();
        campaign = null;
        isNew = false;
        if (selectedAccounts.Count == 0)
        {
            WizardValidationMessage = "Select at least one sending account in Step 1 before starting.";
            return false;
        }
        if (WizardSelectedTemplate is null)
        {
            WizardValidationMessage = "Pick an email template in Step 2 before starting.";
            return false;
        }
        if (WizardSelectedList is null)
        {
            WizardValidationMessage = "Pick a prospect list in Step 3 before starting.";
            return false;
        }
        if (WizardLeads.Count == 0)
        {
            WizardValidationMessage = WizardSelectedList.Leads.Count == 0
                ? $"\"{WizardSelectedList.Name}\" has no leads yet — add some in Leads/Prospects first."
                : "Every lead has been removed from this run — add at least one back, or pick a different list.";
            return false;
        }
        // Exact times are only validated for server-side follow-ups, the only path that builds a
        // schedule from them.
        if (WizardFollowUpEnabled && WizardFollowUpServerSideEnabled
            && WizardFollowUpSteps.Any(s => s.IsExactMode && s.ParsedExactDateTime is null))
        {
            WizardValidationMessage = "One of your follow-up steps has \"Exact date & time\" checked but an invalid time (expected HH:mm, e.g. 14:00) — fix it in Step 6 before starting.";
            return false;
        }
        if (WizardTrackingEnabled && !_appSettings.Tracking.IsConfigured)
        {
            WizardValidationMessage = "Tracking is on for this campaign, but no tracking server is set up yet — add a Tracking Server URL and API key in Settings > Tracking first, or turn Tracking off for this campaign in Step 5.";
            return false;
        }
        WizardValidationMessage = string.Empty;

        // If the campaign being edited is no longer in Campaigns, the wizard's input becomes a new
        // campaign instead.
        campaign = _editingCampaignId is null ? null : Campaigns.FirstOrDefault(c => c.Id == _editingCampaignId);
        isNew = campaign is null;
        campaign ??= new Campaign();
        // A blank name leaves Name as it already was.
        campaign.Name = string.IsNullOrWhiteSpace(WizardCampaignName) ? campaign.Name : WizardCampaignName.Trim();
        campaign.AccountEmails = selectedAccounts;
        // Only non-default picks are stored. An account missing from the map sends from its login
        // address, which is the option with a null Address.
        campaign.FromAliasByAccount = WizardAccounts.Where(a => a.IsSelected && a.SelectedFromOption?.Address is not null)
            .ToDictionary(a => a.Account.EmailAddress, a => a.SelectedFromOption!.Address!, StringComparer.OrdinalIgnoreCase);
        campaign.TemplateId = WizardSelectedTemplate.Id;
        campaign.ProspectListId = WizardSelectedList.Id;
        HashSet<string> keptEmails = new(WizardLeads.Select(l => l.Email), StringComparer.OrdinalIgnoreCase);
        HashSet<string> masterEmails = new(WizardSelectedList.Leads.Select(l => l.Email), StringComparer.OrdinalIgnoreCase);
        List<string> alreadySent = campaign.SentToEmails;
        // Excluded leads are master-list leads the user removed, not counting ones already sent
        // to; those are skipped at run time through SentToEmails anyway. Example: list a, b, c
        // with b already sent and only a kept gives an excluded list of just c.
        campaign.ExcludedLeadEmails = WizardSelectedList.Leads
            .Where(l => !keptEmails.Contains(l.Email) && !alreadySent.Contains(l.Email, StringComparer.OrdinalIgnoreCase))
            .Select(l => l.Email)
            .ToList();
        // Leads typed into the wizard that are not on the master list are stored separately, since
        // the wizard never changes the list itself.
        campaign.AdditionalLeads = WizardLeads.Where(l => !masterEmails.Contains(l.Email)).ToList();
        // The minimum delay is never below 3 seconds and the maximum never below the minimum.
        // Example: min 1, max 2 becomes 3 and 3; min 20, max 10 becomes 20 and 20.
        campaign.MinDelaySeconds = Math.Max(3, WizardMinDelay);
        campaign.MaxDelaySeconds = Math.Max(campaign.MinDelaySeconds, WizardMaxDelay);

        // The delays are remembered in settings even for drafts, and only once validation has
        // passed; they prefill the next new campaign.
        _appSettings.LastUsedMinDelaySeconds = campaign.MinDelaySeconds;
        _appSettings.LastUsedMaxDelaySeconds = campaign.MaxDelaySeconds;
        _settingsService.Save(_appSettings);

        campaign.TrackingEnabled = WizardTrackingEnabled;
        campaign.FollowUpEnabled = WizardFollowUpEnabled;
        // Follow-up dates are dropped when follow-ups are off; the follow-up template id is kept
        // either way.
        campaign.FollowUpFromDate = WizardFollowUpEnabled ? WizardFollowUpFrom : null;
        campaign.FollowUpToDate = WizardFollowUpEnabled ? WizardFollowUpTo : null;
        campaign.FollowUpTemplateId = WizardFollowUpTemplate?.Id;
        // Unticking "Send follow-ups" greys out the server-side box and turns it off as well.
        campaign.FollowUpServerSideEnabled = WizardFollowUpEnabled && WizardFollowUpServerSideEnabled;
        // Negative delay parts become 0, and ExactDateTime is kept only for exact-mode steps.
        campaign.FollowUpSteps = WizardFollowUpSteps.Select(s => new FollowUpStep
        {
            IsExactMode = s.IsExactMode,
            DelayDays = Math.Max(0, s.DelayDays),
            DelayHours = Math.Max(0, s.DelayHours),
            DelayMinutes = Math.Max(0, s.DelayMinutes),
            ExactDateTime = s.IsExactMode ? s.ParsedExactDateTime : null,
            TemplateId = s.Template?.Id,
        }).ToList();
        // Wizard leads already sent to are in SentCount, so only the rest are added. Example: 12
        // already sent plus 30 wizard leads not yet sent to gives a snapshot of 42.
        campaign.TotalLeadsSnapshot = campaign.SentCount
            + WizardLeads.Count(l => !alreadySent.Contains(l.Email, StringComparer.OrdinalIgnoreCase));

        if (isNew)
        {
            // Inserted at the top so the newest campaign lists first, and selected so the
            // analytics cards switch to it.
            Campaigns.Insert(0, campaign);
            SelectedAnalyticsCampaign = campaign;
        }
        return true;
    }

    /// <summary>Saves the wizard's current input as a Draft — visible in Campaign History, but
    /// never auto-started. See <see cref="TryBuildCampaignFromWizard"/>.</summary>
    [RelayCommand]
    private void WizardSaveAsDraft()
    {
        if (!TryBuildCampaignFromWizard(out Campaign? campaign, out List<string> selectedAccounts, out bool isNew)) return;
        // This method sets Draft unconditionally. WizardCanSaveAsDraft is what limits the option
        // to new campaigns and existing drafts.
        campaign!.Status = CampaignStatus.Draft;
        PersistCampaigns();
        IsWizardOpen = false;
        Refresh();
        // WizardLeads still holds this run's leads after the wizard closes, so the count is still
        // valid here.
        StatusMessage = $"Saved \"{campaign.Name}\" as a draft — {WizardLeads.Count} lead(s) across {selectedAccounts.Count} account(s), ready to start anytime.";
    }

    /// <summary>Starts a previously-saved Draft from Campaign History. No server-side follow-up
    /// credential sync runs here — a Draft's own
    /// <see cref="Campaign.FollowUpServerSideSyncConfirmed"/> is whatever it was when the draft
    /// was saved.</summary>
    [RelayCommand]
    private void StartDraftCampaign(Campaign? campaign)
    {
        // Only drafts start here; other statuses go through Resume or Restart.
        if (campaign is null || campaign.Status != CampaignStatus.Draft) return;
        campaign.Status = CampaignStatus.Sending;
        PersistCampaigns();
        Refresh();
        StatusMessage = $"Started \"{campaign.Name}\" — {campaign.TotalLeadsSnapshot} lead(s) across {campaign.AccountEmails.Count} account(s).";
        // Not awaited, so the command returns at once. The run sets the final status and saves on
        // its own.
        _ = RunCampaignAsync(campaign);
    }

    [RelayCommand]
    private async Task WizardConfirmAndStart()
    {
        if (!TryBuildCampaignFromWizard(out Campaign? campaign, out List<string> selectedAccounts, out bool isNew)) return;
        // Status becomes Sending and is persisted before the credential sync, so the campaign
        // already shows as sending while the sync awaits. No email goes out until the run starts
        // at the end of this method.
        campaign!.Status = CampaignStatus.Sending;
        // UseCount rises on every confirm, including a resume of the same campaign, but not on a
        // draft save.
        WizardSelectedTemplate!.UseCount++;
        _templates.PersistTemplates();
        PersistCampaigns();
        IsWizardOpen = false;
        Refresh();

        StatusMessage = $"Started \"{campaign.Name}\" — {WizardLeads.Count} lead(s) across {selectedAccounts.Count} account(s).";

        // Each selected account's follow-up credential must be confirmed synced. A failure for
        // any one account marks the whole campaign as NOT server-side-confirmed (still saved and
        // still sending normally), and surfaces a visible warning instead of silently assuming
        // success.
        if (campaign.FollowUpServerSideEnabled)
        {
            bool allConfirmed = true;
            List<string> failedAccounts = new();
            foreach (string accountEmail in selectedAccounts)
            {
                EmailAccount? account = _appSettings.EmailAccounts.FirstOrDefault(a => a.EmailAddress.Equals(accountEmail, StringComparison.OrdinalIgnoreCase));
                if (account is null)
                {
                    allConfirmed = false;
                    failedAccounts.Add(accountEmail);
                    continue;
                }
                // An empty or whitespace password after unprotecting counts as a failed account
                // without calling the server.
                string plaintextPassword = CredentialProtectionService.Unprotect(account.ProtectedAppPassword);
                if (string.IsNullOrWhiteSpace(plaintextPassword))
                {
                    allConfirmed = false;
                    failedAccounts.Add(accountEmail);
                    continue;
                }
                bool synced = await _followUpScheduling.SyncCredentialAsync(_sessionToken, account.EmailAddress, plaintextPassword, CancellationToken.None);
                if (synced)
                {
                    // Each successful account is saved immediately, so its flag stays set even if
                    // a later account fails.
                    account.FollowUpCredentialSynced = true;
                    _settingsService.Save(_appSettings);
                }
                else
                {
                    allConfirmed = false;
                    failedAccounts.Add(accountEmail);
                }
            }
            // All or nothing: one failed account leaves the whole campaign unconfirmed, so no
            // follow-up schedule is built for any of its accounts.
            campaign.FollowUpServerSideSyncConfirmed = allConfirmed;
            PersistCampaigns();
            Refresh();
            StatusMessage = allConfirmed
                ? $"Started \"{campaign.Name}\" — {WizardLeads.Count} lead(s) across {selectedAccounts.Count} account(s). Server-side Auto Follow-Up confirmed active."
                : $"Started \"{campaign.Name}\", but server-side Auto Follow-Up could NOT be activated for: {string.Join(", ", failedAccounts)} — the server may be unreachable. The campaign itself is sending normally; try re-editing it in a moment to retry activating follow-ups.";
        }

        // The run starts only after the sync loop because RunCampaignAsync builds the follow-up
        // schedule from FollowUpServerSideSyncConfirmed. Starting it earlier would read the value
        // left over from a previous save.
        _ = RunCampaignAsync(campaign);
    }

    private async Task RunCampaignAsync(Campaign campaign)
    {
        // Accounts are matched by address against the settings, case-insensitively. A campaign
        // whose accounts were all removed from settings ends up with none.
        var accounts = _appSettings.EmailAccounts.Where(a => campaign.AccountEmails.Contains(a.EmailAddress, StringComparer.OrdinalIgnoreCase)).ToList();
        ProspectList? list = _prospects.Lists.FirstOrDefault(l => l.Id == campaign.ProspectListId);
        EmailTemplate? template = _templates.Templates.FirstOrDefault(t => t.Id == campaign.TemplateId);
        // Missing accounts, list or template leave the campaign Paused rather than Completed, so
        // it can be edited and resumed.
        if (accounts.Count == 0 || list is null || template is null)
        {
            campaign.Status = CampaignStatus.Paused;
            PersistCampaigns();
            Refresh();
            // Name each missing piece explicitly — each of these three (no accounts connected,
            // list deleted, template deleted) needs a different fix in the Wizard.
            StatusMessage = accounts.Count == 0
                ? $"\"{campaign.Name}\" can't send: none of its selected sending accounts are connected anymore. Edit the campaign and re-select accounts."
                : list is null
                    ? $"\"{campaign.Name}\" can't send: its prospect list no longer exists. Edit the campaign and pick a different list."
                    : $"\"{campaign.Name}\" can't send: its email template no longer exists. Edit the campaign and pick a different template.";
            return;
        }

        // Leads that would actually be sent to — the list's own leads plus the campaign's own
        // additional leads, minus anything excluded or already sent to on a previous run,
        // so Pause/Resume on an already-partially-sent campaign skips what already went
        // out instead of double-sending.
        List<Lead> configuredLeads = list.Leads
            .Where(l => !campaign.ExcludedLeadEmails.Contains(l.Email, StringComparer.OrdinalIgnoreCase))
            .Concat(campaign.AdditionalLeads)
            .ToList();
        List<Lead> toSend = configuredLeads
            .Where(l => !campaign.SentToEmails.Contains(l.Email, StringComparer.OrdinalIgnoreCase))
            .ToList();

        // Nothing left to send counts as finished, whether the run had no leads at all or all of
        // them were already sent.
        if (toSend.Count == 0)
        {
            campaign.Status = CampaignStatus.Completed;
            PersistCampaigns();
            Refresh();
            StatusMessage = configuredLeads.Count == 0
                ? $"\"{campaign.Name}\": no leads configured for this run — nothing to send."
                : $"\"{campaign.Name}\": every lead in this run has already been sent to.";
            return;
        }

        // Both bodies are rendered once for the whole run, so template edits made while the
        // campaign is sending do not reach it.
        string htmlBody = FlowDocumentHtmlConverter.ToHtml(FlowDocumentHtmlConverter.LoadXaml(template.BodyXaml));
        string plainBody = FlowDocumentHtmlConverter.ToPlainText(FlowDocumentHtmlConverter.LoadXaml(template.BodyXaml));

        // The campaign's follow-up sequence, only built when the campaign opted into server-side
        // follow-ups AND their sync was confirmed — otherwise null. A step without its own
        // template falls back to the campaign's main template.
        FollowUpSchedule? followUpSchedule = null;
        if (campaign.FollowUpServerSideEnabled && campaign.FollowUpServerSideSyncConfirmed && campaign.FollowUpSteps.Count > 0)
        {
            List<FollowUpScheduleStep> steps = new();
            for (int i = 0; i < campaign.FollowUpSteps.Count; i++)
            {
                FollowUpStep step = campaign.FollowUpSteps[i];
                // A step whose template id no longer resolves is skipped, but step numbers keep
                // their original position (i + 1). With step 2's template deleted, the schedule
                // holds steps 1 and 3.
                EmailTemplate? followUpTemplate = step.TemplateId is not null
                    ? _templates.Templates.FirstOrDefault(t => t.Id == step.TemplateId)
                    : template;
                if (followUpTemplate is null) continue;
                string stepHtml = FlowDocumentHtmlConverter.ToHtml(FlowDocumentHtmlConverter.LoadXaml(followUpTemplate.BodyXaml));
                string stepPlain = FlowDocumentHtmlConverter.ToPlainText(FlowDocumentHtmlConverter.LoadXaml(followUpTemplate.BodyXaml));
                steps.Add(new FollowUpScheduleStep(i + 1, step.IsExactMode, step.DelayDays, step.DelayHours, step.DelayMinutes,
                    step.ExactDateTime, followUpTemplate.Subject, stepHtml, stepPlain));
            }
            if (steps.Count > 0)
                followUpSchedule = new FollowUpSchedule(_followUpScheduling, _sessionToken, steps);
        }

        // Cancels any previous run still tracked for this campaign ID (e.g. restart slipping
        // through without an explicit Pause first) before registering a fresh token.
        if (_runningSends.TryGetValue(campaign.Id, out CancellationTokenSource? oldCts)) oldCts.Cancel();
        var cts = new CancellationTokenSource();
        // Registered before the send starts so Pause and Cancel can find it while the first email
        // is still pending.
        _runningSends[campaign.Id] = cts;
        try
        {
            await _sendService.RunAsync(toSend, accounts, template.Subject, htmlBody, plainBody,
                campaign.MinDelaySeconds, campaign.MaxDelaySeconds,
                campaign.TrackingEnabled, _appSettings.Tracking, campaign.Id,
                outcome =>
                {
                    // Only successful sends go into SentToEmails, so bounced and failed leads stay
                    // unsent and a later Resume tries them again.
                    if (outcome.Success)
                    {
                        campaign.SentCount++;
                        campaign.SentToEmails.Add(outcome.Lead.Email);
                    }
                    else if (outcome.IsOperationalFailure)
                    {
                        // Operational failures are counted apart from bounces.
                        campaign.OperationalFailureCount++;
                    }
                    else
                    {
                        campaign.BounceCount++;
                    }
                    RefreshStatCards();
                    RefreshChart();
                    RefreshAccountRows();
                    // Persisting after every outcome keeps SentToEmails on disk current. That is
                    // what lets a run cut short by closing the app resume without re-sending.
                    // RefreshAccountRows reads the per-account daily counters from the settings
                    // saved next.
                    PersistCampaigns();
                    _settingsService.Save(_appSettings);
                    StatusMessage = outcome.Success
                        ? $"Sent to {outcome.Lead.Email} via {outcome.AccountEmail} — {campaign.SentCount} sent, {campaign.BounceCount + campaign.OperationalFailureCount} failed so far."
                        : $"Failed to send to {outcome.Lead.Email} via {outcome.AccountEmail}: {outcome.Error}";
                },
                cts.Token,
                followUpSchedule,
                msg => { StatusMessage = msg; },
                campaign.FromAliasByAccount);
        }
        catch (OperationCanceledException) { /* Pause, Cancel, or app shutdown — leave whatever already sent as-is. */ }
        finally
        {
            // Only drop the entry if it still holds this run's token. A newer run for the same
            // campaign may already have replaced it, and removing that one would leave Pause and
            // Cancel with nothing to cancel.
            if (_runningSends.TryGetValue(campaign.Id, out CancellationTokenSource? tracked) && tracked == cts)
                _runningSends.Remove(campaign.Id);
        }

        // Pause and Cancel set the status before cancelling the token, and a newer run of the same
        // campaign sets Sending again before cancelling this one. Only a run whose token was never
        // cancelled and that ends while still Sending finished on its own and becomes Completed;
        // Paused, Cancelled or a newer run's Sending is left as it is.
        if (campaign.Status == CampaignStatus.Sending && !cts.IsCancellationRequested)
        {
            campaign.Status = CampaignStatus.Completed;
            _activityLog?.Report($"Campaign \"{campaign.Name}\" completed — {campaign.SentCount} sent, {campaign.BounceCount + campaign.OperationalFailureCount} failed", ActivityState.Success);
        }
        PersistCampaigns();
        Refresh();
    }

    [RelayCommand]
    private void PauseCampaign(Campaign? campaign)
    {
        if (campaign is null) return;
        // Status is set before the token is cancelled, so when the send loop unwinds,
        // RunCampaignAsync already sees Paused and does not mark the campaign Completed.
        campaign.Status = CampaignStatus.Paused;
        if (_runningSends.TryGetValue(campaign.Id, out var cts)) cts.Cancel();
        PersistCampaigns();
        Refresh();
    }

    [RelayCommand]
    private void ResumeCampaign(Campaign? campaign)
    {
        if (campaign is null) return;
        // Open the wizard pre-filled for review rather than resuming silently, so the user always
        // sees the account/template/list/settings before anything sends again. The Wizard's own
        // Confirm & Start button is the actual resume action (the campaign is looked up by
        // _editingCampaignId, which is set here).
        _editingCampaignId = campaign.Id;
        PrefillWizardFrom(campaign, isResume: true);
    }

    [RelayCommand]
    private void CancelCampaign(Campaign? campaign)
    {
        if (campaign is null) return;
        var confirm = MessageBox.Show(Application.Current.MainWindow,
            $"Cancel \"{campaign.Name}\"? Emails already sent won't be affected, but every remaining pending send will stop immediately. This can't be undone — use Restart later if you want to run it again.",
            "Cancel Campaign", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes) return;
        // As with Pause, the status has to change before cancelling so the unwinding run keeps
        // Cancelled instead of overwriting it with Completed.
        campaign.Status = CampaignStatus.Cancelled;
        if (_runningSends.TryGetValue(campaign.Id, out var cts)) cts.Cancel();
        PersistCampaigns();
        Refresh();
        StatusMessage = $"\"{campaign.Name}\" cancelled — {campaign.SentCount} email(s) had already gone out.";
    }

    /// <summary>Draft-only — removes the Draft's whole record outright (there's nothing sent
    /// yet worth keeping, unlike a cancelled/completed campaign's own history entry). Running or
    /// paused campaigns go through <see cref="CancelCampaign"/> instead, which keeps the entry as
    /// "Cancelled".</summary>
    [RelayCommand]
    private void DeleteDraftCampaign(Campaign? campaign)
    {
        if (campaign is null || campaign.Status != CampaignStatus.Draft) return;
        var confirm = MessageBox.Show(Application.Current.MainWindow,
            $"Are you sure you want to delete this draft? \"{campaign.Name}\" will be permanently removed from Campaign History — this can't be undone.",
            "Delete Draft", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes) return;
        // Removed before reselecting so the analytics selection cannot stay on the deleted draft.
        Campaigns.Remove(campaign);
        EnsureAnalyticsCampaignSelected();
        // The detail panel is closed if it was showing the deleted draft.
        if (IsCampaignDetailOpen && DetailCampaign == campaign) CloseCampaignDetail();
        PersistCampaigns();
        Refresh();
        StatusMessage = $"Draft \"{campaign.Name}\" deleted.";
    }

    [RelayCommand]
    private async Task RefreshOpenStats(bool silent = false)
    {
        if (!_appSettings.Tracking.IsConfigured)
        {
            if (!silent) StatusMessage = $"Set a tracking server URL and API key in Settings > Tracking first (see server/tracking/README.md).";
            return;
        }
        var tracked = Campaigns.Where(c => c.TrackingEnabled).ToList();
        if (tracked.Count == 0)
        {
            if (!silent) StatusMessage = "No campaigns have tracking enabled yet.";
            return;
        }
        string baseUrl = _appSettings.Tracking.ServerBaseUrl.TrimEnd('/');
        int refreshed = 0;
        int failed = 0;
        foreach (Campaign campaign in tracked)
        {
            try
            {
                // Campaign id and API key are escaped since either may contain characters that
                // have meaning in a query string.
                string url = $"{baseUrl}/stats.php?campaign={Uri.EscapeDataString(campaign.Id)}&key={Uri.EscapeDataString(_appSettings.Tracking.ApiKey)}";
                string json = await TrackingHttpClient.GetStringAsync(url);
                using JsonDocument doc = JsonDocument.Parse(json);
                // A response without total_opens counts as neither refreshed nor failed.
                // unique_opens is only read alongside total_opens, and the stat card shows
                // UniqueOpenCount.
                if (doc.RootElement.TryGetProperty("total_opens", out JsonElement total))
                {
                    campaign.OpenCount = total.GetInt32();
                    if (doc.RootElement.TryGetProperty("unique_opens", out JsonElement unique))
                        campaign.UniqueOpenCount = unique.GetInt32();
                    refreshed++;
                }
            }
            catch
            {
                // Any failure, whether network, timeout or malformed JSON, counts against that one
                // campaign and the loop moves on.
                failed++;
            }
        }
        // Saved and refreshed even when every request failed; counts that were not updated keep
        // their stored values.
        PersistCampaigns();
        Refresh();
        if (!silent)
            StatusMessage = failed == 0
                ? $"Refreshed open stats for {refreshed} campaign(s)."
                : $"Refreshed {refreshed} campaign(s), {failed} failed (check the server is deployed and reachable).";
    }
}
