/*
 * Tests the settings store and the licensing and credit clients from start to finish. The settings
 * test writes into the temporary config folder that TestEnvironment prepares, and expects a
 * corrupted file to be replaced by the previous save when loading. The licensing test runs against
 * a LocalHttpServer that answers with the server's snake_case JSON replies, and checks that
 * CreditService's run id and balance follow those replies.
 */
using JALLETO.App.Models;
using JALLETO.App.Services;
using Xunit;

namespace JALLETO.App.Tests;

public class ShellTests
{
    private static readonly string SettingsPath = Path.Combine(TestEnvironment.ConfigHome, "JALLETO", "settings.json");

    [Fact]
    public void Settings_SaveLoad_RoundTrips_AndFallsBackToBackupWhenCorrupt()
    {
        var service = new SettingsService();
        var settings = service.Load();
        // The config folder starts empty, so the first load is expected to give the default server
        // URL.
        Assert.Equal(TrackingSettings.DefaultServerBaseUrl, settings.Tracking.ServerBaseUrl);

        settings.Crawl.MaxConcurrentDomains = 3;
        settings.Tracking.ApiKey = "k1";
        settings.Update.CheckOnStartup = false;
        service.Save(settings);
        // Saving twice makes 5 the current value, while 3 is the earlier save that the final
        // assertion depends on.
        settings.Crawl.MaxConcurrentDomains = 5;
        service.Save(settings);

        var loaded = service.Load();
        Assert.Equal(5, loaded.Crawl.MaxConcurrentDomains);
        Assert.False(loaded.Update.CheckOnStartup);
        Assert.True(loaded.Tracking.IsConfigured);

        // With invalid JSON in the main file, Load is expected to return the earlier save, so 3
        // comes back instead of 5.
        File.WriteAllText(SettingsPath, "{ not json");
        Assert.Equal(3, service.Load().Crawl.MaxConcurrentDomains);
    }

    [Fact]
    public async Task Licensing_ReadsTheServersSnakeCaseReplies_AndCreditsFollowThem()
    {
        using var server = new LocalHttpServer((path, _) => path switch
        {
            "/check_session.php" => (200, "application/json", """{"valid":true,"credits_balance":42.5,"plan":"paid"}"""),
            "/consume_credit.php" => (200, "application/json", """{"success":true,"balance":41.5}"""),
            "/start_run.php" => (200, "application/json", """{"success":true,"run_id":77}"""),
            _ => (404, "application/json", """{"status":"error","error":"unknown"}"""),
        });
        var licensing = new LicensingService(server.BaseUrl + "/");

        var check = await licensing.CheckSessionAsync("tok");
        Assert.True(check!.Valid);
        Assert.Equal(42.5m, check.CreditsBalance);
        Assert.Equal("paid", check.Plan);

        // The service starts at the balance of 42.5 that check_session reported, and after one
        // consume the test expects 41.5, the balance in the stub's reply.
        var credits = new CreditService(licensing, "tok", "me@example.com", check.CreditsBalance, check.Plan!);
        Assert.Equal(77, await credits.StartRunAsync("finder"));
        Assert.True(await credits.ConsumeAsync("scan", 77));
        Assert.Equal(41.5m, credits.CreditsBalance);
        // The run id of 77 from start_run must be forwarded inside the consume request's JSON
        // body.
        Assert.Contains(server.Requests, r => r.Path == "/consume_credit.php" && r.Body.Contains("\"run_id\":77"));

        // An error body from an unknown endpoint still parses: failure is read from its fields.
        var activate = await licensing.ActivateAsync("user", "key");
        Assert.NotEqual("success", activate!.Status);
        Assert.Equal("unknown", activate.Error);
    }
}
