namespace Production.Services.Cloud;

using System.Globalization;

/// <summary>
/// Pagination d'une lecture PostgREST par plages successives. PostgREST sert 1000
/// lignes à l'appel lorsqu'un projet n'a pas abaissé la limite : on continue tant que
/// la page pleine laisse deviner une suite, sans jamais dépasser <see cref="MaxPages"/>
/// par lecture. Fonctions pures, sans état et sans HTTP — testables sans réseau.
/// </summary>
internal static class PostgrestPaging
{
    /// <summary>
    /// La plage est INCLUSIVE de part et d'autre (<c>0-999</c> remonte 1000 lignes) :
    /// une plage n'est donc pleine qu'à condition de demander inclusivement ces
    /// <see cref="PageSize"/> lignes.
    /// </summary>
    public const int PageSize = 1000;

    /// <summary>
    /// Garde-fou contre une pagination qui ne s'arrêterait pas : 1000 × 50 = 50 000
    /// lignes pour un projet.
    /// </summary>
    public const int MaxPages = 50;

    /// <summary>En-tête <c>Range</c> d'une plage inclusive des deux côtés : <c>0-999</c>.</summary>
    public static string RangeHeaderValue(int offset, int pageSize)
        => $"{offset.ToString(CultureInfo.InvariantCulture)}-{(offset + pageSize - 1).ToString(CultureInfo.InvariantCulture)}";

    /// <summary>
    /// Total annoncé par PostgREST dans <c>Content-Range</c>, par exemple
    /// <c>0-999/12450</c> → <c>12450</c>. <c>null</c> lorsqu'il est absent ou que
    /// l'en-tête n'est pas lisible — et <c>*</c> s'il n'a pas été demandé dans
    /// <c>Prefer:count=exact</c>, sans quoi le total n'est pas mesuré.
    /// </summary>
    public static int? TotalFromContentRange(string? header)
    {
        // Returns null for a blank header, a header with no slash, or one ending in a slash; a "*"
        // total fails the integer parse and also yields null.
        if (string.IsNullOrWhiteSpace(header)) return null;
        var slash = header!.LastIndexOf('/');
        if (slash < 0 || slash == header.Length - 1) return null;
        return int.TryParse(header[(slash + 1)..].Trim(), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out var total) ? total : null;
    }

    /// <summary>
    /// Faut-il demander une page de plus ? Avec le total : tant que la table n'est pas
    /// remplie exactement. Sans total exploitable : tant que la page était pleine, car
    /// une page qui ne l'est pas était forcément la dernière.
    /// </summary>
    public static bool NeedsAnotherPage(int rowsInPage, int rowsSoFar, int? total, int pageSize)
    {
        // An empty page always stops the loop, even when the announced total has not been reached,
        // so a shrinking table cannot cause an endless read.
        if (rowsInPage <= 0) return false;
        // With a total, 12450 rows stop after page 13 (12450 ≥ 12450); without one, a 1000-row
        // page asks for more and a 999-row page ends the read.
        return total is { } t ? rowsSoFar < t : rowsInPage >= pageSize;
    }

    /// <summary>La borne haute de <see cref="MaxPages"/> est-elle atteinte ?</summary>
    public static bool CapReached(int pagesFetched) => pagesFetched >= MaxPages;

    /// <summary>
    /// Une lecture qui remplit sa page a pu être coupée : le consommateur hors
    /// ligne garde la copie locale plutôt que de la réécrire avec la version tronquée.
    /// </summary>
    public static bool LooksTruncated(int pageSize, int received) => received >= pageSize;
}
