/*
 * Exercises domain email discovery, address scoring, page fetching, MX and SMTP checks,
 * domain-list import, result export and domain-rating lookups, each against servers that this file
 * runs on the loopback address. LocalHttpServer serves scripted pages and records requests;
 * RawSite answers over bare TCP so a test can control headers and stall a body; FakeSmtpPeer
 * scripts an SMTP dialogue on port 25. Each crawl gets a fresh crawler and cache, so crawls in one
 * test share only the server and the fetch service. File tests read and write under one shared
 * directory, and the PDF test installs a process-wide fallback font resolver.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using JALLETO.App.Models;
using JALLETO.App.Services;
using PdfSharp.Fonts;
using PdfSharp.Pdf.IO;
using Xunit;

namespace JALLETO.App.Tests;

public class DiscoveryVerificationTests
{
    /// <summary>
    /// Created once, when the class is first used; every file test writes its inputs and outputs
    /// here under fixed names, so each run overwrites the last.
    /// </summary>
    private static readonly string Dir = Directory.CreateDirectory(Path.Combine(TestEnvironment.ConfigHome, "issue3")).FullName;

    /// <summary>
    /// Each crawl gets a new crawler with its own new DiscoveryCacheService, so no cache object is
    /// shared between two crawls of one test.
    /// </summary>
    private static DomainCrawler NewCrawler(HttpFetchService fetch) =>
        new(fetch, new EmailScorer(ScoringSettings.CreateDefault()), CrawlSettings.CreateDefault(), new DiscoveryCacheService());

    [Fact]
    public async Task Crawler_FindsTheContactPageEmail_WithSourceConfidenceAndCategories()
    {
        // The homepage holds decoys: an address inside a script, an off-site Contact link, a
        // footer address on another domain, and two category links whose names are expected back
        // as Categories.
        const string home = """
            <html><body>
              <header><nav><a href="/category/travel/">Travel</a> <a href="/category/food/">Food</a>
                <a href="/contact-us">Contact</a> <a href="/about">About us</a> <a href="https://elsewhere.test/contact">Contact us</a></nav></header>
              <main><p>Welcome</p><script>var s = "tracker@cdn.test";</script></main>
              <div class="site-footer">Reach me at me.personal.address@gmail.test</div>
            </body></html>
            """;
        // Any path other than the three pages answers 404, so only these pages can yield
        // addresses.
        using var site = new LocalHttpServer((path, _) => path switch
        {
            "/" => (200, "text/html", home),
            "/contact-us" => (200, "text/html", """<p>Write to <a href="mailto:Editor@site.test?subject=Hi">the editor</a></p>"""),
            "/about" => (200, "text/html", "<p>Team: john.doe.writer@site.test, logo@2x.png</p>"),
            _ => (404, "text/html", "missing"),
        });
        using var fetch = new HttpFetchService(TimeSpan.FromSeconds(10));
        // A bare host:port, as a user pastes a domain: https is tried first, then http answers.
        var domain = site.BaseUrl["http://".Length..];

        // With BestMatchOnly only Best is filled and All stays null, as the later assertion
        // checks.
        var best = await NewCrawler(fetch).CrawlAsync(domain, ScanMode.BestMatchOnly, CancellationToken.None);
        Assert.Equal(DiscoveryStatus.Found, best.Status);
        Assert.Equal("editor@site.test", best.Best!.Email);
        Assert.Equal(SourceLocation.ContactOrAdvertisePage, best.Best.Source);
        Assert.Equal(site.BaseUrl + "/contact-us", best.Best.SourcePageUrl);
        // 25 (good prefix) + 5 * (1 - 6/12) (short local part) + 28 (contact page), of 108.
        Assert.Equal(55.5, best.Best.RawScore, 3);
        // Confidence is the raw score as a share of the 108 maximum: 55.5 / 108 * 100 ≈ 51.39.
        Assert.Equal(55.5 / 108 * 100, best.Best.Confidence, 3);
        Assert.Equal(3, best.CandidatesFound);
        Assert.Null(best.All);
        Assert.Equal(new[] { "Travel", "Food" }, best.Categories);

        var all = await NewCrawler(fetch).CrawlAsync(domain, ScanMode.FindAllEmails, CancellationToken.None);
        Assert.Equal(new[] { "editor@site.test", "me.personal.address@gmail.test", "john.doe.writer@site.test" }, all.All!.Select(e => e.Email));
        Assert.Equal(new[] { SourceLocation.ContactOrAdvertisePage, SourceLocation.HomepageFooter, SourceLocation.AboutOrTeamPage }, all.All!.Select(e => e.Source));
    }

    [Fact]
    public async Task Crawler_FallsBackToTheSitemap_ReportsNotFound_AndInvalidForAnUnreachableHomepage()
    {
        // The same server is crawled twice, first with no sitemap (404), then with one. baseUrl is
        // filled in after the server starts, because the loc entries need absolute URLs that carry
        // its port.
        var withSitemap = false;
        var baseUrl = string.Empty;
        using var site = new LocalHttpServer((path, _) => path switch
        {
            "/" => (200, "text/html", "<html><body><p>Nothing to see</p></body></html>"),
            "/sitemap.xml" when withSitemap => (200, "application/xml",
                $"<urlset><url><loc>{baseUrl}/blog/post-1</loc></url><url><loc>{baseUrl}/contact</loc></url></urlset>"),
            "/contact" => (200, "text/html", "<p>info@site2.test</p>"),
            _ => (404, "text/html", "missing"),
        });
        baseUrl = site.BaseUrl;
        using var fetch = new HttpFetchService(TimeSpan.FromSeconds(10));

        // The homepage has neither an address nor links, so without a sitemap the crawl ends
        // NotFound with no Best.
        var none = await NewCrawler(fetch).CrawlAsync(site.BaseUrl, ScanMode.BestMatchOnly, CancellationToken.None);
        Assert.Equal(DiscoveryStatus.NotFound, none.Status);
        Assert.Null(none.Best);

        withSitemap = true;
        var mapped = await NewCrawler(fetch).CrawlAsync(site.BaseUrl, ScanMode.BestMatchOnly, CancellationToken.None);
        Assert.Equal(DiscoveryStatus.Found, mapped.Status);
        Assert.Equal(SourceLocation.SitemapFallback, mapped.Best!.Source);
        // The sitemap names /blog/post-1 and /contact, but only /contact may be fetched, so the
        // crawler picks sitemap entries instead of following all of them.
        Assert.DoesNotContain(site.Requests, r => r.Path == "/blog/post-1");

        // No server is started on the port from TestEnvironment.FreePort, so the connection fails;
        // the Note must name the failure reason.
        var invalid = await NewCrawler(fetch).CrawlAsync("127.0.0.1:" + TestEnvironment.FreePort(), ScanMode.BestMatchOnly, CancellationToken.None);
        Assert.Equal(DiscoveryStatus.InvalidDomain, invalid.Status);
        Assert.Contains(nameof(FetchFailureReason.ConnectionFailed), invalid.Note);
    }

    /// <summary>
    /// A bare HTTP server on 127.0.0.1 that ignores the Host header, so a test can crawl "localhost"
    /// and name@x.localhost is on the site's own domain. A null page sends its headers, then stalls.
    /// </summary>
    private static string RawSite(Func<string, string?> page)
    {
        // Port 0 lets the OS pick a free port, read back when the URL is built.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(async () =>
                {
                    using var stream = client.GetStream();
                    // Only the request line, "GET /path HTTP/1.1", is read; splitting on spaces
                    // gives the path at index 1, and headers are never read.
                    var body = page((await new StreamReader(stream).ReadLineAsync())!.Split(' ')[1]);
                    // Content-Length counts characters, which equals bytes only for ASCII pages
                    // such as these. For a null page it claims 99 bytes and sends none, so the
                    // client waits for a body that never comes.
                    await stream.WriteAsync(Encoding.UTF8.GetBytes($"HTTP/1.1 200 OK\r\nConnection: close\r\nContent-Length: {body?.Length ?? 99}\r\n\r\n{body}"));
                    // Holding the connection open for 30 s keeps the stall going well past a
                    // one-second fetch timeout; real pages close at once.
                    await Task.Delay(body is null ? 30_000 : 0);
                });
            }
        });
        return $"http://localhost:{((IPEndPoint)listener.LocalEndpoint).Port}";
    }

    [Fact]
    public async Task Fetch_GivesUpOnABodyThatStalls_AfterTheRequestTimeout()
    {
        using var fetch = new HttpFetchService(TimeSpan.FromSeconds(1));
        // The fetch times out after one second; WaitAsync makes the test fail after 10 s instead
        // of hanging if the fetch never returns.
        var result = await fetch.FetchWithFallbackAsync(RawSite(_ => null) + "/", CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(FetchFailureReason.Timeout, result.FailureReason);
    }

    [Fact]
    public async Task Crawler_BestMatchReportsTheBestScoringAddress_NotTheFirstOnTheOwnDomain()
    {
        // Both addresses are on the own domain through its news subdomain. editor on the contact
        // page scores 40 + 25 + 5 * (1 - 6/12) + 28 = 95.5. The author address comes first but
        // gets no prefix bonus, and at 17 characters its local part is too long for the length
        // bonus. Any other path answers an empty page.
        var site = RawSite(path => path switch
        {
            "/" => """<nav><a href="/contact">Contact</a></nav><p>By john.smith.author@news.localhost</p>""",
            "/contact" => "<p>editor@news.localhost</p>",
            _ => "",
        });
        using var fetch = new HttpFetchService(TimeSpan.FromSeconds(10));
        var best = await NewCrawler(fetch).CrawlAsync(site, ScanMode.BestMatchOnly, CancellationToken.None);
        Assert.Equal("editor@news.localhost", best.Best!.Email);
    }

    [Fact]
    public async Task Crawler_ReachesAContactPageCutByThePerKindLimit_ThroughTheSitemap()
    {
        // Unlisted paths answer 200 with an empty page, so /advertise and /partners load but hold
        // nothing; the only address is on /contact, which is linked after the other two and also
        // listed in the sitemap with a relative loc.
        using var site = new LocalHttpServer((path, _) => path switch
        {
            "/" => (200, "text/html", """<nav><a href="/advertise">Advertise</a> <a href="/partners">Partners</a> <a href="/contact">Contact</a></nav>"""),
            "/sitemap.xml" => (200, "application/xml", "<urlset><url><loc>/contact</loc></url></urlset>"),
            "/contact" => (200, "text/html", "<p>editor@site.test</p>"),
            _ => (200, "text/html", ""),
        });
        using var fetch = new HttpFetchService(TimeSpan.FromSeconds(10));
        var outcome = await NewCrawler(fetch).CrawlAsync(site.BaseUrl, ScanMode.BestMatchOnly, CancellationToken.None);
        Assert.Equal("editor@site.test", outcome.Best!.Email);
    }

    [Fact]
    public async Task MxLookup_ThrowsOperationCanceled_WhenItsTokenIsCancelled()
    {
        // The token is already cancelled before the call; ThrowsAnyAsync also accepts subclasses
        // such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new DnsMxResolver().ResolveAsync("example.com", new CancellationToken(true)));
    }

    [Fact]
    public void Scorer_AppliesDomainPrefixLengthAndSourceRules()
    {
        var scorer = new EmailScorer(ScoringSettings.CreateDefault());

        // 40 (own domain, "www." ignored) + 25 (prefix) + 5 * (1 - 4/12) + 35 (footer), of 108.
        var info = scorer.Score("info@example.com", SourceLocation.HomepageFooter, "https://www.example.com/", "www.example.com");
        // 40 + 25 + 5 * (8/12) + 35 = 103.333, and 103.333 / 108 * 100 = 95.679.
        Assert.Equal(103.333, info.RawScore, 3);
        Assert.Equal(95.679, info.Confidence, 3);

        // A subdomain matches, and a prefix followed by a separator counts.
        var sales = scorer.Score("sales-team@blog.example.com", SourceLocation.ContactOrAdvertisePage, "u", "example.com");
        // "sales" followed by '-' counts as the prefix; the 10-character local part earns 5 *
        // (2/12) ≈ 0.833, for 93.833 in all.
        Assert.Equal(40 + 25 + 5 * (2 / 12.0) + 28, sales.RawScore, 3);

        // "information" is not the prefix "info"; another domain gets no bonus; a long local part gets none.
        var other = scorer.Score("information.desk@example.org", SourceLocation.HomepageBody, "u", "example.com");
        // 15 is the HomepageBody source weight alone.
        Assert.Equal(15, other.RawScore, 3);

        // Without source weights the maximum is the bonuses alone (70).
        var bare = new EmailScorer(new ScoringSettings { SourceLocationWeights = new() }).Score("info@example.com", SourceLocation.HomepageFooter, "u", "example.com");
        // With an empty weights map the source adds nothing and the maximum becomes 40 + 25 + 5 =
        // 70; info scores 68.333, which is 97.62%.
        Assert.Equal((65 + 5 * (8 / 12.0)) / 70 * 100, bare.Confidence, 3);
    }

    /// <summary>A scripted SMTP peer on 127.0.0.1:25 (the probe's fixed port); one connection at a time.</summary>
    private sealed class FakeSmtpPeer : IDisposable
    {
        private readonly TcpListener _listener = new(IPAddress.Loopback, 25);
        public List<string> Commands { get; } = new();
        public int Connections;

        public FakeSmtpPeer(Func<int, string> greeting, Func<string, string> rcptReply)
        {
            // ReuseAddress lets port 25 be bound again soon after an earlier listener in the
            // process has closed it.
            _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client;
                    // Stop in Dispose makes the pending accept throw, which ends this loop.
                    try { client = await _listener.AcceptTcpClientAsync(); } catch { return; }
                    using (client)
                    {
                        var stream = client.GetStream();
                        var reader = new StreamReader(stream, Encoding.ASCII);
                        var writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
                        // The count before the increment is passed in, so the first connection
                        // gets 0.
                        var hello = greeting(Connections++);
                        await writer.WriteLineAsync(hello);
                        // A greeting that is not 2xx, such as 421, ends the session right after
                        // the greeting, and the connection is closed.
                        if (!hello.StartsWith('2')) continue;
                        string? line;
                        while ((line = await reader.ReadLineAsync()) is not null)
                        {
                            lock (Commands) Commands.Add(line);
                            // line[9..^1] takes the address between "RCPT TO:<" (9 characters) and
                            // the closing '>'. QUIT gets 221; every other command, MAIL FROM
                            // included, gets 250.
                            await writer.WriteLineAsync(line.StartsWith("RCPT TO:<") ? rcptReply(line[9..^1]) : line == "QUIT" ? "221 bye" : "250 ok");
                            if (line == "QUIT") break;
                        }
                    }
                }
            });
        }

        public void Dispose() => _listener.Stop();
    }

    [Fact]
    public async Task SmtpProbe_TellsAcceptedRejectedCatchAllAndDeferred_AndSkipsAnMxWithoutAVerdict()
    {
        using var peer = new FakeSmtpPeer(
            n => n == 0 ? "421 busy, try the next MX" : "220-mx.test ESMTP\r\n220 ready",
            rcpt => rcpt.StartsWith("nobody@") ? "550 5.1.1 No such user"
                : rcpt.StartsWith("later@") ? "451 4.7.1 Try again later"
                : rcpt.EndsWith("@catchall.test") ? "250 ok"
                : rcpt.StartsWith("jalleto-catchall-probe-") ? "550 5.1.1 No such user"
                : "250 ok");
        var mx = new[] { new DnsMxResolver.MxRecord("127.0.0.1", 5), new DnsMxResolver.MxRecord("127.0.0.1", 10) };

        var accepted = await SmtpProbeService.ProbeAsync("editor@site.test", mx, CancellationToken.None);
        Assert.Equal(new SmtpProbeService.ProbeOutcome(SmtpProbeResult.Accepted, false, null), accepted);
        // Two connections: the 421 from the first MX sent the probe on to the second, which gave
        // the verdict.
        Assert.Equal(2, peer.Connections);
        Assert.Contains("MAIL FROM:<verify@jalleto.local>", peer.Commands);

        var catchAll = await SmtpProbeService.ProbeAsync("anyone@catchall.test", mx, CancellationToken.None);
        Assert.Equal(SmtpProbeResult.Accepted, catchAll.MailboxResult);
        // Both the real address and the probe address were accepted, so the mailbox reads Accepted
        // and the domain is flagged catch-all.
        Assert.True(catchAll.IsCatchAll);

        var rejected = await SmtpProbeService.ProbeAsync("nobody@site.test", mx, CancellationToken.None);
        Assert.Equal(SmtpProbeResult.Rejected, rejected.MailboxResult);
        Assert.Equal("550 5.1.1 No such user", rejected.Detail);

        var deferred = await SmtpProbeService.ProbeAsync("later@site.test", mx, CancellationToken.None);
        // A 4xx reply (451) gives Unknown, not Rejected.
        Assert.Equal(SmtpProbeResult.Unknown, deferred.MailboxResult);

        // Bad syntax is Invalid before any DNS lookup.
        var badSyntax = await EmailVerificationService.VerifyAsync("info@@site", CancellationToken.None);
        Assert.Equal(VerificationStatus.Invalid, badSyntax.Status);
        Assert.False(badSyntax.HasMxRecord);
    }

    [Fact]
    public void Import_ReadsDomainListsFromCsvTxtXlsxAndDocx_AndTheEmailListParserMerges()
    {
        var csv = Path.Combine(Dir, "list.csv");
        File.WriteAllText(csv, "Domain,Notes\nexample.com,first\n\"https://www.Foo.org/contact\",x\nEXAMPLE.com\n\n");
        // The Domain header is skipped and only the first column is read; blank lines are dropped,
        // EXAMPLE.com is dropped as a case-insensitive duplicate, and the quoted URL is kept as
        // written.
        Assert.Equal(new[] { "example.com", "https://www.Foo.org/contact" }, FileImportService.ImportDomains(csv));

        var txt = Path.Combine(Dir, "list.txt");
        File.WriteAllText(txt, "a.com\r\n  b.net \r\n");
        // Lines are trimmed, and CRLF endings are handled.
        Assert.Equal(new[] { "a.com", "b.net" }, FileImportService.ImportDomains(txt));

        var xlsx = Path.Combine(Dir, "list.xlsx");
        using (var wb = new XLWorkbook())
        {
            var ws = wb.Worksheets.Add("S");
            ws.Cell(1, 1).Value = "domain";
            ws.Cell(2, 1).Value = "c.io";
            ws.Cell(4, 1).Value = "d.co";
            ws.Cell(4, 2).Value = "ignored.com";
            wb.SaveAs(xlsx);
        }
        // The header row, the empty row 3 and column B are all skipped.
        Assert.Equal(new[] { "c.io", "d.co" }, FileImportService.ImportDomains(xlsx));

        var docx = Path.Combine(Dir, "list.docx");
        using (var doc = WordprocessingDocument.Create(docx, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
        {
            doc.AddMainDocumentPart().Document = new Document(new Body(
                new Paragraph(new Run(new Text("e.com"))),
                new Table(new TableRow(new TableCell(new Paragraph(new Run(new Text("f.com"))))))));
        }
        // Both a body paragraph and a table cell are read, in document order.
        Assert.Equal(new[] { "e.com", "f.com" }, FileImportService.ImportDomains(docx));

        var merged = EmailListParser.MergeAppend("a@x.com\n\nb@y.com", new[] { "B@y.com", " c@z.com " });
        Assert.Equal(new[] { "a@x.com", "b@y.com", "c@z.com" }, EmailListParser.ParseLines(merged));
        Assert.Equal(("example.com", "Info@Example.com"), EmailListParser.ParseDomainEmail("example.com, Info@Example.com"));
        // With only a mailto link, the domain is taken from the address.
        Assert.Equal(("site.io", "hi@site.io"), EmailListParser.ParseDomainEmail("<mailto:hi@site.io>"));
        Assert.Equal(("only-domain.com", ""), EmailListParser.ParseDomainEmail("only-domain.com"));
    }

    private sealed class DejaVuFallback : IFontResolver
    {
        /// <summary>
        /// Every family maps to DejaVuSans or its bold face; italic is ignored.
        /// </summary>
        public FontResolverInfo? ResolveTypeface(string familyName, bool isBold, bool isItalic) => new(isBold ? "DejaVuSans-Bold" : "DejaVuSans");
        public byte[]? GetFont(string faceName) => File.ReadAllBytes($"/usr/share/fonts/truetype/dejavu/{faceName}.ttf");
    }

    [Fact]
    public void Export_WritesTheScopedRowsAsCsvXlsxDocxAndPdf_AndVerificationCsvBlanksUncheckedFields()
    {
        var rows = new List<DomainResult>
        {
            new() { Domain = "a.com", BestEmail = "x@a.com", Source = SourceLocation.ContactOrAdvertisePage, SourcePageUrl = "https://a.com/c?x=1,2",
                    ConfidenceScore = 51.4, Status = DiscoveryStatus.Found, DomainRating = 42, VerificationStatus = VerificationStatus.Valid },
            new() { Domain = "b.com", Status = DiscoveryStatus.NotFound },
            new() { Domain = "c.com", Status = DiscoveryStatus.InvalidDomain, Note = "Homepage unreachable" },
        };
        // Range 2..3 picks the second and third rows, so its bounds read as 1-based and inclusive;
        // Last 1 picks only the final row.
        Assert.Equal(new[] { "b.com", "c.com" }, ExportService.ApplyScope(rows, ExportScope.Range, 0, 2, 3).Select(r => r.Domain));
        Assert.Equal(new[] { "c.com" }, ExportService.ApplyScope(rows, ExportScope.Last, 1, 0, 0).Select(r => r.Domain));

        var csv = Path.Combine(Dir, "out.csv");
        ExportService.Export(csv, ExportFormat.Csv, ExportService.ApplyScope(rows, ExportScope.First, 2, 0, 0));
        // First 2 leaves out c.com. Confidence 51.4 prints as 51%, the URL with a comma is quoted,
        // and the NotFound row has blank fields.
        Assert.Equal(new[]
        {
            "Domain,Email,Source,Confidence,Status,Source Page,Domain Rating,Verification",
            "a.com,x@a.com,Contact/Advertise Page,51%,Found,\"https://a.com/c?x=1,2\",42,Valid",
            "b.com,,,,NotFound,,,",
        }, File.ReadAllLines(csv));

        var xlsx = Path.Combine(Dir, "out.xlsx");
        ExportService.Export(xlsx, ExportFormat.Xlsx, rows);
        using (var wb = new XLWorkbook(xlsx))
        {
            Assert.Equal("Email", wb.Worksheet(1).Cell(1, 2).GetString());
            Assert.Equal("x@a.com", wb.Worksheet(1).Cell(2, 2).GetString());
            // A header plus three data rows makes row 4 the last one used.
            Assert.Equal(4, wb.Worksheet(1).LastRowUsed()!.RowNumber());
        }

        var docx = Path.Combine(Dir, "out.docx");
        ExportService.Export(docx, ExportFormat.Docx, rows);
        using (var doc = WordprocessingDocument.Open(docx, false))
            Assert.Equal(4, doc.MainDocumentPart!.Document.Body!.Descendants<TableRow>().Count());

        // Linux has no "Segoe UI": the test lends PDFsharp a DejaVu font (fonts-dejavu-core).
        GlobalFontSettings.FallbackFontResolver ??= new DejaVuFallback();
        var pdf = Path.Combine(Dir, "out.pdf");
        ExportService.Export(pdf, ExportFormat.Pdf, Enumerable.Repeat(rows[0], 60).ToList());
        // Sixty copies of one row must fill exactly three pages.
        Assert.Equal(3, PdfReader.Open(pdf, PdfDocumentOpenMode.Import).PageCount);

        var verified = new List<VerifiedEmailResult>
        {
            new() { Email = "a@x.com", Status = VerificationStatus.Valid, HasMxRecord = true, SmtpAccepted = true, RiskScore = 5 },
            new() { Email = "info@y.com", Status = VerificationStatus.Risky, HasMxRecord = true, SmtpAccepted = true, IsRole = true, RiskScore = 60, Note = "Catch-all domain" },
            new() { Email = "n@z.com", Status = VerificationStatus.Invalid, HasMxRecord = true, RiskScore = 100, Note = "Mailbox rejected" },
        };
        var vcsv = Path.Combine(Dir, "verified.csv");
        VerificationCsvService.ExportCsv(vcsv, verified);
        // Domain is the part after '@', and Date Verified is blank because no date is set. The
        // Invalid row leaves MX, SMTP and Risk Score blank even though HasMxRecord and RiskScore
        // are set on it.
        Assert.Equal(new[]
        {
            "Email,MX Record,SMTP,Status,Risk Score,Reason,Role Account,Domain,Date Verified",
            "a@x.com,True,True,Valid,5,,No,x.com,",
            "info@y.com,True,True,Risky,60,Catch-all domain,Yes,y.com,",
            "n@z.com,,,Invalid,,,No,z.com,",
        }, File.ReadAllLines(vcsv));
    }

    [Fact]
    public async Task DomainRatings_AskDrPhpOnceForTheNormalizedDomains_AndKeyTheAnswerTheSameWay()
    {
        using var server = new LocalHttpServer((path, _) => path == "/dr.php"
            ? (200, "application/json", """{"success":true,"ratings":{"WWW.Example.com":42.5,"other.org":7}}""")
            : (404, "application/json", "{}"));
        var ratings = new DomainRatingService(new LicensingService(server.BaseUrl), "tok");

        var map = await ratings.GetRatingsAsync(new[] { "https://www.example.com/contact", "Example.com", "other.org" });

        Assert.Equal(42.5, map[DomainRatingService.Normalize("example.com")]);
        Assert.Equal(7, map["other.org"]);
        // All the domains go in one request.
        var request = Assert.Single(server.Requests);
        Assert.Equal("""{"session_token":"tok","domains":["example.com","other.org"]}""", request.Body);
    }
}
