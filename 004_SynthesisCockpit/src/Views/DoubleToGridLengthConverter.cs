using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SynthesisCockpit.Views;

/// <summary>A width in pixels to a fixed GridLength, and back; anything else gives Auto.</summary>
public class DoubleToGridLengthConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is double d && !double.IsNaN(d) && d > 0 ? new GridLength(d) : GridLength.Auto;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is GridLength g && g.IsAbsolute ? g.Value : double.NaN;
}
