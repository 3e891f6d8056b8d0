using System.Collections.Generic;

namespace SmartBrowse.UI.Logic.Cloud;

/// <summary>The Manage hero band's figures over every loaded contribution.</summary>
public static class ManageBandTotals
{
    public readonly record struct Totals(long Downloads, long Likes, double? RatingAverage);

    /// <summary>
    /// Sums downloads and likes; the rating is the vote-weighted average over the rated
    /// contributions, null when none was rated.
    /// </summary>
    public static Totals Compute(IEnumerable<ContributionView>? views)
    {
        long downloads = 0, likes = 0, votes = 0;
        double weighted = 0;
        if (views is not null)
        {
            foreach (var v in views)
            {
                var m = v?.Model;
                if (m is null) continue;
                downloads += System.Math.Max(0, m.DownloadsCount);
                likes += System.Math.Max(0, m.LikesCount);
                if (m.RatingCount > 0)
                {
                    votes += m.RatingCount;
                    weighted += m.RatingAverage * m.RatingCount;
                }
            }
        }
        return new Totals(downloads, likes, votes > 0 ? weighted / votes : null);
    }
}
