using SmartBrowse.Models.Cloud;
using SmartBrowse.UI.Logic.Cloud;

namespace Lordador.Tests.SmartBrowseUI;

/// <summary>Community Manage: hero band totals, selection after a reload, refusal wording, like toggles.</summary>
public class ManageLogicTests
{
    private static ContributionView View(long downloads, int likes, double avg, int count) =>
        new() { Model = new CommunityContribution { DownloadsCount = downloads, LikesCount = likes, RatingAverage = avg, RatingCount = count } };

    [Fact]
    public void Band_totals_sum_counts_and_weight_the_rating_by_votes()
    {
        var t = ManageBandTotals.Compute(new[] { View(10, 2, 5, 1), View(5, 1, 3, 3), View(1, 0, 0, 0) });

        Assert.Equal(16, t.Downloads);
        Assert.Equal(3, t.Likes);
        Assert.Equal(3.5, t.RatingAverage!.Value, 3);
        Assert.Null(ManageBandTotals.Compute(new[] { View(1, 1, 0, 0) }).RatingAverage);
    }

    [Theory]
    [InlineData("b", "c")]   // next visible below
    [InlineData("d", "c")]   // last row: closest above
    [InlineData("x", null)]  // unknown row
    public void Selection_falls_back_to_the_nearest_visible_neighbour(string previous, string? expected)
    {
        var order = new[] { "a", "b", "c", "d" };
        var visible = new HashSet<string> { "a", "c" };
        Assert.Equal(expected, ManageSelectionFallback.Resolve(order, previous, visible.Contains));
    }

    [Theory]
    [InlineData("not_purged", "Comm_Reason_not_purged")]
    [InlineData("made_up", "Comm_Reason_other")]
    [InlineData(null, "Comm_Reason_other")]
    public void Refusal_reason_maps_only_the_closed_vocabulary(string? code, string key) =>
        Assert.Equal(key, RejectionReasons.KeyFor(code));

    [Theory]
    [InlineData(false, 3, true, 4)]
    [InlineData(true, 1, false, 0)]
    [InlineData(true, 0, false, 0)]
    public void Social_toggle_flips_and_never_goes_negative(bool on, int count, bool expOn, int expCount) =>
        Assert.Equal(new ToggleSnapshot(expOn, expCount), SocialToggle.Flip(new ToggleSnapshot(on, count)));
}
