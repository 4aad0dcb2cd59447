/*
 * Turns a bound value into true unless it is the string "Completed", compared ignoring case; null
 * and non-string values give false, and converting back throws, so it fits one-way bindings only.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace GalmeLin.APP.Admin;

/// <summary>Returns true when the input string is NOT "Completed".</summary>
public sealed class NotCompletedConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is string s && !s.Equals("Completed", StringComparison.OrdinalIgnoreCase);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
