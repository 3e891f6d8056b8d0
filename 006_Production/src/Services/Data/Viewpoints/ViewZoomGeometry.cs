using System;

namespace Production.Services.Data.Viewpoints;

/// <summary>
/// Converts between the recorded <see cref="ViewZoom"/> rectangle and a pair of world
/// corners, working in the view plane's own axes so the result applies unchanged to an
/// orthographic crop rectangle or to a perspective field of view at the point's depth.
/// </summary>
/// <remarks>
/// Kept apart from the Revit-facing code so the arithmetic is testable without a
/// Revit document: every value here is a number in and a number out.
/// </remarks>
public static class ViewZoomGeometry
{
    /// <summary>
    /// A zoom rectangle this thin, in feet, is refused rather than applied: an angle
    /// from it is either NaN on a zero-width rectangle or a degenerate crop, and the
    /// type itself only guarantees min is below max, not that the gap is usable.
    /// </summary>
    private const double MinimumSideFeet = 0.001;

    /// <summary>
    /// The recorded zoom region for a corner pair, in the view plane's own axes.
    /// Null when the pair is unusable. The pair is not trusted to be ordered.
    /// </summary>
    public static ViewZoom FromCorners(
        double[] corner0Feet, double[] corner1Feet,
        double[] rightDirection, double[] upDirection)
    {
        if (!Is3(corner0Feet) || !Is3(corner1Feet)) return null;

        double[] right = Normalise(rightDirection);
        double[] up = Normalise(upDirection);
        if (right == null || up == null) return null;

        // Each corner is projected onto the in-plane axes through the world origin, so the zoom
        // values are absolute plane coordinates, not offsets from a point.
        double r0 = Dot(corner0Feet, right);
        double r1 = Dot(corner1Feet, right);
        double u0 = Dot(corner0Feet, up);
        double u1 = Dot(corner1Feet, up);

        // 0.001 ft is about 0.3 mm; a side thinner than that is refused.
        if (Math.Abs(r1 - r0) < MinimumSideFeet || Math.Abs(u1 - u0) < MinimumSideFeet)
            return null;

        // Ordered so that Min is below Max on both axes: the refusal beside this
        // construction in the column codec tests `zoom.Min[0] < zoom.Max[0] && ...`
        // and raises on an inverted rectangle, so a selection dragged from right to
        // left, or from the top of the window down, would otherwise be written as a
        // viewpoint no reader could ever open.
        return new ViewZoom
        {
            Min = new[] { UnitConversion.FeetToMetres(Math.Min(r0, r1)),
                          UnitConversion.FeetToMetres(Math.Min(u0, u1)) },
            Max = new[] { UnitConversion.FeetToMetres(Math.Max(r0, r1)),
                          UnitConversion.FeetToMetres(Math.Max(u0, u1)) },
        };
    }

    /// <summary>
    /// World corners for a recorded zoom rectangle on the plane through
    /// <paramref name="planePointFeet"/> with the given in-plane axes. False when the
    /// zoom, the plane or an axis is unusable.
    /// </summary>
    public static bool TryCorners(
        ViewZoom zoom, double[] planePointFeet,
        double[] rightDirection, double[] upDirection,
        out double[] corner0Feet, out double[] corner1Feet)
    {
        corner0Feet = null;
        corner1Feet = null;

        if (zoom == null || !Is2(zoom.Min) || !Is2(zoom.Max) || !Is3(planePointFeet)) return false;
        // An inverted or zero rectangle is refused here as well, matching the codec's rule.
        if (!(zoom.Min[0] < zoom.Max[0] && zoom.Min[1] < zoom.Max[1])) return false;

        double[] right = Normalise(rightDirection);
        double[] up = Normalise(upDirection);
        if (right == null || up == null) return false;

        // The rectangle is measured from the plane's own origin along the in-plane
        // axes, so anchor the plane at its projection onto each axis.
        double offsetR = Dot(planePointFeet, right);
        double offsetU = Dot(planePointFeet, up);

        corner0Feet = Point(planePointFeet, right, up,
            UnitConversion.MetresToFeet(zoom.Min[0]) - offsetR,
            UnitConversion.MetresToFeet(zoom.Min[1]) - offsetU);
        corner1Feet = Point(planePointFeet, right, up,
            UnitConversion.MetresToFeet(zoom.Max[0]) - offsetR,
            UnitConversion.MetresToFeet(zoom.Max[1]) - offsetU);

        // A finite zoom can still land somewhere the coordinates overflow to infinity,
        // so the corners are what gets checked rather than the inputs alone.
        if (!Is3(corner0Feet) || !Is3(corner1Feet))
        {
            corner0Feet = corner1Feet = null;
            return false;
        }
        return true;
    }

    private static double[] Point(
        double[] plane, double[] right, double[] up, double dRight, double dUp) =>
        new[]
        {
            plane[0] + right[0] * dRight + up[0] * dUp,
            plane[1] + right[1] * dRight + up[1] * dUp,
            plane[2] + right[2] * dRight + up[2] * dUp,
        };

    private static double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];

    private static double[] Normalise(double[] v)
    {
        if (!Is3(v)) return null;
        double l = Math.Sqrt(Dot(v, v));
        if (!IsFinite(l) || l <= 1e-12) return null;
        return new[] { v[0] / l, v[1] / l, v[2] / l };
    }

    private static bool Is2(double[] v) =>
        v != null && v.Length == 2 && IsFinite(v[0]) && IsFinite(v[1]);

    private static bool Is3(double[] v) =>
        v != null && v.Length == 3 && IsFinite(v[0]) && IsFinite(v[1]) && IsFinite(v[2]);

    private static bool IsFinite(double value) =>
        !double.IsNaN(value) && !double.IsInfinity(value);
}
