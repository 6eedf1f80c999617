namespace JALLETO.App.Models;

/// <summary>
/// Seven values, Last24Hours zero through Custom six; an unset field holds Last24Hours.
/// </summary>
public enum TimeRangeOption
{
    Last24Hours,
    Last7Days,
    Last1Month,
    Last3Months,
    Last6Months,
    AllTime,
    Custom
}
