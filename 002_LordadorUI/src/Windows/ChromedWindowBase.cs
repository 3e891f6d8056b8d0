using System;
using System.Windows;
using Lordador.UI.Helpers;

namespace Lordador.UI.Windows
{
    /// <summary>
    /// Base of the suite's main windows: sets the window's size from the arguments its subclass
    /// passes, and enlists the window in the ThemeManager so it carries the Dark / Light tokens.
    /// The window background and text follow the BgBrush / Text1Brush tokens.
    /// </summary>
    public class ChromedWindowBase : Window
    {
        /// <param name="width">Fixed opening width (NaN: <paramref name="defaultWidth"/>).</param>
        /// <param name="height">Fixed opening height (NaN: <paramref name="defaultHeight"/>).</param>
        /// <param name="minWidth">Smallest width the user can resize to.</param>
        /// <param name="minHeight">Smallest height the user can resize to.</param>
        /// <param name="defaultWidth">Opening width when no fixed width is given (NaN: the minimum).</param>
        /// <param name="defaultHeight">Opening height when no fixed height is given (NaN: the minimum).</param>
        /// <param name="minHeaderWidth">Width the window's header needs; the window never gets narrower.</param>
        /// <param name="minHeaderHeight">Height the window's header needs; the window never gets shorter.</param>
        public ChromedWindowBase(
            double width = double.NaN,
            double height = double.NaN,
            double minWidth = 0,
            double minHeight = 0,
            double defaultWidth = double.NaN,
            double defaultHeight = double.NaN,
            double minHeaderWidth = 0,
            double minHeaderHeight = 0)
        {
            MinWidth = Math.Max(minWidth, minHeaderWidth);
            MinHeight = Math.Max(minHeight, minHeaderHeight);
            Width = Math.Max(Pick(width, defaultWidth, MinWidth), MinWidth);
            Height = Math.Max(Pick(height, defaultHeight, MinHeight), MinHeight);

            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            SetResourceReference(BackgroundProperty, "BgBrush");
            SetResourceReference(ForegroundProperty, "Text1Brush");
            SetResourceReference(FontFamilyProperty, "FontSans");

            ThemeManager.Register(this);
        }

        private static double Pick(double value, double fallback, double minimum)
        {
            if (!double.IsNaN(value) && value > 0) return value;
            if (!double.IsNaN(fallback) && fallback > 0) return fallback;
            return minimum > 0 ? minimum : 800;
        }
    }
}
