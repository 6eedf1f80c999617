/*
 * Sender address with a verification flag and an optional verification time.
 */
namespace JALLETO.App.Models;

public class SenderAlias
{
    public string EmailAddress { get; set; } = string.Empty;
    public bool IsVerified { get; set; }
    public DateTime? VerifiedAt { get; set; }
}
