namespace JALLETO.App.Models;

/// <summary>
/// Four values, Csv zero through Pdf three; an unset field holds Csv.
/// </summary>
public enum ExportFormat
{
    Csv,
    Xlsx,
    Docx,
    Pdf
}
