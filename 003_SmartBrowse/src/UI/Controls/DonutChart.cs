using System.Linq;
using System.Windows;
using System.Windows.Media;
using Lordador.UI.Helpers;

namespace SmartBrowse.UI.Controls;

/// <summary>
/// One arc of a <see cref="DonutChart"/> — value, display value and
/// percentage, label, and the NAMED theme brush the arc is painted with
/// (the chart resolves it per theme via TryFindResource, so theme switches
/// recolor without the segment knowing a Color).
/// </summary>
public sealed class DonutSegment {
    public double Value { get; set; }
    public string Label { get; set; } = string.Empty;
    public string BrushKey { get; set; } = "Text3Brush";
    public string DisplayValue { get; set; } = string.Empty;
    public string Percent { get; set; } = string.Empty;
}

/// <summary>
/// Themed donut chart. Arcs are painted via TryFindResource on the named brush
/// keys each segment carries, and a ThemeChanged hook repaints on a
/// runtime theme switch so colors are never frozen.
/// </summary>
public sealed class DonutChart : FrameworkElement {
    /// <summary>
    /// AffectsRender makes assigning a new collection repaint the chart. Changing items inside the
    /// same collection does not repaint it.
    /// </summary>
    public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
        nameof(ItemsSource), typeof(System.Collections.IEnumerable), typeof(DonutChart),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty RingRadiusProperty = DependencyProperty.Register(
        nameof(RingRadius), typeof(double), typeof(DonutChart),
        new FrameworkPropertyMetadata(70.0, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty RingThicknessProperty = DependencyProperty.Register(
        nameof(RingThickness), typeof(double), typeof(DonutChart),
        new FrameworkPropertyMetadata(26.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public System.Collections.IEnumerable ItemsSource {
        get => (System.Collections.IEnumerable)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }
    public double RingRadius {
        get => (double)GetValue(RingRadiusProperty);
        set => SetValue(RingRadiusProperty, value);
    }
    public double RingThickness {
        get => (double)GetValue(RingThicknessProperty);
        set => SetValue(RingThicknessProperty, value);
    }

    /// <summary>
    /// Subscribing on Loaded and unsubscribing on Unloaded keeps the static ThemeChanged event from
    /// holding unloaded charts alive.
    /// </summary>
    public DonutChart() {
        Loaded += (_, _) => ThemeManager.ThemeChanged += OnThemeChanged;
        Unloaded += (_, _) => ThemeManager.ThemeChanged -= OnThemeChanged;
    }

    private void OnThemeChanged(object? sender, EventArgs e) => InvalidateVisual();

    protected override void OnRender(DrawingContext dc) {
        try {
            Point center = new(ActualWidth / 2.0, ActualHeight / 2.0);
            double radius = RingRadius;
            double thickness = RingThickness;

            // Track under the arcs, painted with the sunken brush resolved
            // per theme like every other chart brush. A transparent fallback
            // keeps a missing key from ever being a hard failure.
            if (TryFindResource("BgSunkenBrush") is not Brush track)
                track = Brushes.Transparent;
            // The track is drawn before the empty and zero-total checks, so an empty chart still
            // shows its ring.
            dc.DrawEllipse(null, new Pen(track, thickness), center, radius, radius);

            var items = ItemsSource?.OfType<DonutSegment>().ToList();
            if (items == null || items.Count == 0) return;
            // Segments with negative values reduce the total; a zero or negative total draws only
            // the track.
            double total = items.Sum(s => s.Value);
            if (total <= 0) return;

            double angle = -90; // start at 12 o'clock
            foreach (var s in items) {
                // Worked example: values 1 and 3 give sweeps of 90 and 270 degrees.
                double sweep = s.Value / total * 360.0;
                // Zero-value or negative-value segments are skipped and do not advance the angle.
                if (sweep <= 0) continue;
                if (TryFindResource(s.BrushKey) is not Brush brush)
                    brush = Brushes.Gray;
                var pen = new Pen(brush, thickness);
                // A full-circle arc degenerates to zero length — a
                // single-segment donut would otherwise draw an empty chart.
                if (sweep >= 359.99) {
                    dc.DrawEllipse(null, pen, center, radius, radius);
                    // A segment covering the whole ring ends the loop, since nothing else can have
                    // a positive sweep.
                    break;
                }
                // ArcTo needs the large-arc flag for sweeps over 180 degrees; without it, a
                // 270-degree sweep would draw the short 90-degree arc instead.
                bool largeArc = sweep > 180;
                var geo = new StreamGeometry();
                using (StreamGeometryContext ctx = geo.Open()) {
                    ctx.BeginFigure(PointAt(center, radius, angle), false, false);
                    ctx.ArcTo(PointAt(center, radius, angle + sweep),
                        new Size(radius, radius), 0, largeArc,
                        SweepDirection.Clockwise, true, false);
                }
                // Freezing the geometry makes it read-only, which lets WPF skip change tracking
                // for it.
                geo.Freeze();
                dc.DrawGeometry(null, pen, geo);
                angle += sweep;
            }
        } catch (Exception ex) {
            // Render must never throw into the visual pass — a bad frame
            // beats a failed WPF layout cycle.
            System.Diagnostics.Trace.WriteLine($"[SmartBrowse.UI] DonutChart render failed: {ex}");
        }
    }

    /// <summary>
    /// Angles are in degrees measured clockwise from the positive x-axis, because screen y grows
    /// downward; -90 is straight up.
    /// </summary>
    private static Point PointAt(Point center, double radius, double angleDeg) {
        double rad = angleDeg * Math.PI / 180.0;
        return new Point(center.X + radius * Math.Cos(rad),
                         center.Y + radius * Math.Sin(rad));
    }
}
