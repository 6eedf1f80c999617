/*
 * Reads export choices from radio buttons and text boxes into an ExportOptions stored in Result,
 * then closes with DialogResult true. Cancel leaves Result null.
 */
using System.Windows;

namespace JALLETO.App.Views;

public partial class ExportDialog : Window
{
    public Models.ExportOptions? Result { get; private set; }

    public ExportDialog(int totalCount)
    {
        InitializeComponent();
        TotalCountText.Text = $"Total {totalCount} result(s) currently shown.";
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        // The first checked option wins. With none checked, the format falls back to Csv and the
        // scope falls back to All.
        var format = FormatXlsx.IsChecked == true ? Models.ExportFormat.Xlsx
            : FormatDocx.IsChecked == true ? Models.ExportFormat.Docx
            : FormatPdf.IsChecked == true ? Models.ExportFormat.Pdf
            : Models.ExportFormat.Csv;

        var scope = ScopeFirst.IsChecked == true ? Models.ExportScope.First
            : ScopeLast.IsChecked == true ? Models.ExportScope.Last
            : ScopeRange.IsChecked == true ? Models.ExportScope.Range
            : Models.ExportScope.All;

        // Only the Last scope reads LastCountBox. Every other scope, including All and Range,
        // takes its count from FirstCountBox.
        var countText = scope == Models.ExportScope.Last ? LastCountBox.Text : FirstCountBox.Text;
        var count = ParseIntOrDefault(countText, 10);
        var rangeStart = ParseIntOrDefault(RangeStartBox.Text, 1);
        // ParseIntOrDefault rejects zero, negative and non-numeric text. A blank or invalid end
        // therefore falls back to the start, so a start of "5" with a blank end gives a range of 5
        // to 5.
        var rangeEnd = ParseIntOrDefault(RangeEndBox.Text, rangeStart);

        Result = new Models.ExportOptions(
            format,
            scope,
            count,
            rangeStart,
            rangeEnd);
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private static int ParseIntOrDefault(string? text, int fallback)
        => int.TryParse(text, out var v) && v > 0 ? v : fallback;
}
