using System.Collections.Generic;
using System.Linq;

namespace SmartBrowse.UI.Logic.Cloud;

/// <summary>
/// Identity of a gallery rail: one token per picture in rail order. A rail is kept (reconciled
/// in place) only when the same family comes back with the same pictures in the same order.
/// </summary>
public static class GallerySequence
{
    /// <summary>Token standing for every fallback drawing.</summary>
    private const string FallbackToken = "~";

    /// <summary>A real picture is its id; any fallback drawing is <see cref="FallbackToken"/>.</summary>
    public static string Token(string? id, bool fallback) => fallback ? FallbackToken : id ?? string.Empty;

    /// <summary>True when <paramref name="familyId"/> is the family on show and its tokens match the shown ones.</summary>
    public static bool CanKeep(string? shownFamilyId, IReadOnlyList<string>? shownTokens,
        string? familyId, IReadOnlyList<string>? tokens)
    {
        if (string.IsNullOrEmpty(shownFamilyId) || shownFamilyId != familyId) return false;
        if (shownTokens is null || tokens is null || shownTokens.Count == 0) return false;
        return shownTokens.SequenceEqual(tokens, System.StringComparer.Ordinal);
    }
}
