using System;
using System.Collections.Generic;
using System.Linq;

namespace SmartBrowse.UI.Logic.Cloud;

/// <summary>
/// The six shareable disciplines and the Revit categories each one
/// groups, expressed as a category filter per discipline.
/// </summary>
public static class DisciplineMap
{
    /// <summary>
    /// Order here is the taxonomy order reported by Keys, CategoriesOf and Counts.
    /// </summary>
    private static readonly KeyValuePair<string, string[]>[] Map =
    {
        new("coordination", new[] { "Annotation" }),
        new("architecture", new[] { "Menuiseries", "Cloisons & plafonds", "Mobilier", "Quincaillerie", "Façade" }),
        new("structure", new[] { "Structure & fixation" }),
        new("mechanical", new[] { "CVC" }),
        new("electrical", new[] { "Éclairage", "Équipements électriques" }),
        new("plumbing", new[] { "Appareils sanitaires", "Plomberie" })
    };

    /// <summary>
    /// Every discipline key, in taxonomy order.
    /// </summary>
    public static readonly IReadOnlyList<string> Keys =
        Map.Select(m => m.Key).ToArray();

    /// <summary>
    /// The Revit categories a discipline groups, in taxonomy order; empty
    /// for an unknown key (no filter rather than a guessed one).
    /// </summary>
    public static IReadOnlyList<string> CategoriesOf(string? key)
    {
        if (string.IsNullOrEmpty(key))
            return Array.Empty<string>();
        foreach (var entry in Map)
        {
            // The key match is ordinal and case-sensitive, so "Architecture" finds no categories.
            if (string.Equals(entry.Key, key, StringComparison.Ordinal))
                return entry.Value;
        }
        return Array.Empty<string>();
    }

    /// <summary>
    /// The discipline a category belongs to; empty for an unmapped
    /// category, so exact counts can be split per discipline.
    /// </summary>
    public static string DisciplineOf(string? category)
    {
        if (string.IsNullOrEmpty(category))
            return string.Empty;
        foreach (var entry in Map)
        {
            // The first discipline holding the category wins; the category names are matched
            // exactly as written, accents included.
            if (Array.IndexOf(entry.Value, category) >= 0)
                return entry.Key;
        }
        return string.Empty;
    }

    /// <summary>
    /// Sums the exact per-category counts of one dashboard breakdown into
    /// the six disciplines. A category can land in exactly one
    /// discipline; unmapped ones are left out, so the split can only be
    /// lower than the true total, never invented.
    /// </summary>
    public static Dictionary<string, int> Counts(IDictionary<string, int>? categoryCounts)
    {
        var result = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var entry in Map)
        {
            int sum = 0;
            if (categoryCounts != null)
            {
                foreach (var category in entry.Value)
                {
                    if (categoryCounts.TryGetValue(category, out var n))
                        sum += n;
                }
            }
            // Every discipline is present in the result, with 0 when nothing matched, so callers
            // can index by any key.
            result[entry.Key] = sum;
        }
        return result;
    }
}
