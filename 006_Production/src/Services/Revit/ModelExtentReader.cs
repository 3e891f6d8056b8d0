/*
 * Computes a fallback extent for the document's model from element bounding boxes. It walks
 * non-type elements in model categories, transforms all eight corners of each usable box and keeps
 * running per-axis minimums and maximums. The result is converted from Revit's internal feet to
 * metres. It yields null when no box was usable, an axis is flat, or the Revit API throws.
 */
using System;
using Autodesk.Revit.DB;
using Production.Services.Data.Viewpoints;
using Serilog;

namespace Production.Services.Revit;

/// <summary>
/// The combined extent of the document's model elements, in metres — a fallback extent when no
/// other is available. Null when nothing usable is found.
/// </summary>
/// <remarks>Revit thread only.</remarks>
internal static class ModelExtentReader
{
    /// <summary>
    /// Only elements with a usable box count toward this cap, so at most 20000 boxes contribute
    /// before the walk stops.
    /// </summary>
    private const int ElementCap = 20000;

    public static SectionBoxExtent? Read(Document doc)
    {
        if (doc is null) return null;

        try
        {
            // Seeding with the infinities lets the first corner replace them. If no box is counted
            // they stay infinite and the span check rejects them.
            var min = new[] { double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity };
            var max = new[] { double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity };
            var counted = 0;

            foreach (var element in new FilteredElementCollector(doc).WhereElementIsNotElementType())
            {
                var category = element.Category;
                // Annotation and other non-model categories are skipped, as are elements with no
                // category.
                if (category is null || category.CategoryType != CategoryType.Model)
                    continue;

                var box = element.get_BoundingBox(null);
                if (box is null || !IsFinite(box.Min) || !IsFinite(box.Max))
                    continue;

                // The pre-increment stops the walk on the 20001st usable box, before its corners
                // are read.
                if (++counted > ElementCap)
                {
                    Log.Information("Fallback model extent bounded to the first {Cap} model elements", ElementCap);
                    break;
                }

                // Every corner goes through the box transform, so a rotated box is fully covered.
                var transform = box.Transform ?? Transform.Identity;
                // Bits 0, 1 and 2 of the corner index choose Max over Min for X, Y and Z. For
                // example, 5 (binary 101) gives (Max.X, Min.Y, Max.Z).
                for (var corner = 0; corner < 8; corner++)
                {
                    var point = transform.OfPoint(new XYZ(
                        (corner & 1) == 0 ? box.Min.X : box.Max.X,
                        (corner & 2) == 0 ? box.Min.Y : box.Max.Y,
                        (corner & 4) == 0 ? box.Min.Z : box.Max.Z));
                    min[0] = Math.Min(min[0], point.X);
                    min[1] = Math.Min(min[1], point.Y);
                    min[2] = Math.Min(min[2], point.Z);
                    max[0] = Math.Max(max[0], point.X);
                    max[1] = Math.Max(max[1], point.Y);
                    max[2] = Math.Max(max[2], point.Z);
                }
            }

            // Each axis must be finite and longer than 1e-6 internal units, so a single flat
            // element yields null.
            if (!IsUsableSpan(min, max)) return null;

            return new SectionBoxExtent
            {
                Min = UnitConversion.FeetToMetres(min[0], min[1], min[2]),
                Max = UnitConversion.FeetToMetres(max[0], max[1], max[2]),
            };
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException ex)
        {
            // Only Revit API exceptions are caught here; any other exception reaches the caller.
            Log.Debug(ex, "Model extent unreadable");
            return null;
        }
    }

    private static bool IsUsableSpan(double[] lo, double[] hi)
    {
        for (var axis = 0; axis < 3; axis++)
        {
            // The negated comparison also rejects a NaN difference.
            if (!Finite(lo[axis]) || !Finite(hi[axis]) || !(hi[axis] - lo[axis] > 1e-6))
                return false;
        }

        return true;
    }

    private static bool Finite(double v) => !double.IsNaN(v) && !double.IsInfinity(v);

    private static bool IsFinite(XYZ? p) => p is not null && Finite(p.X) && Finite(p.Y) && Finite(p.Z);
}
