using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace JALLETO.App.Services;

/// <summary>
/// Probes a publisher's mail exchanger with a partial SMTP handshake (QUIT before DATA)
/// to determine whether a specific mailbox exists, and whether the domain treats unknown
/// recipients as deliverable (catch-all).
/// </summary>
public static class SmtpProbeService
{
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(6);
    private static readonly TimeSpan IoTimeout = TimeSpan.FromSeconds(6);

    public record ProbeOutcome(SmtpProbeResult MailboxResult, bool IsCatchAll, string? Detail);

    /// <summary>
    /// MX records are tried in list order, and the first host that gives a verdict wins. An empty
    /// list goes straight to Unknown.
    /// </summary>
    public static async Task<ProbeOutcome> ProbeAsync(string email, IReadOnlyList<DnsMxResolver.MxRecord> mxRecords, CancellationToken ct)
    {
        foreach (var mx in mxRecords)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                var outcome = await ProbeHostAsync(mx.Exchange, email, ct).ConfigureAwait(false);
                // Null means this host gave no verdict (blocked, silent, or refused part of the
                // handshake), so the next MX is tried.
                if (outcome is not null)
                    return outcome;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch
            {
                // This MX was unreachable — try the next one in the list.
            }
        }

        // Port 25 blocked or all MX hosts unreachable — soft Unknown, never a guess.
        return new ProbeOutcome(SmtpProbeResult.Unknown, false, "MX found but mailbox could not be confirmed (SMTP unreachable — port 25 may be blocked on this network)");
    }

    /// <summary>
    /// Returns null whenever this host yields no RCPT verdict. The caller treats that as "try the
    /// next MX".
    /// </summary>
    private static async Task<ProbeOutcome?> ProbeHostAsync(string host, string email, CancellationToken ct)
    {
        // A line break in the address would let it inject extra SMTP commands.
        if (email is not null && email.IndexOfAny(new[] { '\r', '\n' }) >= 0)
            return null;

        using var client = new TcpClient();

        using (var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            // The connect gets its own 6 s cap, separate from the per-response IoTimeout.
            connectCts.CancelAfter(ConnectTimeout);
            try
            {
                await client.ConnectAsync(host, 25, connectCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // SYN timeout on port 25 — treat as SMTP-blocked.
                return null;
            }
        }

        if (!client.Connected)
            return null;

        await using var stream = client.GetStream();
        // SMTP commands and replies here are plain 7-bit text.
        using var reader = new StreamReader(stream, Encoding.ASCII);
        using var writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };

        // Read server greeting (e.g. "220 mx.example.com ESMTP ready")
        // ReadResponseAsync applies IoTimeout to each response, so a host that
        // accepts the TCP connection but never writes bytes times out here instead
        // of hanging.
        var greeting = await ReadResponseAsync(reader, ct).ConfigureAwait(false);
        if (greeting is null || !greeting.StartsWith('2'))
            return null;

        await writer.WriteLineAsync("HELO jalleto.local").ConfigureAwait(false);
        var heloResponse = await ReadResponseAsync(reader, ct).ConfigureAwait(false);
        if (heloResponse is null || !heloResponse.StartsWith('2'))
            return null;

        // RCPT TO only means something after the sender is accepted. Any non-2xx here is no
        // verdict.
        await writer.WriteLineAsync("MAIL FROM:<verify@jalleto.local>").ConfigureAwait(false);
        var mailFromResponse = await ReadResponseAsync(reader, ct).ConfigureAwait(false);
        if (mailFromResponse is null || !mailFromResponse.StartsWith('2'))
            return null;

        await writer.WriteLineAsync($"RCPT TO:<{email}>").ConfigureAwait(false);
        var rcptResponse = await ReadResponseAsync(reader, ct).ConfigureAwait(false);
        if (rcptResponse is null)
            return null;

        // A 4xx reply, such as a temporary deferral, is neither accepted nor rejected and ends up
        // as Unknown with the raw reply.
        bool accepted = rcptResponse.StartsWith('2');
        bool rejected = rcptResponse.StartsWith('5');

        // Only probe catch-all when the target mailbox was explicitly accepted.
        // Probing a bogus address on a server that rejected the real one would be
        // meaningless.
        bool isCatchAll = false;
        if (accepted)
        {
            // The domain is everything after the first '@'. An address without '@' is used whole.
            var atIndex = email.IndexOf('@');
            var domain = atIndex < 0 ? email : email[(atIndex + 1)..];
            // The GUID in "N" form adds 32 hex digits, so matching a real mailbox by chance is
            // unlikely.
            var bogusAddress = $"jalleto-catchall-probe-{Guid.NewGuid():N}@{domain}";

            await writer.WriteLineAsync($"RCPT TO:<{bogusAddress}>").ConfigureAwait(false);
            var bogusResponse = await ReadResponseAsync(reader, ct).ConfigureAwait(false);
            // No reply or a non-2xx reply to the bogus address counts as not catch-all.
            isCatchAll = bogusResponse is not null && bogusResponse.StartsWith('2');
        }

        // Clean exit — best effort, never let a failed QUIT override
        // the RCPT verdict we already have.
        try
        {
            await writer.WriteLineAsync("QUIT").ConfigureAwait(false);
        }
        catch
        {
            // Server may have dropped the connection — irrelevant now.
        }

        if (accepted)
            return new ProbeOutcome(SmtpProbeResult.Accepted, isCatchAll, null);

        if (rejected)
            return new ProbeOutcome(SmtpProbeResult.Rejected, false, rcptResponse);

        return new ProbeOutcome(SmtpProbeResult.Unknown, false, rcptResponse);
    }

    /// <summary>
    /// Reads an SMTP response, consuming all continuation lines (e.g. multi-line EHLO replies).
    /// Returns the final line of the response so callers can check its status digit,
    /// or null if the read timed out without receiving a complete response.
    /// </summary>
    private static async Task<string?> ReadResponseAsync(StreamReader reader, CancellationToken ct)
    {
        using var ioCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        ioCts.CancelAfter(IoTimeout);

        // Stays null if the server closes the stream before sending any line.
        string? last = null;
        string? line;
        do
        {
            try
            {
                line = await reader.ReadLineAsync(ioCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // IoTimeout fired with the caller's token still live — the server stopped
                // responding mid-session. Treat the same as a blocked connection.
                return null;
            }

            // End of stream: return whatever lines arrived so far.
            if (line is null)
                break;

            last = line;

            // A line whose 4th char is '-' indicates more lines follow (RFC 5321 §4.2.1).
        } while (line.Length > 3 && line[3] == '-');

        // A line of three characters or fewer also ends the loop, as a final line.
        return last;
    }
}
