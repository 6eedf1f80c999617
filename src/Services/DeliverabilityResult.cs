namespace JALLETO.App.Services;

/// <summary>
/// A template's deliverability estimate: Score 0–100, RiskLevel "low", "medium" or "high", Flagged
/// when the risk is above low, and one short reason per styling trait that cost points.
/// </summary>
public record DeliverabilityResult(int Score, string RiskLevel, bool Flagged, IReadOnlyList<string> Reasons);
