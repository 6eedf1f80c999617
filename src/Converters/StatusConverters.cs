/*
 * Value converters for discovery rows. DiscoveryStatus becomes a label or a badge brush, a
 * pipeline status string can override the label, and a confidence number becomes a badge brush or
 * a bar width. Brushes are looked up by key in the application resources when each conversion
 * runs, and the badge foregrounds are fixed white. Every ConvertBack throws, so these bindings
 * must be one-way.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using JALLETO.App.Models;

namespace JALLETO.App.Converters;

public class StatusToLabelConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Non-enum values fall back to their ToString and null to an empty string; enum members
        // outside the listed cases show their member name.
        return value is DiscoveryStatus status
            ? status switch
            {
                DiscoveryStatus.Pending       => "Pending",
                DiscoveryStatus.Scanning      => "Scanning...",
                DiscoveryStatus.Found         => "Found",
                DiscoveryStatus.NotFound      => "Not Found",
                DiscoveryStatus.InvalidDomain => "Invalid Domain",
                _                             => status.ToString()
            }
            : value?.ToString() ?? string.Empty;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

/// <summary>
/// Multi-value converter that uses the PipelineStatus text when populated,
/// and falls back to the DiscoveryStatus label otherwise.
/// Values[0] = DiscoveryStatus, Values[1] = PipelineStatus (may be null).
/// </summary>
public class StatusDisplayConverter : IMultiValueConverter
{
    private static readonly StatusToLabelConverter LabelConverter = new();

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        object? discovery = values.Length > 0 ? values[0] : null;
        // A missing second slot, or one holding anything other than a string, counts as no
        // pipeline text.
        string? pipeline = values.Length > 1 ? values[1] as string : null;

        // Blank or whitespace pipeline text falls back to the discovery label; a null discovery
        // value then renders as an empty string.
        return string.IsNullOrWhiteSpace(pipeline)
            ? LabelConverter.Convert(discovery!, targetType, parameter, culture)
            : pipeline!;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

public class StatusToBadgeBackgroundConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Pending, unlisted members and non-enum values all share the gray brush.
        return value is DiscoveryStatus status
            ? status switch
            {
                DiscoveryStatus.Found         => (SolidColorBrush)Application.Current.Resources["VividGreenBrush"],
                DiscoveryStatus.Scanning      => (SolidColorBrush)Application.Current.Resources["VividBlueBrush"],
                DiscoveryStatus.NotFound      => (SolidColorBrush)Application.Current.Resources["VividAmberBrush"],
                DiscoveryStatus.InvalidDomain => (SolidColorBrush)Application.Current.Resources["VividRedBrush"],
                _                             => (SolidColorBrush)Application.Current.Resources["VividGrayBrush"]
            }
            : (SolidColorBrush)Application.Current.Resources["VividGrayBrush"];
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

public class StatusToBadgeForegroundConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return Brushes.White;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

public class ConfidenceToBadgeBackgroundConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Any value that is not a double, including a boxed int, counts as 0 and so shows red.
        double confidence = value is double d ? d : 0;

        // Thresholds are inclusive from the top: 65 and up is green, 35 up to below 65 is amber,
        // and below 35 is red; for example, 64.9 is amber.
        return confidence switch
        {
            >= 65 => (SolidColorBrush)Application.Current.Resources["VividGreenBrush"],
            >= 35 => (SolidColorBrush)Application.Current.Resources["VividAmberBrush"],
            _     => (SolidColorBrush)Application.Current.Resources["VividRedBrush"]
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

public class ConfidenceToBadgeForegroundConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return Brushes.White;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

/// <summary>
/// Converts confidence percentage (0-100) to fill bar width (0-TrackWidth).
/// </summary>
public class ConfidenceToBarWidthConverter : IValueConverter
{
    public const double TrackWidth = 34;

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        double confidence = value is double d ? d : 0;
        // Out-of-range values are clamped first: 75 gives 0.75 × 34 = 25.5, 150 gives the full 34,
        // and -5 gives 0.
        return Math.Clamp(confidence, 0, 100) / 100.0 * TrackWidth;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
