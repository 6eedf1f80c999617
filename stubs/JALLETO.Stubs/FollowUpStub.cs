// Stands in for the product maker's follow-up scheduling server (the app's
// FollowUpSchedulingService.DefaultBaseUrl), which can't be had. It keeps each account's app
// password per session, keeps the follow-ups scheduled for each campaign, sends the due ones over
// SMTP with that password (SmtpHost/SmtpPort settings, Gmail by default), and cancels an account's
// pending follow-ups when its password is revoked. State lives in memory for the life of the
// process. Calls are JSON POSTs carrying the app's session_token; one without it is refused.
using System.Text.Json;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace JALLETO.Stubs;

public static class FollowUpStub
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    private sealed class Request
    {
        public string SessionToken { get; set; } = "";
        public string AccountEmail { get; set; } = "";
        public string AppPassword { get; set; } = "";
        public string RecipientEmail { get; set; } = "";
        public string Subject { get; set; } = "";
        public string HtmlBody { get; set; } = "";
        public string PlainBody { get; set; } = "";
        public DateTime ScheduledFor { get; set; }
        public int StepNumber { get; set; }
        public string CampaignId { get; set; } = "";
        public string? TrackingId { get; set; }
    }

    private sealed class FollowUp
    {
        public required Request Data { get; init; }
        public string Status { get; set; } = "scheduled";
    }

    public static WebApplication MapFollowUpStub(this WebApplication app)
    {
        var credentials = new Dictionary<(string Session, string Account), string>();
        var followUps = new List<FollowUp>();
        var gate = new object();
        static (string, string) Key(Request r) => (r.SessionToken, r.AccountEmail.Trim().ToLowerInvariant());
        IResult Fail(int status, string error) => Results.Json(new { Success = false, Error = error }, Json, statusCode: status);

        void Map(string path, Func<Request, IResult> handle) => app.MapPost(path, async (HttpRequest req) =>
        {
            Request? body;
            try { body = await req.ReadFromJsonAsync<Request>(Json); }
            catch (JsonException) { return Fail(400, "invalid JSON"); }
            if (string.IsNullOrWhiteSpace(body?.SessionToken)) return Fail(401, "session_token is required");
            lock (gate) return handle(body);
        });

        Map("/followup_credential.php", r =>
        {
            if (string.IsNullOrWhiteSpace(r.AccountEmail) || string.IsNullOrWhiteSpace(r.AppPassword))
                return Fail(400, "account_email and app_password are required");
            credentials[Key(r)] = r.AppPassword;
            return Results.Json(new { Success = true }, Json);
        });

        Map("/followup_revoke.php", r =>
        {
            credentials.Remove(Key(r));
            var cancelled = 0;
            foreach (var f in followUps.Where(f => f.Status == "scheduled" && Key(f.Data) == Key(r)))
            {
                f.Status = "cancelled";
                cancelled++;
            }
            return Results.Json(new { Success = true, Cancelled = cancelled }, Json);
        });

        Map("/followup_schedule.php", r =>
        {
            // The server can only send with a password it holds for that account.
            if (!credentials.ContainsKey(Key(r))) return Fail(409, "no credential synced for this account");
            if (string.IsNullOrWhiteSpace(r.RecipientEmail) || string.IsNullOrWhiteSpace(r.CampaignId))
                return Fail(400, "recipient_email and campaign_id are required");
            r.ScheduledFor = r.ScheduledFor.ToUniversalTime();
            followUps.Add(new FollowUp { Data = r });
            return Results.Json(new { Success = true, Id = followUps.Count }, Json);
        });

        Map("/followup_status.php", r => Results.Json(new
        {
            Success = true,
            Steps = followUps
                .Where(f => f.Data.SessionToken == r.SessionToken && f.Data.CampaignId == r.CampaignId)
                .OrderBy(f => f.Data.ScheduledFor).ThenBy(f => f.Data.StepNumber)
                .Select(f => new { f.Data.StepNumber, f.Data.RecipientEmail, f.Data.ScheduledFor, f.Status })
                .ToList(),
        }, Json));

        // Every 30 s, the follow-ups now due go out from their account.
        var smtpHost = app.Configuration["SmtpHost"] ?? "smtp.gmail.com";
        var smtpPort = int.TryParse(app.Configuration["SmtpPort"], out var port) ? port : 587;
        var timer = new Timer(_ =>
        {
            List<(FollowUp FollowUp, string Password)> due;
            lock (gate)
            {
                due = followUps
                    .Where(f => f.Status == "scheduled" && f.Data.ScheduledFor <= DateTime.UtcNow && credentials.ContainsKey(Key(f.Data)))
                    .Select(f => (f, credentials[Key(f.Data)])).ToList();
                foreach (var (f, _) in due) f.Status = "sending";
            }
            foreach (var (f, password) in due)
            {
                var status = SendAsync(smtpHost, smtpPort, f.Data, password).GetAwaiter().GetResult() ? "sent" : "failed";
                lock (gate) f.Status = status;
            }
        }, null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
        app.Lifetime.ApplicationStopping.Register(() => timer.Dispose());

        return app;
    }

    private static async Task<bool> SendAsync(string host, int port, Request f, string password)
    {
        try
        {
            var message = new MimeMessage();
            message.From.Add(MailboxAddress.Parse(f.AccountEmail));
            message.To.Add(MailboxAddress.Parse(f.RecipientEmail));
            message.Subject = f.Subject;
            message.Body = new BodyBuilder { TextBody = f.PlainBody, HtmlBody = f.HtmlBody }.ToMessageBody();
            using var client = new SmtpClient { Timeout = 30_000 };
            await client.ConnectAsync(host, port, SecureSocketOptions.StartTlsWhenAvailable);
            await client.AuthenticateAsync(f.AccountEmail, password);
            await client.SendAsync(message);
            await client.DisconnectAsync(true);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
