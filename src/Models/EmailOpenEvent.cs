using System;
using System.Text.Json.Serialization;

namespace JALLETO.App.Models;

public class EmailOpenEvent
{
    /// <summary>
    /// The JSON field name is fixed to "opened_at", so renaming the property leaves the wire format
    /// unchanged.
    /// </summary>
    [JsonPropertyName("opened_at")]
    public DateTime OpenedAt { get; set; }
}
