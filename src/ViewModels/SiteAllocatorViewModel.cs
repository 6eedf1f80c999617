using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JALLETO.App.Models;
using JALLETO.App.Services;

namespace JALLETO.App.ViewModels;

/// <summary>
/// Backing view-model for the "Site Allocator" sub-tab of the Outreach module — two nested
/// sub-tabs ("Sites" / "Daily Request").
/// </summary>
public partial class SiteAllocatorViewModel : ObservableObject
{
    public SitesDatabaseViewModel Sites { get; }
    public DailyRequestViewModel DailyRequest { get; }

    /// <summary>
    /// Both flags are raised together with SelectedTab, so views bound to either one update on
    /// every switch.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsSitesTab)), NotifyPropertyChangedFor(nameof(IsDailyRequestTab))]
    private SiteAllocatorTab _selectedTab = SiteAllocatorTab.Sites;

    public bool IsSitesTab => SelectedTab == SiteAllocatorTab.Sites;
    public bool IsDailyRequestTab => SelectedTab == SiteAllocatorTab.DailyRequest;

    public SiteAllocatorViewModel(AppSettings appSettings)
    {
        // Sites is built first because DailyRequest takes it as a dependency. Each allocator gets
        // its own store.
        Sites = new SitesDatabaseViewModel(new SiteAllocatorStore());
        DailyRequest = new DailyRequestViewModel(appSettings, Sites);
    }

    /// <summary>Re-gathers the eligible-mailbox list for the Daily Request tab.</summary>
    public void RefreshAccounts() => DailyRequest.RefreshAccounts();

    [RelayCommand]
    private void SetTab(SiteAllocatorTab tab) => SelectedTab = tab;
}
