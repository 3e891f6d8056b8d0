/*
 * Picks a solid brush for each GovernanceStatus to colour a badge in one-way bindings.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using SmartBrowse.Models.Enums;

namespace SmartBrowse.Infrastructure.Converters;

/// <summary>
/// Maps a <see cref="GovernanceStatus"/> to its badge colour. Binds to the enum.
/// </summary>
public sealed class GovernanceStatusToColorConverter : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c)
    {
        // A value that is not a GovernanceStatus returns Binding.DoNothing, so the target keeps
        // its current value instead of receiving a brush.
        if (value is not GovernanceStatus s)
            return Binding.DoNothing;

        // Each call creates a new brush. Statuses other than Approved, Beta and Deprecated get the
        // grey fallback.
        return s switch
        {
            GovernanceStatus.Approved   => new SolidColorBrush(Color.FromRgb(0x10, 0xB9, 0x81)),
            GovernanceStatus.Beta       => new SolidColorBrush(Color.FromRgb(0xF5, 0x9E, 0x0B)),
            GovernanceStatus.Deprecated => new SolidColorBrush(Color.FromRgb(0xEF, 0x44, 0x44)),
            _                           => new SolidColorBrush(Color.FromRgb(0x6E, 0x70, 0x90)),
        };
    }

    public object ConvertBack(object v, Type t, object p, CultureInfo c) => Binding.DoNothing;
}
