using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using JALLETO.App.Models;
using JALLETO.App.Services;
using JALLETO.App.Views;

namespace JALLETO.App.ViewModels;

/// <summary>
/// Email Discovery — contact discovery mode. Not a general SEO audit tool.
/// </summary>
public partial class DiscoveryViewModel : ObservableObject
{
    private readonly SettingsService _settingsService;
    private readonly ActivityLogService? _activityLog;
    private readonly CreditService? _credits;
    private readonly DomainRatingService? _ratings;
    private CancellationTokenSource? _cts;

    // ---- Filter: All / Found / Not Found / Invalid ---------------------------

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFilterAll))]
    [NotifyPropertyChangedFor(nameof(IsFilterFound))]
    [NotifyPropertyChangedFor(nameof(IsFilterNotFound))]
    [NotifyPropertyChangedFor(nameof(IsFilterInvalid))]
    private ResultsFilter _activeFilter = ResultsFilter.All;

    public bool IsFilterAll => ActiveFilter == ResultsFilter.All;
    public bool IsFilterFound => ActiveFilter == ResultsFilter.Found;
    public bool IsFilterNotFound => ActiveFilter == ResultsFilter.NotFound;
    public bool IsFilterInvalid => ActiveFilter == ResultsFilter.Invalid;

    /// <summary>The two mutually-exclusive scan modes; bound to the UI mode selector.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBestMatchMode))]
    [NotifyPropertyChangedFor(nameof(IsFindAllMode))]
    private ScanMode _scanMode = ScanMode.BestMatchOnly;

    public bool IsBestMatchMode => ScanMode == ScanMode.BestMatchOnly;
    public bool IsFindAllMode => ScanMode == ScanMode.FindAllEmails;

    [RelayCommand]
    private void SetScanMode(ScanMode mode)
    {
        ScanMode = mode;
    }

    public ICollectionView ResultsView { get; }

    public AppSettings AppSettings { get; }

    /// <summary>
    /// Domains whose Domain Rating has already been requested — at most one
    /// request per domain. Cleared when a new scan starts.
    /// </summary>
    private readonly HashSet<string> _ratingRequested =
        new(StringComparer.OrdinalIgnoreCase);

    // ---- Results: server-side pagination ------------------------------------

    /// <summary>
    /// Full unpaged result list — kept fully in memory for export and counts.
    /// </summary>
    public ObservableCollection<DomainResult> Results { get; } = new();

    /// <summary>
    /// Current page only. The view binds to this — never to the full list.
    /// </summary>
    public ObservableCollection<DomainResult> PagedResults { get; } = new();

    /// <summary>Markers for the pagination control (numbers and ellipses).</summary>
    public ObservableCollection<PageItem> PageItems { get; } = new();

    // Fixed at 100 per the product spec — no page-size selector is exposed.
    public int[] PageSizeOptions { get; } = { 100 };

    /// <summary>Current page.</summary>
    [ObservableProperty] private int _currentPage = 1;

    /// <summary>Rows per page — fixed at 100 (no page-size selector).</summary>
    [ObservableProperty] private int _pageSize = 100;

    /// <summary>Total number of pages of the CURRENT view (follows the filter).</summary>
    [ObservableProperty] private int _totalPages = 1;

    /// <summary>Content of the jump-to-page box.</summary>
    [ObservableProperty] private string _goToPageText = string.Empty;

    partial void OnCurrentPageChanged(int value)
    {
        RefreshPagedResults();
    }

    partial void OnPageSizeChanged(int value)
    {
        // As in SetFilter, the explicit refresh covers a page that was already 1.
        CurrentPage = 1;
        RefreshPagedResults();
    }

    [RelayCommand]
    private void NextPage()
    {
        if (CurrentPage < TotalPages)
            CurrentPage++;
    }

    [RelayCommand]
    private void PreviousPage()
    {
        if (CurrentPage > 1)
            CurrentPage--;
    }

    [RelayCommand]
    private void GoToPageNumber(PageItem? item)
    {
        // Ellipsis items have no PageNumber, so clicking one does nothing.
        if (item?.PageNumber is int n)
            CurrentPage = n;
    }

    [RelayCommand]
    private void GoToPage()
    {
        // Non-numeric input is ignored, and out-of-range numbers are clamped, e.g. 999 with 12
        // pages goes to page 12. The box is cleared either way.
        if (int.TryParse(GoToPageText, out int n))
            CurrentPage = Math.Clamp(n, 1, TotalPages);
        GoToPageText = string.Empty;
    }

    public DiscoveryViewModel(SettingsService settingsService, AppSettings appSettings, ActivityLogService? activityLog = null, CreditService? credits = null, DomainRatingService? ratings = null)
    {
        _settingsService = settingsService;
        AppSettings = appSettings;
        _activityLog = activityLog;
        _credits = credits;
        _ratings = ratings;

        MaxConcurrency = AppSettings.Crawl.MaxConcurrentDomains;
        UsePoliteDelay = AppSettings.Crawl.UsePoliteDelay;
        PoliteDelayMs = AppSettings.Crawl.PoliteDelayMs;

        // The filter is installed on the collection's default view, so any other binding to
        // Results through that view sees the same filter.
        ResultsView = CollectionViewSource.GetDefaultView(Results);
        ResultsView.Filter = FilterResult;
        RefreshPagedResults();
    }

    private bool FilterResult(object obj)
    {
        // Anything that is not a DomainResult is left visible. Pending and Scanning rows match only
        // the All filter.
        if (obj is not DomainResult r) return true;
        return ActiveFilter switch
        {
            ResultsFilter.Found => r.Status == DiscoveryStatus.Found,
            ResultsFilter.NotFound => r.Status == DiscoveryStatus.NotFound,
            ResultsFilter.Invalid => r.Status == DiscoveryStatus.InvalidDomain,
            _ => true
        };
    }

    [RelayCommand]
    private void SetFilter(ResultsFilter filter)
    {
        // The filter reads ActiveFilter, so the view must refresh after the change and before
        // paging reads it.
        ActiveFilter = filter;
        ResultsView.Refresh();
        CurrentPage = 1;
        // Setting CurrentPage refreshes only when the value changes. This call covers the case
        // where the page was already 1.
        RefreshPagedResults();
    }

    private bool _isRefreshingPagedResults;

    private void RefreshPagedResults()
    {
        // Setting CurrentPage below fires OnCurrentPageChanged, which calls back into this method.
        // The flag turns that nested call into a no-op, and this pass carries on with the clamped
        // page.
        if (_isRefreshingPagedResults) return;
        _isRefreshingPagedResults = true;

        try
        {
            var filtered = ResultsView.Cast<DomainResult>().ToList();
            // Rounds up and never drops below 1. For example, 250 rows at 100 per page give 3
            // pages, and 0 rows give page 1 of 1.
            TotalPages = Math.Max(1, (int)Math.Ceiling(filtered.Count / (double)PageSize));
            if (CurrentPage < 1) CurrentPage = 1;
            if (CurrentPage > TotalPages) CurrentPage = TotalPages;
            // Page 3 at 100 per page skips 200 rows and takes up to 100; the last page may hold
            // fewer.
            var paged = filtered.Skip((CurrentPage - 1) * PageSize).Take(PageSize).ToList();
            PagedResults.Clear();
            foreach (var r in paged)
                PagedResults.Add(r);
            RecomputePageItems();
        }
        finally
        {
            _isRefreshingPagedResults = false;
        }
    }

    /// <summary>
    /// Rebuilds <see cref="PageItems"/> — compact windowed pagination:
    /// first page, an ellipsis if there is a gap after it, current page and
    /// its neighbours, another ellipsis, and the last page.
    /// </summary>
    private void RecomputePageItems()
    {
        PageItems.Clear();

        const int visibleRange = 1; // ±1 around the current page

        // Up to 7 pages are all listed. Beyond that the window applies, e.g. page 10 of 20 gives 1
        // … 9 10 11 … 20.
        if (TotalPages <= 7)
        {
            for (int i = 1; i <= TotalPages; i++)
                PageItems.Add(new PageItem { PageNumber = i, IsCurrent = i == CurrentPage });
            return;
        }

        // first page
        PageItems.Add(new PageItem { PageNumber = 1, IsCurrent = CurrentPage == 1 });

        // The leading ellipsis appears only once the window starts past page 2. Page 3 of 20 gives
        // 1 2 3 4 … 20, while page 4 gives 1 … 3 4 5 … 20.
        if (CurrentPage > visibleRange + 2)
            PageItems.Add(new PageItem()); // ellipsis

        // start ≥ 2 and end ≤ TotalPages - 1, so the loop never repeats the first or last page
        // added separately.
        int start = Math.Max(2, CurrentPage - visibleRange);
        int end = Math.Min(TotalPages - 1, CurrentPage + visibleRange);

        for (int i = start; i <= end; i++)
            PageItems.Add(new PageItem { PageNumber = i, IsCurrent = i == CurrentPage });

        // The trailing ellipsis mirrors this: page 18 of 20 gives 1 … 17 18 19 20 with no gap
        // before the last page.
        if (CurrentPage < TotalPages - visibleRange - 1)
            PageItems.Add(new PageItem()); // ellipsis

        // last page
        PageItems.Add(new PageItem { PageNumber = TotalPages, IsCurrent = CurrentPage == TotalPages });
    }

    [RelayCommand]
    private void ImportFile()
    {
        var dialog = new OpenFileDialog
        {
            Filter = FileImportService.OpenFileFilter,
            Title = "Import Domains"
        };

        if (dialog.ShowDialog() != true) return;

        try
        {
            var domains = FileImportService.ImportDomains(dialog.FileName);
            // Imported domains are appended below any text already in the box rather than
            // replacing it.
            string existing = DomainInputText.Trim();
            DomainInputText = existing.Length > 0
                ? existing + Environment.NewLine + string.Join(Environment.NewLine, domains)
                : string.Join(Environment.NewLine, domains);
            StatusMessage = $"Imported {domains.Count} domain(s) from file.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Import failed: " + ex.Message;
        }
    }

    [ObservableProperty] private string _domainInputText = string.Empty;
    [ObservableProperty] private int _maxConcurrency = 8;
    [ObservableProperty] private int _politeDelayMs = 500;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartScanCommand))]
    [NotifyCanExecuteChangedFor(nameof(StopScanCommand))]
    [NotifyCanExecuteChangedFor(nameof(ClearResultsCommand))]
    private bool _isScanning;

    /// <summary>
    /// Opt-in gentle mode — off by default so normal discovery runs flat out.
    /// When on, each request waits a small random delay first (see
    /// <see cref="PoliteDelayMs"/>) so the scan doesn't hit domains in quick succession.
    /// </summary>
    [ObservableProperty] private bool _usePoliteDelay;

    // KPI counters
    [ObservableProperty] private int _totalDomains;
    [ObservableProperty] private int _completedCount;
    [ObservableProperty] private int _foundCount;
    [ObservableProperty] private int _notFoundCount;
    [ObservableProperty] private int _invalidCount;
    [ObservableProperty] private string _statusMessage = "Ready. Paste or import domains, then click Start Scan.";

    private bool CanStartScan() => !IsScanning;

    [RelayCommand(CanExecute = nameof(CanStartScan))]
    private async Task StartScanAsync()
    {
        var domains = CsvService.ParseDomainLines(DomainInputText);
        // Returns before the credit check and before any results are touched, so an empty paste
        // leaves the previous results in place.
        if (domains.Count == 0)
        {
            StatusMessage = "Paste at least one domain to scan.";
            return;
        }

        // Credit gate — blocks only when a login-verified balance exists and is
        // empty. An unverified/offline session proceeds exactly as before.
        if (_credits is not null && !_credits.HasCredits)
        {
            StatusMessage = $"Insufficient credits — {_credits.CreditsBalance:0.#} remaining. Upgrade to Pro for 6000 credits/month.";
            return;
        }

        // Populate rows up front so the user sees a "queued" state immediately.
        Results.Clear();
        // Locked because FetchRatingForDomainAsync updates this set from worker threads.
        lock (_ratingRequested) _ratingRequested.Clear();
        foreach (var d in domains)
        {
            Results.Add(new DomainResult { Domain = d, Status = DiscoveryStatus.Pending });
        }

        // Reset to "All" so new results are visible right away as they stream in. The rows above
        // were filtered on add under the old filter, so the view is refreshed too.
        ActiveFilter = ResultsFilter.All;
        ResultsView.Refresh();

        TotalDomains = domains.Count;
        CompletedCount = 0;
        FoundCount = 0;
        NotFoundCount = 0;
        InvalidCount = 0;

        CurrentPage = 1;
        RefreshPagedResults();

        // Persist the crawl settings used for this scan.
        AppSettings.Crawl.MaxConcurrentDomains = MaxConcurrency;
        AppSettings.Crawl.UsePoliteDelay = UsePoliteDelay;
        AppSettings.Crawl.PoliteDelayMs = PoliteDelayMs;
        // Saved before the run starts, so the chosen settings persist even if the scan fails or is
        // stopped.
        _settingsService.Save(AppSettings);
        _cts = new CancellationTokenSource();
        var token = _cts.Token;

        IsScanning = true;
        StatusMessage = $"Scanning {domains.Count} domain(s)...";

        // Meter this run against the user's plan when signed in/online.
        // Null runId = not tracked (offline) — logging becomes a no-op.
        int? runId = _credits is not null ? await _credits.StartRunAsync("finder") : null;

        using var fetch = new HttpFetchService(TimeSpan.FromSeconds(AppSettings.Crawl.RequestTimeoutSeconds));
        var scorer = new EmailScorer(AppSettings.Scoring);
        var cache = new DiscoveryCacheService();
        var crawler = new DomainCrawler(fetch, scorer, AppSettings.Crawl, cache);
        // Math.Max keeps at least one slot. With a concurrency of 0 or less, every WaitAsync would
        // block until cancelled.
        var semaphore = new SemaphoreSlim(Math.Max(1, MaxConcurrency));

        string? unexpectedError = null;
        try
        {
            // ToList starts every row's task at once and finishes enumerating Results before any
            // ApplyOutcome can run. ApplyOutcome needs this UI thread, which is busy here, so rows
            // inserted later by Find All Emails never disturb this enumeration.
            var tasks = Results.Select(async row =>
            {
                // A cancelled token makes WaitAsync throw — caught here so the
                // returned Task completes cleanly instead of faulting Task.WhenAll below.
                try
                {
                    // ConfigureAwait(false) moves the rest of each row's work onto the thread
                    // pool. Every change to a row, a counter or Results therefore goes through
                    // Dispatcher.Invoke.
                    await semaphore.WaitAsync(token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return;
                }

                try
                {
                    try
                    {
                        // Any cancellation that escapes an awaited step is treated
                        // like an explicit stop: return cleanly, never fault the Task,
                        // so the status check after Task.WhenAll decides the run's
                        // final state.
                        if (_credits is not null && !_credits.HasCredits)
                            return; // credits ran out mid-scan — stop before more lookups
                        try
                        {
                            Application.Current.Dispatcher.Invoke(() => row.Status = DiscoveryStatus.Scanning);
                        }
                        catch (OperationCanceledException)
                        {
                            return;
                        }

                        CrawlOutcome outcome;
                        try
                        {
                            // ScanMode is read as each domain starts, so a mode change during a
                            // scan applies to domains not yet started.
                            outcome = await crawler.CrawlAsync(row.Domain, ScanMode, token).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException)
                        {
                            return;
                        }
                        catch (Exception ex)
                        {
                            // One bad domain (e.g. an unparseable host) must not fault the
                            // whole batch — record it, the remaining domains still scan.
                            outcome = new CrawlOutcome(DiscoveryStatus.InvalidDomain, null, 0, ex.Message);
                        }

                        // Verify every deliverable email CONCURRENTLY — Find All Emails
                        // can yield many per domain, and awaiting them one by one would
                        // serialise their SMTP round-trips.
                        var verifications = new Dictionary<string, VerificationOutcome>(StringComparer.OrdinalIgnoreCase);
                        try
                        {
                            if (outcome.Status == DiscoveryStatus.Found)
                            {
                                var emails = ScanMode == ScanMode.FindAllEmails && outcome.All is { Count: > 0 } all
                                    ? all.Select(e => e.Email)
                                    : (outcome.Best is not null ? [outcome.Best.Email] : Array.Empty<string>());
                                // Duplicates are removed case-insensitively, so each address is
                                // verified once. The dictionary is case-insensitive too, so
                                // ApplyEmailToRow finds it under any casing.
                                var emailList = emails.Distinct(StringComparer.OrdinalIgnoreCase).ToList();

                                var pairs = await Task.WhenAll(emailList.Select(async email =>
                                {
                                    try
                                    {
                                        return (email, await EmailVerificationService.VerifyAsync(email, token).ConfigureAwait(false));
                                    }
                                    catch (OperationCanceledException)
                                    {
                                        // Rethrown so that Task.WhenAll ends in cancellation. The
                                        // outer catch then drops the whole row without applying a
                                        // partial result.
                                        throw;
                                    }
                                    catch (Exception ex)
                                    {
                                        // One mailbox's verification failing must not fault the whole
                                        // batch — downgrade it to Risky, leave the rest intact.
                                        return (email, new VerificationOutcome(
                                            VerificationStatus.Risky, false, false, false, 50,
                                            "Verification error: " + ex.Message));
                                    }
                                })).ConfigureAwait(false);

                                foreach (var (email, verification) in pairs)
                                    verifications[email] = verification;
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            return;
                        }

                        try
                        {
                            // ApplyOutcome changes Results and the bound counters, so it runs on
                            // the dispatcher. Invoke blocks this worker until it has been applied.
                            Application.Current.Dispatcher.Invoke(() => ApplyOutcome(row, outcome, verifications, runId));
                        }
                        catch (OperationCanceledException)
                        {
                            return;
                        }

                        // Domain Rating for a found domain, fetched off the critical path.
                        if (outcome.Status == DiscoveryStatus.Found)
                            _ = FetchRatingForDomainAsync(row.Domain);
                    }
                    catch (Exception ex)
                    {
                        // Any other failure for this row is recorded as an invalid
                        // domain; the rest of the batch still scans.
                        try
                        {
                            // Best effort: if even this update fails, the row is left as it is and
                            // the batch continues.
                            Application.Current.Dispatcher.Invoke(() => ApplyOutcome(
                                row,
                                new CrawlOutcome(DiscoveryStatus.InvalidDomain, null, 0, ex.Message),
                                new Dictionary<string, VerificationOutcome>(),
                                runId));
                        }
                        catch
                        {
                        }
                    }
                }
                finally
                {
                    // Reached only after WaitAsync succeeded, because a cancelled wait returns
                    // before this try. Each slot is released exactly once.
                    semaphore.Release();
                }
            }).ToList();

            try
            {
                // No ConfigureAwait here, so the code after this resumes on the UI thread, where
                // IsScanning, the counters and the status text are bound.
                await Task.WhenAll(tasks);
            }
            catch (Exception ex)
            {
                // Defensive: the per-domain work already converts its own failures
                // into outcomes, so this only trips on an error outside that guard
                // — stop cleanly, don't fault.
                unexpectedError = ex.Message;
            }

            // Read after every task has finished. A stop that arrives after the last domain still
            // reports the run as Stopped.
            var cancelled = token.IsCancellationRequested;
            IsScanning = false;
            StatusMessage = unexpectedError != null
                ? "Scan stopped early after an unexpected error: " + unexpectedError
                : cancelled
                    ? $"Stopped. {FoundCount} email(s) found, {NotFoundCount} domain(s) not found, {InvalidCount} invalid of {TotalDomains} domain(s)."
                    : $"Done. {FoundCount} email(s) found, {NotFoundCount} domain(s) not found, {InvalidCount} invalid of {TotalDomains} domain(s).";
            _activityLog?.Report($"Domain scan completed — {FoundCount} found, {NotFoundCount} not found, {InvalidCount} invalid of {TotalDomains}", unexpectedError != null ? ActivityState.Error : ActivityState.Success);

            // Fill in Domain Rating for any found domain still lacking one —
            // separate from, and after, the core discovery work.
            _ = FetchDomainRatingsAsync();

            // Reconcile the metered run with what actually happened — only for a
            // tracked (signed-in, backend-reachable) run; a no-op otherwise.
            if (_credits is not null)
                await _credits.EndRunAsync(runId, new { totalDomains = TotalDomains, found = FoundCount, notFound = NotFoundCount, invalid = InvalidCount });
        }
        finally
        {
            semaphore.Dispose();
        }
    }

    /// <summary>
    /// Fetches one domain's Domain Rating. Dedupes per domain, so a domain
    /// already fetched or in flight never fires a second request.
    /// </summary>
    private async Task FetchRatingForDomainAsync(string domain)
    {
        if (_ratings is null || string.IsNullOrWhiteSpace(domain)) return;
        string key = DomainRatingService.Normalize(domain);
        lock (_ratingRequested)
        {
            // Add returns false for a key already requested or in flight, so each domain gets at
            // most one concurrent request.
            if (!_ratingRequested.Add(key)) return;
        }

        try
        {
            var map = await _ratings.GetRatingsAsync(new[] { domain });
            // A domain the service does not return stays marked, so this method does not ask for
            // it again.
            if (!map.TryGetValue(key, out double dr)) return;
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Rows are matched on the normalised key, so every row of the domain, including
                // Find All extras, receives the rating.
                foreach (var r in Results)
                    if (DomainRatingService.Normalize(r.Domain) == key)
                        r.DomainRating = dr;
            });
        }
        catch
        {
            // Failed — forget the domain so a later attempt can try it again.
            lock (_ratingRequested) { _ratingRequested.Remove(key); }
        }
    }

    /// <summary>
    /// Fetches Domain Rating for every Found domain that still lacks one,
    /// in one call to <see cref="DomainRatingService"/>.
    /// Runs after a scan finishes, off the critical path.
    /// </summary>
    private async Task FetchDomainRatingsAsync()
    {
        if (_ratings is null) return;
        try
        {
            // Only Found rows still without a rating are requested, each domain once regardless of
            // case.
            var targets = Results
                .Where(r => r.Status == DiscoveryStatus.Found && r.DomainRating is null)
                .Select(r => r.Domain)
                .Where(d => !string.IsNullOrWhiteSpace(d))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (targets.Count == 0) return;

            var map = await _ratings.GetRatingsAsync(targets);
            if (map.Count == 0) return;

            Application.Current.Dispatcher.Invoke(() =>
            {
                foreach (var r in Results)
                    if (map.TryGetValue(DomainRatingService.Normalize(r.Domain), out var dr))
                        r.DomainRating = dr;
            });
        }
        catch
        {
            // Not configured / blocked / offline — silent, discovery unaffected.
        }
    }

    /// <summary>
    /// Applies one crawl outcome to an already-verified row. Verification (SMTP)
    /// runs BEFORE this, on the scan's worker task — see <see cref="StartScanAsync"/>.
    /// </summary>
    private void ApplyOutcome(DomainResult row, CrawlOutcome outcome, Dictionary<string, VerificationOutcome> verifications, int? runId)
    {
        row.Status = outcome.Status;
        row.CandidatesFound = outcome.CandidatesFound;
        row.DateFound = DateTime.Now;
        row.Categories = outcome.Categories?.ToList() ?? new List<string>();

        switch (outcome.Status)
        {
            case DiscoveryStatus.Found when outcome.Best is not null:
                ApplyFoundOutcome(row, outcome, verifications, runId);
                break;
            case DiscoveryStatus.InvalidDomain:
                row.Note = outcome.Note ?? string.Empty;
                InvalidCount++;
                break;
            default:
                NotFoundCount++;
                break;
        }

        CompletedCount++;

        // Only a filtered view needs re-filtering. The row has just left Pending, so its match may
        // have changed. Under All every row passes anyway.
        if (ActiveFilter != ResultsFilter.All)
            ResultsView.Refresh();

        RefreshPagedResults();

    }

    private void ApplyFoundOutcome(DomainResult row, CrawlOutcome outcome, Dictionary<string, VerificationOutcome> verifications, int? runId)
    {
        // Find All Emails: replace the placeholder row with the primary email and
        // add ONE extra row per additional distinct email. NotFound / InvalidDomain
        // keep the existing single-row behavior. Runs only on the dispatcher thread.
        if (ScanMode == ScanMode.FindAllEmails && outcome.All is { Count: > 0 } all)
        {
            ApplyEmailToRow(row, all[0], outcome.CandidatesFound, verifications);
            // In Find All Emails mode FoundCount counts emails, not domains, and each email
            // consumes one credit. A domain with 3 addresses adds 3 to FoundCount and makes 3
            // ConsumeAsync calls.
            FoundCount++;
            // Not awaited; row updates do not wait for metering.
            _credits?.ConsumeAsync("found_email", runId);

            // The extra rows go directly after the domain's first row, so one domain's emails stay
            // together. IndexOf runs on the dispatcher thread, the only place Results changes.
            int insertAt = Results.IndexOf(row) + 1;
            for (int i = 1; i < all.Count; i++)
            {
                var extra = new DomainResult { Domain = row.Domain, DateFound = row.DateFound };
                ApplyEmailToRow(extra, all[i], outcome.CandidatesFound, verifications);
                Results.Insert(insertAt++, extra);
                FoundCount++;
                _credits?.ConsumeAsync("found_email", runId);
            }
            return;
        }

        ApplyEmailToRow(row, outcome.Best!, outcome.CandidatesFound, verifications);
        FoundCount++;
        _credits?.ConsumeAsync("found_email", runId);
    }

    private static void ApplyEmailToRow(DomainResult row, ScoredEmail email, int candidatesFound, Dictionary<string, VerificationOutcome> verifications)
    {
        row.Status = DiscoveryStatus.Found;
        row.BestEmail = email.Email;
        row.Source = email.Source;
        row.SourcePageUrl = email.SourcePageUrl;
        row.ConfidenceScore = email.Confidence;
        row.CandidatesFound = candidatesFound;

        // Without a verification entry for this address, the row's verification fields keep their
        // previous values.
        if (verifications.TryGetValue(email.Email, out var verification))
        {
            row.VerificationStatus = verification.Status;
            row.VerificationNote = verification.Note;
        }
    }

    private bool CanStopScan() => IsScanning;

    [RelayCommand(CanExecute = nameof(CanStopScan))]
    private void StopScan()
    {
        _cts?.Cancel();
        StatusMessage = "Stopping...";
    }

    [RelayCommand]
    private void Export()
    {
        // Export and copy use the filtered view, not the current page, so every row matching the
        // filter is included across all pages.
        var rows = ResultsView.Cast<DomainResult>().ToList();
        if (rows.Count == 0)
        {
            StatusMessage = "Nothing to export yet.";
            return;
        }

        var dialog = new ExportDialog(rows.Count) { Owner = Application.Current.MainWindow };
        if (dialog.ShowDialog() != true || dialog.Result is null) return;

        var opts = dialog.Result;
        var save = new SaveFileDialog
        {
            Filter = ExportService.FileFilter(opts.Format),
            FileName = $"BrineviaLeads_EmailDiscovery_{DateTime.Now:yyyyMMdd_HHmm}{ExportService.DefaultExtension(opts.Format)}"
        };
        if (save.ShowDialog() != true) return;

        try
        {
            var selected = ExportService.ApplyScope(rows, opts.Scope, opts.Count, opts.RangeStart, opts.RangeEnd);
            ExportService.Export(save.FileName, opts.Format, selected);
            StatusMessage = $"Exported {selected.Count} row(s) to {save.FileName}";
        }
        catch (Exception ex)
        {
            StatusMessage = "Export failed: " + ex.Message;
        }
    }

    [RelayCommand]
    private void CopyAll()
    {
        var rows = ResultsView.Cast<DomainResult>().ToList();
        if (rows.Count == 0)
        {
            StatusMessage = "Nothing to copy yet.";
            return;
        }

        try
        {
            ClipboardHelper.SetText(CsvService.BuildTabSeparated(rows));
            StatusMessage = $"Copied {rows.Count} row(s) to clipboard.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Copy failed: " + ex.Message;
        }
    }

    [RelayCommand]
    private void RemoveResult(DomainResult row)
    {
        if (row is null || !Results.Remove(row)) return;
        switch (row.Status)
        {
            // Math.Max keeps each counter at zero or above. Removing a Pending or Scanning row
            // changes no counter, and TotalDomains and CompletedCount are never adjusted.
            case DiscoveryStatus.Found: FoundCount = Math.Max(0, FoundCount - 1); break;
            case DiscoveryStatus.NotFound: NotFoundCount = Math.Max(0, NotFoundCount - 1); break;
            case DiscoveryStatus.InvalidDomain: InvalidCount = Math.Max(0, InvalidCount - 1); break;
        }
        RefreshPagedResults();
    }

    private bool CanClearResults() => !IsScanning;

    [RelayCommand(CanExecute = nameof(CanClearResults))]
    private void ClearResults()
    {
        Results.Clear();
        ActiveFilter = ResultsFilter.All;
        TotalDomains = CompletedCount = FoundCount = NotFoundCount = InvalidCount = 0;
        CurrentPage = 1;
        RefreshPagedResults();
        StatusMessage = "Cleared.";
    }
}
