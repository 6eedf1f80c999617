using System.Net;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using JALLETO.App.Models;
using JALLETO.App.Services;
using JALLETO.Stubs;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace JALLETO.App.Tests;

/// <summary>Email Sender: open tracking and follow-ups against the stand-in server on 127.0.0.1, templates, deliverability, timing and the send path's merge and link rewriting.</summary>
public class EmailSenderTests : IAsyncLifetime
{
    /// <summary>
    /// The key the server is started with; calls carrying any other key are expected to read and
    /// change nothing, as the end of the first test checks.
    /// </summary>
    private const string ApiKey = "test-key";
    private WebApplication _server = null!;
    private string _url = "";
    /// <summary>
    /// Redirects are not followed, so the click endpoint's 302 and its Location header can be
    /// asserted directly; the client is static and shared by every test in the class.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false });

    /// <summary>
    /// xUnit builds a new instance per test and calls this first, so each test gets its own server
    /// on a newly chosen port and no recorded emails carry over between tests.
    /// </summary>
    public Task InitializeAsync()
    {
        _url = $"http://127.0.0.1:{TestEnvironment.FreePort()}";
        _server = StubServer.Start(_url, ApiKey);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Stops the server after each test so its port is released.
    /// </summary>
    public async Task DisposeAsync() => await _server.DisposeAsync();

    /// <summary>The send path's private pixel and link rewriting, called as RunAsync calls them.</summary>
    private static string SendPath(string method, string html, TrackingSettings tracking, string campaignId, string trackingId) =>
        (string)typeof(CampaignSendService).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, new object[] { html, tracking, campaignId, trackingId })!;

    /// <summary>
    /// The campaign id is escaped because ids such as "camp 1&amp;x" contain a space and an
    /// ampersand that would otherwise break the query string.
    /// </summary>
    private async Task<JsonElement> StatsAsync(string campaignId) =>
        JsonDocument.Parse(await Http.GetStringAsync($"{_url}/stats.php?campaign={Uri.EscapeDataString(campaignId)}&key={ApiKey}")).RootElement;

    /// <summary>
    /// Drives one tracking id through its whole life: rewritten HTML yields the click and pixel
    /// URLs, registration makes the id known, two pixel fetches and one click are recorded, every
    /// read agrees on the counts, and excluding the open clears them.
    /// </summary>
    [Fact]
    public async Task Tracker_RegisteredEmail_RecordsPixelOpenAndClick_ListsAndStatsShowIt_ExcludeRemovesIt()
    {
        // This base URL ends in a slash while later settings omit it; both forms are expected to
        // give the single-slash endpoint URLs asserted below.
        var tracking = new TrackingSettings { ServerBaseUrl = _url + "/", ApiKey = ApiKey };
        var tracker = new EmailTrackerService();
        const string campaign = "camp 1&x";
        var id = Guid.NewGuid().ToString("N");

        // Only the absolute https link is expected to be rewritten; the mailto and relative links
        // must come back untouched.
        var html = SendPath("RewriteLinksForClickTracking",
            """<p><a href="https://site.test/a?b=1&amp;c=2">x</a> <a href="mailto:me@site.test">m</a> <a href="/rel">r</a></p>""",
            tracking, campaign, id);
        html = SendPath("AppendTrackingPixel", html, tracking, campaign, id);
        // HTML-decoding the captured hrefs lets the assertions use a plain & whether or not the
        // rewriter wrote &amp; inside the attribute.
        var hrefs = Regex.Matches(html, "href=\"([^\"]*)\"").Select(m => WebUtility.HtmlDecode(m.Groups[1].Value)).ToList();
        // "camp 1&x" must appear as camp%201%26x and the target as a percent-encoded url
        // parameter; only the prefix is checked, so how the target's own query is encoded is left
        // open.
        Assert.StartsWith($"{_url}/click.php?id={id}&campaign=camp%201%26x&url=https%3A%2F%2Fsite.test%2Fa", hrefs[0]);
        Assert.Equal(new[] { "mailto:me@site.test", "/rel" }, hrefs.Skip(1));
        // The $ anchors the img tag at the very end of the body, so the pixel must be appended as
        // the last element.
        var pixel = Regex.Match(html, "<img src=\"([^\"]*)\"[^>]*/>$").Groups[1].Value;
        Assert.Equal($"{_url}/track.php?id={id}&campaign=camp%201%26x", pixel);

        // Registration is what makes the id known to the server; the second call adds a bounced
        // row with another sender in the same campaign, which is why the campaign later lists two
        // emails.
        await tracker.RegisterSentEmailAsync(tracking, id, campaign, "me@sender.test", "ann@site.test", "Hello", CancellationToken.None, "sent", "mid-1", "tok");
        await tracker.RegisterSentEmailAsync(tracking, "bounce1", campaign, "other@sender.test", "bad@site.test", "Hello", CancellationToken.None, "bounced", "", "tok");

        using (var open = await Http.GetAsync(pixel))
            Assert.Equal("image/gif", open.Content.Headers.ContentType!.MediaType);
        // A second fetch of the same pixel: opens are counted per fetch, so OpenCount and
        // total_opens reach 2 while unique_opens stays 1.
        await Http.GetAsync(pixel);
        using (var click = await Http.GetAsync(hrefs[0]))
        {
            Assert.Equal(HttpStatusCode.Redirect, click.StatusCode);
            // The redirect must carry the original target with &amp; decoded back to &.
            Assert.Equal("https://site.test/a?b=1&c=2", click.Headers.Location!.OriginalString);
        }

        var emails = await tracker.GetCampaignEmailsAsync(tracking, campaign);
        Assert.Equal(2, emails.Count);
        var sent = Assert.Single(emails, e => e.TrackingId == id);
        Assert.True(sent.IsOpened);
        Assert.Equal(2, sent.OpenCount);
        // The sender is looked up in different casing from how it was registered, so the lookup
        // must ignore case; the bounced row belongs to another sender and is not returned.
        Assert.Equal("ann@site.test", Assert.Single(await tracker.GetAccountEmailsAsync(tracking, "ME@sender.test")).RecipientEmail);
        Assert.Equal(2, (await tracker.GetEmailOpensAsync(tracking, id)).Count);
        var stats = await StatsAsync(campaign);
        Assert.Equal(2, stats.GetProperty("total_opens").GetInt32());
        Assert.Equal(1, stats.GetProperty("unique_opens").GetInt32());

        // A custom range from today to today must include emails sent earlier today, so the end
        // date has to cover the whole day; the session token scopes the listing to its caller.
        var all = await tracker.GetAllEmailsAsync(tracking, TimeRangeOption.Custom, DateTime.Today, DateTime.Today, sessionToken: "tok");
        Assert.True(Assert.Single(all, r => r.TrackingId == "bounce1").IsBounced);
        Assert.Equal(campaign, all[0].CampaignId);
        // A range ending yesterday excludes everything registered in this test.
        Assert.Empty(await tracker.GetAllEmailsAsync(tracking, TimeRangeOption.Custom, DateTime.Today.AddDays(-3), DateTime.Today.AddDays(-1), sessionToken: "tok"));
        // Even all time yields nothing for another session token, since both rows were registered
        // with "tok".
        Assert.Empty(await tracker.GetAllEmailsAsync(tracking, TimeRangeOption.AllTime, null, null, sessionToken: "someone-else"));

        // Exclusion removes the recorded opens rather than only flagging the email: the open list
        // empties and unique_opens drops to 0.
        Assert.True(await tracker.ExcludeOpenAsync(tracking, id));
        Assert.False((await tracker.GetCampaignEmailsAsync(tracking, campaign)).Single(e => e.TrackingId == id).IsOpened);
        Assert.Empty(await tracker.GetEmailOpensAsync(tracking, id));
        Assert.Equal(0, (await StatsAsync(campaign)).GetProperty("unique_opens").GetInt32());

        // A wrong key reads nothing and excludes nothing; the calls don't throw.
        var wrongKey = new TrackingSettings { ServerBaseUrl = _url, ApiKey = "nope" };
        Assert.Empty(await tracker.GetCampaignEmailsAsync(wrongKey, campaign));
        Assert.False(await tracker.ExcludeOpenAsync(wrongKey, id));
    }

    /// <summary>
    /// Sends three leads over two accounts with the licensing server faked by LocalHttpServer; the
    /// credit run opened through start_run.php must be closed through end_run.php with the final
    /// counts.
    /// </summary>
    [Fact]
    public async Task SendRun_RotatesAccounts_OperationalFailuresAreNotBounces_AndTheCreditRunEndsWithItsCounts()
    {
        // Every path other than the two listed answers success, which covers end_run.php and any
        // other licensing call the run makes.
        using var licensing = new LocalHttpServer((path, _) => path switch
        {
            "/start_run.php" => (200, "application/json", """{"success":true,"run_id":5}"""),
            // b@sender.test is missing from the reply, so it gets the reply's overall limit.
            "/sending_limit_status.php" => (200, "application/json", """{"limit":5,"accounts":[{"account_email":"a@sender.test","remaining":5}]}"""),
            _ => (200, "application/json", """{"success":true}"""),
        });
        var licensingService = new LicensingService(licensing.BaseUrl);
        var credits = new CreditService(licensingService, "tok", "me@sender.test", 10m, "paid");
        var tracking = new TrackingSettings { ServerBaseUrl = _url, ApiKey = ApiKey };
        var tracker = new EmailTrackerService();
        var send = new CampaignSendService(new SmtpMailService(), credits, tracker, "tok", licensingService);
        // Three leads over two accounts force the rotation to wrap back to the first account for
        // the third lead.
        var leads = new[] { "x@site.test", "y@site.test", "z@site.test" }.Select(e => new Lead { Email = e }).ToList();
        var accounts = new List<EmailAccount> { new() { EmailAddress = "a@sender.test" }, new() { EmailAddress = "b@sender.test" } };
        // RunAsync reports each lead's outcome through a callback, and appending them keeps the
        // order in which the sends were attempted.
        var outcomes = new List<CampaignSendOutcome>();

        // No saved app password: each send fails before any network work, as an operational failure.
        await send.RunAsync(leads, accounts, "Hi", "<p>Hi</p>", "Hi", 1, 1, true, tracking, "camp-run", outcomes.Add, CancellationToken.None);

        Assert.Equal(new[] { "a@sender.test", "b@sender.test", "a@sender.test" }, outcomes.Select(o => o.AccountEmail));
        Assert.All(outcomes, o => Assert.True(!o.Success && o.IsOperationalFailure));
        // Operational failures are not registered with the tracker, so the campaign has no emails
        // and none is counted as a bounce.
        Assert.Empty(await tracker.GetCampaignEmailsAsync(tracking, "camp-run"));
        // The closing report counts all three operational failures as failed and none as sent.
        Assert.Contains(licensing.Requests, r => r.Path == "/end_run.php" && r.Body.Contains("\"results\":{\"sent\":0,\"failed\":3}"));
    }

    /// <summary>
    /// Scheduling needs a credential synced for the session and sender; steps come back ordered
    /// with their due times, and revoking the credential cancels them.
    /// </summary>
    [Fact]
    public async Task FollowUps_NeedASyncedCredential_ScheduleAndReadStatus_RevokeCancelsThem()
    {
        var service = new FollowUpSchedulingService(_url + "/");
        var due = DateTime.UtcNow.AddDays(3);
        // Each step is due that many days after the base time, so step 1 falls four days from now
        // and step 2 five.
        Task Schedule(int step) => service.ScheduleFollowUpAsync("tok", "me@sender.test", "ann@site.test", "Re: Hello", "<p>Hi</p>", "Hi",
            due.AddDays(step), step, "camp-f", "t1", CancellationToken.None);

        // Scheduled before any credential exists, so it is expected to be dropped rather than
        // stored.
        await Schedule(1);
        Assert.Empty(await service.GetCampaignFollowUpsAsync("tok", "camp-f", CancellationToken.None));

        // An empty session token makes the sync fail.
        Assert.False(await service.SyncCredentialAsync("", "me@sender.test", "app-pass", CancellationToken.None));
        Assert.True(await service.SyncCredentialAsync("tok", "me@sender.test", "app-pass", CancellationToken.None));
        // Step 2 is scheduled before step 1 to show the listing orders by step number, not by
        // insertion.
        await Schedule(2);
        await Schedule(1);

        var steps = await service.GetCampaignFollowUpsAsync("tok", "camp-f", CancellationToken.None);
        Assert.Equal(new[] { 1, 2 }, steps.Select(s => s.StepNumber));
        Assert.All(steps, s => Assert.Equal("scheduled", s.Status));
        // ToUniversalTime lets the check hold whether the value comes back as local or UTC, and
        // the one-second tolerance allows for rounding.
        Assert.Equal(due.AddDays(1), steps[0].ScheduledForUtc.ToUniversalTime(), TimeSpan.FromSeconds(1));
        // Follow-ups are visible only to the session that scheduled them.
        Assert.Empty(await service.GetCampaignFollowUpsAsync("other-session", "camp-f", CancellationToken.None));

        // Revocation matches the sender regardless of case and cancels the scheduled steps; they
        // stay listed with status cancelled.
        Assert.True(await service.RevokeCredentialAsync("tok", "ME@sender.test"));
        Assert.All(await service.GetCampaignFollowUpsAsync("tok", "camp-f", CancellationToken.None), s => Assert.Equal("cancelled", s.Status));

        // An unreachable server is a plain failure, not an exception.
        var offline = new FollowUpSchedulingService($"http://127.0.0.1:{TestEnvironment.FreePort()}");
        Assert.False(await offline.SyncCredentialAsync("tok", "me@sender.test", "app-pass", CancellationToken.None));
        Assert.Empty(await offline.GetCampaignFollowUpsAsync("tok", "camp-f", CancellationToken.None));
    }

    /// <summary>
    /// Save and Load go through the store's own file; names keep their order and the Id, subject
    /// and use count survive the round trip.
    /// </summary>
    [Fact]
    public void TemplateStore_RoundTrips()
    {
        var store = new EmailTemplateStore();
        var template = new EmailTemplate { Name = "Intro", Subject = "Hi {{FirstName}}", BodyXaml = "<FlowDocument/>", UseCount = 2 };
        store.Save(new[] { template, new EmailTemplate { Name = "Second" } });

        var loaded = store.Load();
        Assert.Equal(new[] { "Intro", "Second" }, loaded.Select(t => t.Name));
        Assert.Equal(template.Id, loaded[0].Id);
        Assert.Equal("Hi {{FirstName}}", loaded[0].Subject);
        Assert.Equal(2, loaded[0].UseCount);
    }

    /// <summary>
    /// The wrapper div's own colour, font and size count toward each total, so every styled span
    /// adds one to a base of one.
    /// </summary>
    [Fact]
    public void Deliverability_PlainBodyIsLowRisk_HeavyStylingAndImagesAreFlagged()
    {
        const string wrapper = "<div style=\"font-family:Arial,sans-serif;font-size:13px;color:#1F2430;\">";
        var plain = DeliverabilityChecker.Assess("Hi", wrapper + "<p style=\"margin:0 0 10px 0;text-align:left;\">Hello <span style=\"font-weight:bold;\">there</span>, see <a href=\"https://site.test\" style=\"color:#2E9C96;\">this</a>.</p></div>", "Hello there, see this.");
        // Styling limited to the wrapper, paragraph spacing, bold and a link colour keeps the full
        // score of 100.
        Assert.Equal(100, plain.Score);
        Assert.Equal("low", plain.RiskLevel);
        Assert.False(plain.Flagged);
        Assert.Empty(plain.Reasons);

        // Three spans each add a colour, a font and a size; with the wrapper's #1F2430, Arial and
        // 13px that makes four of each, as the expected reasons say.
        var styled = wrapper + "<p>" + string.Concat(new[] { "#FF0000", "#00AA00", "#0000FF" }.Select((c, i) =>
            $"<span style=\"color:{c};font-family:&quot;Font{i}&quot;;font-size:{20 + i}px;\">Sale</span>")) + "</p></div>";
        var heavy = DeliverabilityChecker.Assess("Hi", styled, "Sale Sale Sale");
        Assert.True(heavy.Flagged);
        // Flagged, yet only medium: the three style counts alone do not reach high risk.
        Assert.Equal("medium", heavy.RiskLevel);
        Assert.Equal(new[] { "4 text colours", "4 fonts", "4 font sizes" }, heavy.Reasons);
        // Two span colours plus the wrapper colour make three, which is already reported as a
        // reason; the risk level here is not asserted.
        var twoColours = DeliverabilityChecker.Assess("Hi", wrapper + "<p><span style=\"color:#FF0000;\">Sale</span> <span style=\"color:#0000FF;\">now</span></p></div>", "Sale now");
        Assert.Equal(new[] { "3 text colours" }, twoColours.Reasons);

        // Four images alone take the score from 100 to 55 and reach high risk.
        var images = DeliverabilityChecker.Assess("Hi", wrapper + "<img src=\"a\"/><img src=\"b\"/><img src=\"c\"/><img src=\"d\"/></div>", "Look");
        Assert.Equal("high", images.RiskLevel);
        Assert.Equal(55, images.Score);
    }

    /// <summary>
    /// If the anchor colour and the colour on the link text both counted, the wrapper colour would
    /// make three and produce a colour reason as in the previous test; the only expected reason is
    /// the image, and one image keeps the risk low.
    /// </summary>
    [Fact]
    public void Deliverability_EditorBodyWithAToolbarLinkAndAnImage_IsPenalisedOnlyForTheImage()
    {
        // As FlowDocumentHtmlConverter.ToHtml writes it: runs of the default colour unstyled, a
        // link with its anchor colour and a colour set on its text.
        const string text = "Hi {{FirstName}}, I read your piece on raised beds and thought our planting guide would suit your readers. ";
        var html = "<div style=\"font-family:Arial,sans-serif;font-size:13px;color:#1F2430;\"><p style=\"margin:0 0 10px 0;text-align:left;\">"
            + $"{text}<a href=\"https://site.test/\" style=\"color:#2E9C96;\"><span style=\"color:#008080;\">the guide</span></a>"
            + "<img src=\"data:image/png;base64,iVBORw0KGgo=\" style=\"max-width:100%;\"/></p></div>";
        var result = DeliverabilityChecker.Assess("Hi", html, text + "the guide");
        Assert.Equal(new[] { "an image" }, result.Reasons);
        Assert.Equal("low", result.RiskLevel);
    }

    /// <summary>
    /// Both the sent time and the open time must carry DateTimeKind.Local and fall within the last
    /// minute of the local clock.
    /// </summary>
    [Fact]
    public async Task Tracker_SentAndOpenedTimes_ComeBackInLocalTime()
    {
        var tracking = new TrackingSettings { ServerBaseUrl = _url, ApiKey = ApiKey };
        var tracker = new EmailTrackerService();
        await tracker.RegisterSentEmailAsync(tracking, "t1", "c1", "me@sender.test", "ann@site.test", "Hi", CancellationToken.None, "sent", "", "tok");
        (await Http.GetAsync($"{_url}/track.php?id=t1&campaign=c1")).Dispose();
        var sentAt = Assert.Single(await tracker.GetCampaignEmailsAsync(tracking, "c1")).SentAt;
        var openedAt = Assert.Single(await tracker.GetEmailOpensAsync(tracking, "t1")).OpenedAt;
        foreach (var time in new[] { sentAt, openedAt })
        {
            Assert.Equal(DateTimeKind.Local, time.Kind);
            // In zones behind UTC a UTC value labelled local lies in the future and fails the zero
            // bound; in zones ahead of UTC it lies hours back and fails the one-minute bound.
            Assert.InRange(DateTime.Now - time, TimeSpan.Zero, TimeSpan.FromMinutes(1));
        }
    }

    /// <summary>
    /// The expected texts match waiting n−1 times, between sends, at the mean of the two delay
    /// arguments in seconds: 11 emails give 10 × 45 s = 450 s, about 8 minutes; 1531 give 1530 × 60
    /// s = 25.5 hours.
    /// </summary>
    [Fact]
    public void TimeEstimator_CountsDelaysBetweenSends_OrDaysWhenOverTheDailyLimit()
    {
        // No emails gives an empty string instead of an estimate.
        Assert.Equal(string.Empty, CampaignTimeEstimator.Estimate(0, 1, 30, 60, null));
        // One email has no gap between sends, yet the estimate still shows about a second.
        Assert.Equal("Estimated completion: ~1 second", CampaignTimeEstimator.Estimate(1, 1, 30, 60, null));
        Assert.Equal("Estimated completion: ~8 minutes", CampaignTimeEstimator.Estimate(11, 1, 30, 60, 50));
        // With zero accounts and a limit of 0 no daily-limit text appears; 25.5 hours is shown
        // without its half hour.
        Assert.Equal("Estimated completion: ~1 day 1 hour", CampaignTimeEstimator.Estimate(1531, 0, 60, 60, 0));
        // A limit of 50 over 2 accounts gives 100 a day, so 250 emails span 3 days (2.5 rounded
        // up), and this text replaces the delay-based estimate.
        Assert.Equal("Estimated completion: spans 3 days due to the daily sending limit (100/day combined across 2 accounts)",
            CampaignTimeEstimator.Estimate(250, 2, 10, 30, 50));
    }

    /// <summary>
    /// Spaces inside the braces are trimmed and lookups ignore case, so {{ First Name }} finds the
    /// extra field, {{name}} the Name property and {{Domain}} the domain; {{ missing }} matches
    /// nothing and becomes empty, while {{first-name}} is left exactly as written.
    /// </summary>
    [Fact]
    public void MergeTemplate_FillsFixedAndExtraFields_LeavesUnknownSyntaxAlone()
    {
        var lead = new Lead { Email = "ann@site.test", Domain = "site.test", Name = "Ann" };
        lead.SetField("First Name", "Annie");
        Assert.Equal("Hi Annie (Ann) at site.test, {{first-name}}.",
            CampaignSendService.MergeTemplate("Hi {{ First Name }} ({{name}}) at {{Domain}}, {{first-name}}{{ missing }}.", lead));
    }
}
