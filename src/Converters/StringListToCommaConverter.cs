/*
 * Joins a string list with ", " for display and splits edited text back into a trimmed list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace JALLETO.App.Converters;

/// <summary>
/// Converts List&lt;string&gt; into a comma-separated display string and back.
/// </summary>
public class StringListToCommaConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is List<string> list)
        {
            return string.Join(", ", list);
        }
        return string.Empty;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        string raw = value as string ?? string.Empty;
        // Empty and whitespace-only pieces are dropped, so "a, ,b" becomes [a, b], and an item
        // that contained a comma comes back as two items.
        return raw
            .Split(',')
            .Select(s => s.Trim())
            .Where(s => s.Length > 0)
            .ToList();
    }
}
