namespace JALLETO.App.Models;

/// <summary>
/// One message of a deal thread as the Approval Inbox shows it: the message, the address it came
/// from (the sending account or the publisher), and whether it is the newest in the thread.
/// </summary>
public record ThreadMessageDisplayItem(ThreadMessage Message, string From, bool IsLast);
