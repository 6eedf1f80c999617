using System.Text.RegularExpressions;

namespace JALLETO.App.Services;

/// <summary>
/// Cleans an email body down to what its writer newly wrote.
/// </summary>
public static class EmailBodyFormatter
{
    /// <summary>
    /// The first line that starts quoted history or a signature: a "&gt;" quote, a Gmail-style
    /// "On … wrote:" header (its "wrote:" may wrap onto the next line), an Outlook
    /// "-----Original Message-----" or "From:/Sent:" header or underscore rule, the "--" signature
    /// delimiter, or a "Sent from my …" footer.
    /// </summary>
    private static readonly Regex QuoteOrSignatureStart = new(
        @"^[ \t]*(?:>.*|On\b.*(?:\n.*)?\bwrote:[ \t]*|-{2,}[ \t]*Original Message[ \t]*-{2,}|_{10,}|From:.*\n(?:.*\n)?[ \t]*(?:Sent|Date):.*|--[ \t]*|Sent from my .*)$",
        RegexOptions.Compiled | RegexOptions.Multiline | RegexOptions.IgnoreCase);

    /// <summary>
    /// Returns the body up to the first quoted-history or signature line, trimmed; "" when nothing
    /// new is left (callers skip it).
    /// </summary>
    public static string ExtractNewContent(string body)
    {
        var text = (body ?? string.Empty).Replace("\r\n", "\n");
        var match = QuoteOrSignatureStart.Match(text);
        return (match.Success ? text[..match.Index] : text).Trim();
    }
}
