/*
 * Shows or collapses an element depending on whether the bound value is null.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SmartBrowse.Infrastructure.Converters;

public sealed class NullToVisibilityConverter : IValueConverter
{
    /// <summary>If true, visible when value is null; otherwise visible when non‑null.</summary>
    public bool ShowWhenNull { get; set; }

    public object Convert(object value, System.Type t, object p, System.Globalization.CultureInfo c)
    {
        var isNull = value == null;
        // With the default ShowWhenNull of false, null gives Collapsed and any object gives
        // Visible. Setting it to true reverses this.
        var visible = ShowWhenNull ? isNull : !isNull;
        return visible ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, System.Type t, object p, System.Globalization.CultureInfo c)
        => System.Windows.Data.Binding.DoNothing;
}
