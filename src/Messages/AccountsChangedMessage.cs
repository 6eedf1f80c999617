namespace JALLETO.App.Messages;

/// <summary>
/// Sent when the sending accounts change; receivers reload their account lists. Carries no payload.
/// </summary>
public class AccountsChangedMessage
{
}
