using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JALLETO.App.Models;
using JALLETO.App.Services;
using JALLETO.App.Views;

namespace JALLETO.App.ViewModels;

/// <summary>
/// The main window's view model: builds the shared services and the module view models, and keeps
/// the navigation, the announcement banner and the session's sign-out.
/// </summary>
public partial class MainViewModel : ObservableObject
{
    private readonly SettingsService _settingsService;
    private readonly LicensingSession _session;
    private readonly SessionStore _sessionStore;
    private readonly LicensingService _licensing;
    private readonly SessionMonitor _sessionMonitor;
    private readonly NetworkStatusService _networkStatus;
    private readonly Dictionary<string, object> _pages = new();

    // Navigation key → module key of the remote config.
    private static readonly Dictionary<string, string> ModuleKeys = new()
    {
        ["Email Discovery"] = "finder",
        ["Email Verifier"] = "verifier",
        ["Email Sender"] = "sender",
        ["Outreach & Negotiation"] = "negotiation",
    };

    public AppSettings AppSettings { get; }
    public ActivityLogService ActivityLog { get; }
    public CreditService Credits { get; }
    public RemoteConfigService RemoteConfig { get; }
    public OllamaAvailabilityService OllamaAvailability { get; }
    public DiscoveryViewModel Discovery { get; }
    public VerificationViewModel Verification { get; }
    public SiteAllocatorViewModel SiteAllocator { get; }
    public EmailSenderViewModel EmailSender { get; }
    public OutreachNegotiationViewModel Outreach { get; }
    public DashboardViewModel Dashboard { get; }

    public ObservableCollection<NavItem> NavItems { get; } = new()
    {
        new NavItem("Dashboard", "Dashboard", "📊", true),
        new NavItem("Email Discovery", "Email Discovery", "🔍", true),
        new NavItem("Email Verifier", "Email Verifier", "✅", true),
        new NavItem("Email Sender", "Email Sender", "✉", true),
        new NavItem("Outreach & Negotiation", "Outreach & Negotiation", "🤝", true),
        new NavItem("Site Allocator", "Site Allocator", "🗂", true),
    };

    [ObservableProperty]
    private object? _currentPage;

    [ObservableProperty]
    private bool _showAnnouncementBanner;

    [ObservableProperty]
    private bool _isAnnouncementBannerScrolling;

    [ObservableProperty]
    private string _announcementBannerText = string.Empty;

    [ObservableProperty]
    private bool _isOnline = true;

    public MainViewModel(AppSettings settings, SettingsService settingsService, LicensingSession session, SessionStore sessionStore)
    {
        AppSettings = settings;
        _settingsService = settingsService;
        _session = session;
        _sessionStore = sessionStore;

        ActivityLog = new ActivityLogService();
        _licensing = new LicensingService(LicensingService.DefaultBaseUrl);
        Credits = new CreditService(_licensing, session.SessionToken, session.Email, session.CreditsBalance, session.Plan);

        RemoteConfig = new RemoteConfigService(session.SessionToken);
        RemoteConfig.ConfigUpdated += ApplyRemoteConfig;
        ApplyRemoteConfig();
        // The session monitor updates the plan: a change of plan re-applies the module locks.
        Credits.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(CreditService.IsPaid)) ApplyRemoteConfig();
        };

        _sessionMonitor = new SessionMonitor(_licensing, Credits, session.SessionToken);
        _sessionMonitor.SessionInvalidated += () =>
        {
            MessageBox.Show("Your session has ended. Please sign in again.", "Signed Out",
                MessageBoxButton.OK, MessageBoxImage.Information);
            SignOut();
        };
        _sessionMonitor.Start();

        OllamaAvailability = new OllamaAvailabilityService(settings.Ai);
        OllamaAvailability.AvailabilityChanged += available =>
            NavItems.First(n => n.Key == "Outreach & Negotiation").ShowAiOfflineBadge = !available;

        _networkStatus = new NetworkStatusService();
        _networkStatus.StatusChanged += (connected, _) =>
            Application.Current?.Dispatcher.BeginInvoke(() => IsOnline = connected);

        var ratings = new DomainRatingService(_licensing, session.SessionToken);
        Discovery = new DiscoveryViewModel(settingsService, settings, ActivityLog, Credits, ratings);
        Verification = new VerificationViewModel(Discovery, ActivityLog, Credits);
        _pages["Email Discovery"] = Discovery;
        _pages["Email Verifier"] = Verification;

        SiteAllocator = new SiteAllocatorViewModel(settings);
        _pages["Site Allocator"] = SiteAllocator;

        var accountService = new EmailAccountService();
        EmailSender = new EmailSenderViewModel(Discovery, Verification, settings, settingsService, accountService, ActivityLog, Credits, session.SessionToken, RemoteConfig);
        _pages["Email Sender"] = EmailSender;

        Outreach = new OutreachNegotiationViewModel(Discovery, settings, settingsService, ActivityLog);
        _pages["Outreach & Negotiation"] = Outreach;

        // Last: its constructor refreshes from all the modules above.
        Dashboard = new DashboardViewModel(Discovery, Verification, EmailSender, Outreach, ActivityLog, NavigateTo);
        _pages["Dashboard"] = Dashboard;

        NavigateTo(NavItems[0].Key);
    }

    /// <summary>
    /// Shows the module registered under <paramref name="key"/>, or the locked-feature dialog when the
    /// remote config locks it, and says whether it navigated. The navigation list and the Dashboard's
    /// quick actions both come here.
    /// </summary>
    public bool NavigateTo(string key)
    {
        var item = NavItems.FirstOrDefault(n => n.Key == key);
        if (item is { IsLocked: true })
        {
            var module = ModuleKeys.TryGetValue(item.Key, out var moduleKey)
                ? RemoteConfig.Config.Modules.GetValueOrDefault(moduleKey)
                : null;
            var dialog = module is { Enabled: false }
                ? new LockedFeatureDialog(item.Title,
                    module.MaintenanceMessage ?? "This module is under maintenance. Please check back soon.", "🛠", isUpgrade: false)
                : new LockedFeatureDialog("Pro Feature",
                    $"{item.Title} is part of the Pro plan. Upgrade to Pro to unlock it.", "🔒", isUpgrade: true,
                    actionButtonText: "Upgrade to Pro", actionUrl: "https://vendor.example/pricing/");
            dialog.Owner = Application.Current.MainWindow;
            dialog.ShowDialog();
            return false;
        }

        CurrentPage = _pages.GetValueOrDefault(key);
        if (key == "Dashboard") Dashboard.Refresh();
        return true;
    }

    [RelayCommand]
    private void Navigate(NavItem item) => NavigateTo(item.Key);

    [RelayCommand]
    private void OpenSettings()
    {
        var window = new SettingsWindow(AppSettings, Credits, SignOut) { Owner = Application.Current.MainWindow };
        if (window.ShowDialog() == true)
        {
            _settingsService.Save(AppSettings);
        }
    }

    /// <summary>Applies the remote config: the banner, each module's title and lock, and the free plan's daily credits.</summary>
    private void ApplyRemoteConfig()
    {
        var config = RemoteConfig.Config;
        var banner = config.AnnouncementBanner;
        AnnouncementBannerText = banner.Text;
        IsAnnouncementBannerScrolling = banner.Animation != "static";
        ShowAnnouncementBanner = banner.Active && !string.IsNullOrWhiteSpace(banner.Text);

        if (config.Credits.FreeDaily > 0)
        {
            Credits.FreeDailyLimit = config.Credits.FreeDaily;
        }

        foreach (var item in NavItems)
        {
            if (!ModuleKeys.TryGetValue(item.Key, out var moduleKey) ||
                !config.Modules.TryGetValue(moduleKey, out var module))
            {
                continue;
            }

            if (!string.IsNullOrWhiteSpace(module.DisplayName))
            {
                item.Title = module.DisplayName;
            }

            var planLocked = module.PlanRestriction == "paid" && !Credits.IsPaid;
            item.LockBadgeText = !module.Enabled ? "Maintenance" : "Pro";
            item.IsLocked = !module.Enabled || planLocked;
        }
    }

    /// <summary>
    /// Ends the session on the server and on this device, then closes the program so that the next
    /// start asks to sign in. Used by Settings' log out and when the session monitor finds the
    /// session invalid.
    /// </summary>
    private async void SignOut()
    {
        _sessionMonitor.Stop();
        try
        {
            await _licensing.LogoutAsync(_session.SessionToken, CancellationToken.None);
        }
        catch { }

        _sessionStore.Clear();
        _networkStatus.Dispose();
        Application.Current.Shutdown();
    }
}
