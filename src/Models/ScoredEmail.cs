/*
 * Positional record of an email with its source, page URL and scores.
 */
namespace JALLETO.App.Models;

public record ScoredEmail(
    string Email,
    SourceLocation Source,
    string SourcePageUrl,
    double RawScore,
    double Confidence);
