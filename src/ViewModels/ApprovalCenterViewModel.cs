/*
 * Turns new inbox replies into a queue of reply drafts and sends the ones the user approves. Check
 * Inbox builds one IMAP search from recent publisher senders and the subject template, then runs
 * it for each connected account. Each fetched email is matched to a tracked thread, or a new
 * thread is made from its subject; unseen messages are appended and one ApprovalDraft per thread
 * is created or refreshed. Generate commands fill drafts through a NegotiationEngine, one at a
 * time when done in bulk. Approve sends over SMTP, threaded to the incoming message, and reject
 * moves the thread to manual review. The shared thread list and the draft list are saved through
 * their stores after each change.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MailKit.Search;
using JALLETO.App.Models;
using JALLETO.App.Services;

namespace JALLETO.App.ViewModels;

/// <summary>
/// Backs the Approval Inbox: scans the inbox for new replies to outreach threads, lets the
/// user check one (or all) out and ask for an AI draft, edit it, then approve & send or reject.
/// </summary>
public partial class ApprovalCenterViewModel : ObservableObject
{
    private readonly AppSettings _appSettings;
    /// <summary>
    /// The app-wide thread list. Check Inbox appends recovered threads to it, and every draft
    /// refers back to it by ThreadId.
    /// </summary>
    private readonly ObservableCollection<DealThread> _allThreads;
    /// <summary>
    /// Persists the approval queue, so the Drafts list survives a restart. It is saved after every
    /// add, remove or generation.
    /// </summary>
    private readonly ApprovalDraftStore _draftStore = new();
    private readonly DealThreadStore _store;
    private readonly ImapInboxService _imap = new();
    private readonly SmtpMailService _smtp = new();
    /// <summary>
    /// Called at each use to get an engine, both for drafting and for applying a sent draft's
    /// result to its thread.
    /// </summary>
    private readonly Func<NegotiationEngine> _negotiationEngineFactory;
    private readonly EmailHistoryLogger _historyLogger = new();
    private readonly ActivityLogService? _activityLog;

    /// <summary>
    /// Caps how many sender addresses get baked into one IMAP server-side query, to keep the
    /// query string a manageable size for servers with a small per-command length limit.
    /// </summary>
    private const int MaxFromTermsInQuery = 25;

    public ApprovalCenterViewModel(
        AppSettings appSettings,
        ObservableCollection<DealThread> allThreads,
        Func<NegotiationEngine> negotiationEngineFactory,
        DealThreadStore store,
        ActivityLogService? activityLog = null)
    {
        _appSettings = appSettings;
        _allThreads = allThreads;
        _negotiationEngineFactory = negotiationEngineFactory;
        _store = store;
        _activityLog = activityLog;
        // This value must be one of the strings that GetTimeRangeCutoff recognizes, or the search
        // gets no cutoff.
        SelectedTimeRange = appSettings.Outreach.DefaultCheckInboxTimeRange;

        // The default view sorts newest reply first. GenerateFirstN relies on this order to pick
        // its targets.
        DraftsView = CollectionViewSource.GetDefaultView(Drafts);
        DraftsView.SortDescriptions.Add(new SortDescription(nameof(ApprovalDraft.LatestMessageDate),
            ListSortDirection.Descending));

        // Restore the approval queue from the last session.
        foreach (var draft in _draftStore.Load())
        {
            // A draft whose thread no longer exists is still restored, but its ThreadMessages list
            // is not rebuilt.
            var thread = _allThreads.FirstOrDefault(t => t.Id == draft.ThreadId);
            if (thread is not null) PopulateThreadMessages(draft, thread);
            Drafts.Add(draft);
        }
    }

    public ObservableCollection<ApprovalDraft> Drafts { get; } = new();
    public ICollectionView DraftsView { get; }

    /// <summary>
    /// Flipping this re-evaluates CanCheckInbox, so the button is disabled while a check runs and
    /// enabled again afterwards.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CheckInboxCommand))]
    private bool _isChecking;

    [ObservableProperty]
    private string _statusMessage = "Click \"Check Inbox\" to fetch new replies.";

    /// <summary>
    /// These labels are matched literally in GetTimeRangeCutoff. "All time" falls through to its
    /// default case.
    /// </summary>
    public string[] TimeRangeOptions { get; } = { "Last 24 hours", "Last 7 days", "Last 30 days", "All time" };

    [ObservableProperty]
    private string _selectedTimeRange = "Last 24 hours";

    [ObservableProperty]
    private bool _isBulkGenerating;

    /// <summary>
    /// Negative values are clamped to 0 in GenerateFirstNAsync, so they generate nothing.
    /// </summary>
    [ObservableProperty]
    private int _generateFirstCount = 10;

    private static void PopulateThreadMessages(ApprovalDraft draft, DealThread thread)
    {
        // Rebuilds the list from scratch, so calling this again after new messages arrive never
        // duplicates entries.
        draft.ThreadMessages.Clear();
        var ordered = thread.Messages.OrderBy(m => m.Date).ToList();
        for (int i = 0; i < ordered.Count; i++)
        {
            var msg = ordered[i];
            // The sender is inferred from direction alone: outbound messages show our account,
            // inbound ones show the publisher.
            var from = msg.Direction == MessageDirection.Outbound ? thread.AccountEmail : thread.PublisherEmail;
            // Only the newest message by date gets IsLast set.
            draft.ThreadMessages.Add(new ThreadMessageDisplayItem(msg, from, IsLast: i == ordered.Count - 1));
        }
    }

    private bool CanCheckInbox() => !IsChecking;

    [RelayCommand(CanExecute = nameof(CanCheckInbox))]
    private async Task CheckInboxAsync()
    {
        var accounts = _appSettings.EmailAccounts.Where(a => a.IsConnected).ToList();
        if (accounts.Count == 0)
        {
            StatusMessage = "No connected Gmail account — connect one from the sidebar first.";
            return;
        }

        IsChecking = true;
        StatusMessage = "Checking inbox...";
        _activityLog?.Report("Checking inbox...", ActivityState.Running);
        try
        {
            // Per-account failures are collected here instead of aborting, so the other accounts
            // are still checked.
            var errors = new List<string>();
            int totalNew = 0, draftsTouched = 0, recovered = 0, totalUnread = 0, totalRelevant = 0;

            // Server-side search: built once and run per account, shared by every matching
            // outreach thread (instead of re-fetching a shared batch per thread).
            var searchQuery = BuildRelevanceQuery();
            var cutoff = GetTimeRangeCutoff();

            foreach (var account in accounts)
            {
                InboxCheckResult result;
                try
                {
                    result = await _imap.FetchUnreadAsync(account, searchQuery, cutoff);
                }
                catch (Exception ex)
                {
                    // The exception type name is kept with the message, because one account's
                    // error becomes part of the final status text.
                    errors.Add($"{account.EmailAddress}: {ex.GetType().Name} — {ex.Message}");
                    _activityLog?.Report($"Inbox check failed: {ex.Message}", ActivityState.Error);
                    continue;
                }

                totalUnread += result.TotalUnreadCount;
                totalRelevant += result.RelevantCount;

                foreach (var email in result.Emails)
                {
                    // If several fetched emails match one thread, each overwrites the draft fields
                    // below. The draft ends up holding whichever email comes last in
                    // result.Emails.
                    var thread = MatchThread(email);
                    if (thread is null)
                    {
                        thread = TryAdoptUntrackedReply(email, account);
                        if (thread is null) continue;
                        // Adopted threads join the shared list right away, so later emails in the
                        // same batch can match them through MatchThread.
                        _allThreads.Add(thread);
                        recovered++;
                    }

                    // Deduplicates by Message-ID, so rerunning a check over an overlapping time
                    // range adds each reply only once.
                    var alreadyThere = thread.Messages.Any(m => m.MessageId == email.MessageId);
                    if (!alreadyThere)
                    {
                        totalNew++;
                        thread.Messages.Add(new ThreadMessage
                        {
                            Direction = MessageDirection.Inbound,
                            Subject = email.Subject,
                            Body = email.TextBody,
                            Date = email.Date.LocalDateTime,
                            MessageId = email.MessageId,
                            InReplyTo = email.InReplyTo
                        });
                        // Status and activity are changed only for a genuinely new message. A
                        // re-fetched one leaves the thread as it was.
                        thread.Status = ThreadStatus.Replied;
                        thread.LastActivityDate = DateTime.Now;
                    }

                    var draft = Drafts.FirstOrDefault(d => d.ThreadId == thread.Id);
                    if (draft is null)
                    {
                        // At most one draft exists per thread. A thread that already has a draft
                        // reuses it instead of adding a second.
                        draft = new ApprovalDraft
                        {
                            ThreadId = thread.Id,
                            Domain = thread.Domain,
                            PublisherEmail = thread.PublisherEmail,
                        };
                        Drafts.Add(draft);
                    }
                    draft.OriginalReplyBody = email.TextBody;
                    draft.OriginalReplySubject = email.Subject;
                    draft.IncomingMessageId = email.MessageId;
                    draft.LatestMessageDate = email.Date.LocalDateTime;
                    draft.IsNewReply = !alreadyThere;
                    // A draft written for an earlier message no longer answers this one.
                    if (!alreadyThere) draft.HasDraft = false;
                    PopulateThreadMessages(draft, thread);
                    // This counts every matched email, new or already known, so the draft store is
                    // saved even when nothing new arrived.
                    draftsTouched++;
                }
            }

            // Threads are written only when a message was actually added. Recovered threads with
            // no new message are not saved here.
            if (totalNew > 0) _store.Save(_allThreads);
            if (draftsTouched > 0) _draftStore.Save(Drafts);

            var recoveredNote = recovered > 0 ? $" ({recovered} newly recovered)" : string.Empty;
            // This counts across the whole queue, including drafts restored from earlier sessions,
            // not just those touched in this check.
            var noDraftCount = Drafts.Count(d => !d.HasDraft);
            var summary = $"{totalUnread} unread in Primary, {totalRelevant} matched your outreach{recoveredNote} — " +
                          $"{totalNew} new repl{(totalNew == 1 ? "y" : "ies")} this check, {Drafts.Count} thread(s) in Approval Inbox " +
                          $"({noDraftCount} awaiting AI draft).";
            if (errors.Count > 0)
            {
                // Still show what *did* work this cycle, not "None" across the board.
                StatusMessage = summary + "  ⚠ " + string.Join("; ", errors);
                _activityLog?.Report(StatusMessage, ActivityState.Error);
            }
            else
            {
                StatusMessage = summary;
                _activityLog?.Report(StatusMessage, ActivityState.Success);
            }
        }
        catch (Exception ex)
        {
            // Catches failures outside the per-account fetch, such as matching or saving. Any
            // partial changes to threads and drafts stay in memory.
            StatusMessage = $"Check Inbox failed: {ex.Message}";
            _activityLog?.Report(StatusMessage, ActivityState.Error);
        }
        finally { IsChecking = false; }
    }

    [RelayCommand]
    private async Task ApproveAndSendAsync(ApprovalDraft draft)
    {
        // Both checks are needed: a draft flagged HasDraft may still have been cleared to blank
        // text by the user.
        if (!draft.HasDraft || string.IsNullOrWhiteSpace(draft.SuggestedResponse))
        {
            StatusMessage = "Generate a reply first — there's nothing to send yet.";
            return;
        }

        var thread = _allThreads.FirstOrDefault(t => t.Id == draft.ThreadId);
        // The sending account must match the thread's AccountEmail exactly (ordinal), because the
        // reply has to go out from the mailbox that started the thread.
        var account = _appSettings.EmailAccounts.FirstOrDefault(a => thread is not null && a.EmailAddress == thread.AccountEmail);
        if (thread is null || account is null)
        {
            StatusMessage = "Couldn't find the account/thread for this draft.";
            return;
        }

        // Avoids stacking prefixes. For example, "RE: Rates" is kept as is, while "Rates" becomes
        // "Re: Rates".
        var subject = draft.OriginalReplySubject.StartsWith("Re:", StringComparison.OrdinalIgnoreCase)
            ? draft.OriginalReplySubject
            : "Re: " + draft.OriginalReplySubject;

        _activityLog?.Report($"Sending reply to {draft.PublisherEmail}...", ActivityState.Running);
        SendResult result;
        try
        {
            // In-Reply-To points at the publisher's message, and References lists every stored
            // Message-ID, so the reply threads in the publisher's mail client.
            result = await _smtp.SendAsync(
                account,
                draft.PublisherEmail,
                subject,
                draft.SuggestedResponse,
                inReplyToMessageId: draft.IncomingMessageId,
                references: thread.Messages.Select(m => m.MessageId));
        }
        catch (Exception ex)
        {
            // A thrown exception is turned into a failed result, so both failure paths share the
            // single error branch below.
            result = new SendResult(false, string.Empty, ex.Message);
        }

        // On failure the draft stays in the queue, so the user can retry.
        if (!result.Success)
        {
            StatusMessage = $"Send failed: {result.Error}";
            _activityLog?.Report(StatusMessage, ActivityState.Error);
            return;
        }

        // The outbound message stores the SMTP-assigned Message-ID, so later replies to it can be
        // matched in MatchThread's first stage.
        thread.Messages.Add(new ThreadMessage
        {
            Direction = MessageDirection.Outbound,
            Subject = subject,
            Body = draft.SuggestedResponse,
            Date = DateTime.Now,
            MessageId = result.MessageId,
            InReplyTo = draft.IncomingMessageId
        });

        // Only a real NegotiationResult is applied. A draft restored without an engine result is
        // sent without changing the thread's negotiation state.
        if (draft.EngineResult is NegotiationResult negotiation)
        {
            _negotiationEngineFactory().ApplyResultToThread(thread, negotiation);
        }

        _historyLogger.LogThreadSnapshot(_appSettings.EmailHistoryFolderPath, thread);
        _store.Save(_allThreads);

        // The draft leaves the queue only after the thread has been saved, so a sent reply is
        // never lost from the thread history.
        Drafts.Remove(draft);
        _draftStore.Save(Drafts);
        StatusMessage = $"Sent reply to {draft.PublisherEmail}.";
        _activityLog?.Report(StatusMessage, ActivityState.Success);
    }

    [RelayCommand]
    private void RejectDraft(ApprovalDraft draft)
    {
        var thread = _allThreads.FirstOrDefault(t => t.Id == draft.ThreadId);
        if (thread is not null)
        {
            // The thread is kept but flagged, so the reply is left for a person to handle.
            thread.Status = ThreadStatus.ManualReview;
            thread.Note = "AI suggestion rejected — needs manual reply.";
            _store.Save(_allThreads);
        }

        // The draft is removed even if its thread is missing, so orphaned drafts can still be
        // cleared.
        Drafts.Remove(draft);
        _draftStore.Save(Drafts);
        StatusMessage = "Draft rejected — thread moved to Manual Review.";
    }

    [RelayCommand]
    private Task GenerateReplyAsync(ApprovalDraft draft) => GenerateForDraftAsync(draft, isRegenerate: false);

    [RelayCommand]
    private Task RegenerateReplyAsync(ApprovalDraft draft) => GenerateForDraftAsync(draft, isRegenerate: true);

    [RelayCommand]
    private Task GenerateAllAsync() => GenerateManyAsync(Drafts.Where(d => !d.HasDraft).ToList(), isRegenerate: false);

    [RelayCommand]
    private Task GenerateFirstNAsync()
    {
        // Uses the sorted view, not Drafts, so "first N" means the N newest replies that still
        // lack a draft.
        var target = DraftsView.Cast<ApprovalDraft>().Where(d => !d.HasDraft).Take(Math.Max(0, GenerateFirstCount)).ToList();
        return GenerateManyAsync(target, isRegenerate: false);
    }

    [RelayCommand]
    private Task GenerateSelectedAsync() => GenerateManyAsync(Drafts.Where(d => d.IsSelected && !d.HasDraft).ToList(), isRegenerate: false);

    [RelayCommand]
    private Task RegenerateAllAsync() => GenerateManyAsync(Drafts.Where(d => d.HasDraft).ToList(), isRegenerate: true);

    private async Task GenerateForDraftAsync(ApprovalDraft draft, bool isRegenerate)
    {
        var thread = _allThreads.FirstOrDefault(t => t.Id == draft.ThreadId);
        if (thread is null)
        {
            StatusMessage = "Couldn't find the thread for this draft.";
            return;
        }

        draft.IsGenerating = true;
        try
        {
            var engine = _negotiationEngineFactory();
            NegotiationResult result;
            try
            {
                // The incoming body is passed separately from the thread, so the engine answers
                // the reply stored on the draft.
                result = await engine.DraftReplyAsync(thread, draft.OriginalReplyBody, isRegenerate: isRegenerate);
            }
            catch (Exception ex)
            {
                // On failure a placeholder reply is stored with WasAiGenerated false. The draft
                // still counts as drafted, and the user is asked to write a reply manually.
                result = new NegotiationResult(
                    ReplyClassification.Other,
                    "(Draft generation failed — please write a reply manually.)",
                    null, null, false);
                _activityLog?.Report($"Draft generation failed: {ex.Message}", ActivityState.Error);
            }

            draft.SuggestedResponse = result.DraftResponse;
            draft.ClassificationLabel = result.Classification.ToString();
            draft.SuggestedOfferAmount = result.SuggestedOffer;
            draft.WasAiGenerated = result.WasAiGenerated;
            draft.EngineResult = result;
            // Set on both the success and the failure path, so a failed draft drops out of the
            // Generate All and Generate First N targets.
            draft.HasDraft = true;
            // Three outcomes: an AI draft, a template used because AI is on but did not produce
            // the draft, or a template because AI is turned off.
            StatusMessage = result.WasAiGenerated
                ? "Draft generated."
                : _appSettings.Ai.IsEnabled
                    ? "Ollama not running — AI features temporarily unavailable, used a template reply instead. Install/start Ollama to re-enable."
                    : "Template reply generated (AI is turned off in Settings > AI Engine).";
        }
        finally
        {
            draft.IsGenerating = false;
        }

        // Saved after the finally block, so the stored draft never has IsGenerating left true.
        _draftStore.Save(Drafts);
    }

    private async Task GenerateManyAsync(List<ApprovalDraft> targets, bool isRegenerate)
    {
        if (targets.Count == 0)
        {
            StatusMessage = isRegenerate ? "No generated drafts to regenerate." : "Nothing to generate — every visible thread already has a draft.";
            return;
        }

        IsBulkGenerating = true;
        var verb = isRegenerate ? "Regenerating" : "Generating";
        var pastVerb = isRegenerate ? "Regenerated" : "Generated";
        int templateFallbacks = 0;
        try
        {
            // Drafts are generated one after another, each awaited before the next starts. Each
            // call overwrites StatusMessage, and the summary below replaces it at the end.
            for (int i = 0; i < targets.Count; i++)
            {
                _activityLog?.Report($"{verb} reply {i + 1}/{targets.Count}...", ActivityState.Running);
                StatusMessage = $"{verb} reply {i + 1} of {targets.Count}...";
                await GenerateForDraftAsync(targets[i], isRegenerate);
                // Only counted when AI is enabled. With AI turned off, a template reply is
                // expected and is not reported as a fallback.
                if (!targets[i].WasAiGenerated && _appSettings.Ai.IsEnabled) templateFallbacks++;
            }
            StatusMessage = templateFallbacks > 0
                ? $"{pastVerb} {targets.Count} repl{(targets.Count == 1 ? "y" : "ies")} — {templateFallbacks} used a template reply because Ollama isn't running. Install/start Ollama to re-enable AI drafts."
                : $"{pastVerb} {targets.Count} repl{(targets.Count == 1 ? "y" : "ies")}.";
            _activityLog?.Report(StatusMessage, ActivityState.Success);
        }
        finally
        {
            // Cleared even if a generation throws, so the bulk controls do not stay locked.
            IsBulkGenerating = false;
        }
    }

    /// <summary>
    /// Matches an inbox message back to a tracked outreach thread: first by In-Reply-To /
    /// References against the root Message-ID and every thread message, then by same sender
    /// plus normalized subject, then by same sender plus the domain captured from the
    /// configured subject template.
    /// </summary>
    private DealThread? MatchThread(FetchedEmail email)
    {
        // Only threads with a RootMessageId take part in this header match. This is the most exact
        // match, so it runs before the heuristic fallbacks.
        var byMessageId = _allThreads.FirstOrDefault(t =>
            !string.IsNullOrEmpty(t.RootMessageId) &&
            (email.InReplyTo == t.RootMessageId
             || email.References.Contains(t.RootMessageId)
             || t.Messages.Any(m => !string.IsNullOrEmpty(m.MessageId) &&
                                    (email.InReplyTo == m.MessageId || email.References.Contains(m.MessageId)))));

        if (byMessageId is not null) return byMessageId;

        // Fallback for publishers who send a brand-new message instead of hitting Reply:
        // same sender + same normalized subject.
        var normalizedSubject = NormalizeSubject(email.Subject);
        var bySenderAndSubject = _allThreads.FirstOrDefault(t =>
            SameSender(t, email) &&
            NormalizeSubject(t.Subject) == normalizedSubject);

        if (bySenderAndSubject is not null) return bySenderAndSubject;

        // Last resort: extract the domain from the subject through the template, then require the
        // same sender and the same domain. A domain found with no matching sender still returns
        // null.
        var viaConfigurableSubject = BuildDomainSubjectRegex() is { } domainRegex
            ? domainRegex.Match(normalizedSubject)
            : null;
        if (viaConfigurableSubject is { Success: true })
        {
            var domain = viaConfigurableSubject.Groups["Domain"].Value.Trim();
            return _allThreads.FirstOrDefault(t => SameSender(t, email)
                && string.Equals(t.Domain, domain, StringComparison.OrdinalIgnoreCase));
        }

        return null;
    }

    private static bool SameSender(DealThread t, FetchedEmail email) =>
        string.Equals(ExtractEmail(t.PublisherEmail), ExtractEmail(email.FromAddress), StringComparison.OrdinalIgnoreCase);

    private static string NormalizeSubject(string subject)
    {
        var s = subject;
        // Strips prefixes repeatedly until none are left. For example, "RE: Fwd: re:Guest post"
        // loses "RE: ", then "Fwd: ", then "re:", giving "guest post".
        while (true)
        {
            var next = Regex.Replace(s, @"^(re|fwd?)\s*:\s*", string.Empty, RegexOptions.IgnoreCase).Trim();
            if (next == s) break;
            s = next;
        }

        return s.ToLowerInvariant();
    }

    private static string ExtractEmail(string address) => address.Trim().ToLowerInvariant();

    /// <summary>
    /// Builds the server-side IMAP SEARCH: "any of the most recently active publisher senders,
    /// OR where the subject contains the outreach template's leading static text". Combined
    /// into a single query so one SEARCH covers everything.
    /// </summary>
    private SearchQuery BuildRelevanceQuery()
    {
        // The most recently active threads win the 25 slots. Addresses are deduplicated
        // case-insensitively before counting.
        var terms = _allThreads
            .OrderByDescending(t => t.LastActivityDate)
            .Select(t => t.PublisherEmail)
            .Where(e => !string.IsNullOrWhiteSpace(e))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(MaxFromTermsInQuery)
            .ToList();

        // All acts as an "empty" marker. If there are no senders and no subject fragment, the
        // query stays All.
        SearchQuery combined = SearchQuery.All;
        // The first term replaces All, and later ones wrap it. For senders A, B and C this builds
        // Or(Or(A, B), C).
        static void Or(ref SearchQuery a, SearchQuery q) => a = ReferenceEquals(a, SearchQuery.All) ? q : SearchQuery.Or(a, q);

        foreach (var email in terms)
            Or(ref combined, SearchQuery.FromContains(email));

        var subjectFragment = GetSubjectSearchFragment();
        if (subjectFragment is not null)
            Or(ref combined, SearchQuery.SubjectContains(subjectFragment));

        return combined;
    }

    /// <summary>
    /// Relative to the local clock at call time. Any label not listed here, including "All time",
    /// yields null.
    /// </summary>
    private DateTime? GetTimeRangeCutoff() => SelectedTimeRange switch
    {
        "Last 24 hours" => DateTime.Now.AddDays(-1),
        "Last 7 days" => DateTime.Now.AddDays(-7),
        "Last 30 days" => DateTime.Now.AddDays(-30),
        _ => null
    };

    /// <summary>
    /// The static portion of the configured subject template before the "{{Domain}}" token.
    /// Returns null if that lead-in is shorter than six characters.
    /// </summary>
    private string? GetSubjectSearchFragment()
    {
        var template = _appSettings.Outreach.SubjectTemplate ?? string.Empty;
        var tokenIndex = template.IndexOf("{{Domain}}", StringComparison.OrdinalIgnoreCase);
        // For example, "Guest post on {{Domain}}" gives "Guest post on" (13 characters).
        // "{{Domain}} collab" gives "", which is null. A template with no token uses its whole
        // text.
        var fragment = (tokenIndex >= 0 ? template[..tokenIndex] : template).Trim();
        return fragment.Length >= 6 ? fragment : null;
    }

    /// <summary>
    /// Builds a regex for the configured subject template, where "{{Domain}}" captures the
    /// domain portion, for the subject-normalized fallback match. Returns null if the
    /// template has no "{{Domain}}" token at all (nothing to capture).
    /// </summary>
    private Regex? BuildDomainSubjectRegex()
    {
        var template = _appSettings.Outreach.SubjectTemplate ?? string.Empty;
        const string DomainToken = "{{Domain}}";
        var tokenIndex = template.IndexOf(DomainToken, StringComparison.OrdinalIgnoreCase);
        if (tokenIndex < 0) return null;

        // Fixed text is escaped and the ends are anchored, so only the token is free. For example,
        // "Guest post on {{Domain}}" turns the normalized subject "guest post on example.com" into
        // the capture "example.com".
        var pattern = "^" + Regex.Escape(template[..tokenIndex]) + "(?<Domain>.+?)" + Regex.Escape(template[(tokenIndex + DomainToken.Length)..]) + "$";
        // IgnoreCase is needed because callers match against NormalizeSubject output, which is
        // lowercased.
        return new Regex(pattern, RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Recovery path for an inbox reply that didn't thread back to anything tracked locally:
    /// extracts the domain from the reply's own subject line and creates a new thread from it,
    /// so the reply still appears in Approval Inbox.
    /// </summary>
    private DealThread? TryAdoptUntrackedReply(FetchedEmail email, EmailAccount account)
    {
        if (BuildDomainSubjectRegex() is not { } regex) return null;

        // Prefixes such as "Re:" are stripped first, so a reply to a templated subject still
        // matches the anchored pattern.
        var match = regex.Match(NormalizeSubject(email.Subject));
        if (!match.Success) return null;

        var domain = match.Groups["Domain"].Value.Trim();
        if (string.IsNullOrWhiteSpace(domain)) return null;

        // Guard against a duplicate thread for the same sender+domain.
        if (_allThreads.Any(t =>
                string.Equals(t.Domain, domain, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(ExtractEmail(t.PublisherEmail), ExtractEmail(email.FromAddress), StringComparison.OrdinalIgnoreCase)))
        {
            // Declines instead of duplicating, so repeated checks do not add a second thread for
            // the same sender and domain.
            return null;
        }

        // Only returned here, not stored. The caller adds the thread to the shared list and counts
        // it as recovered.
        return new DealThread
        {
            Domain = domain,
            PublisherEmail = email.FromAddress,
            AccountEmail = account.EmailAddress,
            Subject = email.Subject,
            Status = ThreadStatus.Sent,
            Note = "Recovered from an inbox reply with no locally tracked outbound thread.",
        };
    }
}
