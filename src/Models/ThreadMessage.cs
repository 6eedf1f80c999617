/*
 * One message of a thread: direction, subject, body, date, plus MessageId and InReplyTo strings
 * defaulting to empty.
 */
namespace JALLETO.App.Models;

public class ThreadMessage
{
    public MessageDirection Direction { get; set; }
    public string Subject { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    public DateTime Date { get; set; }
    public string MessageId { get; set; } = string.Empty;
    public string InReplyTo { get; set; } = string.Empty;
}
