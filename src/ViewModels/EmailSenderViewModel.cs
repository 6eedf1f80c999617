/*
 * Builds the child view models behind the email-sending screen and tracks which tab is shown. The
 * constructor wires them together: prospects feed templates and campaigns, and one tracker service
 * is shared by campaign sending, the tracker view and the all-campaigns view. Switching tabs
 * through the command also refreshes the data behind the campaigns, accounts or all-campaigns tab.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JALLETO.App.Models;
using JALLETO.App.Services;

namespace JALLETO.App.ViewModels;

public partial class EmailSenderViewModel : ObservableObject
{
    public SendingAccountsViewModel Accounts { get; }
    public ProspectsViewModel Prospects { get; }
    public TemplatesViewModel Templates { get; }
    public CampaignsViewModel Campaigns { get; }
    public EmailTrackerViewModel EmailTracker { get; }
    public AllCampaignsViewModel AllCampaigns { get; }

    /// <summary>
    /// Each flag is true for exactly one tab value, so views can bind each panel's visibility to
    /// its own flag.
    /// </summary>
    public bool IsAccountsTab => SelectedTab == EmailSenderTab.SendingAccounts;
    public bool IsProspectsTab => SelectedTab == EmailSenderTab.Prospects;
    public bool IsTemplatesTab => SelectedTab == EmailSenderTab.Templates;
    public bool IsCampaignsTab => SelectedTab == EmailSenderTab.Campaigns;
    public bool IsAllCampaignsTab => SelectedTab == EmailSenderTab.AllCampaigns;

    /// <summary>
    /// The generated SelectedTab setter also raises change notices for the five flags, keeping
    /// those bindings current; the screen starts on Campaigns.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAccountsTab), nameof(IsProspectsTab), nameof(IsTemplatesTab), nameof(IsCampaignsTab), nameof(IsAllCampaignsTab))]
    private EmailSenderTab _selectedTab = EmailSenderTab.Campaigns;

    public EmailSenderViewModel(DiscoveryViewModel discovery, VerificationViewModel verification, AppSettings appSettings, SettingsService settingsService, EmailAccountService accountService, ActivityLogService? activityLog = null, CreditService? credits = null, string sessionToken = "", RemoteConfigService? remoteConfig = null)
    {
        Accounts = new SendingAccountsViewModel(appSettings, settingsService, accountService, sessionToken, credits, remoteConfig);
        Prospects = new ProspectsViewModel(discovery, verification, new ProspectListStore());
        Templates = new TemplatesViewModel(new EmailTemplateStore(), Prospects);
        var tracker = new EmailTrackerService();
        Campaigns = new CampaignsViewModel(appSettings, Prospects, Templates, new CampaignStore(), settingsService, new CampaignSendService(new SmtpMailService(), credits, tracker, sessionToken), activityLog, tracker, sessionToken, remoteConfig);
        EmailTracker = new EmailTrackerViewModel(appSettings, settingsService, tracker);
        // AllCampaigns takes the Campaigns collection directly, so Campaigns must be constructed
        // before this line.
        AllCampaigns = new AllCampaignsViewModel(appSettings, tracker, Campaigns.Campaigns, sessionToken);
    }

    [RelayCommand]
    private void SetTab(EmailSenderTab tab)
    {
        SelectedTab = tab;
        // Prospects and Templates, or any other tab value, only change the selection without
        // refreshing anything.
        if (tab == EmailSenderTab.Campaigns) Campaigns.Refresh();
        if (tab == EmailSenderTab.SendingAccounts) Accounts.Refresh();
        if (tab == EmailSenderTab.AllCampaigns) AllCampaigns.LoadAsync(); // fire-and-forget
    }
}
