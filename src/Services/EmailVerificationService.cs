using System.Text.RegularExpressions;
using JALLETO.App.Models;

namespace JALLETO.App.Services;

/// <summary>
/// Verifies one address: syntax, then the domain's MX records (<see cref="DnsMxResolver"/>), then a
/// partial SMTP handshake against them (<see cref="SmtpProbeService"/>).
/// </summary>
public static class EmailVerificationService
{
    private static readonly DnsMxResolver Resolver = new();

    private static readonly Regex SyntaxRegex = new(
        @"^[A-Za-z0-9.!#$%&'*+/=?^_`{|}~-]+@[A-Za-z0-9](?:[A-Za-z0-9-]*[A-Za-z0-9])?(?:\.[A-Za-z0-9](?:[A-Za-z0-9-]*[A-Za-z0-9])?)+$",
        RegexOptions.Compiled);

    /// <summary>Local parts that name a function or a shared inbox rather than a person.</summary>
    private static readonly HashSet<string> RoleLocalParts = new(StringComparer.OrdinalIgnoreCase)
    {
        "admin", "administrator", "info", "contact", "hello", "hi", "sales", "support", "help", "team",
        "office", "marketing", "media", "press", "pr", "editor", "editorial", "advertise", "advertising",
        "ads", "partners", "partnerships", "billing", "accounts", "hr", "jobs", "careers", "enquiries",
        "enquiry", "inquiries", "inquiry", "webmaster", "postmaster", "hostmaster", "abuse", "noreply",
        "no-reply", "newsletter", "feedback", "mail", "service", "security",
    };

    /// <summary>
    /// Bad syntax or a domain without MX records is Invalid. Otherwise the SMTP probe decides: an
    /// accepted mailbox is Valid, or Risky when the domain accepts any address (catch-all); a
    /// rejected one is Invalid; no verdict (port 25 blocked, deferral) is Risky. Cancellation
    /// throws <see cref="OperationCanceledException"/>.
    /// </summary>
    public static async Task<VerificationOutcome> VerifyAsync(string email, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        email = (email ?? string.Empty).Trim();
        var at = email.LastIndexOf('@');
        var isRole = at > 0 && RoleLocalParts.Contains(email[..at]);

        if (!SyntaxRegex.IsMatch(email))
            return new VerificationOutcome(VerificationStatus.Invalid, false, false, isRole, 100, "Invalid email syntax");

        var mx = await Resolver.ResolveAsync(email[(at + 1)..], ct).ConfigureAwait(false);
        if (mx.Count == 0)
            return new VerificationOutcome(VerificationStatus.Invalid, false, false, isRole, 100, "No MX record found for the domain");

        var probe = await SmtpProbeService.ProbeAsync(email, mx, ct).ConfigureAwait(false);
        return probe.MailboxResult switch
        {
            SmtpProbeResult.Accepted when probe.IsCatchAll =>
                new VerificationOutcome(VerificationStatus.Risky, true, true, isRole, 60, "Catch-all domain: the server accepts any address"),
            SmtpProbeResult.Accepted =>
                new VerificationOutcome(VerificationStatus.Valid, true, true, isRole, isRole ? 20 : 5, string.Empty),
            SmtpProbeResult.Rejected =>
                new VerificationOutcome(VerificationStatus.Invalid, true, false, isRole, 100, "Mailbox rejected: " + probe.Detail),
            _ =>
                new VerificationOutcome(VerificationStatus.Risky, true, false, isRole, 50, probe.Detail ?? "Mailbox could not be confirmed"),
        };
    }
}
