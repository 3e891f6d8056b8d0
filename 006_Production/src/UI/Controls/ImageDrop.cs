/*
 * Makes an element accept dropped files for the ImageFieldVm in its DataContext. The attached
 * Enabled flag hooks DragOver and Drop. DragOver offers a copy only when the field allows adding
 * and the drag carries a file list. Drop passes the non-empty list of paths to the field's
 * NotifyDrop.
 */
using System.Windows;
using Production.UI.ViewModels.CheckIn.Fields;

namespace Production.UI.Controls
{
    /// <summary>Drop files onto an element to attach them to the image field bound to it.</summary>
    public static class ImageDrop
    {
        public static readonly DependencyProperty EnabledProperty = DependencyProperty
            .RegisterAttached("Enabled", typeof(bool), typeof(ImageDrop),
                new PropertyMetadata(false, OnEnabledChanged));

        public static void SetEnabled(DependencyObject element, bool value)
            => element.SetValue(EnabledProperty, value);

        public static bool GetEnabled(DependencyObject element)
            => (bool)element.GetValue(EnabledProperty);

        private static void OnEnabledChanged(
            DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not UIElement element)
            {
                return;
            }

            // Unhooking first keeps repeated true values from stacking handlers. A false value
            // stops after this.
            element.DragOver -= OnDragOver;
            element.Drop -= OnDrop;
            if (!(bool)e.NewValue)
            {
                return;
            }

            element.AllowDrop = true;
            element.DragOver += OnDragOver;
            element.Drop += OnDrop;
        }

        /// <summary>
        /// The DataContext is read on each event, so rebinding the element needs no re-wiring. A
        /// UIElement that is not a FrameworkElement yields null, and its drops are ignored.
        /// </summary>
        private static ImageFieldVm FieldOf(object sender)
            => (sender as FrameworkElement)?.DataContext as ImageFieldVm;

        private static void OnDragOver(object sender, DragEventArgs e)
        {
            var field = FieldOf(sender);
            e.Effects = field is { IsAddEnabled: true }
                        && e.Data != null
                        && e.Data.GetDataPresent(DataFormats.FileDrop)
                ? DragDropEffects.Copy
                : DragDropEffects.None;
            // Marked handled even when the effect is None, so outer handlers cannot override the
            // cursor shown here.
            e.Handled = true;
        }

        private static void OnDrop(object sender, DragEventArgs e)
        {
            var field = FieldOf(sender);
            if (field is null || e.Data is null || !e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                return;
            }

            // A drop with an empty or non-array file list returns unhandled.
            if (e.Data.GetData(DataFormats.FileDrop) is not string[] { Length: > 0 } files)
            {
                return;
            }

            e.Handled = true;
            field.NotifyDrop(files);
        }
    }
}
