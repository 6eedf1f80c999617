using JALLETO.App.Models;

namespace JALLETO.App.Services;

/// <summary>
/// Connects and removes the Gmail sending accounts kept in the settings. The caller saves the
/// settings afterwards.
/// </summary>
public class EmailAccountService
{
    private readonly SmtpMailService _smtp = new();

    /// <summary>
    /// Tests the SMTP login with the app password and, only when it succeeds, stores the password
    /// (DPAPI-protected) on the account with that address, adding the account when it is new.
    /// </summary>
    public async Task<(bool, string)> ConnectAsync(AppSettings settings, string email, string appPassword)
    {
        var (ok, error) = await _smtp.TestConnectionAsync(email, appPassword, CancellationToken.None);
        if (!ok)
        {
            return (false, error);
        }

        var account = settings.EmailAccounts.FirstOrDefault(a => a.EmailAddress.Equals(email, StringComparison.OrdinalIgnoreCase));
        if (account is null)
        {
            account = new EmailAccount { EmailAddress = email };
            settings.EmailAccounts.Add(account);
        }

        account.ProtectedAppPassword = CredentialProtectionService.Protect(appPassword);
        account.IsConnected = true;
        account.LastConnectedAt = DateTime.Now;
        account.LastError = string.Empty;
        return (true, string.Empty);
    }

    /// <summary>Drops the account with that address (compared case-insensitively) from the settings.</summary>
    public void RemoveAccount(AppSettings settings, string email) =>
        settings.EmailAccounts.RemoveAll(a => a.EmailAddress.Equals(email, StringComparison.OrdinalIgnoreCase));
}
