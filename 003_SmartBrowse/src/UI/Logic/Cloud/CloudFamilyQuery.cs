using System;
using System.Collections.Generic;
using System.Linq;
using SmartBrowse.Models.Cloud;

namespace SmartBrowse.UI.Logic.Cloud;

/// <summary>
/// Seznamový dotaz nad načtenými položkami knihovny: filtr → řazení.
/// Čistá třída bez UI.
///
/// Vědomě BEZ stránkování: řazení platí jen nad již načtenými položkami.
/// </summary>
public static class CloudFamilyQuery
{
    public const double MinRatingThreshold = 4.5;

    /// <summary>
    /// Weights the average by the log of the vote count, so 5.0 from one vote scores 5·ln 2 ≈ 3.47
    /// while 4.6 from 20 votes scores 4.6·ln 21 ≈ 14.0. No votes scores 0.
    /// </summary>
    public static double TopRatedScore(double average, int count)
    {
        return count <= 0 ? 0 : average * Math.Log(count + 1);
    }

    /// <summary>
    /// Skóre fulltextu (0 = neodpovídá). 5 = začátek názvu, 4 = v názvu,
    /// 3 = výrobce (u položek bez výrobce vlastník), 2 = tag, 1 = kategorie.
    /// Prázdný needle = 1 (projde vše).
    /// </summary>
    public static int SearchRank(CloudFamilyItem f, string needle, Func<string, string>? categoryLabel)
    {
        if (f is null) return 0;
        // Leading and trailing spaces are trimmed so that a needle made only of spaces counts as
        // empty and returns 1, letting every item through Matches.
        string n = (needle ?? string.Empty).Trim();
        if (n.Length == 0) return 1;

        string name = f.Name ?? string.Empty;
        // The tiers are checked from strongest to weakest and the first hit wins, so an item
        // scores its best tier only, never a sum.
        if (name.StartsWith(n, StringComparison.OrdinalIgnoreCase)) return 5;
        if (Has(name, n)) return 4;
        if (Has(f.ManufacturerName, n)) return 3;
        // ! Položka bez výrobce: hledá se i podle jména vlastníka.
        if (string.IsNullOrEmpty(f.ManufacturerId) && Has(f.OwnerName, n)) return 3;
        if (f.Tags is not null && f.Tags.Any(t => Has(t, n))) return 2;
        // ! Kategorie: klíč i zobrazený popisek.
        if (Has(f.Category, n)) return 1;
        // Checked after the raw key so a search for the displayed label still finds the item. The
        // label delegate is optional and is skipped when null.
        if (categoryLabel is not null && Has(categoryLabel(f.Category), n)) return 1;
        return 0;
    }

    /// <summary>
    /// Projde položka filtrem? Kategorie, výrobce, kolekce, kompatibilní rok,
    /// minimální hodnocení a fulltext.
    /// </summary>
    public static bool Matches(CloudFamilyItem f, FamilyFilter? filter, Func<string, string>? categoryLabel)
    {
        if (f is null) return false;
        if (filter is null) return true;

        // Empty filter fields mean "no constraint". All equality here is ordinal and
        // case-sensitive, unlike the search, which ignores case.
        if (!string.IsNullOrEmpty(filter.Category)
            && !string.Equals(f.Category, filter.Category, StringComparison.Ordinal)) return false;
        // ! Více kategorií: stačí shoda s alespoň jednou.
        if (filter.Categories is not null && filter.Categories.Count > 0)
        {
            // An item with no category is rejected whenever a category list is set, even if the
            // list contains an empty string.
            if (string.IsNullOrEmpty(f.Category)
                || !filter.Categories.Contains(f.Category, StringComparer.Ordinal)) return false;
        }
        if (!string.IsNullOrEmpty(filter.ManufacturerId)
            && !string.Equals(f.ManufacturerId, filter.ManufacturerId, StringComparison.Ordinal)) return false;
        if (!string.IsNullOrEmpty(filter.CollectionId)
            && !string.Equals(f.CollectionId, filter.CollectionId, StringComparison.Ordinal)) return false;
        if (!string.IsNullOrEmpty(filter.CompatibleYear)
            && !RevitYear.IsCompatible(CompatibilityYear(f, filter), filter.CompatibleYear)) return false;
        // The toggle needs at least one vote, so an unrated item with a default average never
        // passes.
        if (filter.MinRating45 && (f.RatingCount <= 0 || f.RatingAverage < MinRatingThreshold)) return false;
        // The search runs last. It is the costliest test, and SearchRank returns 1 for an empty
        // needle, so it only rejects items when a real search is given.
        return SearchRank(f, filter.Search, categoryLabel) > 0;
    }

    /// <summary>
    /// Filtr → řazení nad načtenými položkami.
    /// </summary>
    public static List<CloudFamilyItem> Apply(IEnumerable<CloudFamilyItem>? items, FamilyFilter? filter, FamilySort sort, Func<string, string>? categoryLabel)
    {
        IEnumerable<CloudFamilyItem> filtered = (items ?? Enumerable.Empty<CloudFamilyItem>())
            .Where(f => Matches(f, filter, categoryLabel));
        return Sort(filtered, sort, filter?.Search, categoryLabel);
    }

    public static List<CloudFamilyItem> Sort(IEnumerable<CloudFamilyItem>? items, FamilySort sort, string? search, Func<string, string>? categoryLabel)
    {
        // Null items are dropped here because the key selectors below dereference f without a
        // check.
        IEnumerable<CloudFamilyItem> src = (items ?? Enumerable.Empty<CloudFamilyItem>()).Where(f => f is not null);
        if (sort == FamilySort.Name)
        {
            // Name sort uses the current culture, so its order can differ between UI languages.
            // The other sorts break ties with an ordinal comparison.
            return src.OrderBy(f => f.Name ?? string.Empty, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(f => f.ManufacturerName ?? string.Empty, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(f => f.Id ?? string.Empty, StringComparer.Ordinal)
                .ToList();
        }
        IOrderedEnumerable<CloudFamilyItem> ordered;
        switch (sort)
        {
            case FamilySort.Relevance:
                // Relevance is recomputed with the same needle as the filter, so every item
                // reaching this point scores at least 1.
                ordered = src.OrderByDescending(f => SearchRank(f, search, categoryLabel)).ThenByDescending(f => f.Downloads);
                break;
            case FamilySort.Recent:
                ordered = src.OrderByDescending(f => f.CreatedAt);
                break;
            case FamilySort.TopRated:
                // Skóre hodnocení: rating * log(počet + 1) — 5★ s jediným
                // hlasem nepředběhne hodnocení s mnoha hlasy.
                ordered = src.OrderByDescending(f => TopRatedScore(f.RatingAverage, f.RatingCount)).ThenByDescending(f => f.RatingCount);
                break;
            case FamilySort.Trending:
                ordered = src.OrderByDescending(f => f.Downloads7d).ThenByDescending(f => f.Downloads);
                break;
            case FamilySort.Updated:
                // Uses the later of the two dates, so an item with a missing or older UpdatedAt
                // sorts by its creation time.
                ordered = src.OrderByDescending(f => f.UpdatedAt > f.CreatedAt ? f.UpdatedAt : f.CreatedAt);
                break;
            default:
                ordered = src.OrderByDescending(f => f.Downloads);
                break;
        }
        // The shared tie-breakers make the order fully deterministic: equal keys fall back to
        // Name, then Id.
        return ordered.ThenBy(f => f.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ThenBy(f => f.Id ?? string.Empty, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Rok pro filtr kompatibility: minimální verze Revitu, je-li to ve filtru
    /// zapnuto a položka ji má, jinak verze Revitu položky.
    /// </summary>
    private static string? CompatibilityYear(CloudFamilyItem f, FamilyFilter filter)
    {
        // Falls back to RevitVersion whenever the item has no minimum version, even with the
        // option on.
        return filter.UseMinRevitVersion && !string.IsNullOrEmpty(f.MinRevitVersion)
            ? f.MinRevitVersion
            : f.RevitVersion;
    }

    private static bool Has(string? hay, string needle)
    {
        return !string.IsNullOrEmpty(hay)
            && hay.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
