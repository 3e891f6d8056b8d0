/*
 * Shows an element only when the bound value's text equals the ConverterParameter's text, and
 * Invert flips the result.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SmartBrowse.Infrastructure.Converters;

/// <summary>
/// Compares the bound string to the <c>ConverterParameter</c>.
/// <c>matches</c> → <c>Visible</c>, otherwise <c>Collapsed</c>.
/// </summary>
public sealed class StringEqualsVisibilityConverter : IValueConverter
{
    public bool Invert { get; set; }

    public object Convert(object value, System.Type t, object p, System.Globalization.CultureInfo c)
    {
        // Both sides go through ToString, so a bound enum matches its member name. The comparison
        // is ordinal and case-sensitive, and two nulls count as equal.
        var s = value?.ToString();
        var expected = p?.ToString();
        var match = string.Equals(s, expected, StringComparison.Ordinal);
        if (Invert) match = !match;
        return match ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, System.Type t, object p, System.Globalization.CultureInfo c)
        => System.Windows.Data.Binding.DoNothing;
}
