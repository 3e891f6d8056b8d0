using Lordador.UI.Helpers;
using System;
using System.Globalization;
using System.Windows.Data;

namespace SynthesisCockpit.Views
{
    // Display converter — shape code ("cylinder"/"rectangle") to its
    // localized label via LocalizationService.GetString(key).
    // ConvertBack throws: the converter is used purely for display.
    public sealed class ShapeLabelConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Comparison ignores case and surrounding spaces; null and non-string values become
            // empty and fall through to "not set".
            var shape = (value as string ?? string.Empty).Trim().ToLowerInvariant();
            if (shape == "cylinder") return LocalizationService.GetString("Shape_Cylinder");
            if (shape == "rectangle") return LocalizationService.GetString("Shape_Rectangle");
            return LocalizationService.GetString("Common_NotSet");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
