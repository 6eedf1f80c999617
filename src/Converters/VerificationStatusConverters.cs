using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using JALLETO.App.Models;

namespace JALLETO.App.Converters;

/// <summary>Maps a <see cref="VerificationStatus"/> to its display label.</summary>
public class VerificationStatusToLabelConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Same fallback rules as the discovery label: unlisted members show their name, and null
        // shows an empty string.
        return value is VerificationStatus status
            ? status switch
            {
                VerificationStatus.Pending   => "Pending",
                VerificationStatus.Verifying => "Verifying...",
                VerificationStatus.Valid     => "Valid",
                VerificationStatus.Risky     => "Risky",
                VerificationStatus.Invalid   => "Invalid",
                _                            => status.ToString()
            }
            : value?.ToString() ?? string.Empty;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

/// <summary>
/// Multi-value converter that shows a dynamic badge label per verification disposition.
///
/// Value[0] (VerificationStatus)   — the disposition enum value.
/// Value[1] (bool IsRole)         — optional; defaults to false when absent.
///
/// When Status is Risky or Invalid AND IsRole is true the label gains " · Role"
/// (e.g. "Invalid · Role").
/// </summary>
public class VerificationStatusDisplayConverter : IMultiValueConverter
{
    // Reuse the single-value converter for the base label
    private static readonly VerificationStatusToLabelConverter LabelConverter = new();

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // A missing status becomes null, which the label converter turns into an empty string.
        object statusObj        = values.Length > 0 ? values[0] : null!;
        // Only a boxed true counts; a missing, null or non-bool second value means not role-based.
        bool   isRoleBased      = values.Length > 1 && values[1] is bool rb && rb;

        string baseLabel = LabelConverter.Convert(statusObj, targetType, parameter, culture) as string
                           ?? string.Empty;

        // Only annotate Risky/Invalid rows when a role-based local-part was detected
        bool isNegativeStatus = statusObj is VerificationStatus s && s is VerificationStatus.Risky or VerificationStatus.Invalid;
        // For example, Invalid plus role-based gives "Invalid · Role", while Valid plus role-based
        // stays "Valid".
        return isNegativeStatus && isRoleBased ? $"{baseLabel} · Role" : baseLabel;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

/// <summary>Background brush for the verification status badge pill.</summary>
public class VerificationStatusToBadgeBackgroundConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Pending and unlisted values fall to gray; each key must resolve to a SolidColorBrush or
        // the cast throws.
        return value is VerificationStatus status
            ? status switch
            {
                VerificationStatus.Valid     => (SolidColorBrush)Application.Current.Resources["VividGreenBrush"],
                VerificationStatus.Verifying => (SolidColorBrush)Application.Current.Resources["VividBlueBrush"],
                VerificationStatus.Risky     => (SolidColorBrush)Application.Current.Resources["VividAmberBrush"],
                VerificationStatus.Invalid   => (SolidColorBrush)Application.Current.Resources["VividRedBrush"],
                _                            => (SolidColorBrush)Application.Current.Resources["VividGrayBrush"]
            }
            : (SolidColorBrush)Application.Current.Resources["VividGrayBrush"];
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

/// <summary>
/// Multi-value converter: Values[0]=bool flag, Values[1]=bool result.
/// Returns "✓" (or "✗") when flag is TRUE, otherwise "—".
/// </summary>
public class BoolCheckToTextConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // Fewer than two values, or a flag that is not a boxed true, shows the dash.
        if (values.Length < 2 || values[0] is not bool flag || !flag)
            return "—";

        // With the flag set, anything other than a boxed true result, including null, shows the
        // cross.
        return values[1] is bool result && result ? "✓" : "✗";
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

/// <summary>
/// Multi-value converter: Values[0]=bool flag, Values[1]=bool result.
/// Returns green (✓) or red (✗) brush when flag is TRUE, otherwise muted gray.
/// </summary>
public class BoolCheckToBrushConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // Same conditions as BoolCheckToTextConverter, so colour and symbol stay paired: muted for
        // the dash, green for the tick, red for the cross.
        if (values.Length < 2 || values[0] is not bool flag || !flag)
            return (SolidColorBrush)Application.Current.Resources["TextMutedBrush"];

        return values[1] is bool result && result
            ? (SolidColorBrush)Application.Current.Resources["VividGreenBrush"]
            : (SolidColorBrush)Application.Current.Resources["VividRedBrush"];
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

/// <summary>
/// Multi-value converter: Values[0]=VerificationStatus, Values[1]=rejection reason string.
/// Shows the reason string for Risky/Invalid rows; em-dash for all others.
/// </summary>
public class VerificationReasonDisplayConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // A boxed enum unboxes to the nullable; any other type gives null and therefore the dash.
        VerificationStatus? status = values.Length > 0 ? values[0] as VerificationStatus? : null;
        string? reason             = values.Length > 1 ? values[1] as string : null;

        // A null or whitespace reason shows the dash even for Risky or Invalid.
        return status is VerificationStatus.Risky or VerificationStatus.Invalid
               && !string.IsNullOrWhiteSpace(reason)
            ? reason!
            : "—";
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
