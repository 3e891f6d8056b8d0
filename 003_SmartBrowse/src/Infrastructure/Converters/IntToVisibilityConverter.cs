using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SmartBrowse.Infrastructure.Converters;

/// <summary>
/// With <see cref="ShowWhenZero"/> = <c>true</c>: <c>0 → Visible</c>, otherwise <c>Collapsed</c>.
/// With <see cref="ShowWhenZero"/> = <c>false</c>: visible only for positive values.
/// </summary>
public sealed class IntToVisibilityConverter : IValueConverter
{
    public bool ShowWhenZero { get; set; }

    public object Convert(object value, System.Type t, object p, System.Globalization.CultureInfo c)
    {
        // Null and non-int values, including long or double, are treated as 0, so with
        // ShowWhenZero they become Visible.
        var i = value is int n ? n : 0;
        // Negative values are collapsed in both modes.
        return (ShowWhenZero ? i == 0 : i > 0) ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, System.Type t, object p, System.Globalization.CultureInfo c)
        => System.Windows.Data.Binding.DoNothing;
}
