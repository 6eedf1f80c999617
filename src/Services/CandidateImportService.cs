/*
 * Turns a CSV, XLSX or XLS file into a header list plus one case-insensitive field dictionary per
 * data row. The file extension picks the reader, and anything other than .xlsx or .xls is parsed
 * as CSV text. Each reader yields a grid of strings whose first row becomes the headers. Blank
 * header cells become ColumnN, short rows are padded with empty strings, cells past the last
 * header are dropped, and all-blank rows are skipped.
 */
using System.Data;
using System.IO;
using System.Text;
using ClosedXML.Excel;
using ExcelDataReader;

namespace JALLETO.App.Services;

/// <summary>
/// Shared lead-candidate importer. Reads CSV / XLSX / XLS into a flexible header + per-row
/// field dictionary.
/// </summary>
public static class CandidateImportService
{
    public const string OpenFileFilter = "Candidate lists (*.csv;*.xlsx;*.xls)|*.csv;*.xlsx;*.xls|All files (*.*)|*.*";

    /// <summary>
    /// ExcelDataReader needs the code-page encodings registered before it can read legacy .xls
    /// files.
    /// </summary>
    static CandidateImportService() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    public static (List<string> Headers, List<Dictionary<string, string>> Rows) ImportTable(string filePath)
    {
        // Lowercasing lets ".XLSX" and ".Xls" pick the Excel readers.
        var extension = Path.GetExtension(filePath).ToLowerInvariant();
        var grid = extension switch
        {
            ".xlsx" => ReadXlsx(filePath),
            ".xls" => ReadXls(filePath),
            _ => ReadCsv(filePath)
        };

        return BuildTable(grid);
    }

    private static List<List<string>> ReadCsv(string filePath) => ParseCsv(File.ReadAllText(filePath));

    private static List<List<string>> ReadXlsx(string filePath)
    {
        using var workbook = new XLWorkbook(filePath);
        // Only the first worksheet is read.
        var worksheet = workbook.Worksheets.FirstOrDefault();
        if (worksheet?.RangeUsed() is not { } range)
        {
            return new List<List<string>>();
        }

        // Cells are read relative to the used range, so its first used column becomes column 1,
        // and every row yields the same number of cells.
        var columnCount = range.ColumnCount();
        var rows = new List<List<string>>();
        foreach (var row in range.RowsUsed())
        {
            var values = new List<string>();
            for (var c = 1; c <= columnCount; c++)
            {
                values.Add(row.Cell(c).GetString());
            }

            rows.Add(values);
        }

        return rows;
    }

    private static List<List<string>> ReadXls(string filePath)
    {
        using var stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var reader = ExcelReaderFactory.CreateReader(stream);

        var rows = new List<List<string>>();
        // Reads only the first sheet, since NextResult is never called.
        while (reader.Read())
        {
            if (reader.FieldCount == 0)
            {
                continue;
            }

            var values = new List<string>();
            for (var c = 0; c < reader.FieldCount; c++)
            {
                // Empty cells become ""; other values use their ToString form.
                values.Add(reader.GetValue(c)?.ToString() ?? string.Empty);
            }

            rows.Add(values);
        }

        return rows;
    }

    /// <summary>Splits a parsed grid into a flexible header + row-dict representation: the first
    /// row is the header, and every subsequent non-blank row is a field-keyed dictionary.</summary>
    private static (List<string> Headers, List<Dictionary<string, string>> Rows) BuildTable(List<List<string>> rows)
    {
        var headers = new List<string>();
        var table = new List<Dictionary<string, string>>();
        if (rows.Count == 0)
        {
            return (headers, table);
        }

        var headerRow = rows[0];
        for (var c = 0; c < headerRow.Count; c++)
        {
            var name = headerRow[c]?.Trim();
            // Header names are compared case-insensitively in the row dictionaries, so for headers
            // "Email" and "email" the second column's value overwrites the first.
            headers.Add(string.IsNullOrWhiteSpace(name) ? $"Column{c + 1}" : name!);
        }

        for (var r = 1; r < rows.Count; r++)
        {
            var fields = rows[r];
            if (fields.All(string.IsNullOrWhiteSpace))
            {
                continue;
            }

            var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (var c = 0; c < headers.Count; c++)
            {
                // Values are trimmed; missing trailing cells become "".
                row[headers[c]] = c < fields.Count ? fields[c]?.Trim() ?? string.Empty : string.Empty;
            }

            table.Add(row);
        }

        return (headers, table);
    }

    /// <summary>RFC-4180-ish CSV tokenizer: honours quoted fields, embedded commas/newlines, and escaped "" quotes.</summary>
    private static List<List<string>> ParseCsv(string text)
    {
        var rows = new List<List<string>>();
        var row = new List<string>();
        var field = new StringBuilder();
        var inQuotes = false;

        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            if (inQuotes)
            {
                if (ch == '"')
                {
                    // Inside quotes, a doubled quote becomes one literal quote and a single quote
                    // closes the quoted section.
                    if (i + 1 < text.Length && text[i + 1] == '"')
                    {
                        field.Append('"');
                        i++;
                    }
                    else
                    {
                        inQuotes = false;
                    }
                }
                else
                {
                    field.Append(ch);
                }

                continue;
            }

            switch (ch)
            {
                case '"':
                    // A quote opens quoting anywhere in a field, not only at its start.
                    inQuotes = true;
                    break;
                case ',':
                    row.Add(field.ToString());
                    field.Clear();
                    break;
                // Carriage returns outside quotes are dropped, so CRLF and LF files both end rows
                // at '\n'; inside quotes they are kept.
                case '\r':
                    break;
                case '\n':
                    row.Add(field.ToString());
                    field.Clear();
                    rows.Add(row);
                    row = new List<string>();
                    break;
                default:
                    field.Append(ch);
                    break;
            }
        }

        // Flushes a last row that has no trailing newline.
        if (field.Length > 0 || row.Count > 0)
        {
            row.Add(field.ToString());
            rows.Add(row);
        }

        // Removes blank lines: "a,b\n\nc,d" yields the rows [a,b] and [c,d], not a middle [""].
        return rows.Where(r => r.Count > 0 && !(r.Count == 1 && r[0].Length == 0)).ToList();
    }
}
