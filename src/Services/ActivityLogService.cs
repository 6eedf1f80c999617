/*
 * Holds the current status message, state and time as bindable properties, plus a newest-first
 * history of finished entries. Report can be called from any thread and hands the work to Apply on
 * the WPF dispatcher thread. Apply updates the properties and the shared collection, so both only
 * change on that thread.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using JALLETO.App.ViewModels;
using System.Collections.ObjectModel;

namespace JALLETO.App.Services;

public class ActivityLogEntry
{
    public string Message { get; init; } = string.Empty;
    public ActivityState State { get; init; }
    public DateTime Timestamp { get; init; }
}

public partial class ActivityLogService : ObservableObject
{
    private const int MaxRecentEntries = 50;

    [ObservableProperty]
    private string _message = "Ready.";

    [ObservableProperty]
    private ActivityState _state = ActivityState.Idle;

    [ObservableProperty]
    private DateTime _timestamp = DateTime.Now;

    public ObservableCollection<ActivityLogEntry> RecentEntries { get; } = new();

    public void Report(string message, ActivityState state)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // With no running application there is no dispatcher, so the update runs inline;
        // CheckAccess is true when the caller is already on the UI thread.
        if (dispatcher == null || dispatcher.CheckAccess())
        {
            Apply(message, state);
        }
        else
        {
            // BeginInvoke queues the update, so Report returns before the properties change.
            dispatcher.BeginInvoke(() => Apply(message, state));
        }
    }

    private void Apply(string message, ActivityState state)
    {
        Message = message;
        State = state;
        Timestamp = DateTime.Now;

        if (state is ActivityState.Success or ActivityState.Error)
        {
            RecentEntries.Insert(0, new ActivityLogEntry
            {
                Message = message,
                State = state,
                Timestamp = Timestamp
            });
            // Drops the oldest entries from the end so at most 50 remain; the 51st insert removes
            // the entry at index 50.
            while (RecentEntries.Count > MaxRecentEntries)
            {
                RecentEntries.RemoveAt(RecentEntries.Count - 1);
            }
        }
    }
}
