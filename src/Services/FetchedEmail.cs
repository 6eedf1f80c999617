namespace JALLETO.App.Services;

/// <summary>
/// One inbox message as <see cref="ImapInboxService.FetchUnreadAsync"/> reads it. Message ids carry
/// no angle brackets, as MimeKit gives them; InReplyTo is empty when the header is missing.
/// </summary>
public record FetchedEmail(
    string MessageId,
    string Subject,
    string TextBody,
    DateTimeOffset Date,
    string InReplyTo,
    IReadOnlyList<string> References,
    string FromAddress);
