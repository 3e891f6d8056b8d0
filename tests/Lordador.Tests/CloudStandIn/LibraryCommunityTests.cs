/*
 * Checks community figures through the library clients, each test on a fresh cloud scope with
 * users signed up through CloudScope. The first test seeds a manufacturer row straight into server
 * state, follows it, and reads the brand catalogue back. The second has one user publish a family
 * and another user request its download and comment on it, then reads the author's seven-day
 * statistics.
 */
using System.Text.Json.Nodes;
using SmartBrowse.Models;
using SmartBrowse.Models.Cloud;
using SmartBrowse.Services.Cloud;
using SmartBrowse.Services.DalrebexBrowse;
using SmartBrowse.UI.Data;

namespace Lordador.Tests.CloudStandIn;

/// <summary>Community figures read back through 003's own clients: a brand followed shows as followed after a
/// reload of the brands tab, and a contributor's dashboard counts this period's downloads and lists a comment
/// another user left unanswered.</summary>
[Collection("Cloud")]
public sealed class LibraryCommunityTests
{
    [Fact]
    public async Task A_followed_brand_shows_followed_after_a_reload()
    {
        await using var cloud = await CloudScope.StartAsync();
        var user = await cloud.SignUpAsync();
        // The row is inserted under State.Gate because the server shares this state with the
        // requests it handles.
        lock (cloud.Server.State.Gate) cloud.Server.State.Insert("manufacturers", new JsonObject { ["id"] = "velux", ["name"] = "Velux" });

        await new DalrebexApiClient(user).FollowManufacturerAsync("velux", true);
        var brand = Assert.Single(await new SupabaseManufacturerBrowseSource(user).GetCatalogAsync());

        // Following is true for this user, and the follower count is 1 because no one else follows
        // the brand.
        Assert.Equal((true, 1), (brand.Following, brand.Followers));
    }

    [Fact]
    public async Task The_dashboard_counts_this_weeks_download_and_a_comment_left_unanswered()
    {
        await using var cloud = await CloudScope.StartAsync();
        var author = await cloud.SignUpAsync();
        var reader = await cloud.SignUpAsync("Bruno Petit");
        // The family file lives in the scratch folder, which is removed when the scope is
        // disposed.
        string rfa = Path.Combine(cloud.Scratch, "Porte 90.rfa");
        File.WriteAllBytes(rfa, [1, 2, 3]);
        string familyId = await new DalrebexApiClient(author).PublishAsync(new PublishRequest
            { FamilyDocPath = rfa, Name = "Porte 90", RevitVersion = "2024", Scope = PublishScope.Community, CopyrightDeclared = true });

        // Only the download URL is requested and the bytes are never fetched, yet the stats below
        // count one download.
        await new DalrebexApiClient(reader).GetDownloadUrlAsync(familyId);
        Assert.True((await new SupabaseFamilySocialClient(reader).PostCommentAsync(familyId, "Le seuil manque", "", "2024")).Ok);
        var stats = await new SupabaseCommunityContributionsClient(author).GetStatsAsync(StatsPeriod.Days7, null);

        // One download in this period and none in the previous one.
        Assert.Equal((1, 0), (stats.Kpis.Downloads, stats.Kpis.DownloadsPrev));
        // Days7 gives seven points, and the last of them holds the single download.
        Assert.Equal((7, 1), (stats.Series.Count, stats.Series[^1].Count));
        var feedback = Assert.Single(stats.RecentFeedback);
        Assert.Equal(("Bruno Petit", "Le seuil manque"), (feedback.AuthorName, feedback.Body));
        // The reader's comment is listed as unanswered for this family because the author never
        // replied.
        Assert.Equal(familyId, Assert.Single(stats.Unanswered.Items).FamilyId);
    }
}
