/*
 * Opens a button's ContextMenu above it on a normal click. Before opening, an ImageFieldVm
 * DataContext is told through NotifyMenuOpening, so the view model can update first. The menu gets
 * the button's DataContext.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Production.UI.ViewModels.CheckIn.Fields;

namespace Production.UI.Controls
{
    /// <summary>Open the element's <see cref="ContextMenu"/> on left click, refreshed first.</summary>
    public static class LeftClickMenu
    {
        public static readonly DependencyProperty EnabledProperty = DependencyProperty
            .RegisterAttached("Enabled", typeof(bool), typeof(LeftClickMenu),
                new PropertyMetadata(false, OnEnabledChanged));

        public static void SetEnabled(DependencyObject element, bool value)
            => element.SetValue(EnabledProperty, value);

        public static bool GetEnabled(DependencyObject element)
            => (bool)element.GetValue(EnabledProperty);

        private static void OnEnabledChanged(
            DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not ButtonBase button)
            {
                return;
            }

            // Unhooking first keeps the handler attached at most once.
            button.Click -= OnClick;
            if ((bool)e.NewValue)
            {
                button.Click += OnClick;
            }
        }

        private static void OnClick(object sender, RoutedEventArgs e)
        {
            // Buttons without a ContextMenu are ignored.
            if (sender is not ButtonBase { ContextMenu: { } menu } button)
            {
                return;
            }

            (button.DataContext as ImageFieldVm)?.NotifyMenuOpening();
            menu.PlacementTarget = button;
            menu.Placement = PlacementMode.Top;
            // Set explicitly because a context menu opens in its own popup and does not reliably
            // inherit the button's DataContext.
            menu.DataContext = button.DataContext;
            menu.IsOpen = true;
        }
    }
}
