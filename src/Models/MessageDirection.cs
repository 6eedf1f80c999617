namespace JALLETO.App.Models;

/// <summary>Direction of a CRM message — was it sent by us or received from the recipient?</summary>
public enum MessageDirection
{
    /// <summary>
    /// Outbound is value zero, so an unset direction reads as Outbound.
    /// </summary>
    Outbound,
    Inbound,
}
