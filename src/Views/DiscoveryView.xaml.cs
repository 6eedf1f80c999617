/*
 * Supports copy actions on the discovery results grid's context menu. A right-button press records
 * which row and which column header were under the pointer. The Copy Cell and Copy Row handlers
 * later read that recorded state.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using JALLETO.App.Models;
using JALLETO.App.Services;

namespace JALLETO.App.Views
{
    public partial class DiscoveryView : UserControl
    {
        private DomainResult? _lastRightClickedRow;
        private string? _lastRightClickedColumnHeader;

        public DiscoveryView()
        {
            InitializeComponent();
        }

        private void ResultsGrid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // If the press lands outside a cell, both fields are cleared so a stale row can't be
            // copied.
            var cell = FindAncestor<DataGridCell>(e.OriginalSource as DependencyObject);
            if (cell is null)
            {
                _lastRightClickedRow = null;
                _lastRightClickedColumnHeader = null;
                return;
            }

            _lastRightClickedRow = cell.DataContext as DomainResult;
            // The column is identified by its header text. A header that isn't a string leaves
            // this null, so GetCellText returns empty and Copy Cell copies nothing.
            _lastRightClickedColumnHeader = cell.Column?.Header as string;
        }

        private void CopyCell_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_lastRightClickedRow is null) return;
            string text = GetCellText(_lastRightClickedRow, _lastRightClickedColumnHeader);
            if (!string.IsNullOrEmpty(text)) SafeSetClipboard(text);
        }

        private void CopyRow_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_lastRightClickedRow is null) return;
            SafeSetClipboard(CsvService.BuildTabSeparatedRow(_lastRightClickedRow));
        }

        /// <summary>
        /// Header names must match the grid's column headers exactly. CONFIDENCE gives text only
        /// for Found rows, for example 87.6 becomes "88%". STATUS prefers a non-blank Note over the
        /// enum name.
        /// </summary>
        private static string GetCellText(DomainResult row, string? columnHeader) => columnHeader switch
        {
            "DOMAIN" => row.Domain,
            "EMAIL" => row.BestEmail,
            "SOURCE" => row.SourceLabel,
            "CONFIDENCE" => row.Status == DiscoveryStatus.Found ? $"{row.ConfidenceScore:F0}%" : string.Empty,
            "STATUS" => string.IsNullOrWhiteSpace(row.Note) ? row.Status.ToString() : row.Note!,
            "DR" => row.DomainRatingLabel,
            _ => string.Empty,
        };

        /// <summary>
        /// Any exception from the clipboard call is swallowed, so a failed copy leaves the view
        /// running.
        /// </summary>
        private static void SafeSetClipboard(string text)
        {
            try { ClipboardHelper.SetText(text); }
            catch { }
        }
    }
}
