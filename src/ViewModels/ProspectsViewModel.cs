using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using JALLETO.App.Models;
using JALLETO.App.Services;
using JALLETO.App.Views;

namespace JALLETO.App.ViewModels;

/// <summary>
/// The "Prospects" tab — named, switchable lists of campaign leads.
///
/// Each list has its own fixed columns (Domain/Email/Name/Status — labels
/// renameable) AND any number of custom columns the user adds/renames/removes.
/// Any column can hold third-party (CRM/list) data that this app never touches;
/// only the Email and Status columns are picked up (regardless of what they're
/// renamed to) by the rest of the app.
/// </summary>
public partial class ProspectsViewModel : ObservableObject
{
    private readonly DiscoveryViewModel _discovery;
    private readonly VerificationViewModel _verification;
    private readonly ProspectListStore _store;
    /// <summary>
    /// Re-entrancy guard. RefreshPagedResults assigns CurrentPage and TotalPages while clamping,
    /// and OnCurrentPageChanged calls straight back in. This flag makes that nested call return at
    /// once.
    /// </summary>
    private bool _isRefreshingPagedResults;

    /// <summary>The currently selected prospect list — all this tab's data now lives inside it.</summary>
    [ObservableProperty]
    private ProspectList? _activeList;

    /// <summary>The filtered (search-aware) view over the active list's leads.</summary>
    public ICollectionView? LeadsView { get; private set; }

    public ObservableCollection<ProspectList> Lists { get; } = new();

    /// <summary>This list's extra-column names in display order (persisted per list). The fixed Domain/Email/Name/Status columns are handled separately via the *ColumnLabel properties below.</summary>
    public ObservableCollection<string> CustomColumnNames { get; } = new();

    /// <summary>
    /// Labels for the four fixed columns — fixed in number (always exactly 4)
    /// but renameable, e.g. "Website", "Contact", "Company", "Pipeline stage"
    /// to match whatever CRM/list naming convention is being imported.
    /// Deleting one doesn't really remove it — it hides it — because the Email
    /// and Status ones still feed the rest of the app.
    /// </summary>
    [ObservableProperty]
    private string _domainColumnLabel = "DOMAIN";

    [ObservableProperty]
    private string _emailColumnLabel = "EMAIL";

    [ObservableProperty]
    private string _nameColumnLabel = "NAME";

    [ObservableProperty]
    private string _statusColumnLabel = "STATUS";

    /// <summary>Which fixed columns (by canonical name) are currently hidden from view — restorable from the header right-click menu.</summary>
    public ObservableCollection<string> HiddenFixedColumns { get; } = new();

    // ----------------------------------------------------------------------
    // Paginated table population — the grid shows one page of PageSize leads
    // at a time. The underlying Leads collection still holds everything (so
    // search, campaign sending and saving all keep seeing the full list); only
    // the visible grid slice is paged.
    // ----------------------------------------------------------------------

    /// <summary>The currently visible page of leads — what ProspectsView's grid actually binds to.</summary>
    public ObservableCollection<Lead> PagedLeads { get; } = new();

    public int[] PageSizeOptions { get; } = { 100 };

    [ObservableProperty] private int _currentPage = 1;

    [ObservableProperty] private int _pageSize = 100;

    [ObservableProperty] private int _totalPages = 1;

    [ObservableProperty] private string _goToPageText = string.Empty;

    /// <summary>The windowed page-number list shown in the pager's middle (first page, last page, current ±1, "…" ellipses).</summary>
    public ObservableCollection<PageItem> PageItems { get; } = new();

    private static readonly string[] DefaultExtraColumnNames = { "Column 5", "Column 6", "Column 7", "Column 8", "Column 9", "Column 10" };

    /// <summary>
    /// The blank "type here" rows currently shown at the end of the visible
    /// page. Typing into one turns it into a real lead (see OnPlaceholderChanged).
    /// </summary>
    private readonly HashSet<Lead> _placeholders = new();

    /// <summary>
    /// How many rows the last page shows at least, padded with blank
    /// placeholders, so you can click straight into a cell and start typing.
    /// </summary>
    private const int MinVisibleRows = 25;

    public ProspectsViewModel(DiscoveryViewModel discovery, VerificationViewModel verification, ProspectListStore store)
    {
        _discovery = discovery;
        _verification = verification;
        _store = store;

        // An empty store gets one "Default List" with six extra columns, so Lists[0] below always
        // exists. Assigning ActiveList runs OnActiveListChanged, which loads that list's columns
        // and fills the first page.
        var loaded = _store.Load();
        if (loaded.Count == 0)
        {
            var first = new ProspectList { Name = "Default List" };
            first.CustomColumns.AddRange(DefaultExtraColumnNames);
            loaded.Add(first);
        }

        foreach (var list in loaded)
        {
            Lists.Add(list);
        }

        ActiveList = Lists[0];
    }

    private bool FilterLead(object obj)
    {
        if (string.IsNullOrWhiteSpace(SearchText))
        {
            return true;
        }

        if (obj is not Lead lead)
        {
            return true;
        }

        // Search matches email, domain and name only. Status and custom columns are not searched,
        // and non-Lead items always pass.
        var needle = SearchText.Trim();
        return lead.Email.Contains(needle, StringComparison.OrdinalIgnoreCase)
            || lead.Domain.Contains(needle, StringComparison.OrdinalIgnoreCase)
            || lead.Name.Contains(needle, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Rebuilds PagedLeads from the filtered view + current page/page size.
    /// On the last page (and only while no search is active) the page is
    /// padded with blank placeholder rows up to MinVisibleRows; each
    /// placeholder turns into a real row the instant you type into it
    /// (see OnPlaceholderChanged).
    /// </summary>
    private void RefreshPagedResults()
    {
        if (_isRefreshingPagedResults || LeadsView is null)
        {
            return;
        }

        // Set before any CurrentPage assignment below, so the clamp doesn't start a second rebuild
        // from OnCurrentPageChanged.
        _isRefreshingPagedResults = true;

        try
        {
            var filtered = LeadsView.Cast<Lead>().ToList();
            // For example, 250 leads at 100 per page gives 3 pages. 0 leads still gives 1 page, so
            // CurrentPage never clamps to 0.
            TotalPages = Math.Max(1, (int)Math.Ceiling(filtered.Count / (double)PageSize));

            if (CurrentPage < 1)
            {
                CurrentPage = 1;
            }

            if (CurrentPage > TotalPages)
            {
                CurrentPage = TotalPages;
            }

            var page = filtered.Skip((CurrentPage - 1) * PageSize).Take(PageSize).ToList();

            // Old blanks are unhooked before being dropped. Otherwise typing into a row the grid
            // still holds could promote a placeholder that is no longer on the page.
            foreach (var old in _placeholders)
            {
                old.PropertyChanged -= OnPlaceholderChanged;
            }

            _placeholders.Clear();

            PagedLeads.Clear();

            foreach (var lead in page)
            {
                PagedLeads.Add(lead);
            }

            // Pad the last page with blank rows — but not while searching
            // (a search narrows the page to real matches only).
            if (CurrentPage == TotalPages && string.IsNullOrWhiteSpace(SearchText))
            {
                // With PageSize 100 this is min(100, 25) = 25. A last page with 7 real leads gets
                // 18 blanks, and a full page gets none.
                var target = Math.Min(PageSize, MinVisibleRows);
                while (PagedLeads.Count < target)
                {
                    AddPlaceholder();
                }
            }

            RecomputePageItems();
        }
        finally
        {
            _isRefreshingPagedResults = false;
        }
    }

    /// <summary>
    /// Adds one blank placeholder and remembers it so OnPlaceholderChanged knows
    /// which blanks are still placeholders.
    /// </summary>
    private void AddPlaceholder()
    {
        // Pre-seeded with the custom columns like any new row, and tracked so a later rebuild can
        // unhook it.
        var placeholder = NewBlankLead();
        placeholder.PropertyChanged += OnPlaceholderChanged;
        _placeholders.Add(placeholder);
        PagedLeads.Add(placeholder);
    }

    /// <summary>
    /// Turns a touched placeholder into a real lead the instant any of its cells
    /// is edited, then tops the blank buffer back up to a few rows while the
    /// page stays below PageSize + MinVisibleRows rows.
    /// </summary>
    private void OnPlaceholderChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only rows still in _placeholders count. A promoted row is unhooked below, and events
        // from a row dropped by a rebuild are ignored here.
        if (sender is not Lead placeholder || !_placeholders.Contains(placeholder))
        {
            return;
        }

        // An edit that leaves every cell blank, such as committing an empty cell, keeps the row a
        // placeholder and saves nothing.
        if (!HasAnyValue(placeholder))
        {
            return;
        }

        _placeholders.Remove(placeholder);
        placeholder.PropertyChanged -= OnPlaceholderChanged;

        if (ActiveList is null)
        {
            return;
        }

        // Appended at the end of the list, which matches its position, because placeholders only
        // appear on the last page.
        ActiveList.Leads.Add(placeholder);
        PersistLists();

        // Keeps up to 5 blanks waiting, but stops growing the page at PageSize + MinVisibleRows
        // rows, which is 125 at the default size.
        while (_placeholders.Count < 5 && PagedLeads.Count < PageSize + MinVisibleRows)
        {
            AddPlaceholder();
        }
    }

    private static bool HasAnyValue(Lead lead)
    {
        if (!string.IsNullOrWhiteSpace(lead.Domain)
            || !string.IsNullOrWhiteSpace(lead.Email)
            || !string.IsNullOrWhiteSpace(lead.Name)
            || !string.IsNullOrWhiteSpace(lead.Status))
        {
            return true;
        }

        // Custom column values count too, so typing into any extra cell promotes a placeholder.
        return lead.ExtraFields.Values.Any(v => !string.IsNullOrWhiteSpace(v));
    }

    private void RecomputePageItems()
    {
        PageItems.Clear();

        const int MaxVisiblePageButtons = 7;

        if (TotalPages <= MaxVisiblePageButtons)
        {
            for (var i = 1; i <= TotalPages; i++)
            {
                PageItems.Add(new PageItem { PageNumber = i, IsCurrent = i == CurrentPage });
            }

            return;
        }

        // For more than 7 pages the pager always shows the first and last pages plus the current
        // page ±1. With 20 pages, page 10 gives 1 … 9 10 11 … 20, page 2 gives 1 2 3 … 20, and
        // page 19 gives 1 … 18 19 20. An item with no PageNumber is an ellipsis.
        PageItems.Add(new PageItem { PageNumber = 1, IsCurrent = CurrentPage == 1 });

        if (CurrentPage > 3)
        {
            PageItems.Add(new PageItem());
        }

        var windowStart = Math.Max(2, CurrentPage - 1);
        var windowEnd = Math.Min(TotalPages - 1, CurrentPage + 1);

        for (var i = windowStart; i <= windowEnd; i++)
        {
            PageItems.Add(new PageItem { PageNumber = i, IsCurrent = i == CurrentPage });
        }

        if (CurrentPage < TotalPages - 2)
        {
            PageItems.Add(new PageItem());
        }

        PageItems.Add(new PageItem { PageNumber = TotalPages, IsCurrent = CurrentPage == TotalPages });
    }

    [RelayCommand]
    private void NextPage()
    {
        if (CurrentPage < TotalPages)
        {
            CurrentPage++;
        }
    }

    [RelayCommand]
    private void PreviousPage()
    {
        if (CurrentPage > 1)
        {
            CurrentPage--;
        }
    }

    [RelayCommand]
    private void GoToPageNumber(PageItem? item)
    {
        // Ellipsis items carry no page number and are ignored.
        if (item?.PageNumber is { } pageNumber)
        {
            CurrentPage = pageNumber;
        }
    }

    [RelayCommand]
    private void GoToPage()
    {
        if (int.TryParse(GoToPageText, out var targetPage))
        {
            // For example, "999" with 3 pages goes to page 3 and "0" to page 1. Text that isn't a
            // number changes nothing. The box is cleared either way.
            CurrentPage = Math.Clamp(targetPage, 1, TotalPages);
        }

        GoToPageText = string.Empty;
    }

    /// <summary>
    /// Copies the active list's column state (custom columns, fixed labels,
    /// hidden columns) back into it and saves all lists.
    /// </summary>
    public void PersistLists()
    {
        // Copies the view model's column state into whichever list is active at call time. It must
        // run only after that state was loaded from the same list, which OnActiveListChanged does
        // on every switch.
        if (ActiveList is not null)
        {
            ActiveList.CustomColumns = CustomColumnNames.ToList();
            ActiveList.DomainColumnLabel = DomainColumnLabel;
            ActiveList.EmailColumnLabel = EmailColumnLabel;
            ActiveList.NameColumnLabel = NameColumnLabel;
            ActiveList.StatusColumnLabel = StatusColumnLabel;
            ActiveList.HiddenFixedColumns = HiddenFixedColumns.ToList();
        }

        _store.Save(Lists);
    }

    partial void OnActiveListChanged(ProspectList? value)
    {
        // A null list, or a list with null labels, falls back to the uppercase defaults.
        DomainColumnLabel = value?.DomainColumnLabel ?? "DOMAIN";
        EmailColumnLabel = value?.EmailColumnLabel ?? "EMAIL";
        NameColumnLabel = value?.NameColumnLabel ?? "NAME";
        StatusColumnLabel = value?.StatusColumnLabel ?? "STATUS";

        CustomColumnNames.Clear();
        if (value is not null)
        {
            // Names differing only in case are collapsed, and the first spelling wins.
            foreach (var name in value.CustomColumns)
            {
                if (!CustomColumnNames.Contains(name, StringComparer.OrdinalIgnoreCase))
                {
                    CustomColumnNames.Add(name);
                }
            }

            // Pick up any extra columns that exist on the leads but aren't in
            // the declared order so nothing's silently hidden.
            var fixedNames = new[] { "Domain", "Email", "Name", "Status" };
            // Keys are gathered case-insensitively across all leads, so a key differing only in
            // case from a declared column is not added twice. The four canonical names are
            // skipped, since the fixed columns show them.
            foreach (var key in value.Leads.SelectMany(l => l.ExtraFields.Keys).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (!fixedNames.Contains(key, StringComparer.OrdinalIgnoreCase)
                    && !CustomColumnNames.Contains(key, StringComparer.OrdinalIgnoreCase))
                {
                    CustomColumnNames.Add(key);
                }
            }
        }

        HiddenFixedColumns.Clear();
        if (value is not null)
        {
            foreach (var name in value.HiddenFixedColumns)
            {
                if (!HiddenFixedColumns.Contains(name, StringComparer.OrdinalIgnoreCase))
                {
                    HiddenFixedColumns.Add(name);
                }
            }
        }

        // GetDefaultView returns the collection's shared default view, so this filter applies
        // wherever that default view of Leads is used.
        LeadsView = value is null ? null : CollectionViewSource.GetDefaultView(value.Leads);
        if (LeadsView is not null)
        {
            LeadsView.Filter = FilterLead;
        }

        // LeadsView has a plain private setter, so the change is announced by hand.
        OnPropertyChanged(nameof(LeadsView));

        // Setting CurrentPage refreshes only when the value changes. The explicit call covers the
        // case where it was already 1.
        CurrentPage = 1;
        RefreshPagedResults();
    }

    partial void OnCurrentPageChanged(int value) => RefreshPagedResults();

    partial void OnPageSizeChanged(int value)
    {
        CurrentPage = 1;
        RefreshPagedResults();
    }

    partial void OnSearchTextChanged(string value)
    {
        // FilterLead reads SearchText on each call, but the view re-runs the filter only on
        // Refresh. The search then restarts at page 1.
        LeadsView?.Refresh();
        CurrentPage = 1;
        RefreshPagedResults();
    }

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private string _importInputText = string.Empty;

    [ObservableProperty]
    private string _newListName = string.Empty;

    [ObservableProperty]
    private string _newColumnName = string.Empty;

    [ObservableProperty]
    private string _statusMessage = "Create or pick a list, then paste, import, or fetch leads into it.";

    [RelayCommand]
    private void NewList()
    {
        // The default name uses Count + 1, e.g. "List 3" when two lists exist. Names are not
        // checked for uniqueness.
        var name = string.IsNullOrWhiteSpace(NewListName) ? $"List {Lists.Count + 1}" : NewListName.Trim();

        var list = new ProspectList { Name = name };
        list.CustomColumns.AddRange(DefaultExtraColumnNames);

        Lists.Add(list);
        // Switching first loads the new list's columns into the view model, so PersistLists saves
        // them under this list.
        ActiveList = list;
        NewListName = string.Empty;
        PersistLists();
        // 4 fixed columns plus the custom ones, which makes 10 with the defaults.
        StatusMessage = $"Created list \"{name}\" with {4 + list.CustomColumns.Count} columns.";
    }

    [RelayCommand]
    private void RenameActiveList(string? newName)
    {
        if (ActiveList is null || string.IsNullOrWhiteSpace(newName))
        {
            return;
        }

        ActiveList.Name = newName.Trim();
        PersistLists();
    }

    [RelayCommand]
    private void DeleteActiveList()
    {
        // The last remaining list is never deleted, so Lists is never empty and the indexing below
        // stays valid.
        if (ActiveList is null || Lists.Count <= 1)
        {
            return;
        }

        var removed = ActiveList;
        var index = Lists.IndexOf(removed);
        Lists.Remove(removed);
        // Selects the previous neighbour, or the new first list when the first was deleted.
        // Assigning ActiveList first reloads the column state from that list, so PersistLists
        // copies back the right list's columns.
        ActiveList = Lists[Math.Max(0, index - 1)];
        PersistLists();
        StatusMessage = $"Deleted list \"{removed.Name}\".";
    }

    private bool AddLeadIfNew(string email, string domain, string name = "")
    {
        if (ActiveList is null || string.IsNullOrWhiteSpace(email))
        {
            return false;
        }

        // Duplicates are found by email only, case-insensitive, and only within the active list.
        // Other lists may hold the same address.
        if (ActiveList.Leads.Any(l => l.Email.Equals(email, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        var lead = new Lead { Email = email, Domain = domain, Name = name };
        // Seeds every custom column with an empty value, so the new row has the same column shape
        // as the rest.
        foreach (var col in CustomColumnNames)
        {
            lead.SetField(col, string.Empty);
        }

        ActiveList.Leads.Add(lead);
        return true;
    }

    [RelayCommand]
    private void ImportFromDiscovery()
    {
        if (ActiveList is null)
        {
            return;
        }

        var candidates = _discovery.Results
            .Where(r => r.Status == DiscoveryStatus.Found && !string.IsNullOrWhiteSpace(r.BestEmail))
            .ToList();

        // Count with a side-effecting predicate still visits every candidate, and each true result
        // is one lead actually added. Later candidates are checked against leads added earlier in
        // the same batch.
        var added = candidates.Count(r => AddLeadIfNew(r.BestEmail, r.Domain));

        FinishImport(added, candidates.Count, "Email Discovery");
    }

    [RelayCommand]
    private void ImportFromVerification()
    {
        if (ActiveList is null)
        {
            return;
        }

        var candidates = _verification.Results
            .Where(r => r.Status == VerificationStatus.Valid)
            .ToList();

        var added = candidates.Count(r => AddLeadIfNew(r.Email, r.Domain));

        FinishImport(added, candidates.Count, "Email Verification (Valid)");
    }

    [RelayCommand]
    private void ImportManual()
    {
        if (ActiveList is null)
        {
            return;
        }

        var lines = EmailListParser.ParseLines(ImportInputText);
        var added = lines.Count(line =>
        {
            var (domain, email) = EmailListParser.ParseDomainEmail(line);
            return AddLeadIfNew(email, domain);
        });

        // lines.Count includes lines that parse to no email, so those are reported as skipped.
        FinishImport(added, lines.Count, "manual paste");
        ImportInputText = string.Empty;
    }

    [RelayCommand]
    private void ImportFile()
    {
        if (ActiveList is null)
        {
            return;
        }

        var dialog = new OpenFileDialog
        {
            Filter = "Candidate lists (*.csv;*.xlsx;*.xls)|*.csv;*.xlsx;*.xls|All files (*.*)|*.*",
            Title = "Import Leads",
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        (List<string> headers, List<Dictionary<string, string>> rows) table;
        try
        {
            table = CandidateImportService.ImportTable(dialog.FileName);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Import failed: {ex.Message}";
            return;
        }

        // Auto-detect column meanings from the file's own header names rather
        // than forcing exact Domain/Email/Name/Status — e.g. an export's email
        // column may be called "Email Address" or "Work Email". Prefer an
        // exact "email" name; otherwise the first (leftmost) header containing
        // "email".
        var emailHeader = table.headers.FirstOrDefault(h => h.Trim().Equals("email", StringComparison.OrdinalIgnoreCase))
            ?? table.headers.FirstOrDefault(h => h.Contains("email", StringComparison.OrdinalIgnoreCase));

        // Unlike email, these three are recognised only by an exact trimmed, case-insensitive
        // header name.
        var domainHeader = table.headers.FirstOrDefault(h => h.Trim().Equals("domain", StringComparison.OrdinalIgnoreCase));
        var nameHeader = table.headers.FirstOrDefault(h => h.Trim().Equals("name", StringComparison.OrdinalIgnoreCase));
        var statusHeader = table.headers.FirstOrDefault(h => h.Trim().Equals("status", StringComparison.OrdinalIgnoreCase));

        // Adopt whatever name the file itself used as each fixed column's
        // header as this list's display label, and hide any fixed column the
        // file didn't provide data for.
        if (emailHeader is not null)
        {
            if (domainHeader is not null)
            {
                DomainColumnLabel = domainHeader;
            }

            EmailColumnLabel = emailHeader;

            if (nameHeader is not null)
            {
                NameColumnLabel = nameHeader;
            }

            if (statusHeader is not null)
            {
                StatusColumnLabel = statusHeader;
            }

            // Visibility is tracked by canonical name, not by the label just adopted. Email is
            // always shown because its header exists.
            SyncFixedColumnVisibility("Domain", present: domainHeader is not null);
            SyncFixedColumnVisibility("Email", present: true);
            SyncFixedColumnVisibility("Name", present: nameHeader is not null);
            SyncFixedColumnVisibility("Status", present: statusHeader is not null);
        }

        // Headers are compared by exact string to the detected ones, and everything else becomes a
        // custom column. With no email header, all headers land here and the row loop adds
        // nothing, because every email reads as blank.
        var extraHeaders = table.headers
            .Where(h => h != emailHeader && h != domainHeader && h != nameHeader && h != statusHeader)
            .ToList();

        foreach (var header in extraHeaders)
        {
            if (!CustomColumnNames.Contains(header, StringComparer.OrdinalIgnoreCase))
            {
                CustomColumnNames.Add(header);
            }
        }

        var added = 0;
        foreach (var row in table.rows)
        {
            var email = emailHeader is not null && row.TryGetValue(emailHeader, out var e) ? e : string.Empty;
            // Rows with a blank email, or one already in the list (case-insensitive), are skipped.
            // That includes repeats earlier in the same file, since each accepted row is added
            // before the next is checked.
            if (string.IsNullOrWhiteSpace(email) || ActiveList.Leads.Any(l => l.Email.Equals(email, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            var domain = domainHeader is not null && row.TryGetValue(domainHeader, out var d) ? d
                : (email.Contains('@') ? email[(email.IndexOf('@') + 1)..] : string.Empty);
            var name = nameHeader is not null && row.TryGetValue(nameHeader, out var n) ? n : string.Empty;
            var status = statusHeader is not null && row.TryGetValue(statusHeader, out var s) ? s : string.Empty;

            var lead = new Lead
            {
                Email = email,
                Domain = domain,
                Name = name,
                Status = status,
            };

            foreach (var header in extraHeaders)
            {
                lead.SetField(header, row.TryGetValue(header, out var v) ? v : string.Empty);
            }

            ActiveList.Leads.Add(lead);
            added++;
        }

        // Total is the file's row count, so the "skipped" figure covers blank-email rows as well
        // as duplicates.
        FinishImport(added, table.rows.Count, Path.GetFileName(dialog.FileName));
    }

    /// <summary>
    /// Unhides a fixed column that the imported file provides, and hides one
    /// the file doesn't contain.
    /// </summary>
    private void SyncFixedColumnVisibility(string canonicalName, bool present)
    {
        if (present)
        {
            // Matched case-insensitively, so a stored "email" is removed too.
            var match = HiddenFixedColumns.FirstOrDefault(h => h.Equals(canonicalName, StringComparison.OrdinalIgnoreCase));
            if (match is not null)
            {
                HiddenFixedColumns.Remove(match);
            }
        }
        else if (!HiddenFixedColumns.Contains(canonicalName, StringComparer.OrdinalIgnoreCase))
        {
            HiddenFixedColumns.Add(canonicalName);
        }
    }

    private void FinishImport(int added, int total, string source)
    {
        PersistLists();
        CurrentPage = 1;
        RefreshPagedResults();
        StatusMessage = $"Imported {added} new lead(s) from {source} ({total - added} duplicate/skipped).";
    }

    [RelayCommand]
    private void AddColumn()
    {
        var name = NewColumnName.Trim();
        if (string.IsNullOrEmpty(name) || ActiveList is null)
        {
            return;
        }

        if (FixedColumnForCaption(name) is not null)
        {
            // Already one of the four fixed columns, by name or current label — see RenameColumn
            // for the label-rename path; Add Column is only ever for a name
            // that doesn't exist yet.
            return;
        }

        if (CustomColumnNames.Contains(name, StringComparer.OrdinalIgnoreCase))
        {
            return;
        }

        CustomColumnNames.Add(name);

        foreach (var lead in ActiveList.Leads)
        {
            lead.SetField(name, string.Empty);
        }

        NewColumnName = string.Empty;
        PersistLists();
    }

    /// <summary>
    /// Maps a column header's caption back to which of the four fixed columns
    /// it currently shows for, or null if it's a user-added custom column (or
    /// nothing recognizable). Comparing by the *current caption*, not a fixed
    /// enum, is what lets any of the four be renamed without losing track of
    /// it — the caption IS the identity now.
    /// </summary>
    private string? FixedColumnForCaption(string caption)
    {
        if (string.IsNullOrEmpty(caption))
        {
            return null;
        }

        // Each test accepts the current label or the canonical name, checked in Domain, Email,
        // Name, Status order. If the Domain label were renamed to "Email", a caption of "Email"
        // resolves to Domain.
        if (caption.Equals(DomainColumnLabel, StringComparison.OrdinalIgnoreCase) || caption.Equals("Domain", StringComparison.OrdinalIgnoreCase))
        {
            return "Domain";
        }

        if (caption.Equals(EmailColumnLabel, StringComparison.OrdinalIgnoreCase) || caption.Equals("Email", StringComparison.OrdinalIgnoreCase))
        {
            return "Email";
        }

        if (caption.Equals(NameColumnLabel, StringComparison.OrdinalIgnoreCase) || caption.Equals("Name", StringComparison.OrdinalIgnoreCase))
        {
            return "Name";
        }

        if (caption.Equals(StatusColumnLabel, StringComparison.OrdinalIgnoreCase) || caption.Equals("Status", StringComparison.OrdinalIgnoreCase))
        {
            return "Status";
        }

        return null;
    }

    [RelayCommand]
    private void DeleteColumn(string? name)
    {
        if (string.IsNullOrEmpty(name) || ActiveList is null)
        {
            return;
        }

        // Fixed columns (by whatever they've been renamed to — see
        // FixedColumnForCaption) are never truly deleted, only hidden, because
        // Email and Status still feed the rest of the app regardless of what
        // they're called now. Custom columns are removed outright.
        var fixedName = FixedColumnForCaption(name);
        if (fixedName is not null)
        {
            // Fixed columns are recorded by canonical name. Saving happens only when the hidden
            // set actually changed, but the message is shown either way.
            if (!HiddenFixedColumns.Contains(fixedName, StringComparer.OrdinalIgnoreCase))
            {
                HiddenFixedColumns.Add(fixedName);
                PersistLists();
            }

            StatusMessage = $"Column \"{name}\" hidden — its data is safe and still used (Email still sends). Right-click any column header → \"Show All Hidden Columns\" to bring it back.";
            return;
        }

        // Here the name matched no fixed label or canonical name. A name that isn't a custom
        // column either is ignored.
        var index = IndexOfColumn(name);
        if (index < 0)
        {
            return;
        }

        CustomColumnNames.RemoveAt(index);

        foreach (var lead in ActiveList.Leads)
        {
            lead.RemoveField(name);
        }

        PersistLists();
    }

    [RelayCommand]
    private void RestoreHiddenColumns()
    {
        if (ActiveList is null || HiddenFixedColumns.Count == 0)
        {
            return;
        }

        HiddenFixedColumns.Clear();
        PersistLists();
        StatusMessage = "All hidden columns are visible again.";
    }

    /// <summary>
    /// Case-insensitive index of a custom column, or -1 if there is none.
    /// </summary>
    private int IndexOfColumn(string? name)
    {
        if (name == null)
        {
            return -1;
        }

        for (var i = 0; i < CustomColumnNames.Count; i++)
        {
            if (CustomColumnNames[i].Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        return -1;
    }

    private void InsertColumnRelative(string? referenceColumn, bool left)
    {
        if (ActiveList is null)
        {
            return;
        }

        var name = PromptForColumnName("New column name:");
        if (string.IsNullOrEmpty(name))
        {
            return;
        }

        // A name equal to a fixed column's canonical name or current label, or to an existing
        // custom column, in any case, is refused without a message.
        if (FixedColumnForCaption(name) is not null)
        {
            return;
        }

        if (CustomColumnNames.Contains(name, StringComparer.OrdinalIgnoreCase))
        {
            return;
        }

        var referenceIndex = IndexOfColumn(referenceColumn);

        // With no matching custom column (a fixed column or null), Left inserts at the start and
        // Right at the end of the custom columns. For a custom column at index 2, Left gives 2 and
        // Right gives 3.
        var insertAt = referenceIndex >= 0
            ? (left ? referenceIndex : referenceIndex + 1)
            : (left ? 0 : CustomColumnNames.Count);

        CustomColumnNames.Insert(Math.Clamp(insertAt, 0, CustomColumnNames.Count), name);

        foreach (var lead in ActiveList.Leads)
        {
            lead.SetField(name, string.Empty);
        }

        PersistLists();
    }

    [RelayCommand]
    private void InsertColumnLeft(string? referenceColumn) => InsertColumnRelative(referenceColumn, left: true);

    [RelayCommand]
    private void InsertColumnRight(string? referenceColumn) => InsertColumnRelative(referenceColumn, left: false);

    /// <summary>
    /// Pops a small text-input dialog (see <see cref="TextInputDialog"/>) for a
    /// column's name; returns the trimmed text, or null if cancelled or blank.
    /// </summary>
    /// <param name="initialValue">Starting text — empty by default (used by Insert Column Left/Right, which create a brand-new column), set to the column's current name for a rename.</param>
    private static string? PromptForColumnName(string prompt, string initialValue = "")
    {
        var dialog = new TextInputDialog("BrineviaLeads", prompt, initialValue)
        {
            Owner = System.Windows.Application.Current.MainWindow,
        };

        // Blank input counts as a cancel, and the returned text is trimmed.
        return dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.ResultText)
            ? dialog.ResultText.Trim()
            : null;
    }

    /// <summary>
    /// Prompts for a new name and renames the column — a fixed column's label
    /// via RenameColumnHeader, a custom column via RenameCustomColumnTo.
    /// </summary>
    [RelayCommand]
    private void RenameColumn(string? columnName)
    {
        if (ActiveList is null || string.IsNullOrEmpty(columnName))
        {
            return;
        }

        var newName = PromptForColumnName("Rename column to:", columnName);
        if (string.IsNullOrEmpty(newName))
        {
            return;
        }

        if (FixedColumnForCaption(columnName) is not null)
        {
            RenameColumnHeader(columnName, newName);
            return;
        }

        RenameCustomColumnTo(columnName, newName);
    }

    /// <summary>
    /// Renames a custom (user-added, non-fixed) extra column by explicit old/new
    /// names, moving each lead's value over to the new name.
    /// </summary>
    private void RenameCustomColumnTo(string oldName, string newName)
    {
        if (ActiveList is null)
        {
            return;
        }

        newName = newName.Trim();
        // A case-only rename, such as "Notes" to "NOTES", is treated as no change and returns.
        if (string.IsNullOrEmpty(newName) || newName.Equals(oldName, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // A fixed column's canonical name or current label is refused too, as it would resolve
        // to that fixed column from then on.
        if (CustomColumnNames.Contains(newName, StringComparer.OrdinalIgnoreCase) || FixedColumnForCaption(newName) is not null)
        {
            return;
        }

        var index = IndexOfColumn(oldName);
        if (index < 0)
        {
            return;
        }

        // Each value is read, removed under the old key, then written under the new key. The
        // column entry is renamed after the loop, so ExtraFields and CustomColumnNames agree once
        // it ends.
        foreach (var lead in ActiveList.Leads)
        {
            var value = lead.GetField(oldName);
            lead.RemoveField(oldName);
            lead.SetField(newName, value);
        }

        CustomColumnNames[index] = newName;
        PersistLists();
    }

    /// <summary>
    /// Renames a column's display caption — works for both the four fixed
    /// columns (their *ColumnLabel properties) and custom columns (whose data
    /// lives under their old name in each lead's ExtraFields, so renaming has
    /// to move each lead's value over). Also called directly by
    /// ProspectsView.xaml.cs.
    /// </summary>
    public void RenameColumnHeader(string oldName, string newName)
    {
        if (ActiveList is null)
        {
            return;
        }

        newName = newName.Trim();
        // Ordinal here, unlike the case-insensitive label matches below, so a case-only change
        // such as "EMAIL" to "Email" goes through for a fixed label. For a custom column,
        // RenameCustomColumnTo then ignores it, since it compares case-insensitively.
        if (string.IsNullOrEmpty(newName) || newName.Equals(oldName, StringComparison.Ordinal))
        {
            return;
        }

        // Only the current labels are matched here, not the canonical names that
        // FixedColumnForCaption also accepts.
        if (oldName.Equals(DomainColumnLabel, StringComparison.OrdinalIgnoreCase))
        {
            DomainColumnLabel = newName;
            PersistLists();
            return;
        }

        if (oldName.Equals(EmailColumnLabel, StringComparison.OrdinalIgnoreCase))
        {
            EmailColumnLabel = newName;
            PersistLists();
            return;
        }

        if (oldName.Equals(NameColumnLabel, StringComparison.OrdinalIgnoreCase))
        {
            NameColumnLabel = newName;
            PersistLists();
            return;
        }

        if (oldName.Equals(StatusColumnLabel, StringComparison.OrdinalIgnoreCase))
        {
            StatusColumnLabel = newName;
            PersistLists();
            return;
        }

        RenameCustomColumnTo(oldName, newName);
    }

    /// <summary>
    /// A blank row pre-seeded with every current custom column key at empty
    /// string, so a freshly inserted/pasted row has the same column shape as
    /// the rest of the table from first paint.
    /// </summary>
    private Lead NewBlankLead()
    {
        var lead = new Lead();

        foreach (var col in CustomColumnNames)
        {
            lead.SetField(col, string.Empty);
        }

        return lead;
    }

    /// <summary>
    /// Inserts a blank row directly above the given row (or at the end if the
    /// row isn't found).
    /// </summary>
    [RelayCommand]
    private void InsertRowAbove(Lead? lead)
    {
        if (ActiveList is null)
        {
            return;
        }

        // A lead not in the list (IndexOf -1) falls back to appending at the end.
        var index = lead is null ? ActiveList.Leads.Count : ActiveList.Leads.IndexOf(lead);
        if (index < 0)
        {
            index = ActiveList.Leads.Count;
        }

        ActiveList.Leads.Insert(index, NewBlankLead());
        PersistLists();
        RefreshPagedResults();
    }

    [RelayCommand]
    private void InsertRowBelow(Lead? lead)
    {
        if (ActiveList is null)
        {
            return;
        }

        // When lead isn't found, IndexOf gives -1, so index becomes 0 and the check below turns
        // that into an append. A lead at position 0 gives 1, which passes.
        var index = lead is null ? ActiveList.Leads.Count : ActiveList.Leads.IndexOf(lead) + 1;
        if (index <= 0)
        {
            index = ActiveList.Leads.Count;
        }

        ActiveList.Leads.Insert(index, NewBlankLead());
        PersistLists();
        RefreshPagedResults();
    }

    [RelayCommand]
    private void DuplicateRow(Lead? lead)
    {
        if (lead is null || ActiveList is null)
        {
            return;
        }

        var copy = new Lead
        {
            Domain = lead.Domain,
            Email = lead.Email,
            Name = lead.Name,
            Status = lead.Status,
        };

        // Only current custom columns are copied. An ExtraFields key not in CustomColumnNames is
        // left out of the copy.
        foreach (var col in CustomColumnNames)
        {
            copy.SetField(col, lead.GetField(col));
        }

        // A row not found in the list is copied to the end (Count - 1 + 1). On an empty list that
        // is position 0.
        var sourceIndex = ActiveList.Leads.IndexOf(lead);
        if (sourceIndex < 0)
        {
            sourceIndex = ActiveList.Leads.Count - 1;
        }

        ActiveList.Leads.Insert(sourceIndex + 1, copy);
        PersistLists();
        RefreshPagedResults();
    }

    [RelayCommand]
    private void RemoveLead(Lead? lead)
    {
        if (lead is null || ActiveList is null)
        {
            return;
        }

        // RefreshPagedResults below clamps CurrentPage if removing the row emptied the last page.
        ActiveList.Leads.Remove(lead);
        PersistLists();
        RefreshPagedResults();
    }

    [RelayCommand]
    private void ClearActiveList()
    {
        if (ActiveList is null)
        {
            return;
        }

        ActiveList.Leads.Clear();
        PersistLists();
        RefreshPagedResults();
        StatusMessage = "List cleared.";
    }

    /// <summary>
    /// Applies a tab-separated clipboard payload (the format Excel, Google
    /// Sheets, and LibreOffice all copy as) starting at the given cell,
    /// appending new rows for any that overflow the current list. Called by
    /// ProspectsView.xaml.cs's Ctrl+V handler.
    /// </summary>
    public void PasteFromClipboard(int startRowIndex, IReadOnlyList<string> orderedColumnNames, int startColumnIndex, string clipboardText)
    {
        if (ActiveList is null)
        {
            return;
        }

        // The start column must be one of orderedColumnNames.
        if (startRowIndex < 0 || startColumnIndex < 0 || startColumnIndex >= orderedColumnNames.Count)
        {
            return;
        }

        var rows = ParseTsv(clipboardText);
        if (rows.Count == 0)
        {
            return;
        }

        for (var r = 0; r < rows.Count; r++)
        {
            var targetRow = startRowIndex + r;
            Lead lead;

            // Row indices address ActiveList.Leads directly. Rows past its end are appended as new
            // blank leads.
            if (targetRow < ActiveList.Leads.Count)
            {
                lead = ActiveList.Leads[targetRow];
            }
            else
            {
                lead = NewBlankLead();
                ActiveList.Leads.Add(lead);
            }

            var cells = rows[r];
            for (var c = 0; c < cells.Count; c++)
            {
                var targetColumn = startColumnIndex + c;
                // Cells beyond the last entry of orderedColumnNames are dropped for that row.
                if (targetColumn >= orderedColumnNames.Count)
                {
                    break;
                }

                lead.SetField(orderedColumnNames[targetColumn], cells[c]);
            }
        }

        PersistLists();
        // Bulk paste could touch rows anywhere — jump to page 1 and do one refresh.
        CurrentPage = 1;
        // When CurrentPage was already 1, the assignment above raises nothing, so the rebuild is
        // done here.
        RefreshPagedResults();
        StatusMessage = $"Pasted {rows.Count} row(s) from the clipboard.";
    }

    /// <summary>
    /// RFC 4180-style TSV parser — quoted multi-line cell values (which naive
    /// split-on-tab/split-on-newline parsing would truncate at their first
    /// internal line break) are honored; a doubled quote inside a quoted value
    /// is a literal quote.
    /// </summary>
    private static List<List<string>> ParseTsv(string text)
    {
        // For example, a\tb\r\n"x\ny"\tc\n parses to [a, b] and [x\ny, c].
        var rows = new List<List<string>>();
        var currentRow = new List<string>();
        var cell = new StringBuilder();
        var inQuotes = false;

        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];

            if (inQuotes)
            {
                if (c == '"')
                {
                    // Inside quotes, a doubled quote is one literal quote and a single quote ends
                    // the quoted part. Tabs, '\r' and '\n' inside it stay in the value.
                    if (i + 1 < text.Length && text[i + 1] == '"')
                    {
                        cell.Append('"');
                        i++;
                    }
                    else
                    {
                        inQuotes = false;
                    }
                }
                else
                {
                    cell.Append(c);
                }

                continue;
            }

            // Outside quotes, a '"' anywhere opens quoting and is not kept. The closing quote
            // isn't kept either, so a"b"c reads as abc.
            if (c == '"')
            {
                inQuotes = true;
            }
            else if (c == '\t')
            {
                currentRow.Add(cell.ToString());
                cell.Clear();
            }
            else if (c == '\r')
            {
                // Ignored; the '\n' that follows ends the row.
            }
            else if (c == '\n')
            {
                currentRow.Add(cell.ToString());
                cell.Clear();
                rows.Add(currentRow);
                currentRow = new List<string>();
            }
            else
            {
                cell.Append(c);
            }
        }

        // Flushes the last row when the text doesn't end in a newline. The filter below also drops
        // blank lines in the middle, not only a trailing one.
        if (cell.Length > 0 || currentRow.Count > 0)
        {
            currentRow.Add(cell.ToString());
            rows.Add(currentRow);
        }

        // A trailing newline at the very end of a paste shouldn't add a ghost empty row.
        return rows
            .Where(r => r.Count > 0 && !(r.Count == 1 && r[0].Length == 0))
            .ToList();
    }
}
