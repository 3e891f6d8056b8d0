using System;

namespace Production.Services.Data.Viewpoints;

/// <summary>
/// Plane arithmetic for a view's camera: its right axis, the extent a corner pair
/// spans across the view, the field of view that frames that pair, and the corners
/// of a rectangle centred on a point.
/// </summary>
public static class ViewportGeometry
{
    /// <summary>
    /// The camera's right axis, cross(forward, up) normalised. Null on a degenerate
    /// or up-aligned view rather than pretending.
    /// </summary>
    public static double[] Right(double[] forward, double[] up)
    {
        if (!Is3(forward) || !Is3(up)) return null;

        // This is forward × up, which gives a right-handed right axis for the camera's
        // forward and up.
        double rx = forward[1] * up[2] - forward[2] * up[1];
        double ry = forward[2] * up[0] - forward[0] * up[2];
        double rz = forward[0] * up[1] - forward[1] * up[0];
        // Normalise returns null when up and forward are parallel (the cross product has length at
        // most 1e-12) or when either input is zero.
        return Normalise(new[] { rx, ry, rz });
    }

    /// <summary>
    /// The visible width and height of a corner pair measured along the camera's own
    /// right and up axes, in whatever units the corners are in.
    /// </summary>
    public static bool TryVisibleExtent(
        double[] corner0, double[] corner1,
        double[] forward, double[] up,
        out double width, out double height)
    {
        width = 0;
        height = 0;
        if (!Is3(corner0) || !Is3(corner1)) return false;

        double[] right = Right(forward, up);
        double[] u = Normalise(up);
        if (right == null || u == null) return false;

        double[] d = new[]
        {
            corner1[0] - corner0[0],
            corner1[1] - corner0[1],
            corner1[2] - corner0[2],
        };
        // Each corner can be finite while the difference overflows, for example MaxValue minus
        // -MaxValue, so the difference is checked on its own.
        if (!Is3Finite(d)) return false;   // MaxValue against a near clip

        // Absolute, because a face can be ordered either way along the axis: a
        // corner dragged through the other is still a valid extent to apply.
        double w = Math.Abs(Dot(d, right));
        double h = Math.Abs(Dot(d, u));
        // A zero extent on either axis fails, because a pair lying along one axis frames nothing.
        if (!IsFinite(w) || !IsFinite(h) || w <= 0 || h <= 0) return false;

        width = w;
        height = h;
        return true;
    }

    /// <summary>
    /// The vertical field of view in degrees that projects the span between two
    /// corners to fill the view's up axis at their depth from the eye.
    /// </summary>
    /// <remarks>
    /// The depth is the mean distance of the two corners along the view direction,
    /// and the span is measured along the up axis.
    /// </remarks>
    public static bool TryPerspectiveVerticalFov(
        double[] eye, double[] corner0, double[] corner1,
        double[] forward, double[] up,
        out double degrees)
    {
        degrees = 0;
        if (!Is3(eye) || !Is3(corner0) || !Is3(corner1)) return false;

        // Only unit vectors are used for the projections, so forward and up can arrive at any
        // length.
        double[] f = Normalise(forward);
        double[] u = Normalise(up);
        if (f == null || u == null) return false;

        // A view whose up axis runs along its direction has no right axis to frame.
        if (Right(forward, up) == null) return false;

        double[] c0 = new[] { corner0[0] - eye[0], corner0[1] - eye[1], corner0[2] - eye[2] };
        double[] c1 = new[] { corner1[0] - eye[0], corner1[1] - eye[1], corner1[2] - eye[2] };

        // The pair's mean distance along the view direction, and their span along
        // the up axis.
        double along = (Dot(c0, f) + Dot(c1, f)) / 2;
        double across = Math.Abs(Dot(new[]
        {
            corner1[0] - corner0[0],
            corner1[1] - corner0[1],
            corner1[2] - corner0[2],
        }, u));
        // along <= 0 means the pair's mean sits at or behind the eye, where no forward field of
        // view can frame it.
        if (!IsFinite(along) || !IsFinite(across) || along <= 0 || across <= 0) return false;

        // fov = 2·atan((span/2)/depth), converted to degrees. For example, a span of 2 at a depth
        // of 1 gives 2·atan(1) = 90°.
        double v = 2 * Math.Atan(across / 2 / along) * 180 / Math.PI;
        if (!IsFinite(v) || v <= 0) return false;

        degrees = v;
        return true;
    }

    /// <summary>
    /// Corners for a rectangle of the given half-extents on the plane through
    /// <paramref name="centre"/> with the given in-plane axes: two opposite corners,
    /// ordered min/max on every axis when one diagonal allows it.
    /// </summary>
    public static void RectangleCorners(
        double[] centre, double[] forward, double[] up,
        double halfWidth, double halfHeight,
        out double[] min, out double[] max)
    {
        min = null;
        max = null;
        if (!Is3(centre)) return;

        double[] right = Right(forward, up);
        double[] u = Normalise(up);
        if (right == null || u == null) return;
        if (!IsFinite(halfWidth) || !IsFinite(halfHeight)) return;

        // a and b are the two half-diagonals, right·hw + up·hh and right·hw − up·hh.
        double[] a = Combine(right, halfWidth, u, halfHeight);
        double[] b = Combine(right, halfWidth, u, -halfHeight);
        if (!Is3Finite(a) || !Is3Finite(b)) return;

        // Prefer the diagonal whose components all share one sign, so min and max
        // come out ordered on every axis; a negative one is applied flipped.
        double[] diag = a;
        bool flipped = false;
        if (AllAtLeastZero(a)) { diag = a; flipped = false; }
        else if (AllAtMostZero(a)) { diag = a; flipped = true; }
        else if (AllAtLeastZero(b)) { diag = b; flipped = false; }
        else if (AllAtMostZero(b)) { diag = b; flipped = true; }

        // m = −1 gives min = centre − diag and max = centre + diag. A diagonal that is all
        // non-positive is flipped so that min still comes out lower.
        double m = flipped ? 1 : -1;
        min = new[] { centre[0] + m * diag[0], centre[1] + m * diag[1], centre[2] + m * diag[2] };
        max = new[] { centre[0] - m * diag[0], centre[1] - m * diag[1], centre[2] - m * diag[2] };
    }

    private static double[] Combine(double[] right, double scaleRight, double[] up, double scaleUp) =>
        new[]
        {
            right[0] * scaleRight + up[0] * scaleUp,
            right[1] * scaleRight + up[1] * scaleUp,
            right[2] * scaleRight + up[2] * scaleUp,
        };

    private static double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];

    /// <summary>A unit vector pointing the same way, or null for zero or non-finite.</summary>
    private static double[] Normalise(double[] v)
    {
        if (!Is3(v)) return null;
        double l = Math.Sqrt(v[0] * v[0] + v[1] * v[1] + v[2] * v[2]);
        // Lengths at or below 1e-12 count as zero, so near-parallel inputs are refused rather than
        // normalised into noise.
        if (!IsFinite(l) || l <= 1e-12) return null;
        return new[] { v[0] / l, v[1] / l, v[2] / l };
    }

    private static bool AllAtLeastZero(double[] v) => v[0] >= 0 && v[1] >= 0 && v[2] >= 0;
    private static bool AllAtMostZero(double[] v) => v[0] <= 0 && v[1] <= 0 && v[2] <= 0;
    private static bool Is3(double[] v) => v != null && v.Length == 3 && Is3Finite(v);
    private static bool Is3Finite(double[] v) =>
        v != null && v.Length == 3 && IsFinite(v[0]) && IsFinite(v[1]) && IsFinite(v[2]);
    private static bool IsFinite(double value) =>
        !double.IsNaN(value) && !double.IsInfinity(value);

}

/// <summary>
/// What the recorded crop suggests for the live view. Nothing here touches the
/// Revit API, which is what lets <see cref="ViewStateReplayRules"/> keep the
/// decisions in one testable place.
/// </summary>
public sealed class CropReplay
{
    /// <summary>The record that replays, verbatim rather than re-derived.</summary>
    public CropBoxState State { get; init; }

    /// <summary>
    /// Whether the recorded extent is to be applied: only when the recorded crop is
    /// active, complete, and captured in the target's projection (see
    /// <see cref="ViewStateReplayRules.CropFor"/>).
    /// </summary>
    public bool SetExtent { get; init; }

    /// <summary>
    /// The crop activation to apply, or null on a perspective target, where it is
    /// left as it is.
    /// </summary>
    public bool? Active { get; init; }

    public bool Visible { get; init; }
}

/// <summary>
/// The replay decisions that involve two frames at once (the API's own section box
/// and the portable <see cref="ViewpointExtras"/> record). Split out so that joining
/// them is exercised where the answer is arithmetic: otherwise the rule that stops a
/// crop box being set on a perspective view would live only in the one method that
/// must touch Revit, and nothing would test it.
/// </summary>
public static class ViewStateReplayRules
{
    /// <summary>
    /// The section box a viewpoint should leave behind. A record that did not carry
    /// a box resolves to <see cref="SectionBoxReplay.TurnOff"/>, and one whose corners
    /// are not finite to <see cref="SectionBoxReplay.Unusable"/>.
    /// </summary>
    public static SectionBoxReplay SectionBoxFor(ViewpointExtras extras)
    {
        var box = extras?.SectionBox;
        if (box == null) return SectionBoxReplay.TurnOff;
        // A box with non-finite corners is reported as unusable instead of being turned off, so
        // the caller can tell a bad record apart from an absent one.
        if (!IsFinite3(box.Min) || !IsFinite3(box.Max)) return SectionBoxReplay.Unusable;
        return SectionBoxReplay.Apply;
    }

    /// <summary>
    /// The crop a viewpoint should leave behind, or null when there is no recorded
    /// crop or the camera was not applied.
    /// </summary>
    public static CropReplay CropFor(
        ViewpointExtras extras,
        bool cameraApplied,
        bool captureWasPerspective,
        bool targetIsPerspective)
    {
        var crop = extras?.CropBox;
        // Without the recorded camera, a recorded crop has nothing to line up against, so no crop
        // is replayed.
        if (crop == null || !cameraApplied) return null;

        bool sameProjection = captureWasPerspective == targetIsPerspective;

        return new CropReplay
        {
            State = crop,

            // An extent is only carried across the same projection.
            SetExtent = crop.Active && sameProjection && IsComplete(crop),

            Active = targetIsPerspective ? null : crop.Active,
            Visible = crop.Visible,
        };
    }

    /// <summary>
    /// Whether a recorded crop box is complete enough to derive a zoom rectangle from.
    /// </summary>
    public static bool IsComplete(CropBoxState crop) =>
        crop != null
        && crop.Transform != null
        && IsFinite3(crop.Min) && IsFinite3(crop.Max)
        && IsFinite3(crop.Transform.Origin)
        && IsFinite3(crop.Transform.BasisX)
        && IsFinite3(crop.Transform.BasisY)
        && IsFinite3(crop.Transform.BasisZ);

    /// <summary>
    /// Maps the recorded corners into the live crop box's own frame and returns the
    /// extremes as a corner pair.
    /// </summary>
    /// <remarks>
    /// Each of the eight recorded corners is placed in the model through the recorded
    /// transform, converted to feet, and projected onto the live crop's basis relative
    /// to its origin.
    /// </remarks>
    /// <returns>
    /// False on an incomplete record, a non-finite live frame, or extremes that do
    /// not give a rectangle with positive width and height.
    /// </returns>
    public static bool TryMapIntoFrame(
        CropBoxState recorded,
        double[] currentOriginFeet,
        double[] currentBasisX,
        double[] currentBasisY,
        double[] currentBasisZ,
        out double[] minFeet,
        out double[] maxFeet)
    {
        minFeet = null;
        maxFeet = null;

        if (!IsComplete(recorded)) return false;
        if (!IsFinite3(currentOriginFeet) || !IsFinite3(currentBasisX)
            || !IsFinite3(currentBasisY) || !IsFinite3(currentBasisZ)) return false;

        // Recorded lengths are stored in metres and the live frame is in feet. The basis vectors
        // are directions, so they are not converted.
        double[] m0 = UnitConversion.MetresToFeet(recorded.Min);
        double[] m1 = UnitConversion.MetresToFeet(recorded.Max);
        double[] origin = UnitConversion.MetresToFeet(recorded.Transform.Origin);
        double[] q1 = recorded.Transform.BasisX;
        double[] q2 = recorded.Transform.BasisY;
        double[] q3 = recorded.Transform.BasisZ;

        var min = new[] { double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity };
        var max = new[] { double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity };

        // Bits 0, 1 and 2 of i choose min or max on x, y and z, so i = 0…7 covers all eight box
        // corners exactly once.
        for (int i = 0; i < 8; i++)
        {
            double sx = (i & 1) == 0 ? m0[0] : m1[0];
            double sy = (i & 2) == 0 ? m0[1] : m1[1];
            double sz = (i & 4) == 0 ? m0[2] : m1[2];

            var corner = new double[3];
            for (int axis = 0; axis < 3; axis++)
                corner[axis] = origin[axis] + sx * q1[axis] + sy * q2[axis] + sz * q3[axis];

            var local = new[]
            {
                corner[0] - currentOriginFeet[0],
                corner[1] - currentOriginFeet[1],
                corner[2] - currentOriginFeet[2],
            };

            var projected = new[]
            {
                Dot(local, currentBasisX),
                Dot(local, currentBasisY),
                Dot(local, currentBasisZ),
            };

            for (int axis = 0; axis < 3; axis++)
            {
                if (projected[axis] < min[axis]) min[axis] = projected[axis];
                if (projected[axis] > max[axis]) max[axis] = projected[axis];
            }
        }

        if (!IsFinite3(min) || !IsFinite3(max)) return false;
        // Width and height have to be positive, but depth may be zero, so a flat crop still maps.
        if (!(max[0] > min[0] && max[1] > min[1] && max[2] >= min[2])) return false;

        minFeet = min;
        maxFeet = max;
        return true;
    }

    private static double Dot(double[] a, double[] b) =>
        a[0] * b[0] + a[1] * b[1] + a[2] * b[2];

    private static bool IsFinite3(double[] v)
    {
        if (v == null || v.Length != 3) return false;
        for (int i = 0; i < 3; i++)
            if (double.IsNaN(v[i]) || double.IsInfinity(v[i])) return false;
        return true;
    }
}
