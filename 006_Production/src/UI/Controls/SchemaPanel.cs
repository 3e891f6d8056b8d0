/*
 * Lays out children in rows whose column widths come from SchemaRowLayout.Columns and whose
 * vertical positions come from Rows. Measure reads each child's IsFullWidth flag, measures the
 * child at its column width with unlimited height, and keeps those heights. Arrange recomputes
 * columns for the final width but reuses the stored heights, so it depends on the preceding
 * measure of the same children. An unconstrained width makes every child full width, and a flag
 * carries that choice into arrange.
 */
using System.Windows;
using System.Windows.Controls;
using Production.Services.Data.CheckInSchema;

namespace Production.UI.Controls
{
    /// <summary>
    /// Lays children out in rows with <see cref="SchemaRowLayout"/>, given the panel width
    /// and each child's measured height.
    /// </summary>
    public class SchemaPanel : Panel
    {
        /// <summary>
        /// AffectsParentMeasure makes toggling the flag on a child re-measure this panel.
        /// </summary>
        public static readonly DependencyProperty IsFullWidthProperty =
            DependencyProperty.RegisterAttached(
                "IsFullWidth", typeof(bool), typeof(SchemaPanel),
                new FrameworkPropertyMetadata(
                    false, FrameworkPropertyMetadataOptions.AffectsParentMeasure));

        public static void SetIsFullWidth(DependencyObject element, bool value)
            => element.SetValue(IsFullWidthProperty, value);

        public static bool GetIsFullWidth(DependencyObject element)
            => (bool)element.GetValue(IsFullWidthProperty);

        public static readonly DependencyProperty ColumnGapProperty =
            DependencyProperty.Register(
                nameof(ColumnGap), typeof(double), typeof(SchemaPanel),
                new FrameworkPropertyMetadata(10d, FrameworkPropertyMetadataOptions.AffectsMeasure));

        public static readonly DependencyProperty RowGapProperty =
            DependencyProperty.Register(
                nameof(RowGap), typeof(double), typeof(SchemaPanel),
                new FrameworkPropertyMetadata(15d, FrameworkPropertyMetadataOptions.AffectsMeasure));

        public double ColumnGap
        {
            get => (double)GetValue(ColumnGapProperty);
            set => SetValue(ColumnGapProperty, value);
        }

        public double RowGap
        {
            get => (double)GetValue(RowGapProperty);
            set => SetValue(RowGapProperty, value);
        }

        /// <summary>
        /// Indexed by child position, and written by measure for arrange to read.
        /// </summary>
        private double[] _heights = [];

        // Set when the last measure forced every child full width.
        private bool _measuredUnconstrained;

        protected override Size MeasureOverride(Size availableSize)
        {
            var count = InternalChildren.Count;
            var fullWidth = new bool[count];
            for (var i = 0; i < count; i++)
            {
                fullWidth[i] = GetIsFullWidth(InternalChildren[i]);
            }

            var width = availableSize.Width;
            _measuredUnconstrained = double.IsInfinity(width) || double.IsNaN(width);
            if (_measuredUnconstrained)
            {
                // Unconstrained: measure against the widest child so the panel can still
                // report a finite desired size.
                width = 0;
                for (var i = 0; i < count; i++)
                {
                    // Measuring with infinite size gives each child's natural width. For example,
                    // widths 120, 300 and 80 give a panel width of 300, and every child is then
                    // laid out at 300.
                    InternalChildren[i].Measure(new Size(
                        double.PositiveInfinity, double.PositiveInfinity));
                    if (InternalChildren[i].DesiredSize.Width > width)
                    {
                        width = InternalChildren[i].DesiredSize.Width;
                    }
                }
                // Every child then takes the whole width.
                for (var i = 0; i < count; i++)
                {
                    fullWidth[i] = true;
                }
            }

            var columns = SchemaRowLayout.Columns(fullWidth, width, ColumnGap);

            _heights = new double[count];
            for (var i = 0; i < count; i++)
            {
                // In the unconstrained case each child is measured twice. The height stored is the
                // one from this second measure, at the column width.
                InternalChildren[i].Measure(new Size(columns[i].Width, double.PositiveInfinity));
                _heights[i] = InternalChildren[i].DesiredSize.Height;
            }

            // Here Rows is used only for the total height, which includes the row gaps.
            SchemaRowLayout.Rows(columns, _heights, RowGap, out var height);
            return new Size(width, height);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var count = InternalChildren.Count;
            var fullWidth = new bool[count];
            for (var i = 0; i < count; i++)
            {
                // Reuses the measure-time flag so arrange lays out the same full-width choice that
                // measure did.
                fullWidth[i] = _measuredUnconstrained || GetIsFullWidth(InternalChildren[i]);
            }

            var columns = SchemaRowLayout.Columns(fullWidth, finalSize.Width, ColumnGap);
            // The heights come from the last measure, taken at the widths measure computed, not at
            // finalSize.
            var rows = SchemaRowLayout.Rows(columns, _heights, RowGap, out _);

            for (var i = 0; i < count; i++)
            {
                InternalChildren[i].Arrange(new Rect(
                    rows[i].X, rows[i].Y, rows[i].Width, rows[i].Height));
            }

            // Returns finalSize as given, not the height Rows computed.
            return finalSize;
        }
    }
}
