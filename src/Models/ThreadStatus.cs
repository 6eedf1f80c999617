namespace JALLETO.App.Models;

/// <summary>
/// Eight values from New, zero, to ManualReview, seven; an unset field holds New.
/// </summary>
public enum ThreadStatus
{
    New,
    Sent,
    Replied,
    Negotiating,
    ReadyToClose,
    DealDone,
    NotInterested,
    ManualReview
}
