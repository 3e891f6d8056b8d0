using SmartBrowse.Models.Cloud;
using SmartBrowse.UI.Logic.Cloud;

namespace Lordador.Tests.SmartBrowseUI;

/// <summary>Rules the browsers apply to the loaded catalogue, the detail panel and the image cache.</summary>
public class BrowseLogicTests
{
    private static CloudFamilyItem Fam(string id, int d7 = 0, string? mfr = null, DateTime? updated = null, bool mine = false) =>
        new() { Id = id, Name = id, Downloads7d = d7, ManufacturerId = mfr ?? string.Empty, UpdatedAt = updated ?? default, IsMine = mine };

    [Fact]
    public void Discover_shelves_rank_trending_and_updated_and_split_followed_makers()
    {
        var followed = new CloudManufacturer { Id = "m1", Name = "Acme", Following = true, Families = { Fam("a", 5, "m1", new DateTime(2024, 1, 1)) } };
        var other = new CloudManufacturer { Id = "m2", Name = "Beta", Followers = 9, Families = { Fam("b", 50, "m2", new DateTime(2023, 1, 1)), Fam("c", 1, "m2", new DateTime(2024, 6, 1)) } };

        var r = DiscoverSections.Build(new[] { followed, other }, new FamilyFilter(), null);

        Assert.Equal(new[] { "b", "a", "c" }, r.Trending.Select(f => f.Id));
        Assert.Equal(new[] { "c", "a", "b" }, r.RecentlyUpdated.Select(f => f.Id));
        Assert.Equal(new[] { "a" }, r.FromFollowed.Select(f => f.Id));
        Assert.Equal(new[] { "m2" }, r.ToFollow.Select(m => m.Id));

        var flat = DiscoverSections.BuildFlat(new[] { Fam("x", 1), Fam("y", 2) }, new FamilyFilter { Search = "y" }, null);
        Assert.Equal(new[] { "y" }, flat.Trending.Select(f => f.Id));
        Assert.Empty(flat.FromFollowed);
    }

    [Fact]
    public void Rating_snapshot_reports_only_real_changes()
    {
        var s = new RatingSnapshot();
        s.Record(new[] { new CloudFamilyItem { Id = "f", RatingAverage = 4, RatingCount = 2 } });

        Assert.False(s.TryUpdate("f", 4, 2));
        Assert.True(s.TryUpdate("f", 4.5, 3));
        Assert.False(s.TryUpdate("f", 4.5, 3));
    }

    [Fact]
    public void Scope_rules_gate_publisher_manage_host_and_similar()
    {
        var community = Fam("c1", mine: true);
        var maker = Fam("m1", mfr: "brand");

        Assert.True(FamilyScopeRules.ShowsPublisher(community));
        Assert.False(FamilyScopeRules.ShowsPublisher(maker));
        Assert.True(FamilyScopeRules.CanManage(community, true));
        Assert.False(FamilyScopeRules.CanManage(community, false));
        Assert.True(FamilyScopeRules.HostAccepts("community", community));
        Assert.False(FamilyScopeRules.HostAccepts("community", maker));
        Assert.Equal(new[] { "c2" }, FamilyScopeRules.FilterSimilar(new[] { community, maker, Fam("c2") }, community).Select(f => f.Id));
    }

    [Theory]
    [InlineData("community", "comment_reply", "", "", true)]
    [InlineData("manufacturer", "comment_reply", "manufacturer", "", true)]
    [InlineData("manufacturer", "new_family", "", "m1", true)]
    [InlineData("community", "new_family", "", "m1", false)]
    [InlineData("manufacturer", "submission_rejected", "manufacturer", "m1", false)]
    [InlineData("community", "creator_new_family", "", "", true)]
    public void Notification_belongs_to_the_surface_of_its_family(string surface, string kind, string scope, string mfr, bool expected)
    {
        var n = new CloudNotification { Kind = kind, FamilyScope = scope, ManufacturerId = mfr };
        Assert.Equal(expected, NotificationSurface.Matches(surface, n));
    }

    [Fact]
    public void Gallery_rail_is_kept_only_for_the_same_family_and_pictures()
    {
        var shown = new[] { GallerySequence.Token("g1", false), GallerySequence.Token("ignored", true) };
        Assert.True(GallerySequence.CanKeep("f", shown, "f", new[] { "g1", "~" }));
        Assert.False(GallerySequence.CanKeep("f", shown, "f", new[] { "~", "g1" }));
        Assert.False(GallerySequence.CanKeep("f", shown, "other", new[] { "g1", "~" }));
    }

    [Fact]
    public void Lru_cache_evicts_the_coldest_entries_past_either_bound()
    {
        var cache = new LruCache<string, byte[]>(3, 100, b => b.Length, StringComparer.Ordinal);
        cache.Set("a", new byte[40]);
        cache.Set("b", new byte[40]);
        Assert.True(cache.TryGetValue("a", out _));   // a is now the most recent
        cache.Set("c", new byte[40]);                  // 120 bytes: b goes
        Assert.False(cache.TryGetValue("b", out _));
        cache.Set("d", new byte[1]);
        cache.Set("e", new byte[1]);                   // 4 items: the coldest (a) goes
        Assert.False(cache.TryGetValue("a", out _));
        Assert.True(cache.TryGetValue("c", out var c) && c.Length == 40);
    }

    [Fact]
    public void Pixel_upscale_finds_the_block_factor_and_collapses_it()
    {
        // 2x2 native image {1,2 / 3,4} upscaled by 3 into 6x6.
        int[] native = { 1, 2, 3, 4 };
        var px = new int[36];
        for (int y = 0; y < 6; y++)
            for (int x = 0; x < 6; x++)
                px[y * 6 + x] = native[(y / 3) * 2 + x / 3];

        Assert.Equal(3, PixelUpscale.DetectFactor(px, 6, 6));
        Assert.Equal(native, PixelUpscale.Collapse(px, 6, 6, 3));
        px[7] = 99;
        Assert.Equal(1, PixelUpscale.DetectFactor(px, 6, 6));
        Assert.Equal(0, PixelUpscale.DecodeWidth(400, 300));   // never enlarged
        Assert.Equal(200, PixelUpscale.DecodeWidth(200, 300));
    }
}
