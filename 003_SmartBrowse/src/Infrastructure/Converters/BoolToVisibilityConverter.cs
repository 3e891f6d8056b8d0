/*
 * Turns a bound bool into Visible or Collapsed, and Invert swaps the two results.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SmartBrowse.Infrastructure.Converters;

public sealed class BoolToVisibilityConverter : IValueConverter
{
    public bool Invert { get; set; }

    public object Convert(object value, System.Type t, object p, System.Globalization.CultureInfo c)
    {
        // Null and any non-bool value count as false.
        var b = value is true;
        if (Invert) b = !b;
        return b ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, System.Type t, object p, System.Globalization.CultureInfo c)
        => System.Windows.Data.Binding.DoNothing;
}
