using System;
using System.Collections.Generic;
using System.Linq;
using SmartBrowse.Models.Cloud;

namespace SmartBrowse.UI.Logic.Cloud;

/// <summary>
/// The Discover shelves, computed from the loaded catalogue through the same filter as the
/// lists (<see cref="CloudFamilyQuery"/>): trending by last-week downloads, recently updated,
/// new from followed makers, and makers to follow.
/// </summary>
public static class DiscoverSections
{
    /// <summary>Manufacturer catalogue: all four shelves.</summary>
    public static DiscoverResult Build(IEnumerable<CloudManufacturer>? catalog, FamilyFilter? filter, Func<string, string>? categoryLabel)
    {
        var makers = (catalog ?? Enumerable.Empty<CloudManufacturer>()).Where(m => m is not null).ToList();
        var result = Flat(makers.SelectMany(m => m.Families ?? Enumerable.Empty<CloudFamilyItem>()), filter, categoryLabel);

        var followed = makers.Where(m => m.Following).SelectMany(m => m.Families ?? Enumerable.Empty<CloudFamilyItem>());
        result.FromFollowed.AddRange(CloudFamilyQuery.Apply(followed, filter, FamilySort.Updated, categoryLabel));

        result.ToFollow.AddRange(makers
            .Where(m => !m.Following)
            .OrderByDescending(m => m.Followers)
            .ThenByDescending(m => m.Rating)
            .ThenBy(m => m.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase));
        return result;
    }

    /// <summary>Flat catalogue (community): trending and recently updated only.</summary>
    public static DiscoverResult BuildFlat(IEnumerable<CloudFamilyItem>? catalog, FamilyFilter? filter, Func<string, string>? categoryLabel) =>
        Flat(catalog, filter, categoryLabel);

    private static DiscoverResult Flat(IEnumerable<CloudFamilyItem>? families, FamilyFilter? filter, Func<string, string>? categoryLabel)
    {
        var list = (families ?? Enumerable.Empty<CloudFamilyItem>()).Where(f => f is not null).ToList();
        var result = new DiscoverResult();
        result.Trending.AddRange(CloudFamilyQuery.Apply(list, filter, FamilySort.Trending, categoryLabel));
        result.RecentlyUpdated.AddRange(CloudFamilyQuery.Apply(list, filter, FamilySort.Updated, categoryLabel));
        return result;
    }
}
