using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using JALLETO.App.Models;

namespace JALLETO.App.Services;

// The single source of truth for the discovery results table's export
// columns (CSV, xlsx, docx, pdf, clipboard), and the domain-list reader.
public static class CsvService
{
    // Single source of truth for column ORDER, NAMES and COUNT (the PDF widths follow it).
    public static readonly string[] ColumnHeaders =
    {
        "Domain", "Email", "Source", "Confidence", "Status", "Source Page",
        "Domain Rating", "Verification",
    };

    // Confidence and Verification are blank for rows without a found email.
    public static string[] GetRowFields(DomainResult r)
    {
        var found = r.Status == DiscoveryStatus.Found;
        return new[]
        {
            r.Domain,
            r.BestEmail,
            r.SourceLabel,
            found ? $"{r.ConfidenceScore:F0}%" : string.Empty,
            r.Status.ToString(),
            r.SourcePageUrl,
            r.DomainRatingLabel,
            found ? r.VerificationStatus.ToString() : string.Empty,
        };
    }

    // Native CSV quoting (embedded commas/quotes/newlines).
    public static void ExportResults(string path, IReadOnlyList<DomainResult> rows)
    {
        var sb = new StringBuilder();
        sb.AppendLine(string.Join(",", ColumnHeaders));
        foreach (var r in rows)
            sb.AppendLine(string.Join(",", GetRowFields(r).Select(Escape)));
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
    }

    // Tab-separated (Excel/Sheets paste-friendly) with the same GetRowFields formatting.
    public static string BuildTabSeparated(IEnumerable<DomainResult> rows)
    {
        var sb = new StringBuilder();
        sb.AppendLine(string.Join("\t", ColumnHeaders));
        foreach (var r in rows)
            sb.AppendLine(BuildTabSeparatedRow(r));
        return sb.ToString();
    }

    public static string BuildTabSeparatedRow(DomainResult r)
        => string.Join("\t", GetRowFields(r).Select(SanitizeForTsv));

    /// <summary>
    /// One entry per line: the first field of a CSV/TSV line, trimmed of quotes and spaces. Lines
    /// without a dot (blank lines, a "domain" header) are skipped and each entry is kept once,
    /// ignoring case. Entries are kept as written, so a URL or an email passes through whole.
    /// </summary>
    public static List<string> ParseDomainLines(string text)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<string>();
        foreach (var line in (text ?? string.Empty).Split('\n'))
        {
            var entry = line.Split(',', ';', '\t')[0].Trim().Trim('"', '\'').Trim();
            if (entry.Contains('.') && seen.Add(entry))
                result.Add(entry);
        }
        return result;
    }

    /// <summary>Reads a .csv or .txt file (any encoding with a BOM, else UTF-8) through <see cref="ParseDomainLines"/>.</summary>
    public static List<string> ImportDomainsFromFile(string path)
        => ParseDomainLines(File.ReadAllText(path));

    private static string SanitizeForTsv(string field)
        => (field ?? string.Empty).Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');

    private static string Escape(string field)
    {
        field ??= string.Empty;
        if (field.Contains(',') || field.Contains('"') || field.Contains('\n') || field.Contains('\r'))
        {
            return "\"" + field.Replace("\"", "\"\"") + "\"";
        }
        return field;
    }
}
