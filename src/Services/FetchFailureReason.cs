namespace JALLETO.App.Services;

/// <summary>
/// Why a specific page fetch failed — distinguishes the common hosting-door
/// failure modes so the operator can tell "bad URL" from "DNS dead" from
/// "server refused connection" etc.
/// </summary>
public enum FetchFailureReason
{
    /// <summary>
    /// None is value zero and names no failure, so default(FetchFailureReason) reads as a fetch
    /// without a failure reason. Keep it first, or default values change meaning.
    /// </summary>
    None,

    /// <summary>URL format is invalid (UriFormatException / scheme not http/https).</summary>
    InvalidFormat,

    /// <summary>DNS NXDOMAIN / host name does not resolve.</summary>
    DnsFailure,

    /// <summary>TCP connection actively refused by the remote host.</summary>
    ConnectionFailed,

    /// <summary>TLS handshake / certificate validation failure.</summary>
    SslError,

    /// <summary>Request timed out before headers/body finished.</summary>
    Timeout,

    /// <summary>Non-2xx HTTP status (4xx / 5xx) returned by the server.</summary>
    HttpError,

    /// <summary>Anything else; see FailureDetail for the raw exception message.</summary>
    Unknown,
}
