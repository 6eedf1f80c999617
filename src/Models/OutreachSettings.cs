/*
 * Outreach defaults: a daily limit of 100, subject and body templates with a {{Domain}}
 * placeholder, and the inbox-check time range stored as display text.
 */
namespace JALLETO.App.Models;

public class OutreachSettings
{
    public int DailyLimit { get; set; } = 100;
    public string SubjectTemplate { get; set; } = "I need Guest Post on your website {{Domain}}";
    /// <summary>
    /// The body uses bare \n line breaks.
    /// </summary>
    public string BodyTemplate { get; set; } =
        "Hi\n\nI hope you are well\n\nI need Guest Post on your website {{Domain}}\nKindly let me know what is the price for general guest post\n\nShow me all your sites, if you have more.\nAlso, what is the link insertion price\n\nI'm waiting for your reply\nThanks";
    public string DefaultCheckInboxTimeRange { get; set; } = "Last 24 hours";

    public static OutreachSettings CreateDefault() => new();
}
