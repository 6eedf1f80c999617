namespace JALLETO.App.Services;

/// <summary>
/// One account's inbox check: every unread message in Gmail's Primary category is counted, while
/// only the unread messages matching the caller's search (and cutoff) are fetched.
/// </summary>
public record InboxCheckResult(int TotalUnreadCount, int RelevantCount, IReadOnlyList<FetchedEmail> Emails);
