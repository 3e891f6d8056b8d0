/*
 * Carries the stats kpis counters as settable values: Downloads, Likes and Saves each have a
 * matching Prev field, and the two rating fields have none.
 */
namespace SmartBrowse.Models.Cloud;

/// <summary>The <c>kpis</c> object of the community stats payload.</summary>
public sealed class CommunityStatsKpis
{
    public long Downloads { get; set; }
    public long DownloadsPrev { get; set; }
    public long Likes { get; set; }
    public long LikesPrev { get; set; }
    public long Saves { get; set; }
    public long SavesPrev { get; set; }
    public double RatingAverage { get; set; }
    public int RatingCount { get; set; }
}
