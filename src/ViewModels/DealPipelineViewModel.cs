using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JALLETO.App.Models;
using JALLETO.App.Services;

namespace JALLETO.App.ViewModels;

public partial class DealPipelineViewModel : ObservableObject
{
    private readonly ObservableCollection<DealThread> _allThreads;
    private readonly DealThreadStore _store;

    public ICollectionView ThreadsView { get; }

    [ObservableProperty]
    private ThreadStatus? _activeFilter;

    public DealPipelineViewModel(
        ObservableCollection<DealThread> allThreads,
        DealThreadStore store)
    {
        _allThreads = allThreads;
        _store = store;

        // The default view is shared by every binding to this collection, so this filter applies
        // to all of them.
        ThreadsView = CollectionViewSource.GetDefaultView(_allThreads);
        ThreadsView.Filter = FilterThread;
    }

    private bool FilterThread(object obj)
    {
        // A null filter shows every thread.
        if (ActiveFilter is null) return true;
        return obj is DealThread thread && thread.Status == ActiveFilter;
    }

    [RelayCommand]
    private void SetFilter(ThreadStatus? status)
    {
        ActiveFilter = status;
        // The view does not re-run its filter when ActiveFilter changes; without this the visible
        // list keeps the old stage. An open NOTE edit is committed first, as Refresh refuses to run
        // during one.
        ((IEditableCollectionView)ThreadsView).CommitEdit();
        ThreadsView.Refresh();
    }

    [RelayCommand]
    private void MarkDone(DealThread thread)
    {
        thread.Status = ThreadStatus.DealDone;
        thread.LastActivityDate = DateTime.Now;
        _store.Save(_allThreads);
        // Re-runs the stage filter, as in SetFilter, so a done thread leaves a filtered list.
        ((IEditableCollectionView)ThreadsView).CommitEdit();
        ThreadsView.Refresh();
    }

    [RelayCommand]
    private void SaveAll() => _store.Save(_allThreads);
}
