/*
 * Tests NegotiationEngine drafting with the model unreachable, disabled, served by the StubServer
 * under /ollama, or asked for a model the server lacks. It also covers the heuristic classifier
 * and price extraction, and the changes a drafted result makes to a DealThread. Further tests
 * cover the JSON stores for threads and approval drafts, the history log and the tone primer read
 * back from it, and the stripping of quoted history and signatures from replies. Stores and logs
 * write under TestEnvironment.ConfigHome.
 */
using JALLETO.App.Models;
using JALLETO.App.Services;
using JALLETO.Stubs;
using Xunit;

namespace JALLETO.App.Tests;

public class OutreachNegotiationTests
{
    /// <summary>
    /// The OllamaService and the engine get separate settings objects with the same URL and flag;
    /// an empty tone primer is passed so no history examples are supplied.
    /// </summary>
    private static NegotiationEngine Engine(string ollamaUrl, bool aiEnabled = true) =>
        new(new OllamaService(new AiSettings { OllamaUrl = ollamaUrl, IsEnabled = aiEnabled }),
            new AiSettings { OllamaUrl = ollamaUrl, IsEnabled = aiEnabled }, NegotiationSettings.CreateDefault(), tonePrimer: "");

    [Fact]
    public async Task DraftReply_WithoutOllama_FallsBackToTemplates_AndCountersFromTheQuoteAndRound()
    {
        // Nothing listens on this port: Ollama is "not running".
        var engine = Engine($"http://127.0.0.1:{TestEnvironment.FreePort()}");
        var thread = new DealThread { Domain = "site.test", NegotiationRound = 2 };

        var result = await engine.DraftReplyAsync(thread, "Our price for a guest post is $300.");
        Assert.False(result.WasAiGenerated);
        Assert.Equal(ReplyClassification.Countered, result.Classification);
        Assert.Equal(300m, result.ExtractedQuote);
        Assert.Equal(120.00m, result.SuggestedOffer); // (30 + 2 × 5)% of 300
        Assert.Contains("would $120 work", result.DraftResponse);

        // Applying the result moves the thread to Negotiating, advances the round from 2 to 3 and
        // stores both the extracted quote and the offer.
        engine.ApplyResultToThread(thread, result);
        Assert.Equal((ThreadStatus.Negotiating, 3, 300m, 120.00m),
            (thread.Status, thread.NegotiationRound, thread.PublisherQuote, thread.LastOfferAmount));
        Assert.Equal("Negotiating", thread.StatusLabel);

        // The stored quote wins over a lower one in a later reply; round 4 of 4 is capped: no offer.
        thread.NegotiationRound = 4;
        // At round 4 no offer is made even though a quote is known, and the draft contains no
        // dollar amount; applying it sends the thread to manual review.
        var capped = await engine.DraftReplyAsync(thread, "Could do $250 at most.");
        Assert.Null(capped.SuggestedOffer);
        Assert.DoesNotContain("$", capped.DraftResponse);
        engine.ApplyResultToThread(thread, capped);
        Assert.Equal(ThreadStatus.ManualReview, thread.Status);

        // Accept and reject never carry a counter offer, whatever the quote.
        var accepted = await Engine("http://127.0.0.1:1", aiEnabled: false).DraftReplyAsync(new DealThread { PublisherQuote = 100m }, "Agreed, $100 it is.");
        Assert.Equal((ReplyClassification.Accepted, (decimal?)null), (accepted.Classification, accepted.SuggestedOffer));
        var done = new DealThread();
        // A fresh thread given an accepted result becomes ready to close.
        engine.ApplyResultToThread(done, accepted);
        Assert.Equal(ThreadStatus.ReadyToClose, done.Status);
    }

    /// <summary>
    /// The StubServer serves the model API under /ollama, which is why the engine's URL gets that
    /// suffix.
    /// </summary>
    [Fact]
    public async Task DraftReply_ThroughTheOllamaStandIn_TakesTheAiDraftAndItsClassification()
    {
        var url = $"http://127.0.0.1:{TestEnvironment.FreePort()}";
        await using var server = StubServer.Start(url);
        var engine = Engine(url + "/ollama");
        var thread = new DealThread { Domain = "news.test" };

        // The heuristic says Countered; the stand-in answers "countered" too, and its body carries
        // the offer the engine put in the prompt.
        var result = await engine.DraftReplyAsync(thread, "Hello, a sponsored post costs $400. Is that ok?");
        Assert.True(result.WasAiGenerated);
        Assert.Equal(ReplyClassification.Countered, result.Classification);
        // 120 is 30% of 400, which the formula in the previous test gives at round 0.
        Assert.Equal(120m, result.SuggestedOffer);
        Assert.StartsWith("Hi,", result.DraftResponse);
        Assert.Contains("$120", result.DraftResponse);
        // The model's answer carries a classification label that must be stripped from the draft
        // text.
        Assert.DoesNotContain("CLASSIFICATION", result.DraftResponse);

        // Where the heuristic reads "deal" as an acceptance, the model's label wins.
        const string reply = "Looking for a good deal? Our rate is $300.";
        // The heuristic alone reads this reply as Accepted, so getting Countered back shows the
        // model's label is the one used.
        Assert.Equal(ReplyClassification.Accepted, NegotiationEngine.ClassifyHeuristic(reply));
        Assert.Equal(ReplyClassification.Countered, (await engine.DraftReplyAsync(thread, reply)).Classification);

        // A model the server has not pulled: the engine falls back to its templates.
        var missing = new AiSettings { OllamaUrl = url + "/ollama", ModelName = "mistral" };
        var fallback = await new NegotiationEngine(new OllamaService(missing), missing, NegotiationSettings.CreateDefault(), "")
            .DraftReplyAsync(thread, "Not interested, sorry.");
        Assert.Equal((false, ReplyClassification.Rejected), (fallback.WasAiGenerated, fallback.Classification));
    }

    /// <summary>
    /// "final price" and "no deal" count as rejections despite an amount or the word deal; a price
    /// followed by a question is still a counter, and a question without a price is a Question.
    /// </summary>
    [Theory]
    [InlineData("Sounds good, please go ahead with the article.", ReplyClassification.Accepted)]
    [InlineData("$200 is our final price.", ReplyClassification.Rejected)]
    [InlineData("Sorry, not interested in guest posts.", ReplyClassification.Rejected)]
    [InlineData("Sorry, no deal at that price.", ReplyClassification.Rejected)]
    [InlineData("Your offer is not accepted.", ReplyClassification.Rejected)]
    [InlineData("We charge 150 USD per post, do-follow link included?", ReplyClassification.Countered)]
    [InlineData("What topic would the article be on?", ReplyClassification.Question)]
    [InlineData("Thanks for reaching out.", ReplyClassification.Other)]
    public void ClassifyHeuristic_ReadsPublisherReplies(string reply, ReplyClassification expected) =>
        Assert.Equal(expected, NegotiationEngine.ClassifyHeuristic(reply));

    /// <summary>
    /// Only amounts marked by $, USD or dollars count, and the largest wins: 150 and 200 give 200.
    /// A space after $, cents and thousands separators are accepted, while bare numbers such as 3
    /// and 2025 give null.
    /// </summary>
    [Fact]
    public void ExtractPrice_TakesTheHighestAmount_InDollarsOrUsd()
    {
        Assert.Equal(200m, NegotiationEngine.ExtractPrice("$150 for a link insertion, 200 USD for a new post"));
        Assert.Equal(99.5m, NegotiationEngine.ExtractPrice("It's $ 99.50 per article."));
        Assert.Equal(80m, NegotiationEngine.ExtractPrice("80 dollars, 3 links max"));
        Assert.Equal(1500m, NegotiationEngine.ExtractPrice("Our rate is $1,500 per post."));
        Assert.Null(NegotiationEngine.ExtractPrice("We have 3 slots left in 2025."));
    }

    /// <summary>
    /// IsSelected is saved as true yet expected back as false, so the draft store does not restore
    /// selection; NoDraftYet reads false while HasDraft is true.
    /// </summary>
    [Fact]
    public void Stores_RoundTripThreadsAndDrafts_AndReadACorruptFileAsEmpty()
    {
        var thread = new DealThread { Domain = "round.test", PublisherEmail = "ed@round.test", Status = ThreadStatus.Negotiating, PublisherQuote = 250m, NegotiationRound = 1, Note = "keep" };
        thread.Messages.Add(new ThreadMessage { Direction = MessageDirection.Inbound, Body = "$250", MessageId = "<m1@x>", Date = new DateTime(2026, 1, 2) });
        var store = new DealThreadStore();
        store.Save([thread]);
        var loaded = Assert.Single(store.Load());
        Assert.Equal((thread.Id, ThreadStatus.Negotiating, "Negotiating", 250m, 1, "keep"),
            (loaded.Id, loaded.Status, loaded.StatusLabel, loaded.PublisherQuote, loaded.NegotiationRound, loaded.Note));
        Assert.Equal(("<m1@x>", MessageDirection.Inbound), (loaded.Messages[0].MessageId, loaded.Messages[0].Direction));

        var drafts = new ApprovalDraftStore();
        drafts.Save([new ApprovalDraft { ThreadId = thread.Id, SuggestedResponse = "Would $75 work?", HasDraft = true, SuggestedOfferAmount = 75m, IsSelected = true }]);
        var draft = Assert.Single(drafts.Load());
        Assert.Equal((thread.Id, "Would $75 work?", true, false, 75m, false),
            (draft.ThreadId, draft.SuggestedResponse, draft.HasDraft, draft.NoDraftYet, draft.SuggestedOfferAmount, draft.IsSelected));

        // Broken JSON in the store's file must make Load return an empty list rather than throw;
        // the path shows where the store keeps that file.
        File.WriteAllText(Path.Combine(TestEnvironment.ConfigHome, "JALLETO", "deal_threads.json"), "[{ broken");
        Assert.Empty(store.Load());
    }

    /// <summary>
    /// Logging the same thread twice must leave a single conversation block, the second snapshot
    /// replacing the first, and a null folder must not throw.
    /// </summary>
    [Fact]
    public void HistoryLog_IsReadBackAsTheTonePrimer_OneConversationPerThread()
    {
        var folder = Path.Combine(TestEnvironment.ConfigHome, "history-" + Guid.NewGuid().ToString("N"));
        var logger = new EmailHistoryLogger();
        var thread = new DealThread { Domain = "blog.test", PublisherEmail = "ann@blog.test", AccountEmail = "me@mail.test" };
        thread.Messages.Add(new ThreadMessage { Direction = MessageDirection.Outbound, Body = "Hi Ann, could I write a guest post for blog.test?", Date = DateTime.Now.AddHours(-2) });
        logger.LogThreadSnapshot(folder, thread);

        // The inbound body carries a signature after -- and a quoted earlier message; the primer
        // must keep only the new line.
        thread.Messages.Add(new ThreadMessage
        {
            Direction = MessageDirection.Inbound,
            Body = "Sure, it's $120.\r\n\r\n--\r\nAnn, Editor\r\n\r\nOn Mon, Jan 5, 2026 at 9:00 AM me <me@mail.test> wrote:\r\n> Hi Ann, could I write a guest post?",
            Date = DateTime.Now.AddHours(-1)
        });
        logger.LogThreadSnapshot(folder, thread);
        logger.LogThreadSnapshot(null, thread);

        var path = Path.Combine(folder, "email_history.txt");
        var text = File.ReadAllText(path);
        Assert.Contains("=== CONVERSATION 1 ===", text);
        Assert.DoesNotContain("=== CONVERSATION 2 ===", text);

        // Outbound lines are labelled SENDER and inbound ones PUBLISHER; line endings are
        // normalised so the check holds whether the primer uses CRLF or LF.
        var primer = TrainingExampleService.BuildTonePrimer(path);
        Assert.Equal(
            "SENDER: Hi Ann, could I write a guest post for blog.test?\nPUBLISHER: Sure, it's $120.",
            primer.Replace("\r\n", "\n"));
    }

    /// <summary>
    /// Each thread's snapshot also lands in a subfolder named by its Id, while the primer from the
    /// root file keeps only threads that got a reply; messages created without a Direction come out
    /// as SENDER lines.
    /// </summary>
    [Fact]
    public void HistoryLog_KeepsEachThreadInItsOwnFolder_AndOnlyRepliedThreadsInTheTonePrimer()
    {
        var folder = Path.Combine(TestEnvironment.ConfigHome, "history-" + Guid.NewGuid().ToString("N"));
        var logger = new EmailHistoryLogger();
        var replied = new DealThread { Messages = { new ThreadMessage { Body = "Hi Ann, a guest post?" } } };
        replied.Messages.Add(new ThreadMessage { Direction = MessageDirection.Inbound, Body = "Sure, $90.", Date = DateTime.Now });
        var outreachOnly = new DealThread { Messages = { new ThreadMessage { Body = "Hello Bob, any guest post slots?" } } };
        logger.LogThreadSnapshot(folder, replied);
        logger.LogThreadSnapshot(folder, outreachOnly);

        Assert.Equal("SENDER: Hello Bob, any guest post slots?",
            TrainingExampleService.BuildTonePrimer(Path.Combine(folder, outreachOnly.Id, "email_history.txt")));
        Assert.Equal("SENDER: Hi Ann, a guest post?\nPUBLISHER: Sure, $90.",
            TrainingExampleService.BuildTonePrimer(Path.Combine(folder, "email_history.txt")).Replace("\r\n", "\n"));
    }

    /// <summary>
    /// Cut points covered: a -- signature line, an "On ... wrote:" header even when wrapped onto
    /// two lines, a "Sent from my" footer followed by a forwarded header block, and an Original
    /// Message separator; a body made only of quoted lines becomes empty.
    /// </summary>
    [Fact]
    public void ExtractNewContent_DropsQuotedHistoryAndSignatures()
    {
        var gmail = "Hi,\n\nWe can do $80 for a do-follow link.\n\nThanks,\nMia\n--\nMia Lopez | Editor\n\nOn Tue, Feb 3, 2026 at 10:12 AM Sam <sam@mail.test>\nwrote:\n> Hi Mia,\n> Would $50 work?";
        Assert.Equal("Hi,\n\nWe can do $80 for a do-follow link.\n\nThanks,\nMia", EmailBodyFormatter.ExtractNewContent(gmail));

        var outlook = "Fine by me.\r\nSent from my iPhone\r\n\r\nFrom: Sam <sam@mail.test>\r\nSent: Tuesday\r\nSubject: Guest post";
        Assert.Equal("Fine by me.", EmailBodyFormatter.ExtractNewContent(outlook));
        Assert.Equal("Ok.", EmailBodyFormatter.ExtractNewContent("Ok.\n-----Original Message-----\nFrom: x"));
        Assert.Equal("Yes, $60 works.", EmailBodyFormatter.ExtractNewContent("Yes, $60 works.\n\nOn Tue, Feb 3, 2026 at 10:12 AM Sam <sam@mail.test>\nwrote:\n> Would $60 work?"));
        Assert.Equal("", EmailBodyFormatter.ExtractNewContent("> only a quote\n> of the old mail"));
    }
}
