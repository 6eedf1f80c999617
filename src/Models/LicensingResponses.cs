/*
 * Gives the typed shapes that System.Text.Json fills from each licensing endpoint's reply.
 * SimpleStatusResponse carries the status and error strings. ActivateResponse adds the session
 * token, email, credit balance and plan, and LicensingAuthResponse reuses that shape unchanged.
 * The register, resend-OTP, report-send and end-run replies likewise reuse the base. The session,
 * balance, credit, run, rating and sending-limit replies stand alone, some with a success or
 * validity flag of their own. Any field absent from a reply keeps its initial value: null, empty,
 * zero or false.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace JALLETO.App.Models;

// Replies of the PHP licensing API (LicensingService). Field names are the server's snake_case.

public class SimpleStatusResponse
{
    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }
}

public class ActivateResponse : SimpleStatusResponse
{
    [JsonPropertyName("session_token")]
    public string? SessionToken { get; set; }

    [JsonPropertyName("email")]
    public string? Email { get; set; }

    [JsonPropertyName("credits_balance")]
    public decimal CreditsBalance { get; set; }

    [JsonPropertyName("plan")]
    public string? Plan { get; set; }
}

public class LicensingAuthResponse : ActivateResponse
{
}

public class RegisterResponse : SimpleStatusResponse
{
}

public class ResendOtpResponse : SimpleStatusResponse
{
}

public class ReportSendResponse : SimpleStatusResponse
{
}

public class EndRunResponse : SimpleStatusResponse
{
}

public class CheckSessionResponse
{
    /// <summary>
    /// False both when the server reports the session invalid and when the reply lacks this field.
    /// </summary>
    [JsonPropertyName("valid")]
    public bool Valid { get; set; }

    [JsonPropertyName("credits_balance")]
    public decimal CreditsBalance { get; set; }

    [JsonPropertyName("plan")]
    public string? Plan { get; set; }
}

public class BalanceResponse
{
    [JsonPropertyName("credits_balance")]
    public decimal CreditsBalance { get; set; }

    [JsonPropertyName("plan")]
    public string? Plan { get; set; }
}

public class ConsumeCreditResponse
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("balance")]
    public decimal Balance { get; set; }
}

public class StartRunResponse
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    /// <summary>
    /// Zero when the reply omits run_id, so zero cannot be told apart from a missing run.
    /// </summary>
    [JsonPropertyName("run_id")]
    public int RunId { get; set; }
}

public class DomainRatingsResponse
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    /// <summary>Domain Rating per domain, keyed by the domain as sent.</summary>
    [JsonPropertyName("ratings")]
    public Dictionary<string, double> Ratings { get; set; } = new();
}

public class SendingLimitStatusResponse
{
    [JsonPropertyName("limit")]
    public int Limit { get; set; }

    /// <summary>
    /// Null when the reply has no accounts field, unlike Ratings, which starts as an empty
    /// dictionary.
    /// </summary>
    [JsonPropertyName("accounts")]
    public List<AccountSendingStatus>? Accounts { get; set; }
}

public class AccountSendingStatus
{
    [JsonPropertyName("account_email")]
    public string AccountEmail { get; set; } = string.Empty;

    [JsonPropertyName("remaining")]
    public int Remaining { get; set; }
}
