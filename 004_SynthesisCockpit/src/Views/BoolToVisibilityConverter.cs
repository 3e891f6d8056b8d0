/*
 * Converts between bool and WPF Visibility for bindings, with Invert flipping the mapping and two
 * shared instances for each direction.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SynthesisCockpit.Views;

public class BoolToVisibilityConverter : IValueConverter
{
    public bool Invert { get; set; }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Non-bool values, null included, count as false.
        var b = value is bool bv && bv;
        if (Invert) b = !b;
        return b ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only Visible maps back to true; Hidden and Collapsed both give false before Invert
        // applies.
        var b = value is Visibility v && v == Visibility.Visible;
        return Invert ? !b : b;
    }

    public static readonly BoolToVisibilityConverter Normal   = new();
    public static readonly BoolToVisibilityConverter Inverted = new() { Invert = true };
}
