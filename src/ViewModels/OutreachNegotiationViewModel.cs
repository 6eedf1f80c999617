using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JALLETO.App.Models;
using JALLETO.App.Services;

namespace JALLETO.App.ViewModels;

/// <summary>
/// Tabbed Outreach & Negotiation CRM: Send Emails, the Approval Center
/// (pending AI replies, sent negotiations, the Notification Queue), and the per-prospect
/// Deal Pipeline. One shared <see cref="AllThreads"/> collection backs all three tabs
/// and is persisted via <see cref="DealThreadStore"/>.
/// </summary>
public partial class OutreachNegotiationViewModel : ObservableObject
{
    private readonly AppSettings _appSettings;
    private readonly DealThreadStore _dealStore = new();

    public ObservableCollection<DealThread> AllThreads { get; }
    public OutreachSendViewModel Send { get; }
    public ApprovalCenterViewModel Approval { get; }
    public DealPipelineViewModel Pipeline { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSendTab), nameof(IsApprovalTab), nameof(IsPipelineTab))]
    private int _selectedTabIndex;

    /// <summary>
    /// Indices 0 to 2 must stay in step with the select commands below.
    /// </summary>
    public bool IsSendTab => SelectedTabIndex == 0;
    public bool IsApprovalTab => SelectedTabIndex == 1;
    public bool IsPipelineTab => SelectedTabIndex == 2;

    [RelayCommand]
    private void SelectSendTab() => SelectedTabIndex = 0;

    [RelayCommand]
    private void SelectApprovalTab() => SelectedTabIndex = 1;

    [RelayCommand]
    private void SelectPipelineTab() => SelectedTabIndex = 2;

    public OutreachNegotiationViewModel(DiscoveryViewModel discovery, AppSettings appSettings,
        SettingsService settingsService, ActivityLogService activityLog)
    {
        _appSettings = appSettings;
        AllThreads = new ObservableCollection<DealThread>(_dealStore.Load());
        // Saves the whole list on every add, remove, replace, move or reset. Property edits on a
        // thread raise no CollectionChanged, so those reach disk only through SaveThreads.
        AllThreads.CollectionChanged += (_, _) => _dealStore.Save(AllThreads);

        // All three tab view models get the same collection instance, so a thread added in one tab
        // shows up in the others.
        Send = new OutreachSendViewModel(discovery, appSettings, settingsService, AllThreads, activityLog);
        // Passed as a factory, so each call builds an engine from the settings current at that
        // moment rather than at construction.
        Approval = new ApprovalCenterViewModel(appSettings, AllThreads, CreateNegotiationEngine, _dealStore, activityLog);
        Pipeline = new DealPipelineViewModel(AllThreads, _dealStore);
    }

    /// <summary>Flushes any prospect-stage edits to disk.</summary>
    public void SaveThreads() => _dealStore.Save(AllThreads);

    /// <summary>
    /// Builds a fresh NegotiationEngine with the current AI settings and the generic tone primer
    /// from whichever reply-style sample source exists.
    /// </summary>
    private NegotiationEngine CreateNegotiationEngine()
    {
        var ollamaService = new OllamaService(_appSettings.Ai);
        var sampleEmailsPath = Path.Combine(AppContext.BaseDirectory, "TrainingData", "sample_emails.txt");
        var emailHistoryPath = Path.Combine(_appSettings.EmailHistoryFolderPath, EmailHistoryLogger.FileName);
        var tonePrimer = TrainingExampleService.BuildTonePrimer([sampleEmailsPath, emailHistoryPath]);
        return new NegotiationEngine(ollamaService, _appSettings.Ai, _appSettings.Negotiation, tonePrimer);
    }
}
