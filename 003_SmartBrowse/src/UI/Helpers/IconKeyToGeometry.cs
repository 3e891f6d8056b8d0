/*
 * Maps an icon-key string to a Geometry for one-way bindings. It loads one icon dictionary lazily
 * on the first conversion and shares it across all uses through the static Instance. Any failure
 * becomes null plus a Trace line.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace SmartBrowse.UI.Helpers;

/// <summary>
/// Resolves an icon-key string (e.g. "DownIcon") to its <see cref="Geometry"/>
/// from <c>UI/Themes/Icons.xaml</c>. Diagnostic-noise convention: log via
/// <see cref="Trace"/> only (never Serilog Warning/Error).
/// </summary>
public sealed class IconKeyToGeometry : IValueConverter
{
    public static readonly IconKeyToGeometry Instance = new IconKeyToGeometry();

    private static ResourceDictionary _icons;

    /// <summary>
    /// Loaded on first access; if setting Source throws, _icons stays null and the next call tries
    /// the load again.
    /// </summary>
    private static ResourceDictionary Icons =>
        _icons ?? (_icons = new ResourceDictionary
        {
            Source = new Uri("/SmartBrowse;component/UI/Themes/Icons.xaml", UriKind.RelativeOrAbsolute)
        });

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        try
        {
            if (value is not string key || string.IsNullOrEmpty(key)) return null;
            // A key that is absent, or that maps to something other than a Geometry, yields null.
            return Icons.Contains(key) ? Icons[key] as Geometry : null;
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[SmartBrowse.UI] Icon lookup failed for '{value}': {ex}");
            return null;
        }
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
