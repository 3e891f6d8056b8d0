using System;
using System.Collections.Generic;

namespace Production.Services.Data.Viewpoints;

/// <summary>
/// Normalise un ensemble de plans de découpe en une boîte de section axiale :
/// le chemin symétrique de <c>ClippingPlanes.FromSectionBox</c>.
///
/// Les plans sont regroupés par paires opposées (normales confondues de sens
/// contraire). Un ensemble dont un plan n'est ni parallèle ni orthogonal aux
/// autres est refusé. Le repère manquant est complété (produit vectoriel, ou Z
/// vertical du monde, sinon X du monde), puis normalisé : Z le plus vertical,
/// X le plus proche de l'X du monde, Y = Z × X.
///
/// Une face sans plan opposé, ou un axe sans plan, prend ses bornes dans
/// l'extent de repli ; sans extent, la forme est refusée (jamais de bornes
/// inventées).
/// </summary>
public static class ClippingBox
{
    /// <summary>
    /// Tolérance en deçà de laquelle deux normales sont considérées orthogonales.
    /// </summary>
    private const double OrthogonalTolerance = 0.0001;

    /// <summary>
    /// Tolérance de parallélisme entre les repères candidats.
    /// </summary>
    private const double ParallelTolerance = 1e-6;

    /// <summary>
    /// Tolérance de verticalité du repère de la boîte.
    /// </summary>
    private const double VerticalTolerance = 1e-6;

    /// <summary>
    /// Un plan, ou une paire de plans dont les normales sont opposées.
    /// </summary>
    private sealed class Group
    {
        public double[] Axis = null!;
        public readonly List<ClippingPlane> Planes = new();
        public readonly List<double[]> Normals = new();
    }

    /// <summary>
    /// Un repère candidat : direction mondiale et groupe qui le porte
    /// (<see langword="null"/> pour un axe complété, sans plan propre).
    /// </summary>
    private struct Entry
    {
        public double[] Axis;
        public Group? Group;
    }

    /// <summary>
    /// Tente de construire la boîte naturelle d'un ensemble de plans.
    /// </summary>
    /// <param name="planes">Plans en mètres (un à six).</param>
    /// <param name="fallbackExtent">
    /// Bornes en mètres servant aux faces absentes. Absent alors qu'une face
    /// manque, la forme est refusée.
    /// </param>
    /// <param name="box">Boîte résultante, repère normalisé (Y = Z × X).</param>
    /// <returns>
    /// <see langword="false"/> si les plans ne forment pas un ensemble axial
    /// ou si une face n'est pas déterminable.
    /// </returns>
    public static bool TryFromPlanes(IReadOnlyList<ClippingPlane> planes,
                                     SectionBoxExtent? fallbackExtent,
                                     out SectionBoxExtent? box)
    {
        box = null;
        // Six is the most, because at most three groups of two planes each are allowed.
        if (planes == null || planes.Count < 1 || planes.Count > 6)
            return false;

        // 1. Paires de plans opposés : deux plans dont les normales sont confondues.
        var groups = new List<Group>();
        foreach (var p in planes)
        {
            // A null plane, or a location or direction without three finite parts, rejects the
            // whole set rather than skipping that plane.
            if (p == null || !IsFinite3(p.Location) || !IsFinite3(p.Direction))
                return false;
            var n = Normalize(p.Direction!);
            if (n == null)
                return false;
            if (!AddToGroup(groups, p, n))
                return false;
        }

        // 2. Complément du repère : trois groupes tels quels, deux complétés par
        //    leur produit vectoriel, un seul complété par Z (ou X) du monde.
        var basis = CompleteBasis(groups);
        if (basis == null)
            return false;

        // 3. Repère normalisé : Z le plus vertical, X le plus proche de
        //    l'X du monde, Y = Z × X.
        var axes = new double[3][];
        var slotGroup = new Group?[3];
        var used = new bool[3];

        // Z is chosen first and X from the entries that remain, so the most vertical axis always
        // becomes Z, even when it is also the one closest to the world X.
        int bz = Best(basis, used, new double[] { 0, 0, 1 });
        used[bz] = true;
        int bx = Best(basis, used, new double[] { 1, 0, 0 });
        used[bx] = true;
        // The three slot indices are 0, 1 and 2, so the slot left over is 3 minus the other two.
        // For example, bz=2 and bx=0 give bDep=1.
        int bDep = 3 - bz - bx;

        var z = basis[bz].Axis;
        // Turn Z and X towards world up and world +X, so the same box gives the same frame
        // whichever normal sign the planes carried.
        if (z[2] < 0)
            z = Scale(z, -1);
        var xx = basis[bx].Axis;
        if (xx[0] < 0)
            xx = Scale(xx, -1);
        // Remove the part of X along Z, so X stays at right angles to Z even when the two picked
        // axes lean slightly (within OrthogonalTolerance). A null here means X was parallel to Z.
        xx = Normalize(Sub(xx, Scale(z, Dot(xx, z))))!;
        if (xx == null)
            return false;
        var yy = Cross(z, xx);

        axes[0] = xx; slotGroup[0] = basis[bx].Group;
        // Y is Z × X and not the remaining axis as stored. It only takes over that axis's group,
        // whose planes are then sorted into min and max by normal sign.
        axes[1] = yy; slotGroup[1] = basis[bDep].Group;
        axes[2] = z;  slotGroup[2] = basis[bz].Group;

        // 4. Bornes axiales.
        var mins = new double[3];
        var maxs = new double[3];
        for (int k = 0; k < 3; k++)
        {
            double? lo = null, hi = null;
            var grp = slotGroup[k];
            if (grp != null)
            {
                // Une paire porte ses bornes par plans opposés : le signe de
                // la normale sur l'axe dit s'il s'agit du min ou du max.
                for (int i = 0; i < grp.Planes.Count; i++)
                {
                    double d = Dot(grp.Planes[i].Location!, axes[k]);
                    // A normal along +axis marks the max face and any other marks the min face. A
                    // group only ever holds one plane of each sign, because AddToGroup refuses two
                    // planes facing the same way.
                    if (Dot(grp.Normals[i], axes[k]) > 0) hi = d; else lo = d;
                }
            }
            // Une borne manquante est prise dans la projection de l'extent de repli.
            if (lo == null || hi == null)
            {
                if (!ProjectFallback(fallbackExtent, axes[k], out var fLo, out var fHi))
                    return false;
                // Only the missing side is taken from the fallback. A bound given by a plane
                // always wins over the fallback projection.
                lo ??= fLo;
                hi ??= fHi;
            }

            // A box with no thickness or an inverted box (lo >= hi) is refused, and so are
            // non-finite bounds.
            if (!IsFinite(lo.Value) || !IsFinite(hi.Value) || lo.Value >= hi.Value)
                return false;
            mins[k] = lo.Value;
            maxs[k] = hi.Value;
        }

        box = new SectionBoxExtent
        {
            Min = mins,
            Max = maxs,
            Transform = new SectionBoxTransform
            {
                Origin = new[] { 0.0, 0.0, 0.0 },
                BasisX = xx!,
                BasisY = yy,
                BasisZ = z
            }
        };
        return true;
    }

    // ------------------------------------------------------------------
    // Regroupement et complément du repère.
    // ------------------------------------------------------------------

    private static bool AddToGroup(List<Group> groups, ClippingPlane plane, double[] n)
    {
        foreach (var g in groups)
        {
            double d = Dot(n, g.Axis);
            // A normal at right angles to this group belongs somewhere else, so the loop goes on
            // to the next group.
            if (Math.Abs(d) <= OrthogonalTolerance)
                continue;
            // Neither at right angles nor parallel: the set cannot be an axis-aligned box.
            if (Math.Abs(d) < 1 - ParallelTolerance)
                return false;            // base oblique
            // Only an exactly opposite normal (d close to -1) may join the group, and only if the
            // group still has a single plane. Parallel planes facing the same way are refused.
            if (g.Planes.Count >= 2 || d > -1 + ParallelTolerance)
                return false;            // même sens, ou paire déjà complète
            g.Planes.Add(plane);
            g.Normals.Add(n);
            return true;
        }

        if (groups.Count >= 3)
            return false;                // trois groupes déjà

        var grp = new Group { Axis = n };
        grp.Planes.Add(plane);
        grp.Normals.Add(n);
        groups.Add(grp);
        return true;
    }

    /// <summary>
    /// One group is always present here, because TryFromPlanes refuses an empty set before
    /// grouping.
    /// </summary>
    private static Entry[]? CompleteBasis(List<Group> groups)
    {
        var a = groups[0].Axis;

        if (groups.Count == 3)
        {
            return new[]
            {
                E(a, groups[0]),
                E(groups[1].Axis, groups[1]),
                E(groups[2].Axis, groups[2])
            };
        }

        if (groups.Count == 2)
        {
            var c = Normalize(Cross(a, groups[1].Axis));
            if (c == null)
                return null;
            // With two groups the normals are at right angles within tolerance, so their cross
            // product is close to unit length and supplies the third axis, which has no planes.
            return new[] { E(a, groups[0]), E(groups[1].Axis, groups[1]), E(c, null) };
        }

        var world = new[] { 0.0, 0.0, 1.0 };
        // Project world Z onto the plane at right angles to a. If a is itself vertical, this is
        // about zero and world X is used in its place.
        var first = Sub(world, Scale(a, a[2]));
        var reference = Length(first) < VerticalTolerance
            ? Normalize(Sub(new[] { 1.0, 0.0, 0.0 }, Scale(a, a[0])))
            : Normalize(first);
        if (reference == null)
            return null;
        var second = Normalize(Cross(a, reference));
        if (second == null)
            return null;

        return new[] { E(a, groups[0]), E(reference, null), E(second, null) };
    }

    private static Entry E(double[] axis, Group? group)
    {
        Entry e;
        e.Axis = axis;
        e.Group = group;
        return e;
    }

    /// <summary>
    /// Scores by |dot|, so an axis pointing against the world direction still counts. Ties keep the
    /// earlier entry.
    /// </summary>
    private static int Best(Entry[] entries, bool[] used, double[] world)
    {
        int best = -1;
        double score = -1;
        for (int i = 0; i < entries.Length; i++)
        {
            if (used[i])
                continue;
            double s = Math.Abs(Dot(entries[i].Axis, world));
            if (s > score)
            {
                best = i;
                score = s;
            }
        }
        return best;
    }

    // ------------------------------------------------------------------
    // Faces absentes.
    // ------------------------------------------------------------------

    /// <summary>
    /// Projette les huit coins d'un extent sur un axe et en retient le min
    /// et le max (mètres). <see langword="false"/> si l'extent est absent ou
    /// non fini.
    /// </summary>
    private static bool ProjectFallback(SectionBoxExtent? extent, double[] axis,
                                        out double lo, out double hi)
    {
        lo = double.PositiveInfinity;
        hi = double.NegativeInfinity;
        if (extent == null || !IsFinite3(extent.Min) || !IsFinite3(extent.Max))
            return false;
        var tr = extent.Transform;
        var origin = new[] { 0.0, 0.0, 0.0 };
        var bx = new[] { 1.0, 0.0, 0.0 };
        var by = new[] { 0.0, 1.0, 0.0 };
        var bz = new[] { 0.0, 0.0, 1.0 };
        if (tr != null)
        {
            if (!IsFinite3(tr.Origin) || !IsFinite3(tr.BasisX) ||
                !IsFinite3(tr.BasisY) || !IsFinite3(tr.BasisZ))
                return false;
            origin = tr.Origin; bx = tr.BasisX; by = tr.BasisY; bz = tr.BasisZ;
        }
        // Bits 0, 1 and 2 of cmask choose min or max on local X, Y and Z, which covers all eight
        // corners. For example, cmask=5 gives (Max.x, Min.y, Max.z).
        for (int cmask = 0; cmask < 8; cmask++)
        {
            double lx = (cmask & 1) == 0 ? extent.Min[0] : extent.Max[0];
            double ly = (cmask & 2) == 0 ? extent.Min[1] : extent.Max[1];
            double lz = (cmask & 4) == 0 ? extent.Min[2] : extent.Max[2];
            var w = new double[3];
            for (int j = 0; j < 3; j++)
                w[j] = origin[j] + lx * bx[j] + ly * by[j] + lz * bz[j];
            double d = Dot(w, axis);
            if (d < lo) lo = d;
            if (d > hi) hi = d;
        }
        return true;
    }

    // ------------------------------------------------------------------
    // Géométrie pure double[].
    // ------------------------------------------------------------------

    private static bool IsFinite(double v) => !double.IsNaN(v) && !double.IsInfinity(v);

    private static bool IsFinite3(double[]? v) =>
        v != null && v.Length == 3 && IsFinite(v[0]) && IsFinite(v[1]) && IsFinite(v[2]);

    private static double Dot(double[] a, double[] b) =>
        a[0] * b[0] + a[1] * b[1] + a[2] * b[2];

    private static double Length(double[] v) => Math.Sqrt(Dot(v, v));

    private static double[] Scale(double[] v, double k) => new[] { v[0] * k, v[1] * k, v[2] * k };

    private static double[] Sub(double[] a, double[] b) => new[] { a[0] - b[0], a[1] - b[1], a[2] - b[2] };

    private static double[] Cross(double[] a, double[] b) => new[]
    {
        a[1] * b[2] - a[2] * b[1],
        a[2] * b[0] - a[0] * b[2],
        a[0] * b[1] - a[1] * b[0]
    };

    /// <summary>
    /// Normalise un vecteur ; <see langword="null"/> s'il est trop petit
    /// pour définir une direction fiable.
    /// </summary>
    private static double[]? Normalize(double[] v)
    {
        double len = Length(v);
        // Below 1e-12 the length is treated as zero, so no direction is returned.
        if (!IsFinite(len) || len < 1e-12)
            return null;
        return Scale(v, 1.0 / len);
    }
}
