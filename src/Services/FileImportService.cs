using System.IO;
using System.Text;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using ExcelDataReader;

namespace JALLETO.App.Services;

/// <summary>Imports a domain list from .csv / .txt / .xlsx / .xls / .docx.</summary>
public static class FileImportService
{
    /// <summary>ExcelDataReader needs the codepage provider to handle the legacy .xls (BIFF) encodings.
    /// Registered ONCE on the type, before any import runs.</summary>
    static FileImportService()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>"Add domains" OpenFileDialog filter — the dialog is open-only, so all 5 import formats
    /// live in this one filter (no save filter needed).</summary>
    public const string OpenFileFilter =
        "Domain lists (*.csv;*.txt;*.xlsx;*.xls;*.docx)|*.csv;*.txt;*.xlsx;*.xls;*.docx|All files (*.*)|*.*";

    public static List<string> ImportDomains(string filePath)
    {
        // The extension is lower-cased so ".XLSX" also matches. A file with no extension or any
        // other extension goes to the line parser.
        var ext = Path.GetExtension(filePath).ToLowerInvariant();
        return ext switch
        {
            ".xlsx" => ImportFromXlsx(filePath),
            ".xls" => ImportFromXls(filePath),
            ".docx" => ImportFromDocx(filePath),
            _ => CsvService.ImportDomainsFromFile(filePath)   // .csv and .txt share the line-by-line parser
        };
    }

    private static List<string> ImportFromXlsx(string filePath)
    {
        using var wb = new XLWorkbook(filePath);
        // Only the first worksheet is read. A workbook with no sheets yields an empty list.
        var ws = wb.Worksheets.FirstOrDefault();
        if (ws is null) return new List<string>();

        // Only column A of the used rows is read, and blank cells are skipped. The lines are
        // joined so they pass through the same parser as .csv and .txt files.
        var lines = ws.RowsUsed()
            .Select(row => row.Cell(1).GetString())
            .Where(text => !string.IsNullOrWhiteSpace(text));

        return CsvService.ParseDomainLines(string.Join('\n', lines));
    }

    private static List<string> ImportFromXls(string filePath)
    {
        using var stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var reader = ExcelReaderFactory.CreateReader(stream);
        var lines = new List<string>();
        // Unlike .xlsx, every sheet of an .xls file is read, because NextResult moves to the next
        // sheet.
        do
        {
            while (reader.Read())
            {
                // Rows with no fields are skipped before GetValue(0) is read.
                if (reader.FieldCount == 0) continue;
                var text = reader.GetValue(0)?.ToString();
                if (!string.IsNullOrWhiteSpace(text)) lines.Add(text);
            }
        } while (reader.NextResult());

        return CsvService.ParseDomainLines(string.Join('\n', lines));
    }

    private static List<string> ImportFromDocx(string filePath)
    {
        using var doc = WordprocessingDocument.Open(filePath, false);
        var body = doc.MainDocumentPart?.Document?.Body;
        if (body is null) return new List<string>();

        // Descendants also reaches paragraphs inside tables, and each paragraph becomes one line.
        var text = string.Join('\n', body.Descendants<Paragraph>().Select(p => p.InnerText));
        return CsvService.ParseDomainLines(text);
    }
}
