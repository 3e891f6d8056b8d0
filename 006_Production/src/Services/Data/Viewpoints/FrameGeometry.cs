/*
 * Converts a camera and its viewpoint extras between the exchange frame and the internal frame.
 * Each entry point builds a Mapping with one function for points, which adds the origin offset,
 * and one for vectors, which only rotates. ToExchange uses the frame as given and labels the
 * extras with version 2 and the wire value of the kind. ToInternal uses frame.Inverse() and keeps
 * the extras' own version and frame. Camera positions and directions, section and crop box
 * transforms and clipping planes all go through the same Mapping, while box bounds are cloned
 * unchanged.
 */
using System;
using Production.Models;

namespace Production.Services.Data.Viewpoints;

/// <summary>
/// Conversion d'une caméra et de ses extras entre le repère d'échange et
/// le repère interne.
/// </summary>
public static class FrameGeometry
{
    /// <summary>
    /// Convertit la caméra et les extras du repère interne vers le repère
    /// d'échange ; les extras convertis portent la version 2 et le repère
    /// <paramref name="kind"/>.
    /// </summary>
    public static (BcfCamera? Camera, ViewpointExtras? Extras) ToExchange(
        BcfCamera? camera, ViewpointExtras? extras, ExchangeFrame frame,
        ExchangeFrameKind kind)
    {
        if (frame == null) throw new ArgumentNullException(nameof(frame));
        // ToWire runs before any conversion, so an out-of-range kind throws
        // ArgumentOutOfRangeException before anything is built.
        string wire = ExchangeFrameKinds.ToWire(kind);
        var map = new Mapping(
            x => frame.ToExchangePoint(x),
            x => frame.ToExchangeVector(x));
        // Null extras stay null; the camera is converted either way.
        var converted = extras == null ? null : ConvertExtras(extras, map, version: 2, frame: wire);
        return (ConvertCamera(camera, map), converted);
    }

    /// <summary>
    /// Reformule la caméra et les extras dans le repère interne (import).
    /// </summary>
    public static (BcfCamera? Camera, ViewpointExtras? Extras) ToInternal(
        BcfCamera? camera, ViewpointExtras? extras, ExchangeFrame frame)
    {
        if (frame == null) throw new ArgumentNullException(nameof(frame));
        // Conversion par la transformation inverse ; version et repère des
        // extras sont conservés.
        var inverse = frame.Inverse();
        // Inverse swaps the direction, so its ToExchange methods map exchange to internal: a point
        // P_d becomes Mᵀ · (P_d − T_origin), and a vector v becomes Mᵀ · v.
        var map = new Mapping(
            x => inverse.ToExchangePoint(x),
            x => inverse.ToExchangeVector(x));
        // Version and Frame are kept as stored, so an import does not relabel the extras.
        var converted = extras == null
            ? null
            : ConvertExtras(extras, map, version: extras.Version, frame: extras.Frame);
        return (ConvertCamera(camera, map), converted);
    }

    private static BcfCamera? ConvertCamera(BcfCamera? camera, Mapping map)
    {
        if (camera == null) return null;
        // Position is mapped as a point and gets the origin shift, while Direction and Up are
        // mapped as vectors and only rotate. FieldOfView and ViewToWorldScale stay as they are
        // because the mapping is rigid.
        return new BcfCamera
        {
            Type = camera.Type,
            Position = OrNull(camera.Position, map.Point),
            Direction = OrNull(camera.Direction, map.Vector),
            Up = OrNull(camera.Up, map.Vector),
            FieldOfView = camera.FieldOfView,
            ViewToWorldScale = camera.ViewToWorldScale,
        };
    }

    private static ViewpointExtras ConvertExtras(
        ViewpointExtras extras, Mapping map, int version, string frame)
    {
        // Min and Max are expressed in the box's own transform, so they are cloned unchanged.
        // Moving the transform alone places the box in the new frame.
        return new ViewpointExtras
        {
            Version = version,
            Frame = frame,
            Imported = extras.Imported,
            Origin = extras.Origin,
            SectionBox = extras.SectionBox == null
                ? null
                : new SectionBoxExtent
                {
                    Min = Copy(extras.SectionBox.Min),
                    Max = Copy(extras.SectionBox.Max),
                    Transform = ConvertTransform(extras.SectionBox.Transform, map),
                },
            CropBox = extras.CropBox == null
                ? null
                : new CropBoxState
                {
                    Active = extras.CropBox.Active,
                    Visible = extras.CropBox.Visible,
                    Min = Copy(extras.CropBox.Min),
                    Max = Copy(extras.CropBox.Max),
                    Transform = ConvertTransform(extras.CropBox.Transform, map),
                },
            ClippingPlanes = ConvertPlanes(extras.ClippingPlanes, map),
            DrawingView = extras.DrawingView,
            ViewZoom = extras.ViewZoom,
        };
    }

    /// <summary>
    /// The output transform is never null. A missing transform is read as identity, so ToExchange
    /// yields Origin equal to the frame origin and BasisX equal to the frame's internal X axis in
    /// exchange coordinates.
    /// </summary>
    private static SectionBoxTransform ConvertTransform(
        SectionBoxTransform? transform, Mapping map)
    {
        // Absent : on convertit le repère identité.
        if (transform == null)
            return new SectionBoxTransform
            {
                Origin = map.Point(new double[] { 0, 0, 0 }),
                BasisX = map.Vector(new double[] { 1, 0, 0 }),
                BasisY = map.Vector(new double[] { 0, 1, 0 }),
                BasisZ = map.Vector(new double[] { 0, 0, 1 }),
            };
        // Null components stay null and are not replaced by identity values.
        return new SectionBoxTransform
        {
            Origin = OrNull(transform.Origin, map.Point),
            BasisX = OrNull(transform.BasisX, map.Vector),
            BasisY = OrNull(transform.BasisY, map.Vector),
            BasisZ = OrNull(transform.BasisZ, map.Vector),
        };
    }

    private static ClippingPlane[]? ConvertPlanes(
        ClippingPlane[]? planes, Mapping map)
    {
        if (planes == null) return null;
        var converted = new ClippingPlane[planes.Length];
        for (int i = 0; i < planes.Length; i++)
        {
            // Null entries stay null at the same index, so the output keeps the input's length and
            // order.
            converted[i] = planes[i] == null
                ? null!
                : new ClippingPlane
                {
                    Location = OrNull(planes[i].Location, map.Point),
                    Direction = OrNull(planes[i].Direction, map.Vector),
                };
        }
        return converted;
    }

    private static double[]? OrNull(double[]? v, Func<double[], double[]> f) =>
        v == null ? null : f(v);

    /// <summary>
    /// Copie défensive d'un tableau de bornes.
    /// </summary>
    private static double[]? Copy(double[]? v) => v == null ? null : (double[])v.Clone();

    /// <summary>
    /// Mappages de point et de vecteur d'un repère à l'autre.
    /// </summary>
    private sealed class Mapping
    {
        /// <summary>
        /// Mappage du point.
        /// </summary>
        public Func<double[], double[]> Point { get; }
        /// <summary>
        /// Mappage de vecteur.
        /// </summary>
        public Func<double[], double[]> Vector { get; }

        public Mapping(Func<double[], double[]> point, Func<double[], double[]> vector)
        {
            Point = point;
            Vector = vector;
        }
    }
}
