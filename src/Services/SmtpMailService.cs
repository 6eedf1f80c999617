/*
 * Sends mail through Gmail's SMTP server on port 587 with STARTTLS, authenticating as the
 * account's address with an app password unprotected from the stored account. SendAsync sends
 * plain text and can add reply-threading headers, SendHtmlAsync sends a text-plus-HTML body, and
 * TestConnectionAsync only connects and authenticates. Each call opens its own client, shares only
 * the host, port and timeout constants, and returns failures as values rather than exceptions. The
 * send methods rethrow only the caller's own cancellation.
 */
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using MimeKit.Utils;
using JALLETO.App.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace JALLETO.App.Services;

/// <summary>
/// On success MessageId holds the generated Message-ID, which a later reply can pass back as
/// inReplyToMessageId; on failure it is empty and Error holds a user-facing message.
/// </summary>
public record SendResult(bool Success, string MessageId, string Error);

public class SmtpMailService
{
    private const string SmtpHost = "smtp.gmail.com";
    private const int SmtpPort = 587;
    /// <summary>
    /// MailKit's per-operation network timeout in milliseconds, separate from the wall-clock cap on
    /// the whole exchange.
    /// </summary>
    private const int ConnectionTimeoutMs = 30_000;

    // Wall-clock cap on the whole connect+authenticate+send operation,
    // so a hung SMTP session cannot block the caller indefinitely.
    private static readonly TimeSpan OperationTimeout = TimeSpan.FromSeconds(45);

    public async Task<SendResult> SendAsync(
        EmailAccount account,
        string toAddress, string subject, string plainBody,
        string? inReplyToMessageId = null,
        IEnumerable<string>? references = null,
        CancellationToken ct = default,
        string? fromAddress = null)
    {
        string password = CredentialProtectionService.Unprotect(account.ProtectedAppPassword);
        // An empty or whitespace result after unprotecting means there is no usable password, so
        // the method fails before any network work.
        if (string.IsNullOrWhiteSpace(password))
            return new SendResult(false, string.Empty, "No saved app password for this account.");

        // The linked source fires on the caller's cancellation or after 45 seconds, and the catch
        // filters below check ct to tell the two apart.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(OperationTimeout);

        try
        {
            var message = new MimeMessage();
            // An explicit fromAddress only changes the From header; authentication below still
            // uses account.EmailAddress.
            message.From.Add(MailboxAddress.Parse(string.IsNullOrWhiteSpace(fromAddress) ? account.EmailAddress : fromAddress));
            message.To.Add(MailboxAddress.Parse(toAddress));
            message.Subject = subject;
            message.MessageId = MimeUtils.GenerateMessageId(account.EmailAddress.Split('@').Last());

            // Threading headers are set only for replies; without inReplyToMessageId any
            // references passed in are ignored.
            if (!string.IsNullOrWhiteSpace(inReplyToMessageId))
            {
                message.InReplyTo = inReplyToMessageId;
                // Earlier references keep their order, the replied-to ID is appended last, and
                // Distinct drops repeats, so ['<a>','<b>'] replying to '<b>' stays ['<a>','<b>'].
                foreach (var r in (references ?? Enumerable.Empty<string>()).Append(inReplyToMessageId).Distinct())
                    message.References.Add(r);
            }

            message.Body = new TextPart("plain") { Text = plainBody };

            using var client = new SmtpClient();
            client.Timeout = ConnectionTimeoutMs;

            var token = timeoutCts.Token;
            // Connect, authenticate, send and disconnect run in sequence under one token, so a
            // timeout at any step ends the whole operation.
            await client.ConnectAsync(SmtpHost, SmtpPort, SecureSocketOptions.StartTls, token).ConfigureAwait(false);
            await client.AuthenticateAsync(account.EmailAddress, password, token).ConfigureAwait(false);
            await client.SendAsync(message, token).ConfigureAwait(false);
            await client.DisconnectAsync(true, token).ConfigureAwait(false);

            return new SendResult(true, message.MessageId, string.Empty);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw; // honour caller cancellation as-is
        }
        catch (OperationCanceledException)
        {
            // The timeoutCts fired — turn into a clean failure result
            // instead of letting the timeout propagate as a caller cancel.
            return new SendResult(false, string.Empty, "Timed out connecting to the mail server. Check your network and try again.");
        }
        catch (ParseException)
        {
            // The From address is parsed first, so a recipient that parses means the sender failed.
            return new SendResult(false, string.Empty, MailboxAddress.TryParse(toAddress, out _)
                ? $"Invalid sender email address: \"{(string.IsNullOrWhiteSpace(fromAddress) ? account.EmailAddress : fromAddress)}\""
                : $"Invalid recipient email address: \"{toAddress}\"");
        }
        catch (Exception ex)
        {
            // Any other exception, such as a rejected login or a server refusal, becomes a failure
            // result carrying the exception's message.
            return new SendResult(false, string.Empty, ex.Message);
        }
    }

    /// <summary>
    /// Follows the same flow as SendAsync but sets no In-Reply-To or References headers, and the
    /// cancellation token is required here.
    /// </summary>
    public async Task<SendResult> SendHtmlAsync(
        EmailAccount account,
        string toAddress, string subject, string plainBody, string htmlBody,
        CancellationToken ct,
        string? fromAddress = null)
    {
        string password = CredentialProtectionService.Unprotect(account.ProtectedAppPassword);
        if (string.IsNullOrWhiteSpace(password))
            return new SendResult(false, string.Empty, "No saved app password for this account.");

        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(OperationTimeout);

        try
        {
            var message = new MimeMessage();
            message.From.Add(MailboxAddress.Parse(string.IsNullOrWhiteSpace(fromAddress) ? account.EmailAddress : fromAddress));
            message.To.Add(MailboxAddress.Parse(toAddress));
            message.Subject = subject;
            message.MessageId = MimeUtils.GenerateMessageId(account.EmailAddress.Split('@').Last());

            // With both TextBody and HtmlBody set, BodyBuilder produces a multipart/alternative
            // body, so the mail client can show either version.
            var bodyBuilder = new BodyBuilder { TextBody = plainBody, HtmlBody = htmlBody };
            message.Body = bodyBuilder.ToMessageBody();

            using var client = new SmtpClient();
            client.Timeout = ConnectionTimeoutMs;

            var token = timeoutCts.Token;
            await client.ConnectAsync(SmtpHost, SmtpPort, SecureSocketOptions.StartTls, token).ConfigureAwait(false);
            await client.AuthenticateAsync(account.EmailAddress, password, token).ConfigureAwait(false);
            await client.SendAsync(message, token).ConfigureAwait(false);
            await client.DisconnectAsync(true, token).ConfigureAwait(false);

            return new SendResult(true, message.MessageId, string.Empty);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (OperationCanceledException)
        {
            return new SendResult(false, string.Empty, "Timed out connecting to the mail server. Check your network and try again.");
        }
        catch (ParseException)
        {
            // The From address is parsed first, so a recipient that parses means the sender failed.
            return new SendResult(false, string.Empty, MailboxAddress.TryParse(toAddress, out _)
                ? $"Invalid sender email address: \"{(string.IsNullOrWhiteSpace(fromAddress) ? account.EmailAddress : fromAddress)}\""
                : $"Invalid recipient email address: \"{toAddress}\"");
        }
        catch (Exception ex)
        {
            return new SendResult(false, string.Empty, ex.Message);
        }
    }

    /// <summary>
    /// Takes the email and app password directly rather than an account, so no stored or
    /// unprotected credential is involved, and it disconnects right after authenticating.
    /// </summary>
    public async Task<(bool ok, string error)> TestConnectionAsync(string email, string appPassword, CancellationToken ct)
    {
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(OperationTimeout);

        try
        {
            using var client = new SmtpClient();
            client.Timeout = ConnectionTimeoutMs;

            var token = timeoutCts.Token;
            await client.ConnectAsync(SmtpHost, SmtpPort, SecureSocketOptions.StartTls, token).ConfigureAwait(false);
            await client.AuthenticateAsync(email, appPassword, token).ConfigureAwait(false);
            await client.DisconnectAsync(true, token).ConfigureAwait(false);

            return (true, string.Empty);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return (false, "Timed out connecting to the mail server. Check your network and try again.");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }
}
