/*
 * Verifies that an account can send mail as a sender alias, in two stages. SendCodeAsync mails a
 * six-digit code to the alias and keeps it for ten minutes in a static, lock-guarded map shared by
 * all instances. VerifyAsync checks the entered code, then sends a tagged test message from the
 * account to itself with the alias as From. It then polls the inbox to read the From header the
 * message actually arrived with. The alias is marked verified only when that header equals the
 * alias, so SendCodeAsync must run first.
 */
using System.Security.Cryptography;
using JALLETO.App.Models;

namespace JALLETO.App.Services;

public class SenderAliasVerificationService
{
    private readonly SmtpMailService _smtp = new();
    private readonly ImapInboxService _imap = new();

    // In-flight codes — session-only, never persisted.
    private static readonly Dictionary<string, (string Code, DateTime Expires)> PendingCodes = new();
    private static readonly object PendingLock = new();

    private static string Key(EmailAccount account, string aliasAddress)
        => $"{account.EmailAddress}|{aliasAddress}".ToLowerInvariant();

    public async Task<(bool Success, string Error)> SendCodeAsync(EmailAccount account, string aliasAddress, CancellationToken ct)
    {
        // The upper bound is exclusive, so codes run from 100000 to 999999 and always have six
        // digits.
        var code = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
        // Stored before sending, so the code stays pending even if the send fails; a resend
        // overwrites it and restarts the ten minutes.
        lock (PendingLock)
            PendingCodes[Key(account, aliasAddress)] = (code, DateTime.UtcNow.AddMinutes(10));

        var r = await _smtp.SendAsync(account, aliasAddress,
            subject: "HarbiLeads verification code: " + code,
            plainBody: $"Your HarbiLeads sender verification code for {aliasAddress} is {code}.\r\n\r\n" +
                      "Enter this code in the HarbiLeads app to continue verifying this From address. " +
                      "The code expires in 10 minutes.",
            ct: ct);
        return r.Success ? (true, string.Empty) : (false, r.Error);
    }

    public async Task<(bool Success, string Message)> VerifyAsync(
        EmailAccount account, SenderAlias alias, string enteredCode, CancellationToken ct)
    {
        var key = Key(account, alias.EmailAddress);
        lock (PendingLock)
        {
            if (!PendingCodes.TryGetValue(key, out var pending))
                return (false, "No code was sent for this address yet — press \"Send Code\" first.");
            if (pending.Expires < DateTime.UtcNow)
            { PendingCodes.Remove(key); return (false, "That code has expired — press \"Send Code\" to get a new one."); }
            // A wrong code leaves the entry in place, so the user can retry until it expires.
            if (!pending.Code.Equals(enteredCode.Trim(), StringComparison.Ordinal))
                return (false, "That code doesn't match — check the email and try again.");
        }

        // Code was right — now prove Gmail will actually deliver From: exactly this address.
        var token = Guid.NewGuid().ToString("N")[..8];
        var sent = await _smtp.SendAsync(account, account.EmailAddress,
            subject: "HarbiLeads From check " + token,
            plainBody: "This is an automatic HarbiLeads test message used to confirm your From (sender alias) setting. You can delete it.",
            ct: ct, fromAddress: alias.EmailAddress);
        if (!sent.Success)
            return (false, "The test email could not be sent: " + sent.Error);

        string? receivedFrom = null;
        // At most six checks eight seconds apart, about 48 seconds; cancelling ct makes Task.Delay
        // throw.
        for (int attempt = 0; attempt < 6 && receivedFrom == null; attempt++)
        {
            await Task.Delay(TimeSpan.FromSeconds(8), ct);
            receivedFrom = await _imap.FindFromBySubjectTokenAsync(account, token, ct);
        }

        if (receivedFrom == null)
            return (false, "The test email hasn't arrived in the account inbox yet. Wait a moment and press Verify again.");

        if (!receivedFrom.Equals(alias.EmailAddress, StringComparison.OrdinalIgnoreCase))
            return (false,
                $"Gmail changed the From address to {receivedFrom}. First add {alias.EmailAddress} in Gmail: " +
                "Settings → See all settings → Accounts and Import → \"Send mail as\". Then press Verify again.");

        alias.IsVerified = true;
        alias.VerifiedAt = DateTime.Now;
        // Removed only after full success, so a failed delivery check can be retried with the same
        // code.
        lock (PendingLock)
            PendingCodes.Remove(key);
        return (true, "Verified — this address can now be picked as From when sending.");
    }
}
