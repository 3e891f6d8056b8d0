using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Production.Services.Data.Viewpoints;
using Serilog;

namespace Production.UI.Views.Annotation;

/// <summary>
/// Draws a viewpoint annotation layer. <see cref="DrawLayer"/> renders any shape collection into a
/// <see cref="DrawingContext"/>, optionally with a selection halo around one shape.
/// <see cref="Flatten"/> additionally burns a layer into a still image. Shape kinds and their points
/// are <see cref="AnnotationShape"/>.
/// </summary>
internal static class SnapshotRasterizer
{
    public static void DrawLayer(DrawingContext dc, AnnotationLayer layer, int selectedIndex)
    {
        if (dc == null || layer == null || layer.Shapes == null)
        {
            return;
        }

        // Shapes are drawn in list order, so later shapes paint over earlier ones, and the halo of
        // the selected shape sits above it but below any shape after it. A selectedIndex of -1
        // draws no halo.
        for (int i = 0; i < layer.Shapes.Count; i++)
        {
            DrawShape(dc, layer.Shapes[i]);
            if (i == selectedIndex)
            {
                DrawSelectionHalo(dc, layer.Shapes[i]);
            }
        }
    }

    /// <summary>
    /// Strokes one shape in its palette colour with a round-capped pen of the shape's stroke width
    /// (2 when unset). Arrows are the fallback kind; text is drawn as a label on a backdrop.
    /// </summary>
    public static void DrawShape(DrawingContext dc, AnnotationShape shape)
    {
        if (shape == null || shape.Points == null || shape.Points.Length < 2)
        {
            return;
        }

        var hex = AnnotationPalette.HexFor(shape.ColorKey);
        // A colour key with no palette entry leaves the shape undrawn rather than falling back to
        // a default colour.
        if (hex == null)
        {
            return;
        }

        var brush = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        double width = shape.StrokeWidth <= 0 ? 2 : shape.StrokeWidth;
        var pen = new Pen(brush, width) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        pen.Freeze();

        switch (shape.Kind)
        {
            case AnnotationShapeKind.Rectangle:
                if (shape.Points.Length < 4)
                {
                    break;
                }

                dc.DrawRectangle(null, pen, RectOf(shape.Points));
                break;
            case AnnotationShapeKind.Ellipse:
                if (shape.Points.Length < 4)
                {
                    break;
                }

                var ellipse = RectOf(shape.Points);
                dc.DrawEllipse(null, pen, new Point(ellipse.X + ellipse.Width / 2, ellipse.Y + ellipse.Height / 2), ellipse.Width / 2, ellipse.Height / 2);
                break;
            case AnnotationShapeKind.Freehand:
                // Points are flat x,y pairs; each step joins pair i to pair i+1. With 6 values (3
                // points) this draws 2 segments, and an odd trailing value is ignored.
                for (int i = 0; i + 3 < shape.Points.Length; i += 2)
                {
                    dc.DrawLine(pen, new Point(shape.Points[i], shape.Points[i + 1]), new Point(shape.Points[i + 2], shape.Points[i + 3]));
                }

                break;
            case AnnotationShapeKind.Text:
                DrawText(dc, shape, brush);
                break;
            default:
                DrawArrow(dc, shape, pen);
                break;
        }
    }

    private static void DrawArrow(DrawingContext dc, AnnotationShape shape, Pen pen)
    {
        // An arrow needs both endpoints, four values; a shape with only its first point is
        // skipped.
        if (shape.Points.Length < 4)
        {
            return;
        }

        var from = new Point(shape.Points[0], shape.Points[1]);
        var to   = new Point(shape.Points[2], shape.Points[3]);
        dc.DrawLine(pen, from, to);

        double dx = to.X - from.X;
        double dy = to.Y - from.Y;
        double length = Math.Sqrt(dx * dx + dy * dy);
        // A shaft shorter than one pixel has no usable direction, so the head is left out instead
        // of dividing by a near-zero length.
        if (length < 1)
        {
            return;
        }

        // The head grows with the stroke width, but never beyond 40% of the shaft.
        double headLength = Math.Min(Math.Max(pen.Thickness * 4, 10), length * 0.4);
        double ux = dx / length;
        double uy = dy / length;
        // Half-angle of the head in radians, about 26 degrees.
        const double headAngle = 0.45;
        double c = Math.Cos(headAngle);
        double s = Math.Sin(headAngle);
        // The head barbs are the reversed shaft direction rotated by plus and minus headAngle,
        // then scaled to headLength.
        var headA = new Point(to.X - headLength * (ux * c - uy * s), to.Y - headLength * (uy * c + ux * s));
        var headB = new Point(to.X - headLength * (ux * c + uy * s), to.Y - headLength * (uy * c - ux * s));
        dc.DrawLine(pen, to, headA);
        dc.DrawLine(pen, to, headB);
    }

    /// <summary>
    /// Text anchored at the click point, drawn on a translucent backdrop that contrasts with the
    /// text colour: a dark one behind light colours, a light one behind dark colours.
    /// </summary>
    private static void DrawText(DrawingContext dc, AnnotationShape shape, Brush brush)
    {
        if (string.IsNullOrEmpty(shape.Text))
        {
            return;
        }

        // Font size defaults to 18 when unset or not positive; the backdrop padding is 30% of the
        // size, 5.4 at the default.
        double size = shape.FontSize <= 0 ? 18 : shape.FontSize;
        var typeface = new Typeface(new System.Windows.Media.FontFamily("Inter"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
        var formatted = new FormattedText(shape.Text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, typeface, size, brush);
        double pad = size * 0.3;
        var origin = new Point(shape.Points[0], shape.Points[1]);

        // Light backdrop by default; light text gets a dark one instead.
        var over = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x99, 0xFF, 0xFF, 0xFF));
        if (IsLight(brush))
        {
            over = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x99, 0x11, 0x18, 0x27));
        }

        over.Freeze();
        dc.DrawRectangle(over, null, new Rect(origin.X - pad, origin.Y - pad, formatted.Width + pad * 2, formatted.Height + pad * 2));
        dc.DrawText(formatted, origin);
    }

    private static bool IsLight(Brush brush)
    {
        if (brush is not SolidColorBrush solid)
        {
            return false;
        }

        var c = solid.Color;
        // Weighted luminance from 0 to 255; pure yellow scores about 226 and counts as light, pure
        // blue about 29 and counts as dark.
        return (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) > 150;
    }

    /// <summary>A dashed teal outline around the selected shape's bounds.</summary>
    private static void DrawSelectionHalo(DrawingContext dc, AnnotationShape shape)
    {
        var bounds = BoundsOf(shape);
        if (bounds.IsEmpty)
        {
            return;
        }

        var pen = new Pen(new SolidColorBrush(System.Windows.Media.Color.FromArgb(0xFF, 0x00, 0xC9, 0xA7)), 1.5);
        pen.DashStyle = new DashStyle(new double[] { 4, 3 }, 0);
        pen.Freeze();
        dc.DrawRectangle(null, pen, Rect.Inflate(bounds, 6, 6));
    }

    /// <summary>Bounds of a shape's points, with a small minimum extent. Empty for point-less shapes.</summary>
    public static Rect BoundsOf(AnnotationShape? shape)
    {
        if (shape == null || shape.Points == null || shape.Points.Length < 2)
        {
            return Rect.Empty;
        }

        double left = double.MaxValue;
        double top = double.MaxValue;
        double right = double.MinValue;
        double bottom = double.MinValue;
        // Walks whole x,y pairs only; an odd trailing value is ignored.
        for (int i = 0; i + 1 < shape.Points.Length; i += 2)
        {
            left   = Math.Min(left,   shape.Points[i]);
            right  = Math.Max(right,  shape.Points[i]);
            top    = Math.Min(top,    shape.Points[i + 1]);
            bottom = Math.Max(bottom, shape.Points[i + 1]);
        }

        // Each extent is at least 1, so a horizontal line or a single point still gives a
        // non-empty rect for the halo.
        double pad = Math.Max(right - left, 1);
        double padV = Math.Max(bottom - top, 1);
        return new Rect(left, top, pad, padV);
    }

    private static Rect RectOf(double[] p)
    {
        // Only the first two points are used, so the rectangle follows the drag corners whichever
        // way the drag went.
        return new Rect(
            Math.Min(p[0], p[2]), Math.Min(p[1], p[3]),
            Math.Abs(p[2] - p[0]), Math.Abs(p[3] - p[1]));
    }

    /// <summary>
    /// Paints <paramref name="layer"/> over <paramref name="original"/> and returns PNG bytes of the
    /// result. Returns <c>null</c> when there is nothing to flatten or rendering fails.
    /// </summary>
    public static byte[]? Flatten(BitmapSource? original, AnnotationLayer layer)
    {
        if (original == null)
        {
            return null;
        }

        try
        {
            int w = original.PixelWidth;
            int h = original.PixelHeight;
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                dc.DrawImage(original, new Rect(0, 0, w, h));
                // Passing -1 keeps the selection halo out of the exported image.
                DrawLayer(dc, layer, -1);
            }

            // Renders at 96 DPI so one unit is one pixel and the output keeps the source's pixel
            // size.
            var target = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            target.Render(visual);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(target));
            using var stream = new MemoryStream();
            encoder.Save(stream);
            return stream.ToArray();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Snapshot flattening failed");
            return null;
        }
    }
}
