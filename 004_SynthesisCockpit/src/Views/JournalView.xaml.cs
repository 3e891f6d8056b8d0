using System;
using System.Windows;
using System.Windows.Controls;
using SynthesisCockpit.Helpers;
using SynthesisCockpit.Services;
using SynthesisCockpit.Views.Shared;

namespace SynthesisCockpit.Views
{
    public partial class JournalView : UserControl
    {
        // Parent-anchored popup: the calendars are hosted in this view's own
        // OverlayLayer grid and positioned below the field that opened them.
        public JournalView()
        {
            InitializeComponent();
            // This view moves INTO the separate MainPanel window
            // (embedded = true): attach its own theme scope, or the popup
            // calendars below render in the window's teal fallback.
            ThemeScope.Attach(this);
        }

        /// <summary>
        /// Any field other than SinceField opens the Until calendar.
        /// </summary>
        private void DateField_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var field = (Button)sender;
                var calendar = ReferenceEquals(field, SinceField)
                    ? SinceCalendarPopover
                    : UntilCalendarPopover;

                // The point is taken 4 px below the field's bottom edge, in OverlayLayer
                // coordinates, so the margin places the calendar inside that grid.
                var belowField = field.TranslatePoint(
                    new Point(0, field.ActualHeight + 4), OverlayLayer);
                // 246 is taken as the calendar width plus 8 px of edge padding; the left edge is
                // clamped to 0..maxX, e.g. a 600 px layer gives maxX 346. Math.Max keeps maxX at 0
                // when the layer is narrower.
                var maxX = Math.Max(0,
                    OverlayLayer.ActualWidth - 246 - 8);
                calendar.Margin = new Thickness(
                    Math.Min(Math.Max(0, belowField.X), maxX),
                    belowField.Y, 0, 0);
            }
            catch (Exception ex)
            {
                LogService.Error(ex, "JournalView.DateField_Click failed");
            }
        }
    }
}
