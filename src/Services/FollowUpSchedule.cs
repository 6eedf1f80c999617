/*
 * Immutable records for a follow-up schedule: a service, a session token and a list of steps, each
 * with delay fields, an optional exact time with a mode flag, and templates.
 */
using System;
using System.Collections.Generic;
using JALLETO.App.Models;

namespace JALLETO.App.Services;

public record FollowUpSchedule(
    FollowUpSchedulingService Service,
    string SessionToken,
    List<FollowUpScheduleStep> Steps);

public record FollowUpScheduleStep(
    int StepNumber,
    bool IsExactMode,
    int DelayDays,
    int DelayHours,
    int DelayMinutes,
    DateTime? ExactDateTime,
    string SubjectTemplate,
    string HtmlBodyTemplate,
    string PlainBodyTemplate);
