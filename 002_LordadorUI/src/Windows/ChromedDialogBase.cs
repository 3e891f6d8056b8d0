using System;
using System.Windows;
using System.Windows.Input;
using Lordador.UI.Helpers;

namespace Lordador.UI.Windows
{
    /// <summary>
    /// Base of the suite's borderless modal dialogs: sized to their content, centred on their
    /// owner, themed through the ThemeManager. Subclasses drag the dialog by its header with
    /// <see cref="BeginDrag"/>.
    /// </summary>
    public class ChromedDialogBase : Window
    {
        public ChromedDialogBase()
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.WidthAndHeight;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            BorderThickness = new Thickness(1);
            SetResourceReference(BackgroundProperty, "BgBrush");
            SetResourceReference(ForegroundProperty, "Text1Brush");
            SetResourceReference(BorderBrushProperty, "BorderBrush");
            SetResourceReference(FontFamilyProperty, "FontSans");

            ThemeManager.Register(this);
        }

        /// <summary>Header MouseLeftButtonDown handler: moves the dialog while the left button is held.</summary>
        protected void BeginDrag(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws if the button was released in between.
            try { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
            catch (InvalidOperationException) { }
        }
    }
}
