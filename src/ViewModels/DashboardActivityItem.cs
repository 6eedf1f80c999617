namespace JALLETO.App.ViewModels;

/// <summary>
/// One line in the dashboard's recent-activity feed.
/// </summary>
public class DashboardActivityItem
{
    public DashboardActivityStatus Status { get; init; }
    public string Message { get; init; } = string.Empty;
    /// <summary>
    /// Ignored while Running. Otherwise it is shown as, for example, "05 Mar, 14:30".
    /// </summary>
    public DateTime Timestamp { get; init; }

    /// <summary>
    /// A running item reads "now" instead of a date/time.
    /// </summary>
    public string TimeLabel => Status == DashboardActivityStatus.Running
        ? "now"
        : Timestamp.ToString("dd MMM, HH:mm");
}
