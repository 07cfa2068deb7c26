using System;
using System.Globalization;
using System.Windows.Data;

namespace Zenvalia.AV.UI.Services;

/// <summary>
/// Converts a BCP 47 locale code (e.g. "de-DE") to "Native Name (tag)" for ComboBox display
/// (e.g. "Deutsch (de-DE)").
/// </summary>
[ValueConversion(typeof(string), typeof(string))]
public sealed class LocaleNameConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Null becomes an empty string for display; any other non-string value is returned as is.
        if (value is not string locale || string.IsNullOrEmpty(locale))
            return value ?? "";

        try
        {
            // NativeName is e.g. "Deutsch" — capitalise first letter for display.
            string native = new CultureInfo(locale).NativeName;
            // Indexing assumes a non-empty NativeName; any exception here falls through to the
            // catch below.
            var label = char.ToUpper(native[0]) + native[1..];
            return $"{label} ({locale})";
        }
        catch
        {
            // Unknown or malformed tags make the CultureInfo constructor throw, so the raw code is
            // shown instead of breaking the binding.
            return locale;
        }
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
