using Production.Models;

namespace Production.Services.Data.Viewpoints;

/// <summary>
/// Locate and re-place an annotation shape. Pure — no HTTP, no WPF —
/// so the move/hit maths stays testable in isolation.
///
/// <para>Shapes are stored in IMAGE pixel space (<see cref="AnnotationLayer.ImageWidth"/> ×
/// <see cref="AnnotationLayer.ImageHeight"/>), so a move translates each anchor by a fixed
/// (dx, dy). The page converts a mouse drag's screen delta into image pixels before calling in,
/// because only the page knows its on-screen scale.</para>
/// </summary>
public static class AnnotationEditing
{
    /// <summary>
    /// The index of the topmost shape at (<paramref name="x"/>,<paramref name="y"/>), in
    /// image pixel space, or -1 when none lies within <paramref name="tolerance"/>.
    /// Visual order is the list order; the LAST shape is drawn on top, so it wins a tie.
    /// </summary>
    public static int HitTest(AnnotationLayer? layer, double x, double y, double tolerance)
    {
        if (layer?.Shapes == null) return -1;
        // The loop walks from the end because the last shape is drawn on top and wins an overlap.
        for (var i = layer.Shapes.Count - 1; i >= 0; i--)
            if (Hits(layer.Shapes[i], x, y, tolerance)) return i;
        return -1;
    }

    /// <summary>True when the point lies on the shape's outline / stroke within its tolerance.</summary>
    private static bool Hits(AnnotationShape? shape, double x, double y, double tolerance)
    {
        if (shape == null || shape.Points == null || shape.Points.Length < 2) return false;
        // A thick stroke widens the hit area beyond the tolerance. Example: with tolerance 4 and
        // stroke 10, the reach is 10.
        var reach = Math.Max(tolerance, shape.StrokeWidth);
        switch (shape.Kind)
        {
            case AnnotationShapeKind.Text:
            {
                // A text shape has ONE anchor and no segment — its glyph run extends right of it,
                // so the hit box spans that run and its height.
                var height = Math.Max(reach, shape.FontSize <= 0 ? 12d : shape.FontSize);
                return Math.Abs(x - shape.Points[0]) <= height * 4d && Math.Abs(y - shape.Points[1]) <= height;
            }
            case AnnotationShapeKind.Freehand:
            {
                // Consecutive anchor pairs form the segments. A single-point freehand has no
                // segment and never hits.
                for (var i = 0; i + 3 < shape.Points.Length; i += 2)
                    if (NearSegment(x, y, shape.Points[i], shape.Points[i + 1],
                        shape.Points[i + 2], shape.Points[i + 3], reach)) return true;
                return false;
            }
            case AnnotationShapeKind.Rectangle:
            {
                // Fewer than four values means one corner and no outline to test.
                if (shape.Points.Length < 4) return false;
                return NearRectangleOutline(x, y, shape.Points, reach);
            }
            case AnnotationShapeKind.Ellipse:
            {
                if (shape.Points.Length < 4) return false;
                return NearEllipseOutline(x, y, shape.Points, reach);
            }
            default:
            {
                if (shape.Points.Length < 4) return false;
                // Arrow / line: a single segment between the two anchors.
                return NearSegment(x, y, shape.Points[0], shape.Points[1], shape.Points[2], shape.Points[3], reach);
            }
        }
    }

    /// <summary>Distance from a point to a segment is within <paramref name="reach"/>.</summary>
    private static bool NearSegment(double px, double py, double x1, double y1, double x2, double y2,
        double reach)
    {
        var dx = x2 - x1;
        var dy = y2 - y1;
        var lenSq = dx * dx + dy * dy;
        double t;
        // A zero-length segment degenerates to a point test against its first end.
        if (lenSq <= double.Epsilon) t = 0;
        else
        {
            t = ((px - x1) * dx + (py - y1) * dy) / lenSq;
            // t is clamped to [0,1] so the nearest point stays on the segment rather than its
            // infinite line.
            if (t < 0) t = 0;
            else if (t > 1) t = 1;
        }
        var nearestX = x1 + t * dx;
        var nearestY = y1 + t * dy;
        return Distance(px, py, nearestX, nearestY) <= reach;
    }

    /// <summary>A point on the outline of an axis-aligned rectangle spanned by the two corners.</summary>
    private static bool NearRectangleOutline(double px, double py, double[] p, double reach)
    {
        var left = Math.Min(p[0], p[2]);
        var right = Math.Max(p[0], p[2]);
        var top = Math.Min(p[1], p[3]);
        var bottom = Math.Max(p[1], p[3]);
        return NearSegment(px, py, left, top, right, top, reach)
            || NearSegment(px, py, right, top, right, bottom, reach)
            || NearSegment(px, py, right, bottom, left, bottom, reach)
            || NearSegment(px, py, left, bottom, left, top, reach);
    }

    /// <summary>A point within <paramref name="reach"/> of the ellipse outline.</summary>
    private static bool NearEllipseOutline(double px, double py, double[] p, double reach)
    {
        var centerX = (p[0] + p[2]) / 2d;
        var centerY = (p[1] + p[3]) / 2d;
        var radiusX = Math.Abs(p[2] - p[0]) / 2d;
        var radiusY = Math.Abs(p[3] - p[1]) / 2d;
        // A flat ellipse (zero width or height) is tested as a point at its centre, which avoids
        // division by zero.
        if (radiusX <= double.Epsilon || radiusY <= double.Epsilon)
            return Distance(px, py, centerX, centerY) <= reach;
        var nx = (px - centerX) / radiusX;
        var ny = (py - centerY) / radiusY;
        var norm = Math.Sqrt(nx * nx + ny * ny);
        // |norm - 1| scaled by the smaller radius approximates the outline distance.
        var distance = Math.Abs(norm - 1d) * Math.Min(radiusX, radiusY);
        return distance <= reach;
    }

    private static double Distance(double x1, double y1, double x2, double y2)
    {
        var dx = x2 - x1;
        var dy = y2 - y1;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>A copy of <paramref name="shape"/> with every anchor translated by (dx, dy) image px.</summary>
    public static AnnotationShape Moved(AnnotationShape shape, double dx, double dy)
    {
        // A null shape is returned as is, not as a new instance.
        if (shape == null || shape.Points == null) return shape;
        var moved = new double[shape.Points.Length];
        // An odd trailing value is left at zero, not copied.
        for (var i = 0; i + 1 < shape.Points.Length; i += 2)
        {
            moved[i] = shape.Points[i] + dx;
            moved[i + 1] = shape.Points[i + 1] + dy;
        }
        return new AnnotationShape
        {
            Kind = shape.Kind, Points = moved, ColorKey = shape.ColorKey,
            StrokeWidth = shape.StrokeWidth, Text = shape.Text, FontSize = shape.FontSize,
        };
    }

    /// <summary>
    /// The layer with one more shape appended — the original list untouched (new instances only, so
    /// the page can keep its before-image for an honest Cancel). The new layer keeps the layer's image size.
    /// </summary>
    public static AnnotationLayer With(AnnotationLayer? layer, AnnotationShape? added)
    {
        var shapes = Copy(layer);
        // A null shape leaves the list unchanged, but the call still returns a new layer instance.
        if (added != null) shapes.Add(added);
        return Rebuild(layer, shapes);
    }

    /// <summary>The layer with the shape at <paramref name="index"/> removed; an out-of-range index
    /// is a no-op (the shape is already gone).</summary>
    public static AnnotationLayer Without(AnnotationLayer? layer, int index)
    {
        var shapes = Copy(layer);
        if (index >= 0 && index < shapes.Count) shapes.RemoveAt(index);
        return Rebuild(layer, shapes);
    }

    /// <summary>The layer with the shape at <paramref name="index"/> replaced; an out-of-range index
    /// is a no-op.</summary>
    public static AnnotationLayer WithShapeAt(AnnotationLayer? layer, int index, AnnotationShape? replacement)
    {
        var shapes = Copy(layer);
        // A null replacement is ignored, just like an out-of-range index.
        if (index >= 0 && index < shapes.Count && replacement != null) shapes[index] = replacement;
        return Rebuild(layer, shapes);
    }

    /// <summary>A mutable copy of the layer's shape list (the layer's own list is read-only).</summary>
    private static List<AnnotationShape> Copy(AnnotationLayer? layer)
        => layer?.Shapes != null ? new List<AnnotationShape>(layer.Shapes) : new List<AnnotationShape>();

    /// <summary>A new layer at the current version carrying the given shapes and the source layer's image size.</summary>
    private static AnnotationLayer Rebuild(AnnotationLayer? layer, List<AnnotationShape> shapes)
        => new AnnotationLayer
        {
            Version = AnnotationLayer.CurrentVersion,
            ImageWidth = layer?.ImageWidth ?? 0,
            ImageHeight = layer?.ImageHeight ?? 0,
            Shapes = shapes,
        };
}
