using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JALLETO.App.Models;

namespace JALLETO.App.ViewModels;

/// <summary>
/// Each row in the follow-up list. Template and delay span.
///
/// Two modes:
///   • Relative — "+X days after previous message"
///   • Exact    — "send at HH:mm on a specific date"
///
/// IsExactMode toggles which one is actually applied. Only one mode is
/// active per step (DelayDays is the relative-mode value; ExactDate +
/// ExactTimeText compose the exact-mode value). The other is left unused.
/// </summary>
public partial class FollowUpStepEditor : ObservableObject
{
    /// <summary>True when scheduling a fixed date+time; false when delaying relative to the previous message.</summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsRelativeMode))]
    private bool _isExactMode = false;

    /// <summary>Inverse of IsExactMode — handy for XAML bindings without a converter (Visibility / IsEnabled flips).</summary>
    public bool IsRelativeMode => !IsExactMode;

    /// <summary>
    /// The default relative delay is 3 days, 0 hours and 0 minutes.
    /// </summary>
    [ObservableProperty] private int _delayDays = 3;
    [ObservableProperty] private int _delayHours;
    [ObservableProperty] private int _delayMinutes;

    /// <summary>Used only when <see cref="IsExactMode"/> is true. Combined with <see cref="ExactTimeText"/> to form the send time.</summary>
    [ObservableProperty] private DateTime _exactDate = DateTime.Today.AddDays(1);
    [ObservableProperty] private string _exactTimeText = "09:00";

    /// <summary>The ExactDate + ExactTimeText parsed into a DateTime, or null if the time text can't be parsed or lies outside a single day.</summary>
    public DateTime? ParsedExactDateTime
    {
        get
        {
            // TimeSpan.TryParse reads a bare number such as "9" as nine days, so the one-day bound
            // rejects it along with negative spans. Only a time of day within 00:00 to 23:59:59 is
            // accepted.
            if (!TimeSpan.TryParse(ExactTimeText, out var ts) || ts < TimeSpan.Zero || ts >= TimeSpan.FromDays(1))
                return null;
            // .Date drops any time already on ExactDate, so only ExactTimeText sets the hour. For
            // example, tomorrow plus "09:00" gives tomorrow at 09:00.
            return ExactDate.Date + ts;
        }
    }

    [ObservableProperty] private EmailTemplate? _template;
}
