/*
 * Adds right-click copy support to the verification results grid. A right mouse press records
 * which row and column header lie under the pointer, and the context-menu handlers later read that
 * record. Copy Cell formats one field by column header, and Copy Row takes a tab-separated line
 * from VerificationCsvService. All clipboard writes go through a wrapper that swallows failures.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DataGridCell = System.Windows.Controls.DataGridCell;
using DataGridColumn = System.Windows.Controls.DataGridColumn;
using JALLETO.App.Models;
using JALLETO.App.Services;

namespace JALLETO.App.Views;

public partial class VerificationView : UserControl
{
    /// <summary>
    /// Set on the right-button press, which happens before the context menu opens, and read by the
    /// copy handlers.
    /// </summary>
    private VerifiedEmailResult? _lastRightClickedRow;
    private string? _lastRightClickedColumnHeader;

    public VerificationView()
    {
        InitializeComponent();
    }

    private void ResultsGrid_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        DataGridCell? cell = FindAncestor<DataGridCell>(e.OriginalSource as DependencyObject);
        if (cell == null)
        {
            // Clicks outside a cell, such as on a header or empty space, are cleared so the menu
            // copies nothing stale.
            _lastRightClickedRow = null;
            _lastRightClickedColumnHeader = null;
            return;
        }

        _lastRightClickedRow = cell.DataContext as VerifiedEmailResult;
        // The header text is the key GetCellText switches on, so renaming a column header changes
        // what gets copied.
        _lastRightClickedColumnHeader = cell.Column?.Header as string;
    }

    private void CopyCell_Click(object sender, RoutedEventArgs e)
    {
        if (_lastRightClickedRow == null)
        {
            return;
        }

        string text = GetCellText(_lastRightClickedRow, _lastRightClickedColumnHeader);
        if (!string.IsNullOrEmpty(text))
        {
            SafeSetClipboard(text);
        }
    }

    private void CopyRow_Click(object sender, RoutedEventArgs e)
    {
        if (_lastRightClickedRow == null)
        {
            return;
        }

        SafeSetClipboard(VerificationCsvService.BuildTabSeparatedRow(_lastRightClickedRow));
    }

    /// <summary>
    /// Unchecked rows yield empty text for MX, SMTP and risk columns, and a RiskScore of 37.6 reads
    /// "38%". STATUS prefers the note, while REASON shows the note only for Risky rows. An unknown
    /// header gives empty text, which CopyCell_Click does not copy.
    /// </summary>
    private static string GetCellText(VerifiedEmailResult row, string? columnHeader) => columnHeader switch
    {
        "EMAIL" => row.Email,
        "MX RECORD" => row.IsChecked ? row.HasMxRecord.ToString() : string.Empty,
        "SMTP" => row.IsChecked ? row.SmtpAccepted.ToString() : string.Empty,
        "STATUS" => string.IsNullOrWhiteSpace(row.Note) ? row.Status.ToString() : row.Note,
        "RISK SCORE" => row.IsChecked ? $"{row.RiskScore:F0}%" : string.Empty,
        "REASON" => row.Status is VerificationStatus.Risky
            ? row.Note
            : string.Empty,
        _ => string.Empty,
    };

    // Clipboard access can fail transiently — don't let a clipboard hiccup crash the UI.
    private static void SafeSetClipboard(string text)
    {
        try
        {
            ClipboardHelper.SetText(text);
        }
        catch
        {
            // Best effort — ignore transient clipboard lock failures.
        }
    }
}
