using System;

namespace Production.Services.Data.Viewpoints;

/// <summary>
/// Repère d'échange d'un point de vue ; <c>shared</c> par défaut.
/// </summary>
public enum ExchangeFrameKind
{
    /// <summary>
    /// Coordonnées partagées (Revit) — valeur par défaut.
    /// </summary>
    Shared,

    /// <summary>
    /// Point de base du projet (Revit).
    /// </summary>
    ProjectBase,

    /// <summary>
    /// Repère interne : coordonnées brutes du logiciel de création.
    /// </summary>
    Internal,
}

/// <summary>
/// Correspondance entre <see cref="ExchangeFrameKind"/> et sa valeur
/// textuelle d'échange.
/// </summary>
public static class ExchangeFrameKinds
{
    /// <summary>
    /// Valeur par défaut (<c>shared</c>) : un repère absent se lit ainsi.
    /// </summary>
    public const ExchangeFrameKind Default = ExchangeFrameKind.Shared;

    /// <summary>
    /// Valeur textuelle du repère.
    /// </summary>
    public static string ToWire(ExchangeFrameKind kind) => kind switch
    {
        ExchangeFrameKind.Shared => "shared",
        ExchangeFrameKind.ProjectBase => "project_base",
        ExchangeFrameKind.Internal => "internal",
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };

    /// <summary>
    /// Interprète une valeur textuelle (<see langword="false"/> pour une
    /// valeur hors les trois admises).
    /// </summary>
    public static bool TryParse(string wire, out ExchangeFrameKind kind)
    {
        switch (wire)
        {
            case "shared":
                kind = ExchangeFrameKind.Shared;
                return true;
            case "project_base":
                kind = ExchangeFrameKind.ProjectBase;
                return true;
            case "internal":
                kind = ExchangeFrameKind.Internal;
                return true;
            default:
                // A failed parse still sets kind to the default Shared, so a caller that ignores
                // the return value reads an unknown frame as shared.
                kind = ExchangeFrameKind.Shared;
                return false;
        }
    }
}

/// <summary>
/// Transformation rigide entre le repère interne de modélisation et le
/// repère d'échange.
/// </summary>
/// <remarks>
/// Le point d'échange est <c>P_d = T_origin + M · P_i</c> et le vecteur
/// <c>v_d = M · v_i</c>, les colonnes de <c>M</c> étant les axes intérieurs
/// exprimés en coordonnées d'échange. L'inverse est
/// <c>P_i = Mᵀ · (P_d − T_origin)</c>. <c>M</c> doit être une rotation
/// directe (unitaire, orthogonale, déterminant +1) à 1e-6 près.
/// </remarks>
public sealed class ExchangeFrame
{
    /// <summary>
    /// Tolérance d'orthogonalité, d'unité et de droiture.
    /// </summary>
    private const double OrthoTolerance = 1e-6;

    private readonly double[] _o;   // intérieur exprimé dans les coordonnées d'échange
    private readonly double[] _x;   // base intérieure exprimée en coordonnées d'échange
    private readonly double[] _y;
    private readonly double[] _z;

    private ExchangeFrame(double[] o, double[] x, double[] y, double[] z)
    {
        _o = o;
        _x = x;
        _y = y;
        _z = z;
    }

    /// <summary>
    /// Repère dont les coordonnées intérieures coïncident avec celles de
    /// l'échange.
    /// </summary>
    public static ExchangeFrame Identity { get; } = new(
        new double[3], new[] { 1.0, 0, 0 }, new[] { 0, 1.0, 0 }, new[] { 0, 0, 1.0 });

    /// <summary>
    /// Construit le repère à partir de l'origine intérieure et des axes
    /// intérieurs exprimés en coordonnées d'échange (mètres).
    /// Refus (<see cref="ViewpointDataException"/>) si un vecteur n'a pas
    /// trois composantes, si une valeur n'est pas finie, si une base n'est
    /// pas unitaire, si deux axes ne sont pas orthogonaux ou si le repère
    /// est gaucher — contrôles faits dans cet ordre.
    /// </summary>
    public static ExchangeFrame FromInternalToExchange(
        double[] originMetres, double[] basisX, double[] basisY, double[] basisZ)
    {
        Require3(originMetres, nameof(originMetres));
        Require3(basisX, nameof(basisX));
        Require3(basisY, nameof(basisY));
        Require3(basisZ, nameof(basisZ));
        RequireFinite(originMetres, nameof(originMetres));
        RequireFinite(basisX, nameof(basisX));
        RequireFinite(basisY, nameof(basisY));
        RequireFinite(basisZ, nameof(basisZ));
        RequireUnit(basisX, nameof(basisX));
        RequireUnit(basisY, nameof(basisY));
        RequireUnit(basisZ, nameof(basisZ));
        RequireOrthogonal(basisX, basisY, "X/Y");
        RequireOrthogonal(basisX, basisZ, "X/Z");
        RequireOrthogonal(basisY, basisZ, "Y/Z");
        // This check comes last: the triple product is only a reliable handedness test once the
        // axes are known to be unit length and at right angles.
        RequireRightHanded(basisX, basisY, basisZ);

        // Copies défensives, sans réorthogonalisation ni renormalisation.
        return new ExchangeFrame(
            (double[])originMetres.Clone(),
            (double[])basisX.Clone(),
            (double[])basisY.Clone(),
            (double[])basisZ.Clone());
    }

    /// <summary>
    /// Transformation inverse (échange vers interne).
    /// </summary>
    public ExchangeFrame Inverse()
    {
        // Transposée de M.
        double[] r0 = { _x[0], _y[0], _z[0] };
        double[] r1 = { _x[1], _y[1], _z[1] };
        double[] r2 = { _x[2], _y[2], _z[2] };

        // Origine inverse : −Mᵀ · T_origin.
        var origin = new[]
        {
            -(r0[0] * _o[0] + r1[0] * _o[1] + r2[0] * _o[2]),
            -(r0[1] * _o[0] + r1[1] * _o[1] + r2[1] * _o[2]),
            -(r0[2] * _o[0] + r1[2] * _o[1] + r2[2] * _o[2])
        };
        return new ExchangeFrame(origin, r0, r1, r2);
    }

    /// <summary>
    /// Transforme un point intérieur (mètres) en point d'échange via
    /// <c>P_d = T_origin + M · P_i</c>.
    /// </summary>
    public double[] ToExchangePoint(double[] internalMetres)
    {
        // The input is checked for three components inside ToExchangeVector, before the origin is
        // added.
        double[] v = ToExchangeVector(internalMetres);
        return new[] { _o[0] + v[0], _o[1] + v[1], _o[2] + v[2] };
    }

    /// <summary>
    /// Transforme un point d'échange (mètres) en point intérieur via
    /// <c>P_i = Mᵀ · (P_d − T_origin)</c>.
    /// </summary>
    public double[] ToInternalPoint(double[] exchangeMetres)
    {
        Require3(exchangeMetres, nameof(exchangeMetres));
        // A new inverse frame is built on every call. Callers converting many points should call
        // Inverse once, as FrameGeometry does.
        return Inverse().ToExchangePoint(exchangeMetres);
    }

    /// <summary>
    /// Transforme un vecteur intérieur en vecteur d'échange.
    /// </summary>
    public double[] ToExchangeVector(double[] v)
    {
        Require3(v, nameof(v));
        // Colonnes de M = vecteurs d'échange des axes intérieurs.
        return new[]
        {
            v[0] * _x[0] + v[1] * _y[0] + v[2] * _z[0],
            v[0] * _x[1] + v[1] * _y[1] + v[2] * _z[1],
            v[0] * _x[2] + v[1] * _y[2] + v[2] * _z[2],
        };
    }

    /// <summary>
    /// Transforme un vecteur d'échange en vecteur intérieur.
    /// </summary>
    public double[] ToInternalVector(double[] v)
    {
        Require3(v, nameof(v));
        // Rotation linéaire sans origine : inverse = transposée de M.
        return Inverse().ToExchangeVector(v);
    }

    private static void Require3(double[] a, string name)
    {
        if (a == null || a.Length != 3)
            throw new ViewpointDataException($"{name} must be a 3-component vector.");
    }

    private static void RequireFinite(double[] a, string name)
    {
        for (int i = 0; i < 3; i++)
        {
            if (double.IsNaN(a[i]) || double.IsInfinity(a[i]))
                throw new ViewpointDataException($"{name} has a non-finite component.");
        }
    }

    private static void RequireRightHanded(double[] x, double[] y, double[] z)
    {
        // Produit mixte (x × y) · z : +1 pour un repère orthonormé direct.
        double det =
            (x[1] * y[2] - x[2] * y[1]) * z[0] +
            (x[2] * y[0] - x[0] * y[2]) * z[1] +
            (x[0] * y[1] - x[1] * y[0]) * z[2];
        // A left-handed orthonormal basis gives -1, so its gap from +1 is about 2 and it is
        // refused.
        if (Math.Abs(det - 1) > OrthoTolerance)
            throw new ViewpointDataException("The basis is not right-handed.");
    }

    private static void RequireUnit(double[] a, string name)
    {
        double len = Math.Sqrt(a[0] * a[0] + a[1] * a[1] + a[2] * a[2]);
        if (Math.Abs(len - 1) > OrthoTolerance)
            throw new ViewpointDataException($"{name} is not a unit vector.");
    }

    private static void RequireOrthogonal(double[] a, double[] b, string axes)
    {
        if (Math.Abs(a[0] * b[0] + a[1] * b[1] + a[2] * b[2]) > OrthoTolerance)
            throw new ViewpointDataException($"Basis vectors {axes} are not orthogonal.");
    }
}
