namespace JALLETO.App.Models;

/// <summary>
/// Two values, where BestMatchOnly is zero and the default, and FindAllEmails is one.
/// </summary>
public enum ScanMode
{
    BestMatchOnly,
    FindAllEmails
}
