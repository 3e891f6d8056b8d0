using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using SmartBrowse.Models.Enums;

namespace SmartBrowse.Infrastructure.Converters;

/// <summary>
/// Maps a <see cref="Discipline"/> to its chip colour.
/// Binds to the enum only. Unknown values fall back to a grey.
/// </summary>
public sealed class DisciplineToColorConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Non-enum input, including null, leaves the target property unchanged instead of painting
        // a fallback colour.
        if (value is not Discipline d)
            return Binding.DoNothing;

        // Generic and any unlisted value share the same grey, so a new enum member shows as
        // Generic until it gets a case.
        return d switch
        {
            Discipline.Structure    => new SolidColorBrush(Color.FromRgb(0xA8, 0x55, 0xF7)),
            Discipline.Mep          => new SolidColorBrush(Color.FromRgb(0x3B, 0x82, 0xF6)),
            Discipline.Architecture => new SolidColorBrush(Color.FromRgb(0xF5, 0x9E, 0x0B)),
            Discipline.Generic      => new SolidColorBrush(Color.FromRgb(0x6E, 0x70, 0x90)),
            _                       => new SolidColorBrush(Color.FromRgb(0x6E, 0x70, 0x90)),
        };
    }

    public object ConvertBack(object v, Type t, object p, CultureInfo c) => Binding.DoNothing;
}
