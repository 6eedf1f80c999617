// SYDAVIO — MODULE 2: Outreach (the core product).
// Sends the email pitch. Pulls the confirmed Found list from Discovery
// (VM1) — or candidates can be entered manually in this tab's own editable
// table (paste / +Add row / Import from file). Sends personalized emails
// per-row using placeholders the user defines with Add Column (e.g.
// {{City}} filled per row, or one fixed value). Logs each thread to its
// own folder.
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Win32;
using JALLETO.App.Messages;
using JALLETO.App.Models;
using JALLETO.App.Services;

namespace JALLETO.App.ViewModels;

public partial class OutreachSendViewModel : ObservableObject
{
    private readonly DiscoveryViewModel _discovery;
    private readonly AppSettings _appSettings;
    private readonly SettingsService _settingsService;
    private readonly ObservableCollection<DealThread> _allThreads;
    private readonly ActivityLogService? _activityLog;
    private CancellationTokenSource? _cts;

    public ObservableCollection<OutreachCandidate> Candidates { get; } = new();

    /// <summary>User-added column names (e.g. "City", "Country", or a fixed
    /// "Touchpoint") — each becomes a {{name}} placeholder usable in the
    /// templates below. Drives the table's editable columns dynamically.</summary>
    public ObservableCollection<string> CustomColumnNames { get; } = new();

    [ObservableProperty]
    private string _newColumnName = string.Empty;

    [ObservableProperty]
    private string _subjectTemplate;

    [ObservableProperty]
    private string _bodyTemplate;

    [ObservableProperty]
    private int _dailyLimit;

    [ObservableProperty]
    private int _sentToday;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendCommand))]
    private bool _isSending;

    [ObservableProperty]
    private string _statusMessage =
        "Load Module 1's Found results, add rows manually, or import a file — pick an account, then Send.";

    /// <summary>Outreach sends through whatever account is configured in
    /// Settings → Sending Accounts. This picker lets the user choose which
    /// one when more than one is present; by default the first connected
    /// account is selected.</summary>
    public ObservableCollection<EmailAccount> Accounts { get; } = new();

    [ObservableProperty]
    private EmailAccount? _selectedAccount;

    // Raised when AddCandidate creates a new row so the view can park the
    // cell editor on its Domain cell — see OutreachNegotiationView.xaml.cs.
    public event System.Action<OutreachCandidate>? CandidateAddedForEdit;

    public OutreachSendViewModel(
        DiscoveryViewModel discovery,
        AppSettings appSettings,
        SettingsService settingsService,
        ObservableCollection<DealThread> allThreads,
        ActivityLogService? activityLog = null)
    {
        _discovery = discovery;
        _appSettings = appSettings;
        _settingsService = settingsService;
        _allThreads = allThreads;
        _activityLog = activityLog;
        _subjectTemplate = appSettings.Outreach.SubjectTemplate;
        _bodyTemplate = appSettings.Outreach.BodyTemplate;
        _dailyLimit = appSettings.Outreach.DailyLimit;
        RecomputeSentToday();
        RefreshAccounts();

        // When an account is added/removed elsewhere, refresh the picker so
        // it shows up in Send without an app restart.
        CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Register<AccountsChangedMessage>(
            this, (_, _) => RefreshAccounts());
    }

    public void RefreshAccounts()
    {
        var previouslySelected = SelectedAccount?.EmailAddress;
        Accounts.Clear();
        foreach (var account in _appSettings.EmailAccounts)
        {
            Accounts.Add(account);
        }
        // An existing selection is kept after a refresh while its account is still listed. The
        // first connected account is chosen otherwise; with none connected it stays null and Send
        // refuses.
        SelectedAccount = Accounts.FirstOrDefault(a => a.EmailAddress == previouslySelected)
            ?? Accounts.FirstOrDefault(a => a.IsConnected);
    }

    private void RecomputeSentToday()
    {
        // Counts every thread in the shared collection created on today's local date, whatever
        // sent it, so the daily limit covers all of them.
        SentToday = _allThreads.Count(t => t.CreatedDate.Date == System.DateTime.Today);
    }

    [RelayCommand]
    private void LoadFoundResults()
    {
        // This replaces every row, including ones entered by hand or imported.
        Candidates.Clear();
        foreach (var result in _discovery.Results.Where(
            r => r.Status == DiscoveryStatus.Found && !string.IsNullOrWhiteSpace(r.BestEmail)))
        {
            Candidates.Add(NewCandidateWithColumns(result.Domain, result.BestEmail));
        }

        StatusMessage = Candidates.Count == 0
            ? "No Found results in Module 1 yet — run a scan there first."
            : $"Loaded {Candidates.Count} candidate(s) from Module 1.";
    }

    [RelayCommand]
    private void SelectAll()
    {
        foreach (var candidate in Candidates)
        {
            candidate.IsSelected = true;
        }
    }

    [RelayCommand]
    private void SelectNone()
    {
        foreach (var candidate in Candidates)
        {
            candidate.IsSelected = false;
        }
    }

    [RelayCommand]
    private void AddCandidate()
    {
        var candidate = NewCandidateWithColumns(string.Empty, string.Empty);
        Candidates.Add(candidate);
        StatusMessage = "New row added — fill in the details.";
        CandidateAddedForEdit?.Invoke(candidate);
    }

    [RelayCommand]
    private void RemoveCandidate(OutreachCandidate? candidate)
    {
        if (candidate is null)
        {
            return;
        }
        Candidates.Remove(candidate);
    }

    /// <summary>Inserts a copy of the row (same values for every column) right
    /// after the original — handy for sending the same candidate to several
    /// recipients without re-entering everything.</summary>
    [RelayCommand]
    private void DuplicateCandidate(OutreachCandidate? candidate)
    {
        if (candidate is null)
        {
            return;
        }
        var copy = NewCandidateWithColumns(candidate.Domain, candidate.Email);
        foreach (var name in CustomColumnNames)
        {
            copy.SetField(name, candidate.GetField(name));
        }
        var index = Candidates.IndexOf(candidate);
        // A row that is no longer in the list gets its copy appended at the end.
        Candidates.Insert(index >= 0 ? index + 1 : Candidates.Count, copy);
    }

    /// <summary>
    /// Called on every cell edit. If the user typed past the last row (i.e.
    /// directly below it), this appends fresh empty rows up to exactly that
    /// index — the cell editor then commits into the real bound list, so the
    /// row persists with no index shift.
    /// </summary>
    public OutreachCandidate GetOrCreateCandidateAt(int rowIndex)
    {
        // Pads with empty rows until rowIndex exists. With 3 rows and rowIndex 4, two rows are
        // added.
        while (Candidates.Count <= rowIndex)
        {
            Candidates.Add(NewCandidateWithColumns(string.Empty, string.Empty));
        }
        return Candidates[rowIndex];
    }

    // ── Custom columns (placeholders) ─────────────────────────────────

    /// <summary>Built-in field names are reserved and can't be added as
    /// custom columns; Domain and Email already have their own fixed
    /// columns in the table.</summary>
    private static readonly string[] BuiltInFieldNames = ["Domain", "Email"];

    [RelayCommand]
    private void AddColumn()
    {
        var name = NewColumnName.Trim();
        if (string.IsNullOrEmpty(name))
        {
            return;
        }
        // Case-insensitive, so "email" or "DOMAIN" are rejected too.
        if (BuiltInFieldNames.Any(b => b.Equals(name, System.StringComparison.OrdinalIgnoreCase)))
        {
            StatusMessage = $"\"{name}\" is already a built-in column.";
            return;
        }
        if (CustomColumnNames.Any(c => c.Equals(name, System.StringComparison.OrdinalIgnoreCase)))
        {
            StatusMessage = $"Column \"{name}\" already exists.";
            return;
        }

        CustomColumnNames.Add(name);
        // Existing rows get an empty value so that every row holds a field for every column.
        foreach (var candidate in Candidates)
        {
            candidate.SetField(name, string.Empty);
        }
        NewColumnName = string.Empty;
        // Each doubled brace gives one literal brace, so a column City produces the text {{City}}.
        StatusMessage = $"Added column \"{name}\". Use {{{{{name}}}}} in your template to personalize.";
    }

    [RelayCommand]
    private void RemoveColumn(string? name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return;
        }
        CustomColumnNames.Remove(name);
        foreach (var candidate in Candidates)
        {
            candidate.RemoveField(name);
        }
    }

    // ── Import from file (CSV / Excel) ────────────────────────────────

    /// <summary>Header aliases recognized as the domain and email columns.
    /// Anything else becomes a custom column (so a spreadsheet with extra
    /// city/country/etc columns imports cleanly, no renaming first).</summary>
    private static readonly string[] DomainHeaderAliases = ["domain", "website", "url", "site"];
    private static readonly string[] EmailHeaderAliases = ["email", "e-mail", "contact email", "email address"];

    [RelayCommand]
    private void ImportCandidates()
    {
        var dialog = new OpenFileDialog
        {
            Filter = CandidateImportService.OpenFileFilter,
            Title = "Import Candidates"
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        (List<string> Headers, List<Dictionary<string, string>> Rows) parsed;
        try
        {
            parsed = CandidateImportService.ImportTable(dialog.FileName);
        }
        catch (System.Exception ex)
        {
            StatusMessage = $"Import failed: {ex.Message}";
            _activityLog?.Report($"Candidate import failed: {ex.Message}", ActivityState.Error);
            return;
        }

        // An empty file changes nothing, not even the columns.
        if (parsed.Rows.Count == 0)
        {
            StatusMessage = "No rows found in that file.";
            return;
        }

        // Resolve which headers map to the built-in Domain / Email columns
        // (falling back to the first two columns if there's no clear match),
        // then treat every other header as a custom column.
        var domainHeader = parsed.Headers.FirstOrDefault(h => DomainHeaderAliases.Contains(h.Trim().ToLowerInvariant()))
                           ?? parsed.Headers.ElementAtOrDefault(0);
        var emailHeader = parsed.Headers.FirstOrDefault(h => EmailHeaderAliases.Contains(h.Trim().ToLowerInvariant()))
                          ?? parsed.Headers.ElementAtOrDefault(1);
        // Every header not used for Domain or Email becomes a custom column, compared by exact
        // text.
        var customHeaders = parsed.Headers.Where(h => h != domainHeader && h != emailHeader).ToList();

        foreach (var header in customHeaders)
        {
            // The case-insensitive check keeps a header that matches an existing column from
            // adding a second one.
            if (!CustomColumnNames.Any(c => c.Equals(header, System.StringComparison.OrdinalIgnoreCase)))
            {
                CustomColumnNames.Add(header);
            }
        }

        var imported = 0;
        foreach (var record in parsed.Rows)
        {
            var candidate = NewCandidateWithColumns(
                domainHeader is not null && record.TryGetValue(domainHeader, out var d) ? d : string.Empty,
                emailHeader is not null && record.TryGetValue(emailHeader, out var e) ? e : string.Empty);

            foreach (var header in customHeaders)
            {
                candidate.SetField(header, record.TryGetValue(header, out var v) ? v : string.Empty);
            }

            Candidates.Add(candidate);
            imported++;
        }

        StatusMessage = $"Imported {imported} candidate(s) from {System.IO.Path.GetFileName(dialog.FileName)}.";
        _activityLog?.Report(StatusMessage, ActivityState.Success);
    }

    /// <summary>
    /// New rows start with every current custom column set to empty, so each placeholder has a
    /// value to fill.
    /// </summary>
    private OutreachCandidate NewCandidateWithColumns(string domain, string email)
    {
        var candidate = new OutreachCandidate { Domain = domain, Email = email };
        foreach (var name in CustomColumnNames)
        {
            candidate.SetField(name, string.Empty);
        }
        return candidate;
    }

    private bool CanSend() => !IsSending;

    [RelayCommand(CanExecute = nameof(CanSend))]
    private async Task SendAsync()
    {
        // Taken once, so an account refresh during the run does not change or clear the sender.
        var account = SelectedAccount;
        if (account is null)
        {
            StatusMessage = "Connect and select a sending account first (see Sending Accounts).";
            return;
        }

        // Taken as a snapshot list so rows added or removed while a send is awaited don't disturb
        // this loop.
        var selected = Candidates.Where(c => c.IsSelected).ToList();
        if (selected.Count == 0)
        {
            StatusMessage = "Select at least one row to send.";
            return;
        }

        // Recounted just before sending because the value from construction goes stale if the app
        // stays open past midnight or threads were added since.
        RecomputeSentToday();
        // Clamped at zero because SentToday can exceed a lowered DailyLimit. Example: limit 50
        // with 48 threads today gives 2; limit 40 with 48 gives 0, and sending stops here.
        var remainingToday = System.Math.Max(0, DailyLimit - SentToday);
        if (remainingToday == 0)
        {
            StatusMessage = $"Daily limit of {DailyLimit} already reached today.";
            return;
        }

        // Templates and limit are saved before any email goes out, so they persist even if the run
        // is stopped or fails.
        _appSettings.Outreach.SubjectTemplate = SubjectTemplate;
        _appSettings.Outreach.BodyTemplate = BodyTemplate;
        _appSettings.Outreach.DailyLimit = DailyLimit;
        _settingsService.Save(_appSettings);

        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        // Setting this also disables SendCommand through NotifyCanExecuteChangedFor, so a second
        // run can't start while one is in progress.
        IsSending = true;
        _activityLog?.Report($"Sending outreach to {selected.Count} candidate(s)...", ActivityState.Running);

        var smtp = new SmtpMailService();
        var historyLogger = new EmailHistoryLogger();
        var sendService = new OutreachSendService(smtp, historyLogger);

        var sent = 0;
        var failed = 0;
        var skippedLimit = 0;

        foreach (var candidate in selected)
        {
            // Cancellation is checked between rows here and during a send by the catch below. Rows
            // after the break keep their earlier status and are not counted as skipped.
            if (token.IsCancellationRequested)
            {
                break;
            }
            // Only successful sends use up the quota, so failed rows don't count. With 2 remaining
            // and 5 selected rows that all succeed, 2 are sent and the other 3 are marked skipped
            // rather than left untouched.
            if (sent >= remainingToday)
            {
                candidate.SendStatus = "Skipped (daily limit)";
                skippedLimit++;
                continue;
            }

            candidate.SendStatus = "Sending...";
            // The position counts only attempted rows, so rows skipped for the limit don't advance
            // it.
            StatusMessage = $"Sending {sent + failed + 1} of {selected.Count}...";

            DealThread? thread;
            string error;
            try
            {
                (thread, error) = await sendService.SendOneAsync(
                    account,
                    candidate,
                    SubjectTemplate,
                    BodyTemplate,
                    _appSettings.EmailHistoryFolderPath,
                    token);
            }
            catch (OperationCanceledException)
            {
                // Stop pressed mid-send: the row is neither sent nor failed, and the run ends.
                candidate.SendStatus = "Stopped";
                break;
            }

            if (thread is not null)
            {
                candidate.SendStatus = "Sent";
                _allThreads.Add(thread);
                sent++;
            }
            else
            {
                candidate.SendStatus = "Failed: " + error;
                failed++;
            }
        }

        // Threads added during the run are included in the displayed count from now on.
        RecomputeSentToday();
        IsSending = false;
        StatusMessage = token.IsCancellationRequested
            ? $"Stopped. {sent} sent, {failed} failed."
            : $"Done. {sent} sent, {failed} failed, {skippedLimit} skipped (daily limit).";
        // Reported as an error only when nothing was sent and at least one row failed; a partial
        // success is reported as success.
        _activityLog?.Report(StatusMessage, failed > 0 && sent == 0 ? ActivityState.Error : ActivityState.Success);
    }

    [RelayCommand]
    private void StopSend()
    {
        _cts?.Cancel();
    }
}
