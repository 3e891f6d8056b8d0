using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace SynthesisCockpit.Services;

/// <summary>
/// Names the host element around a point: the wall, floor or beam whose bounding box holds it,
/// looked up among the category the declared host type names ("Voile…"/"Mur…" walls,
/// "Dalle…"/"Plancher…" floors, "Poutre…" framing; all three otherwise).
/// </summary>
public sealed class HostNameResolver
{
    private const double ToleranceFeet = 0.05;
    private readonly Dictionary<BuiltInCategory, List<(string Name, BoundingBoxXYZ Box)>> _hosts = new();

    /// <summary>Resolutions whose declared category held no candidate at all.</summary>
    public int CategoryFilteredToZeroCount { get; private set; }

    private HostNameResolver() { }

    private static readonly BuiltInCategory[] Categories =
        { BuiltInCategory.OST_Walls, BuiltInCategory.OST_Floors, BuiltInCategory.OST_StructuralFraming };

    public static HostNameResolver? Build(Document doc)
    {
        var r = new HostNameResolver();
        foreach (var cat in Categories)
        {
            r._hosts[cat] = new FilteredElementCollector(doc).OfCategory(cat).WhereElementIsNotElementType()
                .Select(e => (e.Name, Box: e.get_BoundingBox(null)))
                .Where(t => t.Box != null)
                .ToList();
        }
        return r._hosts.Values.All(l => l.Count == 0) ? null : r;
    }

    public string? Resolve(double[]? xyz, string? hostType)
    {
        if (xyz == null || xyz.Length < 3) return null;
        var cats = CategoriesFor(hostType);
        var candidates = cats.SelectMany(c => _hosts[c]).ToList();
        if (candidates.Count == 0) { CategoryFilteredToZeroCount++; return null; }
        foreach (var (name, box) in candidates)
        {
            if (xyz[0] >= box.Min.X - ToleranceFeet && xyz[0] <= box.Max.X + ToleranceFeet
                && xyz[1] >= box.Min.Y - ToleranceFeet && xyz[1] <= box.Max.Y + ToleranceFeet
                && xyz[2] >= box.Min.Z - ToleranceFeet && xyz[2] <= box.Max.Z + ToleranceFeet)
                return name;
        }
        return null;
    }

    private static BuiltInCategory[] CategoriesFor(string? hostType)
    {
        var t = (hostType ?? string.Empty).Trim();
        if (t.StartsWith("Voile", StringComparison.OrdinalIgnoreCase) || t.StartsWith("Mur", StringComparison.OrdinalIgnoreCase))
            return new[] { BuiltInCategory.OST_Walls };
        if (t.StartsWith("Dalle", StringComparison.OrdinalIgnoreCase) || t.StartsWith("Plancher", StringComparison.OrdinalIgnoreCase))
            return new[] { BuiltInCategory.OST_Floors };
        if (t.StartsWith("Poutre", StringComparison.OrdinalIgnoreCase))
            return new[] { BuiltInCategory.OST_StructuralFraming };
        return Categories;
    }
}
