/*
 * Maps each ThreadStatus to a badge brush looked up by key in the application resources; New,
 * unlisted members and non-enum values all get the gray brush.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using JALLETO.App.Models;

namespace JALLETO.App.Converters;

/// <summary>
/// Colored status badge per ThreadStatus value.
/// </summary>
public class ThreadStatusToBadgeBackgroundConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Sent and Replied use the accent brushes rather than the vivid set, and NotInterested
        // uses slate, which keeps it apart from the gray of New.
        return value is ThreadStatus status
            ? status switch
            {
                ThreadStatus.New          => (SolidColorBrush)Application.Current.Resources["VividGrayBrush"],
                ThreadStatus.Sent         => (SolidColorBrush)Application.Current.Resources["SecondaryAccentBrush"],
                ThreadStatus.Replied      => (SolidColorBrush)Application.Current.Resources["PrimaryAccentBrush"],
                ThreadStatus.Negotiating  => (SolidColorBrush)Application.Current.Resources["VividAmberBrush"],
                ThreadStatus.ReadyToClose => (SolidColorBrush)Application.Current.Resources["VividBlueBrush"],
                ThreadStatus.DealDone     => (SolidColorBrush)Application.Current.Resources["VividGreenBrush"],
                ThreadStatus.NotInterested=> (SolidColorBrush)Application.Current.Resources["VividSlateBrush"],
                ThreadStatus.ManualReview => (SolidColorBrush)Application.Current.Resources["VividVioletBrush"],
                _                         => (SolidColorBrush)Application.Current.Resources["VividGrayBrush"]
            }
            : (SolidColorBrush)Application.Current.Resources["VividGrayBrush"];
    }

    /// <summary>
    /// ConvertBack throws, so the binding must be one-way.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
