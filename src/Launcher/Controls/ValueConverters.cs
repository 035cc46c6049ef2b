using System;
using System.Globalization;
using System.Windows.Data;

namespace Garvira.Launcher.Controls;

/// <summary>
/// Replaces an empty value or a hyphen with an em dash place-holder.
/// </summary>
public sealed class DashForEmptyConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only non-empty strings other than a lone "-" pass; null and non-strings also give the
        // dash. Whitespace such as " " passes unchanged.
        return value is string { Length: > 0 } text and not "-" ? text : "—";
    }

    /// <summary>
    /// Leaves the source untouched on any edit.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}

/// <summary>
/// Precedes a value with a single space. An empty value or a hyphen becomes empty.
/// </summary>
public sealed class SpaceBeforeConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // "5" gives " 5"; null, "" and "-" give "".
        return value is string { Length: > 0 } text and not "-" ? " " + text : "";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
