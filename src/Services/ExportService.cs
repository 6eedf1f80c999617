/*
 * Writes a list of crawl results to an xlsx, docx or pdf file, and hands csv to CsvService. Export
 * picks the writer from the format. Each writer takes its header text from
 * CsvService.ColumnHeaders and each row's values from CsvService.GetRowFields, so column order
 * matches across formats. ApplyScope trims the rows before export. DefaultExtension and FileFilter
 * supply the matching save-dialog settings.
 */
using System.IO;
using ClosedXML.Excel;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using JALLETO.App.Models;

namespace JALLETO.App.Services;

/// <summary>Writes the crawl results out in xlsx / docx / pdf (csv lives in <see cref="CsvService"/>).</summary>
public static class ExportService
{
    /// <summary>
    /// Applies the export-scope selection (all, first N, last N, or a 1-based inclusive range) and
    /// returns the subset to export. <paramref name="count"/> is reused for "first" / "last".
    /// </summary>
    public static List<DomainResult> ApplyScope(IReadOnlyList<DomainResult> source, ExportScope scope, int count, int rangeStart, int rangeEnd) => scope switch
    {
        ExportScope.First => source.Take(Math.Max(0, count)).ToList(),
        ExportScope.Last => source.Skip(Math.Max(0, source.Count - count)).ToList(),
        ExportScope.Range => source.Skip(Math.Max(0, rangeStart - 1)).Take(Math.Max(0, rangeEnd - rangeStart + 1)).ToList(),
        _ => source.ToList()
    };

    public static void Export(string filePath, ExportFormat format, IReadOnlyList<DomainResult> rows)
    {
        // A format value outside these four cases matches no case, so nothing is written and no
        // error is raised.
        switch (format)
        {
            case ExportFormat.Csv: CsvService.ExportResults(filePath, rows); break;
            case ExportFormat.Xlsx: ExportXlsx(filePath, rows); break;
            case ExportFormat.Docx: ExportDocx(filePath, rows); break;
            case ExportFormat.Pdf: ExportPdf(filePath, rows); break;
        }
    }

    /// <summary>File extension used for a given format (drives the default file name and the save-dialog filter).</summary>
    public static string DefaultExtension(ExportFormat format) => format switch
    {
        ExportFormat.Csv => ".csv",
        ExportFormat.Xlsx => ".xlsx",
        ExportFormat.Docx => ".docx",
        ExportFormat.Pdf => ".pdf",
        _ => ".csv"
    };

    /// <summary>Matching SaveFileDialog filter string.</summary>
    public static string FileFilter(ExportFormat format) => format switch
    {
        ExportFormat.Csv => "CSV file (*.csv)|*.csv",
        ExportFormat.Xlsx => "Excel Workbook (*.xlsx)|*.xlsx",
        ExportFormat.Docx => "Word Document (*.docx)|*.docx",
        ExportFormat.Pdf => "PDF Document (*.pdf)|*.pdf",
        _ => "All files (*.*)|*.*"
    };

    private static void ExportXlsx(string filePath, IReadOnlyList<DomainResult> rows)
    {
        using var wb = new XLWorkbook();
        // ClosedXML cells are 1-based, so the header goes in row 1 and column index c maps to
        // column c + 1.
        var ws = wb.Worksheets.Add("Results");

        // Header row — the SAME universal columns as the dpp UI tables and the CSV export.
        for (var c = 0; c < CsvService.ColumnHeaders.Length; c++)
        {
            var cell = ws.Cell(1, c + 1);
            cell.Value = CsvService.ColumnHeaders[c];
            cell.Style.Font.Bold = true;
            cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#F5F7FB");
        }

        // Data starts on row 2, directly under the header row.
        var r = 2;
        foreach (var row in rows)
        {
            var fields = CsvService.GetRowFields(row);
            for (var c = 0; c < fields.Length; c++)
                ws.Cell(r, c + 1).Value = fields[c];   // ClosedXML XLCellValue accepts string (as used above)
            r++;
        }

        // Column widths are sized only after every row is filled, so they fit the longest value in
        // each column.
        ws.Columns().AdjustToContents();

        wb.SaveAs(filePath);
    }

    private static void ExportDocx(string filePath, IReadOnlyList<DomainResult> rows)
    {
        // The using declaration disposes the package when the method returns, and that is when the
        // file on disk is finalised.
        using var doc = WordprocessingDocument.Create(filePath, WordprocessingDocumentType.Document);
        var main = doc.AddMainDocumentPart();
        main.Document = new DocumentFormat.OpenXml.Wordprocessing.Document();
        var body = main.Document.AppendChild(new Body());

        // Word measures FontSize in half-points, so "28" gives a 14-point title.
        body.AppendChild(new Paragraph(new Run(
            new RunProperties(new Bold(), new FontSize { Val = "28" }),
            new Text("BrineviaLeads — Email Discovery Results"))));
        // DateTime.Now stamps the local time of export, along with the number of rows passed in
        // after scoping.
        body.AppendChild(new Paragraph(new Run(
            new Text($"Exported {DateTime.Now:dd MMM yyyy, HH:mm} — {rows.Count} result(s)"))));
        // An empty paragraph adds a blank line between the heading text and the table.
        body.AppendChild(new Paragraph());

        var table = new Table();
        // Border Size is in eighths of a point, so 4 draws half-point lines on the outer edges and
        // between every cell.
        table.AppendChild(new TableProperties(new TableBorders(
            new TopBorder { Val = BorderValues.Single, Size = 4 },
            new BottomBorder { Val = BorderValues.Single, Size = 4 },
            new LeftBorder { Val = BorderValues.Single, Size = 4 },
            new RightBorder { Val = BorderValues.Single, Size = 4 },
            new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4 },
            new InsideVerticalBorder { Val = BorderValues.Single, Size = 4 })));

        // The header row is appended first, so it stays the table's top row above the data rows
        // that follow.
        table.AppendChild(BuildDocxRow(CsvService.ColumnHeaders, bold: true));
        foreach (var row in rows)
            table.AppendChild(BuildDocxRow(CsvService.GetRowFields(row)));

        body.AppendChild(table);
        // The document part is saved before the package is disposed, so the built body is written
        // into the file.
        main.Document.Save();
    }

    private static TableRow BuildDocxRow(IEnumerable<string> cells, bool bold = false)
    {
        var tr = new TableRow();
        foreach (var cell in cells)
        {
            // Without space="preserve", leading/trailing whitespace and multiple consecutive spaces are collapsed by the Word XML spec.
            var run = new Run();
            if (bold) run.RunProperties = new RunProperties(new Bold());
            // A null field becomes an empty string, which still produces a cell and keeps later
            // columns aligned.
            run.AppendChild(new Text(cell ?? string.Empty) { Space = SpaceProcessingModeValues.Preserve });
            // Each cell wraps its run in a paragraph, because a Word table cell must contain at
            // least one paragraph.
            tr.AppendChild(new TableCell(new Paragraph(run)));
        }
        return tr;
    }

    private static void ExportPdf(string filePath, IReadOnlyList<DomainResult> rows)
    {
        var doc = new PdfDocument();
        doc.Info.Title = "BrineviaLeads Email Discovery Results";

        var page = doc.AddPage();
        page.Orientation = PdfSharp.PageOrientation.Landscape;
        var gfx = XGraphics.FromPdfPage(page);
        var headerFont = new XFont("Segoe UI", 9.5, XFontStyleEx.Bold);
        var cellFont = new XFont("Segoe UI", 8.5, XFontStyleEx.Regular);
        double y = 30;

        // This local function captures gfx and y, so reassigning them when a new page starts sends
        // later rows to that page at its top margin.
        void DrawRow(string?[] cells, XFont font, bool isHeader)
        {
            double x = 30;
            if (isHeader)
                gfx.DrawRectangle(XBrushes.WhiteSmoke, 30, y, PdfColumnWidths.Sum(), 18);
            // The loop stops at whichever runs out first, the cells or the configured column
            // widths, so fields past the eighth column are not drawn.
            for (var c = 0; c < cells.Length && c < PdfColumnWidths.Length; c++)
            {
                var text = Cap(cells[c] ?? string.Empty, PdfColumnCharCaps[c]);
                // The text box is inset 3 points on each side and 2 points from the top, inside
                // the 18-point row.
                var rect = new XRect(x + 3, y + 2, PdfColumnWidths[c] - 6, 14);
                gfx.DrawString(text, font, XBrushes.Black, rect, XStringFormats.TopLeft);
                x += PdfColumnWidths[c];
            }
            y += 18;
        }

        DrawRow(PdfHeaders, headerFont, isHeader: true);
        foreach (var row in rows)
        {
            // This check runs before each data row. Once y passes the page height minus a 30-point
            // bottom margin, a new landscape page is started and the header is redrawn on it.
            if (y > page.Height.Point - 30)
            {
                page = doc.AddPage();
                page.Orientation = PdfSharp.PageOrientation.Landscape;
                gfx = XGraphics.FromPdfPage(page);
                y = 30;
                DrawRow(PdfHeaders, headerFont, isHeader: true);
            }
            DrawRow(CsvService.GetRowFields(row), cellFont, isHeader: false);
        }

        doc.Save(filePath);
    }

    // Header row matching the dpp UI / CSV / xlsx universal schema (CsvService.ColumnHeaders).
    private static readonly string[] PdfHeaders = CsvService.ColumnHeaders;
    // Column widths for landscape PDF.
    private static readonly double[] PdfColumnWidths = { 120, 150, 100, 65, 85, 150, 85, 120 };
    // Per-column truncation budget (chars).
    private static readonly int[] PdfColumnCharCaps = { 22, 28, 18, 10, 15, 28, 15, 22 };

    /// <summary>
    /// Over-long text keeps maxChars - 1 characters and adds an ellipsis, so the result is exactly
    /// maxChars long; for example, "abcdefghij" with a cap of 5 becomes "abcd…".
    /// </summary>
    private static string Cap(string value, int maxChars) =>
        value.Length <= maxChars ? value : value[..(maxChars - 1)] + "…";
}
