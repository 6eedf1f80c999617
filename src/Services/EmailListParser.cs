namespace JALLETO.App.Services;

/// <summary>Reads pasted lists of emails (or "domain, email" lines) one entry per line.</summary>
public static class EmailListParser
{
    private static readonly char[] FieldSeparators = { ',', ';', '\t', ' ', '|' };

    /// <summary>Non-blank lines, trimmed, each kept once (ignoring case) in first-seen order.</summary>
    public static List<string> ParseLines(string text)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        return (text ?? string.Empty)
            .Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.Length > 0 && seen.Add(l))
            .ToList();
    }

    /// <summary>
    /// The existing text's lines followed by each item not already among them (ignoring case), one
    /// per line.
    /// </summary>
    public static string MergeAppend(string existing, IEnumerable<string> items)
    {
        var lines = ParseLines(existing);
        var seen = new HashSet<string>(lines, StringComparer.OrdinalIgnoreCase);
        foreach (var item in items)
        {
            var trimmed = (item ?? string.Empty).Trim();
            if (trimmed.Length > 0 && seen.Add(trimmed))
                lines.Add(trimmed);
        }
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Splits a line such as "example.com, info@example.com" into its domain and email. The email is
    /// the first field holding an '@' (a "mailto:" or angle brackets are dropped); the domain is the
    /// first other field with a dot, or else the email's own domain. A line without an email gives an
    /// empty email.
    /// </summary>
    public static (string domain, string email) ParseDomainEmail(string line)
    {
        var fields = (line ?? string.Empty)
            .Split(FieldSeparators, StringSplitOptions.RemoveEmptyEntries)
            .Select(f => f.Trim().Trim('"', '\'', '<', '>'))
            .Where(f => f.Length > 0)
            .ToList();

        var email = fields.FirstOrDefault(f => f.Contains('@')) ?? string.Empty;
        if (email.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
            email = email[7..];

        var domain = fields.FirstOrDefault(f => !f.Contains('@') && f.Contains('.'))
                     ?? (email.Contains('@') ? email[(email.LastIndexOf('@') + 1)..].ToLowerInvariant() : string.Empty);
        return (domain, email);
    }
}
