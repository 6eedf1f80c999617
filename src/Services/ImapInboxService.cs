using HtmlAgilityPack;
using JALLETO.App.Models;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;
using MimeKit;

namespace JALLETO.App.Services;

/// <summary>
/// Reads a Gmail account's mailbox over IMAP, signing in with the account's saved app password
/// (the same one SMTP sending uses). Folders are opened read-only, so nothing is marked as read.
/// </summary>
public class ImapInboxService
{
    private const string ImapHost = "imap.gmail.com";
    private const int ImapPort = 993;
    private const int ConnectionTimeoutMs = 30_000;

    /// <summary>
    /// Finds the newest message whose subject contains <paramref name="subjectToken"/> and returns
    /// its From address as Gmail delivered it, or null when there is none yet or the mailbox can't be
    /// read. All Mail is searched, so the message is found whichever labels it carries.
    /// </summary>
    public async Task<string?> FindFromBySubjectTokenAsync(EmailAccount account, string subjectToken, CancellationToken ct)
    {
        try
        {
            using var client = await ConnectAsync(account, ct);
            IMailFolder? folder;
            try { folder = client.GetFolder(SpecialFolder.All); }
            catch (NotSupportedException) { folder = client.Inbox; }
            folder ??= client.Inbox;
            await folder.OpenAsync(FolderAccess.ReadOnly, ct);

            var uids = await folder.SearchAsync(SearchQuery.SubjectContains(subjectToken), ct);
            string? from = null;
            if (uids.Count > 0)
            {
                var message = await folder.GetMessageAsync(uids[^1], ct);
                from = message.From.Mailboxes.FirstOrDefault()?.Address;
            }

            await client.DisconnectAsync(true, ct);
            return from;
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            // Reported to the caller as "not arrived yet", which it already polls for.
            return null;
        }
    }

    /// <summary>
    /// Fetches the unread inbox messages matching <paramref name="query"/> that arrived at or after
    /// <paramref name="cutoff"/> (all of them when null). Throws when the account can't be read.
    /// </summary>
    public async Task<InboxCheckResult> FetchUnreadAsync(EmailAccount account, SearchQuery query, DateTime? cutoff)
    {
        using var client = await ConnectAsync(account, CancellationToken.None);
        var inbox = client.Inbox;
        await inbox.OpenAsync(FolderAccess.ReadOnly);

        var unreadPrimary = await inbox.SearchAsync(SearchQuery.GMailRawSearch("category:primary is:unread"));

        var relevantQuery = SearchQuery.NotSeen.And(query);
        if (cutoff is not null)
            relevantQuery = relevantQuery.And(SearchQuery.DeliveredAfter(cutoff.Value.Date));
        var uids = await inbox.SearchAsync(relevantQuery);

        var emails = new List<FetchedEmail>();
        foreach (var uid in uids)
        {
            var message = await inbox.GetMessageAsync(uid);
            // IMAP SINCE only compares days, so the exact cutoff time is applied here.
            if (cutoff is not null && message.Date < new DateTimeOffset(cutoff.Value))
                continue;
            emails.Add(new FetchedEmail(
                message.MessageId ?? string.Empty,
                message.Subject ?? string.Empty,
                message.TextBody ?? HtmlToText(message.HtmlBody),
                message.Date,
                message.InReplyTo ?? string.Empty,
                message.References.ToList(),
                message.From.Mailboxes.FirstOrDefault()?.Address ?? string.Empty));
        }

        await client.DisconnectAsync(true);
        return new InboxCheckResult(unreadPrimary.Count, emails.Count, emails);
    }

    private static async Task<ImapClient> ConnectAsync(EmailAccount account, CancellationToken ct)
    {
        var password = CredentialProtectionService.Unprotect(account.ProtectedAppPassword);
        if (string.IsNullOrWhiteSpace(password))
            throw new InvalidOperationException("No saved app password for this account.");

        var client = new ImapClient { Timeout = ConnectionTimeoutMs };
        try
        {
            await client.ConnectAsync(ImapHost, ImapPort, SecureSocketOptions.SslOnConnect, ct);
            await client.AuthenticateAsync(account.EmailAddress, password, ct);
            return client;
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    private static string HtmlToText(string? html)
    {
        if (string.IsNullOrEmpty(html)) return string.Empty;
        var doc = new HtmlDocument();
        doc.LoadHtml(html);
        return HtmlEntity.DeEntitize(doc.DocumentNode.InnerText).Trim();
    }
}
