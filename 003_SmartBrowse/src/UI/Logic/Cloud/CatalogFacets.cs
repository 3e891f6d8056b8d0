using SmartBrowse.Models.Cloud;

namespace SmartBrowse.UI.Logic.Cloud;

/// <summary>Pure aggregations: the browse chip counts and
/// dominant-category chips, the manufacturer header stats, and the manufacturer list sorts.
/// Everything is computed client-side from the loaded catalogue and editorial list, so
/// the counts are exact against the loaded data rather than approximated.</summary>
public static class CatalogFacets
{
    /// <summary>Exact per-category family counts over the vocabulary. Every vocabulary entry is
    /// present — new server categories appear the moment they exist, zeroes included.
    /// Categories outside the vocabulary are ignored entirely.</summary>
    public static Dictionary<string, int> CategoryCounts(
        IEnumerable<CloudFamilyItem>? families, IReadOnlyList<string> vocabulary)
    {
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        // Seeding every vocabulary entry with zero keeps zero-count categories in the result and
        // lets the next loop drop categories outside the vocabulary.
        foreach (var t in vocabulary ?? Array.Empty<string>()) counts[t] = 0;
        foreach (var f in families ?? Enumerable.Empty<CloudFamilyItem>())
        {
            if (f?.Category != null && counts.ContainsKey(f.Category)) counts[f.Category]++;
        }
        return counts;
    }

    /// <summary>The most common vocabulary category across the loaded families, or string.Empty
    /// when none. Ties resolve to the earlier vocabulary entry, so the egg strip is stable.</summary>
    public static string DominantCategory(IEnumerable<CloudFamilyItem>? families, IReadOnlyList<string> vocabulary)
    {
        var counts = CategoryCounts(families, vocabulary);
        var best = string.Empty;
        var bestCount = 0;
        foreach (var t in vocabulary ?? Array.Empty<string>())
        {
            // Strict greater-than keeps the earlier vocabulary entry on ties and leaves
            // string.Empty when every count is zero.
            if (counts[t] > bestCount) { best = t; bestCount = counts[t]; }
        }
        return best;
    }

    /// <summary>Per-category manufacturer counts from the server's exact <c>DominantCategory</c>
    /// tallies — not a client-side derivation: a status=approved&amp;q= fetch only ever
    /// contains approved families of the searched manufacturer, while the server tally covers every
    /// public family (same predicate as the manufacturer catalogue page). Only non-zero
    /// categories in vocabulary order, for the header's egg strip / category chips.</summary>
    public static List<KeyValuePair<string, int>> ManufacturerChips(
        IEnumerable<CloudManufacturer>? manufacturers, IReadOnlyList<string> vocabulary)
    {
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var t in vocabulary ?? Array.Empty<string>()) counts[t] = 0;
        foreach (var m in manufacturers ?? Enumerable.Empty<CloudManufacturer>())
        {
            // Only each manufacturer's single dominant category counts, so a manufacturer adds to
            // one chip at most.
            if (!string.IsNullOrEmpty(m?.DominantCategory) && counts.ContainsKey(m.DominantCategory!))
                counts[m.DominantCategory!]++;
        }
        return (vocabulary ?? Array.Empty<string>())
            .Where(t => counts[t] > 0)
            .Select(t => new KeyValuePair<string, int>(t, counts[t]))
            .ToList();
    }

    /// <summary>Top distinct tags by family frequency (case-insensitive merge, first display
    /// spelling wins), for the free-text search's tag suggestions.</summary>
    public static List<string> TopTags(IEnumerable<CloudFamilyItem>? families, int max)
    {
        var totals = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var display = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in families ?? Enumerable.Empty<CloudFamilyItem>())
        {
            if (f?.Tags == null) continue;
            foreach (var raw in f.Tags)
            {
                var tag = (raw ?? string.Empty).Trim();
                if (tag.Length == 0) continue;
                // The first spelling seen becomes the display form. With "Steel", "steel" and
                // "STEEL" the count is 3 and "Steel" is shown.
                if (!totals.ContainsKey(tag)) { totals[tag] = 0; display[tag] = tag; }
                totals[tag]++;
            }
        }
        return totals
            .OrderByDescending(kv => kv.Value)
            .ThenBy(kv => display[kv.Key], StringComparer.OrdinalIgnoreCase)
            .Take(Math.Max(0, max))
            .Select(kv => display[kv.Key])
            .ToList();
    }

    /// <summary>Order the manufacturer tiles by the chosen popularity metric.
    /// FollowersCount defaults to 0 on the wire, so the pre-field default lands every tile's
    /// count at 0 and the order becomes exactly the former name order (A–Z).</summary>
    public static List<CloudManufacturer> SortManufacturers(
        IEnumerable<CloudManufacturer>? manufacturers, ManufacturerSort sort)
    {
        var source = (manufacturers ?? Enumerable.Empty<CloudManufacturer>()).Where(m => m != null);
        // Every sort falls back to name and then id, so equal metrics still give a deterministic
        // order. When all counts are zero, name order rules.
        IOrderedEnumerable<CloudManufacturer> ordered = sort switch
        {
            ManufacturerSort.TopRated => source
                .OrderByDescending(m => m.Rating)
                .ThenByDescending(m => m.RatingCount),
            ManufacturerSort.MostDownloaded => source
                .OrderByDescending(m => m.DownloadsTotal),
            _ => source.OrderByDescending(m => m.Followers),
        };
        return ordered
            .ThenBy(m => m.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ThenBy(m => m.Id ?? string.Empty, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>Manufacturer average and count: RatingCount-weighted mean of the rated families,
    /// rounded to one decimal; count = summed RatingCount. Zero/zero when nothing is rated.</summary>
    public static void WeightedRating(IEnumerable<CloudFamilyItem>? families, out double average, out int count)
    {
        var rated = (families ?? Enumerable.Empty<CloudFamilyItem>())
            .Where(f => f != null && f.RatingCount > 0)
            .ToList();
        count = rated.Sum(f => f.RatingCount);
        // Example: ratings 4.0 over 10 and 5.0 over 30 give (40 + 150) / 40 = 4.75, rounded away
        // from zero to 4.8, with count 40.
        average = count > 0
            ? Math.Round(rated.Sum(f => f.RatingAverage * f.RatingCount) / count, 1, MidpointRounding.AwayFromZero)
            : 0d;
    }
}
