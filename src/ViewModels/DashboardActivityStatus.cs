namespace JALLETO.App.ViewModels;

/// <summary>
/// Four values, where Completed is zero and the default, followed by Running, Pending and Failed.
/// </summary>
public enum DashboardActivityStatus
{
    Completed,
    Running,
    Pending,
    Failed
}
