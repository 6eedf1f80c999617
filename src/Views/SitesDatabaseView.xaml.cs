/*
 * Keeps a WPF sites grid in step with its SitesDatabaseViewModel: on each data context change it
 * detaches from the old view model, attaches to the new one's custom column list and property
 * changes, and rebuilds the custom columns and fixed headers. Custom columns are generated at
 * runtime and tracked so later rebuilds can remove them and reinsert new ones at the same spot.
 * Double-clicking a header opens a popup textbox whose text is sent to the view model as a rename.
 * Ctrl+A, Ctrl+C and Ctrl+V drive selection, copying and a paste anchored at the current cell.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using JALLETO.App.ViewModels;

namespace JALLETO.App.Views;

public partial class SitesDatabaseView : UserControl
{
    private Popup? _headerEditPopup;
    /// <summary>
    /// Holds only the generated columns, so a rebuild removes these and leaves the columns declared
    /// in XAML alone.
    /// </summary>
    private readonly Dictionary<DataGridColumn, string> _customColumns = new();

    public SitesDatabaseView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Detaching first stops a replaced view model from still changing this grid's columns and
        // headers.
        if (e.OldValue is SitesDatabaseViewModel oldVm)
        {
            oldVm.CustomColumnNames.CollectionChanged -= OnCustomColumnsChanged;
            oldVm.PropertyChanged -= OnViewModelPropertyChanged;
        }

        if (e.NewValue is SitesDatabaseViewModel newVm)
        {
            newVm.CustomColumnNames.CollectionChanged += OnCustomColumnsChanged;
            newVm.PropertyChanged += OnViewModelPropertyChanged;
            // Built once on attach, because CollectionChanged only reports later edits.
            RebuildCustomColumns(newVm.CustomColumnNames);
            RefreshFixedColumnHeaders(newVm);
        }
    }

    private void OnCustomColumnsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Every kind of collection change, even a single add, leads to a full rebuild from the
        // sender collection.
        RebuildCustomColumns((ObservableCollection<string>)sender!);
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not SitesDatabaseViewModel vm) return;
        // Only these six label properties update headers; other notifications are ignored.
        if (e.PropertyName is "UrlColumnLabel" or "DaColumnLabel" or "DrColumnLabel"
            or "TrafficColumnLabel" or "NicheColumnLabel" or "NotesColumnLabel")
        {
            RefreshFixedColumnHeaders(vm);
        }
    }

    private void RefreshFixedColumnHeaders(SitesDatabaseViewModel vm)
    {
        UrlColumn.Header = vm.UrlColumnLabel;
        DaColumn.Header = vm.DaColumnLabel;
        DrColumn.Header = vm.DrColumnLabel;
        TrafficColumn.Header = vm.TrafficColumnLabel;
        NicheColumn.Header = vm.NicheColumnLabel;
        NotesColumn.Header = vm.NotesColumnLabel;
    }

    private void SitesGrid_LoadingRow(object sender, DataGridRowEventArgs e)
    {
        var vm = DataContext as SitesDatabaseViewModel;
        // Row numbers continue across pages: on page 3 with a page size of 50, the first row shows
        // 101. Without a view model, numbering starts at 1.
        var offset = vm != null ? (vm.CurrentPage - 1) * vm.PageSize : 0;
        e.Row.Header = offset + e.Row.GetIndex() + 1;
    }

    private void RebuildCustomColumns(ObservableCollection<string> columnNames)
    {
        // Snapshot position where custom columns will live (after Notes, before the trailing row-action column)
        var insertIndex = _customColumns.Count > 0
            ? SitesGrid.Columns.IndexOf(_customColumns.Keys.First())
            : SitesGrid.Columns.Count - 1;

        // Remove existing custom columns
        foreach (var col in _customColumns.Keys)
        {
            SitesGrid.Columns.Remove(col);
        }
        _customColumns.Clear();

        // Add new custom columns before the trailing row-action column
        foreach (var colName in columnNames)
        {
            // Each column binds through the row's indexer with the name as key, and it reuses the
            // name as SortMemberPath, which PasteFromClipboard relies on to find columns.
            var col = new DataGridTextColumn
            {
                Header = colName,
                SortMemberPath = colName,
                Binding = new Binding($"[{colName}]")
                {
                    Mode = BindingMode.TwoWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                },
                Width = new DataGridLength(1, DataGridLengthUnitType.Star)
            };
            SitesGrid.Columns.Insert(insertIndex, col);
            _customColumns[col] = colName;
            // Advancing the index keeps list order: names A and B starting at index 7 end up at 7
            // and 8.
            insertIndex++;
        }
    }

    private void SitesGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Only double-clicks start a rename, so single clicks keep their usual effect on the grid.
        if (e.ClickCount != 2) return;

        var headerElement = FindAncestor<DataGridColumnHeader>(e.OriginalSource as DependencyObject);
        var currentName = headerElement?.Column?.Header as string;
        // Headers that are not non-empty strings cannot be renamed and are skipped.
        if (currentName == null || string.IsNullOrEmpty(currentName)) return;

        var vm = DataContext as SitesDatabaseViewModel;
        if (vm == null) return;

        // Marking the event handled keeps the grid from also acting on this double-click.
        e.Handled = true;
        BeginHeaderRename(headerElement!, currentName, vm);
    }

    private void BeginHeaderRename(DataGridColumnHeader header, string currentName, SitesDatabaseViewModel vm)
    {
        // Close any existing header edit popup
        if (_headerEditPopup != null)
            _headerEditPopup.IsOpen = false;

        // Create an inline TextBox seeded with the current name
        var textBox = new TextBox
        {
            Text = currentName,
            MinWidth = Math.Max(90, header.ActualWidth),
            Padding = new Thickness(8, 5, 8, 5),
            FontSize = 12.8
        };

        // With StaysOpen false, an outside click closes the popup, which raises Closed and commits
        // the text.
        var popup = new Popup
        {
            PlacementTarget = header,
            Placement = PlacementMode.Bottom,
            StaysOpen = false,
            Child = new Border
            {
                Background = Brushes.White,
                BorderBrush = (Brush)FindResource("BorderStrongBrush"),
                BorderThickness = new Thickness(1.4),
                CornerRadius = new CornerRadius(4),
                Child = textBox
            }
        };

        _headerEditPopup = popup;
        popup.IsOpen = true;

        // Select all text after popup renders
        bool committed = false;
        // Focus and select-all wait for Loaded because the textbox only exists visually once the
        // open popup shows it.
        textBox.Loaded += (_, _) =>
        {
            textBox.Focus();
            textBox.SelectAll();
        };

        // Escape sets committed before closing, so the Closed handler that follows saves nothing.
        textBox.PreviewKeyDown += (_, ke) =>
        {
            if (ke.Key == Key.Enter)
            {
                Commit();
                ke.Handled = true;
            }
            else if (ke.Key == Key.Escape)
            {
                committed = true;
                popup.IsOpen = false;
                ke.Handled = true;
            }
        };

        // Enter, lost focus and popup close can each fire for one edit; the committed flag lets
        // only the first one apply.
        textBox.LostFocus += (_, _) => Commit();

        popup.Closed += (_, _) => Commit();

        void Commit()
        {
            if (committed) return;
            committed = true;
            popup.IsOpen = false;

            var newName = textBox.Text.Trim();
            // A trimmed name that is empty or identical does nothing; the ordinal comparison means
            // a change of case alone is still sent as a rename.
            if (!string.IsNullOrEmpty(newName) && !newName.Equals(currentName, StringComparison.Ordinal))
            {
                vm.RenameColumnHeader(currentName, newName);
            }
        }
    }

    private void SitesGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Only Ctrl on its own counts; combinations such as Ctrl+Shift pass through to the grid.
        if (Keyboard.Modifiers != ModifierKeys.Control)
            return;

        if (e.Key == Key.A)
        {
            SitesGrid.SelectAllCells();
            e.Handled = true;
        }
        else if (e.Key == Key.C)
        {
            if (SitesGrid.SelectedCells.Count > 0)
                ApplicationCommands.Copy.Execute(null, SitesGrid);
            // Ctrl+C is consumed even when nothing is selected.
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
        var vm = DataContext as SitesDatabaseViewModel;
        if (vm == null)
            return;

        var site = SitesGrid.CurrentCell.Item as Models.Site;
        var column = SitesGrid.CurrentCell.Column;
        if (site == null || column == null)
            return;

        var bindingPath = column.SortMemberPath;
        if (string.IsNullOrEmpty(bindingPath))
            return;

        if (!Clipboard.ContainsText())
            return;

        // Columns without a SortMemberPath are dropped, so startCol indexes this filtered list
        // rather than the grid's column collection.
        var columnNames = SitesGrid.Columns
            .Select(c => c.SortMemberPath)
            .Where(t => !string.IsNullOrEmpty(t))
            .ToList();

        var startCol = columnNames.IndexOf(bindingPath);
        var startRow = vm.Sites.IndexOf(site);
        if (startCol < 0 || startRow < 0)
            return;

        // The view model gets the start row, the ordered column paths, the start column and the
        // raw clipboard text.
        vm.PasteFromClipboard(startRow, columnNames, startCol, Clipboard.GetText());
    }
}
