using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using SmartBrowse.Models.Enums;

namespace SmartBrowse.Infrastructure.Converters;

/// <summary>
/// Maps a project read status to its section glyph colour (unknown → muted, error → red).
/// Binds to enum state only.
/// </summary>
public sealed class ProjectReadStatusToColorConverter : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c)
    {
        // Non-enum input leaves the target unchanged.
        if (value is not ProjectReadStatus s)
            return Binding.DoNothing;

        // Every status not listed, including any unknown state, falls to the muted grey.
        return s switch
        {
            ProjectReadStatus.Loaded  => new SolidColorBrush(Color.FromRgb(0x10, 0xB9, 0x81)),
            ProjectReadStatus.Reading => new SolidColorBrush(Color.FromRgb(0xA8, 0x55, 0xF7)),
            ProjectReadStatus.Error   => new SolidColorBrush(Color.FromRgb(0xEF, 0x44, 0x44)),
            _                         => new SolidColorBrush(Color.FromRgb(0x6E, 0x70, 0x90)),
        };
    }

    public object ConvertBack(object v, Type t, object p, CultureInfo c) => Binding.DoNothing;
}
