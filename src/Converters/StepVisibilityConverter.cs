using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace JALLETO.App.Converters;

/// <summary>
/// Converts an integer step number to Visibility.
/// Returns Visible when value equals the numeric string in parameter; Collapsed otherwise.
/// </summary>
public class StepVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // The parameter must be a numeric string such as "2"; a boxed int parameter, a non-int
        // value or unparseable text all give Collapsed.
        if (value is int step && parameter is string stepStr && int.TryParse(stepStr, out int targetStep))
        {
            return step == targetStep ? Visibility.Visible : Visibility.Collapsed;
        }
        return Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
