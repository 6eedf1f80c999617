/*
 * View model for an email verification screen. It gathers addresses from pasted text, an imported
 * file, or the discovery view model's found results, then checks them concurrently and keeps
 * counts per status. Results holds every row, and ResultsView is the default collection view over
 * it with a status filter. RefreshPagedResults copies one page of that filtered view into
 * PagedResults and rebuilds the page strip in PageItems. StartVerifyAsync fills Results with
 * Pending rows, checks them under a semaphore, and sends each outcome to the UI thread through
 * ApplyOutcome, which updates the counts and repaginates.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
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

namespace JALLETO.App.ViewModels;

public partial class VerificationViewModel : ObservableObject
{
    /// <summary>
    /// Source of the addresses for FetchFromDiscovery.
    /// </summary>
    private readonly DiscoveryViewModel _discovery;
    /// <summary>
    /// Optional; when null, no activity entry is reported.
    /// </summary>
    private readonly ActivityLogService? _activityLog;
    /// <summary>
    /// Optional; when null, credit checks, run tracking and ConsumeAsync calls are all skipped.
    /// </summary>
    private readonly CreditService? _credits;
    /// <summary>
    /// Replaced at the start of each StartVerifyAsync run; StopVerify cancels whichever one is
    /// current.
    /// </summary>
    private CancellationTokenSource? _cts;

    public VerificationViewModel(DiscoveryViewModel discovery, ActivityLogService? activityLog = null, CreditService? credits = null)
    {
        _discovery = discovery;
        _activityLog = activityLog;
        _credits = credits;
        // Filtering happens on this view, not by removing rows, so Results always keeps every row.
        ResultsView = CollectionViewSource.GetDefaultView(Results);
        ResultsView.Filter = FilterResult;
        // Runs once on the empty list so TotalPages and PageItems start at a single page 1.
        RefreshPagedResults();
    }

    public ObservableCollection<VerifiedEmailResult> Results { get; } = new();
    public ICollectionView ResultsView { get; }

    /// <summary>
    /// Changing this only raises notices for the four IsFilter flags; callers must call
    /// ResultsView.Refresh themselves.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFilterAll), nameof(IsFilterValid), nameof(IsFilterRisky), nameof(IsFilterInvalid))]
    private VerificationFilter _activeFilter = VerificationFilter.All;

    public bool IsFilterAll => ActiveFilter == VerificationFilter.All;
    public bool IsFilterValid => ActiveFilter == VerificationFilter.Valid;
    public bool IsFilterRisky => ActiveFilter == VerificationFilter.Risky;
    public bool IsFilterInvalid => ActiveFilter == VerificationFilter.Invalid;

    /// <summary>
    /// Objects that are not rows always pass. Under All, or any unmatched filter value, every row
    /// passes, so Pending and Verifying rows show only under All.
    /// </summary>
    private bool FilterResult(object obj)
    {
        if (obj is not VerifiedEmailResult row) return true;
        return ActiveFilter switch
        {
            VerificationFilter.Valid => row.Status == VerificationStatus.Valid,
            VerificationFilter.Risky => row.Status == VerificationStatus.Risky,
            VerificationFilter.Invalid => row.Status == VerificationStatus.Invalid,
            _ => true
        };
    }

    // ---------------------- Pagination ----------------------
    public ObservableCollection<VerifiedEmailResult> PagedResults { get; } = new();
    public ObservableCollection<PageItem> PageItems { get; } = new();
    public int[] PageSizeOptions { get; } = { 100 };

    /// <summary>
    /// One-based; every change runs OnCurrentPageChanged, which repaginates.
    /// </summary>
    [ObservableProperty] private int _currentPage = 1;
    [ObservableProperty] private int _pageSize = 100;
    [ObservableProperty] private int _totalPages = 1;
    [ObservableProperty] private string _goToPageText = string.Empty;

    /// <summary>
    /// Set only while RefreshPagedResults runs, so page clamps made inside it don't recurse.
    /// </summary>
    private bool _isRefreshingPagedResults;

    [RelayCommand]
    private void SetFilter(VerificationFilter filter)
    {
        // The filter is set first and the view is refreshed next, so the row count is recomputed
        // under the new filter. Setting CurrentPage repaginates only if the value changes, so an
        // explicit refresh follows for the case where it was already 1.
        ActiveFilter = filter;
        ResultsView.Refresh();
        CurrentPage = 1;
        RefreshPagedResults();
    }

    private void RefreshPagedResults()
    {
        // Guard against re-entrancy: setting CurrentPage from RefreshPagedResults would
        // re-trigger RecomputePageItems -> ... -> RefreshPagedResults and freeze the window.
        if (_isRefreshingPagedResults) return;
        _isRefreshingPagedResults = true;
        try
        {
            var filtered = ResultsView.Cast<VerifiedEmailResult>().ToList();
            // Example: 250 filtered rows at PageSize 100 gives 2.5, which rounds up to 3 pages; 0
            // rows gives 0, raised to 1 by Math.Max.
            TotalPages = Math.Max(1, (int)Math.Ceiling(filtered.Count / (double)PageSize));
            // These clamps fire OnCurrentPageChanged, which returns at once because of the guard.
            // For example, removing the only row of the last page moves the view back one page.
            if (CurrentPage < 1) CurrentPage = 1;
            if (CurrentPage > TotalPages) CurrentPage = TotalPages;
            // Page 3 of 250 rows skips 200 and takes the last 50.
            var page = filtered.Skip((CurrentPage - 1) * PageSize).Take(PageSize).ToList();
            // The page is cleared and refilled with the same row objects held in Results, so edits
            // to a row show on both.
            PagedResults.Clear();
            foreach (var row in page) PagedResults.Add(row);
            RecomputePageItems();
        }
        finally
        {
            _isRefreshingPagedResults = false;
        }
    }

    partial void OnCurrentPageChanged(int value) => RefreshPagedResults();
    partial void OnPageSizeChanged(int value)
    {
        CurrentPage = 1;
        RefreshPagedResults();
    }

    /// <summary>
    /// Seven pages or fewer are all listed. Beyond that the strip holds the first page, the current
    /// page ±1, the last page, and a gap marker on each side where pages are skipped. With 10 pages
    /// and current 5: 1, gap, 4, 5, 6, gap, 10. With current 2: 1, 2, 3, gap, 10. With current 10:
    /// 1, gap, 9, 10.
    /// </summary>
    private void RecomputePageItems()
    {
        PageItems.Clear();
        if (TotalPages <= 7)
        {
            for (var p = 1; p <= TotalPages; p++)
                PageItems.Add(new PageItem { PageNumber = p, IsCurrent = p == CurrentPage });
            return;
        }

        PageItems.Add(new PageItem { PageNumber = 1, IsCurrent = CurrentPage == 1 });
        // A PageItem with no PageNumber set is the gap marker; GoToPageNumber ignores it because
        // it only navigates when PageNumber has a value.
        if (CurrentPage > 3) PageItems.Add(new PageItem());
        // Start is kept at 2 or above and end at TotalPages - 1 or below, so the first and last
        // pages are never added twice.
        var start = Math.Max(2, CurrentPage - 1);
        var end = Math.Min(TotalPages - 1, CurrentPage + 1);
        for (var p = start; p <= end; p++)
            PageItems.Add(new PageItem { PageNumber = p, IsCurrent = p == CurrentPage });
        if (CurrentPage < TotalPages - 2) PageItems.Add(new PageItem());
        PageItems.Add(new PageItem { PageNumber = TotalPages, IsCurrent = CurrentPage == TotalPages });
    }

    /// <summary>
    /// Bounds are checked here; the page change itself triggers the repagination.
    /// </summary>
    [RelayCommand]
    private void NextPage() { if (CurrentPage < TotalPages) CurrentPage++; }

    [RelayCommand]
    private void PreviousPage() { if (CurrentPage > 1) CurrentPage--; }

    [RelayCommand]
    private void GoToPageNumber(PageItem? item) { if (item?.PageNumber is { } p) CurrentPage = p; }

    [RelayCommand]
    private void GoToPage()
    {
        // Text that is not a number leaves the page unchanged. A number is clamped, so "99" with 5
        // pages goes to page 5. The box is cleared either way.
        if (int.TryParse(GoToPageText, out var page)) CurrentPage = Math.Clamp(page, 1, TotalPages);
        GoToPageText = string.Empty;
    }

    [ObservableProperty] private string _emailInputText = string.Empty;

    [RelayCommand]
    private void ImportFile()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = FileImportService.OpenFileFilter,
            Title = "Import Emails"
        };
        if (dialog.ShowDialog() != true) return;

        try
        {
            var imported = FileImportService.ImportDomains(dialog.FileName);
            // New versus duplicate counts come from parsing the text before and after the merge.
            // If 10 are imported and the parsed list grows by 6, the status reads "6 new, 4
            // duplicate".
            var before = EmailListParser.ParseLines(EmailInputText).Count;
            EmailInputText = EmailListParser.MergeAppend(EmailInputText, imported);
            var after = EmailListParser.ParseLines(EmailInputText).Count;
            var added = after - before;
            StatusMessage = $"Imported {imported.Count} email(s) from file ({added} new, {imported.Count - added} duplicate).";
        }
        catch (Exception ex)
        {
            // Any import error is shown in the status and not rethrown.
            StatusMessage = $"Import failed: {ex.Message}";
        }
    }

    [RelayCommand]
    private void FetchFromDiscovery()
    {
        // Only discovery rows with Found status and a non-blank BestEmail are taken.
        var emails = _discovery.Results
            .Where(r => r.Status == DiscoveryStatus.Found && !string.IsNullOrWhiteSpace(r.BestEmail))
            .Select(r => r.BestEmail)
            .ToList();

        if (emails.Count == 0)
        {
            StatusMessage = "No 'Found' emails in Email Discovery yet.";
            return;
        }

        var before = EmailListParser.ParseLines(EmailInputText).Count;
        EmailInputText = EmailListParser.MergeAppend(EmailInputText, emails);
        var added = EmailListParser.ParseLines(EmailInputText).Count - before;
        StatusMessage = $"Fetched {emails.Count} email(s) from Email Discovery ({added} new, {emails.Count - added} duplicate).";
    }

    /// <summary>
    /// Each change re-queries CanExecute for Start, Stop and Clear, so Start and Clear are disabled
    /// and Stop is enabled only during a run.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartVerifyCommand), nameof(StopVerifyCommand), nameof(ClearResultsCommand))]
    private bool _isVerifying;

    /// <summary>
    /// Used as the semaphore count; values below 1 are treated as 1.
    /// </summary>
    [ObservableProperty] private int _maxConcurrency = 5;

    private bool CanStartVerify() => !IsVerifying;

    [RelayCommand(CanExecute = nameof(CanStartVerify))]
    private async Task StartVerifyAsync()
    {
        var emails = EmailListParser.ParseLines(EmailInputText);
        if (emails.Count == 0)
        {
            StatusMessage = "Paste, import, or fetch at least one email to verify.";
            return;
        }

        // Credits are checked once before the run and then again by each row before it starts.
        if (_credits != null && !_credits.HasCredits)
        {
            StatusMessage = $"Insufficient credits — {_credits.CreditsBalance:0.#} remaining. Upgrade to Pro for 6000 credits/month.";
            return;
        }

        // Each run replaces all earlier results and resets the counts below.
        Results.Clear();
        foreach (var email in emails)
            Results.Add(new VerifiedEmailResult { Email = email, Status = VerificationStatus.Pending });

        // Resets the filter so the fresh Pending rows are visible. They were filtered on add under
        // the old filter, so the view is refreshed too.
        ActiveFilter = VerificationFilter.All;
        ResultsView.Refresh();
        TotalEmails = emails.Count;
        VerifiedCount = 0;
        ValidCount = 0;
        RiskyCount = 0;
        InvalidCount = 0;
        CurrentPage = 1;
        RefreshPagedResults();

        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        IsVerifying = true;
        StatusMessage = $"Verifying {emails.Count} email(s)...";
        // The run id is null without a credit service; it is passed to each ConsumeAsync call and
        // to EndRunAsync.
        var runId = _credits != null ? await _credits.StartRunAsync("verifier") : (int?)null;
        var semaphore = new SemaphoreSlim(Math.Max(1, MaxConcurrency));
        string? unexpectedError = null;

        try
        {
            // One task is started per row at once, but the semaphore lets only MaxConcurrency of
            // them past WaitAsync. ConfigureAwait(false) leaves the continuations off the UI
            // thread, so every row and count change goes through Dispatcher.Invoke.
            var tasks = Results.Select(async row =>
            {
                try
                {
                    // A cancel while a task is still waiting returns before the try whose finally
                    // releases, so a slot that was never taken is never released.
                    await semaphore.WaitAsync(token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                try
                {
                    // Once credits run out, the remaining rows return here and stay Pending; the
                    // finally still releases their slot.
                    if (_credits != null && !_credits.HasCredits) return;
                    try
                    {
                        Application.Current.Dispatcher.Invoke(() => row.Status = VerificationStatus.Verifying);
                    }
                    catch (OperationCanceledException) { return; }

                    VerificationOutcome outcome;
                    try
                    {
                        outcome = await EmailVerificationService.VerifyAsync(row.Email, token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        // A stopped check leaves the row Pending, as rows never started are.
                        try
                        {
                            Application.Current.Dispatcher.Invoke(() => row.Status = VerificationStatus.Pending);
                        }
                        catch (OperationCanceledException) { }
                        return;
                    }
                    catch (Exception ex)
                    {
                        // Any failure other than cancellation becomes an Invalid outcome with the
                        // exception message as its note, so it is counted under Invalid.
                        outcome = new VerificationOutcome(VerificationStatus.Invalid, false, false, false, 0, ex.Message);
                    }

                    try
                    {
                        Application.Current.Dispatcher.Invoke(() => ApplyOutcome(row, outcome, runId));
                    }
                    catch (OperationCanceledException) { }
                }
                catch (Exception ex)
                {
                    try
                    {
                        // Any other failure in the row is also recorded as Invalid. The empty
                        // catch keeps this handler from throwing, so the finally still releases
                        // the slot.
                        Application.Current.Dispatcher.Invoke(() => ApplyOutcome(row, new VerificationOutcome(VerificationStatus.Invalid, false, false, false, 0, ex.Message), runId));
                    }
                    catch { }
                }
                finally
                {
                    semaphore.Release();
                }
            }).ToList();

            try
            {
                // Any exception that escapes a task is caught here and shown in the status instead
                // of being thrown.
                await Task.WhenAll(tasks);
            }
            catch (Exception ex)
            {
                unexpectedError = ex.Message;
            }

            // Cancellation is read only after every task has finished. The status then tells an
            // unexpected error apart from a stop and from a normal finish.
            var wasCancelled = token.IsCancellationRequested;
            IsVerifying = false;
            StatusMessage = unexpectedError != null
                ? $"Verification stopped early after an unexpected error: {unexpectedError}"
                : wasCancelled
                    ? $"Stopped. {ValidCount} valid, {RiskyCount} risky, {InvalidCount} invalid of {TotalEmails} email(s)."
                    : $"Done. {ValidCount} valid, {RiskyCount} risky, {InvalidCount} invalid of {TotalEmails} email(s).";
            // Reported on every finish, stopped runs included; the state is Error only when an
            // unexpected error occurred.
            _activityLog?.Report($"Email verification completed — {ValidCount} valid, {RiskyCount} risky, {InvalidCount} invalid of {TotalEmails}", unexpectedError != null ? ActivityState.Error : ActivityState.Success);
            if (_credits != null)
                await _credits.EndRunAsync(runId, new { totalEmails = TotalEmails, valid = ValidCount, risky = RiskyCount, invalid = InvalidCount });
        }
        finally
        {
            // Disposed only after WhenAll has settled, when no task can still wait on or release
            // the semaphore.
            semaphore.Dispose();
        }
    }

    /// <summary>
    /// Always runs on the UI thread through the dispatcher. It copies the outcome into the row,
    /// stamps the local time, and bumps the counts.
    /// </summary>
    private void ApplyOutcome(VerifiedEmailResult row, VerificationOutcome outcome, int? runId)
    {
        row.Status = outcome.Status;
        row.HasMxRecord = outcome.HasMxRecord;
        row.SmtpAccepted = outcome.SmtpAccepted;
        row.IsRole = outcome.IsRole;
        row.RiskScore = outcome.RiskScore;
        row.Note = outcome.Note;
        row.DateVerified = DateTime.Now;

        switch (outcome.Status)
        {
            case VerificationStatus.Valid:
                ValidCount++;
                // Only Valid outcomes call ConsumeAsync, tagged with the run id.
                _credits?.ConsumeAsync("verified_email", runId);
                break;
            case VerificationStatus.Risky: RiskyCount++; break;
            case VerificationStatus.Invalid: InvalidCount++; break;
        }

        // Counts every applied outcome, including any status outside the three cases above.
        VerifiedCount++;

        // A status change can move a row into or out of a narrowed filter. Under All every row
        // already passes, so the view refresh is skipped there.
        if (ActiveFilter != VerificationFilter.All) ResultsView.Refresh();
        RefreshPagedResults();
    }

    private bool CanStopVerify() => IsVerifying;

    [RelayCommand(CanExecute = nameof(CanStopVerify))]
    private void StopVerify()
    {
        // Cancel only signals the token; StartVerifyAsync sets the final status once all tasks
        // have ended.
        _cts?.Cancel();
        StatusMessage = "Stopping...";
    }

    [RelayCommand]
    private void CopyAll()
    {
        // Copies every row that passes the current filter, across all pages, not just the page
        // shown.
        var rows = ResultsView.Cast<VerifiedEmailResult>().ToList();
        if (rows.Count == 0)
        {
            StatusMessage = "Nothing to copy yet.";
            return;
        }

        try
        {
            ClipboardHelper.SetText(VerificationCsvService.BuildTabSeparated(rows));
            StatusMessage = $"Copied {rows.Count} row(s) to clipboard.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Copy failed: {ex.Message}";
        }
    }

    [RelayCommand]
    private void Export()
    {
        // Like CopyAll, this exports every filtered row on all pages.
        var rows = ResultsView.Cast<VerifiedEmailResult>().ToList();
        if (rows.Count == 0)
        {
            StatusMessage = "Nothing to export yet.";
            return;
        }

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "CSV file (*.csv)|*.csv",
            FileName = $"WelriTec_EmailVerification_{DateTime.Now:yyyyMMdd_HHmm}.csv"
        };

        if (dialog.ShowDialog() != true) return;

        try
        {
            VerificationCsvService.ExportCsv(dialog.FileName, rows);
            StatusMessage = $"Exported {rows.Count} row(s) to {dialog.FileName}";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Export failed: {ex.Message}";
        }
    }

    [RelayCommand]
    private void RemoveResult(VerifiedEmailResult? row)
    {
        // The counts change only when the row was really in Results. TotalEmails and VerifiedCount
        // stay as they were, Pending or Verifying rows change no count, and Math.Max keeps each
        // count at zero or above.
        if (row == null || !Results.Remove(row)) return;

        switch (row.Status)
        {
            case VerificationStatus.Valid: ValidCount = Math.Max(0, ValidCount - 1); break;
            case VerificationStatus.Risky: RiskyCount = Math.Max(0, RiskyCount - 1); break;
            case VerificationStatus.Invalid: InvalidCount = Math.Max(0, InvalidCount - 1); break;
        }

        // The default view follows changes to Results, so repaginating here is enough for a
        // removed row to disappear.
        RefreshPagedResults();
    }

    private bool CanClearResults() => !IsVerifying;

    [RelayCommand(CanExecute = nameof(CanClearResults))]
    private void ClearResults()
    {
        Results.Clear();
        // The list is already empty, so unlike StartVerifyAsync no view refresh is needed after
        // resetting the filter.
        ActiveFilter = VerificationFilter.All;
        TotalEmails = 0;
        VerifiedCount = 0;
        ValidCount = 0;
        RiskyCount = 0;
        InvalidCount = 0;
        CurrentPage = 1;
        RefreshPagedResults();
        StatusMessage = "Cleared.";
    }

    /// <summary>
    /// Set when a run starts and not lowered when rows are removed.
    /// </summary>
    [ObservableProperty] private int _totalEmails;
    [ObservableProperty] private int _verifiedCount;
    [ObservableProperty] private int _validCount;
    [ObservableProperty] private int _riskyCount;
    [ObservableProperty] private int _invalidCount;
    [ObservableProperty] private string _statusMessage = "Ready. Paste, import, or fetch emails from Module 1, then click Start Verify.";
}
