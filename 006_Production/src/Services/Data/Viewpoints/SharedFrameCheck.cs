using System;

namespace Production.Services.Data.Viewpoints;

/// <summary>
/// Vérifie, sur des points connus, si une transformation interne → partagé
/// est donnée dans le sens direct ou inversé.
/// </summary>
public static class SharedFrameCheck
{
    /// <summary>
    /// Décide si le repère T (interne vers partagé) est la matrice DIRECTE.
    /// </summary>
    /// <param name="T_origin">Origine de la transformation.</param>
    /// <param name="bx">Premier vecteur de base.</param>
    /// <param name="by">Deuxième vecteur de base.</param>
    /// <param name="bz">Troisième vecteur de base.</param>
    /// <param name="pbpInternalMetres">Point connu en coordonnées internes (mètres).</param>
    /// <param name="pbpSharedMetres">Le même point en coordonnées partagées (mètres).</param>
    /// <param name="toleranceMetres">Écart maximal entre points comparés.</param>
    /// <returns><see langword="true"/> si T appliqué au point interne donne le point partagé ;
    /// <see langword="false"/> si c'est l'inverse de T qui le donne ;
    /// une <see cref="ViewpointDataException"/> est levée si aucun des deux ne convient.</returns>
    public static bool InternalToSharedIsDirect(
        double[] T_origin, double[] bx, double[] by, double[] bz,
        double[] pbpInternalMetres, double[] pbpSharedMetres,
        double toleranceMetres = 1e-3)
    {
        return InternalToSharedIsDirect(
            T_origin, bx, by, bz,
            new[] { pbpInternalMetres }, new[] { pbpSharedMetres },
            toleranceMetres);
    }

    /// <summary>
    /// Forme multi-point du même contrôle : le sens retenu doit convenir à
    /// tous les couples de points.
    /// </summary>
    public static bool InternalToSharedIsDirect(
        double[] T_origin, double[] bx, double[] by, double[] bz,
        double[][] internalMetres, double[][] sharedMetres,
        double toleranceMetres = 1e-3)
    {
        if (internalMetres == null || sharedMetres == null ||
            internalMetres.Length == 0 || internalMetres.Length != sharedMetres.Length)
            throw new ViewpointDataException(
                "The shared-coordinates check needs matching, non-empty point pairs.");

        // Building the frame enforces the rotation checks first, so a basis that is not
        // orthonormal throws here before any point is compared.
        var direct = ExchangeFrame.FromInternalToExchange(T_origin, bx, by, bz);
        var inverse = direct.Inverse();
        bool directOk = true;
        bool inverseOk = true;
        for (int i = 0; i < internalMetres.Length; i++)
        {
            // Both directions are tested on every pair, with no early exit, so each one must match
            // all points to be accepted.
            if (Distance(direct.ToExchangePoint(internalMetres[i]), sharedMetres[i]) > toleranceMetres)
                directOk = false;
            if (Distance(inverse.ToExchangePoint(internalMetres[i]), sharedMetres[i]) > toleranceMetres)
                inverseOk = false;
        }
        // If both directions match, which happens for example when T is close to identity, direct
        // is preferred.
        if (directOk) return true;
        if (inverseOk) return false;

        throw new ViewpointDataException(
            "The shared-coordinates transform matches the known points neither directly nor inverted.");
    }

    private static double Distance(double[] a, double[] b)
    {
        // Only the shared point is checked here. The internal point was already checked by
        // Require3 inside ToExchangePoint.
        if (b == null || b.Length != 3)
            throw new ViewpointDataException("A shared point must be a 3-component vector.");
        double dx = a[0] - b[0], dy = a[1] - b[1], dz = a[2] - b[2];
        return Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }
}
