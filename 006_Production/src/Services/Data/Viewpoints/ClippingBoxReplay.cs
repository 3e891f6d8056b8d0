using System;
using System.Collections.Generic;

namespace Production.Services.Data.Viewpoints;

/// <summary>
/// Issue de la normalisation d'un ensemble de plans de découpe.
/// </summary>
public enum ClippingBoxOutcome
{
    /// <summary>
    /// Boîte construite par <see cref="ClippingBox.TryFromPlanes"/>.
    /// </summary>
    Built,

    /// <summary>
    /// Ensemble non normalisable en boîte.
    /// </summary>
    NotABox,

    /// <summary>
    /// Plans axiaux normalisables, mais aucun extent ne fournit les faces manquantes.
    /// </summary>
    NoExtent,
}

/// <summary>
/// Normalisation d'un ensemble de plans de découpe en boîte pour le
/// chemin symétrique de <see cref="ClippingPlanes.FromSectionBox"/>.
/// </summary>
public static class ClippingBoxReplay
{
    /// <summary>
    /// Boîte-sonde (mètres, ± double.MaxValue / 2) servant seulement à distinguer
    /// « ce n'est pas une forme boîte » de « c'en est une mais aucun extent
    /// n'est disponible ». Le résultat n'est jamais calculé sur elle.
    /// </summary>
    private static readonly SectionBoxExtent ShapeProbe = new()
    {
        Min = new[] { -double.MaxValue / 2, -double.MaxValue / 2, -double.MaxValue / 2 },
        Max = new[] { double.MaxValue / 2, double.MaxValue / 2, double.MaxValue / 2 },
    };

    /// <summary>
    /// Normalise un ensemble de plans en boîte : d'abord sans extent, puis,
    /// si la forme est une boîte, avec l'extent de repli fourni.
    /// </summary>
    public static ClippingBoxOutcome Resolve(IReadOnlyList<ClippingPlane>? planes,
                                              Func<SectionBoxExtent?>? fallbackExtent,
                                              out SectionBoxExtent? box)
    {
        // First pass: the planes close the box by themselves, with no fallback needed.
        if (ClippingBox.TryFromPlanes(planes, null, out box))
            return ClippingBoxOutcome.Built;
        // Avec la sonde : des faces manquantes ne font pas refuser la forme.
        if (!ClippingBox.TryFromPlanes(planes, ShapeProbe, out _))
        {
            box = null;
            return ClippingBoxOutcome.NotABox;
        }
        // The caller's extent is only asked for once the shape is known to be a box, and may
        // itself be null.
        var e = fallbackExtent?.Invoke();
        if (e != null && ClippingBox.TryFromPlanes(planes, e, out box))
            return ClippingBoxOutcome.Built;
        // The shape is a box but the supplied extent is missing or does not close it, for example
        // because the bounds end up with lo >= hi.
        box = null;
        return ClippingBoxOutcome.NoExtent;
    }
}
