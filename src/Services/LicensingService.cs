/*
 * Sends each licensing operation as a JSON POST to one endpoint under the configured base URL and
 * parses the reply into a typed response object. Every public method goes through PostAsync, so
 * all calls share one HttpClient, its 15-second timeout and the same error handling. The service
 * keeps no session state: callers hold the session token and pass it to each call after sign-in.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using JALLETO.App.Models;

namespace JALLETO.App.Services;

/// <summary>
/// Thin HTTP client over the PHP licensing API (/licensing/*.php endpoints).
/// Device identity (hardware ID + a human-readable device name) is sent with
/// the login, OTP verification and activation calls.
/// </summary>
public class LicensingService
{
    /// <summary>
    /// Base URL callers can pass to the constructor; it ends with the "/licensing" segment, so
    /// endpoint names are appended directly after it.
    /// </summary>
    public const string DefaultBaseUrl = "https://licensing.example/licensing";

    /// <summary>
    /// Used only for reading responses; case-insensitive matching lets server keys such as "Status"
    /// or "status" bind to the same model property.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly string _baseUrl;
    /// <summary>
    /// One client per service instance, reused for every request; a request slower than 15 seconds
    /// is cancelled and surfaces as a TaskCanceledException.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public LicensingService(string baseUrl) => _baseUrl = baseUrl.TrimEnd('/');

    private async Task<T?> PostAsync<T>(string endpoint, object? body, CancellationToken ct)
    {
        // Serialized with default options, not JsonOptions, so anonymous-object property names
        // such as first_name and session_token are sent exactly as written; a null body becomes
        // the JSON literal null.
        var json = JsonSerializer.Serialize(body);
        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        // The status code is not checked, so an error response that still has a JSON body is
        // parsed into T like a success.
        using var response = await _http.PostAsync($"{_baseUrl}/{endpoint}", content, ct);
        var raw = await response.Content.ReadAsStringAsync(ct);
        try
        {
            // A body of the JSON literal null yields a null result, which is why every public
            // method returns a nullable response.
            return JsonSerializer.Deserialize<T>(raw, JsonOptions);
        }
        catch (JsonException)
        {
            // Reached when the body is not valid JSON, including an empty body; the HTTP status
            // and reason replace the parser error for the caller.
            throw new HttpRequestException($"Server returned {(int)response.StatusCode} ({response.ReasonPhrase})");
        }
    }

    public Task<RegisterResponse?> RegisterAsync(string firstName, string lastName, string phone, string email, string password, CancellationToken ct)
        => PostAsync<RegisterResponse>("register.php", new { first_name = firstName, last_name = lastName, phone, email, password }, ct);

    /// <summary>
    /// Sends the same device fields as login but without os_version.
    /// </summary>
    public Task<LicensingAuthResponse?> VerifyOtpAsync(string email, string otp, CancellationToken ct)
        => PostAsync<LicensingAuthResponse>("verify_otp.php", new { email, otp, device_id = DeviceIdentity.DeviceId, device_name = DeviceIdentity.DeviceLabel }, ct);

    /// <summary>
    /// Requests a fresh verification code be emailed to the user.
    /// </summary>
    public Task<ResendOtpResponse?> ResendOtpAsync(string email, CancellationToken ct)
        => PostAsync<ResendOtpResponse>("resend_otp.php", new { email }, ct);

    /// <summary>
    /// Login adds os_version to the device fields that OTP verification sends.
    /// </summary>
    public Task<LicensingAuthResponse?> LoginAsync(string email, string password, CancellationToken ct)
        => PostAsync<LicensingAuthResponse>("login.php", new { email, password, device_id = DeviceIdentity.DeviceId, device_name = DeviceIdentity.DeviceLabel, os_version = DeviceIdentity.OsVersion }, ct);

    public Task<CheckSessionResponse?> CheckSessionAsync(string sessionToken, CancellationToken ct = default)
        => PostAsync<CheckSessionResponse>("check_session.php", new { session_token = sessionToken }, ct);

    /// <summary>
    /// Deducts one credit for <paramref name="reason"/>, recorded under
    /// <paramref name="runId"/> when given.
    /// </summary>
    public Task<ConsumeCreditResponse?> ConsumeCreditAsync(string sessionToken, string reason, int? runId, CancellationToken ct)
        => PostAsync<ConsumeCreditResponse>("consume_credit.php", new { session_token = sessionToken, reason, run_id = runId }, ct);

    /// <summary>
    /// Returns the run whose id is later passed to ConsumeCreditAsync and EndRunAsync.
    /// </summary>
    public Task<StartRunResponse?> StartRunAsync(string sessionToken, string module, CancellationToken ct)
        => PostAsync<StartRunResponse>("start_run.php", new { session_token = sessionToken, module }, ct);

    /// <summary>
    /// results can be any object; it is serialized as nested JSON under the results key.
    /// </summary>
    public Task<EndRunResponse?> EndRunAsync(string sessionToken, int runId, object results, CancellationToken ct)
        => PostAsync<EndRunResponse>("end_run.php", new { session_token = sessionToken, run_id = runId, results }, ct);

    public Task<BalanceResponse?> GetBalanceAsync(string sessionToken, CancellationToken ct)
        => PostAsync<BalanceResponse>("get_balance.php", new { session_token = sessionToken }, ct);

    /// <summary>
    /// Looks up Domain Ratings for the given domains.
    /// </summary>
    public Task<DomainRatingsResponse?> GetDomainRatingsAsync(string sessionToken, List<string> domains, CancellationToken ct)
        => PostAsync<DomainRatingsResponse>("dr.php", new { session_token = sessionToken, domains }, ct);

    /// <summary>
    /// Checks whether any of the given SMTP accounts has hit its daily sending limit.
    /// </summary>
    public Task<SendingLimitStatusResponse?> GetSendingLimitStatusAsync(string sessionToken, List<string> accountEmails, CancellationToken ct)
        => PostAsync<SendingLimitStatusResponse>("sending_limit_status.php", new { session_token = sessionToken, account_emails = accountEmails }, ct);

    /// <summary>
    /// Records one successful send against the account's daily counter.
    /// </summary>
    public Task<ReportSendResponse?> ReportSendAsync(string sessionToken, string accountEmail, CancellationToken ct)
        => PostAsync<ReportSendResponse>("report_send.php", new { session_token = sessionToken, account_email = accountEmail }, ct);

    public Task<SimpleStatusResponse?> LogoutAsync(string sessionToken, CancellationToken ct)
        => PostAsync<SimpleStatusResponse>("logout.php", new { session_token = sessionToken }, ct);

    /// <summary>
    /// Sends the hardware ID as machine_id here, while login and OTP verification send it as
    /// device_id; activation also reports screen size and the app version.
    /// </summary>
    public Task<ActivateResponse?> ActivateAsync(string username, string activationKey, CancellationToken ct = default)
        => PostAsync<ActivateResponse>("activate.php", new
        {
            username,
            activation_key = activationKey,
            machine_id = DeviceIdentity.DeviceId,
            device_name = DeviceIdentity.DeviceLabel,
            os_version = DeviceIdentity.OsVersion,
            screen_width = DeviceIdentity.ScreenWidth,
            screen_height = DeviceIdentity.ScreenHeight,
            app_version = AppVersion.Current
        }, ct);
}
