/*
 * Negotiation parameters defaulting to a 30 percent start, 5 percent steps and four rounds.
 */
namespace JALLETO.App.Models;

public class NegotiationSettings
{
    public decimal StartPercent { get; set; } = 30m;
    public decimal IncrementPercent { get; set; } = 5m;
    public int MaxRounds { get; set; } = 4;

    public static NegotiationSettings CreateDefault() => new();
}
