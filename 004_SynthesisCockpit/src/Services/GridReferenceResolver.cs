using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace SynthesisCockpit.Services;

/// <summary>
/// Grid reference of a point ("B-3"): the nearest grid line of each direction, read in plan.
/// Lines are split by direction into two families (the first line's direction and the rest);
/// a point with only one family near it gets that one name.
/// </summary>
public sealed class GridReferenceResolver
{
    private readonly List<(string Name, XYZ P0, XYZ P1)> _familyA = new();
    private readonly List<(string Name, XYZ P0, XYZ P1)> _familyB = new();

    private GridReferenceResolver() { }

    /// <summary>Null when the document has no straight grid.</summary>
    public static GridReferenceResolver? Build(Document doc)
    {
        var r = new GridReferenceResolver();
        XYZ? dirA = null;
        foreach (var g in new FilteredElementCollector(doc).OfClass(typeof(Grid)).Cast<Grid>())
        {
            var c = g.Curve;
            if (c == null) continue;
            XYZ p0 = c.GetEndPoint(0), p1 = c.GetEndPoint(1);
            double dx = p1.X - p0.X, dy = p1.Y - p0.Y, len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1e-9) continue;
            var dir = new XYZ(dx / len, dy / len, 0);
            dirA ??= dir;
            bool parallel = Math.Abs(dir.X * dirA.Y - dir.Y * dirA.X) < 0.1;
            (parallel ? r._familyA : r._familyB).Add((g.Name, p0, p1));
        }
        return r._familyA.Count + r._familyB.Count == 0 ? null : r;
    }

    public string? Resolve(double[]? xyz)
    {
        if (xyz == null || xyz.Length < 2) return null;
        var a = Nearest(_familyA, xyz[0], xyz[1]);
        var b = Nearest(_familyB, xyz[0], xyz[1]);
        // Letters first, as drawings name them ("B-3").
        var parts = new[] { a, b }.Where(n => !string.IsNullOrEmpty(n))
            .OrderBy(n => char.IsDigit(n![0]) ? 1 : 0).ToList();
        return parts.Count == 0 ? null : string.Join("-", parts);
    }

    private static string? Nearest(List<(string Name, XYZ P0, XYZ P1)> lines, double x, double y)
    {
        string? best = null;
        double bestD = double.MaxValue;
        foreach (var (name, p0, p1) in lines)
        {
            double dx = p1.X - p0.X, dy = p1.Y - p0.Y;
            double d = Math.Abs(dy * (x - p0.X) - dx * (y - p0.Y)) / Math.Sqrt(dx * dx + dy * dy);
            if (d < bestD) { bestD = d; best = name; }
        }
        return best;
    }
}
