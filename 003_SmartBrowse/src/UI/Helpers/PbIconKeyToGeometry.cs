/*
 * Does the same key-to-Geometry lookup as the plain icon converter, but against a private
 * dictionary built once from three merged icon sets. This lets browse and manufacturer icons
 * resolve without touching the global theme resources. Bad keys or load failures yield null and a
 * Trace line.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace SmartBrowse.UI.Helpers;

/// <summary>
/// Resolves an icon-key string to its <see cref="Geometry"/> from a private
/// dictionary that merges <c>UI/Themes/Icons.xaml</c> with the browse icon sets
/// (<c>UI/Themes/Icons.DalrebexBrowse.xaml</c> + <c>Icons.Manufacturer.xaml</c>),
/// kept separate from the global <c>Icons.xaml</c>. Diagnostic-noise convention: log via
/// <see cref="Trace"/> only (never Serilog Warning/Error).
/// </summary>
public sealed class PbIconKeyToGeometry : IValueConverter
{
    public static readonly PbIconKeyToGeometry Instance = new PbIconKeyToGeometry();

    private static ResourceDictionary _icons;

    private static ResourceDictionary Icons
    {
        get
        {
            if (_icons == null)
            {
                _icons = new ResourceDictionary();
                // WPF searches merged dictionaries from the last one added backwards, so when a
                // key appears in several sets the Manufacturer entry wins, then DalrebexBrowse,
                // then the base Icons.xaml.
                _icons.MergedDictionaries.Add(new ResourceDictionary
                {
                    Source = new Uri("/SmartBrowse;component/UI/Themes/Icons.xaml", UriKind.RelativeOrAbsolute)
                });
                _icons.MergedDictionaries.Add(new ResourceDictionary
                {
                    Source = new Uri("/SmartBrowse;component/UI/Themes/Icons.DalrebexBrowse.xaml", UriKind.RelativeOrAbsolute)
                });
                _icons.MergedDictionaries.Add(new ResourceDictionary
                {
                    Source = new Uri("/SmartBrowse;component/UI/Themes/Icons.Manufacturer.xaml", UriKind.RelativeOrAbsolute)
                });
            }
            return _icons;
        }
    }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        try
        {
            if (value is not string key || string.IsNullOrEmpty(key)) return null;
            // A missing key makes the indexer return null rather than throw, and the as cast turns
            // a non-Geometry value into null.
            return Icons[key] as Geometry;
        }
        catch (Exception ex)
        {
            // Exceptions, such as a merged dictionary failing to load on first access, are
            // swallowed here so the binding gets null instead of faulting.
            Trace.WriteLine($"[SmartBrowse.UI] PB icon lookup failed for '{value}': {ex}");
            return null;
        }
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
