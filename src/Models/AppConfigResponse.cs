/*
 * Maps the app configuration JSON, through snake_case JsonPropertyName keys, onto per-module
 * switches, an announcement banner, credit allowances and account limits. The module dictionary
 * and every nested section start as new instances, so a response that omits a section still
 * deserializes to usable defaults instead of null. A module the server describes without those
 * keys stays enabled and open to plan "all".
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace JALLETO.App.Models;

public class AppConfigResponse
{
    [JsonPropertyName("modules")]
    public Dictionary<string, ModuleConfig> Modules { get; set; } = new();

    [JsonPropertyName("announcement_banner")]
    public AnnouncementBannerConfig AnnouncementBanner { get; set; } = new();

    [JsonPropertyName("credits")]
    public CreditsConfig Credits { get; set; } = new();

    [JsonPropertyName("limits")]
    public LimitsConfig Limits { get; set; } = new();
}

public class ModuleConfig
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;

    [JsonPropertyName("maintenance_message")]
    public string? MaintenanceMessage { get; set; }

    [JsonPropertyName("plan_restriction")]
    public string PlanRestriction { get; set; } = "all";

    [JsonPropertyName("display_name")]
    public string DisplayName { get; set; } = string.Empty;
}

public class AnnouncementBannerConfig
{
    [JsonPropertyName("active")]
    public bool Active { get; set; }

    [JsonPropertyName("text")]
    public string Text { get; set; } = string.Empty;

    [JsonPropertyName("animation")]
    public string Animation { get; set; } = "static";

    [JsonPropertyName("position")]
    public string Position { get; set; } = "center";

    [JsonPropertyName("bg_color")]
    public string BgColor { get; set; } = "#FDA602";

    [JsonPropertyName("text_color")]
    public string TextColor { get; set; } = "#1A1206";
}

public class CreditsConfig
{
    [JsonPropertyName("free_daily")]
    public int FreeDaily { get; set; }

    [JsonPropertyName("pro_monthly")]
    public int ProMonthly { get; set; }

    /// <summary>
    /// Kept as raw strings; nothing here parses or checks the reset time or the timezone.
    /// </summary>
    [JsonPropertyName("reset_time")]
    public string ResetTime { get; set; } = string.Empty;

    [JsonPropertyName("timezone")]
    public string Timezone { get; set; } = string.Empty;
}

public class LimitsConfig
{
    /// <summary>
    /// A plain int, so a missing key reads as 0, which cannot be told apart from a sent 0; the
    /// nullable property below keeps that distinction.
    /// </summary>
    [JsonPropertyName("max_sending_accounts_free")]
    public int MaxSendingAccountsFree { get; set; }

    // null = unknown/unset (the server did not send this key).
    [JsonPropertyName("daily_sending_limit_per_account")]
    public int? DailySendingLimitPerAccount { get; set; }
}
