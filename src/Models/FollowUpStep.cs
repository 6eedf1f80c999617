using System;

namespace JALLETO.App.Models;

/// <summary>
/// One saved follow-up step of a campaign (the stored form of FollowUpStepEditor): either a delay
/// after the first send or, in exact mode, a fixed date and time. A null TemplateId means the
/// campaign's main template.
/// </summary>
public class FollowUpStep
{
    public bool IsExactMode { get; set; }
    public int DelayDays { get; set; }
    public int DelayHours { get; set; }
    public int DelayMinutes { get; set; }
    public DateTime? ExactDateTime { get; set; }
    public string? TemplateId { get; set; }
}
