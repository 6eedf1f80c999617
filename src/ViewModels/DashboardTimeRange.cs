namespace JALLETO.App.ViewModels;

/// <summary>
/// Four values, Last24Hours zero through AllTime three; an unset field holds Last24Hours.
/// </summary>
public enum DashboardTimeRange
{
    Last24Hours,
    Last7Days,
    Last30Days,
    AllTime
}
