using System;
using System.Globalization;
using System.Windows.Data;

namespace JALLETO.App.Converters;

/// <summary>
/// Formats a DateTime as a relative label; any other value type, including null, gives an empty
/// string.
/// </summary>
public class RelativeTimeConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not DateTime dtValue)
        {
            return string.Empty;
        }

        // Normalize to local time (unspecified values are treated as UTC)
        DateTime input = dtValue.Kind switch
        {
            DateTimeKind.Utc => dtValue.ToLocalTime(),
            DateTimeKind.Unspecified => DateTime.SpecifyKind(dtValue, DateTimeKind.Utc).ToLocalTime(),
            _ => dtValue
        };

        DateTime now = DateTime.Now;
        // Both sides are in local time here, so the difference is measured on the local clock.
        TimeSpan diff = now - input;

        // Future skew (clock drift) — clamp to zero
        if (diff < TimeSpan.Zero)
        {
            diff = TimeSpan.Zero;
        }

        // Under 45 seconds → "Just now"
        if (diff < TimeSpan.FromSeconds(45))
        {
            return "Just now";
        }

        // Under an hour → "X minutes ago"
        if (diff < TimeSpan.FromMinutes(60))
        {
            // Between 45 and 60 seconds TotalMinutes is below 1 and truncates to 0, so the floor
            // turns it into "1 minute ago"; 150 s gives 2.
            int minutes = Math.Max(1, (int)diff.TotalMinutes);
            return $"{minutes} minute{(minutes == 1 ? "" : "s")} ago";
        }

        // Same calendar day, ≥ 1 hour → "X hours ago"
        if (input.Date == now.Date)
        {
            // Truncates, so 2 h 59 min shows "2 hours ago".
            int hours = Math.Max(1, (int)diff.TotalHours);
            return $"{hours} hour{(hours == 1 ? "" : "s")} ago";
        }

        // Yesterday → "Yesterday at h:mm tt"
        if (input.Date == now.Date.AddDays(-1))
        {
            return $"Yesterday at {input:h:mm tt}";
        }

        // Older than yesterday → "dd MMM yyyy, h:mm tt"
        return input.ToString("dd MMM yyyy, h:mm tt", culture);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
