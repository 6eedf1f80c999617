/*
 * Code-behind for a WPF user control that keeps the candidates DataGrid in step with its view
 * model's Send section. When the DataContext changes, it moves event subscriptions from the old
 * view model to the new one and regenerates one text column per custom column name, each bound
 * through an indexer path. A Ctrl+V handler reads tab- and newline-separated clipboard text and
 * writes it into candidates starting at the current cell, asking the view model for an existing or
 * new candidate on each row. When the view model reports a newly added candidate, the grid selects
 * it and starts editing its Domain cell.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using JALLETO.App.Models;
using JALLETO.App.ViewModels;

namespace JALLETO.App.Views;

public partial class OutreachNegotiationView : UserControl
{
    private OutreachNegotiationViewModel? _vm;
    /// <summary>
    /// Maps each generated custom column to the field name it binds, so a rebuild removes exactly
    /// those columns and paste can turn a grid column back into a field name.
    /// </summary>
    private readonly Dictionary<DataGridColumn, string> _customColumns = new();

    public OutreachNegotiationView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        CandidatesGrid.PreviewKeyDown += OnGridPreviewKeyDown;
    }

    // ── Multi-cell paste via Ctrl+V ─────────────────────────────────────────────

    private void OnGridPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Only plain Ctrl+V is taken over; Ctrl+Shift+V and other keys fall through, while a
        // handled Ctrl+V does not reach the grid's own key handling.
        if (e.Key != Key.V || Keyboard.Modifiers != ModifierKeys.Control) return;
        PerformPaste();
        e.Handled = true;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is OutreachNegotiationViewModel oldVm)
        {
            oldVm.Send.CustomColumnNames.CollectionChanged -= OnCustomColumnsChanged;
            oldVm.Send.CandidateAddedForEdit -= OnCandidateAddedForEdit;
        }

        if (e.NewValue is OutreachNegotiationViewModel vm)
        {
            _vm = vm;
            vm.Send.CustomColumnNames.CollectionChanged += OnCustomColumnsChanged;
            vm.Send.CandidateAddedForEdit += OnCandidateAddedForEdit;
            // Built immediately, because the CollectionChanged handler only reacts to later
            // changes in the list.
            RebuildCustomColumns(vm.Send.CustomColumnNames);
        }
    }

    private void OnCustomColumnsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        RebuildCustomColumns((ObservableCollection<string>)sender!);
    }

    private void RebuildCustomColumns(ObservableCollection<string> columnNames)
    {
        // If a custom block exists, the rebuild reuses the position of one of its columns so the
        // block stays in place; on the first rebuild it goes two from the end, e.g. index 4 in a
        // grid of 6 columns.
        int insertIndex = _customColumns.Count > 0
            ? CandidatesGrid.Columns.IndexOf(_customColumns.Keys.First())
            : CandidatesGrid.Columns.Count - 2; // before Status; Actions follows

        foreach (var col in _customColumns.Keys)
            CandidatesGrid.Columns.Remove(col);
        _customColumns.Clear();

        foreach (var colName in columnNames)
        {
            // The "[name]" path reads and writes through the candidate's indexer, and the
            // PropertyChanged trigger pushes every keystroke rather than waiting for the cell to
            // lose focus.
            var col = new DataGridTextColumn
            {
                Header = colName.ToUpperInvariant(),
                Binding = new Binding($"[{colName}]")
                {
                    Mode = BindingMode.TwoWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                },
                Width = new DataGridLength(1, DataGridLengthUnitType.Star)
            };
            CandidatesGrid.Columns.Insert(insertIndex, col);
            _customColumns[col] = colName;
            insertIndex++;
        }
    }

    private void OnCandidateAddedForEdit(OutreachCandidate candidate)
    {
        // Background priority lets the grid handle the collection change first, so selecting,
        // scrolling and BeginEdit act on a generated row.
        Dispatcher.BeginInvoke(() =>
        {
            CandidatesGrid.SelectedItem   = candidate;
            CandidatesGrid.ScrollIntoView(candidate);
            CandidatesGrid.CurrentCell    = new DataGridCellInfo(candidate, DomainColumn);
            CandidatesGrid.Focus();
            CandidatesGrid.BeginEdit();
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    // ── Multi-cell paste ───────────────────────────────────────────────────────

    private string? GetFieldName(DataGridColumn column)
    {
        if (column == DomainColumn) return "Domain";
        if (column == EmailColumn)  return "Email";
        // Columns that are neither Domain, Email nor custom return null, and paste skips their
        // clipboard cells.
        return _customColumns.TryGetValue(column, out var name) ? name : null;
    }

    private void PerformPaste()
    {
        if (_vm == null || !Clipboard.ContainsText()) return;

        var cell = CandidatesGrid.CurrentCell;
        if (!cell.IsValid) return;

        int startRow = CandidatesGrid.Items.IndexOf(cell.Item);
        int startCol = CandidatesGrid.Columns.IndexOf(cell.Column);
        if (startRow < 0 || startCol < 0) return;

        // Cancel any edit in progress before changing rows
        CandidatesGrid.CancelEdit(DataGridEditingUnit.Row);

        // CRLF is normalised and trailing newlines dropped, so "a\tb\r\nc\td\r\n" gives two rows,
        // "a\tb" and "c\td", not a third empty one.
        var clipRows = Clipboard.GetText()
            .Replace("\r\n", "\n")
            .TrimEnd('\n')
            .Split('\n');

        for (int ri = 0; ri < clipRows.Length; ri++)
        {
            var clipCols = clipRows[ri].Split('\t');
            // Rows past the end of the list are created by the view model, so a paste can grow the
            // list.
            var candidate = _vm.Send.GetOrCreateCandidateAt(startRow + ri);

            for (int ci = 0; ci < clipCols.Length; ci++)
            {
                int gridCol = startCol + ci;
                // Clipboard cells beyond the last grid column are dropped, not wrapped to the next
                // row.
                if (gridCol >= CandidatesGrid.Columns.Count) break;

                var fieldName = GetFieldName(CandidatesGrid.Columns[gridCol]);
                if (fieldName != null)
                    candidate.SetField(fieldName, clipCols[ci].Trim());
            }
        }
    }
}
