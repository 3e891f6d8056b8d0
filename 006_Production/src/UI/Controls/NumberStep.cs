/*
 * Makes the Up and Down keys in a TextBox bound to a NumberFieldVm step its value. The step is 0.5
 * when the unit is exactly "h" (an ordinal, case-sensitive match), and the schema Step otherwise.
 * A missing or non-positive step disables the keys. Every unit is parsed, stepped and formatted
 * through HoursInput.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Production.Services.Data;
using Production.UI.ViewModels.CheckIn.Fields;

namespace Production.UI.Controls
{
    /// <summary>
    /// Up/down arrows nudging a <see cref="NumberFieldVm"/> by its step: 0.5 h for
    /// hours, the schema step otherwise.
    /// </summary>
    public static class NumberStep
    {
        private const double HourStep = 0.5;

        /// <summary>Set to true to step the field the textbox is bound to.</summary>
        public static readonly DependencyProperty OnArrowsProperty = DependencyProperty
            .RegisterAttached("OnArrows", typeof(bool), typeof(NumberStep),
                new PropertyMetadata(false, OnOnArrowsChanged));

        public static void SetOnArrows(DependencyObject element, bool value)
            => element.SetValue(OnArrowsProperty, value);

        public static bool GetOnArrows(DependencyObject element)
            => (bool)element.GetValue(OnArrowsProperty);

        private static void OnOnArrowsChanged(
            DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not TextBox textBox)
            {
                return;
            }
            // Unhooking first keeps the handler attached at most once.
            textBox.PreviewKeyDown -= OnPreviewKeyDown;
            if ((bool)e.NewValue)
            {
                textBox.PreviewKeyDown += OnPreviewKeyDown;
            }
        }

        private static void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // PreviewKeyDown tunnels, so this runs before the TextBox moves the caret. Setting
            // Handled below stops that caret move.
            if (e.Key != Key.Up && e.Key != Key.Down)
            {
                return;
            }

            if (sender is not TextBox { DataContext: NumberFieldVm field })
            {
                return;
            }

            var step = string.Equals(field.Settings.Unit, "h", StringComparison.Ordinal)
                ? HourStep
                : field.Settings.Step ?? 0;
            if (step <= 0)
            {
                return;
            }

            var delta = e.Key == Key.Up ? step : -step;
            HoursInput.TryParse(field.Text, out var current);
            // For example, Up on "1.5" with unit "h" calls Step(1.5, 0.5) and writes the formatted
            // result back through the field's Text.
            field.Text = HoursInput.Format(HoursInput.Step(current, delta));
            e.Handled = true;
        }
    }
}
