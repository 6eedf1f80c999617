namespace JALLETO.App.Models;

/// <summary>Where tracked campaigns register their emails and where the open pixel and click links point.</summary>
public class TrackingSettings
{
    public const string DefaultServerBaseUrl = "https://tracking.example/tracking";

    public string ServerBaseUrl { get; set; } = string.Empty;

    public string ApiKey { get; set; } = string.Empty;

    public bool IsConfigured => !string.IsNullOrWhiteSpace(ServerBaseUrl) && !string.IsNullOrWhiteSpace(ApiKey);

    /// <summary>Runs on every load: a blank server address falls back to the built-in one.</summary>
    public void ApplyBuiltInDefaults()
    {
        if (string.IsNullOrWhiteSpace(ServerBaseUrl))
            ServerBaseUrl = DefaultServerBaseUrl;
        ServerBaseUrl = ServerBaseUrl.TrimEnd('/');
    }
}
