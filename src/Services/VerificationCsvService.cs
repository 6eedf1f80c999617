using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using JALLETO.App.Models;

namespace JALLETO.App.Services;

// The single source of truth for a verified-email results table's export
// columns: header names and the per-row field formatting live here.
public static class VerificationCsvService
{
    // Single source of truth for column ORDER, NAMES and COUNT.
    public static readonly string[] ColumnHeaders =
    {
        "Email", "MX Record", "SMTP", "Status", "Risk Score", "Reason",
        "Role Account", "Domain", "Date Verified",
    };

    // MX Record/SMTP/Risk Score are blanked for statuses without a passed
    // check; Reason is only shown for Risky.
    public static string[] GetRowFields(VerifiedEmailResult r)
    {
        // Only Valid and Risky results carry check outcomes worth showing.
        var showPassed = r.Status is VerificationStatus.Valid or VerificationStatus.Risky;
        var mx = showPassed ? (r.HasMxRecord ? "True" : "False") : string.Empty;
        var smtp = showPassed ? (r.SmtpAccepted ? "True" : "False") : string.Empty;
        var status = r.Status.ToString();
        // F0 rounds to a whole number; for example, 72.6 becomes 73.
        var risk = showPassed ? r.RiskScore.ToString("F0") : string.Empty;
        // Note is dropped for every status except Risky, even when it is set.
        var reason = r.Status is VerificationStatus.Risky
            ? r.Note
            : string.Empty;
        // Must stay in ColumnHeaders order with exactly nine fields, or the columns shift.
        return new[]
        {
            r.Email,
            mx,
            smtp,
            status,
            risk,
            reason,
            r.IsRole ? "Yes" : "No",
            r.Domain,
            r.DateVerified?.ToString("yyyy-MM-dd HH:mm") ?? string.Empty,
        };
    }

    // Native CSV quoting (embedded commas/quotes/newlines).
    public static void ExportCsv(string filePath, IEnumerable<VerifiedEmailResult> rows)
    {
        var sb = new StringBuilder();
        // Headers are joined without escaping, so none may contain a comma or quote.
        sb.AppendLine(string.Join(",", ColumnHeaders));
        foreach (var r in rows)
        {
            var line = GetRowFields(r);
            sb.AppendLine(string.Join(",", line.Select(Escape)));
        }
        // Overwrites any existing file and writes a UTF-8 byte order mark so Excel detects the
        // encoding.
        File.WriteAllText(filePath, sb.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
    }

    // Tab-separated (Excel/Sheets paste-friendly) using the same GetRowFields
    // formatting as the CSV export; sanitizes embedded tabs/newlines within a
    // single cell.
    public static string BuildTabSeparated(IEnumerable<VerifiedEmailResult> rows)
    {
        var sb = new StringBuilder();
        sb.AppendLine(string.Join("\t", ColumnHeaders));
        foreach (var r in rows)
        {
            var line = GetRowFields(r);
            sb.AppendLine(string.Join("\t", line.Select(SanitizeForTsv)));
        }
        return sb.ToString();
    }

    // Single-row variant — same GetRowFields formatting contract as
    // BuildTabSeparated, just one row per call.
    public static string BuildTabSeparatedRow(VerifiedEmailResult r)
        => string.Join("\t", GetRowFields(r).Select(SanitizeForTsv));

    /// <summary>
    /// Tab-separated output has no quoting, so tabs and line breaks become spaces to keep one cell
    /// per field.
    /// </summary>
    private static string SanitizeForTsv(string field)
        => (field ?? string.Empty).Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');

    private static string Escape(string field)
    {
        field ??= string.Empty;
        // Fields with a comma, quote or line break get quoted and their inner quotes doubled; for
        // example, a"b becomes "a""b".
        if (field.Contains(',') || field.Contains('"') || field.Contains('\n') || field.Contains('\r'))
        {
            return "\"" + field.Replace("\"", "\"\"") + "\"";
        }
        return field;
    }
}
