using JALLETO.App.Models;

namespace JALLETO.App.Services;

/// <summary>
/// The verdict on one address. <paramref name="RiskScore"/> runs 0 (safe) to 100 (certain to bounce);
/// <paramref name="Note"/> says why when the verdict is not plainly Valid.
/// </summary>
public record VerificationOutcome(
    VerificationStatus Status,
    bool HasMxRecord,
    bool SmtpAccepted,
    bool IsRole,
    double RiskScore,
    string Note);
