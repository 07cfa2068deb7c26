/*
 * Flips a boolean in both binding directions, so a bound true shows as false and a value written
 * back is flipped again.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Zenvalia.AV.UI.Services;

/// <summary>
/// Inverts a boolean value for XAML bindings.
/// </summary>
[ValueConversion(typeof(bool), typeof(bool))]
public sealed class InvertBoolConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is bool b) return !b;
        // Input that is not a bool, including null, passes through unchanged rather than failing.
        return value;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is bool b) return !b;
        return value;
    }
}
