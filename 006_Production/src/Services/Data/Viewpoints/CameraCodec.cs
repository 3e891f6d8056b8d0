using Production.Models;

namespace Production.Services.Data.Viewpoints;

/// <summary>
/// Revit ⇄ BCF camera, unit-convert half.
///
/// <para>The eye is a POINT and is converted between Revit feet and BCF metres. The view direction and
/// the up direction are vectors: they are copied unchanged.</para>
///
/// <para>An orthogonal camera carries <c>ViewToWorldScale</c>, the cropped view width in metres; a
/// perspective camera carries the vertical field of view instead.</para>
/// </summary>
public static class CameraCodec
{
    public const string TypePerspective = "perspective";
    public const string TypeOrthogonal = "orthogonal";

    /// <summary>
    /// FOV sanity band for a PERSPECTIVE viewpoint. A believable vertical FOV for a perspective
    /// camera is ~10–120°. Outside the band the FOV is rejected, never kept or clamped.
    /// </summary>
    private const double MinPlausibleFovDegrees = 10d;
    /// <summary>
    /// Both bounds are inclusive, so exactly 10° and exactly 120° pass.
    /// </summary>
    private const double MaxPlausibleFovDegrees = 120d;

    /// <summary>
    /// Encode a PERSPECTIVE viewpoint for SEND: <c>position</c> from the eye (metres), the view
    /// direction, the up direction and the vertical FIELD OF VIEW. A perspective camera has no width, so
    /// <c>ViewToWorldScale</c> stays null. Pass null for <paramref name="fieldOfViewDegrees"/> when the
    /// host cannot report it.
    /// </summary>
    public static Production.Models.BcfCamera Perspective(
        double[] eyeFeet, double[] forward, double[] up, double? fieldOfViewDegrees)
    {
        // The caller's FOV is stored without the plausibility screen. Callers pass it through
        // VerticalFieldOfViewDegrees or PlausibleFieldOfViewDegrees first.
        return new Production.Models.BcfCamera
        {
            Type = TypePerspective,
            Position = UnitConversion.MetresOf(eyeFeet),
            Direction = Copy(forward),
            Up = Copy(up),
            FieldOfView = fieldOfViewDegrees,
            ViewToWorldScale = null,
        };
    }

    /// <summary>
    /// Encode an ORTHOGONAL (isometric / plan) viewpoint for SEND: convert the eye and set
    /// <c>ViewToWorldScale</c> from the cropped view width in feet, converted to metres; a missing or
    /// non-positive width stays absent.
    /// </summary>
    public static Production.Models.BcfCamera Orthogonal(
        double[] eyeFeet, double[] forward, double[] up, double? viewToWorldScaleFeet)
        => new Production.Models.BcfCamera
        {
            Type = TypeOrthogonal,
            Position = UnitConversion.MetresOf(eyeFeet),
            Direction = Copy(forward),
            Up = Copy(up),
            FieldOfView = null,
            ViewToWorldScale = viewToWorldScaleFeet.HasValue ? ViewToWorldScaleMetres(viewToWorldScaleFeet.Value) : null,
        };

    /// <summary>
    /// Decode a BCF camera back to Revit feet. Returns <c>false</c> with all three arrays null when there is
    /// no camera or when the eye, the direction or the up is not a three-component vector; otherwise the eye
    /// is converted from metres to feet and the vectors are copied.
    /// </summary>
    public static bool TryDecode(Production.Models.BcfCamera? camera, out double[]? eyeFeet, out double[]? forward, out double[]? up)
    {
        // The outs are cleared first so a false result never leaves a stale or partial array.
        eyeFeet = null; forward = null; up = null;
        if (camera == null) return false;
        // FOV and ViewToWorldScale are not decoded here, and the camera type is not checked.
        if (!Is3(camera.Position) || !Is3(camera.Direction) || !Is3(camera.Up)) return false;
        eyeFeet = UnitConversion.MetresToFeet(camera.Position);
        forward = Copy(camera.Direction);
        up = Copy(camera.Up);
        return true;
    }

    /// <summary>The vertical FOV in DEGREES, derived from the cropped image height and the eye→near-plane
    /// distance. Returns null when an input is unusable or the result is implausible.</summary>
    public static double? VerticalFieldOfViewDegrees(double cropHeightFeet, double eyeToNearPlaneFeet)
    {
        if (cropHeightFeet <= 0 || eyeToNearPlaneFeet <= 0) return null;
        // Example: a crop height of 2 ft at 1 ft distance gives 2·atan(1) = 90°.
        var degrees = 2.0 * Math.Atan(cropHeightFeet / 2.0 / eyeToNearPlaneFeet) * 180.0 / Math.PI;
        return PlausibleFieldOfViewDegrees(degrees);
    }

    /// <summary>The shared vertical-FOV sanity screen: returns the value unchanged when finite and inside
    /// [<see cref="MinPlausibleFovDegrees"/>, <see cref="MaxPlausibleFovDegrees"/>], else null.</summary>
    public static double? PlausibleFieldOfViewDegrees(double degrees)
    {
        if (double.IsNaN(degrees) || double.IsInfinity(degrees)) return null;
        if (degrees < MinPlausibleFovDegrees || degrees > MaxPlausibleFovDegrees) return null;
        return degrees;
    }

    /// <summary>Orthogonal width in feet → the metres a BCF <c>ViewToWorldScale</c> stores; a
    /// non-positive width is absent.</summary>
    public static double? ViewToWorldScaleMetres(double cropWidthFeet) => cropWidthFeet > 0 ? UnitConversion.FeetToMetres(cropWidthFeet) : (double?)null;

    private static bool Is3(double[]? v) => v is not null && v.Length == 3;

    /// <summary>
    /// A copy keeps the camera from sharing the caller's array, so a later edit to either side does
    /// not affect the other.
    /// </summary>
    private static double[]? Copy(double[]? v)
    {
        if (v is null) return null;
        var o = new double[v.Length]; Array.Copy(v, o, v.Length); return o;
    }
}
