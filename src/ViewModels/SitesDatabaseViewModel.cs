namespace JALLETO.App.ViewModels;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using JALLETO.App.Models;
using JALLETO.App.Services;
using JALLETO.App.Views;
using System.Windows;
using System.Windows.Data;

/// <summary>
/// View-model for the "Sites" database view: a spreadsheet-like grid
/// of candidate backlink domains (Url, Da, Dr, Traffic, Niche, Notes)
/// plus user-added columns. Every change is saved through the store.
/// </summary>
public partial class SitesDatabaseViewModel : ObservableObject
{
    private readonly SiteAllocatorStore _store;
    private readonly SiteAllocatorData _data;

    /// <summary>
    /// This is the loaded data's own collection, so edits here are what PersistData saves.
    /// </summary>
    public ObservableCollection<Site> Sites { get => _data.Sites; }
    public List<SiteUsageLogEntry> UsageLog { get => _data.UsageLog; }

    // Single source of truth for the grid, pagination, search and filtering.
    public ICollectionView SitesView { get; }

    // ---- Editable column titles (persisted) ---------------------------------

    [ObservableProperty] private string _urlColumnLabel;
    [ObservableProperty] private string _daColumnLabel;
    [ObservableProperty] private string _drColumnLabel;
    [ObservableProperty] private string _trafficColumnLabel;
    [ObservableProperty] private string _nicheColumnLabel;
    [ObservableProperty] private string _notesColumnLabel;

    // ---- Pagination ---------------------------------------------------------

    public ObservableCollection<Site> PagedSites { get; } = new ObservableCollection<Site>();
    public ObservableCollection<PageItem> PageItems { get; } = new ObservableCollection<PageItem>();
    public int[] PageSizeOptions { get; } = { 10, 25, 50, 100 };
    [ObservableProperty] private int _currentPage = 1;
    [ObservableProperty] private int _pageSize = 25;
    [ObservableProperty] private int _totalPages = 1;
    [ObservableProperty] private string _goToPageText = string.Empty;
    [ObservableProperty] private string _searchText = string.Empty;

    partial void OnCurrentPageChanged(int value) => RefreshPagedResults();
    partial void OnPageSizeChanged(int value)
    {
        // As in OnSearchTextChanged, the explicit refresh covers a page that was already 1.
        CurrentPage = 1;
        RefreshPagedResults();
    }
    partial void OnSearchTextChanged(string value)
    {
        // The filter must be re-run before the paged window is rebuilt from the view, or the old
        // matches would be paged.
        SitesView.Refresh();
        // Setting CurrentPage only fires OnCurrentPageChanged when the value changes. If it was
        // already 1, nothing refreshes, so the explicit call below is needed.
        CurrentPage = 1;
        RefreshPagedResults();
    }

    /// <summary>The editable columns an empty table is seeded with, in order.</summary>
    private static readonly string[] DefaultExtraColumnNames = new[] { "Column 7", "Column 8", "Column 9", "Column 10" };

    /// <summary>
    /// The built-in (non-removable) columns we start with. Extra custom
    /// columns added via the "+" header are appended to the right of these.
    /// </summary>
    private static readonly string[] FixedColumnNames = new[] { "Url", "Da", "Dr", "Traffic", "Niche", "Notes" };

    /// <summary>
    /// Extra, user-added columns. Order = column index to the right of
    /// <see cref="FixedColumnNames"/>.
    /// </summary>
    public ObservableCollection<string> CustomColumnNames { get; } = new ObservableCollection<string>();

    [ObservableProperty] private string _newColumnName = string.Empty;
    [ObservableProperty] private string _statusMessage = "Add sites manually, paste from Excel, or import a CSV/XLSX file.";

    public SitesDatabaseViewModel(SiteAllocatorStore store)
    {
        _store = store;
        _data = _store.Load();
        // Seeding happens only when both lists are empty, so a table that has sites but no custom
        // columns is loaded as is.
        if (_data.CustomColumns.Count == 0 && _data.Sites.Count == 0)
        {
            _data.CustomColumns.AddRange(DefaultExtraColumnNames);
        }
        // Assigning the backing fields skips the generated change notifications during
        // construction.
        _urlColumnLabel = _data.UrlColumnLabel;
        _daColumnLabel = _data.DaColumnLabel;
        _drColumnLabel = _data.DrColumnLabel;
        _trafficColumnLabel = _data.TrafficColumnLabel;
        _nicheColumnLabel = _data.NicheColumnLabel;
        _notesColumnLabel = _data.NotesColumnLabel;

        foreach (var column in _data.CustomColumns)
        {
            // Names differing only in case are kept once, matching the case-insensitive checks
            // used when adding and renaming columns.
            if (!CustomColumnNames.Contains(column, StringComparer.OrdinalIgnoreCase))
            {
                CustomColumnNames.Add(column);
            }
        }

        // GetDefaultView returns the view shared by all bindings to Sites, so this filter also
        // applies to any control bound to Sites directly.
        SitesView = CollectionViewSource.GetDefaultView(Sites);
        SitesView.Filter = FilterSite;
        // SitesView must be set before this call, since the refresh reads from it.
        RefreshPagedResults();
    }

    [RelayCommand]
    private void NextPage()
    {
        if (CurrentPage < TotalPages) CurrentPage++;
    }

    [RelayCommand]
    private void PreviousPage()
    {
        if (CurrentPage > 1) CurrentPage--;
    }

    [RelayCommand]
    private void GoToPageNumber(PageItem item)
    {
        // Gap markers have no PageNumber, so choosing one does nothing.
        if (item?.PageNumber != null) CurrentPage = item.PageNumber.Value;
    }

    [RelayCommand]
    private void GoToPage()
    {
        if (int.TryParse(GoToPageText, out int target))
        {
            // Out-of-range numbers are clamped, so 99 with 12 pages goes to page 12. Non-numeric
            // text is ignored, and the box is cleared either way.
            CurrentPage = Math.Clamp(target, 1, TotalPages);
        }
        GoToPageText = string.Empty;
    }

    private bool FilterSite(object obj)
    {
        if (string.IsNullOrWhiteSpace(SearchText)) return true;
        // Items that are not a Site pass the filter.
        if (obj is not Site site) return true;

        string term = SearchText.Trim();
        // Only Url, Niche and Notes are searched, using the trimmed term.
        return site.Url.Contains(term, StringComparison.OrdinalIgnoreCase)
            || site.Niche.Contains(term, StringComparison.OrdinalIgnoreCase)
            || site.Notes.Contains(term, StringComparison.OrdinalIgnoreCase);
    }

    private bool _isRefreshingPagedResults;

    /// <summary>
    /// Rebuilds the current page window from the filtered view. Re-entrancy
    /// guard: the code below writes <see cref="CurrentPage"/>, which fires
    /// OnCurrentPageChanged → RefreshPagedResults again; that inner call must
    /// not rebuild the page while this one is in progress.
    /// </summary>
    private void RefreshPagedResults()
    {
        if (_isRefreshingPagedResults) return;
        _isRefreshingPagedResults = true;
        try
        {
            var filtered = SitesView.Cast<Site>().ToList();
            // There is always at least one page. For example, 51 matches at 25 per page is
            // ceil(2.04) = 3 pages, and 0 matches still gives 1.
            TotalPages = Math.Max(1, (int)Math.Ceiling(filtered.Count / (double)PageSize));
            // These writes fire OnCurrentPageChanged, which returns at the guard, so the window
            // below is built once from the clamped page.
            if (CurrentPage < 1) CurrentPage = 1;
            if (CurrentPage > TotalPages) CurrentPage = TotalPages;

            var window = filtered.Skip((CurrentPage - 1) * PageSize).Take(PageSize).ToList();
            PagedSites.Clear();
            foreach (var site in window)
            {
                PagedSites.Add(site);
            }

            RecomputePageItems();
        }
        finally
        {
            _isRefreshingPagedResults = false;
        }
    }

    private void RecomputePageItems()
    {
        PageItems.Clear();
        // Up to 7 pages are listed in full. Beyond that the list holds the first page, the last
        // page, the current page with its neighbours, and number-less items as gap markers. With
        // 20 pages, page 10 gives 1, gap, 9, 10, 11, gap, 20. Page 1 gives 1, 2, gap, 20, and page
        // 3 gives 1, 2, 3, 4, gap, 20.
        if (TotalPages <= 7)
        {
            for (int i = 1; i <= TotalPages; i++)
            {
                PageItems.Add(new PageItem { PageNumber = i, IsCurrent = i == CurrentPage });
            }
            return;
        }
        PageItems.Add(new PageItem { PageNumber = 1, IsCurrent = CurrentPage == 1 });
        if (CurrentPage > 3) PageItems.Add(new PageItem());
        int start = Math.Max(2, CurrentPage - 1);
        int end = Math.Min(TotalPages - 1, CurrentPage + 1);
        for (int i = start; i <= end; i++)
        {
            PageItems.Add(new PageItem { PageNumber = i, IsCurrent = i == CurrentPage });
        }
        if (CurrentPage < TotalPages - 2) PageItems.Add(new PageItem());
        PageItems.Add(new PageItem { PageNumber = TotalPages, IsCurrent = CurrentPage == TotalPages });
    }

    public void PersistData()
    {
        // The whole data object is written on each save, with the column list copied in its
        // current order.
        _data.CustomColumns = CustomColumnNames.ToList();
        _data.UrlColumnLabel = UrlColumnLabel;
        _data.DaColumnLabel = DaColumnLabel;
        _data.DrColumnLabel = DrColumnLabel;
        _data.TrafficColumnLabel = TrafficColumnLabel;
        _data.NicheColumnLabel = NicheColumnLabel;
        _data.NotesColumnLabel = NotesColumnLabel;
        _store.Save(_data);
    }

    [RelayCommand]
    private void AddColumn()
    {
        string name = NewColumnName.Trim();
        if (string.IsNullOrEmpty(name)) return;
        // Names are checked against the built-in names, not against their current labels.
        if (FixedColumnNames.Contains(name, StringComparer.OrdinalIgnoreCase)) return;
        if (CustomColumnNames.Contains(name, StringComparer.OrdinalIgnoreCase)) return;

        CustomColumnNames.Add(name);
        foreach (var site in Sites)
        {
            // Every site gets an entry, so each row has a field for each custom column.
            site.SetField(name, string.Empty);
        }
        NewColumnName = string.Empty;
        PersistData();
    }

    [RelayCommand]
    private void DeleteColumn(string name)
    {
        if (string.IsNullOrEmpty(name)) return;
        int index = IndexOfColumn(name);
        if (index < 0) return;

        CustomColumnNames.RemoveAt(index);
        foreach (var site in Sites)
        {
            site.RemoveField(name);
        }
        PersistData();
    }

    /// <summary>Index of a column header within <see cref="CustomColumnNames"/> (case-insensitive).</summary>
    private int IndexOfColumn(string? name)
    {
        if (name == null) return -1;
        for (int i = 0; i < CustomColumnNames.Count; i++)
        {
            if (CustomColumnNames[i].Equals(name, StringComparison.OrdinalIgnoreCase)) return i;
        }
        return -1;
    }

    /// <summary>Inserts a new (blank) column immediately left/right of <paramref name="referenceColumn"/>, prompting for its name.</summary>
    private void InsertColumnRelative(string referenceColumn, bool left)
    {
        string? name = PromptForColumnName("New column name:");
        if (string.IsNullOrEmpty(name)) return;
        if (FixedColumnNames.Contains(name, StringComparer.OrdinalIgnoreCase)) return;
        if (CustomColumnNames.Contains(name, StringComparer.OrdinalIgnoreCase)) return;

        int refIndex = IndexOfColumn(referenceColumn);
        int insertIndex = refIndex >= 0
            ? (left ? refIndex : refIndex + 1)
            // Built-in column: place at the start (left) or end (right) of the custom columns.
            : (left ? 0 : CustomColumnNames.Count);

        CustomColumnNames.Insert(Math.Clamp(insertIndex, 0, CustomColumnNames.Count), name);
        foreach (var site in Sites)
        {
            site.SetField(name, string.Empty);
        }
        PersistData();
    }

    [RelayCommand]
    private void InsertColumnLeft(string referenceColumn)
    {
        InsertColumnRelative(referenceColumn, left: true);
    }

    [RelayCommand]
    private void InsertColumnRight(string referenceColumn)
    {
        InsertColumnRelative(referenceColumn, left: false);
    }

    /// <summary>Renames a user-added column, prompting for the new name.</summary>
    [RelayCommand]
    private void RenameColumn(string columnName)
    {
        if (string.IsNullOrEmpty(columnName)) return;
        if (!CustomColumnNames.Contains(columnName, StringComparer.OrdinalIgnoreCase)) return; // builtins use editable header boxes

        string? newName = PromptForColumnName("Rename column to:", columnName);
        if (string.IsNullOrEmpty(newName)) return;
        RenameCustomColumnTo(columnName, newName);
    }

    /// <summary>Renames a custom column, carrying each site's value over to the new name.</summary>
    private void RenameCustomColumnTo(string oldName, string newName)
    {
        newName = newName.Trim();
        // Names that differ only in case count as equal, so a case-only rename of a custom column
        // does nothing.
        if (string.IsNullOrEmpty(newName) || newName.Equals(oldName, StringComparison.OrdinalIgnoreCase)) return;
        if (CustomColumnNames.Contains(newName, StringComparer.OrdinalIgnoreCase)) return;

        // The new name is checked before any site is touched, so a rejected rename leaves every
        // site unchanged.
        int index = IndexOfColumn(oldName);
        if (index < 0) return;

        foreach (var site in Sites)
        {
            string value = site.GetField(oldName);
            site.RemoveField(oldName);
            site.SetField(newName, value);
        }
        // Replacing the name in place keeps the column at its position.
        CustomColumnNames[index] = newName;
        PersistData();
    }

    /// <summary>
    /// Renames a column header from a header edit, whether it is a built-in
    /// column label or a custom column.
    /// </summary>
    public void RenameColumnHeader(string oldName, string newName)
    {
        newName = newName.Trim();
        // Ordinal comparison here lets a case-only change through for a built-in label. A custom
        // column still goes to RenameCustomColumnTo, which ignores case-only changes.
        if (string.IsNullOrEmpty(newName) || newName.Equals(oldName, StringComparison.Ordinal)) return;

        // Built-in labels are checked first, case-insensitively against their current text. An
        // oldName equal to both a label and a custom column therefore renames the label.
        if (oldName.Equals(UrlColumnLabel, StringComparison.OrdinalIgnoreCase))
        {
            UrlColumnLabel = newName;
            PersistData();
            return;
        }
        if (oldName.Equals(DaColumnLabel, StringComparison.OrdinalIgnoreCase))
        {
            DaColumnLabel = newName;
            PersistData();
            return;
        }
        if (oldName.Equals(DrColumnLabel, StringComparison.OrdinalIgnoreCase))
        {
            DrColumnLabel = newName;
            PersistData();
            return;
        }
        if (oldName.Equals(TrafficColumnLabel, StringComparison.OrdinalIgnoreCase))
        {
            TrafficColumnLabel = newName;
            PersistData();
            return;
        }
        if (oldName.Equals(NicheColumnLabel, StringComparison.OrdinalIgnoreCase))
        {
            NicheColumnLabel = newName;
            PersistData();
            return;
        }
        if (oldName.Equals(NotesColumnLabel, StringComparison.OrdinalIgnoreCase))
        {
            NotesColumnLabel = newName;
            PersistData();
            return;
        }

        RenameCustomColumnTo(oldName, newName);
    }

    private static string? PromptForColumnName(string prompt, string initialValue = "")
    {
        var dialog = new TextInputDialog("BrineviaLeads", prompt, initialValue)
        {
            Owner = Application.Current.MainWindow
        };
        // Cancel or a blank entry gives null; otherwise the result is the trimmed text.
        return dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.ResultText)
            ? dialog.ResultText.Trim()
            : null;
    }

    /// <summary>A blank site with an entry for every current column.</summary>
    private Site NewBlankSite()
    {
        var site = new Site();
        foreach (var column in CustomColumnNames) site.SetField(column, string.Empty);
        return site;
    }

    [RelayCommand]
    private void InsertRowAbove(Site site)
    {
        // A null site, or one not in the list, appends the new row at the end.
        int index = site == null ? Sites.Count : Sites.IndexOf(site);
        if (index < 0) index = Sites.Count;
        Sites.Insert(index, NewBlankSite());
        PersistData();
        // PagedSites is a separate copy of the current window, so it must be rebuilt after any
        // change to Sites.
        RefreshPagedResults();
    }

    [RelayCommand]
    private void InsertRowBelow(Site site)
    {
        int index = site == null ? Sites.Count : Sites.IndexOf(site) + 1;
        // IndexOf gives -1 for a site not in the list, so -1 + 1 = 0 means "not found" and the row
        // is appended. The first site gives 1, which inserts the new row after it.
        if (index <= 0) index = Sites.Count;
        Sites.Insert(index, NewBlankSite());
        PersistData();
        RefreshPagedResults();
    }

    [RelayCommand]
    private void DuplicateRow(Site site)
    {
        if (site == null) return;
        // Built-in fields are copied first, then only the fields of the current custom columns.
        var copy = new Site { Url = site.Url, Da = site.Da, Dr = site.Dr, Traffic = site.Traffic, Niche = site.Niche, Notes = site.Notes };
        foreach (var column in CustomColumnNames) copy.SetField(column, site.GetField(column));
        // For a site not in the list, IndexOf is -1, so the copy lands at index 0.
        int index = Sites.IndexOf(site) + 1;
        Sites.Insert(index, copy);
        PersistData();
        RefreshPagedResults();
    }

    [RelayCommand]
    private void RemoveSite(Site site)
    {
        if (site == null) return;
        Sites.Remove(site);
        PersistData();
        RefreshPagedResults();
    }

    [RelayCommand]
    private void ImportFile()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Candidate lists (*.csv;*.xlsx;*.xls)|*.csv;*.xlsx;*.xls|All files (*.*)|*.*",
            Title = "Import Sites"
        };
        if (dialog.ShowDialog() != true) return;

        (List<string> Headers, List<Dictionary<string, string>> Rows) table;
        try
        {
            // Any failure reading the file only sets the status text; no column or site is
            // changed.
            table = CandidateImportService.ImportTable(dialog.FileName);
        }
        catch (Exception ex)
        {
            StatusMessage = "Import failed: " + ex.Message;
            return;
        }

        // Map the known columns case-insensitively to their Site field;
        // anything we don't recognize becomes a user column.
        string? FindHeader(string[] candidates) =>
            table.Headers.FirstOrDefault(h => candidates.Any(c => h.Trim().Equals(c, StringComparison.OrdinalIgnoreCase)))
            ?? candidates.Select(c => table.Headers.FirstOrDefault(h => h.Contains(c, StringComparison.OrdinalIgnoreCase))).FirstOrDefault(h => h != null);

        // FindHeader first tries an exact, trimmed match across all headers, and only then a
        // header that merely contains a candidate, trying the candidates in their listed order
        // and taking the first such header in file order. "Website URL" therefore serves Url
        // through "url" even after a "Domain Authority" column. One header can still back more
        // than one field: for example, "Domain Authority" serves Url through "domain" when no
        // header holds "url" or "site".
        string? urlHeader = FindHeader(new[] { "url", "site url", "site", "domain", "website" });
        string? daHeader = FindHeader(new[] { "domain authority", "da" });
        string? drHeader = FindHeader(new[] { "domain rating", "dr" });
        string? trafficHeader = FindHeader(new[] { "traffic" });
        string? nicheHeader = FindHeader(new[] { "niche", "category", "niche/category" });
        string? notesHeader = FindHeader(new[] { "notes", "note" });

        // These are the exact header strings from the file, so the plain Contains below matches
        // them. Null entries for unmatched fields match nothing.
        string?[] fixedHeaders = new[] { urlHeader, daHeader, drHeader, trafficHeader, nicheHeader, notesHeader };

        // Make sure an extra column exists for every leftover header
        var extraHeaders = table.Headers.Where(h => !fixedHeaders.Contains(h)).ToList();
        foreach (var header in extraHeaders)
        {
            if (!CustomColumnNames.Contains(header, StringComparer.OrdinalIgnoreCase))
                CustomColumnNames.Add(header);
        }

        int imported = 0;
        foreach (var row in table.Rows)
        {
            string url = urlHeader != null && row.TryGetValue(urlHeader, out var u) ? u : string.Empty;
            // Rows without a URL are not added and are counted as skipped in the status message.
            if (string.IsNullOrWhiteSpace(url)) continue; // a site needs at least a URL

            var site = new Site
            {
                Url = url,
                Da = daHeader != null && row.TryGetValue(daHeader, out var da) ? da : string.Empty,
                Dr = drHeader != null && row.TryGetValue(drHeader, out var dr) ? dr : string.Empty,
                Traffic = trafficHeader != null && row.TryGetValue(trafficHeader, out var tr) ? tr : string.Empty,
                Niche = nicheHeader != null && row.TryGetValue(nicheHeader, out var nh) ? nh : string.Empty,
                Notes = notesHeader != null && row.TryGetValue(notesHeader, out var no) ? no : string.Empty
            };
            foreach (var header in extraHeaders)
            {
                site.SetField(header, row.TryGetValue(header, out var v) ? v : string.Empty);
            }
            Sites.Add(site);
            imported++;
        }

        PersistData();
        // As on a search change, the explicit refresh covers a page that was already 1.
        CurrentPage = 1;
        RefreshPagedResults();
        StatusMessage = $"Imported {imported} site(s) from {Path.GetFileName(dialog.FileName)} ({table.Rows.Count - imported} skipped — no URL).";
    }

    /// <summary>
    /// Pastes tab-delimited text (e.g. a range copied from Excel) starting at
    /// the given row/column, growing the table as needed. Columns are addressed
    /// positionally through <paramref name="orderedColumnNames"/>; cells past
    /// the last column are dropped.
    /// </summary>
    public void PasteFromClipboard(int startRowIndex, IReadOnlyList<string> orderedColumnNames, int startColumnIndex, string clipboardText)
    {
        // The start column must fall within orderedColumnNames; the start row may be past the end.
        if (startRowIndex < 0 || startColumnIndex < 0 || startColumnIndex >= orderedColumnNames.Count) return;

        var rows = ParseTsv(clipboardText);
        if (rows.Count == 0) return;

        for (int r = 0; r < rows.Count; r++)
        {
            int targetRow = startRowIndex + r;
            Site site;
            // Rows at or past the end are appended. With 5 sites and a start row of 8, the pasted
            // rows land at 5, 6, and so on.
            if (targetRow < Sites.Count)
            {
                site = Sites[targetRow];
            }
            else
            {
                site = NewBlankSite();
                Sites.Add(site);
            }

            var cells = rows[r];
            for (int c = 0; c < cells.Count; c++)
            {
                int targetColumn = startColumnIndex + c;
                // Cells beyond the last column are dropped, not wrapped to the next row.
                if (targetColumn >= orderedColumnNames.Count) break;
                site.SetField(orderedColumnNames[targetColumn], cells[c]);
            }
        }

        PersistData();
        CurrentPage = 1;
        RefreshPagedResults();
        StatusMessage = $"Pasted {rows.Count} row(s) from the clipboard.";
    }

    /// <summary>
    /// Very small TSV parser: tab-delimited cells, double-quote escaping,
    /// LF row separators with CR ignored. Newlines inside quoted cells are
    /// kept as part of the cell.
    /// </summary>
    private static List<List<string>> ParseTsv(string text)
    {
        var rows = new List<List<string>>();
        var currentRow = new List<string>();
        var cell = new StringBuilder();
        bool inQuotes = false;

        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];

            if (inQuotes)
            {
                if (ch == '"')
                {
                    // Inside quotes, a doubled quote is a literal quote, so "a""b" gives a"b.
                    if (i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                    else inQuotes = false;
                }
                else cell.Append(ch);
                continue;
            }

            // A quote opens quoting anywhere in an unquoted cell, and the quote itself is not
            // kept.
            if (ch == '"') { inQuotes = true; }
            else if (ch == '\t') { currentRow.Add(cell.ToString()); cell.Clear(); }
            else if (ch == '\r') { /* ignored; rows end at \n */ }
            else if (ch == '\n') { currentRow.Add(cell.ToString()); cell.Clear(); rows.Add(currentRow); currentRow = new List<string>(); }
            else cell.Append(ch);
        }

        // Flush the final cell/row, but don't add a trailing empty row from a trailing newline.
        if (cell.Length > 0 || currentRow.Count > 0)
        {
            currentRow.Add(cell.ToString());
            rows.Add(currentRow);
        }

        // Drop fully-empty rows (e.g. a trailing blank line copied from Excel).
        return rows.Where(r => r.Count > 0 && (r.Count != 1 || r[0].Length > 0)).ToList();
    }
}
