using System;
using System.Windows;
using System.Windows.Data;

namespace SmartBrowse.Infrastructure.Converters;

/// <summary>Converts a 0–1 cost fraction to a proportional <see cref="GridLength"/> for a width bar.</summary>
public sealed class FractionToGridLengthConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // Only a boxed double is read; float, int and null all become 0.
        var f = value is double d ? d : 0d;
        // The value is clamped to [0,1], e.g. 1.7 becomes 1* and -0.2 becomes 0*, so the bar never
        // overflows its partner column.
        if (f < 0) f = 0; else if (f > 1) f = 1;
        return new GridLength(f, GridUnitType.Star);
    }

    public object ConvertBack(object value, Type t, object p, System.Globalization.CultureInfo c)
        => Binding.DoNothing;
}
