namespace JALLETO.App.Models;

/// <summary>A signed-in licensing session: the token the server issued, with the balance and plan it reported.</summary>
public record LicensingSession(string SessionToken, string Email, decimal CreditsBalance, string Plan);
