/*
 * Turns a publisher's email reply into a classification, an optional counter offer and a draft
 * response, then applies that outcome to the deal thread's status. DraftReplyAsync extracts a
 * price, classifies the text, computes the offer and tries the Ollama model before falling back to
 * canned templates, without changing the thread. ApplyResultToThread must be called afterwards to
 * store the quote, status and offer and to advance NegotiationRound, which makes the next
 * DraftReplyAsync call offer a higher percentage.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using JALLETO.App.Models;

namespace JALLETO.App.Services;

/// <summary>
/// ExtractedQuote is the highest price found in this reply only; SuggestedOffer is null whenever no
/// counter offer was computed.
/// </summary>
public record NegotiationResult(
    ReplyClassification Classification,
    string DraftResponse,
    decimal? ExtractedQuote,
    decimal? SuggestedOffer,
    bool WasAiGenerated);

/// <summary>
/// Classifies the publisher's reply heuristically, computes a counter offer
/// starting at StartPercent of the quote and stepping up by IncrementPercent
/// each round until MaxRounds, and drafts a response via Ollama (seeded with
/// the tone primer) when available, falling back to templates otherwise.
/// </summary>
public class NegotiationEngine
{
    /// <summary>
    /// Group 1 captures a "$"-prefixed amount and group 2 one followed by USD or "dollars";
    /// ExtractPrice relies on this group order. Amounts allow up to six whole digits, optionally
    /// written with a comma thousands separator ("1,500"), and two decimals.
    /// </summary>
    private static readonly Regex PriceRegex = new(
        @"\$\s?((?:\d{1,3},\d{3}|\d{1,6})(?:\.\d{1,2})?)|((?:\d{1,3},\d{3}|\d{1,6})(?:\.\d{1,2})?)\s?(?:USD|usd|dollars)",
        RegexOptions.Compiled);

    /// <summary>
    /// Matched as whole words of the lowercased reply, skipping any right after "no" or "not"
    /// ("no deal", "not accepted"), so entries must stay lowercase.
    /// </summary>
    private static readonly string[] AcceptPhrases =
    {
        "i accept", "we accept", "accepted", "sounds good", "deal", "agreed", "that works", "ok thank you",
        "okay thank you", "you can send", "you can share", "you can submit", "go ahead", "approved",
        "let's proceed", "lets proceed", "confirm from my side", "confirmed"
    };

    /// <summary>
    /// Unlike accept phrases, these match as plain substrings of the lowercased reply, with no word
    /// boundaries and no negation check.
    /// </summary>
    private static readonly string[] RejectPhrases =
    {
        "not interested", "no thanks", "no thank you", "we cannot accept", "unable to accept",
        "we can not negotiate", "cannot negotiate", "final price", "no negotiation", "fixed price",
        "non-negotiable", "remove me", "not able to", "sorry we can't", "sorry we cannot", "no deal",
        "not accepted"
    };

    /// <summary>
    /// Each template pool is indexed by a variant number modulo its length, so variant 0 always
    /// selects the first entry.
    /// </summary>
    private static readonly string[] AcceptedTemplates =
    {
        "Thank you, that works for me. I'll send the article details soon.\n\nBest regards,",
        "Great, that works on my end — I'll get the article details over to you shortly.\n\nBest regards,",
        "Perfect, let's go ahead at that. I'll follow up with the content soon.\n\nBest regards,"
    };

    private static readonly string[] RejectedTemplates =
    {
        "Thanks for letting me know. Wishing you all the best.\n\nBest regards,",
        "No problem at all, thanks for your time. All the best going forward.\n\nBest regards,",
        "Understood, thanks for the quick response. Wishing you well.\n\nBest regards,"
    };

    /// <summary>
    /// The {0} placeholder receives the offer as "$" plus the amount; only this pool is passed
    /// through string.Format.
    /// </summary>
    private static readonly string[] OfferTemplates =
    {
        "Hi,\n\nThank you for your reply. As an outreach specialist working on ongoing placements, would {0} work for this? Happy to make this a regular arrangement if it works well.\n\nBest regards,",
        "Hi,\n\nThanks for the info. I work with several publishers on a recurring basis — would you be able to do {0} for this one? Could lead to more regular placements.\n\nBest regards,",
        "Hi,\n\nAppreciate the reply. Since I'm looking at this as an ongoing arrangement rather than a one-off, would {0} be workable?\n\nBest regards,"
    };

    /// <summary>
    /// Used once MaxRounds is reached; these name no price so a person can take over the thread.
    /// </summary>
    private static readonly string[] RoundCappedTemplates =
    {
        "Hi,\n\nThanks for your patience on this — let me check on my side and get back to you shortly.\n\nBest regards,",
        "Hi,\n\nAppreciate the back-and-forth — I need to confirm a couple of things internally and will follow up soon.\n\nBest regards,"
    };

    private static readonly string[] DefaultTemplates =
    {
        "Hi,\n\nThanks for your reply. Could you share a bit more detail so I can move forward?\n\nBest regards,",
        "Hi,\n\nThanks for getting back to me. Could you clarify a little more so I can proceed on my end?\n\nBest regards,"
    };

    private readonly OllamaService _ollama;
    private readonly AiSettings _aiSettings;
    private readonly NegotiationSettings _negotiationSettings;
    /// <summary>
    /// May be blank, in which case the system prompt has no tone examples.
    /// </summary>
    private readonly string _tonePrimer;

    public NegotiationEngine(OllamaService ollama, AiSettings aiSettings, NegotiationSettings negotiationSettings, string tonePrimer)
    {
        _ollama = ollama;
        _aiSettings = aiSettings;
        _negotiationSettings = negotiationSettings;
        _tonePrimer = tonePrimer;
    }

    /// <summary>
    /// Picks the highest currency-looking number mentioned in the reply as the
    /// publisher's asking price.
    /// </summary>
    public static decimal? ExtractPrice(string text)
    {
        decimal? best = null;
        // Example: "They asked $150 but we charge 1,500 USD" gives 150 from group 1 and 1500 from
        // group 2, so 1500 is returned.
        foreach (Match m in PriceRegex.Matches(text))
        {
            var value = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
            // NumberStyles.Number with the invariant culture accepts the comma as a thousands
            // separator, so "1,500" parses as 1500; a tie with the current best keeps the earlier
            // match.
            if (decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var price) && (best is null || price > best))
            {
                best = price;
            }
        }

        // Null when no amount matches, for example a reply containing only "150" with no "$" or
        // currency word.
        return best;
    }

    /// <summary>
    /// Order settles conflicts. Any accept phrase not negated by "no" or "not" beats a reject
    /// phrase, and both beat a price, so "$200 is our final price" is Rejected. A question mark
    /// counts only when no price appears.
    /// </summary>
    public static ReplyClassification ClassifyHeuristic(string text)
    {
        var lower = text.ToLowerInvariant();

        // \b keeps "deal" from matching inside "ideal"; the lookbehind skips "no deal" and "not
        // accepted", which then fall through to the reject check below.
        if (AcceptPhrases.Any(p => Regex.IsMatch(lower, $@"(?<!\bno |\bnot )\b{Regex.Escape(p)}\b")))
        {
            return ReplyClassification.Accepted;
        }

        if (RejectPhrases.Any(p => lower.Contains(p)))
        {
            return ReplyClassification.Rejected;
        }

        // Runs on the original text; the regex matches only "USD" or "usd" as a suffix, not other
        // casings.
        if (PriceRegex.IsMatch(text))
        {
            return ReplyClassification.Countered;
        }

        if (lower.Contains('?'))
        {
            return ReplyClassification.Question;
        }

        return ReplyClassification.Other;
    }

    public decimal ComputeCounterOffer(decimal quote, int round)
    {
        // The percentage rises linearly with the round and has no upper bound in this method; with
        // StartPercent 60 and IncrementPercent 10, round 2 gives 80%.
        var percent = _negotiationSettings.StartPercent + (round * _negotiationSettings.IncrementPercent);
        // Example: quote 250 at 80% gives 200.00; an exact half cent such as 123.455 rounds up to
        // 123.46.
        return decimal.Round(quote * percent / 100m, 2, MidpointRounding.AwayFromZero);
    }

    public async Task<NegotiationResult> DraftReplyAsync(DealThread thread, string incomingReplyText, CancellationToken ct = default, bool isRegenerate = false)
    {
        var extractedQuote = ExtractPrice(incomingReplyText);
        // A quote already stored on the thread takes precedence, so a new price in a later reply
        // does not change the base for the offer.
        var quote = thread.PublisherQuote ?? extractedQuote;
        var heuristicClass = ClassifyHeuristic(incomingReplyText);

        decimal? offer = null;
        var roundCapped = thread.NegotiationRound >= _negotiationSettings.MaxRounds;
        // An offer is computed only when a quote is known, the reply is neither accepted nor
        // rejected, and rounds remain; otherwise it stays null.
        if (quote is not null && heuristicClass is not (ReplyClassification.Accepted or ReplyClassification.Rejected) && !roundCapped)
        {
            offer = ComputeCounterOffer(quote.Value, thread.NegotiationRound);
        }

        if (_aiSettings.IsEnabled)
        {
            // Checked on every draft; if Ollama is down, the model is missing or the AI draft
            // comes back empty, the code falls through to the templates.
            var status = await _ollama.CheckStatusAsync(ct).ConfigureAwait(false);

            if (status is { IsRunning: true, ModelAvailable: true })
            {
                var aiDraft = await TryAiDraftAsync(thread, incomingReplyText, quote, offer, roundCapped, isRegenerate, ct).ConfigureAwait(false);
                if (aiDraft is not null)
                {
                    // A classification parsed from the model output overrides the heuristic one,
                    // but the suggested offer is still the one computed above from the heuristic
                    // class.
                    return new NegotiationResult(
                        Classification: aiDraft.Value.Classification ?? heuristicClass,
                        DraftResponse: aiDraft.Value.Draft,
                        ExtractedQuote: extractedQuote,
                        SuggestedOffer: offer,
                        WasAiGenerated: true);
                }
            }
        }

        // A first draft always uses variant 0; a regeneration picks 1 to 99, which after the
        // modulo can still land on the first template.
        var variant = isRegenerate ? Random.Shared.Next(1, 100) : 0;
        var template = BuildTemplateDraft(heuristicClass, offer, roundCapped, variant);
        return new NegotiationResult(heuristicClass, template, extractedQuote, offer, WasAiGenerated: false);
    }

    public void ApplyResultToThread(DealThread thread, NegotiationResult result)
    {
        // Only the first quote ever seen is stored, which keeps the offer base fixed across
        // rounds.
        if (thread.PublisherQuote is null && result.ExtractedQuote is not null)
        {
            thread.PublisherQuote = result.ExtractedQuote.Value;
        }

        switch (result.Classification)
        {
            case ReplyClassification.Accepted:
                thread.Status = ThreadStatus.ReadyToClose;
                break;
            case ReplyClassification.Rejected:
                thread.Status = ThreadStatus.NotInterested;
                break;
            // Countered, Question and Other all go here; with a known quote and rounds left, the
            // round advances, so the next offer uses a higher percentage.
            default:
                if (thread.PublisherQuote is null)
                {
                    thread.Status = ThreadStatus.Replied;
                }
                else if (thread.NegotiationRound >= _negotiationSettings.MaxRounds)
                {
                    thread.Status = ThreadStatus.ManualReview;
                }
                else
                {
                    thread.Status = ThreadStatus.Negotiating;
                    // Stores null if the final classification reached this branch while the draft
                    // step computed no offer.
                    thread.LastOfferAmount = result.SuggestedOffer;
                    thread.NegotiationRound++;
                }
                break;
        }

        thread.LastActivityDate = DateTime.Now;
    }

    private async Task<(string Draft, ReplyClassification? Classification)?> TryAiDraftAsync(DealThread thread, string incomingReplyText, decimal? quote, decimal? offer, bool roundCapped, bool isRegenerate, CancellationToken ct)
    {
        var systemPrompt = BuildSystemPrompt();
        var userPrompt = BuildUserPrompt(thread, incomingReplyText, quote, offer, roundCapped, isRegenerate);
        // A regeneration uses temperature 1.0 and a random seed so the model produces a different
        // draft; the first draft uses the service defaults.
        var raw = isRegenerate
            ? await _ollama.GenerateAsync(systemPrompt, userPrompt, ct, temperature: 1.0, seed: Random.Shared.Next()).ConfigureAwait(false)
            : await _ollama.GenerateAsync(systemPrompt, userPrompt, ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        ReplyClassification? classification = null;
        var text = raw.Trim();
        var firstNewline = text.IndexOf('\n');
        // Requiring firstNewline > 0 treats output that starts with a newline as a single line;
        // Trim above has already removed a leading newline.
        var firstLine = firstNewline > 0 ? text[..firstNewline] : text;
        if (firstLine.StartsWith("CLASSIFICATION:", StringComparison.OrdinalIgnoreCase))
        {
            // Any unrecognised label after the prefix maps to Other rather than being discarded.
            classification = firstLine["CLASSIFICATION:".Length..].Trim().ToLowerInvariant() switch
            {
                "accepted" => ReplyClassification.Accepted,
                "rejected" => ReplyClassification.Rejected,
                "countered" => ReplyClassification.Countered,
                "question" => ReplyClassification.Question,
                _ => ReplyClassification.Other
            };
            // Output consisting only of the classification line leaves an empty draft, which
            // returns null and triggers the template fallback.
            text = firstNewline > 0 ? text[(firstNewline + 1)..].TrimStart('\r', '\n', ' ') : string.Empty;
        }

        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        return (text.Trim(), classification);
    }

    private string BuildSystemPrompt()
    {
        // The prompt format asks the model for a "CLASSIFICATION:" first line, which
        // TryAiDraftAsync parses.
        var toneSection = string.IsNullOrWhiteSpace(_tonePrimer)
            ? string.Empty
            : $"Here are real examples of the sender's own past guest-post negotiation emails — match this tone, structure, greeting/closing style and vocabulary. Keep it casual-professional, brief, never robotic or overly polished; occasional informal phrasing is fine:\n\n{_tonePrimer}\n\n";

        return "You are drafting an email reply on behalf of a guest-post outreach specialist negotiating with a website publisher. "
               + toneSection
               + "Reply with EXACTLY this format: first line 'CLASSIFICATION: <accepted|rejected|countered|question|other>' describing what the publisher's last message means, then a blank line, then ONLY the plain-text email reply body (no subject line, no explanation, no markdown, no signature).";
    }

    private static string BuildUserPrompt(DealThread thread, string incomingReplyText, decimal? quote, decimal? offer, bool roundCapped, bool isRegenerate = false)
    {
        // Same precedence as BuildTemplateDraft: an offer wins, then the round cap, then the
        // general reply.
        var situation = offer is not null
            ? $"Draft a short counter-offer reply proposing ${offer.Value}. Give a brief reason if natural (e.g. reseller/long-term/bulk placements), matching the example tone."
            : roundCapped
                ? "Negotiation rounds are exhausted — draft a brief, polite holding reply (do not name a new price); a human will take over from here."
                : "No price has been mentioned yet — draft a brief reply moving the conversation forward (e.g. asking for their rate, or answering their question).";

        var regenerateNote = isRegenerate
            ? " This is a regeneration request — write a genuinely different draft than you might normally produce: vary the opening, sentence structure and wording while keeping the same meaning and tone."
            : string.Empty;

        // The reply is wrapped in triple quotes so the model can tell the publisher's text from
        // the instructions.
        return $"Website: {thread.Domain}\n"
               + (quote is not null ? $"Publisher's quoted price so far: ${quote.Value}\n" : string.Empty)
               + $"Negotiation round: {thread.NegotiationRound}\n\n"
               + $"Publisher's latest reply:\n\"\"\"\n{incomingReplyText.Trim()}\n\"\"\"\n\n"
               + situation + regenerateNote;
    }

    private static string BuildTemplateDraft(ReplyClassification classification, decimal? offer, bool roundCapped, int variant)
    {
        string[] pool;
        string? offerText = null;

        // Accepted and Rejected ignore any offer; every other class chooses by offer, then by
        // round cap.
        switch (classification)
        {
            case ReplyClassification.Accepted:
                pool = AcceptedTemplates;
                break;
            case ReplyClassification.Rejected:
                pool = RejectedTemplates;
                break;
            default:
                if (offer is not null)
                {
                    pool = OfferTemplates;
                    offerText = $"${offer.Value}";
                }
                else if (roundCapped)
                {
                    pool = RoundCappedTemplates;
                }
                else
                {
                    pool = DefaultTemplates;
                }
                break;
        }

        var chosen = pool[variant % pool.Length];
        return offerText is null ? chosen : string.Format(chosen, offerText);
    }
}
