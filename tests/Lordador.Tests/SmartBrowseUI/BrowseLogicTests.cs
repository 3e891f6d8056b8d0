using SmartBrowse.Models.Cloud;
using SmartBrowse.UI.Logic.Cloud;

namespace Lordador.Tests.SmartBrowseUI;

/// <summary>The Discover shelves the browsers build from the loaded catalogue.</summary>
public class BrowseLogicTests
{
    /// <summary>
    /// Each item is named by its id. With no maker, ManufacturerId is empty, and with no date,
    /// UpdatedAt stays at default.
    /// </summary>
    private static CloudFamilyItem Fam(string id, int d7 = 0, string? mfr = null, DateTime? updated = null) =>
        new() { Id = id, Name = id, Downloads7d = d7, ManufacturerId = mfr ?? string.Empty, UpdatedAt = updated ?? default };

    [Fact]
    public void Discover_shelves_rank_trending_and_updated_and_split_followed_makers()
    {
        var followed = new CloudManufacturer { Id = "m1", Name = "Acme", Following = true, Families = { Fam("a", 5, "m1", new DateTime(2024, 1, 1)) } };
        var other = new CloudManufacturer { Id = "m2", Name = "Beta", Followers = 9, Families = { Fam("b", 50, "m2", new DateTime(2023, 1, 1)), Fam("c", 1, "m2", new DateTime(2024, 6, 1)) } };

        var r = DiscoverSections.Build(new[] { followed, other }, new FamilyFilter(), null);

        // Trending ranks by Downloads7d, highest first: 50, 5, 1. Recently updated goes by
        // UpdatedAt, newest first.
        Assert.Equal(new[] { "b", "a", "c" }, r.Trending.Select(f => f.Id));
        Assert.Equal(new[] { "c", "a", "b" }, r.RecentlyUpdated.Select(f => f.Id));
        Assert.Equal(new[] { "a" }, r.FromFollowed.Select(f => f.Id));
        // Only the maker not followed is proposed to follow.
        Assert.Equal(new[] { "m2" }, r.ToFollow.Select(m => m.Id));

        // The flat build still applies the search. With no makers, nothing can come from followed
        // ones.
        var flat = DiscoverSections.BuildFlat(new[] { Fam("x", 1), Fam("y", 2) }, new FamilyFilter { Search = "y" }, null);
        Assert.Equal(new[] { "y" }, flat.Trending.Select(f => f.Id));
        Assert.Empty(flat.FromFollowed);
    }
}
