namespace Production.Services.Data.Viewpoints;

/// <summary>
/// Forme neutre des plans de découpe d'un point de vue BCF.
/// </summary>
public sealed class ClippingPlane
{
    /// <summary>
    /// Point du plan, en mètres.
    /// </summary>
    public double[]? Location { get; set; }

    /// <summary>
    /// Direction (normale) du plan, conservée telle quelle.
    /// </summary>
    public double[]? Direction { get; set; }
}

/// <summary>
/// Projection d'une boîte de section en six plans de découpe équivalents.
/// </summary>
/// <remarks>
/// Les six plans correspondent aux faces min et max sur les axes X, Y et Z
/// de <see cref="SectionBoxExtent"/>, exprimés dans le monde par son repère.
/// Une boîte ou un repère incomplet donne <see langword="null"/>.
/// </remarks>
public static class ClippingPlanes
{
    public static ClippingPlane[]? FromSectionBox(SectionBoxExtent? box)
    {
        if (box == null)
            return null;

        var min = box.Min;
        var max = box.Max;
        var tr = box.Transform;

        if (min == null || max == null || min.Length != 3 || max.Length != 3)
            return null;
        if (tr == null || tr.Origin == null || tr.BasisX == null ||
            tr.BasisY == null || tr.BasisZ == null)
            return null;
        if (tr.Origin.Length != 3 || tr.BasisX.Length != 3 ||
            tr.BasisY.Length != 3 || tr.BasisZ.Length != 3)
            return null;

        // Each face plane passes through the centre of the other two ranges. For example,
        // min=(0,0,0) and max=(2,4,6) put the X-min plane at (0,2,3) in box coordinates.
        double cx = (min[0] + max[0]) * 0.5;
        double cy = (min[1] + max[1]) * 0.5;
        double cz = (min[2] + max[2]) * 0.5;

        return new[]
        {
            // X min : on garde tout ce qui lui est derrière, c.-à-d. les X supérieurs au min
            Plane(box,  min[0], cy, cz, -1,  0,  0),
            // X max
            Plane(box,  max[0], cy, cz,  1,  0,  0),
            // Y min
            Plane(box,  cx, min[1], cz,  0, -1,  0),
            // Y max
            Plane(box,  cx, max[1], cz,  0,  1,  0),
            // Z min
            Plane(box,  cx, cy, min[2],  0,  0, -1),
            // Z max
            Plane(box,  cx, cy, max[2],  0,  0,  1),
        };
    }

    private static ClippingPlane Plane(SectionBoxExtent box,
                                       double x, double y, double z,
                                       double nx, double ny, double nz)
    {
        var t = box.Transform!;
        return new ClippingPlane
        {
            Location  = Combine(t.Origin, t.BasisX, t.BasisY, t.BasisZ, x, y, z),
            Direction = Combine(null, t.BasisX, t.BasisY, t.BasisZ, nx, ny, nz),
        };
    }

    private static double[] Combine(double[]? origin,
                                    double[] bx, double[] by, double[] bz,
                                    double x, double y, double z)
    {
        var p = new double[3];
        for (int i = 0; i < 3; i++)
        {
            // Origine explicite : décalage de repère ; vecteurs = directions pures.
            double v = bx[i] * x + by[i] * y + bz[i] * z;
            if (origin != null) v += origin[i];
            p[i] = v;
        }
        return p;
    }
}
