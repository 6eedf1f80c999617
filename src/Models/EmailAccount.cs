/*
 * Plain settings for a sending mailbox, with no change notification.
 */
using System.Collections.Generic;

namespace JALLETO.App.Models;

public class EmailAccount
{
    public string EmailAddress { get; set; } = string.Empty;
    public string ProtectedAppPassword { get; set; } = string.Empty;
    public int DailyLimit { get; set; } = 50;
    public bool IsConnected { get; set; }
    public System.DateTime? LastConnectedAt { get; set; }
    public string LastError { get; set; } = string.Empty;
    public WarmupStatus WarmupStatus { get; set; }
    public List<SenderAlias> SenderAliases { get; set; } = new();
    public System.DateTime? LastSendDate { get; set; }
    public int LastSendCount { get; set; }
    public bool FollowUpCredentialSynced { get; set; }
    /// <summary>
    /// This is computed on every read, so it always mirrors FollowUpCredentialSynced.
    /// </summary>
    public bool FollowUpCredentialNotSynced => !FollowUpCredentialSynced;
}
