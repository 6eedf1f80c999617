using System;
using System.Text.Json.Serialization;

namespace JALLETO.App.Models;

public class EmailOpenEvent
{
    /// <summary>
    /// The JSON field name is fixed to "opened_at", so renaming the property leaves the wire format
    /// unchanged. The server sends UTC; it is kept in local time for display.
    /// </summary>
    [JsonPropertyName("opened_at")]
    public DateTime OpenedAt { get; set => field = value.ToLocalTime(); }
}
