namespace JALLETO.App.Models;

/// <summary>What session.dat keeps between starts: only the token and the email.</summary>
public class StoredSession
{
    public string SessionToken { get; set; } = string.Empty;

    public string Email { get; set; } = string.Empty;
}
