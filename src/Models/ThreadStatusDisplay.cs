namespace JALLETO.App.Models;

public static class ThreadStatusDisplay
{
    /// <summary>
    /// Gives UI labels for deal-thread stages. A value with no case here falls back to its enum
    /// name, so new ThreadStatus members still show something.
    /// </summary>
    public static string ToLabel(this ThreadStatus status) => status switch
    {
        ThreadStatus.New => "New",
        ThreadStatus.Sent => "Sent",
        ThreadStatus.Replied => "Replied",
        ThreadStatus.Negotiating => "Negotiating",
        ThreadStatus.ReadyToClose => "Ready to Close",
        ThreadStatus.DealDone => "Deal Done",
        ThreadStatus.NotInterested => "Not Interested",
        ThreadStatus.ManualReview => "Manual Review",
        _ => status.ToString()
    };
}
