/*
 * Builds the transform from Revit internal coordinates, in feet, to an exchange frame in metres,
 * for the internal, shared or project-base frame. The Internal kind returns identity without
 * touching the document. Other kinds read the document, and any exception raised while reading,
 * including the ViewpointDataException thrown by the helpers for missing data, is caught in For,
 * logged, and replaced by identity with the unreadable flag set. Shared starts from the active
 * location's total transform and inverts it if the base point and probe pairs show it runs the
 * other way. Project base is a pure translation.
 */
using Autodesk.Revit.DB;
using Production.Services.Data.Viewpoints;

namespace Production.Services.Revit
{
    /// <summary>
    /// Reads the internal→exchange frame of the open model for a given frame kind.
    /// </summary>
    internal static class ExchangeFrameReader
    {
        public static ExchangeFrame For(Document doc, ExchangeFrameKind kind)
        {
            // Discards the flag, so a caller of this overload cannot tell a fallback identity from
            // a real one.
            return For(doc, kind, out _);
        }

        /// <summary>Falls back to identity and reports unreadable when the frame cannot
        /// be read.</summary>
        public static ExchangeFrame For(Document doc, ExchangeFrameKind kind, out bool unreadable)
        {
            // Assigned before the early return, since an out parameter must be set on every path.
            unreadable = false;
            if (kind == ExchangeFrameKind.Internal)
            {
                return ExchangeFrame.Identity;
            }

            try
            {
                // A null or invalid document is turned into an exception so that it takes the same
                // logging and fallback path as every other read failure.
                if (doc is null || !doc.IsValidObject)
                {
                    throw new ViewpointDataException("No document.");
                }

                // Every kind other than Internal and Shared is read as project base.
                return kind == ExchangeFrameKind.Shared ? Shared(doc) : ProjectBase(doc);
            }
            catch (Exception failure)
            {
                Serilog.Log.Warning(
                    failure,
                    "Exchange frame {Frame} unreadable; using the internal origin",
                    ExchangeFrameKinds.ToWire(kind));
                unreadable = true;
                return ExchangeFrame.Identity;
            }
        }

        private static ExchangeFrame Shared(Document doc)
        {
            var location = doc.ActiveProjectLocation;
            var total = location?.GetTotalTransform();
            var basePoint = BasePoint.GetProjectBasePoint(doc);
            if (total is null || basePoint is null)
            {
                throw new ViewpointDataException("No project location or base point.");
            }

            // Samples a second point, 1000 feet along internal X, so the direction check gets two
            // internal/shared point pairs rather than only the base point.
            var probe = location.GetProjectPosition(OffOriginProbeFeet);
            if (probe is null)
            {
                throw new ViewpointDataException("No project position at the probe point.");
            }

            // Check the total transform's direction against the base point and a probe
            // point; invert it when it maps shared to internal.
            var internalToShared = SharedFrameCheck.InternalToSharedIsDirect(
                Metres(total.Origin),
                Vector(total.BasisX),
                Vector(total.BasisY),
                Vector(total.BasisZ),
                [
                    Metres(basePoint.Position),
                    Metres(OffOriginProbeFeet),
                ],
                [
                    Metres(basePoint.SharedPosition),
                    UnitConversion.FeetToMetres(probe.EastWest, probe.NorthSouth, probe.Elevation),
                ],
                0.001);
            // Built from the raw total transform before its direction is known. The points passed
            // to the check are converted to metres, while the basis vectors are unitless
            // directions and are passed unscaled.
            var frame = ExchangeFrame.FromInternalToExchange(
                Metres(total.Origin),
                Vector(total.BasisX),
                Vector(total.BasisY),
                Vector(total.BasisZ));
            if (internalToShared)
            {
                return frame;
            }

            Serilog.Log.Warning("The shared-coordinates transform maps shared to internal on this model; it was inverted");
            return frame.Inverse();
        }

        private static ExchangeFrame ProjectBase(Document doc)
        {
            var basePoint = BasePoint.GetProjectBasePoint(doc);
            if (basePoint is null)
            {
                throw new ViewpointDataException("No project base point.");
            }

            // With identity axes and the negated base point as origin, a base point at (10, 20, 0)
            // m gives an origin of (−10, −20, 0), so the base point itself lands at the exchange
            // origin.
            var offset = Metres(basePoint.Position);

            return ExchangeFrame.FromInternalToExchange(
                [-offset[0], -offset[1], -offset[2]],
                [1, 0, 0],
                [0, 1, 0],
                [0, 0, 1]);
        }

        /// <summary>
        /// Revit XYZ values are in feet. A null point throws, and For turns that into the identity
        /// fallback.
        /// </summary>
        private static double[] Metres(XYZ feet)
        {
            if (feet is null)
            {
                throw new ViewpointDataException("Missing point.");
            }

            return UnitConversion.FeetToMetres(feet.X, feet.Y, feet.Z);
        }

        /// <summary>
        /// Basis vectors are directions, so they are copied without the feet-to-metres conversion.
        /// </summary>
        private static double[] Vector(XYZ v)
        {
            if (v is null)
            {
                throw new ViewpointDataException("Missing basis vector.");
            }

            return [v.X, v.Y, v.Z];
        }

        /// <summary>
        /// One shared instance, 1000 feet along internal X, used only as the off-origin sample in
        /// Shared.
        /// </summary>
        private static readonly XYZ OffOriginProbeFeet = new(1000, 0, 0);
    }
}
