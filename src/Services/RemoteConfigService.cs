/*
 * Keeps the app's module and limit configuration in sync with a remote endpoint. Config starts as
 * a built-in fallback. The service fetches once during construction and then every 15 minutes
 * through a DispatcherTimer. A response replaces Config only if it parses and contains at least
 * one module. ConfigUpdated fires only when the accepted raw JSON differs from the last accepted
 * text, and every failure leaves the current Config in place without raising anything.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Threading;
using JALLETO.App.Models;

namespace JALLETO.App.Services
{
    public class RemoteConfigService
    {
        private const string ConfigUrl = "https://config.example/app-config.php";
        private static readonly HttpClient Http = new()
        {
            Timeout = TimeSpan.FromSeconds(15)
        };

        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNameCaseInsensitive = true
        };

        private readonly string _sessionToken;
        private readonly DispatcherTimer _timer;
        private bool _checking;
        private string? _lastRawJson;

        /// <summary>
        /// This holds the fallback until a fetch succeeds, so readers never see null.
        /// </summary>
        public AppConfigResponse Config { get; private set; } = FallbackConfig();
        public event Action? ConfigUpdated;

        public RemoteConfigService(string sessionToken)
        {
            _sessionToken = sessionToken;

            _timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMinutes(15)
            };
            _timer.Tick += async (_, _) => await RefreshAsync();
            _timer.Start();

            // The first fetch is started without awaiting, so the constructor returns before any
            // remote config arrives.
            _ = RefreshAsync();
        }

        public async Task RefreshAsync()
        {
            // This skips a refresh while another is still awaiting, so a slow request and a timer
            // tick cannot overlap.
            if (_checking) return;
            _checking = true;
            try
            {
                var url = ConfigUrl;
                if (!string.IsNullOrWhiteSpace(_sessionToken))
                {
                    // The token is URL-escaped, and a blank token sends the bare URL.
                    url += "?session_token=" + Uri.EscapeDataString(_sessionToken);
                }

                var raw = await Http.GetStringAsync(url);
                var parsed = JsonSerializer.Deserialize<AppConfigResponse>(raw, JsonOptions);
                // An empty module set is rejected, so the previous or fallback config stays.
                if (parsed is null || parsed.Modules.Count == 0) return;

                // The comparison is on raw text, so a whitespace-only difference counts as a
                // change. Because _lastRawJson starts null, the first successful fetch always
                // raises ConfigUpdated.
                var changed = raw != _lastRawJson;
                _lastRawJson = raw;
                Config = parsed;
                if (changed) ConfigUpdated?.Invoke();
            }
            catch { }
            finally { _checking = false; }
        }

        private static AppConfigResponse FallbackConfig() => new()
        {
            Modules = new Dictionary<string, ModuleConfig>
            {
                ["finder"]       = new() { Enabled = true, PlanRestriction = "all", DisplayName = "Email Finder" },
                ["verifier"]     = new() { Enabled = true, PlanRestriction = "all", DisplayName = "Email Verifier" },
                ["sender"]       = new() { Enabled = true, PlanRestriction = "all", DisplayName = "Email Sender" },
                ["negotiation"]  = new() { Enabled = true, PlanRestriction = "all", DisplayName = "Outreach & Negotiation" }
            },
            AnnouncementBanner = new AnnouncementBannerConfig { Text = string.Empty, Active = false },
            Credits = new CreditsConfig { FreeDaily = 300, ProMonthly = 6000, ResetTime = "00:00", Timezone = "Asia/Karachi" },
            Limits = new LimitsConfig { MaxSendingAccountsFree = 2 }
        };
    }
}
