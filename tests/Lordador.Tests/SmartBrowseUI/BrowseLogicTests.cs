/*
 * Checks the Discover shelves built either from manufacturers or from a flat family list. It also
 * covers ranking and chip filtering in the internal family search, the load gate's handling of a
 * load requested while another runs, and how the mock profiles treat the user's own account. The
 * last test takes an owner id from the mock browse catalogue and hands it to the mock profiles
 * client, so the two mocks must agree on that id.
 */
using SmartBrowse.Models;
using SmartBrowse.Models.Cloud;
using SmartBrowse.Services.Search;
using SmartBrowse.UI.Data.Mock;
using SmartBrowse.UI.Logic.Cloud;

namespace Lordador.Tests.SmartBrowseUI;

/// <summary>The Discover shelves the browsers build from the loaded catalogue.</summary>
public class BrowseLogicTests
{
    /// <summary>
    /// When left out, the maker id is empty and UpdatedAt is default, which the flat shelves below
    /// rely on.
    /// </summary>
    private static CloudFamilyItem Fam(string id, int d7 = 0, string? mfr = null, DateTime? updated = null) =>
        new() { Id = id, Name = id, Downloads7d = d7, ManufacturerId = mfr ?? string.Empty, UpdatedAt = updated ?? default };

    [Fact]
    public void Discover_shelves_rank_trending_and_updated_and_split_followed_makers()
    {
        var followed = new CloudManufacturer { Id = "m1", Name = "Acme", Following = true, Families = { Fam("a", 5, "m1", new DateTime(2024, 1, 1)) } };
        var other = new CloudManufacturer { Id = "m2", Name = "Beta", Followers = 9, Families = { Fam("b", 50, "m2", new DateTime(2023, 1, 1)), Fam("c", 1, "m2", new DateTime(2024, 6, 1)) } };

        var r = DiscoverSections.Build(new[] { followed, other }, new FamilyFilter(), null);

        // Trending orders by Downloads7d, highest first: b has 50, a has 5 and c has 1.
        Assert.Equal(new[] { "b", "a", "c" }, r.Trending.Select(f => f.Id));
        // RecentlyUpdated orders by UpdatedAt, newest first: c is newest and b is oldest.
        Assert.Equal(new[] { "c", "a", "b" }, r.RecentlyUpdated.Select(f => f.Id));
        // FromFollowed holds only the families of the maker with Following set. ToFollow lists the
        // maker that is not followed.
        Assert.Equal(new[] { "a" }, r.FromFollowed.Select(f => f.Id));
        Assert.Equal(new[] { "m2" }, r.ToFollow.Select(m => m.Id));

        // BuildFlat takes families with no maker. Search "y" leaves only y, and with no followed
        // makers FromFollowed is empty.
        var flat = DiscoverSections.BuildFlat(new[] { Fam("x", 1), Fam("y", 2) }, new FamilyFilter { Search = "y" }, null);
        Assert.Equal(new[] { "y" }, flat.Trending.Select(f => f.Id));
        Assert.Empty(flat.FromFollowed);
    }

    [Fact]
    public void Internal_family_search_ranks_by_the_query_words_and_filters_only_by_the_chips()
    {
        var families = new[]
        {
            new LoadedFamilyRecord { Name = "Basin 600", Category = "Plumbing Fixtures" },
            new LoadedFamilyRecord { Name = "Single Flush Door", Category = "Doors" },
            new LoadedFamilyRecord { Name = "Sliding Door", Category = "Doors", InstanceCount = 2 },
        };
        var search = new InternalFamilySearchService();

        // Ranking only reorders the list: Basin 600 shares no query word with "sliding doors" but
        // is still returned, last.
        Assert.Equal(new[] { "Sliding Door", "Single Flush Door", "Basin 600" },
            search.Search(families, "sliding doors").Select(f => f.Name));
        // The hasInstances chip is what filters: Sliding Door is the only family with a non-zero
        // InstanceCount.
        Assert.Equal(new[] { "Sliding Door" }, search.Search(families, "sliding doors", hasInstances: true).Select(f => f.Name));
    }

    [Fact]
    public void A_load_requested_for_new_content_while_the_superseded_step_runs_outlives_its_abort()
    {
        var gate = new CatalogLoadGate();
        // TryBegin starts a step. Invalidate during that step records new content, and a second
        // TryBegin is refused while the first step runs.
        Assert.True(gate.TryBegin());
        gate.Invalidate();
        Assert.False(gate.TryBegin());

        // Aborting the superseded step keeps the pending request, so the next TryBegin succeeds.
        gate.Abort();

        Assert.True(gate.IsPending);
        Assert.True(gate.TryBegin());
    }

    [Fact]
    public async Task The_creator_of_the_users_own_families_is_their_own_profile_and_never_followed()
    {
        var client = new MockCreatorProfilesClient();
        // First throws if the mock catalogue has no family marked IsMine.
        var own = (await new MockDalrebexBrowseSource().GetCatalogAsync()).First(f => f.IsMine);

        // The user tries to follow their own profile; the assertions below show it does not take.
        await client.SetFollowAsync(own.OwnerId, true);
        var me = (await client.GetAsync(own.OwnerId, null)).Value!;

        Assert.True(me.IsMe);
        Assert.False(me.IFollow);
    }
}
