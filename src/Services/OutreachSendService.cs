using System.Text.RegularExpressions;
using JALLETO.App.Models;

namespace JALLETO.App.Services;

/// <summary>
/// Orchestrates a blog-outreach send for one publisher: merges the filled variables into the subject/body, sends via
/// <see cref="SmtpMailService.SendAsync"/>, then builds and logs a <see cref="DealThread"/> with the initial
/// outbound message recorded.
/// </summary>
public class OutreachSendService
{
    private readonly SmtpMailService _smtp;
    private readonly EmailHistoryLogger _historyLogger;

    /// <summary>
    /// Keys may hold letters, digits, underscores and inner spaces. "{{ first name }}" yields
    /// "first name", while a token with other characters such as "{{a-b}}" is left in the text
    /// unchanged.
    /// </summary>
    private static readonly Regex PlaceholderPattern = new(@"\{\{\s*([A-Za-z0-9_ ]+?)\s*\}\}", RegexOptions.Compiled);

    public OutreachSendService(SmtpMailService smtp, EmailHistoryLogger historyLogger)
    {
        _smtp = smtp;
        _historyLogger = historyLogger;
    }

    /// <summary>Replaces {{placeholder}} tokens with the candidate's values.</summary>
    public static string MergeTemplate(string template, OutreachCandidate candidate) =>
        PlaceholderPattern.Replace(template, m => candidate.GetField(m.Groups[1].Value.Trim()));

    /// <summary>Sends the campaign to one candidate. Returns the new <see cref="DealThread"/> (or null on failure)
    /// plus an error string when the send did not succeed.</summary>
    public async Task<(DealThread? Thread, string Error)> SendOneAsync(
        EmailAccount account,
        OutreachCandidate candidate,
        string subjectTemplate,
        string bodyTemplate,
        string? historyFolderPath,
        CancellationToken ct)
    {
        var domain = candidate.Domain;
        var toEmail = candidate.Email;
        var subject = MergeTemplate(subjectTemplate, candidate);
        var body = MergeTemplate(bodyTemplate, candidate);

        // The thread and its history entry are created only after a successful send. A failed send
        // leaves no record, only the error.
        var result = await _smtp.SendAsync(account, toEmail, subject, body, null, null, ct, null).ConfigureAwait(false);
        if (!result.Success)
        {
            return (null, result.Error);
        }

        // RootMessageId and the first message share the SMTP message id, which ties later replies
        // to this thread.
        var thread = new DealThread
        {
            Domain = domain,
            PublisherEmail = toEmail,
            AccountEmail = account.EmailAddress,
            Subject = subject,
            RootMessageId = result.MessageId,
            Status = ThreadStatus.Sent
        };
        thread.Messages.Add(new ThreadMessage
        {
            Direction = MessageDirection.Outbound,
            Subject = subject,
            Body = body,
            Date = DateTime.Now,
            MessageId = result.MessageId
        });

        // Log the initial outbound into history.
        _historyLogger.LogThreadSnapshot(historyFolderPath, thread);

        // An empty error string marks success. A null thread always comes with the SMTP error.
        return (thread, string.Empty);
    }
}
