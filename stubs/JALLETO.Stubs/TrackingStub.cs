// Stands in for the product maker's open-tracking server (the app's TrackingSettings.ServerBaseUrl),
// which can't be had. It keeps the emails the app registers, records an open each time a
// recipient's client fetches the track.php pixel and a click on click.php (then redirects), and
// answers stats.php and the app's list, opens and exclude calls from what it holds, in memory for
// the life of the process. Every call the app makes carries the API key as ?key=; the pixel and the
// click link, fetched by recipients, carry none.
using System.Text.Json;

namespace JALLETO.Stubs;

public static class TrackingStub
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    /// <summary>A transparent 1x1 GIF.</summary>
    private static readonly byte[] Pixel = Convert.FromBase64String("R0lGODlhAQABAIAAAAAAAP///yH5BAEAAAAALAAAAAABAAEAAAIBRAA7");

    private sealed class TrackedEmail
    {
        public string TrackingId { get; set; } = "";
        public string CampaignId { get; set; } = "";
        public string AccountEmail { get; set; } = "";
        public string RecipientEmail { get; set; } = "";
        public string Subject { get; set; } = "";
        public string Status { get; set; } = "sent";
        public string MessageId { get; set; } = "";
        public string SessionToken { get; set; } = "";
        public DateTime SentAt { get; set; }
        public List<Event> Opens { get; } = new();
        public List<Event> Clicks { get; } = new();
        public IEnumerable<Event> CountedOpens => Opens.Where(o => !o.Excluded);
    }

    private sealed class Event
    {
        public DateTime At { get; init; } = DateTime.UtcNow;
        public string Url { get; init; } = "";
        public bool Excluded { get; set; }
    }

    private sealed record ExcludeRequest(string? TrackingId);

    public static WebApplication MapTrackingStub(this WebApplication app, string apiKey)
    {
        var emails = new Dictionary<string, TrackedEmail>();
        var gate = new object();

        bool KeyOk(HttpRequest req) => req.Query["key"] == apiKey;
        IResult BadKey() => Results.Json(new { Success = false, Error = "invalid api key" }, Json, statusCode: 401);
        // Opens and clicks only count for a registered id, under the campaign it was sent for.
        TrackedEmail? Find(HttpRequest req) =>
            emails.GetValueOrDefault(req.Query["id"].ToString()) is { } e
            && (string.IsNullOrEmpty(req.Query["campaign"]) || e.CampaignId == req.Query["campaign"]) ? e : null;

        app.MapGet("/track.php", (HttpRequest req, HttpResponse res) =>
        {
            lock (gate) Find(req)?.Opens.Add(new Event());
            res.Headers.CacheControl = "no-store, no-cache, must-revalidate";
            return Results.Bytes(Pixel, "image/gif");
        });

        app.MapGet("/click.php", (HttpRequest req) =>
        {
            var url = req.Query["url"].ToString();
            if (!Uri.TryCreate(url, UriKind.Absolute, out var target) || (target.Scheme != "http" && target.Scheme != "https"))
                return Results.BadRequest();
            lock (gate) Find(req)?.Clicks.Add(new Event { Url = url });
            return Results.Redirect(url);
        });

        app.MapGet("/stats.php", (HttpRequest req) =>
        {
            if (!KeyOk(req)) return BadKey();
            lock (gate)
            {
                var sent = emails.Values.Where(e => e.CampaignId == req.Query["campaign"]).ToList();
                return Results.Json(new
                {
                    TotalOpens = sent.Sum(e => e.CountedOpens.Count()),
                    UniqueOpens = sent.Count(e => e.CountedOpens.Any()),
                    TotalClicks = sent.Sum(e => e.Clicks.Count),
                    UniqueClicks = sent.Count(e => e.Clicks.Count > 0),
                }, Json);
            }
        });

        app.MapPost("/register.php", async (HttpRequest req) =>
        {
            if (!KeyOk(req)) return BadKey();
            var email = await req.ReadFromJsonAsync<TrackedEmail>(Json);
            if (email is null || string.IsNullOrWhiteSpace(email.TrackingId) || string.IsNullOrWhiteSpace(email.RecipientEmail))
                return Results.Json(new { Success = false, Error = "tracking_id and recipient_email are required" }, Json, statusCode: 400);
            email.SentAt = DateTime.UtcNow;
            lock (gate)
            {
                // Registering an id again (e.g. a bounce after a retry) keeps the opens already recorded.
                if (emails.TryGetValue(email.TrackingId, out var existing))
                {
                    email.Opens.AddRange(existing.Opens);
                    email.Clicks.AddRange(existing.Clicks);
                }
                emails[email.TrackingId] = email;
            }
            return Results.Json(new { Success = true }, Json);
        });

        // One list call filtered by campaign, sending account, a sent-at window and the session
        // that registered the emails; newest first.
        app.MapGet("/emails.php", (HttpRequest req) =>
        {
            if (!KeyOk(req)) return BadKey();
            string Q(string name) => req.Query[name].ToString();
            DateTime? Time(string name) => DateTime.TryParse(Q(name), null, System.Globalization.DateTimeStyles.RoundtripKind, out var t) ? t.ToUniversalTime() : null;
            var (from, to) = (Time("from"), Time("to"));
            lock (gate)
            {
                return Results.Json(emails.Values
                    .Where(e => Q("campaign") == "" || e.CampaignId == Q("campaign"))
                    .Where(e => Q("account") == "" || e.AccountEmail.Equals(Q("account"), StringComparison.OrdinalIgnoreCase))
                    .Where(e => Q("session_token") == "" || e.SessionToken == Q("session_token"))
                    .Where(e => (from is null || e.SentAt >= from) && (to is null || e.SentAt < to))
                    .OrderByDescending(e => e.SentAt)
                    .Select(e => new
                    {
                        e.TrackingId, e.CampaignId, e.AccountEmail, e.RecipientEmail, e.Subject, e.Status, e.SentAt,
                        IsOpened = e.CountedOpens.Any(),
                        OpenCount = e.CountedOpens.Count(),
                    }).ToList(), Json);
            }
        });

        app.MapGet("/opens.php", (HttpRequest req) =>
        {
            if (!KeyOk(req)) return BadKey();
            lock (gate)
            {
                var email = emails.GetValueOrDefault(req.Query["id"].ToString());
                return Results.Json((email?.CountedOpens ?? Enumerable.Empty<Event>()).Select(o => new { OpenedAt = o.At }).ToList(), Json);
            }
        });

        // Excludes the opens recorded so far for one email (e.g. the sender's own); later opens count again.
        app.MapPost("/exclude.php", async (HttpRequest req) =>
        {
            if (!KeyOk(req)) return BadKey();
            var body = await req.ReadFromJsonAsync<ExcludeRequest>(Json);
            lock (gate)
            {
                if (body?.TrackingId is null || !emails.TryGetValue(body.TrackingId, out var email))
                    return Results.Json(new { Success = false, Error = "unknown tracking_id" }, Json, statusCode: 404);
                foreach (var open in email.Opens) open.Excluded = true;
                return Results.Json(new { Success = true }, Json);
            }
        });

        return app;
    }
}
