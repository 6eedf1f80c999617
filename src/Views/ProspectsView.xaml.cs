/*
 * Code-behind for a WPF control that shows leads in a DataGrid whose fixed and custom columns
 * follow a ProspectsViewModel. On a DataContext change it moves handlers from the old view model
 * to the new one, regenerates indexer-bound custom columns, and applies fixed-column labels and
 * hidden-column names; later label, custom-list and hidden-list changes repeat only the matching
 * step. Double-clicking a header whose title is a string opens a popup editor that passes the new
 * name to the view model. Ctrl+A, Ctrl+C and Ctrl+V are intercepted for cell selection, copy, and
 * a paste that hands the clipboard text, anchor row and visible column order to the view model.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using JALLETO.App.Models;
using JALLETO.App.ViewModels;
using MediaBrush = System.Windows.Media.Brush;

namespace JALLETO.App.Views;

public partial class ProspectsView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// The rename popup currently shown, if any, so that starting a second rename closes the first.
    /// </summary>
    private Popup? _headerEditPopup;
    /// <summary>
    /// Maps each generated custom column to its name, so a rebuild removes exactly those columns
    /// and none of the fixed ones.
    /// </summary>
    private readonly Dictionary<System.Windows.Controls.DataGridColumn, string> _customColumns = new();

    public ProspectsView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is ProspectsViewModel oldVm)
        {
            oldVm.CustomColumnNames.CollectionChanged -= OnCustomColumnsChanged;
            oldVm.HiddenFixedColumns.CollectionChanged -= OnHiddenFixedColumnsChanged;
            oldVm.PropertyChanged -= OnViewModelPropertyChanged;
        }

        if (e.NewValue is ProspectsViewModel vm)
        {
            vm.CustomColumnNames.CollectionChanged += OnCustomColumnsChanged;
            vm.HiddenFixedColumns.CollectionChanged += OnHiddenFixedColumnsChanged;
            vm.PropertyChanged += OnViewModelPropertyChanged;
            // All three syncs run here because the handlers only fire on later changes, not for
            // the state the view model already holds.
            RebuildCustomColumns(vm.CustomColumnNames);
            RefreshFixedColumnHeaders(vm);
            RefreshFixedColumnVisibility(vm);
        }
    }

    private void OnCustomColumnsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        RebuildCustomColumns((System.Collections.ObjectModel.ObservableCollection<string>)sender!);
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is not ProspectsViewModel vm) return;
        // Only the four label properties refresh headers; every other property change is ignored
        // here.
        if (e.PropertyName is nameof(vm.DomainColumnLabel) or
                            nameof(vm.EmailColumnLabel) or
                            nameof(vm.NameColumnLabel) or
                            nameof(vm.StatusColumnLabel))
            RefreshFixedColumnHeaders(vm);
    }

    private void RefreshFixedColumnHeaders(ProspectsViewModel vm)
    {
        DomainColumn.Header = vm.DomainColumnLabel;
        EmailColumn.Header  = vm.EmailColumnLabel;
        NameColumn.Header   = vm.NameColumnLabel;
        StatusColumn.Header = vm.StatusColumnLabel;
    }

    private void OnHiddenFixedColumnsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (DataContext is ProspectsViewModel vm)
            RefreshFixedColumnVisibility(vm);
    }

    private void RefreshFixedColumnVisibility(ProspectsViewModel vm)
    {
        // Hidden names match case-insensitively.
        var hidden = vm.HiddenFixedColumns;
        // Collapsed rather than Hidden, so a hidden column takes no width in the grid.
        DomainColumn.Visibility = hidden.Contains("Domain", StringComparer.OrdinalIgnoreCase) ? Visibility.Collapsed : Visibility.Visible;
        EmailColumn.Visibility  = hidden.Contains("Email",  StringComparer.OrdinalIgnoreCase) ? Visibility.Collapsed : Visibility.Visible;
        NameColumn.Visibility   = hidden.Contains("Name",   StringComparer.OrdinalIgnoreCase) ? Visibility.Collapsed : Visibility.Visible;
        StatusColumn.Visibility = hidden.Contains("Status", StringComparer.OrdinalIgnoreCase) ? Visibility.Collapsed : Visibility.Visible;
    }

    // Row numbers run on from page to page and follow the pager.
    private void LeadsGrid_LoadingRow(object sender, DataGridRowEventArgs e)
    {
        // Example: page 3 with PageSize 50 gives offset 100, so the first row on that page shows
        // 101; with no view model, numbering starts at 1.
        int pageOffset = DataContext is ProspectsViewModel vm
            ? (vm.CurrentPage - 1) * vm.PageSize : 0;
        e.Row.Header = pageOffset + e.Row.GetIndex() + 1;
    }

    private void RebuildCustomColumns(System.Collections.ObjectModel.ObservableCollection<string> columnNames)
    {
        // Remove existing custom columns and insert new ones before the last column
        int insertIndex = _customColumns.Count > 0
            ? LeadsGrid.Columns.IndexOf(_customColumns.Keys.First())
            : LeadsGrid.Columns.Count - 1;

        // Remove old custom columns
        foreach (var col in _customColumns.Keys)
            LeadsGrid.Columns.Remove(col);
        _customColumns.Clear();

        foreach (var colName in columnNames)
        {
            var col = new DataGridTextColumn
            {
                Header = colName,
                SortMemberPath = colName,
                Binding = new System.Windows.Data.Binding($"[{colName}]")
                {
                    Mode = System.Windows.Data.BindingMode.TwoWay,
                    UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged
                },
                Width = new DataGridLength(1, DataGridLengthUnitType.Star)
            };
            LeadsGrid.Columns.Insert(insertIndex, col);
            _customColumns[col] = colName;
            insertIndex++;
        }
    }

    // ── Rename column header ──────────────────────────────────────────────────

    private void LeadsGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Only double clicks start a rename; single clicks pass on to the grid untouched.
        if (e.ClickCount != 2) return;
        var header = FindAncestor<DataGridColumnHeader>(e.OriginalSource as DependencyObject);
        // Headers whose content is not a string give null here, so such columns cannot be renamed.
        var colName = header?.Column?.Header as string;
        if (colName == null || string.IsNullOrEmpty(colName)) return;
        if (DataContext is not ProspectsViewModel vm) return;

        // Marking the double click handled keeps it from reaching the grid's own mouse handling.
        e.Handled = true;
        BeginHeaderRename(header!, colName, vm);
    }

    private void BeginHeaderRename(DataGridColumnHeader header, string currentName, ProspectsViewModel vm)
    {
        if (_headerEditPopup != null)
            _headerEditPopup.IsOpen = false;

        // StaysOpen false closes the popup on an outside click, which raises Closed and so commits
        // the edit.
        var popup = new Popup
        {
            PlacementTarget = header,
            Placement       = PlacementMode.Bottom,
            StaysOpen       = false
        };

        var textBox = new TextBox
        {
            Text      = currentName,
            MinWidth  = Math.Max(90, header.ActualWidth),
            Padding   = new Thickness(8, 5, 8, 5),
            FontSize  = 12.8,
            Style     = (Style)FindResource("AppTextBox"),
            Background = (MediaBrush)FindResource("SurfaceBrush"),
            Foreground = (MediaBrush)FindResource("TextPrimaryBrush"),
            CaretBrush = (MediaBrush)FindResource("PrimaryAccentBrush")
        };

        popup.Child = new Border
        {
            Background      = System.Windows.Media.Brushes.White,
            BorderBrush     = (MediaBrush)FindResource("BorderStrongBrush"),
            BorderThickness = new Thickness(1.4), CornerRadius = new CornerRadius(4),
            Child           = textBox
        };

        _headerEditPopup = popup;
        popup.IsOpen = true;

        // Enter, LostFocus and Closed can all fire for one edit, since closing the popup in Commit
        // can raise the others; the flag makes the rename run at most once, and Cancel sets it so
        // the Closed raised by Escape does not commit.
        bool committed = false;
        void Commit()
        {
            if (committed) return;
            committed = true;
            popup.IsOpen = false;
            var newName = textBox.Text.Trim();
            // Blank or unchanged text is ignored; the comparison is ordinal, so "email" to "Email"
            // still counts as a rename.
            if (!string.IsNullOrEmpty(newName) && !newName.Equals(currentName, StringComparison.Ordinal))
                vm.RenameColumnHeader(currentName, newName);
        }
        void Cancel() { committed = true; popup.IsOpen = false; }

        // Focus waits for Loaded because the text box is not ready for focus until the popup has
        // shown it.
        textBox.Loaded += (_, _) => { textBox.Focus(); textBox.SelectAll(); };
        textBox.PreviewKeyDown += (_, ke) =>
        {
            if (ke.Key == Key.Enter) { Commit(); ke.Handled = true; }
            else if (ke.Key == Key.Escape) { Cancel(); ke.Handled = true; }
        };
        textBox.LostFocus += (_, _) => Commit();
        popup.Closed += (_, _) => Commit();
    }

    // ── Multi-cell selection and paste ───────────────────────────────────────

    private void LeadsGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Only Ctrl with no other modifier; Ctrl+Shift combinations reach the grid unchanged.
        if (Keyboard.Modifiers != ModifierKeys.Control) return;

        if (e.Key == Key.A)
        {
            LeadsGrid.SelectAllCells();
            e.Handled = true;
        }
        else if (e.Key == Key.C)
        {
            // The key is marked handled even with no selection, so an empty copy does nothing at
            // all.
            if (LeadsGrid.SelectedCells.Count > 0)
                ApplicationCommands.Copy.Execute(null, LeadsGrid);
            e.Handled = true;
        }
        else if (e.Key == Key.V)
        {
            PasteFromClipboard();
            e.Handled = true;
        }
    }

    private void PasteFromClipboard()
    {
        if (DataContext is not ProspectsViewModel vm || vm.ActiveList == null) return;

        Lead? anchorLead;
        string? curSortField;
        // The anchor is the current cell's lead, and its column is identified by SortMemberPath,
        // the same key used in the visible column list below.
        if (LeadsGrid.CurrentCell.Item is Lead cur
            && LeadsGrid.CurrentCell.Column is { } curCol)
        {
            anchorLead   = cur;
            curSortField = curCol.SortMemberPath;
        }
        else if (vm.ActiveList.Leads.Count == 0 && Clipboard.ContainsText())
        {
            vm.InsertRowBelowCommand.Execute(null);
            anchorLead = vm.ActiveList.Leads.FirstOrDefault();
            curSortField = LeadsGrid.Columns.Where(c => c.Visibility == Visibility.Visible)
                .Select(c => c.SortMemberPath).FirstOrDefault(t => !string.IsNullOrEmpty(t));
            if (anchorLead == null) return;
        }
        else return;

        // A column with no SortMemberPath cannot anchor a paste, so the paste stops.
        if (string.IsNullOrEmpty(curSortField)) return;

        if (!Clipboard.ContainsText()) return;

        // Visible columns with a sort path, in the order of the Columns collection; the view model
        // uses this list to map clipboard columns onto fields.
        var visibleCols = LeadsGrid.Columns
            .Where(c => c.Visibility == Visibility.Visible)
            .Select(c => c.SortMemberPath)
            .Where(t => !string.IsNullOrEmpty(t))
            .ToList();

        // Example: visible paths [A, B, C] with the current cell in B gives 1, so the first
        // clipboard column lands in B.
        int visColIdx = visibleCols.IndexOf(curSortField);
        int rowIdx = vm.ActiveList.Leads.IndexOf(anchorLead);
        if (visColIdx < 0) return;
        // If the anchor lead is not in ActiveList.Leads, the paste starts at the index just past
        // the last row.
        if (rowIdx < 0) rowIdx = vm.ActiveList.Leads.Count;

        vm.PasteFromClipboard(rowIdx, visibleCols, visColIdx, Clipboard.GetText());
    }
}
