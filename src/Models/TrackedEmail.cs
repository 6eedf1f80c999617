using System;
using System.Text.Json.Serialization;

namespace JALLETO.App.Models;

/// <summary>
/// One email registered with the tracking server, as its email lists return it. IsOpened and
/// OpenCount are computed by the server from the pixel fetches it recorded, minus excluded ones.
/// </summary>
public class TrackedEmail
{
    [JsonPropertyName("tracking_id")]
    public string TrackingId { get; set; } = string.Empty;

    [JsonPropertyName("recipient_email")]
    public string RecipientEmail { get; set; } = string.Empty;

    [JsonPropertyName("subject")]
    public string Subject { get; set; } = string.Empty;

    /// <summary>The server sends UTC; it is kept in local time for display.</summary>
    [JsonPropertyName("sent_at")]
    public DateTime SentAt { get; set => field = value.ToLocalTime(); }

    [JsonPropertyName("is_opened")]
    public bool IsOpened { get; set; }

    [JsonPropertyName("open_count")]
    public int OpenCount { get; set; }
}
